/*
 * Lays out the tree as a dendrogram, then bends it into a radial map around a fixed centre, and
 * the constructor runs the whole layout. InitData computes each visible node's height and its
 * first and last children. GetDrawingDepth turns those heights into columns so that every leaf
 * shares the deepest column. PositionNode stacks the leaves vertically and centres each parent
 * between its outer children, and traverseTree measures the bounds and counts the leaves.
 * traverseRadialTree then turns each column into a radius and each vertical position into an
 * angle. Connectors run between node centres.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using WPFMindControls.Node;

namespace WPFMindControls.Layout
{
    public class DendrogramLayoutOrignal : BaseLayoutHelper
    {

        
        #region field
        private double rankSep = 100;
        private double nodeSep = 20;
        private double subTreeSep = 10;
        private MindBaseNode preLeaf;

        private Point minPosition = new Point(Double.PositiveInfinity, Double.PositiveInfinity);
        private Point maxPosition = new Point(Double.NegativeInfinity, Double.NegativeInfinity);
        private int m_maxDepth;

        /// <summary>
        /// Filled by InitData with each visited node, children before parents. It must exist before
        /// InitData runs, which LayoutNodeAndSubnodes ensures.
        /// </summary>
        List<MindBaseNode> DebugNodes;
        #endregion

        #region constructor
        public DendrogramLayoutOrignal(MindBaseNode rootNode)
        {
            this.LayoutNodeAndSubnodes(rootNode, new Point(), false);
        }
        #endregion

        #region method
        /// <summary>
        /// Level here is the subtree height: a leaf or folded node gets 0, and a parent gets 1 plus
        /// its highest child. GetDrawingDepth overwrites it afterwards.
        /// </summary>
        public void InitData(MindBaseNode node)
        {
            int depth = 0;
            if (node == null)
            {
                return;
            }
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && !node.Folded)
            {
                int index = 0;
                foreach (MindBaseNode childNode in node.ChildNodes)
                {
                    InitData(childNode);
                    depth = Math.Max(depth, childNode.Level);
                    // LeftChild and RightChild are the first and last children; PositionNode
                    // centres the parent between them.
                    if (index == 0)
                    {
                        node.LeftChild = childNode;
                    }
                    if (index == node.ChildNodes.Count - 1)
                    {
                        node.RightChild = childNode;
                    }
                    index++;
                }
                depth++;
            }
            node.Level = depth;
            DebugNodes.Add(node);
        }

        /// <summary>
        /// 深度优先找出所有节点的实际分层
        /// </summary>
        /// <param name="node"></param>
        private void GetDrawingDepth(MindBaseNode node)
        {
            // Every node starts at the root's height, so all leaves land in the last column, and a
            // parent takes one less than its shallowest child. For a root of height 2 with leaf A
            // and child B holding leaf C, A and C get 2, B gets 1 and the root gets 0.
            node.Level = m_maxDepth;
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && !node.Folded)
            {
                foreach (MindBaseNode childNode1 in node.ChildNodes)
                {
                    GetDrawingDepth(childNode1);
                    node.Level = Math.Min(childNode1.Level, node.Level);
                }

                node.Level--;
            }
        }
        /// <summary>
        /// The leaf count and the angle-mapping values, set by LayoutNodeAndSubnodes between
        /// traverseTree and traverseRadialTree.
        /// </summary>
        int count;
        double avgRad;
        double radDiff;

        /// <summary>
        /// Collects the bounds of node positions over visible nodes and counts the leaves; a folded
        /// node counts as a leaf.
        /// </summary>
        private void traverseTree(MindBaseNode node)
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
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && !node.Folded)
            {
                for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
                {
                    traverseTree(node.ChildNodes[i]);
                }
            }
            else
            {
                count++;
            }
        }

        private void traverseRadialTree(MindBaseNode node)
        {
            var rootNode = node.GetRootNode();
            // The minimum Y maps to avgRad degrees and the maximum to 360, linearly. With 4 leaves
            // avgRad is 90, so for Y from 0 to 200 a node at Y 100 gets 100/200*270 + 90 = 225
            // degrees.
            double rad = ((node.DefaultPosition.Y - minPosition.Y) / radDiff) * (360 - avgRad) + avgRad;
            // The radius is the distance from the leftmost column. The root sits in column 0, so
            // it lands on the centre (500, 500).
            double dis = Math.Abs(node.DefaultPosition.X - minPosition.X);
            rad = Math.PI * rad / 180;
            var transferX = dis * Math.Cos(rad);
            var transferY = dis * Math.Sin(rad);
            node.DefaultPosition = new Point(transferX + 500, transferY + 500);
            // Each node reads its own position before rewriting it, and children are rewritten
            // after their parent, so every read still sees dendrogram coordinates.
            if (node.ChildNodes != null && node.ChildNodes.Count > 0 && !node.Folded)
            {
                for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
                {
                    traverseRadialTree(node.ChildNodes[i]);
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

        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            // Returns a fixed size, whatever the tree.
            var size = new Size(2000, 2000);

            return size;
        }

        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            DebugNodes = new List<MindBaseNode>();
            //计算高度
            InitData(node);
            // The root's height becomes the leaf column for GetDrawingDepth.
            m_maxDepth = node.Level;
            GetDrawingDepth(node);
            // Cleared so that a repeat layout stacks leaves from Y 0 again and measures fresh
            // bounds.
            preLeaf = null;
            minPosition = new Point(Double.PositiveInfinity, Double.PositiveInfinity);
            maxPosition = new Point(Double.NegativeInfinity, Double.NegativeInfinity);
            count = 0;
            avgRad = 0;
            radDiff = 0;
            PositionNode(node);
            traverseTree(node);
            // Integer division: 7 leaves give 51 degrees. count is at least 1 because traverseTree
            // counts a lone root as a leaf.
            avgRad = (360 / count);
            radDiff = maxPosition.Y - minPosition.Y;
            // The span is zero only with a single leaf, since the other leaves stack lower and
            // parents take midpoints; the dendrogram positions are then kept.
            if (radDiff != 0)
            {
                traverseRadialTree(node);
            }
        }

        /// <summary>
        /// X is the column times rankSep (100). Leaves are stacked in visit order below the
        /// previous leaf with nodeSep 20, plus subTreeSep 10 when the parent differs. Leaves 30
        /// high under one parent sit at Y 0 and 50, and a next leaf of another parent sits at 50 +
        /// 30 + 20 + 10 = 110. A parent's Y is the midpoint of its first and last child.
        /// </summary>
        private void PositionNode(MindBaseNode node)
        {
            
            Double posx = node.Level * rankSep;
            Double posy = 0.0;
            if ((node.ChildNodes == null) || (node.ChildNodes.Count == 0) || node.Folded)
            {
                if (preLeaf != null)
                {
                    posy = preLeaf.DefaultPosition.Y + preLeaf.Height + nodeSep;

                    if (node.ParentNode != preLeaf.ParentNode)
                    {
                        posy += subTreeSep;
                    }
                }

                preLeaf = node;
            }
            else
            {
                foreach (MindBaseNode childNode in node.ChildNodes)
                {
                    PositionNode(childNode);
                }
                posy = (node.LeftChild.DefaultPosition.Y + node.RightChild.DefaultPosition.Y) / 2;
            }

            node.DefaultPosition = new Point(posx, posy);

        }

        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, DrawingContext drawer, MMLineType lineType, Double offsetX = 0, Double offsetY = 0)
        {
            try
            {
                if (node == null)
                {
                    return;
                }
                if (node.Moving)
                {
                    return;
                }
                Pen linePen = new System.Windows.Media.Pen(lineColor, 1);
                if (node.ParentNode != null && !IgnoreChildLineLayout(node))
                {

                    if (node.NodeModel.NodeType == MMNodeType.VagueLine)
                    {
                        linePen.DashStyle = new DashStyle(
                            new List<double>() { 3, 6 },
                            2
                        );
                    }
                    if (linePen.CanFreeze)
                    {
                        linePen.Freeze();
                    }
                    // Connectors join centres, taken as DefaultPosition plus half the node's width
                    // and height, shifted by the drawing offset.
                    Point parentOriginPoint = new Point(node.ParentNode.DefaultPosition.X + node.ParentNode.Width / 2, node.ParentNode.DefaultPosition.Y + node.ParentNode.Height / 2);
                    parentOriginPoint.X -= offsetX;
                    parentOriginPoint.Y -= offsetY;
                    Point originPoint = new Point(node.DefaultPosition.X + node.Width / 2, node.DefaultPosition.Y + node.Height / 2);
                    originPoint.X -= offsetX;
                    originPoint.Y -= offsetY;
                    AccuratePathPoints(ref parentOriginPoint, ref originPoint);
                    if (lineType == MMLineType.MutipleLine)
                    {
                        // Elbow connector: down a third of the vertical gap from the parent
                        // centre, across to the node's X, then down to its centre.
                        var p1 = new Point(parentOriginPoint.X, (originPoint.Y - parentOriginPoint.Y) / 3.0 + parentOriginPoint.Y);
                        var p2 = new Point(originPoint.X, (originPoint.Y - parentOriginPoint.Y) / 3.0 + parentOriginPoint.Y);
                        drawer.DrawLine(linePen, parentOriginPoint, p1);
                        drawer.DrawLine(linePen, p1, p2);
                        drawer.DrawLine(linePen, p2, originPoint);
                    }
                    else
                    {
                        drawer.DrawLine(linePen, parentOriginPoint, originPoint);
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
