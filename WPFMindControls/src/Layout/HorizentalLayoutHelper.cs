/*
 * Horizontal tree layout, with the root on the left and children stacked to the right.
 * GetTotalNeedsSizeForNode resets each node's layout data, computes relative positions bottom-up
 * with contour borders so sibling subtrees do not overlap, then lets the base class measure and
 * cache the bounding box. LayoutNodeAndSubnodes then places nodes top-down from the stored
 * offsets, putting the root at the left margin and centring it vertically with the cached box, so
 * a measure must come before each layout. Contours are stored with X and Y swapped so that the
 * vertical-segment contour helper can compare the top and bottom extents of subtrees.
 */
using System.Windows;
using Business.BusinessModel.Model;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 横向布局：根在左，子节点在父节点右侧自上而下排列，子树轮廓互不重叠
    /// </summary>
    public class HorizentalLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// 根节点离导图左边的距离
        /// </summary>
        private const double DefLeftMargin = 50;

        public HorizentalLayoutHelper()
        {
            // This value makes the base line code use left and right edges and draw curves as in
            // the classical layout.
            LayType = LayoutType.HORIZONTAL;
        }

        /// <summary>
        /// Each call replaces the node's LayoutPosiUtil, discarding earlier offsets and positions,
        /// so every measurement starts from scratch. The root's children are reset even when the
        /// root is folded or cut.
        /// </summary>
        private void InitData(MindBaseNode node)
        {
            if (node == null)
                return;
            // 轮廓按 X、Y 互换存放：LeftBorder 为上轮廓，RightBorder 为下轮廓
            node.LayoutPosiUtil = new LayoutPostionUtil();
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            // Children lie to the right, so the fold button is placed on the right side.
            node.FoldBtnPosition = FoldBtnPosition.Right;
            if (ShouldConsiderChild(node) || node.ParentNode == null)
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    InitData(child);
                }
            }
        }

        private void translation(MindBaseNode targetNode, Point offset)
        {
            moveOffset(targetNode, offset);
            // The offset is swapped to match the swapped contour storage: moving a node 20 px down
            // shifts its border segments' XValue by 20.
            targetNode.LayoutPosiUtil.LeftBorder.translationByOffset(new Point(offset.Y, offset.X));
            targetNode.LayoutPosiUtil.RightBorder.translationByOffset(new Point(offset.Y, offset.X));
        }

        /// <summary>
        /// 后序计算相对位置：兄弟节点左边对齐、上下相隔 NodeYGap，父节点在子节点左侧 NodeXGap 处并上下居中
        /// </summary>
        private void PositionNode(MindBaseNode node)
        {
            // A leaf, or a node whose children are not considered, stays at (0,0) in its own
            // relative frame.
            double xOffset = 0;
            double yOffset = 0;
            if (ShouldConsiderChild(node))
            {
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    MindBaseNode child = node.ChildNodes[i];
                    // Post-order: the child's subtree is positioned first, so its contours already
                    // cover all its descendants.
                    PositionNode(child);
                    Point current = child.LayoutPosiUtil.DefaultPosition;
                    if (i > 0)
                    {
                        MindBaseNode last = node.ChildNodes[i - 1];
                        Point lastPosition = last.LayoutPosiUtil.DefaultPosition;
                        // The child is first placed directly under the previous sibling's own box,
                        // with the same X. For example, a previous sibling at (130,0) with height
                        // 30 and NodeYGap 9 puts the child at (130,39).
                        translation(child, new Point(lastPosition.X - current.X, lastPosition.Y + last.Height + NodeYGap - current.Y));
                        // The node's RightBorder holds the bottom contour of the siblings placed
                        // so far; if a deeper subtree comes closer than NodeYGap to the child's
                        // top contour, the child is pushed down by the shortfall, for example a
                        // distance of 3 moves it 6 more.
                        double distance = LayoutBorder.GetMinDistance(child.LayoutPosiUtil.LeftBorder, node.LayoutPosiUtil.RightBorder, NodeYGap);
                        if (distance < NodeYGap)
                        {
                            translation(child, new Point(0, NodeYGap - distance));
                        }
                    }
                    else
                    {
                        // The first child fixes the parent's X: a child at X 0 with parent width
                        // 100 and gap 30 puts the parent at -130. yOffset briefly holds the first
                        // child's top.
                        xOffset = current.X - node.Width - NodeXGap;
                        yOffset = current.Y;
                    }
                    if (i == node.ChildNodes.Count - 1)
                    {
                        Point end = child.LayoutPosiUtil.DefaultPosition;
                        // The parent is centred on the span from the first child's top to the last
                        // child's bottom. For the span 0 to 69 with parent height 40, yOffset is
                        // 34.5 - 20 = 14.5; a single child is both first and last.
                        yOffset = (end.Y + child.Height - yOffset) / 2 + yOffset - node.Height / 2;
                    }
                    // The borders are merged only after the child's final translation, so later
                    // siblings are checked against where this child actually ends up.
                    node.LayoutPosiUtil.LeftBorder.AddBorder(child.LayoutPosiUtil.LeftBorder);
                    node.LayoutPosiUtil.RightBorder.AddBorder(child.LayoutPosiUtil.RightBorder);
                }
                node.LayoutPosiUtil.DefaultPosition = new Point(xOffset, yOffset);
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    Point childPosition = child.LayoutPosiUtil.DefaultPosition;
                    // These offsets are what the base measurement and LayoutNodes add to the
                    // parent's position to place each child.
                    child.LayoutPosiUtil.offsetWithParent = new Point(childPosition.X - xOffset, childPosition.Y - yOffset);
                }
            }

            // The node's own box joins its contours after its children, widened by 2 px on each
            // side along X; LeftBorder gets its top edge and RightBorder its bottom edge.
            node.LayoutPosiUtil.DefaultPosition = new Point(xOffset, yOffset);
            node.LayoutPosiUtil.LeftBorder.AddBorderLine(LayoutLine.NewLine(
                new Point(yOffset, xOffset - 2), new Point(yOffset, xOffset + node.Width + 2)));
            node.LayoutPosiUtil.RightBorder.AddBorderLine(LayoutLine.NewLine(
                new Point(yOffset + node.Height, xOffset - 2), new Point(yOffset + node.Height, xOffset + node.Width + 2)));
        }

        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            if (node == null)
                return Size.Empty;
            // The order is required: InitData clears, PositionNode fills offsets and positions,
            // and the base measure uses them and caches the totals.
            InitData(node);
            PositionNode(node);
            return base.GetTotalNeedsSizeForNode(node);
        }

        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated = false)
        {
            if (node == null)
                return;
            // The node passed in is treated as a root of this placement, so its target starts at
            // origin itself.
            node.LayoutPosiUtil.offsetWithParent = new Point();
            LayoutNodes(node, origin);
        }

        private void LayoutNodes(MindBaseNode node, Point origin)
        {
            MindMap map = node.Map;
            if (map == null)
                return;
            // origin is the parent's Location, so a child lands at its parent's position plus
            // offsetWithParent.
            Point target = new Point(node.LayoutPosiUtil.offsetWithParent.X + origin.X, node.LayoutPosiUtil.offsetWithParent.Y + origin.Y);
            // 根节点靠左、上下居中
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                // Only the real root at origin (0,0) is repositioned. Example: minPosi (0,-10),
                // map height 600 and total height 200 give x 50 and y 210, so the branch's top
                // edge sits at 200, centred.
                double x = DefLeftMargin - big_data_field.X;
                double y = (map.Height - totalSize.Height) / 2 - big_data_field.Y;
                target = new Point(x + node.LayoutPosiUtil.DefaultPosition.X, y + node.LayoutPosiUtil.DefaultPosition.Y);
            }
            // Children are placed from node.Location read after this assignment, so each level
            // builds on the level above.
            node.DefaultPosition = target;
            if (ShouldConsiderChild(node) || node.ParentNode == null)
            {
                foreach (MindBaseNode child in node.ChildNodes)
                {
                    if (child != null)
                        LayoutNodes(child, new Point(node.Location.X, node.Location.Y));
                }
            }
        }

        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            // Children stack vertically in this layout, so the insert position is found by
            // comparing top edges.
            return GetInsertIndexByTop(node, currentPosition);
        }
    }
}
