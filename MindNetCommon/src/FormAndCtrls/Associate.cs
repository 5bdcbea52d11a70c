using Business.Model;
using Microsoft.Practices.Prism.Events;

namespace MindNetCommon.FormAndCtrls
{
    /// <summary>
    /// 公式联想的一项：输入的关键字 keyword 联想出要插入的公式 latex，替换输入中 TextRange 范围的文字；
    /// movefor 为插入后光标距公式末尾的字符数；isStruct 表示 latex 由结构占位拼接而成
    /// </summary>
    public class Associate
    {
        /// <summary>
        /// latex 中标记插入后光标位置的替换符
        /// </summary>
        public const string ReplaceChar = "$$Caret$$";

        public string keyword { get; set; }
        public string latex { get; set; }
        public Range TextRange { get; set; }
        public int movefor { get; set; }
        public bool isStruct { get; set; }

        public static Associate NewAssociate()
        {
            return new Associate { keyword = "", latex = "", TextRange = new Range(0, 0) };
        }

        /// <summary>
        /// 去掉 latex 中的替换符，并把 movefor 设为替换符之后的字符数；没有替换符时不变
        /// </summary>
        public void ClearReplaceChar()
        {
            int index = latex.IndexOf(ReplaceChar);
            if (index < 0)
            {
                return;
            }
            latex = latex.Remove(index, ReplaceChar.Length);
            movefor = latex.Length - index;
        }
    }

    /// <summary>
    /// 在联想列表中选定了一项，由正在编辑的节点把它插入
    /// </summary>
    public class AssociateSelectedEvent : CompositePresentationEvent<Associate> { }
}
