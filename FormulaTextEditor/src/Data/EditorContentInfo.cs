using FormulaTextEditor.Drawer.TextLayout;
using FormulaTextEditor.Visuals;
using System.Collections.Generic;

// In the FormulaCommons namespace like the other editor infos, but built here: it holds the editor's own blocks.
namespace FormulaCommons
{
    /// <summary>
    /// 编辑器内容的快照（撤销、复制用）。空列表保存为 null
    /// </summary>
    public class EditorContentInfo
    {
        public string Text { get; set; }

        public int InsertLocation { get; set; }

        public Range SelectedRange { get; set; } = new Range();

        public EditorVisual ActiveVisual { get; set; }

        public List<FormulaOrderAtom> FormulaAtoms { get; set; }

        public List<FormulaOrderAtom> SelectedFormulaAtoms { get; set; }

        public List<TableOrderAtom> TableAtoms { get; set; }

        public List<TableOrderAtom> SelectedTableAtoms { get; set; }

        public List<LinkInfo> LinkInfos { get; set; }

        public List<FgColorInfo> FgColorInfos { get; set; }

        public List<BgColorInfo> BgColorInfos { get; set; }

        public List<TextAttributeInfo> TextAttributeInfos { get; set; }

        public List<MarkLineInfo> MarkLineInfos { get; set; }
    }
}
