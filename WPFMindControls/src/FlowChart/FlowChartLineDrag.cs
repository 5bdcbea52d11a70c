/*
 * Handles dragging one end of a flow-chart connector: the selected end follows the pointer, snaps
 * to a hovered node's connection point and is committed with undo when the drag ends. DragStart
 * picks a hover helper for the start or end and keeps it in DragOver. Each later DragRender or
 * DragEnd goes through UpdatePointInNode, which asks that helper what lies under the pointer,
 * stores the answer in OverData and refills ListPointInNode with snap points that _DrawCapPoint
 * reads through Nearest. DragStart must therefore run first. Each step resets the line model to a
 * free (NoStick) point at the pointer, then sticks it to a node when one is hovered.
 */
using Business.Base;
using Business.BusinessModel.Model;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Layout;
using WPFMindControls.Line;
using WPFMindControls.Node;
using Business.Enum;

namespace WPFMindControls.FlowChart
{
    public class FlowChartLineDrag : MindLineDragBase
    {
        /// <summary>
        /// protected just for extends function
        /// </summary>
        protected FlowChartLineDargOver DragOver;
        /// <summary>
        /// Holds the result of the last hover test; DragEnd reads its node right after
        /// UpdatePointInNode.
        /// </summary>
        protected DargOverData OverData;
        public FlowChartLineDrag(MindLine line) : base(line)
        {
        }

        /**
         * 找到对应的点
         * Find the corresponding point
         **/
        protected override PointInNode GetPointInNode(PointInNodeType type)
        {
            // Builds a snap point for the selected end at the given connection type through
            // LinePointUtils, and uses the same point as both node point and cap point. Returns
            // null when neither end is selected, or when the end is dragged and the attached node
            // has no end node for this line ID.
            var line = this.Line;
            var node = line.AttachedNode;
            var startPoint = line.StartPoint;
            var endPoing = line.EndPoint;
            PointInNode pt = null;
            if (line.SelectedType == LineSelectType.Start)
            {
                pt = new PointInNode();
                startPoint = LinePointUtils.GetFlowLineStartPoint(line, type);
                if (line.DebugLog)
                {
                    string log = LinePointUtils.GetLinePosString("GetPointInNode", type, node.NodeModel.EndLinePos);

                    LinePointUtils.LogNodeLine(node, startPoint, endPoing, "LinePointUtils", log); 
                }
                pt.ptInNode = startPoint;
                pt.ptCapInNode = startPoint;
            }
            else if (line.SelectedType == LineSelectType.End)
            {
                var n = node.GetLineEndNode(line.LineID);
                if (n == null)
                {
                    return null;
                }
                pt = new PointInNode();
                endPoing = LinePointUtils.GetFlowLineEndPoint(line, type);
                if (line.DebugLog)
                {
                    string log = LinePointUtils.GetLinePosString("GetPointInNode", node.NodeModel.FrontLinePos, type);
                    LinePointUtils.LogNodeLine(node, startPoint, endPoing, "LinePointUtils", log);
                }
                pt.ptInNode = endPoing;
                pt.ptCapInNode = endPoing;
            }
            return pt;
        }

        /* 更新连线点 */
        /* Update the connection point */
        protected bool UpdatePointInNode(Point pt, FlowChartLineModel lineData, string strFrom = null)
        {
            // Cleared first, so an empty or rejected hover leaves no snap points from the previous
            // pointer position.
            ListPointInNode.Clear();
            // Returns false only when the hovered node would join the line to itself. For a start
            // drag that is the node the line already ends at; for an end drag it is the node the
            // line starts from. The model then keeps the free point the caller set. A zero type
            // means nothing is hovered, and the method returns true with ListPointInNode left
            // empty.
            OverData = DragOver.DragMove(pt);
            if ((int)OverData.type != 0)
            {
                if (lineData != null)
                {
                    if (this.Line.SelectedType == LineSelectType.Start)
                    {
                        var startLinkNode = this.Line.AttachedNode.GetLineEndNode(this.Line.LineID);
                        if (startLinkNode != null && OverData.node == startLinkNode)
                        {
                            return false;
                        }
                        lineData.fPos = (int)OverData.nodePos;
                    }
                    else if (this.Line.SelectedType == LineSelectType.End)
                    {
                        if (OverData.node == this.Line.AttachedNode)
                        {
                            return false;
                        }
                        // The end is tied to the hovered node by its identifier, with the node's
                        // position code cast to int as ePos.
                        lineData.eID = (OverData.node.NodeModel as MMNodeBase).identifier;
                        lineData.ePos = (int)OverData.nodePos;
                    }
                }
                ListPointInNode = OverData.GetPointInNode();
            }
            return true;
        }

        public void DragRender(Point pt, string strFrom = null, bool bClearOffet = false)
        {
            // Coordinates are truncated to int, so a pointer at (12.7, 40.2) is stored as (12,
            // 40). The result of UpdatePointInNode is ignored here, so a rejected hover still
            // renders at the free point. bClearOffet, which only DragStart passes as true, clears
            // the line offset before the first frame.
            if (this.Line.SelectedType == LineSelectType.Start)
            {
                if (bClearOffet)
                {
                    this.Line.ClearOffset(false);
                }
                var lineData = this.Line.GetModel();
                lineData.fPos = (int)LinePointPosition.NoStick;
                lineData.fPoint = new Point((int)pt.X, (int)pt.Y);
                UpdatePointInNode(pt, lineData, strFrom);

                LineRenderData renderData = new LineRenderData(1, true, true);
                // A hovered node that differs from the current owner is handed to the render data
                // as StartNode.
                if (OverData.node != this.Line.AttachedNode) renderData.StartNode = OverData.node;
                renderData.lineData = lineData;
                this.Line.Render(renderData);

            }
            else if (this.Line.SelectedType == LineSelectType.End)
            {
                if (bClearOffet)
                {
                    this.Line.ClearOffset(false);
                }
                var lineData = this.Line.GetModel();
                // The end ID is cleared on every frame, so the end stays free unless
                // UpdatePointInNode sets it again.
                lineData.eID = "";
                lineData.ePoint = new Point((int)pt.X, (int)pt.Y);
                UpdatePointInNode(pt, lineData, strFrom);

                LineRenderData renderData = new LineRenderData(1, true, true);
                renderData.lineData = lineData;
                this.Line.Render(renderData);
            }
        }

        public override void DragStart(Point pt, string strFrom = null)
        {
            // The helper is built for the end being dragged from the map and that end's hit
            // rectangle. It must exist before DragRender, which reaches UpdatePointInNode. With
            // neither end selected no new helper is made, and DragRender draws nothing.
            if (this.Line.SelectedType == LineSelectType.Start)
            {
                DragOver = new FlowChartLineDargStartOver(this.Line, this.Line.AttachedNode.Map, this.Line.StartPointRect);

            }
            else if (this.Line.SelectedType == LineSelectType.End)
            {
                DragOver = new FlowChartLineDargEndOver(this.Line, this.Line.AttachedNode.Map, this.Line.EndPointRect);
            }
            DragRender(pt, strFrom, true);
        }

        public override bool DragMove(Point pt, string strFrom = null)
        {
            // The base class can veto the move; then nothing is redrawn and false is returned.
            if (!base.DragMove(pt, strFrom))
            {
                return false;
            }

            DragRender(pt, strFrom);
            return true;
        }

        public override void DragEnd(Point pt)
        {
            base.DragEnd(pt);
            // A rejected drop, where UpdatePointInNode returns false, commits nothing for either
            // end.
            if (this.Line.SelectedType == LineSelectType.Start)
            {
                var lineData = this.Line.GetModel();
                if (lineData == null)
                {
                    return;
                }
                lineData.fPos = (int)LinePointPosition.NoStick;
                lineData.fPoint = new Point((int)pt.X, (int)pt.Y);

                if (UpdatePointInNode(pt, lineData))
                {
                    var renderData = new LineRenderData(1, true, true);
                    var targetNode = OverData.node;
                    // 落在了空白区域
                    if (targetNode == null)
                    {
                        // With nothing hovered the root node becomes the target, so a start end
                        // dropped on empty space still moves the line off a non-root owner.
                        targetNode = this.Line.AttachedNode.GetRootNode();
                    }
                    if (this.Line.AttachedNode != targetNode)
                    {
                        // The move leaves a separate line object on the target, found by the same
                        // line ID. Selecting it keeps the selection on the moved line, and
                        // clearing AttachedNode detaches this object.
                        this.Line.AttachedNode.MoveFlowLineDataWithUndo(lineData, targetNode, true, true, true);

                        var newLine = targetNode.GetAttachLine(this.Line.LineID);
                        this.Line.Map.SelectLine(newLine, pt);
                        this.Line.AttachedNode = null;
                    }
                    else
                    {
                        var line = this.Line.GetModel();
                        this.Line.AttachedNode.SetFlowLineDataWithUndo(lineData, true, true);

                    }
                }
            }
            else if (this.Line.SelectedType == LineSelectType.End)
            {
                var lineData = this.Line.GetModel();
                if (lineData == null)
                {
                    return;
                }
                lineData.eID = "";
                lineData.ePoint = new Point((int)pt.X, (int)pt.Y);
                if (UpdatePointInNode(pt, lineData))
                {
                    // An end drag keeps the line with its owner and saves only the end data,
                    // passing DragNewLine through.
                    this.Line.AttachedNode.SetFlowLineDataWithUndo(lineData, true, true, this.Line.DragNewLine);
                }
            }
        }
        protected override void _DrawCapPoint(DrawingContext dc, Point startPoint, Point endPoint, double capSize, LineRenderData renderData, BaseLineInfo LayInfo)
        {
            // For the end being dragged, when Nearest is set, the handle moves to that snap point
            // in ListPointInNode, indexed by typeInNode - 1 (type 1 is entry 0), and both brush
            // arguments are the select brush. ListPointInNode must hold that entry. Every other
            // handle stays at its line point with White as the second brush.
            var selectBrush = this.Line.SelectColor as Brush;

            var line = this.Line;
            if (line.SelectedType == LineSelectType.Start && Nearest != null)
            {
                this._DrawCapRectAtPoint(dc, ListPointInNode[(int)Nearest.typeInNode - 1].ptCapInNode, capSize, selectBrush, selectBrush, "_DrawCapPoint");
            }
            else
            {
                _DrawCapRectAtPoint(dc, startPoint, capSize, selectBrush, Brushes.White, "_DrawCapPoint");
            }
            //endPoint
            if (line.SelectedType == LineSelectType.End && Nearest != null)
            {
                this._DrawCapRectAtPoint(dc, ListPointInNode[(int)Nearest.typeInNode - 1].ptCapInNode, capSize, selectBrush, selectBrush, "_DrawCapPoint");
            }
            else
            {
                _DrawCapRectAtPoint(dc, endPoint, capSize, selectBrush, Brushes.White, "_DrawCapPoint");
            }
        }
        public override void Draw(DrawingContext dc, List<Point> ptList, Point startPoint, Point endPoint, LineRenderData renderData, BaseLineInfo LayInfo, double capSize)
        {
            // Paints into the content opened by RenderOpen, not into dc. The order is line body,
            // node snap handles, then end handles, so the end handles draw on top. size is
            // thickness + 1, e.g. 3 for a thickness of 2.
            this.UpdateLayer();
            using (DrawingContext dc1 = this.RenderOpen())
            {
                double thickness = this.Line.AttachedNode.Map.GetLineThicknessIndexValue(this.Line.AttachedNode, this.Line);
                double size = thickness + 1;

                this._Draw(dc1, ptList, size, thickness);
                this._DrawCapRectAtPointInNode(dc1, LayInfo, capSize, this.Line.SelectColor as Brush, Brushes.White);
                //绘制点
                // Draw points
                this._DrawCapPoint(dc1, startPoint, endPoint, capSize, renderData, LayInfo);
            }
        }
    }
}
