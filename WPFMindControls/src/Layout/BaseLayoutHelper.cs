/*
 * Abstract base for the layout helpers. It holds spacing and font defaults, measures a branch's
 * bounding box from per-node offsets, picks a branch that fits a print page, and computes the
 * connector line between each node and its parent. A subclass first fills each node's
 * offsetWithParent and DefaultPosition, then calls GetTotalNeedsSizeForNode. That call walks the
 * tree and caches the box in totalSize, minPosi, maxPosi and the big_data fields, which the
 * subclass reads when it places the root. For lines, DrawConnetPath walks the tree,
 * _DrawConnetPath computes snapped endpoints, and ConfigNodeLine hands them to the node's
 * MindLine; DrawLine and LineData then pick a drawing routine by line type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Business.BusinessModel.Model;
using Business.Enum;
using MindNetForWPF.PrintScreenshot;
using WPFMindControls.Line;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 布局帮助类的基类：节点间距等尺寸、整体大小的计算、连线的绘制
    /// </summary>
    public abstract class BaseLayoutHelper
    {
        /// <summary>
        /// 移动分支的来源：手动布局或打印时的临时布局
        /// </summary>
        public static class MoveMode
        {
            public const int HandLayout = 0;
            public const int PrintLayout = 1;
        }

        /// <summary>
        /// 曲线连线两个控制点在两端之间的比例（横向、纵向）
        /// </summary>
        public static double xFactorH = 0.5;
        /// <summary>
        /// Public statics, so one value is shared by every layout helper instance; changing it
        /// affects all of them.
        /// </summary>
        public static double yFactorH = 0;

        /// <summary>
        /// 打印时一页能容纳的分支大小（A4 横版，最多缩小一半）
        /// </summary>
        private const double PageLongSide = MapScreenShot.A4_Height * 1.5;
        /// <summary>
        /// FitInPage accepts a branch in either orientation when it is within 1.5 times the A4
        /// dimensions from MapScreenShot.
        /// </summary>
        private const double PageShortSide = MapScreenShot.A4_Width * 1.5;

        #region 尺寸
        public int RootLabelTopGap { get; set; }
        public int RootLabelLeftGap { get; set; }
        public int MainLabelTopGap { get; set; }
        public int MainLabelLeftGap { get; set; }
        public int NormalLabelTopGap { get; set; }
        public int NormalLabelLeftGap { get; set; }
        public int NormalImageTopGap { get; set; }
        public int NormalImageLeftGap { get; set; }
        public int OutBorderWidth { get; set; }
        public int AddBtnSize { get; set; }
        public int BackBtnSize { get; set; }
        public double RootFontSize { get; set; }
        public double MainFontSize { get; set; }
        public double NormalFontSize { get; set; }
        /// <summary>
        /// NodeXGap is the horizontal gap between a parent and its first child column, and NodeYGap
        /// is the minimum vertical gap between sibling subtrees, as
        /// HorizentalLayoutHelper.PositionNode uses them.
        /// </summary>
        public double NodeXGap { get; set; }
        public double NodeYGap { get; set; }
        #endregion

        public LayoutType LayType { get; set; } = LayoutType.Classical;
        public LayoutPrintMode PrintMode { get; set; } = LayoutPrintMode.None;
        /// <summary>
        /// When the map's layout helper has this set, ConfigNodeLine gives lines their endpoints
        /// but does not call Render.
        /// </summary>
        public bool IsPrintMode { get; set; }

        /// <summary>
        /// 最近一次计算的整体大小及包围盒的左上、右下角
        /// </summary>
        protected Size totalSize;
        protected Point minPosi;
        protected Point maxPosi;
        /// <summary>
        /// big_data_field and big_data are set to the same values as minPosi and maxPosi;
        /// HorizentalLayoutHelper reads big_data_field to shift the root so the branch's top-left
        /// lands where it wants.
        /// </summary>
        protected Point big_data;
        protected Point big_data_field;

        /// <summary>
        /// Defaults only; callers may overwrite any of these through the public setters before
        /// laying out.
        /// </summary>
        protected BaseLayoutHelper()
        {
            RootLabelTopGap = 8;
            RootLabelLeftGap = 5;
            MainLabelTopGap = 7;
            MainLabelLeftGap = 4;
            NormalLabelTopGap = 6;
            NormalLabelLeftGap = 4;
            NormalImageTopGap = 4;
            NormalImageLeftGap = 4;
            OutBorderWidth = 4;
            AddBtnSize = 15;
            BackBtnSize = 13;
            RootFontSize = 14;
            MainFontSize = 14;
            NormalFontSize = 14;
            NodeXGap = 30;
            NodeYGap = 9;
        }

        #region 布局
        /// <summary>
        /// 计算节点及其子孙在布局坐标下的包围盒，子类先算好相对位置再调用。
        /// 自由位置的节点取其相对坐标，其余节点由父节点位置加 offsetWithParent 得到
        /// </summary>
        public virtual Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            // A null node returns Size.Empty and leaves the cached totals from the previous
            // measurement untouched.
            if (node == null)
                return Size.Empty;

            if (node.LayoutPosiUtil == null)
                node.LayoutPosiUtil = new LayoutPostionUtil();
            // The start point is the node's own DefaultPosition, or its free RelativePostion, so
            // the box is in the same coordinates the subclass used. Example: root at (0,0) sized
            // 100x40 with one child at offset (130,-10) sized 80x30 gives a union of (0,-10) to
            // (210,40), so totalSize is 210x50 and minPosi is (0,-10).
            Point position = LayoutPosition(node, node.LayoutPosiUtil.DefaultPosition);
            Rect bounds = MeasureBranch(node, position);

            minPosi = bounds.TopLeft;
            maxPosi = bounds.BottomRight;
            big_data_field = minPosi;
            big_data = maxPosi;
            totalSize = bounds.Size;
            return totalSize;
        }

        private static Point LayoutPosition(MindBaseNode node, Point treePosition)
        {
            // Free layout is a static switch; when it is on, a stored RelativePostion replaces the
            // tree position, and that replaced position also becomes the base for the node's
            // children.
            if (FreeLayoutHelper.FreeLayoutEnable && node.RelativePostion.HasValue)
                return node.RelativePostion.Value;
            return treePosition;
        }

        private static Rect MeasureBranch(MindBaseNode node, Point position)
        {
            Rect bounds = new Rect(position, new Size(node.Width, node.Height));
            // The root's children are measured whenever the root is not folded, even if the root
            // is marked NeedCut; other nodes need ShouldConsiderChild.
            if (ShouldConsiderChild(node) || node.ParentNode == null && !node.Folded)
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    // Null children are skipped, and a child without layout data gets a fresh one,
                    // so its default offset is used.
                    if (child == null)
                        continue;
                    if (child.LayoutPosiUtil == null)
                        child.LayoutPosiUtil = new LayoutPostionUtil();
                    Point offset = child.LayoutPosiUtil.offsetWithParent;
                    // Offsets chain from the parent's final position, so moving a free-positioned
                    // parent carries its whole subtree with it.
                    Point childPosition = LayoutPosition(child, new Point(position.X + offset.X, position.Y + offset.Y));
                    bounds.Union(MeasureBranch(child, childPosition));
                }
            }
            node.LayoutPosiUtil.TotalNeedsSize = bounds.Size;
            // LeftTopOffset is where the node's own top-left sits inside its branch box; in the
            // example above the root gets (0,10).
            node.LayoutPosiUtil.LeftTopOffset = new Point(position.X - bounds.X, position.Y - bounds.Y);
            return bounds;
        }

        /// <summary>
        /// 正式布局前的准备：保证每个节点都有布局数据
        /// </summary>
        public virtual void PreLayoutNodeAndSubnodes(MindBaseNode node, Point origin)
        {
            // A null node does nothing. Unlike MeasureBranch, this recurses into every child
            // regardless of folding or cut state.
            if (node == null)
                return;
            if (node.LayoutPosiUtil == null)
                node.LayoutPosiUtil = new LayoutPostionUtil();
            foreach (MindBaseNode child in node.ChildNodes)
            {
                PreLayoutNodeAndSubnodes(child, origin);
            }
        }

        /// <summary>
        /// Subclasses turn the relative layout into the final positions of the node and its visible
        /// descendants, starting from origin.
        /// </summary>
        public abstract void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated = false);

        /// <summary>
        /// 拖动节点到鼠标位置时在兄弟节点中的插入位置，不支持拖动排序的布局返回 null
        /// </summary>
        public virtual NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            // The base layout does not reorder by dragging, so callers must handle a null result.
            return null;
        }

        /// <summary>
        /// 子节点自上而下排列的布局：插到第一个顶边在鼠标下方的兄弟节点之前
        /// </summary>
        protected static NodeIndex GetInsertIndexByTop(MindBaseNode node, Point currentPosition)
        {
            // The root and a null node have no siblings to reorder among, so both return null.
            if (node == null || node.ParentNode == null)
                return null;
            var siblings = node.ParentNode.ChildNodes;
            int index = siblings.IndexOf(node);
            // The default result, kept when no sibling's top lies below the mouse, is built with
            // siblings.Count - 1, the last index, so dropping below everything moves the node to
            // the end.
            NodeIndex nodeIndex = new NodeIndex(-1, -1, siblings.Count - 1);
            for (int i = 0; i < siblings.Count; i++)
            {
                // The dragged node is skipped, and only each sibling's top edge (Location.Y) is
                // compared with the mouse.
                if (siblings[i] != node && siblings[i].Location.Y > currentPosition.Y)
                {
                    // The index is counted as if the dragged node were removed. With siblings
                    // A,B,C,D, dragging B (1) above D (3) gives 2, because D shifts down one slot;
                    // dragging D above B gives 1.
                    nodeIndex.TotalIndex = i > index ? i - 1 : i;
                    break;
                }
            }
            return nodeIndex;
        }

        /// <summary>
        /// 分支在导图上实际占据的区域
        /// </summary>
        public Rect GetLayoutRectForBranch(MindBaseNode node)
        {
            // Uses the nodes' actual Location and Size on the map rather than layout coordinates;
            // folded or cut subtrees contribute only their root node.
            Rect rect = new Rect(node.Location, node.Size);
            if (ShouldConsiderChild(node))
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    rect.Union(GetLayoutRectForBranch(child));
                }
            }
            return rect;
        }

        /// <summary>
        /// 打印分页：找出一个能放进一页的最大分支（父分支放不下），整个导图放得下时为 null
        /// </summary>
        public void GetFitNodeForSize(MindBaseNode rootNode, out MindBaseNode fitNode)
        {
            fitNode = null;
            MindBaseNode node = rootNode;
            // Each measurement call overwrites the cached totals and node layout data, which is
            // why the whole map is measured again after the loop.
            while (!FitInPage(GetTotalNeedsSizeForNode(node)))
            {
                MindBaseNode biggest = null;
                double biggestArea = -1;
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    // Cut branches and folded children without child nodes are not candidates; &&
                    // binds tighter than ||, so the test is NeedCut or (Folded and no children).
                    if (child.NeedCut || child.Folded && child.ChildNodes.Count == 0)
                        continue;
                    Size size = GetTotalNeedsSizeForNode(child);
                    // The branch with the largest area wins; because the comparison is strict, the
                    // first child wins a tie.
                    if (size.Width * size.Height > biggestArea)
                    {
                        biggestArea = size.Width * size.Height;
                        biggest = child;
                    }
                }
                if (biggest == null)
                {
                    // 单个节点也放不下，只能整块打印
                    fitNode = node == rootNode ? null : node;
                    break;
                }
                // The search stops at the biggest child if it fits, or if its children are not
                // laid out, in which case it is returned even though it is too large; otherwise it
                // descends into that child.
                if (FitInPage(GetTotalNeedsSizeForNode(biggest)) || !ShouldConsiderChild(biggest))
                {
                    fitNode = biggest;
                    break;
                }
                node = biggest;
            }
            // 恢复整图的布局数据
            GetTotalNeedsSizeForNode(rootNode);
        }

        private static bool FitInPage(Size size)
        {
            // Both orientations are tried, so a branch that is tall rather than wide can still fit
            // on a rotated page.
            return (size.Width <= PageLongSide && size.Height <= PageShortSide) || (size.Width <= PageShortSide && size.Height <= PageLongSide);
        }

        /// <summary>
        /// 平移节点的布局位置
        /// </summary>
        protected void moveOffset(MindBaseNode node, Point offset)
        {
            // Only the layout DefaultPosition moves; callers that keep contours, such as
            // HorizentalLayoutHelper.translation, shift those themselves.
            Point position = node.LayoutPosiUtil.DefaultPosition;
            node.LayoutPosiUtil.DefaultPosition = new Point(position.X + offset.X, position.Y + offset.Y);
        }

        protected static bool IsDraggingNode(MindBaseNode node)
        {
            // Null-safe at each step; any missing link means the node is not being dragged.
            return node != null && node.Map != null && node.Map.DraggingNodes != null && node.Map.DraggingNodes.Contains(node);
        }

        /// <summary>
        /// 子节点是否参与布局：折叠或打印时被切出的分支不参与
        /// </summary>
        public static bool ShouldConsiderChild(MindBaseNode node)
        {
            // A null node counts as having no children to consider.
            return node != null && !node.Folded && !node.NeedCut;
        }

        /// <summary>
        /// 游离节点与父节点之间不画连线
        /// </summary>
        public static bool IgnoreChildLineLayout(MindBaseNode node)
        {
            // A node without a model is treated like an unrelated node, so no line is drawn to its
            // parent.
            return node == null || node.NodeModel == null || node.NodeModel.NodeType == MMNodeType.UnrelatedNode;
        }

        public static Point centerOfRect(Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        public static Point centerOfRect(double x, double y, double width, double height)
        {
            return new Point(x + width / 2, y + height / 2);
        }

        /// <summary>
        /// 虚线样式，线越粗间隔越短（间隔以线宽为单位）
        /// </summary>
        public static DashStyle GetDashStyle(double thickness)
        {
            // WPF scales dash lengths by the pen thickness. At thickness 1 this gives a 4 px dash
            // and a 3 px gap; at thickness 3 it gives a 9 px dash and a 6 px gap.
            return thickness < 2 ? new DashStyle(new double[] { 4, 3 }, 0) : new DashStyle(new double[] { 3, 2 }, 0);
        }

        /// <summary>
        /// 端点对齐到像素中心，使细线清晰；keepUnset 时小于 0 的坐标表示未确定，保持不变
        /// </summary>
        protected static void AccuratePathPoints(ref Point startPoint, ref Point endPoint, bool keepUnset = false)
        {
            startPoint = AccuratePoint(startPoint, keepUnset);
            endPoint = AccuratePoint(endPoint, keepUnset);
        }

        private static Point AccuratePoint(Point point, bool keepUnset)
        {
            // Flooring and adding 0.5 puts the point on a pixel centre, for example 10.7 becomes
            // 10.5. With keepUnset, -3.2 stays -3.2; without it, -3.2 becomes -3.5.
            double x = keepUnset && point.X < 0 ? point.X : Math.Floor(point.X) + 0.5;
            double y = keepUnset && point.Y < 0 ? point.Y : Math.Floor(point.Y) + 0.5;
            return new Point(x, y);
        }
        #endregion

        #region 连线
        /// <summary>
        /// 画出节点及其子孙与父节点的连线
        /// </summary>
        public virtual void DrawConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            if (node == null)
                return;
            // A node's own line to its parent is handled before its children; for the root,
            // _DrawConnetPath returns at once because it has no parent.
            DrawLayoutConnetPath(node, lineColor, drawer, lineType, offsetX, offsetY);
            if (ShouldConsiderChild(node))
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    DrawConnetPath(child, lineColor, drawer, lineType, offsetX, offsetY);
                }
            }
        }

        protected virtual void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // The line is always the NormalID parent-child line; lineType here only sets the
            // default that ConfigNodeLine may replace.
            LineDrawParas paras = new LineDrawParas(MindLine.NormalID, drawer, LayType, lineType);
            _DrawConnetPath(node, paras, lineColor, offsetX, offsetY);
        }

        /// <summary>
        /// 计算节点与父节点连线的两端并交给连线
        /// </summary>
        public static void _DrawConnetPath(MindBaseNode node, LineDrawParas paras, Brush lineColor, double offsetX = 0, double offsetY = 0)
        {
            // Nodes being moved get no new endpoints, so their line keeps its previous data.
            if (node == null || node.ParentNode == null || node.Moving)
                return;
            if (IgnoreChildLineLayout(node))
                return;

            Point startPoint = new Point();
            Point endPoint = new Point();
            // 纵向布局取上下边，其余布局（经典、横向）取左右边
            LayoutType pointLayout = paras.LayType == LayoutType.Vertical ? LayoutType.Vertical : LayoutType.HORIZONTAL;
            LinePointUtils.GetDrawLinePoint(node, pointLayout, paras.LayInfo, ref startPoint, ref endPoint);
            // Subtracting the offsets moves (offsetX, offsetY) to the origin, and snapping comes
            // after, so the half-pixel alignment holds in the shifted coordinates.
            startPoint.Offset(-offsetX, -offsetY);
            endPoint.Offset(-offsetX, -offsetY);
            AccuratePathPoints(ref startPoint, ref endPoint);
            ConfigNodeLine(node, startPoint, endPoint, lineColor, paras);
        }

        /// <summary>
        /// 把两端交给节点上对应的连线，非打印时连线随即重画
        /// </summary>
        public static void ConfigNodeLine(MindBaseNode node, Point startPoint, Point endPoint, Brush lineColor, LineDrawParas paras)
        {
            // A node with no line of that ID is silently skipped.
            MindLine line = node.GetAttachLine(paras.lineID);
            if (line == null)
                return;
            MMLineType lineType = paras.lineType;
            // Normal parent-child lines take their type from the map for this node and line,
            // overriding paras.lineType; lines with other IDs keep the type in paras.
            if (paras.lineID == MindLine.NormalID && node.Map != null)
            {
                lineType = node.Map.GetLineType(node, line);
            }
            line.InitData(startPoint, endPoint, lineType);
            // Rendering happens right away unless the map's helper is in print mode; a node
            // without a map or helper is also rendered right away.
            if (node.Map == null || node.Map.LayoutHelper == null || !node.Map.LayoutHelper.IsPrintMode)
            {
                line.Render();
            }
        }

        /// <summary>
        /// 直线
        /// </summary>
        public static LineDrawData _DrawLineDataPoint(MindLine AttachLine, LineDrawParas paras, Point _startPoint, Point _endPoint, Brush lineColor = null)
        {
            MindBaseNode node = AttachLine.AttachedNode;
            if (lineColor == null)
                lineColor = AttachLine.LineColor;
            Point startPoint = _startPoint;
            Point endPoint = _endPoint;
            // Arrow caps are drawn only when there is a drawer, a map and a root node; with a null
            // drawer, as LineData passes, the endpoints come back unchanged.
            if (node.Map != null && node.Map.RootNode != null && paras.drawer != null)
            {
                double thickness = node.Map.GetLineThicknessIndexValue(node, AttachLine);
                LineCapType[] caps = node.Map.GetLineCaps(node, AttachLine);
                // Each cap call may move the end it draws at, passed by ref, and the second call
                // uses the start point as already moved by the first, so the order matters.
                if (caps[0] == LineCapType.Arrow || AttachLine.LineType == MMLineType.DIRECT_LINE_FREE_ARROW)
                    NodeShapeManager.DrawLineCap(thickness, node.ParentNode, node, lineColor, paras.drawer, AttachLine.LineType, endPoint, ref startPoint, true);
                if (caps[1] == LineCapType.Arrow)
                    NodeShapeManager.DrawLineCap(thickness, node.ParentNode, node, lineColor, paras.drawer, AttachLine.LineType, startPoint, ref endPoint, false);
            }
            LineDrawData data = new LineDrawData();
            data.startPoint = startPoint;
            data.endPoint = endPoint;
            // A straight line's path is just its two endpoints.
            data.ptList = new System.Collections.Generic.List<Point> { startPoint, endPoint };
            return data;
        }

        public static void _DrawLine(MindLine AttachLine, LineDrawParas paras, LineRenderData renderData)
        {
            Brush lineColor = null;
            Point startPoint = AttachLine.StartPoint;
            Point endPoint = AttachLine.EndPoint;
            // Unless only the line itself is wanted, a drag preview's endpoints replace the stored
            // ones; only LineInDragging switches to the select colour, and otherwise a null colour
            // falls back to the line's own colour.
            if (renderData.Mode != (int)LineSelectMode.OnlyLine && AttachLine.DragLine != null)
            {
                startPoint = AttachLine.DragLine.StartPoint;
                endPoint = AttachLine.DragLine.EndPoint;
                if (renderData.Mode == (int)LineSelectMode.LineInDragging)
                    lineColor = AttachLine.SelectColor;
            }
            LineDrawData data = _DrawLineDataPoint(AttachLine, paras, startPoint, endPoint, lineColor);
            AttachLine.Draw(paras, data, renderData);
        }

        /// <summary>
        /// 导图级线型（跟随、折线、直线、曲线）的普通连线由布局按线型绘制，其余线型及流程图连线查绘制表
        /// </summary>
        private static bool UseDrawList(MindLine line)
        {
            // Lines that are not parent-child lines always try the shared draw list first.
            if (line.LineID != MindLine.NormalID)
                return true;
            MMLineType type = line.LineType;
            // Parent-child lines with the map-level types (Default, indirect, direct, curve) skip
            // the list and go straight to the switch in DrawLine or LineData.
            return type != MMLineType.Default && type != MMLineType.LT_Indirect && type != MMLineType.LT_Direct && type != MMLineType.LT_Curve;
        }

        private LineDrawParas LineParas(MindLine line, DrawingContext dc)
        {
            LineDrawParas paras = new LineDrawParas(line, dc, LayType);
            // 横向布局的曲线与经典布局相同
            if (line.LineType == MMLineType.LT_Curve && LayType == LayoutType.HORIZONTAL)
                paras.LayType = LayoutType.Classical;
            return paras;
        }

        /// <summary>
        /// 渲染一条连线
        /// </summary>
        public void DrawLine(MindLine line, DrawingContext dc, LineRenderData renderData)
        {
            LineDrawParas paras = LineParas(line, dc);
            // If the draw list reports it did not draw the line, the switch below is used as the
            // fallback; Default and LT_Direct both end in the straight-line routine.
            if (UseDrawList(line) && LineDrawList.ShareInstance().DrawLine(line, paras, renderData))
                return;
            switch (line.LineType)
            {
                case MMLineType.LT_Curve:
                    ClassicalLayoutHelper._DrawLine(line, paras, renderData);
                    break;
                case MMLineType.LT_Indirect:
                    VerticalLayoutHelper._DrawLine(line, paras, renderData);
                    break;
                default:
                    _DrawLine(line, paras, renderData);
                    break;
            }
        }

        /// <summary>
        /// 连线在给定两端时的轨迹（不绘制）
        /// </summary>
        public LineDrawData LineData(MindLine line, Point startPoint, Point endPoint)
        {
            // A null drawing context makes the straight-line routine skip its arrow caps, so only
            // the path is computed.
            LineDrawParas paras = LineParas(line, null);
            if (UseDrawList(line))
            {
                // A null result from the draw list falls through to the type switch.
                LineDrawData data = LineDrawList.ShareInstance().LineData(line, paras, startPoint, endPoint);
                if (data != null)
                    return data;
            }
            switch (line.LineType)
            {
                case MMLineType.LT_Curve:
                    return ClassicalLayoutHelper._DrawLineDataPoint(line, paras, startPoint, endPoint);
                case MMLineType.LT_Indirect:
                    return VerticalLayoutHelper._DrawLineDataPoint(line, paras, startPoint, endPoint);
                default:
                    return _DrawLineDataPoint(line, paras, startPoint, endPoint);
            }
        }
        #endregion
    }
}
