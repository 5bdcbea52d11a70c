// Stands in for the formula renderer's data classes (MindMath.Data.LatexInfo, MindMath.Controls.AssociateTextInfo).
// They are plain data and work as the editor and the associate list use them.
using FormulaCommons;
using System.Collections.Generic;

namespace MindMath.Data
{
    /// <summary>
    /// 待插入的公式：LaTeX、要替换的文本范围（相对联想原文）与插入后光标从公式末尾左移的位置数
    /// </summary>
    public class LatexInfo
    {
        public string Latex { get; set; }

        public Range ReplaceRange { get; set; }

        public int MoveFor { get; set; }

        public LatexInfo()
        {
        }

        public LatexInfo(string latex, Range replaceRange, int moveFor)
        {
            Latex = latex;
            ReplaceRange = replaceRange;
            MoveFor = moveFor;
        }
    }
}

namespace MindMath.Controls
{
    /// <summary>
    /// 联想用的文本：光标前的原文，以及加上前一个公式后的联想文本
    /// </summary>
    public class AssociateTextInfo
    {
        public string AssociateText { get; set; }

        public string OriginText { get; set; }

        public bool isFraction { get; set; }

        public bool isReplace { get; set; }

        public List<string> ReplaceLatexs { get; set; }

        public int LeftGroupLossCount { get; set; }

        public int RightGroupLossCount { get; set; }
    }
}
