/*
 * Lays out a mind map as a compact tree, draws elbow connectors, and works out where a dragged
 * node would be dropped among its siblings. GetTotalNeedsSizeForNode measures each subtree
 * recursively and caches the sizes on the node's LayoutPosiUtil. LayoutNodeAndSubnodes then walks
 * the tree top-down and reads those cached heights to stack siblings, so measuring must run before
 * layout. The root splits its children into a right and a left column. Deeper nodes keep all their
 * children on the side of the root they sit on. Connector drawing and the insert-index calculation
 * read the node positions and content rectangles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Business.Enum;
using WPFMindControls.Node;
using System.Reflection;
using Infrastucture;
using Business.BusinessModel.Model;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// Compact tree layout where each column of children starts just below its parent and is
    /// stacked vertically, using the gaps set in the constructor.
    /// </summary>
    public class CompactLayoutHelper : BaseLayoutHelper
    {
        public CompactLayoutHelper()
            : base()
        {
            this.RootLabelTopGap = 8;
            this.RootLabelLeftGap = 5;
            this.MainLabelTopGap = 7;
            this.MainLabelLeftGap = 4;
            this.NormalLabelTopGap = 6;
            this.NormalLabelLeftGap = 4;
            this.NormalImageTopGap = 4;
            this.NormalImageLeftGap = 4;

            this.OutBorderWidth = 4;

            this.AddBtnSize = 15;
            this.BackBtnSize = 13;

            this.RootFontSize = 14.0;
            this.MainFontSize = 14.0;
            this.NormalFontSize = 14.0;

            // A first-level node gets a horizontal gap of 30 and deeper levels get 10. NodeYGap of
            // 5 is applied twice per node as vertical padding when measuring.
            this.NodeBigGap = 30;
            this.NodeXGap = 10;
            this.NodeYGap = 5;

        }

        /// <summary>
        /// 扩散模式下，根节点与一级节点的距离，和一级节点与二级节点的距离差
        /// </summary>
        private int NodeBigGap { get; set; }

        /// <summary>
        /// Horizontal offset from the root's center where the first-level columns start: 20 to the
        /// right and 20 to the left.
        /// </summary>
        private int NodeLineWidth = 20;

        /// <summary>
        /// Measures the space a node and its visible subtree need, stores it on LayoutPosiUtil, and
        /// returns it. A null node yields Size.Empty.
        /// </summary>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node == null)
            {
                return System.Windows.Size.Empty;
            }

            NodeDebug.logNode(node, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            List<MindBaseNode> childNodes = node.ChildNodes;

            // The cache is created on first use, because layout and insertion later read
            // TotalNeedsSize and needHeight from it.
            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }

            node.LayoutPosiUtil.ClearNeedsSize();

            double currentWidth = node.Size.Width;
            double currentHeight = node.Size.Height;

            double width = 0.0;
            double totalHeight = 0.0;
            double newTotalWidth = 0.0;
            double newTotalHeight = 0.0;
            double curGap = 0.0;
            double bigGap = 0.0;
            // Vertical padding per non-root node is 5 above and 5 below, so a node 30 high
            // reserves 40.
            double yDefaultGap = this.NodeYGap * 2.0;

            // The root gets no gap. A first-level node gets NodeBigGap (30) and a deeper node gets
            // NodeXGap (10), added to its own width.
            if (node.ParentNode == null)
            {
                totalHeight = currentHeight;
                width = currentWidth;
            }
            else
            {
                if (node.ParentNode.ParentNode == null)
                {
                    curGap = NodeBigGap;
                }
                else
                {
                    curGap = NodeXGap;
                }

                width = currentWidth + curGap;
                totalHeight = currentHeight + yDefaultGap;

            }

            // For the root, curGap is still 0, so bigGap is 0 there as well.
            bigGap = curGap;

            bool isFolded = false;

            // While a node is being dragged, its fold state comes from the model's HideSubNode
            // flag instead of the node's Folded property.
            if (node.Map.DraggingNodes.Contains(node))
            {
                isFolded = node.NodeModel.HideSubNode;
            }
            else
            {
                isFolded = node.Folded;
            }

            if (node.ChildNodes.Count > 0)
            {
                // The root's children are measured even when it is folded or cut. Other nodes
                // measure their children only when expanded and not cut.
                if (!isFolded && !node.NeedCut || node.ParentNode == null)
                {
                    if (node.ParentNode == null)
                    {
                        double rightWidth = 0.0;
                        double rightHeight = 0.0;
                        // Each child subtree is measured recursively. A column stacks its
                        // children, so heights add up while the width is that of the widest child.
                        foreach (MindBaseNode childNode in node.RightChildren)
                        {
                            if (childNode == null)
                            {
                                continue;
                            }
                            Size size = this.GetTotalNeedsSizeForNode(childNode);
                            rightHeight += size.Height;
                            rightWidth = Math.Max(rightWidth, size.Width);
                        }
                        // RightNeedsSize stores the column on its own, before the root's width is
                        // added.
                        node.LayoutPosiUtil.RightNeedsSize = new Size(rightWidth, rightHeight);
                        rightWidth += node.Width;
                        if (childNodes.Count > 0)
                        {
                            rightWidth += bigGap * 2.0;
                        }


                        double leftWidth = 0.0;
                        double leftHeight = 0.0;
                        foreach (MindBaseNode childNode in node.LeftChildren)
                        {
                            if (childNode == null)
                            {
                                continue;
                            }
                            Size size = this.GetTotalNeedsSizeForNode(childNode);
                            leftHeight += size.Height;
                            leftWidth = Math.Max(leftWidth, size.Width);
                        }
                        node.LayoutPosiUtil.LeftNeedsSize = new Size(leftWidth, leftHeight);
                        leftWidth += node.Width;
                        if (childNodes.Count > 0)
                        {
                            leftWidth += bigGap * 2.0;
                        }

                        // Each column is treated as at least as tall as the root itself.
                        rightHeight = Math.Max(rightHeight, totalHeight);
                        leftHeight = Math.Max(leftHeight, totalHeight);

                        // The wider side is mirrored so the root stays centered. With a root width
                        // of 100, a right column of 200 and a left column of 150, rightWidth is
                        // 300 and leftWidth is 250, giving 300*2-100 = 500.
                        newTotalWidth = Math.Max(leftWidth, rightWidth) * 2 - node.Width;
                        newTotalHeight = Math.Max(rightHeight, leftHeight);
                    }
                    else
                    {
                        // Children stack below the node. totalHeight already holds the node's
                        // height plus 10, then gains every child's height and the node's height
                        // again. A 30-high node with two 40-high children gives 30+10+80+30 = 150.
                        double subWidth = 0.0;
                        foreach (MindBaseNode childNode in childNodes)
                        {
                            if (childNode == null)
                            {
                                continue;
                            }
                            Size size = this.GetTotalNeedsSizeForNode(childNode);
                            totalHeight += size.Height;
                            subWidth = Math.Max(subWidth, size.Width);
                        }
                        totalHeight += node.Height;
                        node.LayoutPosiUtil.SubNeedsSize = new Size(subWidth, totalHeight);

                        // The width is the node itself, the widest child subtree, and the gap
                        // before the child column.
                        newTotalWidth = node.Width + subWidth;
                        if (childNodes.Count > 0)
                        {
                            newTotalWidth += bigGap;
                        }

                        newTotalHeight = Math.Max(currentHeight, totalHeight);
                    }
                }
                else
                {
                    // Folded or cut nodes count only themselves plus their gaps, so their subtree
                    // takes no space.
                    newTotalWidth = width;
                    newTotalHeight = totalHeight;
                }
            }
            else
            {
                newTotalWidth = width;
                newTotalHeight = totalHeight;
            }
            node.LayoutPosiUtil.TotalNeedsSize = new Size(newTotalWidth, newTotalHeight);
            // needHeight records the height measured here. LayoutNodeAndSubnodes compares it with
            // the node's height at placement time.
            node.LayoutPosiUtil.needHeight = currentHeight;

            Size result = new Size(newTotalWidth, newTotalHeight);

            NodeDebug.logPostionUtil(node, this.GetType().Name, MethodBase.GetCurrentMethod().Name);
            return result;
        }

        /// <summary>
        /// Places a node and, recursively, its visible children from an origin chosen by the
        /// caller. For a non-root node it relies on LayoutPosiUtil values from an earlier
        /// GetTotalNeedsSizeForNode pass.
        /// </summary>
        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node == null)
            {
                return;
            }

            NodeDebug.logNode(node, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            WPFMindControls.Map.MindMap map = node.Map;

            Point adjustedPosition = new Point(0, 0);
            if (node.ParentNode == null)
            {
                // A root given (0,0) is centered in the map. A 1000x800 map and a 100x40 root put
                // it at (450, 380).
                if (origin.X == 0 && origin.Y == 0)
                {
                    Size needsSize = new Size(map.Width, map.Height);
                    adjustedPosition = new Point((needsSize.Width - node.Width) / 2, (needsSize.Height - node.Height) / 2);
                }
                else
                {
                    adjustedPosition = origin;
                }
            }
            else
            {
                // A child is moved up by NodeYGap plus half of any growth in height since it was
                // measured. If the height is unchanged, the shift is just 5.
                adjustedPosition = new Point(origin.X, origin.Y - (node.Height - node.LayoutPosiUtil.needHeight) / 2.0 - NodeYGap);
            }


            node.DefaultPosition = new Point(adjustedPosition.X, adjustedPosition.Y);
            NodeDebug.logPoint(node, "DefaultPosition", node.DefaultPosition, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            Point ptCenter = centerOfRect(node.ContentRect);
            NodeDebug.logPoint(node, "ptCenter", ptCenter, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            if (node.ParentNode != null)
            {
                // The fold button goes on the side away from the parent. Print mode always uses
                // the right side.
                if (node.DefaultPosition.X > node.ParentNode.DefaultPosition.X || this.IsPrintMode)
                {
                    node.FoldBtnPosition = FoldBtnPosition.Right;
                }
                else
                {
                    node.FoldBtnPosition = FoldBtnPosition.Left;
                }
            }

            if (node.ChildNodes.Count > 0)
            {
                if (!node.Folded && !node.NeedCut || node.ParentNode == null)
                {
                    Point center = centerOfRect(node.ContentRect);

                    if (node.ParentNode == null)
                    {
                        // Right children start 20 to the right of the root's center and 30 below
                        // it. Left children start 20 to the left of the center and 60 below it.
                        double lx = NodeBigGap;
                        double offX = center.X + this.NodeLineWidth;
                        double offY = center.Y + lx;
                        this.LayoutRightSubnodes(node, node.RightChildren, new Point(offX, offY), animated);

                        offX = center.X - this.NodeLineWidth;
                        offY = center.Y + 2 * lx;
                        this.LayoutLeftSubnodes(node, node.LeftChildren, new Point(offX, offY), animated);
                    }
                    else
                    {
                        double lx = NodeXGap;
                        // A non-root node keeps its whole subtree on its own side of the root,
                        // judged by Location rather than DefaultPosition. Print mode forces the
                        // right side.
                        if (node.Location.X > map.RootNode.Location.X || this.IsPrintMode)
                        {
                            // On the right, the child column starts 10 past the node's right edge.
                            // On the left it ends 10 before the node's left edge, and
                            // LayoutLeftSubnodes then shifts each child by its own width.
                            double offX = node.Location.X + node.Width + lx;
                            double offY = center.Y + lx;
                            this.LayoutRightSubnodes(node, node.ChildNodes, new Point(offX, offY), animated);
                        }
                        else
                        {
                            double offX = node.Location.X - lx;
                            double offY = center.Y + lx;
                            this.LayoutLeftSubnodes(node, node.ChildNodes, new Point(offX, offY), animated);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stacks a column of children from the origin. Each child's slot height comes from its
        /// cached TotalNeedsSize, so the subtree must already have been measured.
        /// </summary>
        protected void LayoutRightSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin, bool animate)
        {
            // A folded root still lays out its children. Any other folded node stops here.
            if (mapNode.Folded && mapNode.ParentNode != null)
            {
                return;
            }

            if (nodes.Count == 0)
            {
                return;
            }

            NodeDebug.logNode(mapNode, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            double x = origin.X;
            double y = origin.Y;

            // A lone child is placed at the origin directly, without the half-height offset used
            // when there are several children.
            if (nodes.Count == 1)
            {
                Point rtCenter = centerOfRect(mapNode.ContentRect);

                MindBaseNode node = nodes[0];
                if (node != null)
                {
                    this.LayoutNodeAndSubnodes(node, new Point(x, y), animate);
                }
            }
            else
            {
                // Several children start half the parent's height lower. Each following child then
                // starts below the previous child's measured subtree height.
                y += mapNode.Height / 2;

                foreach (MindBaseNode node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }

                    this.LayoutNodeAndSubnodes(node, new Point(x, y), animate);
                    y += node.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }
        }

        /// <summary>
        /// Left-column counterpart of LayoutRightSubnodes. Here origin.X is the right edge the
        /// children must end at.
        /// </summary>
        protected void LayoutLeftSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin, bool animate)
        {
            if (mapNode.Folded && mapNode.ParentNode != null)
            {
                return;
            }

            if (nodes.Count == 0)
            {
                return;
            }

            NodeDebug.logNode(mapNode, this.GetType().Name, MethodBase.GetCurrentMethod().Name);

            double x = origin.X;
            double y = origin.Y;

            if (nodes.Count == 1)
            {
                Point rtCenter = centerOfRect(mapNode.ContentRect);

                MindBaseNode node = nodes[0];
                if (node != null)
                {
                    // Subtracting the child's width right-aligns it to x. For example, x of 400
                    // and a width of 120 put its left edge at 280.
                    Point pt = new Point(x - node.Width, y);
                    this.LayoutNodeAndSubnodes(node, pt, animate);
                }
            }
            else
            {
                // On this side y starts at origin.Y with no half-height offset, and advances by
                // each child's measured subtree height.
                foreach (MindBaseNode node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }

                    Point pt = new Point(x - node.Width, y);
                    this.LayoutNodeAndSubnodes(node, pt, animate);
                    y += node.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }
        }

        /// <summary>
        /// Draws an elbow connector from each visible node to its parent, then recurses through
        /// DrawConnetPath into the children.
        /// </summary>
        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            if (node == null)
            {
                return;
            }

            try
            {
                // A node being dragged gets no connector to its parent while it moves.
                if (node.ParentNode != null && !node.Map.DraggingNodes.Contains(node))
                {
                    // The start point is the parent's content center raised by half the parent's
                    // height. The end point is the child's content center moved left by half its
                    // width.
                    Point pt = centerOfRect(node.ParentNode.ContentRect);
                    pt.Y -= (node.ParentNode.Height / 2);

                    Point pt1 = centerOfRect(node.ContentRect);
                    pt1.X -= (node.Width / 2);

                    // The corner shares the start's X and the end's Y, so the line runs vertically
                    // from the parent and then horizontally into the child.
                    Point controlPoint = new Point(pt.X, pt1.Y);

                    Pen pen = new Pen(lineColor, 1);
                    if (node.NodeModel.NodeType == MMNodeType.Summary)
                    {
                        // Summary nodes use a dashed line. WPF measures the dash of 3 and gap of 6
                        // in multiples of the pen thickness, which is 1 here.
                        pen.DashStyle = new DashStyle(new List<double> { 3, 6 }, 2.0);
                    }

                    // Freezing makes the pen unmodifiable, which lets WPF skip change tracking
                    // when rendering it.
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }

                    drawer.DrawLine(pen, pt, controlPoint);
                    drawer.DrawLine(pen, controlPoint, pt1);
                }

                // This uses the same visibility rule as measuring: only expanded, uncut nodes, or
                // the root, draw their children's connectors.
                if (!node.Folded && !node.NeedCut || node.ParentNode == null)
                {
                    foreach (MindBaseNode child in node.ChildNodes)
                    {
                        DrawConnetPath(child, lineColor, drawer, lineType, offsetX, offsetY);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, which ends drawing for this node's
                // remaining children.
                Logger.LogException("绘制节点连线时出错！", ex);
            }
        }

        /// <summary>
        /// Works out where a dragged node would be dropped among its siblings, from where the drag
        /// began (sourcePosition) and where the pointer is now (currentPosition). Fields that are
        /// not changed keep -1 or the node's current index.
        /// </summary>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            // The root has no siblings, so all three indexes stay -1 for it.
            NodeIndex index = new NodeIndex(-1, -1, -1);

            if (node.ParentNode == null)
            {
                return index;
            }

            MindBaseNode parentNode = node.ParentNode;
            // Starting from the node's current index in each of its parent's lists means dropping
            // it where it already is returns those same indexes.
            if (parentNode.LeftChildren.Contains(node))
            {
                index.LeftIndex = parentNode.LeftChildren.IndexOf(node);
            }
            if (parentNode.RightChildren.Contains(node))
            {
                index.RightIndex = parentNode.RightChildren.IndexOf(node);
            }
            if (parentNode.ChildNodes.Contains(node))
            {
                index.TotalIndex = parentNode.ChildNodes.IndexOf(node);
            }

            double differY = 0.0;
            bool isFindInRightArea = false;
            List<MindBaseNode> tempList = new List<MindBaseNode>();
            int resultIndex = 0;
            bool isFind = false;
            // Siblings of a root child are split between a left and a right column. Whether the
            // drag started right of the root's Location decides which column the node came from.
            if (parentNode.ParentNode == null)
            {
                //兄弟节点在左侧或右侧.
                isFind = false;
                if (sourcePosition.X > parentNode.Location.X)
                {
                    resultIndex = parentNode.RightChildren.IndexOf(node);
                    if (currentPosition.X >= parentNode.Location.X)
                    {
                        tempList.AddRange(parentNode.RightChildren);
                        differY = sourcePosition.Y - currentPosition.Y;
                        isFindInRightArea = true;
                    }
                    else
                    {
                        // Crossing to the other side clears the old side's index. The node is
                        // inserted before the first child in the new column whose top lies below
                        // the pointer, or appended at the end if none does.
                        index.RightIndex = -1;
                        tempList.AddRange(parentNode.LeftChildren);
                        for (int i = 0; i < tempList.Count; i++)
                        {
                            MindBaseNode childNode = tempList[i];
                            if (childNode.Location.Y - currentPosition.Y > 0)
                            {
                                isFind = true;
                                index.LeftIndex = tempList.IndexOf(childNode);
                                break;
                            }
                        }
                        if (!isFind)
                        {
                            index.LeftIndex = tempList.Count;
                        }
                        return index;
                    }
                }
                else
                {
                    resultIndex = parentNode.LeftChildren.IndexOf(node);
                    if (currentPosition.X < parentNode.Location.X)
                    {
                        tempList.AddRange(parentNode.LeftChildren);
                        differY = sourcePosition.Y - currentPosition.Y;
                    }
                    else
                    {
                        // This is the left-to-right crossing, handled the same way with the
                        // columns swapped.
                        index.LeftIndex = -1;
                        tempList.AddRange(parentNode.RightChildren);
                        isFindInRightArea = true;
                        for (int i = 0; i < tempList.Count; i++)
                        {
                            MindBaseNode childNode = tempList[i];
                            if (childNode.Location.Y - currentPosition.Y > 0)
                            {
                                isFind = true;
                                index.RightIndex = tempList.IndexOf(childNode);
                                break;
                            }
                        }
                        if (!isFind)
                        {
                            index.RightIndex = tempList.Count;
                        }
                        return index;
                    }
                }
            }
            else
            {
                // A deeper node has only one sibling list, so it is scanned through TotalIndex.
                differY = sourcePosition.Y - currentPosition.Y;
                tempList.AddRange(parentNode.ChildNodes);
                resultIndex = tempList.IndexOf(node);
            }

            // A positive differY means the pointer moved up. Siblings above the node are scanned
            // from the top, and the first whose top lies below the pointer gives the new index.
            // With tops at 0, 50 and 100, the node at index 2 and the pointer at y 30, the result
            // is index 1.
            if (differY > 0)
            {
                try
                {
                    // The node is already first, so it cannot move higher.
                    if (resultIndex == 0)
                    {
                        return index;
                    }
                    for (int i = 0; i < resultIndex; i++)
                    {
                        MindBaseNode supNode = tempList[i];

                        // The double negation reduces to supNode.Location.Y > currentPosition.Y.
                        if (!(-(currentPosition.Y - supNode.Location.Y) <= 0))
                        {
                            this.ChangeSupNodeIndex(parentNode, isFindInRightArea, index, i);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(GetType().FullName, ex);
                }
            }
            else
            {
                // Otherwise, siblings are scanned from the bottom up to the node, and the first
                // whose bottom edge lies above the pointer gives the new index. With bottoms at
                // 100, 200 and 300, the node at 0 and the pointer at 250, the result is index 1.
                try
                {
                    if (resultIndex == tempList.Count - 1)
                    {
                        return index;
                    }
                    for (int i = tempList.Count - 1; i >= resultIndex; i--)
                    {
                        MindBaseNode supNode = tempList[i];

                        if (!(supNode.Location.Y + supNode.Height - currentPosition.Y >= 0))
                        {
                            int tempIndex = tempList.IndexOf(supNode);
                            // The node's own slot is not reported as a move.
                            if (tempIndex != resultIndex)
                            {
                                this.ChangeSupNodeIndex(parentNode, isFindInRightArea, index, tempIndex);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(GetType().FullName, ex);
                }
            }

            return index;
        }

        /// <summary>
        /// supNode here is the dragged node's parent. Under the root, the chosen column's index is
        /// set and the other side's is cleared to -1. Deeper in the tree, only TotalIndex changes.
        /// </summary>
        protected void ChangeSupNodeIndex(MindBaseNode supNode, bool isRight, NodeIndex nodeIndex, int tempIndex)
        {
            if (supNode.ParentNode == null)
            {
                if (isRight)
                {
                    nodeIndex.RightIndex = tempIndex;
                    nodeIndex.LeftIndex = -1;
                }
                else
                {
                    nodeIndex.RightIndex = -1;
                    nodeIndex.LeftIndex = tempIndex;
                }
            }
            else
            {
                nodeIndex.TotalIndex = tempIndex;
            }
        }
    }
}
