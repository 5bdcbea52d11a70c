/*
 * Drives the dragging of one end of a selected line onto one of the attached node's four sides.
 * DragStart records the line's ends and, through GetPointInNode, one anchor per side. DragMove
 * moves the selected end to the pointer, stores the closest anchor in Nearest and re-renders the
 * line, which leads to the Draw overloads. These redraw the dashed path, the anchor frame with its
 * squares, and both end squares. The selected end's square is drawn solid at the snap anchor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Business.Enum;
using Business.Base;
using WPFMindControls.Node;
using Infrastucture;
using WPFMindControls.Layout;


namespace WPFMindControls.Line
{
	public class MindLineDrag : MindLineDragBase
	{
		public MindLineDrag(MindLine line) : base(line)
		{
		}

		/// <summary>
		/// Compares squared lengths, which rank the same as true distances without a square root.
		/// For example, from (0,0) an anchor at (3,4) scores 25 and one at (1,1) scores 2, so (1,1)
		/// wins. Strict &lt; keeps the earlier of two equal anchors in Left, Top, Right, Bottom
		/// order. Index i reads both ListPointInNode and ListTypeInNode, so the two must list the
		/// same sides in the same order. With an empty list the result keeps its default values.
		/// </summary>
		public override NearestPointInNode GetNearestPointInNode(Point pt)
		{
			double mdistconer = Double.MaxValue;
			double dist = 0;
			NearestPointInNode found = new NearestPointInNode();

			for (int i = 0; i < ListPointInNode.Count; i++)
			{
				if (ListTypeInNode[i] == ExcludeTypeInNode)
					continue;
				Point ptinner = ListPointInNode[i].ptInNode;
				dist = (ptinner - pt).LengthSquared;
				if (dist < mdistconer)
				{
					mdistconer = dist;
					found.ptInNode = ptinner;
					found.typeInNode = ListTypeInNode[i];
					if (Line.DebugLog)
						MMLogger.Log(null, string.Format("见见 找到最近的点 index = {0} ,Point = [{1:f1},{2:f1}] - {3}", i, found.ptInNode.X, found.ptInNode.Y, this.Line.GetHashCode()));
				}
				else
				{
					if (Line.DebugLog)
						MMLogger.Log(null, string.Format("见见 丢弃的点 index = {0} ,Point = [{1:f1},{2:f1}] - {3}", i, ptinner.X, ptinner.Y, this.Line.GetHashCode()));
				}
			}

			return found;
		}

		/// <summary>
		/// Must run before DragMove, because the nearest-anchor search and the cap drawing both
		/// read the anchors built here.
		/// </summary>
		public override void DragStart(Point pt, string strFrom = null)
		{
			UpdatePointInNode();

			// Only a call without strFrom marks the drag as in progress, but every call refreshes
			// the anchors.
			if (String.IsNullOrEmpty(strFrom))
				IsDarging = true;

		}

		public override bool DragMove(Point pt, string strFrom = null)
		{
			if (!base.DragMove(pt, strFrom))
				return false;

			// 更新 线 （Draw 开头的 点)
			Nearest = GetNearestPointInNode(pt);

			// Only the selected end follows the pointer, and the other end keeps the value
			// recorded at DragStart. With no end selected, neither end moves but the line is still
			// re-rendered.
			if (Line.SelectedType == LineSelectType.Start)
				this.StartPoint = pt;
			else if (Line.SelectedType == LineSelectType.End)
				this.EndPoint = pt;

			// 重画线条

			Line.Render(new LineRenderData(1, true, true));
			return true;
		}


		/// <summary>
		/// ptInNode is where the line meets the given side. ptCapInNode is that point as adjusted
		/// by the layout helper when the root node's matching cap is an arrow; otherwise, or when
		/// the helper returns null, it equals ptInNode. Returns null unless Start or End is
		/// selected, which leaves the anchor list empty.
		/// </summary>
		protected override PointInNode GetPointInNode(PointInNodeType type)
		{
			// 请不要在拖拽线条的过程中 产生新的Constraint

			MindBaseNode n = Line.AttachedNode;
			Point startPoint = Line.StartPoint;
			Point endPoint = Line.EndPoint;

			PointInNode pts = null;
			if (this.Line.SelectedType == LineSelectType.Start)
			{
				pts = new PointInNode();

				startPoint = Layout.LinePointUtils.GetDrawingLineStartPoint(n, type);
				if (Line.DebugLog)
				{
					string strFrom = Layout.LinePointUtils.GetLinePosString("GetPointInNode", type, n.NodeModel.EndLinePos);
					Layout.LinePointUtils.LogNodeLine(n, startPoint, endPoint, "LinePointUtils", strFrom);
				}

				pts.ptInNode = startPoint;
				if (n.Map.RootNode.NodeModel.FrontLineCap == LineCapType.Arrow)
				{
					// The helper gets the candidate start together with the line's current end, so
					// the cap adjustment matches the line as it would look after snapping.
					Layout.LineDrawData dd = Line.AttachedNode.Map.LayoutHelper.LineData(this.Line, startPoint, endPoint);
					if (dd != null)
						startPoint = dd.startPoint;
				}
				pts.ptCapInNode = startPoint;

			}
			else if (this.Line.SelectedType == LineSelectType.End)
			{
				pts = new PointInNode();
				endPoint = Layout.LinePointUtils.GetDrawingLineEndPoint(n, type);
				if (Line.DebugLog)
				{
					string strFrom = Layout.LinePointUtils.GetLinePosString("GetPointInNode", n.NodeModel.FrontLinePos, type);
					Layout.LinePointUtils.LogNodeLine(n, startPoint, endPoint, "LinePointUtils", strFrom);
				}

				pts.ptInNode = endPoint;
				if (n.Map.RootNode.NodeModel.EndLineCap == LineCapType.Arrow)
				{
					Layout.LineDrawData dd = Line.AttachedNode.Map.LayoutHelper.LineData(this.Line, startPoint, endPoint);
					if (dd != null)
						endPoint = dd.endPoint;
				}
				pts.ptCapInNode = endPoint;
			}

			return pts;
		}

		/// <summary>
		/// Shapes are drawn in order and later ones cover earlier ones: first the dashed path, then
		/// the anchor frame and squares, then the two end squares.
		/// </summary>
		public override void Draw(DrawingContext dc, List<PathFigure> pathFigures, Point startPoint, Point endPoint, LineRenderData renderData, BaseLineInfo LayInfo, double capSize)
		{
			UpdateLayer();    // 创建 MindLineDrageLayerMap
			using (DrawingContext dc2 = RenderOpen())
			{
				// 再画出路径 (完全一样，只是会先清空内容)
				double thickness = Line.AttachedNode.Map.GetLineThicknessIndexValue(Line.AttachedNode, this.Line);
				// For example, a line thickness of 2 gives a 3-wide dashed pen.
				double backThickNess = thickness + 1;
				this._Draw(dc2, pathFigures, backThickNess, thickness);

				// 画出线条的 2个 (4个必然是一条线）两个点，形如 起点图标，终点箭头
				this._DrawCapRectAtPointInNode(dc2, LayInfo, capSize, Line.SelectColor, Brushes.White);

				this._DrawCapPoint(dc2, startPoint, endPoint, capSize, renderData, LayInfo);
			}
		}

		public override void Draw(DrawingContext dc, List<Point> ptList, Point startPoint, Point endPoint, LineRenderData renderData, BaseLineInfo LayInfo, double capSize)
		{
			UpdateLayer();    // 创建 MindLineDrageLayerMap

			using (DrawingContext dc2 = RenderOpen())
			{
				// 再画出路径 (完全一样，只是会先清空内容)
				double thickness = Line.AttachedNode.Map.GetLineThicknessIndexValue(Line.AttachedNode, this.Line);
				double backThickNess = thickness + 1;
				this._Draw(dc2, ptList, backThickNess, thickness);

				// 画出线条的 2个 (4个必然是一条线）两个点，形如 起点图标，终点箭头
				this._DrawCapRectAtPointInNode(dc2, LayInfo, capSize, Line.SelectColor, Brushes.White);

				this._DrawCapPoint(dc2, startPoint, endPoint, capSize, renderData, LayInfo);
			}

		}

		/// <summary>
		/// The selected end is drawn solid, with SelectColor as both fill and border, at the
		/// nearest anchor's cap point. The other end stays a hollow square at its given point. The
		/// index is the nearest side's integer value minus one, so that value must match the side's
		/// position in ListPointInNode, and Nearest must have been set by DragMove.
		/// </summary>
		protected override void _DrawCapPoint(DrawingContext dc, Point startPoint, Point endPoint, double capSize, LineRenderData renderData, BaseLineInfo LayInfo)
		{
			if (LayInfo != null && LayInfo.isCenter)
				return;
			//自由模式和标准模式，连接线的绘制无明线顶点
			if (!Line.AttachedNode.Map.MapModel.isFreelayout)
				return;

			Brush bgBrush = Line.SelectColor;

			// 如果选择了 2号点（线的起点头像），则 顶点画在 线的起点头像上
			if (Line.SelectedType == LineSelectType.Start)
				this._DrawCapRectAtPoint(dc, ListPointInNode[(int)this.Nearest.typeInNode - 1].ptCapInNode, capSize, bgBrush, bgBrush, "_DrawCapPoint");
			else
				this._DrawCapRectAtPoint(dc, startPoint, capSize, bgBrush, Brushes.White, "_DrawCapPoint");

			// 如果选择了 4号点（线的 3号节点的终点箭头）则 在 线的终点画顶点
			if (Line.SelectedType == LineSelectType.End)
				this._DrawCapRectAtPoint(dc, ListPointInNode[(int)this.Nearest.typeInNode - 1].ptCapInNode, capSize, bgBrush, bgBrush, "_DrawCapPoint");
			else
				this._DrawCapRectAtPoint(dc, endPoint, capSize, bgBrush, Brushes.White, "_DrawCapPoint");
		}

	}

}
