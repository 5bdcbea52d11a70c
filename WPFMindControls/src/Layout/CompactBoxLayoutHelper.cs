/*
 * Lays out a mind-map tree top-down in compact boxes: children sit side by side in a row below
 * their parent, and the parent is centred over them. GetTotalNeedsSizeForNode must run first. It
 * resets every visible node through InitData, then places each subtree bottom-up in PositionNode,
 * using left and right contour borders to pack siblings. It then measures the extent of the placed
 * positions and stores an offset. LayoutNodeAndSubnodes only shifts the whole tree by that stored
 * offset, and DrawLayoutConnetPath draws parent-child connectors, either straight or as
 * three-segment elbows.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Node;
namespace WPFMindControls.Layout
{
    public class CompactBoxLayoutHelper : BaseLayoutHelper
    {
        #region Field
        public List<MindBaseNode> nodes;
        public List<Edge> edges;

        private double rankSep = 100;
        private double nodeSep = 20;
        private double subTreeSep = 10;
        /// <summary>
        /// Set by GetTotalNeedsSizeForNode and consumed by LayoutNodeAndSubnodes; it stays (0,0)
        /// until the first measurement.
        /// </summary>
        private Point positionOffset;
        private MindBaseNode preLeaf;


        /// <summary>
        /// The bounds start at opposite infinities so the first node visited becomes both minimum
        /// and maximum; CalculateRelativePosition resets them before each measurement.
        /// </summary>
        private Point minPosition = new Point(Double.PositiveInfinity, Double.PositiveInfinity);
        private Point maxPosition = new Point(Double.NegativeInfinity, Double.NegativeInfinity);
        private Int32 m_maxDepth;
        Size mapSize = new Size(2000, 2000);
        #endregion
        #region Property
        List<Double> levelROffset = new List<double>();
        #endregion
        #region Costructor
        /// <summary>
        /// Fixed spacing for this layout: NodeXGap is the horizontal gap PositionNode keeps between
        /// sibling subtrees, and NodeYGap is the vertical gap between a parent and its row of
        /// children.
        /// </summary>
        public CompactBoxLayoutHelper()
        {
            this.RootLabelTopGap = 8; //顶部距离
            this.RootLabelLeftGap = 5; //左边距离
            this.MainLabelTopGap = 7;  //一级顶部距离
            this.MainLabelLeftGap = 4; //一级左边距离
            this.NormalLabelTopGap = 6; //正常节点顶部距离
            this.NormalLabelLeftGap = 4;//正常节点左边距离
            this.NormalImageTopGap = 4;//图片顶部距离
            this.NormalImageLeftGap = 4;//图片左边距离
            this.OutBorderWidth = 4;
            this.AddBtnSize = 15;
            this.BackBtnSize = 13;
            this.RootFontSize = 14;
            this.MainFontSize = 14;
            this.NormalFontSize = 14;
            this.NodeXGap = 9;
            this.NodeYGap = 30;
        }

        #endregion
        #region Method


        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="node"></param>
        public void InitData(MindBaseNode node)
        {
            if (node == null)
            {
                return;
            }
            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }
            // Each pass gets fresh borders, since PositionNode adds child contours and the node's
            // own edges to them.
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            node.FoldBtnPosition = FoldBtnPosition.Bottom;
            // Every visible node restarts at the origin; a leaf keeps (0,0) until its parent's
            // placement shifts it.
            node.DefaultPosition = new Point();
            // Folded subtrees are not reset, matching PositionNode and GetLayoutBorder, which also
            // skip them.
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && !node.Folded)
            {
                foreach (MindBaseNode childNode in node.ChildNodes)
                {
                    InitData(childNode);
                }
            }
        }

        /// <summary>
        /// Records the smallest and largest DefaultPosition over visible nodes; these are node
        /// corners only, so widths and heights do not enlarge the extent.
        /// </summary>
        private void GetLayoutBorder(MindBaseNode node)
        {
            if (node.DefaultPosition.X > maxPosition.X)
            {
                maxPosition.X = node.DefaultPosition.X;
            }
            if (node.DefaultPosition.X < minPosition.X)
            {
                minPosition.X = node.DefaultPosition.X;
            }
            if (node.DefaultPosition.Y > maxPosition.Y)
            {
                maxPosition.Y = node.DefaultPosition.Y;
            }
            if (node.DefaultPosition.Y < minPosition.Y)
            {
                minPosition.Y = node.DefaultPosition.Y;
            }
            // Runs once the whole tree is placed, so the bounds take in every subtree's later
            // translations.
            if (!node.Folded)
            {
                foreach (MindBaseNode childNode in node.ChildNodes)
                {
                    GetLayoutBorder(childNode);
                }
            }
        }

        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            if (node == null)
            {
                return null;
            }
            return node.GetNodeIndex();
        }

        /// <summary>
        /// Runs the full layout and returns the span between the extreme positions. The offset
        /// works out to (200 - minX, 100 - minY), because width - maxX equals -minX. For example,
        /// minX -50 and maxX 250 give width 300 and offset X 300 - 250 + 200 = 250, which moves the
        /// leftmost node to X 200.
        /// </summary>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            CalculateRelativePosition(node);
            mapSize = new Size(maxPosition.X - minPosition.X, maxPosition.Y - minPosition.Y);
            positionOffset = new Point(mapSize.Width - maxPosition.X + 200, mapSize.Height - maxPosition.Y + 100);
            return mapSize;
        }

        /// <summary>
        /// The order matters: InitData must clear positions and borders before PositionNode builds
        /// them, and the bounds must be reset before GetLayoutBorder, which only widens them.
        /// </summary>
        private void CalculateRelativePosition(MindBaseNode node)
        {
            InitData(node);
            minPosition = new Point(Double.PositiveInfinity, Double.PositiveInfinity);
            maxPosition = new Point(Double.NegativeInfinity, Double.NegativeInfinity);
            PositionNode(node);
            GetLayoutBorder(node);
        }

        /// <summary>
        /// Ignores origin and animated, and adds the offset stored by the last
        /// GetTotalNeedsSizeForNode to every node, so it must follow that call; each call adds the
        /// offset again.
        /// </summary>
        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            moveOffset(node, positionOffset);
        }


        /// <summary>
        /// Places a subtree post-order, with positions relative to its own layout. A leaf or folded
        /// node stays at (0,0), and its borders hold only its own edges.
        /// </summary>
        private void PositionNode(MindBaseNode node, Point origin = new Point())
        {

            if (node == null)
            {
                return;
            }
            // Moves a whole subtree together with its contours, so later contour checks see the
            // new place.
            void translation(MindBaseNode targetNode, Point offset)
            {
                moveOffset(targetNode, offset);
                targetNode.LayoutPosiUtil.LeftBorder.translationByOffset(offset);
                targetNode.LayoutPosiUtil.RightBorder.translationByOffset(offset);
            }


            try
            {
                Double posx = 0;
                Double posy = 0;
                if (node.ChildNodes.Count > 0 && !node.Folded)
                {
                    foreach (MindBaseNode childNode in node.ChildNodes)
                    {
                        PositionNode(childNode);
                    }

                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        var childNode = node.ChildNodes[i];
                        if (i > 0)
                        {
                            var preNode = node.ChildNodes[i - 1];
                            var x = NodeXGap;
                            // First aligns this child's subtree to the previous sibling's row and
                            // puts its left edge NodeXGap to the right of that sibling's right
                            // edge.
                            var offsetX = preNode.Location.X + preNode.Width - childNode.Location.X + x;
                            var offsetY = preNode.Location.Y - childNode.Location.Y;
                            translation(childNode, new Point(offsetX, offsetY));
                            // The previous sibling's box alone can understate the overlap, because
                            // deeper nodes of earlier subtrees, gathered in the parent's right
                            // border, may reach further. The child is therefore pushed right until
                            // its left contour clears them by NodeXGap.
                            var minDis = LayoutBorder.GetMinDistance(childNode.LayoutPosiUtil.LeftBorder, node.LayoutPosiUtil.RightBorder, x);
                            if (minDis < x)
                            {
                                var appendOffsetInfo = new Point(x - minDis, 0);
                                translation(childNode, appendOffsetInfo);
                            }
                        }
                        else
                        {
                            // The parent goes above the first child by its own height plus
                            // NodeYGap, so child Y 0 and parent height 40 give Y -70. posx
                            // temporarily holds the first child's left X.
                            posy = childNode.DefaultPosition.Y - node.Height - NodeYGap;
                            posx = childNode.Location.X;
                        }
                        if (i == node.ChildNodes.Count - 1)
                        {
                            // Centres the parent over the span from the first child's left edge to
                            // the last child's right edge. With first X 0, last X 200 and width
                            // 100, and parent width 80, this gives (300 - 0)/2 + 0 - 40 = 110,
                            // whose centre 150 is the span's midpoint. With a single child, both
                            // branches run on it.
                            posx = (childNode.Location.X + childNode.Width - posx) / 2 + posx - node.Width / 2;
                        }
                        // The border is added after the child reaches its final place, so the next
                        // sibling's distance check measures against all earlier subtrees.
                        node.LayoutPosiUtil.LeftBorder.AddBorder(childNode.LayoutPosiUtil.LeftBorder);
                        node.LayoutPosiUtil.RightBorder.AddBorder(childNode.LayoutPosiUtil.RightBorder);
                    }
                }

                node.DefaultPosition = new Point(posx, posy);
                // The node's own left and right edges at its Location, stretched 2 units above and
                // below, close off its contours.
                node.LayoutPosiUtil.LeftBorder.AddBorderLine(LayoutLine.NewLine(new Point(node.Location.X, node.Location.Y - 2), new Point(node.Location.X, node.Location.Y + node.Height + 2)));
                node.LayoutPosiUtil.RightBorder.AddBorderLine(LayoutLine.NewLine(new Point(node.Location.X + node.Width, node.Location.Y - 2), new Point(node.Location.X + node.Width, node.Location.Y + node.Height + 2)));
            }
            catch (Exception ex)
            {
                throw;
            }


        }

        /// <summary>
        /// Shifts a node and all its descendants, folded ones included, by the same amount; borders
        /// are not touched here.
        /// </summary>
        private void moveOffset(MindBaseNode node, Point point)
        {
            node.DefaultPosition = new Point(node.DefaultPosition.X + point.X, node.DefaultPosition.Y + point.Y);
            if (node.ChildNodes.Count > 0)
            {
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    var childNode = node.ChildNodes[i];
                    moveOffset(childNode, point);
                }
            }
        }

        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, Double offsetX = 0, Double offsetY = 0)
        {
            try
            {
                if (node == null)
                {
                    return;
                }
                // A node being dragged gets no connector, and neither does anything beneath it.
                if (node.Moving)
                {
                    return;
                }
                Pen linePen = new System.Windows.Media.Pen(lineColor, 1);
                if (node.ParentNode != null && !IgnoreChildLineLayout(node))
                {
                    if (node.NodeModel.NodeType == MMNodeType.VagueLine)
                    {
                        // The dash pattern is 3 on and 6 off in pen-width units, starting 2 units
                        // into the pattern.
                        linePen.DashStyle = new DashStyle(
                            new List<double>() { 3, 6 },
                            2
                        );
                    }
                    // Freezing makes the pen immutable, so WPF need not track changes to it while
                    // drawing.
                    if (linePen.CanFreeze)
                    {
                        linePen.Freeze();
                    }
                    var startPoint = node.ParentNode.GetDrawLineStartPoint();
                    startPoint.X -= offsetX;
                    startPoint.Y -= offsetY;
                    var endPoint = node.GetDrawLineEndPoint();
                    endPoint.X -= offsetX;
                    endPoint.Y -= offsetY;
                    AccuratePathPoints(ref startPoint, ref endPoint);

                    if (lineType == MMLineType.MutipleLine)
                    {
                        // Elbow connector: down a third of the vertical gap, across to the end X,
                        // then down. A start of (100,0) and an end of (40,90) give p1 (100,30) and
                        // p2 (40,30).
                        var p1 = new Point(startPoint.X, (endPoint.Y - startPoint.Y) / 3.0 + startPoint.Y);
                        var p2 = new Point(endPoint.X, (endPoint.Y - startPoint.Y) / 3.0 + startPoint.Y);
                        drawer.DrawLine(linePen, startPoint, p1);
                        drawer.DrawLine(linePen, p1, p2);
                        drawer.DrawLine(linePen, p2, endPoint);
                    }
                    else
                    {
                        drawer.DrawLine(linePen, startPoint, endPoint);
                    }

                }

                // && binds first, so children are visited when the node is open and not cut, and
                // always for the root.
                if (!node.Folded && !node.NeedCut || node.ParentNode == null)
                {
                    node.ChildNodes.ForEach(childNode =>
                    {
                        DrawConnetPath(childNode, lineColor, drawer, lineType, offsetX, offsetY);
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        #endregion
    }
}
