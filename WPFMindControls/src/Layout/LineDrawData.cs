/*
 * Holds the geometry of one connecting line: its end points with and without the round cap, which
 * side of each node they sit on, the path figures, and the list of track points. CorrectPTList
 * rewrites ptList in place so that each segment comes out purely horizontal or vertical. ToString
 * gives a short summary of the two end points and their sides.
 */
using System.Collections.Generic;
using Business.Enum;
using System.Windows;
using System.Windows.Media;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 线的相应数据
    /// </summary>
    public class LineDrawData
    {
        /// <summary>
        /// 起始点(包括圆帽)
        /// </summary>
        public Point startPoint;
        /// <summary>
        /// 起始点位置
        /// </summary>
        public PointInNodeType startPos;
        /// <summary>
        /// 结束点(包括圆帽)
        /// </summary>
        public Point endPoint;
        /// <summary>
        /// 结束点位置
        /// </summary>
        public PointInNodeType endPos;
        /// <summary>
        /// 起始点(去掉圆帽,圆帽为2像素,隔开其他点)
        /// </summary>
        public Point startPointNoCap;
        /// <summary>
        /// 结束点(去掉圆帽,圆帽为2像素,隔开其他点)
        /// </summary>
        public Point endPointNoCap;

        /// <summary>
        /// 连线轨迹
        /// </summary>
        public List<PathFigure> pathFigures;
        /// <summary>
        /// 重新处理轨迹点,使横竖连线统一
        /// </summary>
        public void CorrectPTList()
        {
            // Fewer than two points leaves nothing to straighten, so ptList is left untouched and
            // the method returns.
            var pts = ptList;
            if ((pts == null) || (pts.Count < 2))
            {
                pts = null;
                return;
            }

            Point baseP = pts[0]; //默认以第一个点为基准点，后续的点使用该点或其移动后的点的位置作为基准点
            int len = pts.Count;
            int i;
            for (i = 1; i < len; i++)
            {
                Point p = pts[i];

                // offset points from the current point back to the previous, already corrected
                // point.
                Vector offset = baseP - p;
                // The smaller offset is removed, so the segment keeps its main direction. For
                // example, with base (0,0) and point (10,3) the offset is (-10,-3), so Y becomes 0
                // and the point becomes (10,0), a horizontal segment. The next point (12,40) gives
                // the offset (-2,-40), so X becomes 10 and the point becomes (10,40), a vertical
                // segment.
                if (System.Math.Abs(offset.X) < System.Math.Abs(offset.Y))
                {
                    if (offset.X != 0)
                    {
                        p.X += offset.X;
                        pts[i] = p;
                    }
                }
                else
                {
                    if (offset.Y != 0)
                    {
                        p.Y += offset.Y;
                        pts[i] = p;
                    }
                }

                // The corrected point, not the original one, becomes the base, so every later
                // point lines up with the bend just made.
                baseP = p;
            }
        }
        /// <summary>
        /// 连线轨迹点
        /// </summary>
        public List<Point> ptList;

        public void dumpPtList(string strTitle)
        {
            if (ptList == null)
            {
                return;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}([{1}]-->[{2}],{3}-->{4})", GetType().Name, startPoint, endPoint, startPos, endPos);
        }
    }
}
