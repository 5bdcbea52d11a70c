namespace LayoutHelper
{
    /// <summary>
    /// 自由布局中间距箭头的类型：居中的一组箭头，或只在一侧的箭头
    /// </summary>
    public enum ArrowType
    {
        Center,
        OneSide
    }

    /// <summary>
    /// 相对拖动节点的方向
    /// </summary>
    public enum LayoutDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    /// <summary>
    /// 一对可对齐的坐标值：Index 为对齐位置（0 起边，1 中线，2 止边），Start、End 为两个节点在该位置的值
    /// </summary>
    public class LayoutValuePair
    {
        public int Index { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
    }
}
