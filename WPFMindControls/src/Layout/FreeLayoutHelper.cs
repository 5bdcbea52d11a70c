/*
 * Lays out mind-map nodes at stored free positions and, while a node is dragged, helps the user
 * line it up with nearby nodes. For sizing, missing relative positions are filled first, from a
 * temporary vertical layout. LayoutNodeAndSubnodes then centres a parentless root and converts
 * child positions to map coordinates. During a drag, FindFreeLayoutNode scans four strips around
 * the proposed rectangle, and GetNodesInOrient picks the nearest neighbours and their spacing
 * chain in each strip. GetLayoutGuideLines, LocateNodebyGuidlines, AnalyzebyGuidelines and
 * LocateNodebyNodeGaps then turn these into alignment and spacing snaps and draw orange marks.
 * Those drag methods read DraggingNode and mindMapView, so updateMindMap must run first, and every
 * mark stays in visuallines until RemoveVisuallines.
 */
using LayoutHelper;
using MindMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// Free-form layout. Nodes keep their own relative positions instead of being packed by a tree
    /// layout. While a node is dragged, this class finds neighbouring nodes, draws orange guide
    /// lines and spacing arrows, and snaps the drop position.
    /// </summary>
    public class FreeLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// The node whose proposed position is tested during a drag. FindFreeLayoutNode returns an
        /// empty list while it is null. The guide-line, snapping and arrow methods read its
        /// ContentRect, Location and edges without a null check, so they need it set.
        /// </summary>
        public Node.MindBaseNode DraggingNode;
        /// <summary>
        /// The map used for the visible rectangle, for hit-testing nodes and for adding and
        /// removing mark visuals. Only updateMindMap assigns it, so the drag methods fail on a null
        /// reference if that call has not happened.
        /// </summary>
        Map.MindMap mindMapView;

        /// <summary>
        /// Hex colour string. DrawGuideLine and DrawArrow parse it with ColorConverter each time
        /// they create a mark, so every guide line and arrow gets the same colour.
        /// </summary>
        private const string MarkColor = "#f47920";
        /// <summary>
        /// Strict threshold shared by two steps: GetLayoutValuePairs pairs values closer than this,
        /// and LocateNodebyGuidlines snaps only within this distance. Example: a difference of 14.9
        /// qualifies, but exactly 15 does not.
        /// </summary>
        public readonly double LineTolerance = 15;
        /// <summary>
        /// Strict snapping distance used by LocateNodebyNodeGaps for spacing arrows. Example: a
        /// node 14 away from an arrow's ideal position snaps to it, but one 15 away does not.
        /// </summary>
        public readonly double ArrowTolerance = 15;
        /// <summary>
        /// Added by GetArrowX and GetArrowY to the computed arrow coordinate. This moves arrows
        /// past the nodes' right or bottom edges instead of placing them on the edge.
        /// </summary>
        public double ArrowOffSet { get; set; } = 15;

        /// <summary>
        /// This is static, so it is shared by all helper instances.
        /// </summary>
        public static Point OffSet = new Point(0, 0);

        /// <summary>
        /// Every mark from DrawGuideLine and DrawArrow is added here and to the map. Nothing in
        /// this class removes a single mark, so marks build up until RemoveVisuallines removes them
        /// from the map and clears the list.
        /// </summary>
        public List<VisualMark> visuallines = new List<VisualMark>();

        /// <summary>
        /// This is static, so it is a global switch for all maps.
        /// </summary>
        public static bool FreeLayoutEnable { get; set; } = false;


        /// <summary>
        /// Sets LayType to Vertical. DrawLayoutConnetPath passes this value to LineDrawParas, so
        /// connection lines are drawn with the vertical layout type.
        /// </summary>
        public FreeLayoutHelper()
            : base()
        {
            this.LayType = LayoutType.Vertical;
        }

        /// <summary>
        /// Must be called before a drag query. It picks the first dragging node, or null when none
        /// are dragged, and stores the map that the hit-testing and drawing methods use.
        /// </summary>
        public void updateMindMap(Map.MindMap mindMap)
        {
            // Only the first dragging node is used for guides and arrows.
            DraggingNode = mindMap.DraggingNodes.Count > 0 ? mindMap.DraggingNodes[0] : null;
            mindMapView = mindMap;
        }

        /// <summary>
        /// Missing relative positions in the branch are filled before the base class computes the
        /// size. Later, LayoutNodes reads RelativePostion.Value on these nodes.
        /// </summary>
        public override Size GetTotalNeedsSizeForNode(Node.MindBaseNode node)
        {
            CalculateRelativePosition(node);
            return base.GetTotalNeedsSizeForNode(node);
        }

        #region 计算相对位置
        /// <summary>
        /// Only delegates to InitData. Any exception thrown there reaches the caller unchanged.
        /// </summary>
        private void CalculateRelativePosition(Node.MindBaseNode node)
        {
            try
            {
                InitData(node);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Walks the branch depth-first. Each node gets a fresh LayoutPosiUtil, a default position
        /// when it has none, and then its children are visited when ShouldConsiderChild allows it.
        /// </summary>
        private void InitData(Node.MindBaseNode node)
        {
            // Runs a throw-away VerticalLayoutHelper over topNode to compute parent offsets, then
            // fills positions only in curNode's subtree. The one exception is a lone root with no
            // parent and no children, which gets the fixed position below in both view and model.
            void DefaultRelativePosition(Node.MindBaseNode topNode, Node.MindBaseNode curNode)
            {
                // A lone root with no parent and no children gets a fixed default position of
                // 1000,800 in both the view and the model.
                if (topNode.ParentNode == null && topNode.ChildNodes.Count == 0)
                {
                    // 对于free布局
                    double width = 1000;
                    double height = 800;
                    topNode.RelativePostion = new Point(width, height);
                    topNode.NodeModel.RelativeLocation = new Point(width, height);

                    topNode.SaveAllChildrenRelativePosition(true);
                    return;
                }

                // The vertical helper computes offsetWithParent for the branch, and
                // ConfigDefaultRelativePosition then uses it.
                new VerticalLayoutHelper().GetTotalNeedsSizeForNode(topNode);
                // Positions are filled top-down from curNode. When curNode is a child, its parent
                // is topNode. If that parent still has no position, this child and its subtree are
                // skipped by ConfigDefaultRelativePosition.
                ConfigDefaultRelativePosition(curNode);
                curNode.SaveAllChildrenRelativePosition(true);
            }

            // A null node is ignored, so the recursion can be given a missing child without
            // failing.
            if (node == null)
            {
                return;
            }

            // The layout utility is replaced on every pass. Offsets and borders from earlier
            // passes are discarded before the vertical helper fills offsetWithParent again.
            node.LayoutPosiUtil = new LayoutPostionUtil();
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            node.LayoutPosiUtil.DefaultPosition = new Point();
            // A node without a position gets one from its parent's default layout. If it has no
            // parent, its own layout is used.
            if (!node.RelativePostion.HasValue)
            {
                Node.MindBaseNode tempNode = node;

                if (node.ParentNode != null)
                {
                    tempNode = node.ParentNode;
                }

                // The vertical layout is run from the parent so this node's offset is computed in
                // the context of its siblings. Positions are written only into this node's own
                // subtree.
                DefaultRelativePosition(tempNode, node);
            }
            // Children of a node for which ShouldConsiderChild is false are not visited, so their
            // stored positions are left as they are.
            if (BaseLayoutHelper.ShouldConsiderChild(node))
            {
                // If no child has a saved position, the whole branch gets default positions before
                // the recursion.
                bool noChildPosition = true;
                foreach (Node.MindBaseNode itemNode in node.ChildNodes)
                {
                    if (itemNode.RelativePostion.HasValue)
                    {
                        noChildPosition = false;
                        break;
                    }
                }

                // An empty child list also counts as having no child position, so
                // DefaultRelativePosition runs with the node as both top and current node.
                if (noChildPosition)
                {
                    DefaultRelativePosition(node, node);
                }

                // Each child repeats the whole procedure: its utility is reset, a missing position
                // is filled from its parent, and its own children are checked.
                foreach (Node.MindBaseNode itemNode in node.ChildNodes)
                {
                    InitData(itemNode);
                }
            }
        }

        /// <summary>
        /// Fills positions top-down by adding each node's offsetWithParent to its parent's
        /// position. Example: a parent at 400,300 with an offset of 150,-40 places the child at
        /// 550,260.
        /// </summary>
        private void ConfigDefaultRelativePosition(Node.MindBaseNode node)
        {
            // Existing positions are never overwritten. A child is positioned only after its
            // parent has a position.
            if (!node.RelativePostion.HasValue)
            {
                if (node.ParentNode == null)
                {
                    // A parentless node without a position is placed at 0,0. Its children are then
                    // offset from that point.
                    node.RelativePostion = new Point();
                }
                else if (node.ParentNode.RelativePostion.HasValue)
                {
                    Point parentPosition = node.ParentNode.RelativePostion.Value;
                    Point offset = node.LayoutPosiUtil.offsetWithParent;
                    // The same computed point is written both to the node and to its layout
                    // utility, so the two stay equal after this step.
                    node.RelativePostion = new Point(parentPosition.X + offset.X, parentPosition.Y + offset.Y);
                    node.LayoutPosiUtil.RelativePosition = new Point(parentPosition.X + offset.X, parentPosition.Y + offset.Y);
                }
            }

            // The recursion goes on even for nodes that already had a position, so gaps deeper in
            // the tree are still filled.
            if (BaseLayoutHelper.ShouldConsiderChild(node))
            {
                foreach (Node.MindBaseNode childNode in node.ChildNodes)
                {
                    ConfigDefaultRelativePosition(childNode);
                }
            }
        }
        #endregion

        #region PlaceNodeOnLayout and Subnodes
        /// <summary>
        /// Positions come from stored relative positions instead of being packed. The root's parent
        /// offset is cleared, and the recursion starts with needSettingLocation false.
        /// </summary>
        public override void LayoutNodeAndSubnodes(Node.MindBaseNode node, Point origin, bool animated)
        {
            if (node == null)
            {
                return;
            }
            // The root being laid out has no parent offset.
            node.LayoutPosiUtil.offsetWithParent = new Point(0, 0);
            // Because false is passed here, only a parentless node at origin 0,0 with no stored
            // model location can switch the recursion into setting mode.
            LayoutNodes(node, origin, false);
        }

        private void LayoutNodes(Node.MindBaseNode node, Point origin, bool needSettingLocation = false)
        {
            // A node that belongs to no map is left untouched, and so is its subtree.
            Map.MindMap mindMap = node.Map;
            if (mindMap == null)
            {
                return;
            }

            Point rectLeft = new Point(0, 0);
            // A root at the origin is centred in the map. Example: a map width of 2000 and a total
            // width of 1000 give a left offset of 500.
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                // 居中显示
                double LeftOffset = 0;
                double topOffset = 0;
                // If totalSize is larger than the map, these offsets become negative and the root
                // starts left of or above the map's origin.
                LeftOffset = ((double)mindMap.Width - this.totalSize.Width) / 2;
                topOffset = ((double)mindMap.Height - this.totalSize.Height) / 2;

                rectLeft = new Point(LeftOffset, topOffset);

                // A root whose model already has a location keeps its position. Only a root
                // without one is moved to the centre, and only then are child positions shifted.
                if (!node.NodeModel.RelativeLocation.HasValue)
                {
                    needSettingLocation = true;
                    node.RelativePostion = rectLeft;
                }
            }

            // RelativePostion must already be set by the earlier positioning steps. Nullable.Value
            // throws otherwise. While a root without a stored location places its branch, every
            // descendant keeps the root's position as origin.
            if (!needSettingLocation || node.ParentNode == null)
            {
                origin = node.RelativePostion.Value;
            }
            // The default position is reset on every layout pass for each visited node.
            node.DefaultPosition = new Point();
            // A parentless node always has its children visited, even when ShouldConsiderChild
            // would exclude them.
            if (BaseLayoutHelper.ShouldConsiderChild(node) || node.ParentNode == null)
            {
                foreach (Node.MindBaseNode childNode in node.ChildNodes)
                {
                    if (childNode == null)
                    {
                        continue;
                    }

                    // In free layout, every child's fold button is placed at the bottom.
                    childNode.FoldBtnPosition = Node.FoldBtnPosition.Bottom;

                    if (needSettingLocation)
                    {
                        if (childNode.RelativePostion.HasValue)
                        {
                            Point childPoint = childNode.RelativePostion.Value;
                            // The child's stored position is treated as relative and made absolute
                            // by adding origin. Example: an origin of 500,300 and a child at
                            // 120,-40 give 620,260.
                            childNode.RelativePostion = new Point(origin.X + childPoint.X, origin.Y + childPoint.Y);
                        }
                    }

                    LayoutNodes(childNode, origin, needSettingLocation);
                }
            }
        }
        #endregion

        #region Draw ConnetPath
        /// <summary>
        /// Builds drawing parameters from the normal line id, this helper's LayType and the
        /// requested line type. The shared base routine then draws the path with the given offsets.
        /// </summary>
        protected override void DrawLayoutConnetPath(Node.MindBaseNode node, Brush lineColor, DrawingContext drawer, Business.Enum.MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            LineDrawParas linePara = new LineDrawParas(Line.MindLine.NormalID, drawer, LayType, lineType);
            BaseLayoutHelper._DrawConnetPath(node, linePara, lineColor, offsetX, offsetY);
        }
        #endregion

        #region AdjustMoveNodeWithDirection
        /// <summary>
        /// Every node in the branch receives the same offset, not one measured from its parent, so
        /// the branch keeps its shape. The false and 10 passed to UpdateRelativePositionWithOffset
        /// are fixed for every node moved here.
        /// </summary>
        public static void MoveNodeBranchWithOffset(Node.MindBaseNode node, Point offset, int nFrom, bool moveLine = false)
        {
            // Moves the node and, when ShouldConsiderChild allows it, every descendant by the same
            // offset. Line data moves only when moveLine is true.
            node.UpdateRelativePositionWithOffset(offset, false, 10);
            if (moveLine)
            {
                // The offset is converted to a Vector for the model's line data. This step runs
                // only when moveLine is true, and it is repeated for each node in the branch.
                node.NodeModel.UpdateLineDataOffset(new Vector(offset.X, offset.Y));
            }

            if (BaseLayoutHelper.ShouldConsiderChild(node))
            {
                foreach (Node.MindBaseNode childNode in node.ChildNodes)
                {
                    MoveNodeBranchWithOffset(childNode, offset, nFrom, moveLine);
                }
            }
        }
        #endregion

        #region  LayoutaNodeAndSubnodes with dragging
        public override Business.BusinessModel.Model.NodeIndex GetNodeInsertIndexWithMousePosition(Node.MindBaseNode node, Point mousePosition, Point nodeOrPos)
        {
            // Free layout never reorders nodes by mouse position, so no insert index is given.
            return null;
        }

        /// <summary>
        /// Builds up to four search strips between the proposed node rectangle and the visible view
        /// edges: up, down, left and right, in that order. Each strip goes to GetNodesInOrient. The
        /// result holds zero to four non-null direction infos.
        /// </summary>
        public List<NodesDirectionInfo> FindFreeLayoutNode(Point currPos)
        {
            List<NodesDirectionInfo> nodeArray = new List<NodesDirectionInfo>();
            if (DraggingNode != null)
            {
                // Strips are limited by the visible rectangle, so nodes scrolled out of view are
                // never used as neighbours.
                Rect visibleRect = mindMapView.GetViewRect();
                Point localtion;
                double width, height;
                double VL, VT, VR, VB;
                double ChildLeft, ChildTop, ChildRight, ChildBottom;

                VL = visibleRect.X;
                VT = visibleRect.Y;
                VR = visibleRect.X + visibleRect.Width;
                VB = visibleRect.Y + visibleRect.Height;

                // The proposed rectangle uses currPos with the node's ContentRect size. The strips
                // below take their other dimension from the node's Width or Height.
                ChildLeft = currPos.X;
                ChildTop = currPos.Y;
                ChildRight = currPos.X + DraggingNode.ContentRect.Width; // 选中节点以节点模型来确定
                ChildBottom = currPos.Y + DraggingNode.ContentRect.Height; ;

                // A drop position with a negative X or Y yields no neighbours at all.
                if (ChildLeft < 0 || ChildTop < 0)
                    return nodeArray;

                //上
                if (ChildTop > VT)
                {
                    // The strip above runs from the view's top down to the node's top. Example: a
                    // view starting at Y 0, and a node at 200,300 with a width of 100, give the
                    // strip 200,0,100,300.
                    localtion = new Point();
                    localtion.X = ChildLeft;
                    localtion.Y = visibleRect.Y;
                    width = DraggingNode.Width;
                    height = ChildTop - VT;

                    // When the node hangs past the view's left edge, the strip starts at the view
                    // edge and covers only the visible part of the node's width.
                    if (ChildLeft < VL)
                    {
                        localtion.X = VL;
                        width = ChildRight - VL;
                    }
                    if (VR < ChildRight)
                    {
                        width = ChildLeft - VR;
                    }
                    // WPF's Size constructor throws on negative values, so both dimensions are
                    // clamped to zero before the Rect is built.
                    if (width < 0)
                    {
                        width = 0;
                    }
                    if (height < 0)
                    {
                        height = 0;
                    }
                    NodesDirectionInfo topNode = GetNodesInOrient(new Rect(localtion, new Size(width, height)), LayoutDirection.Up);
                    if (topNode != null)
                    {
                        nodeArray.Add(topNode);
                    }
                }
                //下
                if (ChildBottom < VB)
                {
                    // The strip below runs from the node's bottom edge down to the view's bottom,
                    // over the node's horizontal span.
                    localtion = new Point();
                    localtion.X = ChildLeft;
                    localtion.Y = ChildBottom;
                    width = DraggingNode.Width;
                    height = VB - ChildBottom;

                    // 偏移在左方 右侧部分比较
                    if (ChildLeft < VL)
                    {
                        localtion.X = VL;
                        width = ChildRight - VL;
                    }
                    if (VR < ChildRight)
                    {
                        width = ChildLeft - VR;
                    }
                    if (width < 0)
                    {
                        width = 0;
                    }
                    if (height < 0)
                    {
                        height = 0;
                    }
                    NodesDirectionInfo topNode = GetNodesInOrient(new Rect(localtion, new Size(width, height)), LayoutDirection.Down);
                    Rect rect = new Rect(localtion, new Size(width, height));
                    if (topNode != null)
                    {
                        nodeArray.Add(topNode);
                    }
                }
                // 左
                if (ChildLeft > VL)
                {
                    // The strip to the left runs from the view's left edge to the node, over the
                    // node's vertical span.
                    localtion = new Point();
                    localtion.X = VL;
                    localtion.Y = ChildTop;
                    width = ChildLeft - VL;
                    height = DraggingNode.Height;

                    //拖动节点偏移到上下
                    if (VT > ChildTop)
                    {
                        // When the node extends above the view, the strip starts at the view top
                        // and covers only the visible part of its height.
                        localtion.Y = VT;
                        height = ChildBottom - VT;
                    }
                    if (ChildBottom > VB)
                    {
                        height = ChildTop - VB;
                    }

                    // The left strip's width is recomputed from the node's current Location, not
                    // from currPos.
                    width = DraggingNode.Location.X - visibleRect.X;

                    if (width < 0)
                    {
                        width = 0;
                    }
                    if (height < 0)
                    {
                        height = 0;
                    }
                    NodesDirectionInfo topNode = GetNodesInOrient(new Rect(localtion, new Size(width, height)), LayoutDirection.Left);
                    Rect rect = new Rect(localtion, new Size(width, height));

                    if (topNode != null)
                    {
                        nodeArray.Add(topNode);
                    }
                }

                //右
                if (ChildRight < VR)
                {
                    // The strip to the right runs from the node's right edge to the view's right
                    // edge, over the node's vertical span.
                    localtion = new Point();
                    localtion.X = ChildRight;
                    localtion.Y = ChildTop;
                    width = VR - ChildRight;
                    height = DraggingNode.Height;
                    {
                        //拖动节点偏移到上下
                        if (VT > ChildTop)
                        {
                            localtion.Y = VT;
                            height = ChildBottom - VT;
                        }
                        if (ChildBottom > VB)
                        {
                            height = ChildTop - VB;
                        }
                    }

                    if (width < 0)
                    {
                        width = 0;
                    }
                    if (height < 0)
                    {
                        height = 0;
                    }
                    NodesDirectionInfo topNode = GetNodesInOrient(new Rect(localtion, new Size(width, height)), LayoutDirection.Right);
                    Rect rect = new Rect(localtion, new Size(width, height));
                    if (topNode != null)
                    {
                        nodeArray.Add(topNode);
                    }
                }
            }

            return nodeArray;
        }

        /// <summary>
        /// Hit-tests the strip and drops the dragged node. It then sorts the hits nearest-first and
        /// thins them to a chain that does not overlap along the search axis. From that chain it
        /// fills FrontNodes, BackNodes, StandGap, StandNodes and Direction. It returns null when
        /// nothing but the dragged node is hit.
        /// </summary>
        public NodesDirectionInfo GetNodesInOrient(Rect rect, LayoutDirection orient)
        {
            NodesDirectionInfo resultInfo = null;

            // An all-empty Rect would be widened to the whole map by GetAllNodesbyRect. Any other
            // clamped strip is searched as given.
            List<Node.MindBaseNode> hitNodes = GetAllNodesbyRect(rect);
            // The dragged node is excluded so it never aligns or spaces against itself.
            if (hitNodes.Contains(DraggingNode))
            {
                hitNodes.Remove(DraggingNode);
            }

            List<Node.MindBaseNode> BackNodes = new List<Node.MindBaseNode>();

            // resultInfo stays null when nothing is hit. Callers skip null results.
            if (hitNodes != null && hitNodes.Count > 0)
            {
                resultInfo = new NodesDirectionInfo();

                switch (orient)
                {
                    case LayoutDirection.Left:
                        // To the left, the nearest neighbour has the largest right edge, so
                        // sorting descending by ContentRight puts it first.
                        hitNodes = hitNodes.OrderByDescending(node => node.ContentRight).ToList();


                        Node.MindBaseNode[] hitNodeArry = hitNodes.ToArray();
                        Node.MindBaseNode tempNode = null;
                        foreach (Node.MindBaseNode tempHitNode in hitNodeArry)
                        {
                            if (tempNode == null)
                            {
                                tempNode = tempHitNode;
                            }
                            else
                            {
                                // The list is sorted by ContentRight from nearest to farthest to
                                // the left. A node is dropped when its right edge reaches the last
                                // kept node's Left, meaning they overlap horizontally. What
                                // remains is a chain of non-overlapping nodes.
                                if (tempNode.Left <= tempHitNode.ContentRight)
                                {
                                    hitNodes.Remove(tempHitNode);
                                }
                                else
                                {
                                    tempNode = tempHitNode;
                                }
                            }
                        }

                        double Gap = hitNodes[0].ContentRight;
                        // FrontNodes are taken from the thinned chain, whose first entry is the
                        // nearest node. BackNodes are taken from the same chain.
                        resultInfo.FrontNodes = FindFrontNodes(hitNodes, orient);

                        // One node is kept per ContentRight value, so equal edges don't count
                        // twice in the spacing chain.
                        BackNodes = hitNodes.Distinct(node => node.ContentRight).ToList();
                        if (BackNodes != null && BackNodes.Count > 1)
                        {
                            resultInfo.BackNodes = BackNodes;
                            // The standard gap is the gap between the two nearest chained nodes.
                            // Example: the nearer node spans 200..300 and the next spans 100..180,
                            // so StandGap is 20.
                            double standGap = Math.Abs(BackNodes[0].Left - BackNodes[1].ContentRight);
                            // BackNodes[0] is the nearest node and BackNodes[1] the next one
                            // outward. Their gap is the reference that further gaps must match.
                            resultInfo.StandGap = standGap;
                            List<Node.MindBaseNode> list = new List<Node.MindBaseNode> { BackNodes[0], BackNodes[1] };
                            int count = BackNodes.Count;
                            for (int i = 2; i < count; i++)
                            {
                                // The chain grows only while each further gap equals StandGap
                                // exactly, using double equality. The first different gap ends it.
                                if (Math.Abs((BackNodes[i - 1].Left - BackNodes[i].ContentRight)) != standGap)
                                {
                                    break;
                                }
                                else
                                {
                                    list.Add(BackNodes[i]);
                                }
                            }
                            resultInfo.StandNodes = list;
                        }

                        break;
                    case LayoutDirection.Right:
                        // To the right, the nearest neighbour has the smallest Left, so sorting
                        // ascending puts it first.
                        hitNodes = hitNodes.OrderBy(node => node.Left).ToList();


                        Node.MindBaseNode[] hitNodeArry_1 = hitNodes.ToArray();
                        Node.MindBaseNode tempNode_1 = null;
                        foreach (Node.MindBaseNode tempHitNode in hitNodeArry_1)
                        {
                            if (tempNode_1 == null)
                            {
                                tempNode_1 = tempHitNode;
                            }
                            else
                            {
                                // The list is sorted by Left from nearest to farthest to the
                                // right. A node is dropped when the last kept node's right edge
                                // reaches it.
                                if (tempNode_1.ContentRight >= tempHitNode.Left)
                                {
                                    hitNodes.Remove(tempHitNode);
                                }
                                else
                                {
                                    tempNode_1 = tempHitNode;
                                }
                            }
                        }

                        double Gap_1 = hitNodes[0].Left;
                        resultInfo.FrontNodes = FindFrontNodes(hitNodes, orient);

                        BackNodes = hitNodes.Distinct(node => node.Left).ToList();
                        if (BackNodes != null && BackNodes.Count > 1)
                        {
                            resultInfo.BackNodes = BackNodes;
                            // Example: the nearer node spans 500..560 and the next spans 600..700,
                            // so StandGap is 40.
                            double standGap = Math.Abs(BackNodes[0].ContentRight - BackNodes[1].Left);
                            resultInfo.StandGap = standGap;
                            List<Node.MindBaseNode> list = new List<Node.MindBaseNode> { BackNodes[0], BackNodes[1] };
                            int count = BackNodes.Count;
                            for (int i = 2; i < count; i++)
                            {
                                if (Math.Abs((BackNodes[i - 1].ContentRight - BackNodes[i].Left)) != standGap)
                                {
                                    break;
                                }
                                else
                                {
                                    list.Add(BackNodes[i]);
                                }
                            }
                            resultInfo.StandNodes = list;
                        }
                        break;
                    case LayoutDirection.Up:
                        // Above the node, the nearest neighbour has the largest bottom, so sorting
                        // descending by ContentBottom puts it first.
                        hitNodes = hitNodes.OrderByDescending(node => node.ContentBottom).ToList();


                        Node.MindBaseNode[] hitNodeArry_2 = hitNodes.ToArray();
                        Node.MindBaseNode tempNode_2 = null;
                        foreach (Node.MindBaseNode tempHitNode in hitNodeArry_2)
                        {
                            if (tempNode_2 == null)
                            {
                                tempNode_2 = tempHitNode;
                            }
                            else
                            {
                                // The list is sorted by bottom from nearest upward. A node is
                                // dropped when its bottom reaches the last kept node's Top.
                                if (tempNode_2.Top <= tempHitNode.ContentBottom)
                                {
                                    hitNodes.Remove(tempHitNode);
                                }
                                else
                                {
                                    tempNode_2 = tempHitNode;
                                }
                            }
                        }
                        // Unlike the other cases, the chain here is used without reading a
                        // first-node edge beforehand. FrontNodes still comes from the thinned
                        // list.
                        resultInfo.FrontNodes = FindFrontNodes(hitNodes, orient);

                        BackNodes = hitNodes.Distinct(node => node.ContentBottom).ToList();
                        if (BackNodes != null && BackNodes.Count > 1)
                        {
                            resultInfo.BackNodes = BackNodes;
                            // Example: the nearer node spans Y 200..250 and the next spans Y
                            // 120..180, so StandGap is 20.
                            double standGap = Math.Abs(BackNodes[0].Top - BackNodes[1].ContentBottom);
                            resultInfo.StandGap = standGap;
                            List<Node.MindBaseNode> list = new List<Node.MindBaseNode> { BackNodes[0], BackNodes[1] };
                            int count = BackNodes.Count;
                            for (int i = 2; i < count; i++)
                            {
                                if (Math.Abs((BackNodes[i - 1].Top - BackNodes[i].ContentBottom)) != standGap)
                                {
                                    break;
                                }
                                else
                                {
                                    list.Add(BackNodes[i]);
                                }
                            }
                            resultInfo.StandNodes = list;
                        }
                        break;
                    case LayoutDirection.Down:
                        // Below the node, the nearest neighbour has the smallest Top, so sorting
                        // ascending puts it first.
                        hitNodes = hitNodes.OrderBy(node => node.Top).ToList();


                        Node.MindBaseNode[] hitNodeArry_3 = hitNodes.ToArray();
                        Node.MindBaseNode tempNode_3 = null;
                        foreach (Node.MindBaseNode tempHitNode in hitNodeArry_3)
                        {
                            if (tempNode_3 == null)
                            {
                                tempNode_3 = tempHitNode;
                            }
                            else
                            {
                                // The list is sorted by Top from nearest downward. A node is
                                // dropped when the last kept node's bottom reaches it.
                                if (tempNode_3.ContentBottom >= tempHitNode.Top)
                                {
                                    hitNodes.Remove(tempHitNode);
                                }
                                else
                                {
                                    tempNode_3 = tempHitNode;
                                }
                            }
                        }

                        double Gap_2 = hitNodes[0].Top;
                        resultInfo.FrontNodes = FindFrontNodes(hitNodes, orient);

                        BackNodes = hitNodes.Distinct(node => node.Top).ToList();
                        if (BackNodes != null && BackNodes.Count > 1)
                        {
                            resultInfo.BackNodes = BackNodes;
                            // Example: the nearer node spans Y 400..440 and the next starts at
                            // 470, so StandGap is 30.
                            double standGap = Math.Abs(BackNodes[0].ContentBottom - BackNodes[1].Top);
                            resultInfo.StandGap = standGap;
                            List<Node.MindBaseNode> list = new List<Node.MindBaseNode> { BackNodes[0], BackNodes[1] };
                            int count = BackNodes.Count;
                            for (int i = 2; i < count; i++)
                            {
                                if (Math.Abs((BackNodes[i - 1].ContentBottom - BackNodes[i].Top)) != standGap)
                                {
                                    break;
                                }
                                else
                                {
                                    list.Add(BackNodes[i]);
                                }
                            }
                            resultInfo.StandNodes = list;
                        }
                        break;
                }
                // Direction is set only on a non-null result, after the case for that direction
                // has filled the node lists.
                resultInfo.Direction = orient;
            }
            return resultInfo;
        }

        // 垂直相交节点 排序
        private List<Node.MindBaseNode> FindFrontNodes(List<Node.MindBaseNode> nodes, LayoutDirection direction)
        {
            // Works on a copy, so the chain passed in is not changed. GetNodesInOrient calls this
            // only after at least one hit, so nodes[0] exists and is always kept in the result.
            List<Node.MindBaseNode> resultList = new List<Node.MindBaseNode>(nodes);

            // Only the first (nearest) node is the reference. Later nodes whose span crosses it on
            // the other axis are removed. Nodes not in its shadow stay as front nodes.
            Node.MindBaseNode minNode = nodes[0];
            int nCount = nodes.Count;
            for (int i = 1; i < nCount; i++)
            {
                Node.MindBaseNode minGapNode = nodes[i];
                bool isInsect = NodeInsect(minGapNode, minNode, direction);
                if (isInsect)
                {
                    resultList.Remove(minGapNode);
                }
            }
            return resultList;
        }

        // 判断垂直相交
        private bool NodeInsect(Node.MindBaseNode node1, Node.MindBaseNode node2, LayoutDirection direction)
        {
            // Left and right neighbours sit beside the node, so their vertical spans are compared.
            // Up and down neighbours are compared by their horizontal spans.
            switch (direction)
            {
                case LayoutDirection.Left:
                case LayoutDirection.Right:
                    // Example: node1 at Y 120 with a height of 60 has edges 120 and 180. node2 at
                    // Y 100 with a height of 40 spans 100..140. Edge 120 lies inside, so the
                    // result is true.
                    double L1Y_1 = node1.ContentRect.Y;
                    double L1Y_2 = node1.ContentRect.Y;
                    double L1Y = L1Y_1;
                    double L2Y = L1Y_2 + node1.ContentRect.Height;

                    double R1Y_1 = node2.ContentRect.Y;
                    double R1Y_2 = node2.ContentRect.Y;
                    double R1Y = R1Y_1;
                    double R2Y = R1Y_2 + node2.ContentRect.Height;

                    // True when either edge of node1 lies inside node2's vertical span, ends
                    // inclusive. The _1/_2 pairs hold the same value.
                    if ((L1Y >= R1Y && L1Y <= R2Y) || (L2Y >= R1Y && L2Y <= R2Y))
                    {
                        return true;
                    }
                    break;
                case LayoutDirection.Up:
                case LayoutDirection.Down:
                    double L1X_1 = node1.ContentRect.X;
                    double L1X_2 = node1.ContentRect.X;
                    double L1X = L1X_1;
                    double L2X = L1X_2 + node1.ContentRect.Width;

                    double R1X_1 = node2.ContentRect.X;
                    double R1X_2 = node2.ContentRect.X;
                    double R1X = R1X_1;
                    double R2X = R1X_2 + node2.ContentRect.Width;

                    // True when either edge of node1 lies inside node2's horizontal span, ends
                    // inclusive.
                    if ((L1X >= R1X && L1X <= R2X) || (L2X >= R1X && L2X <= R2X))
                    {
                        return true;
                    }
                    break;
            }
            // No edge inside the other span, or a direction outside the four handled cases, yields
            // false.
            return false;
        }
        #endregion

        #region Guidlines
        /// <summary>
        /// The two arrays are compared index by index: 0 = start edge, 1 = centre, 2 = end edge. An
        /// index becomes a pair when the values differ by less than LineTolerance (strictly).
        /// Arrays that are empty or of different lengths produce no pairs.
        /// </summary>
        public List<LayoutValuePair> GetLayoutValuePairs(double[] num1, double[] num2)
        {
            // Example: num1 of 100,150,200 and num2 of 110,170,230 give one pair, at index 0, with
            // Start 100 and End 110. The other differences are 20 and 30.
            List<LayoutValuePair> resultList = new List<LayoutValuePair>();

            int nCount = num1.Length;
            if ((nCount != 0) && (nCount == num2.Length))
            {
                for (int nGuidIndex = 0; nGuidIndex < nCount; nGuidIndex++)
                {
                    bool isShowGuildeLine = false;

                    // The test is strict, so a difference of exactly LineTolerance does not make a
                    // pair.
                    if (Math.Abs(num1[nGuidIndex] - num2[nGuidIndex]) < LineTolerance)
                    {
                        isShowGuildeLine = true;
                    }

                    if (isShowGuildeLine)
                    {
                        LayoutValuePair valuePair = new LayoutValuePair();
                        valuePair.Index = nGuidIndex;
                        valuePair.Start = num1[nGuidIndex];
                        valuePair.End = num2[nGuidIndex];
                        resultList.Add(valuePair);
                    }
                }
            }
            return resultList;
        }

        public List<Node.MindBaseNode> GetAllNodesbyRect(Rect rect = new Rect())
        {
            // The default empty Rect means "search the whole map".
            if (rect == new Rect())
            {
                rect = new Rect(0, 0, mindMapView.Width, mindMapView.Height);
            }
            // The search rectangle is wrapped in a geometry for the map's getNodes, and that
            // call's list is returned as is. GetNodesInOrient then edits the list it receives by
            // removing the dragged node and reordering it.
            RectangleGeometry rectGeometry = new RectangleGeometry(rect);
            List<Node.MindBaseNode> resultList = new List<Node.MindBaseNode>();
            return mindMapView.getNodes(rectGeometry);
        }

        /// <summary>
        /// newlocation is the proposed top-left of the dragged node. Up/down neighbours yield X
        /// alignments (vertical lines) and left/right neighbours yield Y alignments.
        /// </summary>
        public List<LayoutGuidelineInfo> GetLayoutGuideLines(List<NodesDirectionInfo> layoutNodes, Point newlocation)
        {
            List<LayoutGuidelineInfo> finalUpDownLines = new List<LayoutGuidelineInfo>();
            List<LayoutGuidelineInfo> finalLeftLines = new List<LayoutGuidelineInfo>();

            List<LayoutGuidelineInfo> resultList = new List<LayoutGuidelineInfo>();
            List<LayoutGuidelineInfo> upDownList = new List<LayoutGuidelineInfo>();
            List<LayoutGuidelineInfo> leftRightList = new List<LayoutGuidelineInfo>();
            // For each front node of each direction, the node's three edge values on one axis are
            // compared with the dragged node's values at newlocation. Each pair within tolerance
            // becomes one candidate line.
            if (layoutNodes.Count > 0)
            {
                foreach (NodesDirectionInfo info in layoutNodes)
                {
                    foreach (Node.MindBaseNode FrontNode in info.FrontNodes)
                    {
                        double CL, CT, CW, CH, CCentreX, CCentreY, CR, CB;
                        // The front node's edges come from its Location and ContentRect size. The
                        // dragged node's edges below are built from newlocation, not from its
                        // current position.
                        Point CLoc = FrontNode.Location;
                        CL = CLoc.X;
                        CT = CLoc.Y;
                        Rect CRect = FrontNode.ContentRect;
                        CW = CRect.Width;
                        CH = CRect.Height;
                        CCentreX = CL + CW / 2;
                        CR = CL + CW;
                        CCentreY = CT + CH / 2;
                        CB = CT + CH;

                        double NL, NT, NR, NB, NCx, NCy, NW, NH;

                        if (newlocation == new Point(0, 0))
                        {
                            NL = newlocation.X;
                            NT = newlocation.Y;
                        }

                        else
                        {
                            NL = newlocation.X;
                            NT = newlocation.Y;
                        }

                        // Only the dragged node's size is read here. Its position is the proposed
                        // newlocation, so candidates describe where the node would be, not where
                        // it is.
                        NW = DraggingNode.ContentRect.Width;
                        NH = DraggingNode.ContentRect.Height;
                        NCx = NL + NW / 2;
                        NR = NL + NW;
                        NCy = NT + NH / 2;
                        NB = NT + NH;

                        switch (info.Direction)
                        {
                            case LayoutDirection.Up:
                            case LayoutDirection.Down:
                                // Example: a front node at L 100 with a width of 120 gives
                                // 100,160,220. The dragged node at 105 with the same width gives
                                // 105,165,225, so all three pair with a difference of 5.
                                double[] xArr = { CL, CCentreX, CR };
                                double[] xArrTmp = { NL, NCx, NR };

                                List<LayoutValuePair> xValuePairs = GetLayoutValuePairs(xArr, xArrTmp);
                                Point GuideStart = new Point();
                                Point GuideDrag = new Point();
                                foreach (LayoutValuePair valuePair in xValuePairs)
                                {
                                    // For an upper neighbour, the line runs from that node's top
                                    // down to the dragged node's bottom, covering both nodes. For
                                    // a lower neighbour, it runs from that node's bottom to the
                                    // dragged node's top.
                                    if (info.Direction == LayoutDirection.Up)
                                    {
                                        GuideStart = new Point(valuePair.Start, CT);
                                        GuideDrag = new Point(valuePair.End, NB);
                                    }
                                    else
                                    {
                                        GuideStart = new Point(valuePair.Start, CB);
                                        GuideDrag = new Point(valuePair.End, NT);
                                    }

                                    LayoutGuidelineInfo guideLine = new LayoutGuidelineInfo();
                                    guideLine.StartPoint = GuideStart;
                                    guideLine.DragPoint = GuideDrag;
                                    guideLine.GuidePosIndex = valuePair.Index;
                                    guideLine.TargetNode = FrontNode;
                                    // The correction needed is the horizontal distance between the
                                    // matched edge values.
                                    guideLine.NeedMoveValue = Math.Abs(GuideStart.X - GuideDrag.X);
                                    guideLine.Direction = info.Direction;
                                    // X alignments from up/down neighbours are collected in
                                    // leftRightList, and Y alignments in upDownList. The filter
                                    // and merge steps below use the lists with these meanings.
                                    leftRightList.Add(guideLine);
                                }

                                break;
                            case LayoutDirection.Left:
                            case LayoutDirection.Right:
                                double[] yArr = { CT, CCentreY, CB };
                                double[] yArrTmp = { NT, NCy, NB };

                                List<LayoutValuePair> yValuePairs = GetLayoutValuePairs(yArr, yArrTmp);
                                Point GuideStartY = new Point();
                                Point GuideDragY = new Point();
                                foreach (LayoutValuePair valuePair in yValuePairs)
                                {
                                    if (info.Direction == LayoutDirection.Left)
                                    {
                                        // For a neighbour on the left, the horizontal line runs
                                        // from that node's left edge to the dragged node's right
                                        // edge. For one on the right, it runs from that node's
                                        // right edge to the dragged node's left edge.
                                        GuideStartY = new Point(CL, valuePair.Start);
                                        GuideDragY = new Point(NR, valuePair.End);
                                    }
                                    else
                                    {
                                        GuideStartY = new Point(CR, valuePair.Start);
                                        GuideDragY = new Point(NL, valuePair.End);
                                    }

                                    LayoutGuidelineInfo guideLine = new LayoutGuidelineInfo();
                                    guideLine.StartPoint = GuideStartY;
                                    guideLine.DragPoint = GuideDragY;
                                    guideLine.TargetNode = FrontNode;
                                    guideLine.GuidePosIndex = valuePair.Index;
                                    guideLine.NeedMoveValue = Math.Abs(GuideStartY.Y - GuideDragY.Y);
                                    guideLine.Direction = info.Direction;

                                    upDownList.Add(guideLine);
                                }

                                break;
                        }
                    }
                }
            }

            // Example: corrections of 2, 4 and 9 give a Min of 2 and three candidates. The second
            // needs 4, which is under 5, so only that line is kept. With 2, 6 and 9, only the line
            // needing 2 survives.
            if (leftRightList.Count > 0)
            {
                bool isCenter = false;

                // Candidates are sorted so the smallest correction comes first. Later steps rely
                // on index 0 being the minimum.
                leftRightList = leftRightList.OrderBy(p => p.NeedMoveValue).ToList();

                double Min = leftRightList[0].NeedMoveValue;
                // Special case for exactly three candidates when none is already exact (Min > 0).
                // If the second-smallest needs less than 5, only that one is kept. Otherwise every
                // line needing more than Min is dropped, which leaves all exact ties.
                if (Min > 0 && leftRightList.Count == 3)
                {
                    LayoutGuidelineInfo CenterLine = leftRightList[1];
                    if (CenterLine.NeedMoveValue < 5)
                    {
                        leftRightList.Clear();
                        leftRightList.Add(CenterLine);
                        isCenter = true;
                    }
                }
                if (!isCenter)
                {
                    // When Min is 0, every already-exact line is kept, along with any ties.
                    leftRightList.RemoveAll(p => p.NeedMoveValue > Min);
                }

            }
            if (upDownList.Count > 0)
            {
                bool isCenter = false;

                upDownList = upDownList.OrderBy(p => p.NeedMoveValue).ToList();

                double Min = upDownList[0].NeedMoveValue;
                // Same three-candidate rule as above, applied to the horizontal guide lines.
                if (Min > 0 && upDownList.Count == 3)
                {
                    LayoutGuidelineInfo CenterLine = upDownList[1];
                    if (CenterLine.NeedMoveValue < 5)
                    {
                        upDownList.Clear();
                        upDownList.Add(CenterLine);
                        isCenter = true;
                    }
                }
                if (!isCenter)
                {
                    upDownList.RemoveAll(p => p.NeedMoveValue > Min);
                }
            }

            // Vertical lines that share an X are merged, so one drawn line can span several
            // aligned nodes.
            finalLeftLines = new List<LayoutGuidelineInfo>();
            foreach (LayoutGuidelineInfo line in leftRightList)
            {
                if (finalLeftLines.Count == 0)
                {
                    finalLeftLines.Add(line);
                }
                else
                {
                    // Lines with the same X are merged into one longer line. Only the first
                    // matching else-if branch extends it, so each line moves at most one end of
                    // the merged line.
                    LayoutGuidelineInfo TempLine = finalLeftLines.Find(p => p.StartPoint.X == line.StartPoint.X);
                    // Example: a merged line from 100,50 to 100,300 and an incoming line starting
                    // at 100,20 move the merged start to 100,20. The merged end stays unchanged.
                    if (TempLine != null)
                    {
                        if (line.StartPoint.Y < TempLine.StartPoint.Y)
                        {
                            TempLine.StartPoint = line.StartPoint;
                        }
                        else if (line.DragPoint.Y < TempLine.StartPoint.Y)
                        {
                            TempLine.StartPoint = line.DragPoint;
                        }
                        else if (line.StartPoint.Y > TempLine.DragPoint.Y)
                        {
                            TempLine.DragPoint = line.StartPoint;
                        }
                        else if (line.DragPoint.Y > TempLine.DragPoint.Y)
                        {
                            TempLine.DragPoint = line.DragPoint;
                        }
                    }
                    else
                    {
                        finalLeftLines.Add(line);
                    }
                }
            }

            finalUpDownLines = new List<LayoutGuidelineInfo>();
            foreach (LayoutGuidelineInfo line in upDownList)
            {
                if (finalUpDownLines.Count == 0)
                {
                    finalUpDownLines.Add(line);
                }
                else
                {
                    // Lines with the same Y are merged. Only one end is extended per incoming
                    // line, as in the vertical case.
                    LayoutGuidelineInfo TempLine = finalUpDownLines.Find(p => p.StartPoint.Y == line.StartPoint.Y);
                    if (TempLine != null)
                    {
                        if (line.StartPoint.X < TempLine.StartPoint.X)
                        {
                            TempLine.StartPoint = line.StartPoint;
                        }
                        else if (line.DragPoint.X < TempLine.StartPoint.X)
                        {
                            TempLine.StartPoint = line.DragPoint;
                        }
                        else if (line.StartPoint.X > TempLine.DragPoint.X)
                        {
                            TempLine.DragPoint = line.StartPoint;
                        }
                        else if (line.DragPoint.X > TempLine.DragPoint.X)
                        {
                            TempLine.DragPoint = line.DragPoint;
                        }
                    }
                    else
                    {
                        finalUpDownLines.Add(line);
                    }
                }
            }

            // Vertical guide lines come first in the result, then horizontal ones.
            // LocateNodebyGuidlines processes them in this order.
            resultList.AddRange(finalLeftLines);
            resultList.AddRange(finalUpDownLines);

            return resultList;
        }
        #endregion

        #region draw layoutHelper
        /// <summary>
        /// A null list is ignored. Otherwise every stored mark is removed from the map before the
        /// list is emptied.
        /// </summary>
        public void RemoveVisuallines()
        {
            if (visuallines == null)
                return;
            else if (visuallines.Count != 0)
            {
                foreach (VisualMark line in visuallines)
                {
                    mindMapView.RemoveVisual(line);
                }
            }
            // Cleared even when empty. A null list is left untouched.
            visuallines.Clear();
        }

        /// <summary>
        /// newLocation is adjusted in place. Each guide line's DragPoint and IdealPosition are
        /// rewritten to the exact snap target.
        /// </summary>
        public void LocateNodebyGuidlines(List<LayoutGuidelineInfo> guideLines, ref Point newLocation)
        {
            // Lines are processed in order. Each one computes an exact target from the target
            // node's Location and size, not from the line's stored coordinates, and snaps
            // newLocation when within tolerance. A later snap that moves the node discards the
            // earlier accepted lines on that axis.
            if (guideLines.Count != 0)
            {
                // The loop works on an array snapshot, so it does not depend on later changes to
                // the caller's list.
                LayoutGuidelineInfo[] lines = guideLines.ToArray();

                List<LayoutGuidelineInfo> tempLines = new List<LayoutGuidelineInfo>();
                foreach (LayoutGuidelineInfo line in lines)
                {
                    Node.MindBaseNode targetNode = line.TargetNode;
                    Rect cRect = targetNode.ContentRect;
                    Rect dContentRect = DraggingNode.ContentRect;
                    if (line.Direction == LayoutDirection.Down || line.Direction == LayoutDirection.Up)
                    {
                        if (line.GuidePosIndex == 0)
                        {
                            // Left-edge alignment takes the target's X directly. The Y of this
                            // point is not used for the snap.
                            Point guidPos = new Point(targetNode.Location.X, DraggingNode.Location.Y);
                            line.IdealPosition = guidPos.X;
                            line.DragPoint = new Point(guidPos.X, line.DragPoint.Y);
                            // The node snaps only when it is within LineTolerance. If the snap
                            // actually moves it, earlier lines on the same axis no longer match
                            // and are discarded. A line that already matches is just added.
                            if ((Math.Abs(newLocation.X - guidPos.X) < LineTolerance))
                            {
                                // Example: newLocation.X is 108 and the target X is 100. The
                                // difference of 8 is under 15, so X becomes 100 and earlier
                                // accepted vertical lines are dropped.
                                if (newLocation.X != guidPos.X)
                                {
                                    newLocation.X = guidPos.X;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Down || p.Direction == LayoutDirection.Up);
                                }
                                tempLines.Add(line);
                            }
                        }
                        else if (line.GuidePosIndex == 2)
                        {
                            // Right-edge alignment: the target's right edge minus the dragged
                            // width. Example: target X 100 and width 120 with a dragged width of
                            // 80 give X 140.
                            Point guidPos = new Point(targetNode.Location.X + cRect.Width - dContentRect.Width, DraggingNode.Location.Y);
                            line.IdealPosition = guidPos.X;
                            // The drawn line end is placed on the target's right edge, while the
                            // snap target is that edge minus the dragged width.
                            line.DragPoint = new Point(targetNode.Location.X + cRect.Width, line.DragPoint.Y);
                            if (Math.Abs(newLocation.X - guidPos.X) < LineTolerance)
                            {
                                if (newLocation.X != guidPos.X)
                                {
                                    newLocation.X = guidPos.X;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Down || p.Direction == LayoutDirection.Up);
                                }
                                tempLines.Add(line);
                            }
                        }
                        else
                        {
                            // Centre alignment. Example: target X 100 and width 120 with a dragged
                            // width of 80 give X 120.
                            Point guidPos = new Point(targetNode.Location.X + cRect.Width / 2 - dContentRect.Width / 2, DraggingNode.Location.Y);
                            line.IdealPosition = guidPos.X;
                            line.DragPoint = new Point(targetNode.Location.X + cRect.Width / 2, line.DragPoint.Y);
                            if (Math.Abs(newLocation.X - guidPos.X) < LineTolerance)
                            {
                                if (newLocation.X != guidPos.X)
                                {
                                    newLocation.X = guidPos.X;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Down || p.Direction == LayoutDirection.Up);
                                }
                                tempLines.Add(line);
                            }
                        }
                    }
                    else
                    {
                        // Top alignment snaps newLocation.Y to the target's Y and moves the line
                        // end to that height.
                        if (line.GuidePosIndex == 0)
                        {
                            Point guidPos = new Point(DraggingNode.Location.X, targetNode.Location.Y);
                            line.IdealPosition = guidPos.Y;
                            line.DragPoint = new Point(line.DragPoint.X, guidPos.Y);
                            if ((Math.Abs(newLocation.Y - guidPos.Y) < LineTolerance))
                            {
                                if (newLocation.Y != guidPos.Y)
                                {
                                    newLocation.Y = guidPos.Y;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Left || p.Direction == LayoutDirection.Right);
                                }
                                tempLines.Add(line);
                            }
                        }
                        else if (line.GuidePosIndex == 2)
                        {
                            // Bottom alignment: the target's bottom minus the dragged height.
                            Point guidPos = new Point(DraggingNode.Location.X, targetNode.Location.Y + cRect.Height - dContentRect.Height);
                            line.IdealPosition = guidPos.Y;
                            line.DragPoint = new Point(line.DragPoint.X, targetNode.Location.Y + cRect.Height);
                            if (Math.Abs(newLocation.Y - guidPos.Y) < LineTolerance)
                            {
                                if (newLocation.Y != guidPos.Y)
                                {
                                    newLocation.Y = guidPos.Y;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Left || p.Direction == LayoutDirection.Right);
                                }
                                tempLines.Add(line);
                            }
                        }
                        else
                        {
                            // Centre alignment on Y. Example: a target at Y 200 with a height of
                            // 60 and a dragged height of 40 give Y 210.
                            Point guidPos = new Point(DraggingNode.Location.X, targetNode.Location.Y + cRect.Height / 2 - dContentRect.Height / 2);
                            line.IdealPosition = guidPos.Y;
                            line.DragPoint = new Point(line.DragPoint.X, targetNode.Location.Y + cRect.Height / 2);
                            if (Math.Abs(newLocation.Y - guidPos.Y) < LineTolerance)
                            {
                                if (newLocation.Y != guidPos.Y)
                                {
                                    newLocation.Y = guidPos.Y;
                                    tempLines.RemoveAll(p => p.Direction == LayoutDirection.Left || p.Direction == LayoutDirection.Right);
                                }
                                tempLines.Add(line);
                            }
                        }
                    }
                }
                // Only lines that survived snapping are drawn. They are added to visuallines, so
                // RemoveVisuallines can clear them later.
                foreach (LayoutGuidelineInfo line in tempLines)
                {
                    // Each surviving line becomes a mark in visuallines. Marks from an earlier
                    // call are not removed here when lines exist, so they remain until
                    // RemoveVisuallines.
                    DrawGuideLine(line);
                }
            }
            else
            {
                // With no guide lines, any marks from the previous drag step are cleared.
                RemoveVisuallines();
            }
        }

        /// <summary>
        /// Builds the vertical and horizontal spacing candidates. Arrows on an axis already fixed
        /// by a guide line are marked Fixed.
        /// </summary>
        public List<LayoutArrowsInfo> AnalyzebyGuidelines(List<LayoutGuidelineInfo> guideLines, List<NodesDirectionInfo> orientInfoList)
        {
            // Any guide line from an up/down neighbour fixes the horizontal arrows, and any from a
            // left/right neighbour fixes the vertical arrows. Without guide lines, nothing is
            // fixed.
            List<LayoutArrowsInfo> arrowsInfoList = new List<LayoutArrowsInfo>();
            bool upDown = true;
            bool leftRight = true;
            if (guideLines != null && guideLines.Count > 0)
            {
                foreach (LayoutGuidelineInfo info in guideLines)
                {
                    // A guide line from an up/down neighbour means X is already aligned, so
                    // horizontal spacing arrows become fixed. A guide line from a left/right
                    // neighbour fixes vertical arrows.
                    if (info.Direction == LayoutDirection.Down || info.Direction == LayoutDirection.Up)
                    {
                        upDown = false;
                    }
                    else
                    {
                        leftRight = false;
                    }
                }
            }
            // Vertical candidates go first. LocateNodebyNodeGaps handles the list in order and
            // stops after drawing a centre arrow, so a vertical centre arrow prevents any
            // horizontal arrow from being drawn.
            List<LayoutArrowsInfo> VerticalInfos = GetVerticalArrowInfo(orientInfoList);
            arrowsInfoList.AddRange(VerticalInfos);
            if (!leftRight)
            {
                foreach (LayoutArrowsInfo info in VerticalInfos)
                {
                    info.Fixed = true;
                }
            }

            List<LayoutArrowsInfo> HorizonInfos = GetHorizonArrowInfo(orientInfoList);
            arrowsInfoList.AddRange(HorizonInfos);
            if (!upDown)
            {
                foreach (LayoutArrowsInfo info in HorizonInfos)
                {
                    info.Fixed = true;
                }
            }
            return arrowsInfoList;
        }

        // 自动修正显示位置
        public void LocateNodebyNodeGaps(List<LayoutArrowsInfo> arrowsInfos, ref Point newLocation)
        {
            // Each non-null arrow info can snap one axis of newLocation within ArrowTolerance.
            // Arrows are drawn only when at least two related nodes exist, so an arrow without
            // them still snaps but draws nothing.
            if (arrowsInfos.Count > 0)
            {
                foreach (LayoutArrowsInfo arrowsInfo in arrowsInfos)
                {
                    if (arrowsInfo != null)
                    {
                        // Horizontal arrows adjust X and measure gaps left to right. Vertical
                        // arrows in the else branch adjust Y.
                        if (arrowsInfo.Orient == Orientation.Horizontal)
                        {
                            // A fixed arrow only applies if the node is already exactly at its
                            // ideal position. This stops spacing snaps from overriding a
                            // guide-line snap on the same axis.
                            if (arrowsInfo.Fixed && newLocation.X != arrowsInfo.IdealPosition)
                            {
                                continue;
                            }
                            else if (Math.Abs(newLocation.X - arrowsInfo.IdealPosition) < ArrowTolerance)
                            {
                                // Example: X is 392 and the ideal is 390. The difference of 2 is
                                // under 15, so X becomes 390.
                                newLocation.X = arrowsInfo.IdealPosition;
                                List<Node.MindBaseNode> nodes = arrowsInfo.RelateNodes;
                                if (nodes != null && nodes.Count >= 2)
                                {
                                    // After sorting by X, nodes[0] is the leftmost related node,
                                    // and the code below relies on that order.
                                    nodes = nodes.OrderBy(node => node.Location.X).ToList();
                                    if (arrowsInfo.Type == ArrowType.Center)
                                    {
                                        // The four points are the left neighbour's right edge, the
                                        // dragged node's left and right edges at the ideal X, and
                                        // the right neighbour's left edge. Sorted and paired, they
                                        // form the two equal gaps.
                                        double arrY_1 = GetArrowY(nodes[0], nodes[1]);
                                        List<Point> pointList_1 = new List<Point>();
                                        pointList_1.Add(new Point(nodes[0].ContentRight, arrY_1));
                                        pointList_1.Add(new Point(arrowsInfo.IdealPosition, arrY_1));
                                        pointList_1.Add(new Point(arrowsInfo.IdealPosition + DraggingNode.ContentRect.Width, arrY_1));
                                        pointList_1.Add(new Point(nodes[1].Left, arrY_1));
                                        DrawArrowbyPointsX(pointList_1);
                                        // Once a centre arrow is drawn, no other arrow infos are
                                        // processed on either axis.
                                        return;
                                    }
                                    else
                                    {
                                        if (arrowsInfo.NeedAddArrow)
                                        {
                                            // If the related nodes lie before the ideal position,
                                            // the arrow runs from the last node to the dragged
                                            // node. Otherwise it runs from the dragged node's far
                                            // edge to the first node.
                                            if (nodes[0].Location.X < arrowsInfo.IdealPosition)
                                            {
                                                int count = nodes.Count;
                                                // When the chain lies left of the ideal position,
                                                // its rightmost node is the one next to the dragged
                                                // node, so the extra arrow starts at its right edge.
                                                Node.MindBaseNode node = nodes.Last();
                                                double arrY_0 = GetArrowY(node, DraggingNode);
                                                DrawArrow(new Point(node.ContentRight, arrY_0), new Point(arrowsInfo.IdealPosition, arrY_0));
                                            }
                                            else
                                            {
                                                // When the chain lies to the right, its leftmost
                                                // node is next to the dragged node. The arrow joins
                                                // the dragged node's right edge at the ideal X to
                                                // that node's left edge.
                                                Node.MindBaseNode node = nodes[0];
                                                double arrY_0 = GetArrowY(node, DraggingNode);
                                                DrawArrow(new Point(node.Left, arrY_0), new Point(arrowsInfo.IdealPosition + DraggingNode.ContentRect.Width, arrY_0));
                                            }
                                        }

                                        // One arrow is drawn per consecutive pair of chained
                                        // nodes, showing the gaps that the dragged node matches.
                                        for (int nIndex = 1; nIndex < nodes.Count; nIndex++)
                                        {
                                            // One arrow per gap between consecutive chained nodes
                                            // shows the existing spacing that the dragged node was
                                            // snapped to match.
                                            double arrY = GetArrowY(nodes[nIndex - 1], nodes[nIndex]);
                                            Point start = new Point(nodes[nIndex - 1].ContentRight, arrY);
                                            Point end = new Point(nodes[nIndex].Left, arrY);
                                            DrawArrow(start, end);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (arrowsInfo.Fixed && newLocation.Y != arrowsInfo.IdealPosition)
                            {
                                continue;
                            }
                            else if (Math.Abs(newLocation.Y - arrowsInfo.IdealPosition) < ArrowTolerance)
                            {
                                // Vertical snapping mirrors the horizontal case with Y, tops and
                                // bottoms.
                                newLocation.Y = arrowsInfo.IdealPosition;
                                List<Node.MindBaseNode> nodes = arrowsInfo.RelateNodes;
                                if (nodes != null && nodes.Count >= 2)
                                {
                                    // After sorting by Y, nodes[0] is the topmost related node.
                                    nodes = nodes.OrderBy(node => node.Location.Y).ToList();
                                    if (arrowsInfo.Type == ArrowType.Center)
                                    {
                                        // The four points are the upper neighbour's bottom, the
                                        // dragged node's top and bottom at the ideal Y, and the
                                        // lower neighbour's top.
                                        double arrX_1 = GetArrowX(nodes[0], nodes[1]);
                                        List<Point> pointList_2 = new List<Point>();
                                        pointList_2.Add(new Point(arrX_1, nodes[0].ContentBottom));
                                        pointList_2.Add(new Point(arrX_1, arrowsInfo.IdealPosition));
                                        pointList_2.Add(new Point(arrX_1, arrowsInfo.IdealPosition + DraggingNode.ContentRect.Height));
                                        pointList_2.Add(new Point(arrX_1, nodes[1].Top));

                                        DrawArrowbyPointsY(pointList_2);
                                        return;
                                    }
                                    else
                                    {
                                        if (arrowsInfo.NeedAddArrow)
                                        {
                                            if (nodes[0].Location.Y < arrowsInfo.IdealPosition)
                                            {
                                                int count = nodes.Count;
                                                Node.MindBaseNode node = nodes.Last();
                                                double arrX_0 = GetArrowX(node, DraggingNode);
                                                DrawArrow(new Point(arrX_0, node.ContentBottom), new Point(arrX_0, arrowsInfo.IdealPosition));
                                            }
                                            else
                                            {
                                                Node.MindBaseNode node = nodes[0];
                                                double arrX_0 = GetArrowX(node, DraggingNode);
                                                DrawArrow(new Point(arrX_0, node.Top), new Point(arrX_0, arrowsInfo.IdealPosition + DraggingNode.ContentRect.Height));
                                            }
                                        }

                                        for (int nIndex = 1; nIndex < nodes.Count; nIndex++)
                                        {
                                            double arrX = GetArrowX(nodes[nIndex - 1], nodes[nIndex]);
                                            Point start = new Point(arrX, nodes[nIndex - 1].ContentBottom);
                                            Point end = new Point(arrX, nodes[nIndex].Top);
                                            DrawArrow(start, end);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives the X at which vertical arrows are drawn, from the two nodes' right edges. For
        /// example, GetArrowX with right edges of 100 and 130 returns 130.
        /// </summary>
        public double GetArrowX(Node.MindBaseNode node1, Node.MindBaseNode node2)
        {
            double result = 0;
            double gapRight = node1.ContentRight;
            double gapLeft = node2.ContentRight;
            // Edges more than 10 apart give a midpoint; closer edges give the larger one.
            // ArrowOffSet is then added. Example: 100 and 130 give 115 + 15 = 130.
            if (Math.Abs(gapRight - gapLeft) > 10)
            {
                result = (gapRight + gapLeft) / 2;
            }
            else
            {
                result = Math.Max(gapRight, gapLeft);
            }
            result += ArrowOffSet;

            return result;
        }

        public double GetArrowY(Node.MindBaseNode node1, Node.MindBaseNode node2)
        {
            double result = 0;
            double gapRight = node1.ContentBottom;
            double gapLeft = node2.ContentBottom;
            // Same rule using bottoms. Example: 200 and 205 give 205 + 15 = 220.
            if (Math.Abs(gapRight - gapLeft) > 10)
            {
                result = (gapRight + gapLeft) / 2;
            }
            else
            {
                result = Math.Max(gapRight, gapLeft);
            }
            result += ArrowOffSet;

            return result;
        }

        /// <summary>
        /// After sorting by X, consecutive points are paired. Example: 100,130,210,250 give arrows
        /// 100→130 and 210→250. An empty or odd-sized list draws nothing.
        /// </summary>
        public void DrawArrowbyPointsX(List<Point> points)
        {
            points = points.OrderBy(p => p.X).ToList();
            int PointCount = points.Count;
            // Points are paired as consecutive couples after sorting, so the count must be even.
            // The centre case supplies four points and draws two arrows.
            if (PointCount > 0 && PointCount % 2 == 0)
            {
                for (int i = 0; i < PointCount; i += 2)
                {
                    DrawArrow(points[i], points[i + 1]);
                }
            }
        }

        public void DrawArrowbyPointsY(List<Point> points)
        {
            // This is the Y counterpart: points are sorted top to bottom and then paired the same
            // way.
            points = points.OrderBy(p => p.Y).ToList();
            int PointCount = points.Count;
            if (PointCount > 0 && PointCount % 2 == 0)
            {
                for (int i = 0; i < PointCount; i += 2)
                {
                    DrawArrow(points[i], points[i + 1]);
                }
            }
        }

        public void DrawGuideLine(LayoutGuidelineInfo guidLine)
        {
            VisualMark visualMark = new VisualMark();
            // The mark colour is parsed on every call. Marks are kept in visuallines so they can
            // be removed together.
            Color markColor = (Color)ColorConverter.ConvertFromString(MarkColor);
            visualMark.RenderGuidline(new SolidColorBrush(markColor), guidLine.StartPoint, guidLine.DragPoint);
            // The guide info stays attached to the mark, so later code can tell which alignment
            // the mark came from.
            visualMark.LayoutGuidelineInfo = guidLine;
            visuallines.Add(visualMark);
            mindMapView.AddVisual(visualMark, false);
        }

        public void DrawArrow(Point start, Point end)
        {
            VisualMark visualMark = new VisualMark();
            // Arrow marks are tagged as arrows. Guide-line marks created by DrawGuideLine do not
            // set Type here.
            visualMark.Type = MarkType.Arrow;
            Color markColor = (Color)ColorConverter.ConvertFromString(MarkColor);
            visualMark.RenderArrow(new SolidColorBrush(markColor), start, end);

            visuallines.Add(visualMark);
            mindMapView.AddVisual(visualMark, false);
        }

        /// <summary>
        /// For each up/down direction info, its nearest front node and StandGap give a one-sided
        /// candidate. The nearest nodes above and below may also form a centre candidate. Only
        /// candidates tied for the smallest correction are returned.
        /// </summary>
        public List<LayoutArrowsInfo> GetVerticalArrowInfo(List<NodesDirectionInfo> orientInfoList)
        {
            List<LayoutArrowsInfo> arrowInfo = new List<LayoutArrowsInfo>();
            List<NodesDirectionInfo> upDownList = orientInfoList.FindAll(info => (info.Direction == LayoutDirection.Down) || (info.Direction == LayoutDirection.Up));

            if (upDownList == null)
            {
                return arrowInfo;
            }

            double DraggingNodeGapX = DraggingNode.Top;
            double DraggingNodeMidX = DraggingNode.ContentRect.Height / 2;
            double DraggingNodeWidth = DraggingNode.ContentRect.Height;

            // RelateNodes on this new info is appended to without being assigned here, so
            // LayoutArrowsInfo must create that list itself.
            LayoutArrowsInfo centerInfo = new LayoutArrowsInfo();
            centerInfo.Type = ArrowType.Center;
            centerInfo.Orient = Orientation.Vertical;
            foreach (NodesDirectionInfo info in upDownList)
            {
                if (info != null)
                {
                    List<Node.MindBaseNode> nodes = info.FrontNodes;
                    if (nodes?.Count > 0)
                    {
                        Node.MindBaseNode node = nodes[0];
                        LayoutArrowsInfo arrowInfo_0 = new LayoutArrowsInfo();
                        // RelateNodes is the spacing chain, which is null when fewer than two
                        // distinct back nodes existed. LocateNodebyNodeGaps still snaps to such a
                        // candidate but draws no arrow for it.
                        arrowInfo_0.RelateNodes = info.StandNodes;
                        arrowInfo_0.Orient = Orientation.Vertical;
                        arrowInfo_0.Type = ArrowType.OneSide;
                        if (info.Direction == LayoutDirection.Down)
                        {
                            // Below-side neighbour. The dragged node's bottom should sit StandGap
                            // above it. Example: node.Top 300 and StandGap 20 give a standLine of
                            // 280. With a height of 40, the ideal top is 240.
                            double standLine = node.Top - info.StandGap;
                            arrowInfo_0.IdealPosition = standLine - DraggingNode.ContentRect.Height;
                            arrowInfo_0.NeedMoveValue = Math.Abs(DraggingNode.ContentBottom - standLine);
                            centerInfo.RelateNodes.Add(node);
                        }
                        else
                        {
                            // Above-side neighbour. The dragged node's top should sit StandGap
                            // below the neighbour's bottom.
                            double standLine = node.ContentBottom + info.StandGap;
                            arrowInfo_0.IdealPosition = standLine;
                            arrowInfo_0.NeedMoveValue = Math.Abs(DraggingNode.Top - standLine);
                            centerInfo.RelateNodes.Add(node);
                        }
                        arrowInfo.Add(arrowInfo_0);
                    }
                }
            }

            // A centre candidate exists only when exactly two front nodes were collected. In
            // practice that is one from above and one from below the dragged node, with one node
            // per direction.
            if (centerInfo.RelateNodes.Count == 2)
            {
                List<Node.MindBaseNode> nodes = centerInfo.RelateNodes;
                nodes = nodes.OrderBy(node => node.Top).ToList();
                // This is the midpoint of the free space between the two neighbours. Example:
                // upper bottom 100 and lower top 200 give guideY 150. With a dragged height of 40,
                // the ideal top is 130.
                double guideY = (nodes[0].ContentBottom + nodes[1].Top) / 2;
                centerInfo.IdealPosition = guideY - DraggingNode.ContentRect.Height / 2;
                centerInfo.NeedMoveValue = Math.Abs((DraggingNode.Top + DraggingNode.ContentBottom) / 2 - guideY);
                centerInfo.Type = ArrowType.Center;
                arrowInfo.Add(centerInfo);
            }

            if (arrowInfo.Count > 0)
            {
                arrowInfo = arrowInfo.OrderBy(info => info.NeedMoveValue).ToList();
                // Keeps every candidate that ties for the smallest move, not just one.
                // arrowInfo[0] is read inside the lambda after the list is sorted, so it is the
                // minimum.
                arrowInfo = arrowInfo.FindAll(info => info.NeedMoveValue == arrowInfo[0].NeedMoveValue);

                // The one-sided extra arrow to the dragged node is flagged only when no centre
                // candidate survived the tie filter. Only the first surviving candidate gets the
                // flag.
                if (arrowInfo.Find(info => info.Type == ArrowType.Center) == null)
                {
                    // The flag goes on the first candidate after sorting, so only one extra arrow
                    // to the dragged node is drawn per axis.
                    arrowInfo[0].NeedAddArrow = true;
                }
            }
            return arrowInfo;
        }

        /// <summary>
        /// Left/right counterpart of GetVerticalArrowInfo. It works on X, Left and ContentRight,
        /// and the resulting arrows are horizontal.
        /// </summary>
        public List<LayoutArrowsInfo> GetHorizonArrowInfo(List<NodesDirectionInfo> orientInfoList)
        {
            List<LayoutArrowsInfo> arrowInfo = new List<LayoutArrowsInfo>();
            List<NodesDirectionInfo> upDownList = orientInfoList.FindAll(info => (info.Direction == LayoutDirection.Right) || (info.Direction == LayoutDirection.Left));

            if (upDownList == null)
            {
                return arrowInfo;
            }

            double DraggingNodeGapX = DraggingNode.Left;
            double DraggingNodeMidX = DraggingNode.ContentRect.Width / 2;
            double DraggingNodeWidth = DraggingNode.ContentRect.Width;

            // As in the vertical case, this candidate collects the nearest front node from each
            // side. It is used only if exactly two were collected.
            LayoutArrowsInfo centerInfo = new LayoutArrowsInfo();
            centerInfo.Type = ArrowType.Center;
            centerInfo.Orient = Orientation.Horizontal;
            foreach (NodesDirectionInfo info in upDownList)
            {
                if (info != null)
                {
                    List<Node.MindBaseNode> nodes = info.FrontNodes;
                    if (nodes?.Count > 0)
                    {
                        Node.MindBaseNode node = nodes[0];
                        LayoutArrowsInfo arrowInfo_0 = new LayoutArrowsInfo();
                        // The spacing chain from GetNodesInOrient becomes the related nodes that
                        // LocateNodebyNodeGaps draws gap arrows between.
                        arrowInfo_0.RelateNodes = info.StandNodes;
                        arrowInfo_0.Orient = Orientation.Horizontal;
                        arrowInfo_0.Type = ArrowType.OneSide;
                        if (info.Direction == LayoutDirection.Right)
                        {
                            // Right-side neighbour. The dragged node's right edge should sit
                            // StandGap left of it. Example: Left 500 and gap 30 give a standLine
                            // of 470. With a width of 80, the ideal X is 390.
                            double standLine = node.Left - info.StandGap;
                            arrowInfo_0.IdealPosition = standLine - DraggingNode.ContentRect.Width;
                            arrowInfo_0.NeedMoveValue = Math.Abs(DraggingNode.ContentRight - standLine);
                            centerInfo.RelateNodes.Add(node);
                        }
                        else
                        {
                            // Left-side neighbour: the dragged node's left edge should sit
                            // StandGap right of that neighbour's right edge. Example: a right edge
                            // of 300 and a gap of 20 give an ideal X of 320.
                            double standLine = node.ContentRight + info.StandGap;
                            arrowInfo_0.IdealPosition = standLine;
                            arrowInfo_0.NeedMoveValue = Math.Abs(DraggingNode.Left - standLine);
                            centerInfo.RelateNodes.Add(node);
                        }
                        arrowInfo.Add(arrowInfo_0);
                    }
                }
            }

            // Example: a left neighbour ending at 200 and a right neighbour starting at 400 give a
            // midpoint of 300. With a dragged width of 80, the ideal X is 260.
            if (centerInfo.RelateNodes.Count == 2)
            {
                List<Node.MindBaseNode> nodes = centerInfo.RelateNodes;
                nodes = nodes.OrderBy(node => node.Left).ToList();
                // Despite the name, this is an X midpoint between the left neighbour's right edge
                // and the right neighbour's left edge.
                double guideY = (nodes[0].ContentRight + nodes[1].Left) / 2;
                centerInfo.IdealPosition = guideY - DraggingNode.ContentRect.Width / 2;
                centerInfo.NeedMoveValue = Math.Abs((DraggingNode.Left + DraggingNode.ContentRight) / 2 - guideY);
                centerInfo.Type = ArrowType.Center;
                arrowInfo.Add(centerInfo);
            }

            if (arrowInfo.Count > 0)
            {
                // Sorting first makes arrowInfo[0] the smallest correction when the tie filter
                // below reads it.
                arrowInfo = arrowInfo.OrderBy(info => info.NeedMoveValue).ToList();
                // Keeps every tie for the smallest move. Only the first tie gets NeedAddArrow, and
                // only if no centre candidate remains.
                arrowInfo = arrowInfo.FindAll(info => info.NeedMoveValue == arrowInfo[0].NeedMoveValue);

                if (arrowInfo.Find(info => info.Type == ArrowType.Center) == null)
                {
                    arrowInfo[0].NeedAddArrow = true;
                }
            }
            return arrowInfo;
        }
        #endregion
    }
}
