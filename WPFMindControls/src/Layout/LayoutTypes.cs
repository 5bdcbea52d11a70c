/*
 * Shared enums and small data classes for the layout code: layout directions, where a coordinate
 * lies relative to a contour segment, line render and print modes, contour segments, and records
 * used for free-layout guides, neighbour groups and spacing arrows. LayoutLine is the only type
 * here with behaviour: it builds, copies and classifies positions against a segment. The other
 * classes only hold values.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LayoutHelper;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 布局方向：纵向（子节点在下方）、横向（子节点在右方）、经典（左右分布）
    /// </summary>
    public enum LayoutType
    {
        /// <summary>
        /// The line code checks only for Vertical to choose top and bottom edges, and draws
        /// HORIZONTAL curves as Classical.
        /// </summary>
        Vertical,
        HORIZONTAL,
        Classical
    }

    /// <summary>
    /// 一个坐标相对轮廓线段的位置
    /// </summary>
    public enum PositionType
    {
        /// <summary>
        /// 在线段起点之前
        /// </summary>
        Above,
        /// <summary>
        /// 正好在起点
        /// </summary>
        Begin,
        /// <summary>
        /// 在线段内部
        /// </summary>
        Contain,
        /// <summary>
        /// 正好在终点
        /// </summary>
        End,
        /// <summary>
        /// 在线段终点之后
        /// </summary>
        Below
    }

    /// <summary>
    /// 节点相对父节点的方位
    /// </summary>
    public enum DirectionInParent
    {
        None,
        Left,
        Top,
        Right,
        Bottom
    }

    /// <summary>
    /// 连线绘制模式，与 LineRenderData.Mode 的数值相同
    /// </summary>
    public enum LineSelectMode
    {
        /// <summary>
        /// 拖动中的预览线，使用选中颜色
        /// </summary>
        LineInDragging = 1,
        /// <summary>
        /// 只画连线本身
        /// </summary>
        OnlyLine = 2
    }

    /// <summary>
    /// 打印、截图时的布局方式
    /// </summary>
    public enum LayoutPrintMode
    {
        None,
        Normal,
        Free
    }

    /// <summary>
    /// 轮廓线段：横坐标为 XValue，纵向从 Start 到 End
    /// </summary>
    public class LayoutLine
    {
        public double XValue { get; set; }
        public double Start { get; set; }
        public double End { get; set; }

        /// <summary>
        /// Start and End are stored as given, with no ordering; the Point overload sorts them.
        /// </summary>
        public static LayoutLine NewLine(double xValue, double start, double end)
        {
            return new LayoutLine() { XValue = xValue, Start = start, End = end };
        }

        /// <summary>
        /// 由两点构造，点的 X 为 XValue，Y 为起止
        /// </summary>
        public static LayoutLine NewLine(Point p1, Point p2)
        {
            // Points (5,30) and (5,10) give XValue 5, Start 10 and End 30.
            return NewLine(p1.X, System.Math.Min(p1.Y, p2.Y), System.Math.Max(p1.Y, p2.Y));
        }

        public LayoutLine Copy()
        {
            // A separate instance, so later changes to the copy leave the original segment alone.
            return NewLine(XValue, Start, End);
        }

        public PositionType LocationInLine(double value)
        {
            // With Start 10 and End 30: 5 is Above, 10 is Begin, 20 is Contain, 30 is End and 40
            // is Below; exact equality on doubles decides Begin and End.
            if (value < Start)
                return PositionType.Above;
            if (value == Start)
                return PositionType.Begin;
            if (value < End)
                return PositionType.Contain;
            if (value == End)
                return PositionType.End;
            return PositionType.Below;
        }

        internal void Log()
        {
        }
    }

    /// <summary>
    /// 自由布局拖动节点时的一条对齐参考线
    /// </summary>
    public class LayoutGuidelineInfo
    {
        public LayoutDirection Direction { get; set; }
        /// <summary>
        /// 对齐位置：0 起边，1 中线，2 止边
        /// </summary>
        public int GuidePosIndex { get; set; }
        /// <summary>
        /// 参考节点上的点
        /// </summary>
        public Point StartPoint { get; set; }
        /// <summary>
        /// 拖动节点上的点
        /// </summary>
        public Point DragPoint { get; set; }
        public double IdealPosition { get; set; }
        public double NeedMoveValue { get; set; }
        public MindBaseNode TargetNode { get; set; }
    }

    /// <summary>
    /// 拖动节点某个方向上的节点：紧邻的前方节点、更远的后方节点和与之并列的节点
    /// </summary>
    public class NodesDirectionInfo
    {
        public LayoutDirection Direction { get; set; }
        /// <summary>
        /// The lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public List<MindBaseNode> FrontNodes { get; set; } = new List<MindBaseNode>();
        public List<MindBaseNode> BackNodes { get; set; } = new List<MindBaseNode>();
        public List<MindBaseNode> StandNodes { get; set; } = new List<MindBaseNode>();
        public double StandGap { get; set; }
    }

    /// <summary>
    /// 自由布局中一组等距箭头
    /// </summary>
    public class LayoutArrowsInfo
    {
        public ArrowType Type { get; set; }
        public Orientation Orient { get; set; }
        public List<MindBaseNode> RelateNodes { get; set; } = new List<MindBaseNode>();
        public double IdealPosition { get; set; }
        public double NeedMoveValue { get; set; }
        public bool Fixed { get; set; }
        public bool NeedAddArrow { get; set; }
    }
}
