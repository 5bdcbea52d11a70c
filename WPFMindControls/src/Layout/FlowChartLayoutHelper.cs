/*
 * Lays out and draws a flow-chart mind map. Positioning runs in two passes:
 * GetTotalNeedsSizeForNode calls InitData, which fills in missing relative positions (default
 * spots, a vertical layout measurement or a lone-root point), and LayoutNodeAndSubnodes then walks
 * the tree from those positions. InitNodesPosition is a static helper that packs a list of nodes
 * into rows and centres them on a given point. The drawing methods loop over each node's attached
 * lines, pick the connector node and route the points through MindLineLayout, then add arrow caps
 * before the lines render.
 */
using WPFMindControls.Node;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Media;
using Business.Enum;
using WPFMindControls.Line;
using System.Runtime;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using WPFMindControls.Map;
using Infrastucture;
using Infrastucture.EventNames;

namespace WPFMindControls.Layout
{
    public class FlowChartLayoutHelper : BaseLayoutHelper
    {
        /// <summary>
        /// Vertical gap added between wrapped rows in InitNodesPosition; WGap is the horizontal gap
        /// between nodes in one row.
        /// </summary>
        static double HGap = 70;
        static double WGap = 70;
        public FlowChartLayoutHelper()
        {
            // LayType is passed into every LineDrawParas built by the drawing methods below.
            LayType = LayoutType.Vertical;
        }

        /// <summary>
        /// 获取默认布局意义下节点相对位置
        /// </summary>
        public override Size GetTotalNeedsSizeForNode(MindBaseNode node)
        {
            // Relative positions must exist before the base measurement runs, so they are filled
            // in first.
            CalculateRelativePosition(node);

            return base.GetTotalNeedsSizeForNode(node);
        }

        private void CalculateRelativePosition(MindBaseNode node)
        {
            try
            {
                InitData(node);
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// 计算没有位置属性的节点的位置
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="centerPoint"></param>
        public static void InitNodesPosition(List<MindBaseNode> nodes, Point centerPoint)
        {
            // Every node's LayoutPosiUtil is replaced, and the stored RelativeLocation of every
            // node is overwritten, either with a new row slot or shifted by the common offset.
            if (nodes == null) return;

            //获取没有位置属性的节点包围盒
            Double X = 0;
            Double Y = 0;

            // 求边界
            double rootLoactionX = double.MaxValue;
            double rootMaxRight = 0;
            double rootLoactionY = double.MaxValue;
            double rootMaxBottom = 0;
            bool neeSetDefaultLocation = false;
            double defaultMaxX = 0;
            double defaultHeight = 0;
            bool hasExistedRootNode = false;

            // 横向放布局
            foreach (var item in nodes)
            {
                item.LayoutPosiUtil = new LayoutPostionUtil();
                item.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
                item.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
                item.LayoutPosiUtil.DefaultPosition = new Point();// 将设定的位置给强制去除

                if (!item.NodeModel.RelativeLocation.HasValue)
                {
                    // Row packing example with 100x50 nodes: the first node makes X 170 and gets
                    // DefaultPosition (70, 0). Once X is above 0 and X plus the width would pass
                    // 2000, the row wraps: Y moves down by the tallest height in the row plus
                    // HGap, X becomes the node's width, and the node starts at x 0.
                    neeSetDefaultLocation = true;
                    //超出区域换行
                    if (X > 0 && X + item.Width > 2000)
                    {
                        defaultMaxX = Math.Max(defaultMaxX, X);
                        Y = Y + defaultHeight;
                        X = item.Width;
                        defaultHeight = item.Height;
                        Y += HGap;
                    }
                    else
                    {
                        X += item.Width + WGap;
                        defaultHeight = Math.Max(defaultHeight, item.Height);
                    }

                    item.DefaultPosition = new Point(X - item.Width, Y);
                }
                else
                {
                    // Nodes that already have a location are not moved here; they only widen a
                    // bounding box so the whole group can be shifted later.
                    hasExistedRootNode = true;
                    var loc = item.NodeModel.RelativeLocation.Value;
                    rootLoactionX = Math.Min(loc.X, rootLoactionX);
                    rootMaxRight = Math.Max(loc.X + item.Width, rootMaxRight);
                    rootLoactionY = Math.Min(loc.Y, rootLoactionY);
                    rootMaxBottom = Math.Max(loc.Y + item.Height, rootMaxBottom);
                }
            }

            // Closes the last row: its width and its height count toward the unplaced block's
            // size.
            defaultMaxX = Math.Max(defaultMaxX, X);
            Y += defaultHeight;

            //包围盒
            Rect defaultRect = new Rect();
            Rect nodeRect = new Rect();
            //水平垂直偏移
            Vector defaultOffset = new Vector();
            Vector nodeOffset = new Vector();

            //先添加没有位置的包围盒
            if (neeSetDefaultLocation)
            {
                // The unplaced block starts at (0,0) and is sized by the widest row and the total
                // height, so the offset moves its centre onto centerPoint.
                defaultRect = new Rect(new Point(), new Size(defaultMaxX, Y));
                defaultOffset = centerPoint - MathUtils.Center(defaultRect);
            }

            if (hasExistedRootNode)
            {
                //后添加有位置的节点的包围盒
                nodeRect = new Rect(new Point(rootLoactionX, rootLoactionY), new Point(rootMaxRight, rootMaxBottom));
                // Nodes that already had locations are shifted as one group so their own bounding
                // box is centred on centerPoint. This box is kept apart from the block of new
                // rows.
                nodeOffset = centerPoint - MathUtils.Center(nodeRect);
            }

            //重新定义节点的位置
            foreach (var item in nodes)
            {
                item.LayoutPosiUtil = new LayoutPostionUtil();
                item.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
                item.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
                item.LayoutPosiUtil.DefaultPosition = new Point();// 将设定的位置给强制去除

                if (!item.NodeModel.RelativeLocation.HasValue)
                {
                    item.NodeModel.RelativeLocation = item.DefaultPosition + defaultOffset;
                }
                else
                {
                    item.NodeModel.RelativeLocation = item.NodeModel.RelativeLocation.Value + nodeOffset;
                    // Line data stored with the node moves by the same vector, so its lines stay
                    // attached to the node.
                    item.NodeModel.UpdateLineDataOffset(nodeOffset);
                }
                item.RelativePostion = item.NodeModel.RelativeLocation;
            }
        }

        public static void InitAllNodesPosition(MindBaseNode rootNode, Point centerPoint)
        {
            if (rootNode.ChildNodes != null)
            {
                // Only children with no stored location are passed on, so InitNodesPosition treats
                // them all as unplaced and only the row-packing branch runs for them.
                List<MindBaseNode> nodes = rootNode.ChildNodes.FindAll(s => !s.NodeModel.RelativeLocation.HasValue);
                if (nodes != null && nodes.Count > 0)
                {
                    InitNodesPosition(nodes, centerPoint);
                }
            }
        }

        //计算并缓存数据
        private void InitData(MindBaseNode node)
        {
            // Recursive: it sets up fresh layout borders, gives the node a default position if it
            // has none, then recurses into the children that ShouldConsiderChild allows.
            if (node == null) return;

            node.LayoutPosiUtil = new LayoutPostionUtil();
            node.LayoutPosiUtil.LeftBorder = LayoutBorder.NewBorder(false);
            node.LayoutPosiUtil.RightBorder = LayoutBorder.NewBorder(true);
            node.LayoutPosiUtil.DefaultPosition = new Point();// 将设定的位置给强制去除


            //到达流程图默认布局节点   如果当前节点
            if (!node.RelativePostion.HasValue)
            {
                // A node with no position is laid out from its parent's point of view, so its
                // siblings' offsets are worked out together. A root uses itself.
                MindBaseNode middle = node;
                if (node.ParentNode != null)
                {
                    middle = node.ParentNode;
                }
                defaultRelativePosition(middle, node);
            }

            //顶层的时候，自动初始化子节点位置
            if (ShouldConsiderChild(node))
            {
                // Internal default layout runs only when no child has a position. A single
                // positioned child keeps the whole group where it is.
                bool ifNeedInternalDefault = true;
                foreach (MindBaseNode item in node.ChildNodes)
                {
                    if (item.RelativePostion.HasValue)
                    {
                        ifNeedInternalDefault = false;
                        break;
                    }
                }

                if (ifNeedInternalDefault)
                {
                    defaultRelativePosition(node, node);
                }

                foreach (MindBaseNode child in node.ChildNodes)
                {
                    InitData(child);
                }
            }
        }

        void defaultRelativePosition(MindBaseNode topNode, MindBaseNode curNode)
        {
            // A lone root with no children and no position is put at (1000, 800), on both the view
            // node and its model. Any other case uses a vertical layout measurement.
            if (topNode.ParentNode == null && topNode.ChildNodes.Count == 0)//没有设置默认位置并且是只有一个根节点时
            {
                double farWidth = 1000.0;
                double farHeight = 800.0;
                topNode.RelativePostion = new Point(farWidth, farHeight);
                topNode.NodeModel.RelativeLocation = new Point(farWidth, farHeight);//默认给中心
                topNode.SaveAllChildrenRelativePosition(true);
            }
            else
            {
                VerticalLayoutHelper VerticalLayoutHelper = new VerticalLayoutHelper();
                // 计算相对坐标
                VerticalLayoutHelper.GetTotalNeedsSizeForNode(topNode);
                ConfigDefaultRelativePosition(curNode);
                curNode.SaveAllChildrenRelativePosition(true);
            }
        }

        void ConfigDefaultRelativePosition(MindBaseNode node)
        {
            // Nodes that already have a position keep it, but their children are still visited.
            if (!node.RelativePostion.HasValue)
            {
                if (node.ParentNode == null)
                {
                    node.RelativePostion = new Point();//第一个节点用(0,0)当默认值
                }
                else if (node.ParentNode.RelativePostion.HasValue)
                {
                    Point parentPoint = node.ParentNode.RelativePostion.Value;
                    // Example: parent at (100, 200) with offsetWithParent (30, 90) gives (130,
                    // 290). The walk goes top-down, so a parent is placed before its children. A
                    // child whose parent has no position is left unset.
                    node.RelativePostion = MathUtils.Add(parentPoint, node.LayoutPosiUtil.offsetWithParent);
                    node.LayoutPosiUtil.RelativePosition = MathUtils.Add(parentPoint, node.LayoutPosiUtil.offsetWithParent);
                }
            }

            if (ShouldConsiderChild(node))
            {
                foreach (var item in node.ChildNodes)
                {
                    ConfigDefaultRelativePosition(item);
                }
            }
        }

        // 布局背景的起点都是0，0
        public override void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, bool animated)
        {
            if (node == null) return;

            // The node passed in is the layout base, so its own offset from its parent is zeroed
            // before the walk.
            node.LayoutPosiUtil.offsetWithParent = new Point(0, 0);

            LayoutNodes(node, origin);
        }

        /// <summary>
        /// 横向垂直根据设定是由相对位置来布局
        /// </summary>
        /// <param name="node"></param>
        /// <param name="origin"></param>
        /// <param name="needSettingLocation"></param>
        void LayoutNodes(MindBaseNode node, Point origin, bool needSettingLocation = false)
        {
            var map = node.Map;
            if (map == null) return;

            Point defaultPoint = new Point(0, 0);

            //通过根节点，拖动还原
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                double x = 0;
                double y = 0;
                x = (((FrameworkElement)map).Width - totalSize.Width) / 2;
                y = (((FrameworkElement)map).Height - totalSize.Height) / 2;
                defaultPoint = new Point(x, y);
                // Only a root with no stored model location takes the centred point and switches
                // the branch into offset mode. Otherwise its existing RelativePostion is used as
                // it stands.
                if (!node.NodeModel.RelativeLocation.HasValue)
                {
                    needSettingLocation = true;
                    node.RelativePostion = defaultPoint;
                }
            }


            // RelativePostion must be set by this point. The origin argument is replaced by it, so
            // the passed value only serves the root check above; while a root without a stored
            // location places its branch, every descendant keeps the root's position as origin.
            if (!needSettingLocation || node.ParentNode == null)
            {
                origin = node.RelativePostion.Value;
            }
            node.DefaultPosition = new Point();

            // The root's children are always walked, even when ShouldConsiderChild would skip
            // them.
            if (ShouldConsiderChild(node) || node.ParentNode == null)
            {
                foreach (var item in node.ChildNodes)
                {
                    if (item == null) continue;
                    // Every child laid out here gets its fold button at the bottom, which suits
                    // the top-down flow.
                    item.FoldBtnPosition = FoldBtnPosition.Bottom;

                    // In this mode each placed descendant's position is offset by the root's
                    // position.
                    if (needSettingLocation)//如果是没有相对位置的
                    {
                        if (item.RelativePostion.HasValue)
                        {
                            Point rt = item.RelativePostion.Value;
                            item.RelativePostion = MathUtils.Add(origin, rt);
                        }
                    }

                    //递归测量孩子，并且算出相对位置
                    LayoutNodes(item, origin, needSettingLocation);
                }
            }
        }

        protected override void DrawLayoutConnetPath(MindBaseNode node, Brush lineColor, System.Windows.Media.DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            // Routes the layout-level draw through _DrawConnetPath, using the normal line ID and
            // this helper's vertical layout type.
            var paras = new LineDrawParas(MindLine.NormalID, drawer, LayType, lineType);
            _DrawConnetPath(node, paras, lineColor, offsetX, offsetY);
        }

        // 移动子节点分支的偏移量
        public static void MoveNodeBranchWithOffset(MindBaseNode node, Point offset)
        {
            node.UpdateRelativePositionWithOffset(offset, false, 10);
            if (ShouldConsiderChild(node))
            {
                foreach (var item in node.ChildNodes)
                {
                    MoveNodeBranchWithOffset(item, offset);
                }
            }

        }

        #region DrawConnetPath
        public override NodeIndex GetNodeInsertIndexWithMousePosition(MindBaseNode node, Point mousePosition, Point nodeOrPos)
        {
            return null;
        }

        public override void DrawConnetPath(MindBaseNode node, Brush lineColor, System.Windows.Media.DrawingContext drawer, MMLineType lineType, double offsetX = 0, double offsetY = 0)
        {
            try
            {
                // Child lines are drawn first, and then the lines attached to the node itself.
                // Children whose lines IgnoreChildLineLayout rejects are skipped.
                foreach (MindBaseNode item in node.ChildNodes)
                {
                    if (BaseLayoutHelper.IgnoreChildLineLayout(item)) continue;

                    // Conflict clearing is turned on only for the lines of the child that is being
                    // dragged. The node's own lines below keep their current setting.
                    bool clear = IsDraggingNode(item);
                    foreach (var line in item.AttachLine)
                    {
                        line.ConflictClearEnable = clear;
                        var paras = new LineDrawParas(line, drawer, LayType);
                        try
                        {
                            LineDrawList.ShareInstance().DrawConnetPath(item, paras, lineColor, offsetX, offsetY);
                        }
                        catch (Exception)
                        {

                            throw;
                        }
                    }
                }

                foreach (MindLine item in node.AttachLine)
                {
                    var paras = new LineDrawParas(item, drawer, LayType);
                    try
                    {
                        LineDrawList.ShareInstance().DrawConnetPath(node, paras, lineColor, offsetX, offsetY);
                    }
                    catch (Exception)
                    {

                        throw;
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }


        /// <summary>
        /// 画连接线
        /// </summary>
        public static void _DrawConnetPath(MindBaseNode node, LineDrawParas paras, Brush lineColor, double offsetX = 0, double offsetY = 0)
        {
            try
            {
                // Null nodes and nodes that are moving draw nothing. Errors here are published as
                // an error message on the event aggregator instead of being thrown.
                if (node == null) return;
                if (node.Moving) return;

                if (!BaseLayoutHelper.IgnoreChildLineLayout(node))
                {
                    // Both endpoints start at (-1,-1) shifted by the negated draw offset, and
                    // AccuratePathPoints can then adjust them by reference before ConfigNodeLine
                    // uses them.
                    Point startPoint = new Point(-1, -1);
                    Point endPoint = new Point(-1, -1);
                    startPoint.Offset(-offsetX, -offsetY);
                    endPoint.Offset(-offsetX, -offsetY);
                    // NodeHandle节点上的锚点
                    AccuratePathPoints(ref startPoint, ref endPoint, true);
                    //画线
                    ConfigNodeLine(node, startPoint, endPoint, lineColor, paras);
                }
            }
            catch (Exception e)
            {
                var mes = new TrackedMessage("绘制节点连线时出错-1！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mes);
            }
        }

        protected static LineDrawData _DrawLineData(MindLine AttachLine, LineDrawParas paras, LineRenderData renderData)
        {
            Brush lineColor = null;
            Point startPoint = AttachLine.StartPoint;
            Point endPoint = AttachLine.EndPoint;
            // With no renderData, or with Mode 2, the line's own endpoints are used. Any other
            // mode uses the drag line's endpoints, and Mode 1 also uses the selection colour. A
            // null colour is later replaced by the line colour.
            if (renderData != null && renderData.Mode != 2)
            {
                startPoint = AttachLine.DragLine.StartPoint;
                endPoint = AttachLine.DragLine.EndPoint;
                if (renderData.Mode == 1)
                {
                    lineColor = AttachLine.SelectColor;
                }
            }
            if (renderData!=null)
            {
                // Writing these into paras changes the shared parameter object, so
                // _DrawLineDataPoint and GetConnectorNode see renderData's line model and start
                // node.
                paras.lineData = renderData.lineData;
                paras.startNode = renderData.StartNode;
            }
            return _DrawLineDataPoint(AttachLine, paras, startPoint, endPoint, lineColor);
        }

        public static void _DrawLine(MindLine AttachLine, LineDrawParas paras, LineRenderData renderData)
        {
            LineDrawData data = _DrawLineData(AttachLine, paras, renderData);
            // Nothing is drawn when no line model was found or no point list was built.
            if (data != null && data.ptList != null)
                AttachLine.Draw(paras, data, renderData);
        }

        public static LineDrawData _DrawLineDataPoint(MindLine AttachLine, LineDrawParas paras, Point _startPoint, Point _endPoint, Brush lineColor = null)
        {
            var node = AttachLine.AttachedNode;
            if (lineColor == null)
            {
                lineColor = AttachLine.LineColor;
            }

            FlowChartLineModel lineModel = null;
            // A line model passed in through paras takes priority. Otherwise the model is looked
            // up on the attached node by line ID.
            if (paras.lineData != null)
            {
                lineModel = paras.lineData;
            }
            else
            {
                lineModel = node.GetLineData(paras.lineID);
                if (lineModel != null)
                {
                    if (lineModel.fPos == (int)PointInNodeType.DRAG_POINT)
                    {
                        // Endpoints of DRAG_POINT type are shifted by FreeLayoutHelper.OffSet.
                        lineModel.fPoint = new Point(lineModel.fPoint.X + FreeLayoutHelper.OffSet.X, lineModel.fPoint.Y + FreeLayoutHelper.OffSet.Y);
                    }
                    if (lineModel.ePos == (int)PointInNodeType.DRAG_POINT)
                    {
                        lineModel.ePoint = new Point(lineModel.ePoint.X+ FreeLayoutHelper.OffSet.X, lineModel.ePoint.Y + FreeLayoutHelper.OffSet.Y);
                    }
                }
            }
            if (lineModel == null)  return null;
            LineDrawData data = GenerateLineDrawData(AttachLine, paras, lineModel, lineColor);
            return data;

        }

        private static MindBaseNode GetConnectorNode(MindLine AttachLine, LineDrawParas paras, FlowChartLineModel lineModel)
        {
            var node = AttachLine.AttachedNode;
            // Choosing the node the connector is built from: for a root line, use the start node
            // if one is given, or else find the node whose identifier matches eID. For any other
            // line, a given non-root start node is used, a root start node leads to the eID
            // lookup, and with no start node the attached node itself is used.
            if (node.IsRootNode())
            {
                if (paras.startNode != null)
                {
                    return paras.startNode;
                }
                else
                {
                    var root = node.GetRootNode();
                    var newnode = root.GetNodeByModelIdentifier(lineModel.eID);
                    return newnode;
                }
            }
            else
            {
                if (paras.startNode != null)
                {
                    if (paras.startNode.IsRootNode())
                    {
                        var newnode = node.GetRootNode().GetNodeByModelIdentifier(lineModel.eID);
                        return newnode;
                    }
                    else
                    {
                        return paras.startNode;
                    }
                }
                else
                {
                    return node;
                }
            }
        }

        private static LineDrawData GenerateLineDrawData(MindLine AttachLine, LineDrawParas paras, FlowChartLineModel lineModel
                                                         , Brush lineColor = null)
        {
            var node = AttachLine.AttachedNode;
            if (lineColor == null)
            {
                lineColor = AttachLine.LineColor;
            }
            var rootNode = node.GetRootNode();
            var connectedNode = rootNode.GetNodeByModelIdentifier(lineModel.eID);
            List<int> offset = lineModel.offSet;

            // The connector's first and last points become the line's ends. The start and end
            // types record which side of the node each end sits on.
            NodeConnector con = MindLineLayout.GetNodeConnector(GetConnectorNode(AttachLine, paras, lineModel), lineModel, AttachLine.ConflictClearEnable);
            var StartPoint = con.Points[0];
            var EndPoint = con.Points[con.Points.Count - 1];
            LineDrawData data = new LineDrawData();
            data.startPointNoCap = StartPoint;
            data.startPos = con.StartPoint.Type;
            data.endPointNoCap = EndPoint;
            data.endPos = con.EndPoint.Type;
            data.ptList = con.Points;

            // A stored offset is cleared from the line when the routed connector has no
            // constraints to keep it on.
            if (offset != null && offset.Count > 0)
            {
                if (con.Constraint == null || con.Constraint.Count == 0)
                {
                    AttachLine.ClearOffset(true);
                }
            }

            if (node.Map != null && node.Map.RootNode != null && paras.drawer != null)
            {
                var width = node.Map.GetLineThicknessIndexValue(node, AttachLine);
                LineCapType[] caps = node.Map.GetLineCaps(node, AttachLine);

                // caps[1] is the end cap and caps[0] is the start cap. Each arrow angle comes from
                // its end segment, so the point list needs at least two points. The cap drawer
                // gets the endpoint by reference and can move it.
                if (caps[1] == LineCapType.Arrow)
                {
                    int lastIndex = data.ptList.Count - 1;
                    int ang2 = (int)MathUtils.Angle(Point.Subtract(data.ptList[lastIndex], data.ptList[lastIndex - 1]));
                    NodeShapeManager.DrawFlowChartLineCap(width, lineColor, paras.drawer, StartPoint, ref EndPoint, ang2);
                }
                if (caps[0] == LineCapType.Arrow)
                {
                    int ang1 = (int)MathUtils.Angle(Point.Subtract(data.ptList[0], data.ptList[1]));
                    NodeShapeManager.DrawFlowChartLineCap(width, lineColor, paras.drawer, EndPoint, ref StartPoint, ang1);
                }
            }

            // Endpoints that may have been moved by the caps are written back into the point list
            // before CorrectPTList runs. Capped and uncapped ends are then both kept in data.
            data.ptList[0] = StartPoint;
            data.ptList[data.ptList.Count - 1] = EndPoint;
            data.CorrectPTList();

            data.startPoint = StartPoint;
            data.endPoint = EndPoint;

            return data;
        }
        #endregion

    }
}
