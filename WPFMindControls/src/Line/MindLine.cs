/*
 * Holds one connector line attached to a node: its endpoints, colour, line type, and selection,
 * hover and drag state. It draws itself into its own DrawingContext by handing a LineRenderData to
 * the map's layout helper, and the Draw overloads here render the geometry it produces. Selecting
 * the line creates a drag helper, a mind-map or flow-chart one depending on LineID. A press on an
 * endpoint square starts a drag, moves are forwarded to the helper, and DragEnd snaps the endpoint
 * to the nearest point in a node and stores it through the attached node with undo. ClearOffset
 * resets stored flow-chart offsets in the same write-back way.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using WPFMindControls.Node;
using WPFMindControls.Layout;
using WPFMindControls.Map;
using WPFMindControls.Visualize;
using WPFMindControls.FlowChart;
using Newtonsoft.Json.Linq;

namespace WPFMindControls.Line
{
    /// <summary>
    /// 专门用于保存连线的数据，用于在各种回调函数当中传递数据，同时也可以作为可扩展的容器
    /// OK
    /// </summary>
    public class LineRenderData
    {
        /// <summary>
        /// Copied into the extra render pass that Render builds when Mode is 1, together with
        /// lineData.
        /// </summary>
        public MindBaseNode StartNode = null;
        public int Mode { get; protected set; }
        public bool RenderDraw { get; protected set; } = true;
        public bool RenderCap { get; protected set; } = true;
        //FlowChartLineModel
        public FlowChartLineModel lineData { get; set; }
        /// <summary>
        /// Modes used in this file: 1 skips the coloured stroke and leaves the endpoint squares
        /// unchanged, and any other value draws both; RenderInContext uses 2 when no data is given.
        /// RenderDraw controls the transparent hit stroke.
        /// </summary>
        public LineRenderData(int Mode, bool RenderDraw, bool RenderCap)
        {
            this.Mode = Mode;
            this.RenderDraw = RenderDraw;
            this.RenderCap = RenderCap;
        }
    }
    /// <summary>
    /// 脑图连线
    /// OK
    /// </summary>
    public class MindLine : MindVisual
    {
        /// <summary>
        /// Lines carrying this ID are treated as mind-map lines: Select gives them a MindLineDrag,
        /// and any other ID gets a FlowChartLineDrag. GetModel also passes the ID to look up the
        /// line's data.
        /// </summary>
        public static int NormalID = -1;

        /// <summary>
        /// 连线端点是否可以被拖动的标志。
        /// NOTE 对流程图大头针拖动的时候由activeline影响的该值
        /// </summary>
        public bool DragNewLine = false;
        /// <summary>
        /// 对应的端点区域
        /// </summary>
        public Rect StartPointRect { get; protected set; } = Rect.Empty;
        /// <summary>
        /// 
        /// </summary>
        public Rect EndPointRect { get; protected set; } = Rect.Empty;

        /// <summary>
        /// 起始结束点位
        /// </summary>
        public Point StartPoint { get; protected set; }
        // 考虑到箭头也要指示到节点中央，所以这里要记录不带箭头情况下的终点。
        // 用于计算数据使用
        public Point EndPoint { get; protected set; }
        // 真正终点
        public Point EndPointNoCap { get; protected set; }

        /// <summary>
        /// 对应的颜色
        /// </summary>
        public Brush LineColor { get; protected set; }

        /// <summary>
        /// 选定颜色，大头针颜色是随着连线改变的
        /// </summary>
        public Brush SelectColor { get; protected set; } = Brushes.DeepSkyBlue;

        /// <summary>
        /// 连线类型
        /// </summary>
        public MMLineType LineType { get; protected set; }

        /// <summary>
        /// 所依赖的节点
        /// </summary>
        public MindBaseNode AttachedNode { get; set; }

        /// <summary>
        /// 该所连线是否可以消除节点冲突检测
        /// </summary>
        public bool ConflictClearEnable {get;set;}
        /// <summary>
        /// 连线id,区分流程图连线
        /// </summary>
        public int LineID { get; protected set; } = NormalID;
        /// <summary>
        /// 双击节点选中的类型
        /// </summary>
        public LineSelectType SelectedType { get; protected set; } = LineSelectType.None;
        /// <summary>
        /// Taken from the attached node in the constructor and never reassigned.
        /// </summary>
        public readonly MindMap Map;

        public bool DebugLog { get; protected set; } = false;
        public bool Selected { get; protected set; } = false;
        public bool IsDargging { get; protected set; } = false;

        /// <summary>
        /// Half the side of the square endpoint hit area. PointCapSize centres a 12x12 square on
        /// the point, so (100,50) gives the rect (94,44,12,12).
        /// </summary>
        public static readonly double CapSize = 6.0;
        public static Rect PointCapSize(Point startPoint)
        {
            return new Rect(startPoint.X - CapSize, startPoint.Y - CapSize, CapSize * 2, CapSize * 2);
        }

        /// <summary>
        /// 构建方法
        /// </summary>
        /// <param name="attachedNode"></param>
        public MindLine(MindBaseNode attachedNode,int lineID)
        {
            // Replaces the DeepSkyBlue initialiser for every constructed line.
            SelectColor = ToBrush("#8ABFF9");
            this.AttachedNode = attachedNode;
            this.LineID = lineID;
            // The attached node must not be null here, because its Map is read immediately.
            this.Map = attachedNode.Map;
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        public void InitData(Point startPoint, Point endPoint, MMLineType lineType)
        {
            // These stored points, not the ones passed to Draw, are what the endpoint squares and
            // the drag helper use later.
            StartPoint = startPoint;
            EndPoint = endPoint;
            if (DebugLog)
            {
            }

            // The colour string is chosen by the map for this node and line, then parsed as RGBA.
            // InitData must run before any Draw, since the pen uses LineColor.
            string colorstr = AttachedNode.Map.GetLineColor(AttachedNode, this);
            LineColor = Utils.ColorBrushFromRGBAString(colorstr);
            LineType = lineType;

        }

        /// <summary>
        /// 获取终结节点(流程图连线大头针拖拽到节点)
        /// </summary>
        public MindBaseNode GetCapNode()
        {
            // The start end of the line belongs to the parent node and the end to the attached
            // node; with no end picked the result is null.
            if (SelectedType == LineSelectType.Start)
            {
                return AttachedNode.ParentNode;
            }
            else if (SelectedType == LineSelectType.End)
            {
                return AttachedNode;
            }
            return null;
        }

        /// <summary>
        /// 画线选中
        /// </summary>
        public void Select(Point pt)
        {
            if (DebugLog)
            {
            }
            // The rects are copied before DragStart and DragMove run, so they can be put back
            // afterwards, leaving the hit areas where they were when the press happened.
            Selected = true;
            var startPointRect = StartPointRect;
            var endPointRect = EndPointRect;


            // The helper is created once per selection and stays until UnSelect discards it. While
            // it exists, Draw also lets it paint its own decoration.
            if (DragLine == null)
            {
                if (LineID == MindLine.NormalID)
                {
                    DragLine = new MindLineDrag(this);
                }
                else
                {
                    //流程图节点大头针初始化
                    //具体细节和脑图方式不一样
                    DragLine = new FlowChartLineDrag(this);
                }
            }
            //重新绘制为选中状态
            Vector DragOffset = new Vector(0,0);
            // When the press lands on an endpoint square, the drag starts and the first move is
            // applied at once. Otherwise the line is only redrawn, which now includes the helper's
            // drawing.
            if (this.DragStart(pt, ref DragOffset))
            {
                DragMove(pt);
                StartPointRect = startPointRect;
                EndPointRect = endPointRect;
                return;
            }
            else
            {
                Render();
            }

            
        }
        /// <summary>
        /// 去掉选中效果
        /// </summary>
        public void UnSelect()
        {
            if (DebugLog)
            {
            }
            Selected = false;
            IsDargging = false;

            if (DragLine != null)
            {
                // The helper is dropped before Render, so the redraw no longer includes its
                // decoration.
                DragLine.UnSelect();
                DragLine = null;
            }
            SelectedType = LineSelectType.None;
            Render();
        }

        /// <summary>
        /// 鼠标移动到连线上面时的操作
        /// 主要判断鼠标位置，以便显示出修改的光标位置
        /// </summary>
        /// <param name="pt"></param>
        public bool Hover(Point pt)
        {
            Hovered = true;
            // The move cursor appears only when the point is inside an endpoint square and canDrug
            // allows dragging. The return value tells the caller the same thing.
            if (isInDragRect(pt, "Hover") != LineSelectType.None)
            {
                Map.Cursor = Cursors.SizeAll;
                if (DebugLog)
                {
                }
                return true;
            }
            else
            {
                if (DebugLog)
                {
                }
                Map.Cursor = Cursors.Arrow;
                return false;
            }
        }

        /// <summary>
        /// 鼠标移动离开连线 取消选中 
        /// </summary>
        /// <param name="pt"></param>
        public void UnHover(Point pt)
        {
            // While the helper is mid-drag the hover flag is kept, so leaving the line does not
            // interrupt the drag.
            if (DragLine != null && DragLine.IsDarging)
            {
                return;
            }
            if (DebugLog)
            {
            }
            Hovered = false;
        }
        #region 渲染

        protected bool Hovered = false;
        public void Render(LineRenderData renderData = null)
        {
            if (AttachedNode == null)
            {
                return;
            }
            // RenderOpen replaces the whole previous content of this visual.
            using (DrawingContext dc = RenderOpen())
            {
                // For Mode 1 a Mode 0 copy is drawn first, with the stroke and the endpoint
                // squares but no hit stroke. The Mode 1 data is then drawn into the same context,
                // adding only its optional hit stroke.
                if (renderData != null && renderData.Mode == 1)
                {
                    //节点在预选中状态不能为大头针绘制
                    LineRenderData data = new LineRenderData(0, false, false);
                    data.lineData = renderData.lineData;
                    data.StartNode = renderData.StartNode;
                    RenderInContext(dc, data);
                }
                RenderInContext(dc, renderData);
            }
        }

        public void RenderInContext(DrawingContext dc, LineRenderData renderData = null)
        {
            
            if (renderData == null)
            {
                // With no data given, the line is drawn fully: stroke, hit stroke and endpoint
                // squares.
                renderData = new LineRenderData(2, true, true);
            }
            Map.LayoutHelper.DrawLine(this, dc, renderData);
        }

        protected void _Draw(DrawingContext dc, List<PathFigure> pathFigures, double backThickNess, double thickness)
        {
            if (thickness < 8)
            {
                Pen backPen = new Pen(Brushes.Transparent, 8);
                dc.DrawGeometry(null, backPen, new PathGeometry(pathFigures));
            }
        }
        protected void _Draw(DrawingContext dc, List<Point> ptList, double backThickNess, double thickness)
        {
            // Same hit-widening stroke as the path version, drawn segment by segment through
            // DrawPolyLine.
            if (thickness < 8)
            {
                Pen backPen = new Pen(Brushes.Transparent, 8);
                MindLine.DrawPolyLine(dc, backPen, ptList);
            }
        }
        /// <summary>
        /// 绘制端点区域方块
        /// </summary>
        protected void _DrawCapPoint(DrawingContext dc,Point startPoint, Point endPoint, double capSize, LineRenderData renderData, BaseLineInfo LayInfo)
        {
            // Both squares have a side of 2*capSize and are centred on the stored endpoints. They
            // are recorded only outside Mode 1, and isInDragRect and DragStart test against them.
            Rect pScreen1 = new Rect(startPoint.X - capSize, startPoint.Y - capSize, capSize * 2, capSize * 2);
            Rect pScreen2 = new Rect(endPoint.X - capSize, endPoint.Y - capSize, capSize * 2, capSize * 2);
            if (renderData.Mode != 1)
            {
                StartPointRect = pScreen1;
                EndPointRect = pScreen2;
                if (DebugLog)
                {
                }
            }
        }

        /// <summary>
        /// 画线主函数
        /// </summary>
        protected void Draw(DrawingContext dc, List<PathFigure> pathFigures,
                Point startPoint, Point endPoint, LineRenderData renderData,
                BaseLineInfo LayInfo)
        {
            // The thickness is chosen by the map for this node and line. For example, thickness 2
            // stays under 8, so the transparent hit stroke is also drawn.
            double thickness = Map.GetLineThicknessIndexValue(AttachedNode, this);
            double capSize = CapSize;
            double backThickNess = thickness + 1;
            if (renderData.Mode != 1)
            {
                Pen pen = new Pen(LineColor, thickness)
                {
                    StartLineCap = PenLineCap.Round, //使用btrange画图设置,尽量避免重叠绘制时错位问题
                    EndLineCap = PenLineCap.Round,
                };
                // Lines of Link nodes are always dashed, with a dash pattern based on the
                // thickness.
                if (this.AttachedNode.NodeModel.NodeType == MMNodeType.Link)
                {
                    pen.DashStyle = BaseLayoutHelper.GetDashStyle(thickness);
                }
                // The pen is frozen when possible, so WPF can use it read-only.
                if (pen.CanFreeze)
                {
                    pen.Freeze();
                }
                dc.DrawGeometry(null, pen, new PathGeometry(pathFigures));
            }
            if (renderData.RenderDraw)
            {
                _Draw(dc, pathFigures, backThickNess, thickness);
            }
            // The layout's points are replaced by the stored StartPoint and EndPoint before the
            // squares and the helper drawing are placed.
            startPoint = StartPoint;
            endPoint = EndPoint;
            _DrawCapPoint(dc, startPoint, endPoint, capSize, renderData, LayInfo);
            if (DragLine != null)
            {
                DragLine.Draw(dc, pathFigures, startPoint, endPoint, renderData, LayInfo, capSize);
            }
        }
        /// <summary>
        /// 画线主函数
        /// 箭头的修改
        /// </summary>
        protected void Draw(DrawingContext dc, List<Point> ptList,
                Point startPoint, Point endPoint, LineRenderData renderData,
                BaseLineInfo LayInfo )
        {
            double thickness = Map.GetLineThicknessIndexValue(AttachedNode, this);
            double capSize = CapSize;
            double backThickNess = thickness + 1;
            if (renderData.Mode != 1)
            {
                Pen pen = new Pen(LineColor, thickness)
                {
                    StartLineCap = PenLineCap.Round, //使用btrange画图设置,尽量避免重叠绘制时错位问题
                    EndLineCap = PenLineCap.Round
                };
                // The polyline is dashed when the node is a Link, when the attached node has a
                // dashed border, or when the line's end node, found by LineID, has one.
                if (AttachedNode.NodeModel.NodeType == MMNodeType.Link)
                {
                    pen.DashStyle = BaseLayoutHelper.GetDashStyle(thickness);
                }
                else if(AttachedNode.NodeModel.BorderType == MMBorderType.Dashed)//流程图节点边框为DashBegin时，连线也要保持
                {
                    pen.DashStyle = BaseLayoutHelper.GetDashStyle(thickness);
                }
                else
                {
                    MindBaseNode endNode = AttachedNode.GetLineEndNode(LineID);
                    if (endNode != null && endNode.NodeModel.BorderType == MMBorderType.Dashed)//流程图节点边框为DashBegin时，连线也要保持
                        pen.DashStyle = BaseLayoutHelper.GetDashStyle(thickness);

                }
                if (pen.CanFreeze)
                {
                    pen.Freeze();
                }
                DrawPolyLine(dc, pen, ptList);
            }
            if (renderData.RenderDraw)
            {
                _Draw(dc, ptList, backThickNess, thickness);
            }
            startPoint = StartPoint;
            endPoint = EndPoint;
            _DrawCapPoint(dc, startPoint, endPoint, capSize, renderData, LayInfo);
            if (DragLine != null)
            {
                DragLine.Draw(dc, ptList, startPoint, endPoint, renderData, LayInfo, capSize);
            }
        }
        /// <summary>
        /// Virtual 画线,子类需要重载此方法
        /// </summary>
        public virtual void Draw(LineDrawParas paras, LineDrawData lineData,LineRenderData renderData)
        {
            // Path figures take priority; the point list is used only when no figures were
            // produced.
            if (lineData.pathFigures != null)
            {
                Draw(paras.drawer, lineData.pathFigures, lineData.startPoint, lineData.endPoint, renderData, paras.LayInfo);
            }
            else
            {
                //箭头特殊配置 //2020-1-15
                Draw(paras.drawer, lineData.ptList, lineData.startPoint, lineData.endPoint, renderData, paras.LayInfo);
            }
        }

        public static void DrawPolyLine(DrawingContext dc, Pen pen, List<Point> ptList)
        {
            // Fewer than two points draws nothing. Otherwise each neighbouring pair becomes a
            // separate segment, so 3 points give 2 segments whose round caps overlap at the joint.
            if (ptList.Count < 2)
            {
                return;
            }
            for (int i = 1; i < ptList.Count; i++)
            {
                dc.DrawLine(pen, ptList[i - 1], ptList[i]);
            }
        }

        protected static Brush ToBrush(string str)
        {
            // Parses strings such as "#8ABFF9" through WPF's ColorConverter.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(str));
        }

        #endregion RENDERING

        #region 拖拽
        protected virtual bool canDrug()
        {
            // Endpoints can be dragged only when the line has a node, the map uses free layout,
            // and the line type's entry is not marked isCenter. isInDragRect and DragStart both
            // depend on this.
            if (AttachedNode == null)
            {
                return false;
            }
            if (!Map.MapModel.isFreelayout)
            {
                return false;
            }

            if (BaseLineHelper.ShareInstance().getItem(LineType).isCenter)
            {
                return false;
            }

            return true;
        }

        #region 拖动大头针处理相关
        /// <summary>
        /// 拖动大头针对象
        /// </summary>
        public MindLineDragBase DragLine { get; protected set; }

        public void Remove()
        {
            // Only the helper's layer is removed here; DragLine itself stays assigned.
            if (DragLine != null)
            {
                DragLine.RemoveLayer();
            }
        }

        /// <summary>
        /// The base line cannot be deleted, and Delete does nothing. Subclasses may override both.
        /// </summary>
        public virtual bool canDelete()
        {
            return false;
        }

        public virtual void Delete(bool bDeleteData = true)
        {
        }

        /// <summary>
        /// 哪个端点在拖拽范围内
        /// </summary>
        public virtual LineSelectType isInDragRect(Point pt, string strFrom)
        {
            // The start square is tested first, so when both squares overlap on a short line, the
            // start end wins.
            if (canDrug())
            {
                if (this.StartPointRect.Contains(pt))
                {
                    return LineSelectType.Start;
                }
                if (this.EndPointRect.Contains(pt))
                {
                    return LineSelectType.End;
                }
            }
            return LineSelectType.None;
        }

        /// <summary>
        /// 开始拖拽节点
        /// </summary>
        public virtual bool DragStart(Point pt, ref Vector DragOffset, string strFrom = null)
        {
            // Whenever an endpoint square contains the point, DragLine must already exist. Select
            // creates it before calling this.
            if (!canDrug())
            {
                return false;
            }
            SelectedType = LineSelectType.None;

            if (this.StartPointRect.Contains(pt))
            {
                SelectedType = LineSelectType.Start;
                DragLine.DragStart(pt, strFrom);
                // The offset is measured from the grabbed endpoint: a press at (105,52) on a
                // StartPoint of (100,50) gives (5,2).
                DragOffset = pt - StartPoint;
                IsDargging = true;
                if (DebugLog)
                {
                }
                return true;
            }
            else
            {
                if (this.EndPointRect.Contains(pt))
                {
                    SelectedType = LineSelectType.End;
                    DragLine.DragStart(pt, strFrom);
                    DragOffset = pt - EndPoint;
                    IsDargging = true;
                    if (DebugLog)
                    {
                    }
                    return true;
                }
            }
            if (DebugLog)
            {
            }
            return false;
        }
        /// <summary>
        /// 拖拽节点
        /// </summary>
        public virtual bool DragMove(Point pt, string strFrom = null)
        {
            // Moves are ignored unless DragStart picked an end.
            if (SelectedType == LineSelectType.None)
            {
                return false;
            }
            if (DebugLog)
            {
            }
            return DragLine.DragMove(pt, strFrom);
        }

        /// <summary>
        /// 完成拖拽
        /// </summary>
        public virtual void DragEnd(Point pt)
        {
            if (SelectedType == LineSelectType.None)
            {
                return;
            }
            if (DebugLog)
            {
            }
            // The drop point is snapped to the nearest point in a node. That point becomes the
            // stored endpoint, and its position type is saved through the attached node as an
            // undoable change.
            NearestPointInNode near = DragLine.GetNearestPointInNode(pt);
            if (DebugLog)
            {
            }
            if (SelectedType == LineSelectType.Start)
            {
                StartPoint = near.ptInNode;
                AttachedNode.SetFrontLinePosWithUndo(this, near.typeInNode);
            }
            else if (SelectedType == LineSelectType.End)
            {
                EndPoint = near.ptInNode;
                AttachedNode.SetEndLinePosWithUndo(this, near.typeInNode);
            }
            // The helper is finished before the selection is cleared and the line redrawn, so the
            // redraw shows the snapped endpoint without drag state.
            DragLine.DragEnd(pt);
            SelectedType = LineSelectType.None;
            IsDargging = false;
            Render();
        }
        /// <summary>
        /// 完成拖拽
        /// </summary>
        public void DragCancel()
        {
            if (SelectedType == LineSelectType.None)
            {
                return;
            }
            if (DebugLog)
            {
            }
            // StartPoint and EndPoint are left unchanged; only the helper and the drag flags are
            // reset before the redraw.
            DragLine.DragCancel();
            SelectedType = LineSelectType.None;
            IsDargging = false;
            Render();
        }
        #endregion

        #endregion DRAG'N'DROP

        /// <summary>
        /// ET 自动匹配 AutoMatched      RevertToAumo    RevertToManu
        /// 自动模式变手动模式
        /// 实现流程图的连线变自动匹配
        /// （1、只修改前端的显示设计连线
        /// （2、修改后台数据，未修改节点中的数据，并非是将数据恢复成原来的状态，而是给数据一个标志未FALSE，当该连线修改时才将该连线置为TRUE
        /// </summary>
        /// <returns></returns>
        public void ClearOffset(bool bUndo = true)
        {
            // GetModel must return a model here, because its offSet is read straight away. A null
            // offSet means there is nothing to clear.
            FlowChartLineModel model = GetModel();
            if (model.offSet == null)
                return;
            // A list with fewer than 3 entries is dropped entirely. Otherwise a picked start
            // zeroes index 2, a picked end zeroes the last entry, so 5 entries clear index 4, and
            // no picked end drops the whole list.
            if (model.offSet.Count < 3)
            {
                model.offSet = null;
            }
            else
            {
                if (SelectedType == LineSelectType.Start)
                    model.offSet[2] = 0;
                else if (SelectedType == LineSelectType.End)
                {
                    var count = model.offSet.Count;
                    model.offSet[count - 1] = 0;
                }
                else
                    model.offSet = null;
            }

            if (AttachedNode != null)
            {
                // The changed model is written back through the attached node, either as an
                // undoable step or directly.
                if (bUndo)
                    AttachedNode.SetFlowLineDataWithUndo(model);
                else
                    AttachedNode.SetFlowLineData(model);
            }
        }
        /// <summary>
        /// 获取模型
        /// 如果是流程图，返回的是流程图数据
        /// 如果是思维导图，返回思维导图数据
        /// </summary>
        /// <returns></returns>
        public virtual FlowChartLineModel GetModel()
        {
           // The attached node returns the data it stores for this LineID.
           return AttachedNode.GetLineData(this.LineID);
        }

        public override string ToString()
        {
            // Produces text such as MindLine("node",-1,[x,y],[x,y]), using the node's own
            // ToString.
            return string.Format("{0}(\"{1}\",{2},[{3}],[{4}])",GetType().Name, AttachedNode, LineID, StartPoint, EndPoint);
        }
    }
}
