/*
 * Enums and helpers for flow-chart editing: creation-button directions, button kinds, and the
 * logic that decides which node and connector a dragged line endpoint would stick to. DragMove
 * keeps the original attachment while the pointer stays inside the endpoint's starting area.
 * Otherwise it takes the topmost child of the root whose content rectangle, grown by
 * StickDistance, contains the pointer, and picks that node's nearest connector. Subclasses supply
 * the original attachment for the start or the end of the line.
 */
using System.Collections.Generic;
using System.Windows;
using Business.Enum;
using WPFMindControls.Line;
using WPFMindControls.Map;
using WPFMindControls.Node;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 流程图节点旁创建按钮的方向，顺序与 MindMap 中的接口位置表（右、上、左、下）一致
    /// </summary>
    public enum FlowOrientation
    {
        Right,
        Top,
        Left,
        Bottom
    }

    /// <summary>
    /// 流程图按钮：创建相连节点的箭头，或只用于控制的按钮
    /// </summary>
    public enum ChartButtonType
    {
        CreateNode,
        CtrlBtn
    }

    /// <summary>
    /// 拖动流程图连线端点时指针下的对象
    /// </summary>
    public enum DragOverType
    {
        /// <summary>
        /// 空白处，端点为自由坐标
        /// </summary>
        None,
        /// <summary>
        /// 节点上，端点吸附到节点的接口
        /// </summary>
        Node
    }

    /// <summary>
    /// 拖动端点时指针所在的节点及最近的接口
    /// </summary>
    public class DargOverData
    {
        /// <summary>
        /// Null unless type is Node.
        /// </summary>
        public MindBaseNode node;
        public DragOverType type = DragOverType.None;
        public PointInNodeType nodePos = PointInNodeType.eNone;

        /// <summary>
        /// 节点的四个接口，顺序为左、上、右、下
        /// </summary>
        public List<PointInNode> GetPointInNode()
        {
            List<PointInNode> points = new List<PointInNode>();
            if (node == null)
                return points;
            foreach (PointInNodeType type in new[] { PointInNodeType.eLeft, PointInNodeType.eTop, PointInNodeType.eRight, PointInNodeType.eBottom })
            {
                Point pt = Layout.LinePointUtils.GetFlowLinePosPoint(node, type);
                // The same point is used for both ptInNode and ptCapInNode.
                points.Add(new PointInNode() { ptInNode = pt, ptCapInNode = pt });
            }
            return points;
        }
    }

    /// <summary>
    /// 拖动流程图连线的一端：找出指针下的节点及最近的接口
    /// </summary>
    public abstract class FlowChartLineDargOver
    {
        /// <summary>
        /// 接口的吸附距离
        /// </summary>
        protected const double StickDistance = 10;
        protected MindLine Line;
        protected MindMap Map;
        /// <summary>
        /// 拖动开始时端点的区域，指针还在其中时保持原来的吸附
        /// </summary>
        protected Rect PointRect;

        protected FlowChartLineDargOver(MindLine line, MindMap map, Rect pointRect)
        {
            Line = line;
            Map = map;
            PointRect = pointRect;
        }

        /// <summary>
        /// 拖动开始时这一端吸附的节点和接口
        /// </summary>
        protected abstract MindBaseNode OriginNode(out PointInNodeType pos);

        public DargOverData DragMove(Point pt)
        {
            DargOverData data = new DargOverData();
            MindBaseNode originNode = OriginNode(out PointInNodeType originPos);
            // An empty PointRect turns off keeping the original attachment, and so does a missing
            // origin node.
            if (!PointRect.IsEmpty && PointRect.Contains(pt) && originNode != null)
            {
                data.node = originNode;
                data.nodePos = originPos;
                data.type = DragOverType.Node;
                return data;
            }

            MindBaseNode target = null;
            if (Map?.RootNode != null)
            {
                // 后加入的节点在上层，取最后一个
                foreach (MindBaseNode node in Map.RootNode.ChildNodes)
                {
                    // Example: with StickDistance 10, a node at (100,100) sized 80x40 catches the
                    // pointer anywhere from (90,90) to (190,150), so the end can snap from just
                    // outside the border. Only direct children of the root are tested.
                    Rect area = node.ContentRect;
                    area.Inflate(StickDistance, StickDistance);
                    if (area.Contains(pt))
                        target = node;
                }
            }
            if (target == null)
                return data;

            data.node = target;
            data.type = DragOverType.Node;
            double nearest = double.MaxValue;
            foreach (PointInNodeType type in new[] { PointInNodeType.eLeft, PointInNodeType.eTop, PointInNodeType.eRight, PointInNodeType.eBottom })
            {
                double distance = (Layout.LinePointUtils.GetFlowLinePosPoint(target, type) - pt).Length;
                // The strict < means that, on a tie, the earlier connector in the order left, top,
                // right, bottom wins.
                if (distance < nearest)
                {
                    nearest = distance;
                    data.nodePos = type;
                }
            }
            return data;
        }
    }

    public class FlowChartLineDargStartOver : FlowChartLineDargOver
    {
        public FlowChartLineDargStartOver(MindLine line, MindMap map, Rect pointRect) : base(line, map, pointRect)
        {
        }

        protected override MindBaseNode OriginNode(out PointInNodeType pos)
        {
            var model = Line.GetModel();
            // A line without a model reports eNone as its original connector.
            pos = model == null ? PointInNodeType.eNone : model.StartPosType;
            // A start that is a free drag point or sits on an information board has no original
            // node to keep.
            if (pos == PointInNodeType.DRAG_POINT || pos == PointInNodeType.eInformationBoard)
                return null;
            return Line.AttachedNode;
        }
    }

    public class FlowChartLineDargEndOver : FlowChartLineDargOver
    {
        public FlowChartLineDargEndOver(MindLine line, MindMap map, Rect pointRect) : base(line, map, pointRect)
        {
        }

        protected override MindBaseNode OriginNode(out PointInNodeType pos)
        {
            var model = Line.GetModel();
            pos = model == null ? PointInNodeType.eNone : model.EndPosType;
            // The end's original node is looked up through the line's attached node; it is null
            // when the line has no attached node.
            return Line.AttachedNode?.GetLineEndNode(Line.LineID);
        }
    }
}
