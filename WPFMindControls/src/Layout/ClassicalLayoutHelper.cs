/*
 * Lays out a mind-map tree in the classical style and builds the curved connectors between nodes.
 * GetTotalNeedsSizeForNode runs the relative pass first: contours are cleared, then PositionNode
 * and PositionSubNodes recurse so each node's children are laid out before it, stacked in a
 * column, pushed apart by comparing contours, with each child's offset from its parent stored in
 * LayoutPosiUtil. LayoutNodeAndSubnodes then walks top-down, adding those stored offsets to each
 * parent's Location and centring the root in the map. The root splits its children into a left and
 * a right column, and the static line methods turn a line's endpoints into one Bezier figure.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Line;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    public class ClassicalLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// Horizontal gap used instead of NodeXGap between the root and its child columns, so the
        /// root's children sit farther out than deeper levels.
        /// </summary>
        private int NodeBigGap { get; set; } = 50;

        public ClassicalLayoutHelper()
        {
            // Of these metrics, only NodeXGap and NodeYGap are read in this class.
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

            // NodeXGap separates a non-root parent from its child column; NodeYGap is the minimum
            // vertical clearance between stacked siblings and their contours.
            NodeXGap = 30;
            NodeYGap = 9;
        }

        /// <summary>
        /// Resets layout state before a pass: creates LayoutPosiUtil if absent, gives fresh
        /// contours and a zero DefaultPosition, and recurses only where ShouldConsiderChild admits
        /// the children, so nodes below a skipped node keep their earlier state. Null is ignored.
        /// </summary>
        private void InitData(MindBaseNode node)
        {
            if (node == null)
                return;

            if (node.LayoutPosiUtil == null)
                node.LayoutPosiUtil = new LayoutPostionUtil();

            // Fresh contours are needed because the positioning methods only ever add lines to
            // them; lines from a previous pass would otherwise carry over.
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            node.LayoutPosiUtil.DefaultPosition = new Point();

            if (ShouldConsiderChild(node))
            {
                foreach (var item in node.ChildNodes)
                {
                    InitData(item);
                }
            }
        }

        //计算节点的相对位置
        private void CalculateRelativePosition(MindBaseNode node)
        {
            try
            {
                // Order matters: old contours and positions must be cleared before PositionNode
                // accumulates new ones, and the extremes start at infinities so any real
                // coordinate replaces them.
                InitData(node);
                //初始化树的左右边界点,使父节点左右边界至少覆盖子节点
                minPosi = new Point(double.PositiveInfinity, double.PositiveInfinity);
                maxPosi = new Point(double.NegativeInfinity, double.NegativeInfinity);

                //使用先序遍历的方式对所有节点计算其轮廓
                PositionNode(node);
            }
            catch (Exception)
            {
                throw;
            }
        }

        //本质为先序遍历 
        private void PositionNode(MindBaseNode node, Point origin = new Point(), bool isLeft = false)
        {
            // Children are positioned first, each in its own frame; only then does the node get
            // its DefaultPosition in that frame and add its own edges to its contours.
            if (node == null) return;

            try
            {
                Point curOffset = new Point();

                // A node whose children are not considered keeps curOffset at (0, 0), and its
                // contours hold only its own edges.
                if (ShouldConsiderChild(node))     
                {  
                    if (node.ParentNode==null) //如果是根节点，还要重新布局左子节点和右子节点
                    {
                        // Root: both columns are laid out with the root as reference, and
                        // curLeftOffset ends up as the root's position in the left column's frame.
                        Point curLeftOffset = new Point();
                        bool hasLeftChild = false;
                        //计算左子节点
                        if (node.LeftChildren.Count > 0)
                        {
                            PositionSubNodes(node, node.LeftChildren, ref curLeftOffset, true);
                            hasLeftChild = true;
                        }

                        //计算右子节点
                        Point curRightOffset = new Point();
                        if (node.RightChildren.Count > 0)
                        {
                            //因为右子节点是在左子节点的基础之上的，所以重置
                            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
                            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
                            node.FoldBtnPosition = FoldBtnPosition.Bottom;
                            node.LayoutPosiUtil.DefaultPosition = new Point();
                            PositionSubNodes(node, node.RightChildren, ref curRightOffset, false);
                            //右子节点的x坐标相对于左子节点的移动值
                            if (hasLeftChild)
                            {
                                // Each pass returned the root's position in its own frame, so
                                // shifting every right child by the difference moves the right
                                // column into the left column's frame. Example: left pass gives
                                // the root (250, 40) and right pass (-130, 25), so right children
                                // move by (380, 15).
                                Point rightOffsetWithLeft_X = new Point(curLeftOffset.X - curRightOffset.X, curLeftOffset.Y - curRightOffset.Y);
                                foreach (var item in node.RightChildren)
                                {
                                    moveOffset(item, rightOffsetWithLeft_X);
                                }
                            }
                            else //如果没有左子节点,那么坐标就赋为当前的右子节点的参考点
                            { 
                                // With no left column, the right pass's frame is used as it
                                // stands.
                                curLeftOffset =curRightOffset;
                            }
                        }
                        curOffset = curLeftOffset;
                    }
                    else
                    {
                        PositionSubNodes(node, node.ChildNodes, ref curOffset, isLeft);
                    }
                } 

                // Border points are built as (Y, X): LeftBorder gets the node's top edge and
                // RightBorder its bottom edge, each reaching 2 units past both sides. Example: a
                // node at (10, 20), 100 wide and 30 tall gives (20, 8)-(20, 112) and (50, 8)-(50,
                // 112).
                node.LayoutPosiUtil.DefaultPosition = curOffset;
                node.LayoutPosiUtil.LeftBorder.AddBorderLine(LayoutLine.NewLine(
                    new Point(node.LayoutPosiUtil.DefaultPosition.Y, node.LayoutPosiUtil.DefaultPosition.X - 2),
                    new Point(node.LayoutPosiUtil.DefaultPosition.Y, node.LayoutPosiUtil.DefaultPosition.X + node.Width + 2)));
                node.LayoutPosiUtil.RightBorder.AddBorderLine(LayoutLine.NewLine(
                    new Point(node.LayoutPosiUtil.DefaultPosition.Y + node.Height, node.LayoutPosiUtil.DefaultPosition.X - 2),
                    new Point(node.LayoutPosiUtil.DefaultPosition.Y + node.Height, node.LayoutPosiUtil.DefaultPosition.X + node.Width + 2)));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Stacks subNodes in one column and places node beside them. On return, point and node's
        /// DefaultPosition hold node's position in the frame where the first child was laid out,
        /// and every child's offsetWithParent is filled in. An empty list returns the incoming
        /// point unchanged.
        /// </summary>
        private void PositionSubNodes(MindBaseNode node, List<MindBaseNode> subNodes, ref Point point, bool isLeft)
        {
            double xSubOffset = point.X; //左子节点的x坐标(相对于顶层根节点)
            double ySubOffset = point.Y; //左子节点的y坐标（相对于顶层根节点）
            Point offsetNodeWithParentOffset = new Point(0, 0); //左子节点相对于其父节点的坐标

            for (int i = 0; i < subNodes.Count; i++)
            {
                var childNode = subNodes[i];
                // The fold button goes on the same side as the column.
                if (isLeft)
                    childNode.FoldBtnPosition = FoldBtnPosition.Left;
                else
                    childNode.FoldBtnPosition = FoldBtnPosition.Right;

                // Each child is laid out alone with its own origin, so its DefaultPosition and
                // contours must be translated into this column below.
                PositionNode(childNode, new Point(), isLeft); //计算每一个左子节点的节点,父节点默认位置是 0,0

                if (i > 0)
                {
                    MindBaseNode preNode = subNodes[i - 1];
                    // rOffset puts the child's top NodeYGap below the previous sibling's bottom.
                    // Example: previous at Y 0 with height 30 and child at Y 5 give 9 + 0 + 30 - 5
                    // = 34, so the child's top lands at 39.
                    double rOffset = NodeYGap + preNode.LayoutPosiUtil.DefaultPosition.Y + preNode.Height
                        - childNode.LayoutPosiUtil.DefaultPosition.Y;
                    double distance_X = 0;
                    // Left columns align right edges and right columns align left edges, so each
                    // column is flush on the side facing the parent.
                    if (isLeft)
                    {
                        distance_X = preNode.LayoutPosiUtil.DefaultPosition.X + preNode.Width - childNode.LayoutPosiUtil.DefaultPosition.X - childNode.Width;
                    }
                    else
                    {
                        distance_X = preNode.LayoutPosiUtil.DefaultPosition.X - childNode.LayoutPosiUtil.DefaultPosition.X;
                    }

                    Point translationOffset = new Point(distance_X, rOffset);
                    translation(childNode, translationOffset);

                    // The first move only spaces the two node boxes. This contour check compares
                    // the child's top contour with node's bottom contour, which already holds all
                    // earlier siblings, and pushes the child down by the shortfall. Example: a gap
                    // of 3 moves it 6 further down.
                    double gapSize = LayoutBorder.GetMinDistance(childNode.LayoutPosiUtil.LeftBorder, node.LayoutPosiUtil.RightBorder, NodeYGap);
                    if (gapSize < NodeYGap)
                    {
                        Point translationOffset_R = new Point(0, NodeYGap - gapSize);
                        translation(childNode, translationOffset_R);
                    }
                }
                else
                {
                    // The first child fixes the column's top and the parent's X. A left column
                    // puts the parent nodeGap right of the child's right edge; a right column puts
                    // the parent's right edge nodeGap left of the child. Example: right column,
                    // child X 0, parent 100 wide, non-root: 0 - 100 - 30 = -130.
                    ySubOffset = childNode.LayoutPosiUtil.DefaultPosition.Y;

                    double nodeGap = NodeXGap;
                    if (node.ParentNode == null)
                    { 
                        nodeGap = NodeBigGap;
                    }
                    if (isLeft)
                    {
                        xSubOffset = childNode.LayoutPosiUtil.DefaultPosition.X + childNode.Width + nodeGap;
                    }
                    else
                    {
                        xSubOffset = childNode.LayoutPosiUtil.DefaultPosition.X - node.Width - nodeGap;
                    }
                }
                // For the last child, which is also the first when there is only one, the parent
                // is centred on the span from the first child's top to the last child's bottom.
                // Example: first top 0, last at Y 60 with height 20, parent 30 tall: 80 / 2 + 0 -
                // 15 = 25.
                if (i == subNodes.Count - 1)
                {//如果是最后一个子节点则需要垂直居中
                    ySubOffset = (childNode.LayoutPosiUtil.DefaultPosition.Y + childNode.Height - ySubOffset) / 2
                        + ySubOffset - node.Height / 2;
                }

                // Contours are merged after the check, so each child is compared only against the
                // siblings above it.
                node.LayoutPosiUtil.LeftBorder.AddBorder(childNode.LayoutPosiUtil.LeftBorder);
                node.LayoutPosiUtil.RightBorder.AddBorder(childNode.LayoutPosiUtil.RightBorder);
            }

            node.LayoutPosiUtil.DefaultPosition = new Point(xSubOffset, ySubOffset);//注：此时父节点相对于其自身坐标为0,0;
                                                                                    //此赋值是为了最顶层的父节点(即返回 xSubOffset为正数)

            ////这一步是为了方便LayoutNodeAndSubnodes计算
            foreach (var item in subNodes)
            {
                // LayoutNodes later adds these offsets to the parent's Location to place each
                // child on screen.
                offsetNodeWithParentOffset = new Point(item.LayoutPosiUtil.DefaultPosition.X - node.LayoutPosiUtil.DefaultPosition.X,
                    item.LayoutPosiUtil.DefaultPosition.Y - node.LayoutPosiUtil.DefaultPosition.Y);
                item.LayoutPosiUtil.offsetWithParent= offsetNodeWithParentOffset;
            }
            
            point = new Point(xSubOffset, ySubOffset);
        }

        /// <summary>
        /// 此时参数为子节点，当前子节点的不断变化需要父节点的 右边界做相应的变化
        /// </summary>
        /// <param name="targetNode"></param>
        /// <param name="offset"></param>
        private void translation(MindBaseNode targetNode, Point offset)
        {
            // moveOffset handles the node itself. The contours are shifted separately, with the
            // offset's components swapped because border points are stored as (Y, X).
            moveOffset(targetNode, offset);

            targetNode.LayoutPosiUtil.LeftBorder.translationByOffset(new Point(offset.Y, offset.X));
            targetNode.LayoutPosiUtil.RightBorder.translationByOffset(new Point(offset.Y, offset.X));
        }

        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            // Null gives Size.Empty without running a layout pass.
            if (node == null)
                return Size.Empty;

            // The relative pass runs first so the base size computation works on this pass's
            // positions and contours.
            CalculateRelativePosition(node);
            return base.GetTotalNeedsSizeForNode(node);
        }

        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node == null)
                return;
            // The top node gets a zero offset, so LayoutNodes places it at origin unless the
            // root-centring branch applies.
            node.LayoutPosiUtil.offsetWithParent = new Point();
            LayoutNodes(node, origin);
        }

        #region 2021年9月30日17:08:26
        //修改布局方式，直接将父节点的所有子节点并布局
        private void LayoutNodes(MindBaseNode node, Point origin)
        {
            // Top-down placement: a node's position is its offsetWithParent plus origin, where
            // origin is the parent's Location. A node without a Map stops the walk for its
            // subtree.
            MindMap map = node.Map;
            if (map == null)
                return;
            Point newNodePos = new Point(node.LayoutPosiUtil.offsetWithParent.X + origin.X, node.LayoutPosiUtil.offsetWithParent.Y + origin.Y);
            // The root at a zero origin is instead centred in the map using totalSize and minPosi.
            // Example: map 1000 wide, totalSize width 400, minPosi.X -130 and DefaultPosition.X
            // -50 give X = 300 + 130 - 50 = 380.
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                double yVal = 0;
                double xVal = 0;
                double mapHeight = map.Height;
                double mapWidth = map.Width;
                yVal = (mapHeight - totalSize.Height) / 2 - minPosi.Y;
                xVal = (mapWidth - totalSize.Width) / 2 - minPosi.X;
                newNodePos = new Point(xVal + node.LayoutPosiUtil.DefaultPosition.X, yVal + node.LayoutPosiUtil.DefaultPosition.Y);
            }

            node.DefaultPosition = newNodePos;
            //布局节点之间的关系
            if (ShouldConsiderChild(node) || node.ParentNode == null)
            {
                // The root's children are visited even when ShouldConsiderChild rejects them, null
                // entries are skipped, and each child's origin is this node's Location.
                foreach (var item in node.ChildNodes)
                {
                    if(item!=null)
                        LayoutNodes(item, new Point(node.Location.X,node.Location.Y));
                }
            }
        }

        /// <summary>
        /// Alternative stacking for right-hand children starting at origin; a folded non-root
        /// parent is left alone. One child is centred vertically on mapNode's box. Several are
        /// stacked top to bottom, each taking its TotalNeedsSize height and centred within it, and
        /// PositionNode then lays out each item's own subtree.
        /// </summary>
        public void PositionRightSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin)
        {
            if (mapNode.Folded && mapNode.ParentNode != null)
                return;
            double xSubOffset = origin.X;//右子节点的x坐标(相对于顶层根节点)
            double ySubOffset = origin.Y;//右子节点的y坐标（相对于顶层根节点）
            if (nodes.Count == 1)
            {
                Point pointWithCenterY = centerOfRect(new Rect(mapNode.LayoutPosiUtil.DefaultPosition.X, mapNode.LayoutPosiUtil.DefaultPosition.Y, mapNode.Width, mapNode.Height));
                var item = nodes[0];
                if (item != null)
                {
                    ySubOffset = pointWithCenterY.Y - (item.Height) / 2;
                    Point defaultPosition = new Point(xSubOffset, ySubOffset);

                    setOffsetDefaultPosition(item, defaultPosition);
                    PositionNode(item);  //计算右子节点
                }
                return;
            }
            foreach (var item in nodes)
            {
                if (item != null)
                {
                    // Example: running Y 0, TotalNeedsSize height 80 and node height 20 give a
                    // requested Y of 30, and the next item starts at 80.
                    Point defaultPosition = new Point(xSubOffset, ySubOffset + (item.LayoutPosiUtil.TotalNeedsSize.Height - item.Height) / 2);
                    setOffsetDefaultPosition(item, defaultPosition);
                    PositionNode(item); //计算右子节点

                    ySubOffset += item.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }
        }

        /// <summary>
        /// Raises the requested Y by half the difference between Height and needHeight plus
        /// NodeYGap, then records the offset from the parent's DefaultPosition. Example: Height 40
        /// and needHeight 30 move it up by 5 + 9 = 14.
        /// </summary>
        private void setOffsetDefaultPosition(MindBaseNode targetNode, Point offsetOrigin)
        {
            Point resultPosition = new Point(offsetOrigin.X, offsetOrigin.Y - (targetNode.Height - targetNode.LayoutPosiUtil.needHeight) / 2 - NodeYGap);
            targetNode.LayoutPosiUtil.DefaultPosition = resultPosition;
            //视图位置
            if (targetNode.ParentNode != null)
            {
                targetNode.LayoutPosiUtil.offsetWithParent = new Point(resultPosition.X - targetNode.ParentNode.LayoutPosiUtil.DefaultPosition.X,
                    resultPosition.Y - targetNode.ParentNode.LayoutPosiUtil.DefaultPosition.Y);
            }
        }

        /// <summary>
        /// Mirror of PositionRightSubnodes: origin.X is the column's right edge, so each item's X
        /// is origin.X minus its Width.
        /// </summary>
        public void PositionLeftSubnodes(MindBaseNode mapNode, List<MindBaseNode> nodes, Point origin)
        {

            if (mapNode.Folded && mapNode.ParentNode != null)
                return;
            double xSubOffset = origin.X;//左子节点的x坐标(相对于顶层根节点)
            double ySubOffset = origin.Y;//左子节点的y坐标（相对于顶层根节点）
            if (nodes.Count == 1)
            {
                Point pointWithCenterY = centerOfRect(new Rect(mapNode.LayoutPosiUtil.DefaultPosition.X, mapNode.LayoutPosiUtil.DefaultPosition.Y, mapNode.Width, mapNode.Height));
                var item = nodes[0];
                if (item != null)
                {
                    ySubOffset = pointWithCenterY.Y - (item.Height) / 2;
                    Point defaultPosition = new Point(xSubOffset - item.Width, ySubOffset);

                    setOffsetDefaultPosition(item, defaultPosition);
                    PositionNode(item);  //计算左子节点
                }
                return;
            }
            foreach (var item in nodes)
            {
                if (item != null)
                {
                    Point defaultPosition = new Point(xSubOffset - item.Width, ySubOffset + (item.LayoutPosiUtil.TotalNeedsSize.Height - item.Height) / 2);
                    setOffsetDefaultPosition(item, defaultPosition);
                    PositionNode(item); //计算左子节点

                    ySubOffset += item.LayoutPosiUtil.TotalNeedsSize.Height;
                }
            }
        }
        #endregion

        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor,
            DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // Builds draw parameters for a normal connector with this helper's LayType, then hands
            // drawing to the base _DrawConnetPath with the offsets.
            LineDrawParas Paras = new LineDrawParas(Line.MindLine.NormalID, drawer, LayType, lineType);
            _DrawConnetPath(node, Paras, lineColor, offsetX, offsetY);
        }


        /// <summary>
        /// Works out where a dragged node would land among its siblings from the drag start
        /// (sourcePosition) and the current point. Entries left unchanged stay -1, and a node
        /// without a parent gets -1 in all three. Under the root, the search sets LeftIndex or
        /// RightIndex; under any other parent, it sets only TotalIndex.
        /// </summary>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            int totalIndex = -1;
            int leftIndex = -1;
            int rightIndex = -1;
            NodeIndex currentIndex = new NodeIndex(leftIndex, rightIndex, totalIndex);
            // The node's current indices are filled in first, so an early return means no move.
            if (node.ParentNode != null)
            {
                MindBaseNode parentNode = node.ParentNode;
                if (parentNode.LeftChildren.Contains(node))
                {
                    currentIndex.LeftIndex = parentNode.LeftChildren.IndexOf(node);
                }
                if (parentNode.RightChildren.Contains(node))
                {
                    currentIndex.RightIndex = parentNode.RightChildren.IndexOf(node);
                }
                if (parentNode.ChildNodes.Contains(node))
                {
                    currentIndex.TotalIndex = parentNode.ChildNodes.IndexOf(node);
                }
                double yOffset = 0;
                bool isFind = false;
                bool isRTol = false; //当前辅节点是否在左边(主要用于左右布局|辅节点是否在父亲左边)
                List<MindBaseNode> nodes = new List<MindBaseNode>();
                int index = 0;
                // Under the root, the column comes from which side of the root's Location.X the
                // drag started on and where the pointer is now.
                if (parentNode.ParentNode == null)  //如果是左右布局的，并且将当前节点挪动到高度相等的父节点右方时重新获取节点位置索引
                {
                    if (sourcePosition.X > parentNode.Location.X)
                    {
                        index = parentNode.RightChildren.IndexOf(node);
                        if (currentPosition.X >= parentNode.Location.X)
                        {
                            nodes.AddRange(parentNode.RightChildren);
                            yOffset = sourcePosition.Y - currentPosition.Y;
                            isRTol = true;
                        }
                        else //挪到父节点左边，父节点必为左右布局，而且此时(辅/左)节点必为左
                        {
                            // Crossing to the left: the right index is cleared, and the node goes
                            // before the first left child whose top is below the pointer, or at
                            // the end when none is. Example: left tops 0, 50 and 100 with pointer
                            // Y 60 give LeftIndex 2.
                            currentIndex.RightIndex = -1; //左边互相对称
                            nodes.AddRange(parentNode.LeftChildren);
                            //遍历每一个左节点的位置 
                            for (int i = 0; i < nodes.Count; i++)
                            {
                                MindBaseNode item = nodes[i];
                                if (item.Location.Y - currentPosition.Y > 0)
                                {
                                    isFind = true;
                                    currentIndex.LeftIndex = nodes.IndexOf(item); //为左边元素的要插入的索引
                                    break;
                                }
                            }
                            if (!isFind) { currentIndex.LeftIndex = nodes.Count; }
                            return currentIndex;
                        }
                    }
                    else
                    {
                        index = parentNode.LeftChildren.IndexOf(node);
                        if (currentPosition.X < parentNode.Location.X)
                        {
                            nodes.AddRange(parentNode.LeftChildren);
                            yOffset = sourcePosition.Y - currentPosition.Y;
                        }
                        else
                        {
                            // Same crossing rule when the drag goes toward the right column.
                            currentIndex.LeftIndex = -1; //左边互相对称
                            nodes.AddRange(parentNode.RightChildren);//遍历每一个右节点的位置 
                            isRTol = true;
                            for (int i = 0; i < nodes.Count; i++)
                            {
                                MindBaseNode item = nodes[i];
                                if (item.Location.Y - currentPosition.Y > 0)
                                {
                                    isFind = true;
                                    currentIndex.RightIndex = nodes.IndexOf(item); //获取距离的最近物体，决定插入位置
                                    break;
                                }
                            }
                            if (!isFind) { currentIndex.RightIndex = nodes.Count; }
                            return currentIndex;
                        }
                    }
                }
                else
                {
                    // Non-root parent: one column made of all ChildNodes.
                    yOffset = sourcePosition.Y - currentPosition.Y;
                    nodes.AddRange(parentNode.ChildNodes);
                    index = nodes.IndexOf(node);
                }

                // A positive yOffset means the pointer is above the drag start, since WPF Y grows
                // downward. Only siblings above the node are searched, and the first whose top is
                // below the pointer gives the index. Example: tops 0, 50 and 100, node at index 2,
                // pointer Y 30 give index 1.
                if (yOffset > 0)
                {
                    try
                    {
                        // The node is already first, so there is nothing above it to move past.
                        if (index == 0) { return currentIndex; }
                        //从前往后遍历
                        for (int i = 0; i < index; i++)
                        {
                            MindBaseNode item = nodes[i];
                            if ((-(currentPosition.Y - item.Location.Y)) > 0)
                            {
                                isFind = true;
                                if (i != index)
                                {
                                    if (parentNode.ParentNode == null)
                                    { //此时布局必为左右布局
                                        if (isRTol)   //如果相对于父亲是在右边区域
                                        { //此时 父节点的左子节点保持不变
                                            currentIndex.LeftIndex = -1;
                                            currentIndex.RightIndex = i;
                                        }
                                        else //父亲的左子区域
                                        {
                                            currentIndex.RightIndex = -1;
                                            currentIndex.LeftIndex = i;
                                        }
                                    }
                                    else//非左右布局
                                    {
                                        currentIndex.TotalIndex = i;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are published as a TrackedMessage through the shared event
                        // aggregator instead of propagating, and the indices found so far are
                        // returned.
                        TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Error, e);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }
                else
                {
                    try
                    {
                        // Moving down or not at all: the search runs from the last sibling back to
                        // the node and takes the first whose bottom is above the pointer. Example:
                        // bottoms 30, 80, 130 and 180, node at index 0, pointer Y 140 give index
                        // 2.
                        if (index == nodes.Count - 1) { return currentIndex; }
                        for (int i = nodes.Count - 1; i >= index; i--)
                        {
                            MindBaseNode item = nodes[i];
                            if (item.Location.Y + item.Height - currentPosition.Y < 0)
                            {
                                int minIndex = nodes.IndexOf(item);
                                // A match on the node itself leaves the indices unchanged.
                                if (minIndex != index)
                                {
                                    if (parentNode.ParentNode == null)
                                    {
                                        if (isRTol)
                                        {
                                            currentIndex.RightIndex = minIndex;
                                            currentIndex.LeftIndex = -1;
                                        }
                                        else
                                        {
                                            currentIndex.LeftIndex = minIndex;
                                            currentIndex.RightIndex = -1;
                                        }
                                    }
                                    else
                                    {
                                        currentIndex.TotalIndex = minIndex;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Error, e);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }

            }

            return currentIndex;
        }

        /// <summary>
        /// Builds one connector as a single open cubic Bezier figure running from endPoint to
        /// startPoint. Dot caps are drawn first when a drawer is supplied, and DrawLineCap may move
        /// an endpoint through its ref argument, so the returned data carries the possibly moved
        /// points. A null lineColor falls back to the line's LineColor.
        /// </summary>
        public static LineDrawData _DrawLineDataPoint(Line.MindLine AttachLine, LineDrawParas paras, Point _startPoint, Point _endPoint, Brush lineColor = null)
        {
            MindBaseNode node = AttachLine.AttachedNode;
            MMLineType lineType = AttachLine.LineType;
            if (lineColor == null)
                lineColor = AttachLine.LineColor;
            Point startPoint = _startPoint, endPoint = _endPoint;
            if (node.Map != null && node.Map.RootNode != null)
            {
                if (paras.drawer != null)
                {
                    double thickness = node.Map.GetLineThicknessIndexValue(node);
                    var lineCaps = node.Map.GetLineCaps(node);
                    // lineCaps[0] decorates the start and lineCaps[1] the end, and each call also
                    // receives the opposite endpoint.
                    if (lineCaps[0] == LineCapType.Dot)
                        NodeShapeManager.DrawLineCap(thickness, node.ParentNode, node, lineColor, paras.drawer, lineType, endPoint, ref startPoint, true);
                    if (lineCaps[1] == LineCapType.Dot)
                        NodeShapeManager.DrawLineCap(thickness, node.ParentNode, node, lineColor, paras.drawer, lineType, startPoint, ref endPoint, false);
                }
            }

            List<PathFigure> pathFigure_Array = new List<PathFigure>();
            Point point1 = new Point(0d, 0d);
            Point point2 = new Point(0d, 0d);
            DirectionInParent dirInParent = DirectionInParent.None;
            //获取当前节点相对于父亲节点的方向，确定两个控制点的位置
            if (node.LayoutPosiUtil != null)
            {
                dirInParent = node.LayoutPosiUtil.DirInParent;
            }
            // Control points lie part of the way along the chord: point1 moves from endPoint
            // toward startPoint, and point2 from startPoint toward endPoint. The horizontal rule
            // applies xFactorH to X and yFactorH to Y; Top and Bottom directions swap the two
            // factors.
            if (FreeLayoutHelper.FreeLayoutEnable) //切换为自由布局必须放在经典布局之前
            {
                switch (dirInParent)
                {
                    case DirectionInParent.None:
                    case DirectionInParent.Left:
                    case DirectionInParent.Right:
                        point1.X = endPoint.X + (startPoint.X - endPoint.X) * xFactorH;
                        point1.Y = endPoint.Y + (startPoint.Y - endPoint.Y) * yFactorH;
                        point2.X = startPoint.X - (startPoint.X - endPoint.X) * xFactorH;
                        point2.Y = startPoint.Y - (startPoint.Y - endPoint.Y) * yFactorH;
                        break;
                    case DirectionInParent.Top:
                    case DirectionInParent.Bottom:
                        point1.X = endPoint.X + (startPoint.X - endPoint.X) * yFactorH;
                        point1.Y = endPoint.Y + (startPoint.Y - endPoint.Y) * xFactorH;
                        point2.X = startPoint.X - (startPoint.X - endPoint.X) * yFactorH;
                        point2.Y = startPoint.Y - (startPoint.Y - endPoint.Y) * xFactorH;
                        break;
                    default:
                        break;
                }
            }
            else if (paras.LayType == LayoutType.Classical)
            {
                point1.X = endPoint.X + (startPoint.X - endPoint.X) * xFactorH;
                point1.Y = endPoint.Y + (startPoint.Y - endPoint.Y) * yFactorH;
                point2.X = startPoint.X - (startPoint.X - endPoint.X) * xFactorH;
                point2.Y = startPoint.Y - (startPoint.Y - endPoint.Y) * yFactorH;
            }
            else
            {
                point1.X = endPoint.X + (startPoint.X - endPoint.X) * yFactorH;
                point1.Y = endPoint.Y + (startPoint.Y - endPoint.Y) * xFactorH;
                point2.X = startPoint.X - (startPoint.X - endPoint.X) * yFactorH;
                point2.Y = startPoint.Y - (startPoint.Y - endPoint.Y) * xFactorH;
            }
            // The segment ends at startPoint while the figure starts at endPoint, so the curve
            // runs from end to start; the true flag strokes it.
            BezierSegment myBezierSegment = new BezierSegment(point1, point2, startPoint, true);
            List<BezierSegment> beizerArray = new List<BezierSegment>();
            beizerArray.Add(myBezierSegment);
            PathFigure figure = new PathFigure(endPoint, beizerArray, false);
            pathFigure_Array.Add(figure);
            return new LineDrawData()
            {
                startPoint = startPoint,
                endPoint = endPoint,
                pathFigures = pathFigure_Array
            };
        }

        /// <summary>
        /// Chooses the endpoints: the line's own points in OnlyLine mode, otherwise its DragLine's
        /// points, using SelectColor only in LineInDragging. A null colour makes the line's own
        /// colour apply.
        /// </summary>
        protected static LineDrawData _DrawLineData(Line.MindLine AttachLine, LineDrawParas paras, LineRenderData renderData)
        {
            Brush lineColor = null;
            Point startPoint = AttachLine.StartPoint;
            Point endPoint = AttachLine.EndPoint;
            if (renderData.Mode != (int)LineSelectMode.OnlyLine)
            {
                startPoint = AttachLine.DragLine.StartPoint;
                endPoint = AttachLine.DragLine.EndPoint;
                //只有在PortDragging模式下做特殊点处理
                if (renderData.Mode == (int)LineSelectMode.LineInDragging)
                {
                    lineColor = AttachLine.SelectColor;
                }
            }
            return _DrawLineDataPoint(AttachLine, paras, startPoint, endPoint, lineColor);
        }

        /// <summary>
        /// Computes the figure, then lets the line draw itself with the same parameters and render
        /// data.
        /// </summary>
        public static void _DrawLine(Line.MindLine AttachLine, LineDrawParas paras, LineRenderData renderData)
        {
            LineDrawData drawData = _DrawLineData(AttachLine, paras, renderData);
            AttachLine.Draw(paras, drawData, renderData);
        }
    }
}
