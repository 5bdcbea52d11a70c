using System.Windows.Media;

// EditorVisual lives here rather than in FormulaTextEditor: the formula visual (MindMath.Controls.Formula)
// derives from it, and FormulaTextEditor references MindMath.
namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// 编辑器内部的可视元素；导图命中测试时跳过它本身，命中其所在的节点
    /// </summary>
    public class EditorInnerVisual : DrawingVisual
    {
    }

    /// <summary>
    /// 文本中可单独激活编辑的元素（公式、表格），在文本中占一个字符
    /// </summary>
    public class EditorVisual : EditorInnerVisual
    {
        /// <summary>
        /// 选中时覆盖在元素上的颜色
        /// </summary>
        protected static readonly Brush SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 51, 153, 255));

        /// <summary>
        /// 是否处于激活（内部编辑）状态
        /// </summary>
        public bool IsActived { get; protected set; }

        /// <summary>
        /// 激活：键盘输入交给此元素
        /// </summary>
        /// <param name="needRender">是否立即重绘</param>
        /// <param name="resetCaret">是否把内部光标放到末尾</param>
        public virtual void Active(bool needRender, bool resetCaret)
        {
            IsActived = true;
        }

        /// <summary>
        /// 取消激活
        /// </summary>
        public virtual void Inactive(bool needRender)
        {
            IsActived = false;
        }
    }
}
