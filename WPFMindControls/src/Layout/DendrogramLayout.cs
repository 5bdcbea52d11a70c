/*
 * Lays out a mind-map tree as a radial dendrogram: the root sits at the map centre and each
 * expanded subtree takes an angular sector around it. One layout call runs fixed passes. Levels
 * and weights are assigned, subtree rectangles are sized bottom-up, and nodes are placed as a
 * left-to-right tree that also yields the angle each one needs. Those angles are rescaled to a
 * full circle while per-level radius offsets grow where a node no longer fits, and finally tree X
 * becomes a radius and each sector midpoint an angle. The passes share levelROffset, the bounds
 * fields and currentRemainRadial, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Business.Base;
using Business.BusinessModel.Model;
using Business.Enum;
using MindMath;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    public class DendrogramLayout : BaseLayoutHelper
    {
        //**** 布局配置的变量
        private double rankSep = 100;  // Distance between ranks.
        /// <summary>
        /// Added to a node's Weight before dividing by its radius, so the angle a node claims is
        /// (Weight + nodeSep) / X; with Weight 130 and X 200 that is 150 / 200 = 0.75 rad.
        /// </summary>
        private double nodeSep = 20;   // Distance between nodes.
        private double subTreeSep = 10;

        //**** 布局过程中涉及的变量
        private System.Windows.Point minPosition = new System.Windows.Point(double.PositiveInfinity, double.PositiveInfinity); // min X,Y for layout
        /// <summary>
        /// Together with minPosition this is the bounding box of visited positions; both are reset
        /// to opposite infinities before each pass so that the first GetLayoutBorder call sets
        /// them.
        /// </summary>
        private System.Windows.Point maxPosition = new System.Windows.Point(double.NegativeInfinity, double.NegativeInfinity); // max X,Y for layout

        private WPFMindControls.Node.MindBaseNode preLeaf; //存储上一个遍历到的叶子节点
        /// <summary>
        /// Extra radius per tree level, indexed by node Level. It is rebuilt as m_maxDepth + 1
        /// zeros on each layout, raised in traverseTree, made non-decreasing by FitLevelROffset,
        /// and then added to each node's radius by traverseRadialTree.
        /// </summary>
        private List<double> levelROffset = new List<double>(); //记录每层偏移量（缩放比）
        /// <summary>
        /// Largest Level seen by InitData, kept with Math.Max; it sets how many levelROffset
        /// entries exist.
        /// </summary>
        private int m_maxDepth;  // maximum depth (leaf depth) of the tree

        /// <summary>
        /// Per-level node lists keyed by Level; InitData creates an entry the first time it sees a
        /// level and appends to it.
        /// </summary>
        public Dictionary<int, LevelInfo> levelInfoDic = new Dictionary<int, LevelInfo>();

        //**** debug相关
        List<MindBaseNode> DebugNodes;

        private int count;
        private double avgRad;
        private double radDiff;
        /// <summary>
        /// Angle budget shared across the recursive traverseTree calls: an expanded parent sets it
        /// after its children are visited, and each leaf visited afterwards spends its own
        /// TotalRadial from it.
        /// </summary>
        private double currentRemainRadial;

        //Unit radio
        private double unitRadius = 100;

        //记录居中模式整体尺寸
        System.Windows.Size mapSize = new System.Windows.Size(2000, 2000);


        /// <summary>
        /// Sets the label gaps, font sizes and node gaps this layout uses, then lays out the given
        /// tree at once from origin (0,0) without animation. NodeXGap 100 becomes the horizontal
        /// gap between a parent and its children, and twice NodeYGap (18) becomes the vertical
        /// margin of each non-root node.
        /// </summary>
        public DendrogramLayout(MindBaseNode rootNode) : base()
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


            this.RootFontSize = 14;
            this.MainFontSize = 14;
            this.NormalFontSize = 14;

            this.NodeXGap = 100;
            this.NodeYGap = 9;

            this.LayoutNodeAndSubnodes(rootNode, new System.Windows.Point(0, 0), false);
        }

        /// <summary>
        /// 调用该方法展开node节点
        /// </summary>
        /// <param name="node"></param>
        /// <param name="origin">布局的原点</param>
        /// <param name="animated"></param>
        public override void LayoutNodeAndSubnodes(MindBaseNode node, System.Windows.Point origin, bool animated)
        {
            // Created fresh on each call; InitData appends every visited node to it.
            DebugNodes = new List<MindBaseNode>();
            //预处理，获取渲染信息
            this.InitData(node);

            //每个level初始窗口长度为0
            levelROffset.Clear();
            // Levels run from 0 to m_maxDepth, so a tree whose deepest Level is 3 starts with four
            // zero offsets.
            for (int i = 0; i < m_maxDepth + 1; i++)
            {
                levelROffset.Add(0);
            }
            preLeaf = null;
            count = 0;
            avgRad = 0;
            radDiff = 0;

            // Layout fills each node's LayoutPosiUtil sizes and Gap, which PositionNode reads
            // next; any exception here is swallowed, so later passes run on whatever sizes were
            // already set.
            try
            {
                this.Layout(node);
            }
            catch (Exception)
            {

            }

            //先计算根节点的位置， 再顺序计算子节点的位置  
            this.PositionNode(node, new System.Windows.Point(0, 0));

            // The root's sector is the whole circle. traverseTree scales every child angle by 2π
            // over the angle PositionNode gave the root: a root needing 1.5 rad with children
            // needing 0.5 and 1.0 gives them 2π/3 and 4π/3.
            double radialTotal = 2 * Math.PI; //初始弧度，2 * Math.PI

            // Reset so traverseTree records the bounds of the tree-layout positions produced by
            // PositionNode.
            this.minPosition = new System.Windows.Point(double.PositiveInfinity, double.PositiveInfinity);
            this.maxPosition = new System.Windows.Point(double.NegativeInfinity, double.NegativeInfinity);

            //调整节点位置
            this.traverseTree(node, radialTotal);

            //调整每层之间的距离
            this.FitLevelROffset();

            // Vertical spread of the tree-layout positions; zero means every visited node shares
            // one Y.
            radDiff = this.maxPosition.Y - this.minPosition.Y;

            // Only when there is spread are the bounds reset and the positions converted to polar
            // form; otherwise nodes keep their tree-layout positions.
            if (this.radDiff != 0)
            {
                this.minPosition = new System.Windows.Point(double.PositiveInfinity, double.PositiveInfinity);
                this.maxPosition = new System.Windows.Point(double.NegativeInfinity, double.NegativeInfinity);

                //调整节点位置
                this.traverseRadialTree(node);
            }

        }

        /// <summary>
        /// 节点初始化
        /// </summary>
        /// <param name="node"></param>
        public void InitData(MindBaseNode node)
        {
            // A null node ends the recursion without touching any state.
            if (node == null)
            {
                return;
            }
            //初始化拓扑层级字典
            int curLevel = node.Level;

            //每个拓扑层级的相关数据初始化
            LevelInfo levelInfo;
            if (!this.levelInfoDic.Keys.Contains(curLevel))
            {
                LevelInfo levelInfoNew = new LevelInfo();
                this.levelInfoDic.Add(curLevel, levelInfoNew);
            }
            levelInfo = this.levelInfoDic[curLevel];

            // Only expanded children are visited, so folded subtrees get no new Level, weight or
            // LevelInfo entry; a folded or childless node goes into LevelNodes only, while an
            // expanded parent also goes into ArcNodes.
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && node.Folded == false)
            {
                int currentIndex = 0;
                foreach (WPFMindControls.Node.MindBaseNode childNode in node.ChildNodes)
                {
                    // Levels are assigned top-down here, and levelROffset is later indexed by
                    // them.
                    childNode.Level = curLevel + 1;
                    this.InitData(childNode);
                    //记录左子树，右子树
                    if (currentIndex == 0)
                    {
                        // With a single child, both LeftChild and RightChild become that child.
                        node.LeftChild = childNode;
                    }
                    if (currentIndex == node.ChildNodes.Count - 1)
                    {
                        node.RightChild = childNode;
                    }
                    currentIndex++;
                }
                levelInfo.ArcNodes.Add(node);
                levelInfo.LevelNodes.Add(node);
            }
            else
            {
                levelInfo.LevelNodes.Add(node);
            }

            this.m_maxDepth = Math.Max(this.m_maxDepth, curLevel);
            // Weight is the node's diagonal truncated to an int, e.g. a 120 x 50 node gives
            // sqrt(16900) = 130; later passes treat it as the arc length the node claims at its
            // radius.
            node.Weight = (int)Math.Sqrt(Math.Pow(node.Width, 2) + Math.Pow(node.Height, 2));

            //DEBUG
            this.DebugNodes.Add(node);
        }



        /// <summary>
        /// 调整节点的直角坐标，按顺序布局
        /// 使用开始弧度     (遍历所有节点)
        /// </summary>
        /// <param name="node"></param>
        /// <param name="startRadial">开始弧度(递归时候使用)</param>
        private void traverseRadialTree(MindBaseNode node, double startRadial = 0)
        {
            // The returned root is not used.
            node.GetRootNode();

            double yCoord = 0;

            // The node's angle is the midpoint of its sector: a node starting at 1.0 rad with
            // TotalRadial 2.0 sits at 2.0 rad.
            yCoord = startRadial + node.LayoutPosiUtil.TotalRadial / 2; //根据当前结点子树占得弧度，求出偏移弧度

            //根据弧度和半径生成新的坐标系坐标
            var offset = Math.Abs(node.DefaultPosition.X) + levelROffset[node.Level];
            // The radius is the tree-layout X plus the level's offset. levelROffset[0] is never
            // raised by these passes, so a level-0 root at X 0 lands exactly on the centre.
            var X = offset * Math.Cos(yCoord);
            var Y = offset * Math.Sin(yCoord);
            // The polar point is shifted to the map centre, which is (1100, 1050) for the 2000 x
            // 2000 mapSize. The node's tree-layout X is read above before being overwritten here,
            // and each child reads its own X in its own call.
            node.DefaultPosition = new Point(X + Math.Max(mapSize.Width / 2 + 100, 500), Y + Math.Max(mapSize.Height / 2 + 50, 500));

            //此方法用于计算布局的范围
            this.GetLayoutBorder(node);
            //递归
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && node.Folded == false && (node.NeedCut == false || node.ParentNode == null))
            {
                // Children are walked last to first, each taking the next slice of the parent's
                // sector after its later siblings. With TotalRadial 1 for the last child and 2 for
                // the one before it, they get [s, s+1] and [s+1, s+3].
                double innerStartRadial = 0; //子树在起始弧度上的偏移量
                //从下到上
                for (int i = (node.ChildNodes.Count - 1); i >= 0; i--)
                {
                    var childNode = node.ChildNodes[i];
                    this.traverseRadialTree(childNode, startRadial + innerStartRadial);
                    innerStartRadial += childNode.LayoutPosiUtil.TotalRadial;
                }
            }
        }

        /// <summary>
        /// 根据父节点的位置，确定新插入子节点的位置
        /// </summary>
        /// <param name="node"> 父节点 </param>
        /// <param name="currentPosition"> 当前插入子节点的位置 </param>
        /// <returns> 第几个子节点 </returns>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, System.Windows.Point currentPosition, System.Windows.Point sourcePosition)
        {

            if (node == null)
            {
                return null;
            }
            // Mouse positions are ignored; the index comes only from the node itself.
            return node.GetNodeIndex();
        }

        /// <summary>
        /// 获取绘制发散型布局整体图形需要的尺寸
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            //新建中心组织结构图不调用该方法
            Size newsize = new Size(2000, 2000);
            // A fixed size matching mapSize, independent of the node.
            return newsize;
        }

        /// <summary>
        /// Grows the current bounding box to include the node's DefaultPosition point only, not its
        /// size.
        /// </summary>
        private void GetLayoutBorder(MindBaseNode node)
        {
            if (node.DefaultPosition.X > this.maxPosition.X)
            {
                this.maxPosition.X = node.DefaultPosition.X;
            }
            if (node.DefaultPosition.X < this.minPosition.X)
            {
                this.minPosition.X = node.DefaultPosition.X;
            }
            if (node.DefaultPosition.Y > this.maxPosition.Y)
            {
                this.maxPosition.Y = node.DefaultPosition.Y;
            }
            if (node.DefaultPosition.Y < this.minPosition.Y)
            {
                this.minPosition.Y = node.DefaultPosition.Y;
            }
        }
        #region 计算node位置

        /// <summary>
        /// 根据浏览器一行能排列的子节点个数相同原则，布局子节点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private System.Windows.Size Layout(MindBaseNode node)
        {
            // Post-order sizing pass: each node's rectangle is computed from its children's
            // results, and the returned size is what its parent stacks.
            if (node == null)
            {
                return System.Windows.Size.Empty;
            }
            if (node.LayoutPosiUtil == null)
            {
                node.LayoutPosiUtil = new LayoutPostionUtil();
            }
            List<MindBaseNode> childNodes = node.ChildNodes;

            double totalNeedsWidth = 0; //node的子树得到的总的矩形宽
            double totalNeedsHeight = 0; //node的子树得到的总的矩形高
            System.Windows.Size myTotalMinSize = new System.Windows.Size();

            double nodeTotalNeedsWidth = node.Width;  //当前node的宽
            double nodeTotalNeedsHeight = node.Height;  //当前node的高

            //marge,根节点不加
            double xMarge = this.NodeXGap;
            double yMarge = 2 * this.NodeYGap;
            // Only non-root nodes get margins: the root's height is used bare, while other nodes
            // add NodeXGap to the width and 2 * NodeYGap to the height.
            if (node.ParentNode != null)
            {
                nodeTotalNeedsWidth += xMarge;  //当前node的宽
                nodeTotalNeedsHeight += yMarge;  //当前node的高
            }

            //计算子节点到node需要的总的gap
            double gap = this.NodeXGap;
            bool isFold;
            // While a node is being dragged, its fold state comes from the model's HideSubNode
            // rather than from the node's Folded flag.
            if (node.Map.DraggingNodes.Contains(node))
            {
                isFold = node.NodeModel.HideSubNode;
            }
            else
            {
                isFold = node.Folded;
            }
            //有子节点， 且需要展开
            if (node.ChildNodes.Count != 0 && (isFold == false && node.NeedCut == false || node.ParentNode == null))
            {
                // The root lays out its children even when it is folded or cut. Despite its name,
                // this variable holds the largest child width; child heights are summed because
                // the children are stacked vertically.
                double maxNodeChildHeight = 0;  //子树中，宽度最大的值
                //计算所有子结点的宽高
                foreach (MindBaseNode childNode in childNodes)
                {
                    if (childNode != null)
                    {
                        System.Windows.Size childNeedsSize = this.Layout(childNode);
                        totalNeedsHeight += childNeedsSize.Height;
                        maxNodeChildHeight = Math.Max(maxNodeChildHeight, childNeedsSize.Width);
                    }
                }
                //有子节点时加上父子节点之间的gap
                if (childNodes.Count > 0)
                {
                    // Example: a node 80 wide with children 60 and 100 wide needs 80 + 100 (gap) +
                    // 100 = 280.
                    totalNeedsWidth = node.Width + gap + maxNodeChildHeight;
                }
                else
                {
                    totalNeedsWidth = node.Width + maxNodeChildHeight;
                }


            }
            else//无子节点， 使用当前节点
            {
                // Collapsed or childless nodes take their bare size; the margins enter only
                // through TotalNeedsSize below.
                totalNeedsWidth = node.Width;
                totalNeedsHeight = node.Height;

            }

            //记录节点子树的矩形size
            node.LayoutPosiUtil.SubNeedsSize = new Size(totalNeedsWidth, totalNeedsHeight);
            //记录节点需要的全部的矩形size
            node.LayoutPosiUtil.TotalNeedsSize = new Size(totalNeedsWidth, Math.Max(totalNeedsHeight, nodeTotalNeedsHeight));

            // TotalNeedsSize height is the larger of the children's stack and the node's own
            // height with margin, so a non-root leaf 60 x 20 gets a band 38 high (20 + 18);
            // PositionNode uses these bands to space siblings.
            myTotalMinSize.Width = totalNeedsWidth;
            myTotalMinSize.Height = node.LayoutPosiUtil.TotalNeedsSize.Height;

            //记录gap
            node.LayoutPosiUtil.Gap = gap;
            return myTotalMinSize;
        }

        /// <summary>
        /// 将layout计算的矩形转换为绝对坐标
        /// </summary>
        /// <param name="node"></param>
        /// <param name="origin"></param>
        private void PositionNode(MindBaseNode node, System.Windows.Point origin = default(Point))
        {
            // Pre-order placement: the node takes its origin, its children are stacked to its
            // right, and its angle is then derived from the children placed in the recursion.
            if (node == null) { return; }
            try
            {
                System.Windows.Point newPosition = new System.Windows.Point(0, 0);
                double radiul = 0; //当前节点的弧度
                double radialTotal = 0; //子节点的总的弧度值

                //绝对原点位置
                if (node.ParentNode == null && (origin.X == 0 && origin.Y == 0))
                {
                    newPosition = new System.Windows.Point(0, 0);
                }
                else
                {
                    newPosition = new System.Windows.Point(origin.X, origin.Y);
                }
                node.DefaultPosition = newPosition;
                node.FoldBtnPosition = FoldBtnPosition.Right; //根据原图，将按钮设置为右侧,
                List<MindBaseNode> childNodes = new List<MindBaseNode>();
                childNodes = node.ChildNodes;
                if (childNodes.Count > 0)
                {
                    //有子节点，且展开
                    if ((node.Folded == false && node.NeedCut == false) || node.ParentNode == null)
                    {
                        // Children are placed relative to node.Location, not the DefaultPosition
                        // just assigned. The child column starts Gap to the right of the node's
                        // right edge, and the block of children is centred on the node's vertical
                        // centre.
                        var rect = new Rect(node.Location.X, node.Location.Y, node.Width, node.Height);
                        Point parentRectCenter = BaseLayoutHelper.centerOfRect(rect);
                        double x;
                        double y;
                        //节点的nodeX加上自身的宽度
                        x = node.Location.X + node.Width + node.LayoutPosiUtil.Gap; //在子节点填充之前， 先对x进行赋值
                        y = parentRectCenter.Y - node.LayoutPosiUtil.SubNeedsSize.Height / 2; //在填充子节点之前， 先对y进行赋值
                        // A single child is centred on the parent's centre line using its own
                        // height rather than its band.
                        if (childNodes.Count == 1)//只有一个子节点需要把y的坐标调正
                        {
                            MindBaseNode firstNode = childNodes[0];
                            if (firstNode != null)
                            {
                                y = parentRectCenter.Y - firstNode.Height / 2;
                                this.PositionNode(firstNode, new Point(x, y));
                                radialTotal = firstNode.LayoutPosiUtil.TotalRadial;
                            }
                        }
                        else
                        {
                            foreach (MindBaseNode childNode in childNodes)
                            {
                                if (childNode != null)
                                {
                                    // Each child is centred within its TotalNeedsSize band, then y
                                    // advances by that band, so bands 38 and 90 high put the
                                    // second band 38 below the first; each child's TotalRadial is
                                    // summed after its recursive call has set it.
                                    this.PositionNode(childNode, new Point(x, y + (childNode.LayoutPosiUtil.TotalNeedsSize.Height - childNode.Height) / 2));
                                    y += childNode.LayoutPosiUtil.TotalNeedsSize.Height;
                                    radialTotal += childNode.LayoutPosiUtil.TotalRadial;
                                }
                            }
                        }

                    }
                }


                if (node.ParentNode == null)
                {
                    radiul = 0;
                }
                else
                {
                    // A non-root node needs the angle whose arc at radius X covers its weight plus
                    // nodeSep: Weight 130 at X 200 gives 0.75 rad.
                    radiul = (node.Weight + this.nodeSep) / node.DefaultPosition.X;
                }

                // The node keeps the larger of its own angle and the sum of its children's angles,
                // so its sector covers the children placed above.
                radiul = Math.Max(radiul, radialTotal);
                node.LayoutPosiUtil.TotalRadial = radiul;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 遍历树的节点，调整坐标
        /// </summary>
        /// <param name="node"></param>
        private void traverseTree(MindBaseNode node, double totalRadial)
        {
            // Records the bounds of the tree-layout positions before any angle changes.
            this.GetLayoutBorder(node);

            bool needChange = false;
            // needChange marks a node whose assigned angle differs from the one PositionNode
            // computed; its children are then rescaled, and its TotalRadial is replaced at the end
            // of this call.
            if (node.LayoutPosiUtil.TotalRadial != totalRadial)
            {
                needChange = true;
            }

            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && node.Folded == false && (node.NeedCut == false || node.ParentNode == null))
            {
                for (int i = (node.ChildNodes.Count - 1); i >= 0; i--)
                {
                    var child = node.ChildNodes[i];
                    double childRadial = child.LayoutPosiUtil.TotalRadial;
                    if (needChange)
                    {
                        // Children keep their share of the parent's old angle: with an old 1.5, a
                        // new 2π and a child at 0.5, the child gets 2π/3. The parent's TotalRadial
                        // is read here before it is overwritten at the end.
                        childRadial = childRadial / node.LayoutPosiUtil.TotalRadial * totalRadial;
                    }
                    this.traverseTree(child, childRadial);
                }

                if (currentRemainRadial != 0) { currentRemainRadial = 0; }

                // After the subtree is visited, the budget becomes the parent's angle minus half
                // the angle its own box needs at its X.
                currentRemainRadial = node.LayoutPosiUtil.TotalRadial - ((node.Weight + this.nodeSep) / node.DefaultPosition.X / 2);

            }
            else
            {
                // A leaf spends its angle from a positive budget. Only when budget still remains
                // after that is its assigned angle also reduced by its own TotalRadial: budget
                // 1.0, leaf 0.3 and assigned 0.6 leave budget 0.7 and assigned 0.3.
                if (currentRemainRadial > 0)
                {
                    double tempRadial = currentRemainRadial - node.LayoutPosiUtil.TotalRadial;
                    if (tempRadial > 0)
                    {
                        totalRadial -= node.LayoutPosiUtil.TotalRadial;
                    }
                    currentRemainRadial = tempRadial;
                }
                else
                {
                    currentRemainRadial -= node.LayoutPosiUtil.TotalRadial;
                }
            }

            if (needChange)
            {
                // When a non-root node's angle shrank below what its box needs, its level's offset
                // is raised to the extra radius that makes the arc fit. Weight 130 + 20 at X 200
                // with a new angle of 0.5 needs radius 150 / 0.5 = 300, so the offset becomes at
                // least 100.
                if ((node.LayoutPosiUtil.TotalRadial > totalRadial) && node.Level > 0)
                {

                    if ((node.Weight + this.nodeSep) / node.DefaultPosition.X > totalRadial)
                    {
                        var temp = ((node.Weight + this.nodeSep) / totalRadial) - node.DefaultPosition.X;
                        var level = node.Level;
                        // Offsets only grow, so the largest requirement among a level's nodes
                        // wins.
                        if (this.levelROffset.Count > level)
                        {

                            this.levelROffset[level] = Math.Max(temp, this.levelROffset[level]);
                        }

                    }
                }
                node.LayoutPosiUtil.TotalRadial = totalRadial;
            }
        }


        /// <summary>
        /// Makes the per-level offsets non-decreasing outward and pulls inner levels toward the
        /// outermost one: each entry i gets a floor equal to the last entry divided by (count − i).
        /// With four entries, [0, 30, 0, 90] becomes [0, 30, 45, 90]. Entry 0 is never written.
        /// </summary>
        private void FitLevelROffset()
        {
            int len = this.levelROffset.Count;

            if (len > 0)
            {
                // 假设更远弧度层远，以相同窗口长度包容的节点个数较少
                double maxOffset = this.levelROffset[len - 1];
                for (int offsetIndex = 0; offsetIndex < len - 1; offsetIndex++)
                {
                    double lvPoww = maxOffset / Math.Pow(len - (offsetIndex + 1), 1);
                    this.levelROffset[offsetIndex + 1] = Math.Max(Math.Max(this.levelROffset[offsetIndex], this.levelROffset[offsetIndex + 1]), lvPoww);
                }
            }
        }
        #endregion


        /// <summary>
        /// Draws the connector from each visible node's parent to it, then recurses into the
        /// children through DrawConnetPath. A moving node is skipped together with its subtree,
        /// while a dragged node only loses its own line.
        /// </summary>
        protected override void DrawLayoutConnetPath(MindBaseNode node, System.Windows.Media.Brush lineColor,
            System.Windows.Media.DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            try
            {
                if (node == null) { return; }
                if (node.Moving) { return; }
                System.Windows.Media.Pen pen = new System.Windows.Media.Pen(lineColor, 1);

                //更正每个节点的连接线
                if (node.ParentNode != null && !node.Map.DraggingNodes.Contains(node))//非根节点处理
                {
                    if (node.NodeModel.NodeType == MMNodeType.UnrelatedNode)
                    {
                        // UnrelatedNode links are dashed, with dashes 3 and gaps 6 pen widths long
                        // and an offset of 2.
                        pen.DashStyle = new DashStyle(new List<double> { 3, 6 }, 2);
                    }
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }
                    // Both ends start at box centres (position plus half size), shifted by the
                    // drawing offset; AccuratePathPoints then adjusts them in place.
                    Point father = new System.Windows.Point(node.ParentNode.DefaultPosition.X + node.ParentNode.Width/ 2, node.ParentNode.DefaultPosition.Y + node.ParentNode.Height / 2);
                    father.X -= offsetX;
                    father.Y -= offsetY;
                    Point leaf = new System.Windows.Point(node.DefaultPosition.X + node.Width / 2, node.DefaultPosition.Y + node.Height/ 2);
                    leaf.X -= offsetX;
                    leaf.Y -= offsetY;

                    AccuratePathPoints(ref father, ref leaf, true);
                    // Stepped line: vertical from the parent down a third of the vertical
                    // distance, then across, then on to the child. A parent at (0,0) and a child
                    // at (90,60) give bends at (0,20) and (90,20).
                    if (lineType == MMLineType.MMLineParaRection)
                    {
                        //中间线的X，竖直直线的Y
                        var MM = new Point(father.X, (leaf.Y - father.Y) / 3 + father.Y);
                        var NN = new Point(leaf.X, (leaf.Y - father.Y) / 3 + father.Y);
                        //链接曲线
                        drawer.DrawLine(pen, father, MM);
                        drawer.DrawLine(pen, MM, NN);
                        drawer.DrawLine(pen, NN, leaf);
                    }
                    else
                    {
                        //链接直线
                        drawer.DrawLine(pen, father, leaf);
                    }
                }

                //遍历递归子树
                if (!node.Folded && (node.NeedCut == false) || node.ParentNode == null)
                {
                    // The test reads as (not folded and not cut) or root, so the root's children
                    // are drawn regardless of its fold state.
                    foreach (WPFMindControls.Node.MindBaseNode childNode in node.ChildNodes)
                    {
                        this.DrawConnetPath(childNode, lineColor, drawer, lineType, offsetX, offsetY);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

    }
}
