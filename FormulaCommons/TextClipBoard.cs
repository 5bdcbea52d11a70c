using Business.BusinessModel;

namespace FormulaCommons
{
    /// <summary>
    /// 编辑器文字剪贴板：系统剪贴板的文字换了（主窗口监听剪贴板）时为 SystemClipBoard，
    /// 编辑器自己复制后为 None，这时粘贴编辑器复制的内容（公式、表格和样式）
    /// </summary>
    public class TextClipBoard
    {
        private static readonly TextClipBoard defaultClipBoard = new TextClipBoard();

        public static TextClipBoard DefaultClipBoard()
        {
            return defaultClipBoard;
        }

        public CurrentVaildPasteType VaildPasteType { get; set; }
    }
}
