/*
 * Lays out a mind-map tree as a star by placing nodes according to graph distance, and draws the
 * lines that connect them. The constructor flattens the tree into `nodes`, with the root first,
 * and records one Edge per parent–child link. LayoutNodeAndSubnodes turns those into an undirected
 * adjacency matrix and runs Floyd–Warshall to get hop counts. It patches any pair with no path
 * relative to the root, scales the result by linkDistance, and passes it to MDS, whose points
 * become each node's DefaultPosition. DrawLayoutConnetPath walks the tree on its own, drawing
 * straight or three-segment elbow lines from each parent to each child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using Business.BusinessModel.Model;
using Business.Enum;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// One parent-to-child link, collected by GetAllSubNodes; the id properties give the keys
    /// GetAdjMatrix uses to find matrix indices.
    /// </summary>
    public class Edge
    {
        public Node.MindBaseNode sourceNode;
        public Node.MindBaseNode targetNode;

        /// <summary>
        /// Returns an empty string when sourceNode is null, so GetAdjMatrix usually finds no index
        /// for it and falls back to index 0.
        /// </summary>
        public string sourceid
        {
            get
            {
                if (sourceNode != null)
                {
                    return sourceNode.NodeModel.Identifier;
                }
                return "";
            }
        }
        public string targetid
        {
            get
            {
                if (targetNode != null)
                {
                    return targetNode.NodeModel.Identifier;
                }
                return "";
            }
        }
    }
    public class StarLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// Order is the root, then all of its children, then each child's descendants in turn; a
        /// node's position here is its row and column in every matrix.
        /// </summary>
        public List<Node.MindBaseNode> nodes;

        /// <summary>
        /// Left at zero by default, so the fit step in LayoutNodeAndSubnodes finds zero margins and
        /// falls back to half the width and height.
        /// </summary>
        public double[] center = new double[2];

        public int maxIteration = 1000;

        public Node.MindBaseNode focusNode;

        /// <summary>
        /// Set to 0 during layout because InitData always puts the root node first in `nodes`.
        /// </summary>
        private int focusIndex;

        public double unitRadius;

        /// <summary>
        /// Pixel length of one hop; a node two hops from the root gets radius 2 × 50 = 100.
        /// </summary>
        public int linkDistance = 50;

        public bool preventOverlap;
        public int nodeSpacing = 5;

        public bool strictRadial = true;

        /// <summary>
        /// Hop-count matrix kept after handleInfinity has replaced its infinite entries;
        /// eIdealDisMatrix reads it.
        /// </summary>
        private double[,] distances;

        private double[,] eIdealDistances;

        private double[,] weights;

        /// <summary>
        /// Each node's hop distance from the focus node multiplied by linkDistance.
        /// </summary>
        private double[] radii;

        public int maxPreventOverlapIteration = 200;

        public SortBy sortBy;

        public int sortStrength = 10;

        public List<Edge> edges;

        public int width;

        public int height;
        /// <summary>
        /// Nodes and edges are captured only here, so later changes to the tree are not seen unless
        /// InitData is called again.
        /// </summary>
        public StarLayoutHelper(Node.MindBaseNode rootNode)
        {
            this.InitData(rootNode);
        }
        /// <summary>
        /// Edges are created as a side effect of GetAllSubNodes, so the list is replaced before the
        /// walk to avoid keeping links from an earlier call.
        /// </summary>
        public void InitData(Node.MindBaseNode rootNode)
        {
            List<Node.MindBaseNode> allNodes = new List<Node.MindBaseNode>();

            edges = new List<Edge>();
            allNodes.Add(rootNode);
            GetAllSubNodes(rootNode, ref allNodes);

            nodes = allNodes;
        }


        /// <summary>
        /// Adds all children of a node before recursing into any of them, and records one Edge for
        /// each child as it goes.
        /// </summary>
        public void GetAllSubNodes(Node.MindBaseNode node, ref List<Node.MindBaseNode> allNodes)
        {
            if (node != null && node.ChildNodes.Any())
            {
                List<Node.MindBaseNode> childNodes = node.ChildNodes;

                allNodes.AddRange(childNodes);
                foreach (Node.MindBaseNode subNode in childNodes)
                {
                    Edge edge = new Edge();
                    edge.sourceNode = node;
                    edge.targetNode = subNode;
                    edges.Add(edge);

                    GetAllSubNodes(subNode, ref allNodes);

                }

            }

        }

        /// <summary>
        /// 获取节点插入的位置
        /// </summary>
        /// <param name="node">被插入的节点</param>
        /// <param name="currentPosition">当前鼠标位置</param>
        /// <param name="sourcePosition">节点移动的起始位置，插入成为 node的子主题时通过此计算 index</param>
        public override NodeIndex GetNodeInsertIndexWithMousePosition(Node.MindBaseNode node, Point currentPosition, Point sourcePosition)
        {
            // A null node yields null; otherwise the node keeps its current index, so dragging
            // never moves it elsewhere in this layout.
            if (node == null)
            {
                return null;
            }

            return node.GetNodeIndex();
        }

        /// <summary>
        /// Reports zero size, so this layout reserves no space for subtrees.
        /// </summary>
        public override Size GetTotalNeedsSizeForNode(Node.MindBaseNode node)
        {
            return new Size(0,0);
        }

        /// <summary>
        /// Resets only the tuning fields; nodes, edges and the computed matrices keep their values.
        /// </summary>
        public void GetDefaultCfg()
        {
            center = new double[2];
            maxIteration = 1000;
            focusNode = null;
            unitRadius = 0;
            linkDistance = 50;
            preventOverlap = false;
            nodeSpacing = 100;
            strictRadial = true;
            maxPreventOverlapIteration = 200;
            sortBy = SortBy.None;
            sortStrength = 10;
        }


        /// <summary>
        /// The root is used only for the null check and as the focus; the nodes that get placed are
        /// those collected at construction.
        /// </summary>
        public override void LayoutNodeAndSubnodes(Node.MindBaseNode rootnode, Point origin, bool animated)
        {
            if (rootnode == null)
            {
                return;
            }

            focusNode = rootnode;
            focusIndex = 0;

            // Undirected, so a parent and child are one hop apart in both directions and the
            // distances are symmetric.
            double[,] adjMatrix = this.GetAdjMatrix(nodes, edges, false);
            
            double[,] distances = this.FloydWarshall(adjMatrix);

            // Unreachable nodes are given one hop more than the farthest reachable one; with a max
            // of 3, they are placed at 4.
            double maxDistance = this.maxToFocus(distances, focusIndex);
            this.handleInfinity(distances, focusIndex, maxDistance + 1);

            this.distances = distances;

            int nodeCount = nodes.Count;

            // The focus row of the distance matrix, giving each node's hop count from the root.
            double[] d = new double[nodeCount];
            for (int index = 0; index < nodeCount; index++)
            {
                d[index] = distances[focusIndex, index];
            }

            this.width = 500;
            this.height = 500;

            double width = this.width;
            double height = this.height;

            // fit the view
            #region fit
            double l = width - this.center[0] > this.center[0] ? this.center[0] : width - this.center[0];
            // Each margin is the smaller gap from the center to the two opposite edges; with
            // center (0,0) both gaps are 0, so l = t = 250.
            double t = height - this.center[1] > this.center[1] ? this.center[1] : height - this.center[1];
            if (l == 0)
            {
                l = width / 2;
            }
            if (t == 0)
            {
                t = height / 2;
            }
            #endregion


            // layout
            int n = d.Length;
            // An empty node list leaves positions untouched.
            if (n == 0)
            {
                return;
            }
            double maxDistanceRadial = d[0];

            for (int index = 0; index < n; index++)
            {
                if (maxDistanceRadial < d[index])
                {
                    maxDistanceRadial = d[index];
                }
            }

            // Example: a root child at 1 hop gets 50, a grandchild at 2 hops gets 100.
            radii = new double[nodeCount];

            for (int index = 0; index < n; index++)
            {
                radii[index] = d[index] * linkDistance;
            }

            // set weight
            double [,] weights = new double[nodeCount,nodeCount];
            // Target pixel distance between every pair; two siblings are 2 hops apart through
            // their parent, so their target is 100.
            for (int index1 = 0; index1 < nodeCount; index1++)
            {
                for (int index2 = 0; index2 < nodeCount; index2++)
                {
                    weights[index1, index2] = distances[index1, index2] * linkDistance;
                }
            }

            // The scaled distance matrix, linkDistance and a dimension count of 2 go to MDS; each
            // returned point is assigned to the node at the same index.
            MDS mds = new MDS(weights, linkDistance, 2);
            Point[] points = mds.layout();

            for (int index1 = 0; index1 < nodeCount; index1++)
            {
                nodes[index1].DefaultPosition = points[index1];
            }
        }

        /// <summary>
        /// get adjacency matrix.
        /// </summary>
        public double[,] GetAdjMatrix(List<Node.MindBaseNode> nodes, List<Edge> edges, bool directed = true)
        {
            // Stays null when there are no nodes; otherwise the matrix is sized to nodes.Count,
            // null entries included.
            double[,] adjMatrix = null;
            Dictionary<string, int> nodeMap = new Dictionary<string, int>();
            if (nodes == null || !nodes.Any())
            {
                return adjMatrix;
            }
            var index = 0;
            // The index advances even for null nodes, so map values keep matching list positions;
            // null nodes simply get no entry.
            nodes.ForEach(node =>
            {
                if (null != node)
                {
                    string id = node.NodeModel.Identifier;
                    // Dictionary.Add throws ArgumentException if two nodes share an identifier.
                    nodeMap.Add(id, index);
                }
                index++;
            });

            int length = nodes.Count;
            adjMatrix = new double[length, length];
            if (edges == null || !edges.Any())
            {
                return adjMatrix;
            }
            edges.ForEach(edge =>
            {
                if (edge != null)
                {
                    string sourceId = edge.sourceid;
                    string targetId = edge.targetid;
                    // An id missing from the map leaves its index at 0, so such an edge connects
                    // to the root node.
                    int sourceIndex = 0;
                    int targetIndex = 0;
                    if (nodeMap.Keys.Contains(sourceId))
                    {
                        sourceIndex = nodeMap[sourceId];
                    }
                    if (nodeMap.Keys.Contains(targetId))
                    {
                        targetIndex = nodeMap[targetId];
                    }
                    // A 1 marks one hop; FloydWarshall treats 0 off the diagonal as "no edge".
                    adjMatrix[sourceIndex, targetIndex] = 1;
                    if (!directed)
                    {
                        adjMatrix[targetIndex, sourceIndex] = 1;
                    }
                }
            });
            return adjMatrix;
        }

        /// <summary>
        /// Starts with 0 on the diagonal, the edge weight where an edge exists and +∞ elsewhere,
        /// then relaxes every pair through each intermediate k. For a chain 0–1–2, entry [0,2]
        /// starts at ∞ and becomes 1+1 = 2 when k = 1. Cost grows with the cube of the node count.
        /// </summary>
        public double[,] FloydWarshall(double[,] adjMatrix)
        {
            int length = Matrix.Rows(adjMatrix);
            double[,] shortestPath = new double[length, length];
            for (int i = 0; i < length; i++)
            {
                for (int j = 0; j < length; j++)
                {
                    if (i == j)
                    {
                        shortestPath[i, j] = 0;
                    }
                    else if (adjMatrix[i, j] == 0)
                    {
                        shortestPath[i, j] = Double.PositiveInfinity;
                    }
                    else
                    {
                        shortestPath[i, j] = adjMatrix[i, j];
                    }
                }
            }

            for (int k = 0; k < length; k++)
            {
                for (int i = 0; i < length; i++)
                {
                    for (int j = 0; j < length; j++)
                    {
                        if (shortestPath[i, j] > shortestPath[i, k] + shortestPath[k, j])
                        {
                            shortestPath[i, j] = shortestPath[i, k] + shortestPath[k, j];
                        }
                    }
                }
            }
            return shortestPath;
        }

        /// <summary>
        /// Returns the largest finite distance from the focus, or 0 when only the focus itself is
        /// reachable.
        /// </summary>
        private double maxToFocus(double[,] matrix, int focusIndex)
        {
            double max = 0;
            int rows = Matrix.Rows(matrix);
            for (int i = 0; i < rows; i++)
            {
                if (matrix[focusIndex, i] != double.PositiveInfinity)
                {
                    max = matrix[focusIndex, i] > max ? matrix[focusIndex, i] : max;
                }
            }
            return max;
        }

        /// <summary>
        /// First pass: any node the focus cannot reach is set to `step` from it, and nodes that
        /// node can reach get step plus that distance; with step 4 and a neighbor 1 hop away, the
        /// neighbor gets 5. Second pass: any remaining infinite pair gets the gap between the two
        /// nodes' focus distances, with 1 as the minimum. For example, distances 2 and 5 give 3,
        /// and equal distances give 1.
        /// </summary>
        private void handleInfinity(double[,] matrix, int focusIndex, double step)
        {
            int length = Matrix.Rows(matrix);
            for (int i = 0; i < length; i++)
            {
                if (matrix[focusIndex, i] == double.PositiveInfinity)
                {
                    matrix[focusIndex, i] = step;
                    matrix[i, focusIndex] = step;
                    for (int j = 0; j < length; j++)
                    {
                        if (matrix[i, j] != double.PositiveInfinity && matrix[focusIndex, j] == double.PositiveInfinity)
                        {
                            matrix[focusIndex, j] = step + matrix[i, j];
                            matrix[j, focusIndex] = step + matrix[i, j];
                        }
                    }
                }
            }

            for (int i = 0; i < length; i++)
            {
                if (i != focusIndex)
                {
                    for (int j = 0; j < length; j++)
                    {
                        if (matrix[i, j] == double.PositiveInfinity)
                        {
                            double delta = Math.Abs(matrix[focusIndex, i] - matrix[focusIndex, j]);
                            delta = delta == 0 ? 1 : delta;
                            matrix[i, j] = delta;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds target distances: pairs on the same ring (equal radii) are scaled by
        /// linkDistance, or by index gap × sortStrength when sorting by data, then divided by the
        /// ring number radii/unitRadius. Pairs on different rings use rij times the average of
        /// linkDistance and unitRadius. It returns null when there are no nodes.
        /// </summary>
        private double[,] eIdealDisMatrix()
        {
            if(nodes == null || !nodes.Any())
            {
                return null;
            }
            double[,] distances = this.distances;
            int length = Matrix.Rows(distances);
            double[,] eIdealDistances = new double[length ,length];
            if (distances != null && distances.Length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    for (int j = 0; j < length; j++)
                    {
                        double rij = distances[i, j];
                        if (i == j)
                        {
                            eIdealDistances[i, j] = 0;
                        }
                        else if (this.radii[i] == this.radii[j])
                        {
                            if (this.sortBy == SortBy.Data)
                            {
                                eIdealDistances[i, j] = rij * (Math.Abs(i - j) * sortStrength) / (radii[i] / unitRadius);
                            }
                            else
                            {
                                eIdealDistances[i, j] = rij * this.linkDistance / (this.radii[i] / unitRadius);
                            }
                        }
                        else
                        {
                            double avgRadius = (this.linkDistance + this.unitRadius) / 2;
                            eIdealDistances[i, j] = rij * avgRadius;
                        }
                    }
                }
            }
            return eIdealDistances;
        }

        /// <summary>
        /// Turns distances into weights of 1/d², so a distance of 2 gives 0.25; zero entries stay
        /// zero to avoid dividing by zero.
        /// </summary>
        private double[,] getWeightMatrix(double[,] M)
        {
            int rows = Matrix.Rows(M);
            int cols = Matrix.Columns(M);
            double[,] result = new double[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (M[i, j] != 0)
                    {
                        result[i, j] = 1.0 / (M[i, j] * M[i, j]);
                    }
                    else
                    {
                        result[i, j] = 0;
                    }
                }
            }
            return result;
        }
        /// <param name="offsetX">用于导出图片的时候偏移</param>
        protected override void DrawLayoutConnetPath(Node.MindBaseNode node, System.Windows.Media.Brush lineColor, System.Windows.Media.DrawingContext drawer, Business.Enum.MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // Any exception is swallowed, which silently stops drawing this node's remaining lines
            // and its subtree.
            try
            {
                if (node == null)
                {
                    return;
                }
                // A node being dragged is skipped together with its whole subtree, because the
                // return comes before the child loop.
                if (node.Moving)
                {
                    return;
                }

                Pen linePen = new Pen(lineColor, 1);

                if (node.ParentNode != null && !IgnoreChildLineLayout(node))
                {
                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        // Label nodes get a dashed line with a 3-on, 6-off pattern, offset 2.
                        linePen.DashStyle = new DashStyle(new List<double>() { 3, 6 }, 2);
                    }

                    // The pen is frozen only after the dash style is set, since a frozen pen can
                    // no longer be changed.
                    if (linePen.CanFreeze)
                    {
                        linePen.Freeze();
                    }

                    Point startPoint = node.ParentNode.GetDrawLineStartPoint();
                    // Both ends are shifted by the same offsets, so exported images are moved
                    // without changing line shapes.
                    startPoint.X -= offsetX;
                    startPoint.Y -= offsetY;
                    Point endPoint = node.GetDrawLineEndPoint();
                    endPoint.X -= offsetX;
                    endPoint.Y -= offsetY;

                    // Endpoints are passed by ref and may be adjusted before drawing.
                    AccuratePathPoints(ref startPoint, ref endPoint);

                    // 根据要画线的类型来画，会导致某些位置不匹配，所以做出下边的条件判断，后续再来统一修改
                    if (lineType == MMLineType.LT_Indirect)
                    {
                        // The elbow bends at one third of the vertical span; a start of (0,0) and
                        // an end of (90,60) give bends at (0,20) and (90,20).
                        Point pointCross = new Point(startPoint.X, (endPoint.Y - startPoint.Y) / 3 + startPoint.Y);
                        Point pointCross2 = new Point(endPoint.X, (endPoint.Y - startPoint.Y) / 3 + startPoint.Y);

                        drawer.DrawLine(linePen, startPoint, pointCross);
                        drawer.DrawLine(linePen, pointCross, pointCross2);
                        drawer.DrawLine(linePen, pointCross2, endPoint);
                    }
                    else
                    {
                        drawer.DrawLine(linePen, startPoint, endPoint);
                    }
                }

                // Children are drawn only when the node is expanded and not cut, except for the
                // root, whose children are always drawn.
                if ((!node.Folded && !node.NeedCut) || node.ParentNode == null)
                {
                    foreach (Node.MindBaseNode subNode in node.ChildNodes)
                    {
                        // Each child goes back through DrawConnetPath rather than calling this
                        // method directly.
                        this.DrawConnetPath(subNode, lineColor, drawer, lineType, offsetX, offsetY);
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
