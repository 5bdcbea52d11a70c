/*
 * Routes a flowchart connector as a right-angled polyline and stores the result on the connector.
 * GetRouteKeyPoint settles which side each end leaves from and extends a stub 20 units out from
 * each end. It builds four candidate routes between the stubs, shortens them with Simplify and
 * scores them with Length and HasConflict. The lowest score wins, any Constraint offsets are then
 * applied by ApplyConstraint, and the final points and conflict flag are written to conn.Points
 * and conn.IsConflict.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Business.Enum;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 流程图连线的正交走线：从两端接口各伸出一段，再用横竖线段相连，尽量不穿过两端节点
    /// </summary>
    public static class FindLineHelper
    {
        /// <summary>
        /// 从接口伸出的长度
        /// </summary>
        private const double StubLength = 20;
        /// <summary>
        /// 判断穿过节点时节点区域的内缩量
        /// </summary>
        private const double ConflictInset = 1;

        /// <summary>
        /// 计算连线的关键点写入 conn.Points，并标出是否穿过两端节点。
        /// Constraint 中的值依次平移各段折线（第一项为起点伸出段，最后一项为终点伸出段），0 表示不平移
        /// </summary>
        public static void GetRouteKeyPoint(NodeConnector conn)
        {
            Point start = conn.StartPoint.ToPoint();
            Point end = conn.EndPoint.ToPoint();
            // Each end's direction is resolved toward the opposite end, so an automatic start and
            // an automatic end face each other.
            PointInNodeType startType = ResolveType(conn.StartPoint.Type, start, end);
            PointInNodeType endType = ResolveType(conn.EndPoint.Type, end, start);

            List<List<Point>> candidates = new List<List<Point>>();
            // The stub end is the port moved along its direction vector by StubLength; all
            // candidates share both stubs, so the first and last segments never change.
            Point startStub = start + new ConnectPoint(start.X, start.Y, startType).GetDirectionVector() * StubLength;
            Point endStub = end + new ConnectPoint(end.X, end.Y, endType).GetDirectionVector() * StubLength;
            // 两种拐法：先横后竖、先竖后横，以及从中线拐两次
            candidates.Add(Route(start, startStub, new Point(endStub.X, startStub.Y), endStub, end));
            candidates.Add(Route(start, startStub, new Point(startStub.X, endStub.Y), endStub, end));
            double midX = (startStub.X + endStub.X) / 2;
            double midY = (startStub.Y + endStub.Y) / 2;
            candidates.Add(Route(start, startStub, new Point(midX, startStub.Y), new Point(midX, endStub.Y), endStub, end));
            candidates.Add(Route(start, startStub, new Point(startStub.X, midY), new Point(endStub.X, midY), endStub, end));

            // best cannot stay null here, because the candidates list always holds four routes.
            List<Point> best = null;
            double bestScore = double.MaxValue;
            bool bestConflict = true;
            foreach (List<Point> candidate in candidates)
            {
                List<Point> points = Simplify(candidate);
                bool conflict = HasConflict(points, conn.SourceNode, conn.TargetNode);
                // Length plus 10 per point favours fewer bends, and the 100000 penalty makes any
                // non-crossing route beat every crossing one. For example, length 100 with 4
                // points scores 140. The strict < keeps the earlier candidate on a tie.
                double score = Length(points) + points.Count * 10 + (conflict ? 100000 : 0);
                if (score < bestScore)
                {
                    best = points;
                    bestScore = score;
                    bestConflict = conflict;
                }
            }

            if (conn.Constraint != null && conn.Constraint.Count > 0)
            {
                best = ApplyConstraint(best, conn.Constraint);
                // Shifting segments can move the route into a node, so the flag is recomputed, and
                // the constrained route is kept even when it conflicts.
                bestConflict = HasConflict(best, conn.SourceNode, conn.TargetNode);
            }
            conn.Points = best;
            conn.IsConflict = bestConflict;
        }

        /// <summary>
        /// 自动位置（eNone 等）按两端的相对方位选一个方向
        /// </summary>
        private static PointInNodeType ResolveType(PointInNodeType type, Point from, Point to)
        {
            if (type == PointInNodeType.eLeft || type == PointInNodeType.eRight || type == PointInNodeType.eTop || type == PointInNodeType.eBottom)
                return type;
            Vector v = to - from;
            // Ties go to the horizontal axis. For example, from (0,0) to (30,-50): |30| < |50| and
            // Y is negative, so eTop.
            if (Math.Abs(v.X) >= Math.Abs(v.Y))
                return v.X >= 0 ? PointInNodeType.eRight : PointInNodeType.eLeft;
            return v.Y >= 0 ? PointInNodeType.eBottom : PointInNodeType.eTop;
        }

        private static List<Point> Route(params Point[] points)
        {
            return new List<Point>(points);
        }

        /// <summary>
        /// 去掉重合点和同一直线上的中间点
        /// </summary>
        private static List<Point> Simplify(List<Point> points)
        {
            List<Point> result = new List<Point>();
            foreach (Point p in points)
            {
                // Consecutive duplicate points are skipped, which happens when a stub already lies
                // on the turning column or row.
                if (result.Count > 0 && result[result.Count - 1] == p)
                    continue;
                if (result.Count >= 2)
                {
                    Point a = result[result.Count - 2];
                    Point b = result[result.Count - 1];
                    bool sameX = a.X == b.X && b.X == p.X;
                    bool sameY = a.Y == b.Y && b.Y == p.Y;
                    // Three points sharing X or Y make the middle one redundant, so it is dropped
                    // before the new point is added.
                    if (sameX || sameY)
                        result.RemoveAt(result.Count - 1);
                }
                result.Add(p);
            }
            // A route that collapses to one point is doubled, so callers always get at least one
            // segment.
            if (result.Count == 1)
                result.Add(result[0]);
            return result;
        }

        private static double Length(List<Point> points)
        {
            double length = 0;
            for (int i = 1; i < points.Count; i++)
                length += (points[i] - points[i - 1]).Length;
            return length;
        }

        /// <summary>
        /// 连线（不含紧贴接口的首尾两段）是否穿过两端节点
        /// </summary>
        private static bool HasConflict(List<Point> points, MindBaseNode source, MindBaseNode target)
        {
            List<Rect> rects = new List<Rect>();
            foreach (MindBaseNode node in new[] { source, target })
            {
                if (node == null)
                    continue;
                Rect rect = node.ContentRect;
                // Shrinking each rect by ConflictInset lets a segment that runs exactly along a
                // node edge count as clear. A rect that shrinks to nothing is skipped.
                rect.Inflate(-ConflictInset, -ConflictInset);
                if (!rect.IsEmpty)
                    rects.Add(rect);
            }
            // The loop runs from 1 to Count-3, so the first and last segments, which start inside
            // the port's own node, are never tested. Routes of three or fewer points never
            // conflict.
            for (int i = 1; i < points.Count - 2; i++)
            {
                foreach (Rect rect in rects)
                {
                    if (SegmentCrosses(points[i], points[i + 1], rect))
                        return true;
                }
            }
            return false;
        }

        private static bool SegmentCrosses(Point a, Point b, Rect rect)
        {
            Rect segment = new Rect(a, b);
            // A zero-width box means a vertical segment. Any other segment is tested as horizontal
            // at a.Y. The strict comparisons treat touching an edge as not crossing.
            if (segment.Width == 0)
                return a.X > rect.Left && a.X < rect.Right && segment.Bottom > rect.Top && segment.Top < rect.Bottom;
            return a.Y > rect.Top && a.Y < rect.Bottom && segment.Right > rect.Left && segment.Left < rect.Right;
        }

        /// <summary>
        /// 按约束平移各段：横段上下移、竖段左右移，并保持与相邻段相连
        /// </summary>
        private static List<Point> ApplyConstraint(List<Point> points, List<int> constraint)
        {
            List<Point> result = new List<Point>(points);
            int segmentCount = result.Count - 1;
            for (int i = 0; i < constraint.Count && i < segmentCount; i++)
            {
                // The last constraint value always targets the final segment, whatever the count.
                // Earlier values target segments by index in the current list, including points
                // inserted by earlier steps.
                int segment = i == constraint.Count - 1 ? segmentCount - 1 : i;
                int offset = constraint[i];
                // 首尾两点在接口上，不能移动
                if (offset == 0 || segment == 0 && segmentCount == 1)
                    continue;
                int from = segment;
                int to = segment + 1;
                Point a = result[from];
                Point b = result[to];
                // Moving a segment across its own direction keeps the neighbouring perpendicular
                // segments attached. For example, with (0,0),(20,0),(20,50),(40,50) and constraint
                // [5], the last segment shifts by (0,5), giving
                // (0,0),(20,0),(20,55),(40,55),(40,50).
                Vector shift = a.Y == b.Y ? new Vector(0, offset) : new Vector(offset, 0);
                if (from == 0)
                {
                    // The start point stays on its port, so a new corner at a+shift is inserted
                    // and the old second point is shifted instead.
                    result.Insert(1, a + shift);
                    to++;
                    result[to] = result[to] + shift;
                }
                else if (to == result.Count - 1)
                {
                    result[from] = result[from] + shift;
                    // Likewise, the end point stays fixed, and a new corner b+shift is inserted
                    // just before it.
                    result.Insert(to, b + shift);
                }
                else
                {
                    result[from] = a + shift;
                    result[to] = b + shift;
                }
                segmentCount = result.Count - 1;
            }
            return result;
        }
    }
}
