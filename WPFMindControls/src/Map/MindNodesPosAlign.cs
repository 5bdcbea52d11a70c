/*
 * Computes how far each selected node must move to be aligned with a reference node, or spread out
 * with equal gaps along X or Y. Align and Space pick a rule from their enum argument, and each
 * rule returns pairs of node and offset. An offset is the target top-left corner minus the node's
 * current ContentRect location. Nodes that should not move, such as the reference node when it is
 * in the list, are left out of the result, and no node is moved here.
 */
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Windows;
using WPFMindControls.Node;

namespace WPFMindControls.Map
{
    public class MindNodesPosAlign
    {
        /// <summary>
        /// Fallback gaps used by the spacing rules when the computed gap is below 1, for example
        /// when the selected nodes overlap.
        /// </summary>
        public static double NodeXGap = 9;
        public static double NodeYGap = 30;

        protected static Point PointOff(Point p1, Point p2)
        {
            // Returns p2 minus p1 as a Point: going from (10,20) to (15,20) gives (5,0).
            return new Point(p2.X - p1.X, p2.Y - p1.Y);
        }

        protected static void dumpNodesLocation(List<MindBaseNode> listNodes, string strTitle)
        {
            if(!string.IsNullOrEmpty(strTitle))
            {
            }
            foreach(MindBaseNode node in listNodes)
            {
            }
        }

        public static List<KeyValuePair<MindBaseNode, Point>> Align(MindMap mapNode, List<MindBaseNode> listNodes , MindBaseNode referNode, NodesPosAlign alignType)
        {
            // With no reference node, the first list entry is used, so the list must not be empty
            // then. A reference node that is not in the list makes every node receive an offset.
            if(referNode == null)
            {
                referNode = listNodes[0];
            }
            if (alignType == NodesPosAlign.V_Left)
            {
                return alignV_Left(mapNode, listNodes, referNode);
            }
            else if(alignType == NodesPosAlign.V_Middle)
            {
                return alignV_Middle(mapNode, listNodes, referNode);
            }
            else if(alignType == NodesPosAlign.V_Right)
            {
                return alignV_Right(mapNode, listNodes, referNode);
            }
            else if (alignType == NodesPosAlign.H_Top)
            {
                return alignH_Top( mapNode, listNodes, referNode);
            }
            else if (alignType == NodesPosAlign.H_Middle)
            {
                return alignH_Middle(mapNode, listNodes, referNode);
            }
            else if (alignType == NodesPosAlign.H_Bottom)
            {
                return alignH_Bottom(mapNode, listNodes, referNode);
            }
            // An alignment value not handled above returns null instead of a list.
            return null;
        }

        private static List<KeyValuePair<MindBaseNode, Point>> alignV_Left(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            // Left edges are aligned and Y is kept. For a reference at X 100, a node at X 140 gets
            // the offset (-40,0).
            Point referNodePoint = referNode.ContentRect.Location;
            Point endPosition = new Point(referNodePoint.X, referNodePoint.Y);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.Y = node.ContentRect.Location.Y;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }
        private static List<KeyValuePair<MindBaseNode, Point>> alignV_Middle(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            Point referNodePoint = referNode.ContentRect.Location;
            // Horizontal centres are aligned. For a reference at X 100 with width 80, the centre
            // is 140, so a node 40 wide targets X 120; at X 200 its offset is (-80,0).
            double referMid = referNodePoint.X + referNode.ContentRect.Width / 2;
            Point endPosition = new Point(0, 0);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.X = referMid - node.ContentRect.Width / 2;
                    endPosition.Y = node.ContentRect.Location.Y;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }
        private static List<KeyValuePair<MindBaseNode, Point>> alignV_Right(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            Point referNodePoint = referNode.ContentRect.Location;
            // Right edges are aligned: each node's target X is the reference's right edge minus
            // the node's own width.
            double referRight = referNodePoint.X + referNode.ContentRect.Width;
            Point endPosition = new Point(0, 0);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.X = referRight - node.ContentRect.Width;
                    endPosition.Y = node.ContentRect.Location.Y;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }

        private static List<KeyValuePair<MindBaseNode, Point>> alignH_Top(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            // Top edges are aligned and X is kept, so every offset has X 0.
            Point referNodePoint = referNode.ContentRect.Location;
            Point endPosition = new Point(referNodePoint.X, referNodePoint.Y);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.X = node.ContentRect.Location.X;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }
        private static List<KeyValuePair<MindBaseNode, Point>> alignH_Middle(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            Point referNodePoint = referNode.ContentRect.Location;
            // Vertical centres are aligned: each node's target Y is the reference's centre minus
            // half the node's height.
            double referMid = referNodePoint.Y + referNode.ContentRect.Height / 2;
            Point endPosition = new Point(0, 0);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.X = node.ContentRect.Location.X;
                    endPosition.Y = referMid - node.ContentRect.Height / 2;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }
        private static List<KeyValuePair<MindBaseNode, Point>> alignH_Bottom(MindMap mapNode, List<MindBaseNode> listNodes, MindBaseNode referNode)
        {
            Point referNodePoint = referNode.ContentRect.Location;
            // Bottom edges are aligned: each node's target Y is the reference's bottom minus the
            // node's height.
            double referBottom = referNodePoint.Y + referNode.ContentRect.Height;
            Point endPosition = new Point(0, 0);
            Point position = new Point(0, 0);
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            foreach (MindBaseNode node in listNodes)
            {
                if (node != referNode)
                {
                    endPosition.X = node.ContentRect.Location.X;
                    endPosition.Y = referBottom - node.ContentRect.Height;
                    position = PointOff(node.ContentRect.Location, endPosition);
                    listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                }
            }
            return listRet;
        }

        public static List<KeyValuePair<MindBaseNode, Point>> Space(MindMap mapNode, List<MindBaseNode> listNodes, NodesSpace spaceType)
        {
            if (spaceType == NodesSpace.H_Same)
            {
                return spaceH_Same(mapNode, listNodes);
            }
            else if(spaceType == NodesSpace.V_Same)
            {
                return spaceV_Same(mapNode, listNodes);
            }
            // A spacing value not handled above returns null.
            return null;
        }


        private static List<MindBaseNode> orderX(List<MindBaseNode> listNodes)
        {
            // Sorts the caller's list in place by left X, ascending, and returns the same list.
            listNodes.Sort(
                (MindBaseNode x, MindBaseNode y) =>
                {
                    if (x.ContentRect.Location.X >= y.ContentRect.Location.X)
                    {
                        return 1;
                    }
                    return -1;
                });
            return listNodes;
        }
        private static Size nodesTotalSize(List<MindBaseNode> listNodes)
        {
            // Both widths and heights are summed, whichever axis the caller needs.
            Size totalSize = new Size(0,0);
            foreach (MindBaseNode node in listNodes)
            {
                totalSize.Width += node.ContentRect.Width;
                totalSize.Height += node.ContentRect.Height;
            }
            return totalSize;
        }

        private static List<MindBaseNode> orderY(List<MindBaseNode> listNodes)
        {
            // Sorts the caller's list in place by top Y, ascending, and returns the same list.
            listNodes.Sort(
                (MindBaseNode x, MindBaseNode y) =>
                {
                    if (x.ContentRect.Location.Y >= y.ContentRect.Location.Y)
                    {
                        return 1;
                    }
                    return -1;
                });
            return listNodes;
        }

        private static List<KeyValuePair<MindBaseNode, Point>> spaceH_Same(MindMap mapNode, List<MindBaseNode> listNodes)
        {
            int nodeCount = listNodes.Count;
            List<MindBaseNode> listGoodNodes = orderX(listNodes);
            Size nodeSize = nodesTotalSize(listGoodNodes);
            MindBaseNode firstNode = listGoodNodes[0];
            MindBaseNode lastNode = listGoodNodes[nodeCount - 1];
            // The gap is the free space between the first node's left edge and the last node's
            // right edge, shared over n-1 gaps. For example, nodes at X 0, 100 and 300, each 50
            // wide, span 350 and total 150, so the gap is 200/2=100. An empty list fails at the
            // indexing above.
            double XGap = ((lastNode.ContentRect.Location.X + lastNode.ContentRect.Width - firstNode.ContentRect.Location.X) - nodeSize.Width) / (nodeCount - 1);
            // A gap below 1 falls back to NodeXGap, and every node after the first moves.
            // Otherwise the count is reduced, so the last node stays where it is. A single node
            // gives 0/0, which is NaN; NaN is not below 1, so the count drops to 0 and the result
            // is empty.
            if (XGap < 1)
            {
                XGap = NodeXGap;
            }
            else
            {
                nodeCount--;
            }
            // Placement starts at the first node's right edge, and that node is never moved.
            Point endPosition = new Point(firstNode.ContentRect.Location.X + firstNode.ContentRect.Width, 0);
            Point position = new Point(0, 0);
            MindBaseNode node = null;
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            // In the example, the second node targets 50+100=150, so its offset is (50,0), and the
            // next start becomes 200. Each node keeps its own Y.
            for (int i = 1; i < nodeCount; i++)
            {
                //原始节点 = 当前节点
                node = listGoodNodes[i];
                //偏离值 增加边距
                endPosition.X += XGap;
                endPosition.Y = node.ContentRect.Location.Y;
                //偏离 = 当前节点 - 偏离值
                position = PointOff(node.ContentRect.Location, endPosition);
                listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                //偏离锚点 = 偏离值 + 当前节点宽度
                endPosition.X = endPosition.X + node.ContentRect.Width;
            }
            return listRet;
        }
        private static List<KeyValuePair<MindBaseNode, Point>> spaceV_Same(MindMap mapNode, List<MindBaseNode> listNodes)
        {
            int nodeCount = listNodes.Count;
            List<MindBaseNode> listGoodNodes = orderY(listNodes);
            Size nodeSize = nodesTotalSize(listGoodNodes);
            MindBaseNode firstNode = listGoodNodes[0];
            MindBaseNode lastNode = listGoodNodes[nodeCount - 1];
            // Same calculation as horizontal spacing, using tops and heights: nodes at Y 0, 60 and
            // 200, each 20 tall, span 220 and total 60, so the gap is 160/2=80.
            double YGap = (lastNode.ContentRect.Location.Y + lastNode.ContentRect.Height - firstNode.ContentRect.Location.Y - nodeSize.Height) / (nodeCount - 1);
            // A gap below 1 falls back to NodeYGap and the last node is moved as well. Otherwise
            // the last node keeps its place.
            if (YGap < 1)
            {
                YGap = NodeYGap;
            }
            else
            {
                nodeCount--;
            }
            Point endPosition = new Point(0, firstNode.ContentRect.Location.Y + firstNode.ContentRect.Height);
            Point position = new Point(0, 0);
            MindBaseNode node = null;
            List<KeyValuePair<MindBaseNode, Point>> listRet = new List<KeyValuePair<MindBaseNode, Point>>();
            // Continuing the example, the second node targets 20+80=100, giving the offset (0,40).
            // Each node keeps its own X.
            for (int i = 1; i < nodeCount; i++)
            {
                node = listGoodNodes[i];
                endPosition.X = node.ContentRect.Location.X;
                endPosition.Y += YGap;
                position = PointOff(node.ContentRect.Location, endPosition);
                listRet.Add(new KeyValuePair<MindBaseNode, Point>(node, position));
                endPosition.Y = endPosition.Y + node.ContentRect.Height;
            }
            return listRet;
        }
    }
}
