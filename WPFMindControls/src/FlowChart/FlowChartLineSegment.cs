/*
 * Builds one straight, axis-aligned piece of a flow-chart line and answers hit-testing and routing
 * questions about it. The constructor classifies the piece as vertical or horizontal, swaps the
 * two points so StartPoint has the smaller coordinate, and keeps the original travel direction in
 * Direction as a unit vector. It also derives the center and a rectangular click band,
 * TrackingArea. GetPointInNodeType turns Direction into the node side the line leaves or enters.
 * TryToGetOffset reports Offset under rules that depend on IsEndPoint, and ContainsPoint tests a
 * point against the click band. When neither coordinate of the two points matches, Orientation
 * stays Horizontal and Source and Length keep their default 0.
 */
using Business.Enum;
using FormulaCommons;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WPFMindControls.Layout;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 连线的线段，用于支持碰撞检测
    /// 线段并不直接定义在FlowChartLine中，因为考虑到线段之间的有向性。
    /// </summary>
    public class FlowChartLineSegment
    {
        /// <summary>
        /// 线段的点击区域
        /// </summary>
        Rect TrackingArea;
        /// <summary>
        /// 线段是否为最后一个线段，最后一个线段和Line的EndPoint有关
        /// </summary>
        public bool IsEndPoint { get; set; }
        /// <summary>
        /// 线段起始点
        /// </summary>
        public Point StartPoint { get; set; }
        /// <summary>
        /// 线段的终点
        /// </summary>
        public Point EndPoint { get; set; }
        /// <summary>
        /// 总长度
        /// </summary>
        public double Length { get; }
        /// <summary>
        /// 来源值：横线为Y值，竖线为X值
        /// </summary>
        public int Source { get; }
        /// <summary>
        /// 偏离值：相对于Source
        /// 横线为EndPoint.Y - Source
        /// 竖线为EndPoint.X - Source
        /// </summary>
        public int Offset { get; set; }
        /// <summary>
        /// 中心点
        /// </summary>
        public Point CenterPoint { get; }
        /// <summary>
        /// 决定该线段是水平的还是竖直的
        /// </summary>
        public Orientation Orientation { get; }

        /// <summary>
        /// 指向，起始点到终点的方向
        /// </summary>
        public Vector Direction { get; }

        /// <summary>
        /// trackThickness is half the width of the click band. Example: (10,50) to (10,0) becomes
        /// StartPoint (10,0), EndPoint (10,50), Direction (0,-1), Source 10 and Length 50, and the
        /// band is Rect(5,5,10,40).
        /// </summary>
        public FlowChartLineSegment(Point startPoint, Point endPoint, double trackThickness = 5)
        {
            this.Orientation = Orientation.Horizontal;
            // X is compared first, so two identical points make a vertical segment of length 0.
            if (startPoint.X == endPoint.X)
            {
                this.Orientation = Orientation.Vertical;
                Source = (int)startPoint.X;
                Length = Math.Abs(startPoint.Y - endPoint.Y);
            }
            else if (startPoint.Y == endPoint.Y)
            {
                Source = (int)startPoint.Y;
                Length = Math.Abs(startPoint.X - endPoint.X);
            }

            double length;
            if (Orientation == Orientation.Vertical)
            {
                // The swap keeps StartPoint at the smaller Y, while Direction still records the
                // caller's original order.
                if (startPoint.Y > endPoint.Y)
                {
                    StartPoint = endPoint;
                    EndPoint = startPoint;
                    Direction = new Vector(0, -1);
                }
                else
                {
                    StartPoint = startPoint;
                    EndPoint = endPoint;
                    Direction = new Vector(0, 1);
                }

                CenterPoint = new Point(StartPoint.X, (StartPoint.Y + EndPoint.Y) / 2);
                // One trackThickness is cut from each end, so clicks right at a joint or node are
                // not taken by this segment.
                length = EndPoint.Y - StartPoint.Y - 2 * trackThickness;
                // Example: a length of 12 with thickness 5 leaves 2, which is not above 5, so the
                // band covers the full 12.
                if (length <= trackThickness)//如果长度太短则忽略区域框选
                {
                    length = EndPoint.Y - StartPoint.Y;
                    TrackingArea = new Rect(StartPoint.X - trackThickness, StartPoint.Y, 2 * trackThickness, length);
                }
                else
                {
                    TrackingArea = new Rect(StartPoint.X - trackThickness, StartPoint.Y + trackThickness, 2 * trackThickness, length);
                }
            }
            else
            {
                if (startPoint.X > endPoint.X)
                {
                    StartPoint = endPoint;
                    EndPoint = startPoint;
                    Direction = new Vector(-1, 0);
                }
                else
                {
                    StartPoint = startPoint;
                    EndPoint = endPoint;
                    Direction = new Vector(1, 0);
                }

                CenterPoint = new Point((StartPoint.X + EndPoint.X) / 2, StartPoint.Y);
                // Same end trimming as the vertical case, applied along X.
                length = EndPoint.X - StartPoint.X - 2 * trackThickness;
                if (length <= trackThickness)//如果长度太短则忽略区域框选
                {
                    length = EndPoint.X - StartPoint.X;
                    TrackingArea = new Rect(StartPoint.X, StartPoint.Y - trackThickness, length, 2 * trackThickness);
                }
                else
                {
                    TrackingArea = new Rect(StartPoint.X + trackThickness, StartPoint.Y - trackThickness, length, 2 * trackThickness);
                }
            }
        }

        /// <summary>
        /// 根据线段、节点的方向确定干涉点放置的放置位置
        /// </summary>
        /// <param name="isStart">如果为True，表示这是线段列表的第一个线段</param>
        /// <returns></returns>
        public PointInNodeType GetPointInNodeType(bool isStart)
        {
            // The first segment leaves the node in the direction it points, and the last one
            // arrives moving the opposite way. So a last segment with Direction (1,0) enters the
            // node's left side. Only one component of Direction is non-zero, so at most one test
            // matches.
            if (Direction.X < 0 && isStart || (Direction.X > 0 && !isStart))
                return PointInNodeType.eLeft;

            if (Direction.X > 0 && isStart || (Direction.X < 0 && !isStart))
                return PointInNodeType.eRight;

            if (Direction.Y < 0 && isStart || (Direction.Y > 0 && !isStart))
                return PointInNodeType.eTop;

            if (Direction.Y > 0 && isStart || (Direction.Y < 0 && !isStart))
                return PointInNodeType.eBottom;

            // eNone is returned only when Direction is zero, which the constructor never produces.
            return PointInNodeType.eNone;
        }

        /// <summary>
        /// 获取当前线段为参考的偏离距离
        /// 获取成功返回true，失败为false。
        /// 失败时offset = 线段的Source。
        /// 认为当前线段与上一个线段平行等情形时获取失败
        /// </summary>
        /// <returns></returns>
        public bool TryToGetOffset(out int offset)
        {
            // An end segment succeeds only with a non-zero Offset, and on failure it still returns
            // Offset, not Source. Any other segment fails only for a negative Offset, returning
            // Source; 0 or more succeeds.
            offset = this.Offset;
            if (this.IsEndPoint && this.Offset != 0)
                return true;
            if (!this.IsEndPoint)
            {
                if (offset < 0)
                {
                    offset = Source;
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 检查该线段是否包含某点
        /// </summary>
        /// <param name="pt">需要检查的点</param>
        /// <returns></returns>
        public bool ContainsPoint(Point pt)
        {
            // Rect.Contains counts points on the edges as inside.
            if (this.TrackingArea.Contains(pt))
            {
                return true;
            }

            return false;
        }
    }
}
