/*
 * Lays out a mind-map subtree top-down and draws the connecting lines for that arrangement. Each
 * parent sits above its children, which are placed left to right and centred under it.
 * GetTotalNeedsSizeForNode runs the measuring pass first: InitData gives each node fresh layout
 * data and two outlines, then PositionNode works bottom-up, packing siblings by their LayoutBorder
 * outlines and storing each child's offset from its parent. LayoutNodeAndSubnodes then walks
 * top-down, adding those offsets to each parent's location, so it relies on values left by the
 * measuring pass. The static drawing helpers turn a line's endpoints into a point list, with arrow
 * caps and two bends for indirect lines.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

using System.Windows;
using System.Windows.Media;

using Business.BusinessModel.Model;
using Business.Enum;

using WPFMindControls.Map;
using WPFMindControls.Node;
using System.Collections.Concurrent;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 垂直方式布局帮助类
    /// </summary>
    public class VerticalLayoutHelper : BaseLayoutHelper
    {
        // default left
        private double DefLeftMargin = 36;
        /// <summary>
        /// Sets the bend depth for indirect connection lines. _DrawLineDataPoint subtracts from it
        /// how far an arrow cap moved the start point.
        /// </summary>
        private static double PolyLineHeight = 16;

        /// <summary>
        /// Initializes a new instance of the VerticalLayoutHelper class
        /// </summary>
        public VerticalLayoutHelper()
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
            // NodeXGap is the minimum horizontal gap between sibling subtrees. NodeYGap is the
            // vertical gap between a parent and its children's row. PositionNode uses both.
            NodeXGap = 9;
            NodeYGap = 30;
            DefLeftMargin = Convert.ToDouble(ConfigurationManager.AppSettings["DefLeftMargin"]);

            // LayType is handed to the LineDrawParas built in DrawLayoutConnetPath, and
            // _DrawLineDataPoint uses it to choose the bend axis.
            LayType = LayoutType.Vertical;
        }
        /// <summary>
        /// Gives each node a new LayoutPostionUtil with an empty left outline and an empty right
        /// outline, so segments from an earlier pass are not merged again. The root always
        /// recurses; other nodes recurse only when ShouldConsiderChild allows it.
        /// </summary>
        private void InitData(MindBaseNode node)
        {
            if (node is null)
            {
                return;
            }

            node.LayoutPosiUtil = new LayoutPostionUtil();
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            node.FoldBtnPosition = FoldBtnPosition.Bottom;
            node.LayoutPosiUtil.DefaultPosition = default;
            // 递归所有子节点
            if (ShouldConsiderChild(node) || node.ParentNode is null)
            {
                foreach (MindBaseNode chileNode in node.ChildNodes)
                {
                    InitData(chileNode);
                }
            }
        }
        /// <summary>
        /// 计算相对位置
        /// </summary>
        /// <param name="node">目标节点</param>
        private void CalculateRelativePosition(MindBaseNode node)
        {
            try
            {
                // InitData must run before PositionNode, which adds segments to these outlines and
                // reads DefaultPosition.
                InitData(node);
                // Both points are reset before the pass. LayoutNodes later reads big_data_field.X
                // when centring the root.
                big_data_field = new System.Windows.Point(double.PositiveInfinity, double.PositiveInfinity);
                big_data = new System.Windows.Point(double.NegativeInfinity, double.NegativeInfinity);
                PositionNode(node, new Point(0, 0));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 递归计算节点及其子节点的相对位置
        /// </summary>
        /// <param name="node">节点</param>
        /// <param name="origin">父节点原始</param>
        private void PositionNode(MindBaseNode node, Point origin = default(Point))
        {
            // Moves a placed child subtree. moveOffset handles the node, and both of its outlines
            // shift by the same offset so later distance checks see the moved geometry.
            void translation(MindBaseNode targetNode, Point offset)
            {
                moveOffset(targetNode, offset);
                targetNode.LayoutPosiUtil.LeftBorder.translationByOffset(offset);
                targetNode.LayoutPosiUtil.RightBorder.translationByOffset(offset);
            }

            if (node is null)
            {
                return;
            }

            try
            {
                double xOffset = 0;
                double yOffset = 0;
                // A node whose children are not considered keeps xOffset and yOffset at 0.
                if (ShouldConsiderChild(node))
                {
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        MindBaseNode currentNode = node.ChildNodes[i];
                        // The recursive call places the child in its own coordinates and builds
                        // outlines covering its whole subtree, before siblings are arranged
                        // relative to one another.
                        PositionNode(currentNode, default(Point));
                        if (i > 0)
                        {
                            // 先紧挨上一个兄弟节点放置，再根据边界避免重叠
                            MindBaseNode lastNode = node.ChildNodes[i - 1];
                            double xSeparation = NodeXGap;
                            Point lastPosition = lastNode.LayoutPosiUtil.DefaultPosition;
                            Point currentPosition = currentNode.LayoutPosiUtil.DefaultPosition;
                            // Puts the child NodeXGap to the right of the previous sibling's right
                            // edge, at the same Y. Example: previous at X 0 with width 100 and
                            // current at X 0 give a shift of 109 with the gap of 9.
                            Point moveToLast = new Point(lastPosition.X + lastNode.Width - currentPosition.X + xSeparation,
                                lastPosition.Y - currentPosition.Y);
                            translation(currentNode, moveToLast);
                            // The parent's right outline holds the right outlines of all earlier
                            // children, merged at the end of each iteration. If any aligned span
                            // is closer than NodeXGap, the child moves right by the shortfall. A
                            // return of 1 also counts as too close, giving a shift of NodeXGap −
                            // 1.
                            double distance = LayoutBorder.GetMinDistance(currentNode.LayoutPosiUtil.LeftBorder, node.LayoutPosiUtil.RightBorder, xSeparation);
                            if (distance < xSeparation)
                            {
                                Point moveRight = new Point(xSeparation - distance, 0);
                                translation(currentNode, moveRight);
                            }
                        }
                        else
                        {
                            Point firstPosition = currentNode.LayoutPosiUtil.DefaultPosition;
                            // The parent goes above the first child by its own height plus
                            // NodeYGap. Each later child is aligned to its predecessor's Y, so all
                            // children share one row.
                            yOffset = firstPosition.Y - node.Height - NodeYGap;
                            xOffset = firstPosition.X;
                        }
                        if (i == node.ChildNodes.Count - 1)
                        {
                            // 将父节点移动到中间
                            Point endPosition = currentNode.LayoutPosiUtil.DefaultPosition;
                            // Centres the parent over the span from the first child's left edge to
                            // the last child's right edge. Example: first child at X 0, last at X
                            // 200 with width 60, and parent width 80 give (260 − 0) / 2 + 0 − 40 =
                            // 90. With a single child this reduces to centring over that child.
                            xOffset = (endPosition.X + currentNode.Width - xOffset) / 2 + xOffset - node.Width / 2;
                        }
                        // Outlines are merged only after the child has been moved, so the next
                        // sibling is measured against its final place.
                        node.LayoutPosiUtil.LeftBorder.AddBorder(currentNode.LayoutPosiUtil.LeftBorder);
                        node.LayoutPosiUtil.RightBorder.AddBorder(currentNode.LayoutPosiUtil.RightBorder);
                    }
                    node.LayoutPosiUtil.DefaultPosition = new Point(xOffset, yOffset);

                    // 算子节点相较于父节点的偏移
                    foreach (MindBaseNode childNode in node.ChildNodes)
                    {
                        Point childPosition = childNode.LayoutPosiUtil.DefaultPosition;
                        Point parentPosition = node.LayoutPosiUtil.DefaultPosition;
                        // LayoutNodes later adds this offset to the parent's location to place the
                        // child.
                        childNode.LayoutPosiUtil.offsetWithParent = new Point(childPosition.X - parentPosition.X,
                            childPosition.Y - parentPosition.Y);
                    }
                }

                // This also covers leaf nodes, which end up at (0, 0).
                node.LayoutPosiUtil.DefaultPosition = new Point(xOffset, yOffset);
                LayoutBorder leftBorder = node.LayoutPosiUtil.LeftBorder;
                Point defaultPosition = node.LayoutPosiUtil.DefaultPosition;
                // The node's own box joins each outline as one vertical segment at its left or
                // right X, reaching 2 beyond the box at top and bottom. AddBorderLine merges it
                // with the children's segments already present.
                Point leftTopPoint = new Point(defaultPosition.X, defaultPosition.Y - 2);
                Point leftBottomPoint = new Point(defaultPosition.X, defaultPosition.Y + node.Height + 2);
                leftBorder.AddBorderLine(LayoutLine.NewLine(leftTopPoint, leftBottomPoint));

                LayoutBorder rightBorder = node.LayoutPosiUtil.RightBorder;
                Point rightTopPoint = new Point(defaultPosition.X + node.Width, defaultPosition.Y - 2);
                Point rightBottomPoint = new Point(defaultPosition.X + node.Width, defaultPosition.Y + node.Height + 2);
                rightBorder.AddBorderLine(LayoutLine.NewLine(rightTopPoint, rightBottomPoint));
            }
            catch (Exception)
            {
                throw;
            }
        }
        #region "UI Logic"
        /// <summary>
        /// 鼠标拖动添加节点的拖动微调
        /// </summary>
        /// <param name="node">挂靠节点</param>
        /// <param name="mousePosition">鼠标位置</param>
        /// <param name="nodeOrPos">挂靠节点坐标 or nodeSizeType</param>
        /// <returns>插入节点的insertIndex</returns>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point mousePosition, Point nodeOrPos)
        {
            if (node is null)
            {
                return null;
            }

            // Starts from the node's current index and changes only TotalIndex. A node without a
            // parent gets that index back unchanged.
            var nodeIndex = node.GetNodeIndex();
            if (node.ParentNode != null)
            {
                List<MindBaseNode> LeftNodeList = new List<MindBaseNode>();
                LeftNodeList.AddRange(node.ParentNode.ChildNodes);
                int selfIndex = LeftNodeList.IndexOf(node);

                // Mouse left of nodeOrPos.X: siblings before the node are scanned from the first,
                // and the first one whose left edge lies right of the mouse gives the new index.
                // Example: siblings at X 0, 100 and 200, node at index 2, mouse X 50 and
                // nodeOrPos.X 210 give index 1.
                if (nodeOrPos.X - mousePosition.X > 0)
                {
                    try
                    {
                        // The first sibling has no earlier position to move to.
                        if (selfIndex == 0)
                        {
                            return nodeIndex;
                        }
                        for (int i = 0; i < selfIndex; i++)
                        {
                            MindBaseNode sliBaseNode = LeftNodeList[i];
                            if (sliBaseNode.Location.X - mousePosition.X > 0)
                            {
                                int newIndex = LeftNodeList.IndexOf(sliBaseNode);
                                if (newIndex == selfIndex)
                                {
                                    break;
                                }
                                nodeIndex.TotalIndex = newIndex;
                                break;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        // Errors are published as an error TrackedMessage on the shared event
                        // aggregator rather than thrown. The index as changed so far is then
                        // returned.
                        Infrastucture.EventNames.TrackedMessage err_msg =
                        new Infrastucture.EventNames.TrackedMessage(this.GetType().FullName,
                        Infrastucture.EventNames.MessageType.Error, ee);
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(err_msg);
                    }
                }
                else
                {
                    try
                    {
                        // The last sibling has no later position to move to.
                        if (selfIndex == LeftNodeList.Count - 1)
                        {
                            return nodeIndex;
                        }
                        // Mouse at or right of nodeOrPos.X: siblings are scanned from the last
                        // down to the node itself. The first one whose right edge lies left of the
                        // mouse gives the new index; reaching the node itself keeps the index.
                        for (int i = LeftNodeList.Count - 1; i >= selfIndex; i--)
                        {
                            MindBaseNode sliBaseNode = LeftNodeList[i];
                            if (sliBaseNode.Location.X + sliBaseNode.Width - mousePosition.X < 0)
                            {
                                int newIndex = LeftNodeList.IndexOf(sliBaseNode);
                                if (newIndex == selfIndex)
                                {
                                    break;
                                }
                                nodeIndex.TotalIndex = newIndex;
                                break;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        Infrastucture.EventNames.TrackedMessage err_msg =
                        new Infrastucture.EventNames.TrackedMessage(this.GetType().FullName,
                        Infrastucture.EventNames.MessageType.Error, ee);
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(err_msg);
                    }
                }
            }
            return nodeIndex;
        }
        /// <summary>
        /// 获取计算的宽高
        /// </summary>
        /// <param name="node">目标节点</param>
        /// <returns>所有node有效范围-包括根节点的size</returns>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node is null)
            {
                return Size.Empty;
            }
            // The measuring pass runs here, so positions and offsets are current before the base
            // implementation is called.
            CalculateRelativePosition(node);
            return base.GetTotalNeedsSizeForNode(node);
        }

        /// <summary>
        /// Turns stored offsets into positions top-down: each node goes to its parent's location
        /// plus offsetWithParent. Nothing is placed when the node has no Map.
        /// </summary>
        private void LayoutNodes(MindBaseNode node, Point origin)
        {
            try
            {
                MindMap map = node.Map;
                if (map is null)
                {
                    return;
                }
                Point targetPoint = new Point(node.LayoutPosiUtil.offsetWithParent.X + origin.X, node.LayoutPosiUtil.offsetWithParent.Y + origin.Y);
                // The root laid out from (0, 0) is instead centred in the map. Its X is half the
                // map's width beyond totalSize.Width, minus big_data_field.X, plus DefLeftMargin
                // and the root's own X; its Y is fixed at 50. The cast requires the map to be a
                // FrameworkElement.
                if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
                {
                    double Xoffset = 0;
                    Xoffset = (((FrameworkElement)map).Width - totalSize.Width) / 2 - big_data_field.X + DefLeftMargin;
                    targetPoint = new Point(Xoffset + node.LayoutPosiUtil.DefaultPosition.X, 50);
                }

                node.DefaultPosition = targetPoint;
                if (ShouldConsiderChild(node) || node.ParentNode is null)
                {
                    foreach (MindBaseNode childNode in node.ChildNodes)
                    {
                        if (childNode is null)
                        {
                            continue;
                        }
                        // Children take the parent's Location as their origin, not the
                        // DefaultPosition just assigned.
                        LayoutNodes(childNode, new Point(node.Location.X, node.Location.Y));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node is null)
            {
                return;
            }
            // Clearing the offset makes the given node land exactly on origin, except the root
            // with origin (0, 0), which is centred instead.
            node.LayoutPosiUtil.offsetWithParent = default(Point);
            LayoutNodes(node, origin);
        }
        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType,
            double offsetX = 0, double offsetY = 0)
        {
            // Every connection drawn by this layout uses MindLine.NormalID and this helper's
            // LayType.
            LineDrawParas paras = new LineDrawParas(WPFMindControls.Line.MindLine.NormalID, drawer, LayType, lineType);
            _DrawConnetPath(node, paras, lineColor, offsetX, offsetY);
        }

        /// <summary>
        /// 绘制节点间连线
        /// </summary>
        /// <param name="node">绘制的目标节点</param>
        /// <param name="paras">额外参数</param>
        /// <param name="lineColor">颜色</param>
        /// <param name="offsetX">偏移量x</param>
        /// <param name="offsetY">偏移量y</param>
        public static void _DrawConnetPath(MindBaseNode node, LineDrawParas paras, Brush lineColor,
                                           double offsetX = 0, double offsetY = 0)
        {
            // Delegates to the shared implementation in BaseLayoutHelper.
            BaseLayoutHelper._DrawConnetPath(node, paras, lineColor, offsetX, offsetY);
        }

        /// <summary>
        /// 详细绘制
        /// </summary>
        /// <param name="AttachLine">连线</param>
        /// <param name="paras">额外参数</param>
        /// <param name="_startPoint">起始点</param>
        /// <param name="_endPoint">结束点</param>
        /// <param name="lineColor">颜色</param>
        /// <returns>绘制数据</returns>
        public static LineDrawData _DrawLineDataPoint(WPFMindControls.Line.MindLine AttachLine, LineDrawParas paras,
                                                  Point _startPoint, Point _endPoint, Brush lineColor = null)
        {
            // Builds the point list for one connection: the start point, two bend points for
            // LT_Indirect lines, and the end point.
            MindBaseNode node = AttachLine.AttachedNode;
            MMLineType lineATtype = AttachLine.LineType;
            if (lineColor is null)
            {
                lineColor = AttachLine.LineColor;
            }

            Point startPoint = _startPoint;
            Point endPoint = _endPoint;

            // The pre-cap points are kept because arrow caps may move startPoint and endPoint
            // through ref, and the bend depth is measured against the original start.
            Point orisStartPoint = startPoint;
            Point orisEndPoint = endPoint;
            #region edge
            if (node.Map != null && node.Map.RootNode != null && paras.drawer != null)
            {
                // Caps are drawn only when the node has a map with a root and a DrawingContext is
                // present. lincaps[0] adjusts the start point and lincaps[1] the end point. The
                // second call sees the start point already moved by the first.
                double strokeThickness = node.Map.GetLineThicknessIndexValue(node, null);
                var lincaps = node.Map.GetLineCaps(node, null);
                if (lincaps[0] == LineCapType.Arrow)
                {
                    NodeShapeManager.DrawLineCap(strokeThickness, node.ParentNode, node, lineColor, paras.drawer, lineATtype,
                        endPoint, ref startPoint, true);
                }
                if (lincaps[1] == LineCapType.Arrow)
                {
                    NodeShapeManager.DrawLineCap(strokeThickness, node.ParentNode, node, lineColor, paras.drawer, lineATtype,
                        startPoint, ref endPoint, false);
                }
            }
            #endregion

            List<Point> points = new List<Point>();
            points.Add(startPoint);
            if (lineATtype == MMLineType.LT_Indirect)
            {
                Point medPoint1 = new Point(-1, -1);
                Point medPoint2 = new Point(-1, -1);
                if (paras.LayType == LayoutType.Vertical)
                {
                    // The bend depth is PolyLineHeight less the cap's shift of the start point,
                    // signed toward the end. Example without caps: start (100, 50) and end (200,
                    // 120) give +16, so the bends are (100, 66) and (200, 66).
                    double arg = (orisEndPoint.Y - orisStartPoint.Y);
                    double offset = PolyLineHeight - Math.Abs(startPoint.Y - orisStartPoint.Y);
                    if (arg > 0)
                    {
                        arg = offset;
                    }
                    else
                    {
                        arg = -offset;
                    }

                    // Nodes placed left or right of their parent get no depth, so both bends sit
                    // at the start point's Y.
                    if (node.LayoutPosiUtil.DirInParent == DirectionInParent.Left ||
                        node.LayoutPosiUtil.DirInParent == DirectionInParent.Right)
                    {
                        arg = 0;
                    }

                    medPoint1 = new Point(startPoint.X, startPoint.Y + arg);
                    medPoint2 = new Point(endPoint.X, startPoint.Y + arg);
                }
                else
                {
                    // The same rule applies along X for other layout types, with both bends at
                    // startPoint.X + arg.
                    double arg = (orisEndPoint.X - orisStartPoint.X);
                    double offset = PolyLineHeight - Math.Abs(startPoint.X - orisStartPoint.X);
                    if (arg > 0)
                    {
                        arg = offset;
                    }
                    else
                    {
                        arg = -offset;
                    }

                    if (node.LayoutPosiUtil.DirInParent == DirectionInParent.Left ||
                        node.LayoutPosiUtil.DirInParent == DirectionInParent.Right)
                    {
                        arg = 0;
                    }

                    medPoint1 = new Point(startPoint.X + arg, startPoint.Y);
                    medPoint2 = new Point(startPoint.X + arg, endPoint.Y);
                }
                points.Add(medPoint1);
                points.Add(medPoint2);
            }
            points.Add(endPoint);

            LineDrawData drawData = new LineDrawData();
            drawData.startPoint = startPoint;
            drawData.endPoint = endPoint;
            // ptList holds 2 points for direct lines and 4 for LT_Indirect.
            drawData.ptList = points;
            return drawData;
        }

        /// <summary>
        /// 获取绘制数据
        /// </summary>
        /// <param name="AttachLine">连线</param>
        /// <param name="paras">额外参数</param>
        /// <param name="renderData">绘制参数</param>
        /// <returns>绘制数据</returns>
        protected static LineDrawData _DrawLineData(WPFMindControls.Line.MindLine AttachLine, LineDrawParas paras,
                                                  Line.LineRenderData renderData)
        {
            Brush lineColor = null;
            Point startPoint = AttachLine.StartPoint;
            Point endPoint = AttachLine.EndPoint;
            // Mode 2 uses the line's own points, and the null colour falls back to LineColor
            // later. Any other mode uses the DragLine's points, and mode 1 also uses SelectColor.
            if (renderData.Mode != 2)
            {
                startPoint = AttachLine.DragLine.StartPoint;
                endPoint = AttachLine.DragLine.EndPoint;
                if (renderData.Mode == 1)
                {
                    lineColor = AttachLine.SelectColor;
                }
            }
            return _DrawLineDataPoint(AttachLine, paras, startPoint, endPoint, lineColor);
        }

        /// <summary>
        /// 绘制节点间连线
        /// </summary>
        /// <param name="AttachLine">连线</param>
        /// <param name="paras">额外参数</param>
        /// <param name="renderData">绘制参数</param>
        public static void _DrawLine(WPFMindControls.Line.MindLine AttachLine, LineDrawParas paras, WPFMindControls.Line.LineRenderData renderData)
        {
            // Point data is computed first, then handed with the render settings to the line's own
            // Draw.
            LineDrawData drawData = _DrawLineData(AttachLine, paras, renderData);
            AttachLine.Draw(paras, drawData, renderData);
        }
        #endregion
    }
}
