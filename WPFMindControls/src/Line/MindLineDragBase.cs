/*
 * Holds the state and drawing helpers that line-drag objects share. A drag object keeps the line
 * it edits, one MindLineDragLayer chosen by the line type, copies of the line's ends and one
 * anchor per node side. The anchors are built by the subclass's GetPointInNode in Left, Top,
 * Right, Bottom order. Drawing produces paths only while the line is selected. The anchor frame is
 * drawn only in free layout, with a side selected and all four anchors present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Business.Enum;

using WPFMindControls.Visualize;

using Business.BusinessModel.Model;
using WPFMindControls.Line;
using Business.Base;
using Infrastucture;
using WPFMindControls.Layout;
using WPFMindControls.Node;

namespace WPFMindControls.Line
{
	public class PointInNode
	{
		/// <summary>
		/// Both points stay at (-1,-1) until GetPointInNode fills them.
		/// </summary>
		public Point ptInNode = new Point(-1, -1);
		public Point ptCapInNode = new Point(-1, -1);
	};

	public class NearestPointInNode
	{
		public Point ptInNode;
		public PointInNodeType typeInNode;
		/// <summary>
		/// Only the side is reset; ptInNode keeps its last value.
		/// </summary>
		public void Clear()
		{
			typeInNode = PointInNodeType.eNone;
		}
		public override string ToString()
		{
			return String.Format("ptInNode:[{0},{1}],typeInNode:{2}", (int)ptInNode.X, (int)ptInNode.Y, typeInNode);
		}
	}
	public class MindLineDragBase : MindVisual
	{
		/// <summary>
		/// The order matters: anchor i comes from entry i, and the anchor frame reads X from
		/// entries 0 and 2 and Y from entries 1 and 3.
		/// </summary>
		public static readonly List<PointInNodeType> ListTypeInNode = new List<PointInNodeType> {
			PointInNodeType.eLeft,
			PointInNodeType.eTop,
			PointInNodeType.eRight,
			PointInNodeType.eBottom
		};
		public MindLine Line { get; protected set; }
		protected readonly double PenWidth = 2.0;

		private MindLineDragLayer Layer;

		public bool IsDarging { get; protected set; }

		public Point StartPoint { get; set; }
		public Point EndPoint { get; set; }
		public NearestPointInNode Nearest;
		protected PointInNodeType ExcludeTypeInNode;

		protected List<PointInNode> ListPointInNode = new List<PointInNode>();

		public MindLineDragBase(MindLine line)
		{
			Line = line;
			UpdateLayer();
		}

		/// <summary>
		/// Creates the layer on first use and replaces it only when the line type has changed. The
		/// old layer is removed before the new one is added, so only one layer is added at a time.
		/// The constructor calls this, so Layer is set from construction on.
		/// </summary>
		protected void UpdateLayer()
		{
			MMLineType lineType = Line.LineType;
			if (Layer == null)
			{
				Layer = MindLineDragLayer.CreateLayer(this, lineType);
				Layer.Add();
			}
			else
			{
				if (Layer.LineType == lineType)
					return;
				Layer.Remove();

				Layer = MindLineDragLayer.CreateLayer(this, lineType);
				Layer.Add();
			}
		}

		/// <summary>
		/// The reference is kept after removal, so a later UpdateLayer with an unchanged line type
		/// returns without adding the layer again.
		/// </summary>
		public void RemoveLayer()
		{
			if (Layer != null)
				Layer.Remove();
		}

		public void UnSelect()
		{
			if (Layer != null)
				Layer.Remove();
		}

		/// <summary>
		/// The copies and anchors built here stay fixed for the whole drag. Null anchors are
		/// skipped, so the list can hold fewer than four, and then the anchor frame is not drawn.
		/// </summary>
		protected void UpdatePointInNode()
		{
			// 开始拖拽，更新基本数据
			// 每次开始拖拽，线条的 StartPoint/EndPoint , CapStartPoint/CapEndPoint 保持不变化
			StartPoint = Line.StartPoint;
			EndPoint = Line.EndPoint;

			ListPointInNode.Clear();
			PointInNode pin;
			foreach (PointInNodeType type in ListTypeInNode)
			{
				pin = GetPointInNode(type);
				if (pin != null)
					ListPointInNode.Add(pin);
			}
			ExcludeTypeInNode = PointInNodeType.eNone;

			if (Line.DebugLog)
				DumpPointInNodeString("DragLine()");
		}

		protected void DumpPointInNodeString(string strTitle = null)
		{
			if (strTitle == null)
				strTitle = "";

			if (Line.SelectedType == LineSelectType.Start)
			{
				MindBaseNode n = Line.AttachedNode.ParentNode;
			}

			for (int i = 0; i < ListTypeInNode.Count; i++)
			{
			}
		}

		protected virtual PointInNode GetPointInNode(PointInNodeType type)
		{
			return null;
		}

		public virtual void Draw(DrawingContext dc, List<PathFigure> pathFigures, Point startPoint, Point endPoint, LineRenderData renderData, BaseLineInfo LayInfo, double capSize)
		{
		}

		public virtual void Draw(DrawingContext dc, List<Point> ptList, Point startPoint, Point endPoint, LineRenderData renderData, BaseLineInfo LayInfo, double capSize)
		{
		}

		public virtual void DragStart(Point pt, string strFrom = null)
		{

		}

		public virtual bool DragMove(Point pt, string strFrom = null)
		{
			return true;
		}

		/// <summary>
		/// Only clears the drag flag.
		/// </summary>
		public virtual void DragEnd(Point pt)
		{
			IsDarging = false;
		}

		public virtual void DragCancel()
		{
			IsDarging = false;
		}

		public virtual NearestPointInNode GetNearestPointInNode(Point pt)
		{
			return null;
		}

		/// <summary>
		/// Returns null when the line is not selected, so _Draw then draws nothing. WPF dash
		/// lengths are multiples of the pen width, so {2, 4} at width 3 gives 6-unit dashes and
		/// 12-unit gaps.
		/// </summary>
		protected Pen GetPen(double backThickNess, bool bDash = true)
		{
			Pen pen = null;
			// 选中线条画VisualLayer.DrawingVisual
			if (Line.Selected)
			{
				pen = new Pen(Line.SelectColor, backThickNess);
				if (bDash)
					pen.DashStyle = new DashStyle(new List<double> { 2.0, 4.0 }, 0);
			}
			return pen;
		}
		protected void _Draw(DrawingContext dc, List<PathFigure> pathFigures, double backThickNess, double thickness)
		{
			// 我的工作重点：给线条设置properties
			Pen pen = GetPen(backThickNess);
			if (pen != null)
			{
				pen.StartLineCap = System.Windows.Media.PenLineCap.Round;
				pen.EndLineCap = System.Windows.Media.PenLineCap.Round;
				dc.DrawGeometry(null, pen, new PathGeometry(pathFigures));
			}
		}

		protected void _Draw(DrawingContext dc, List<Point> ptList, double backThickNess, double thickness)
		{
			// 我的工作重点：给线条设置properties
			Pen pen = GetPen(backThickNess);

			if (pen != null)
			{
				pen.StartLineCap = System.Windows.Media.PenLineCap.Round;
				pen.EndLineCap = System.Windows.Media.PenLineCap.Round;

				MindLine.DrawPolyLine(dc, pen, ptList);
			}
		}

		/// <summary>
		/// Draws a square of side 2 × capSize centred on the point, then a second square inset by
		/// PenWidth, which leaves a 2-unit border in brushBg. For example, capSize 5 at (100,100)
		/// gives (95,95,10,10) and (97,97,6,6).
		/// </summary>
		protected void _DrawCapRectAtPoint(DrawingContext dc, Point startPoint, double capSize, Brush brushBg, Brush brushFg, string strFrom)
		{
			if (Line.DebugLog)
				string.Format("MindLineDrag._DrawCapRectAtPoint(Point:[{0},{1}],capSize:{2}) - {3}", (int)startPoint.X, (int)startPoint.Y, capSize, strFrom);

			Rect cap = new Rect(startPoint.X - capSize, startPoint.Y - capSize, capSize * 2, capSize * 2);
			double penWidth = PenWidth;
			Rect capContent = cap;
			capContent.Inflate(-penWidth, -penWidth);
			dc.DrawRectangle(brushBg, null, cap);
			dc.DrawRectangle(brushFg, null, capContent);
		}


		/// <summary>
		/// Draws both ends as hollow squares. Nothing is drawn for centred layouts or outside free
		/// layout.
		/// </summary>
		protected virtual void _DrawCapPoint(DrawingContext dc, Point startPoint, Point endPoint, double capSize, LineRenderData renderData, BaseLineInfo LayInfo)
		{
			if (LayInfo != null && LayInfo.isCenter)
				return;

			//自由模式和标准模式，连接线的绘制无明线顶点
			if (!this.Line.AttachedNode.Map.MapModel.isFreelayout)
				return;

			// 有含义的绘图（决定Layer2的含义）
			Brush bgBrush = Line.SelectColor;

			// 绘制 (Layer 2 的) 线条(该线条的 新起始头像 的新点 和 终点箭头的新点（
			this._DrawCapRectAtPoint(dc, startPoint, capSize, bgBrush, Brushes.White, "_DrawCapPoint");
			this._DrawCapRectAtPoint(dc, endPoint, capSize, bgBrush, Brushes.White, "_DrawCapPoint");
		}

		/// <summary>
		/// Left and right come from the X of the first and third cap points, and top and bottom
		/// from the Y of the second and fourth. For example, caps at (10,50), (60,20), (110,50) and
		/// (60,80) give a frame at (10,20) sized 100 × 60. The frame is closed by repeating
		/// TopLeft, and then every cap point gets a square.
		/// </summary>
		protected void _DrawCapRectAtPointInNode(DrawingContext dc, BaseLineInfo LayInfo, double capSize, Brush brushBg, Brush brushFg)
		{
			if (LayInfo != null && LayInfo.isCenter)
				return;

			// 选择 为 空，就不绘制
			if (Line.SelectedType == LineSelectType.None)
				return;

			//自由模式和标准模式，连接线的绘制无明线顶点
			if (!this.Line.AttachedNode.Map.MapModel.isFreelayout)
				return;

			// The fixed indices below need all four sides present.
			if (ListPointInNode.Count < 4)
				return;

			//form left to right
			double left = ListPointInNode[0].ptCapInNode.X;
			double top = ListPointInNode[1].ptCapInNode.Y;
			double right = ListPointInNode[2].ptCapInNode.X;
			double bottom = ListPointInNode[3].ptCapInNode.Y;

			//form graph port lines
			Rect recBound = new Rect(left, top, right - left, bottom - top);
			List<Point> pt4 = new List<Point>();
			pt4.Add(recBound.TopLeft);
			pt4.Add(recBound.TopRight);
			pt4.Add(recBound.BottomRight);
			pt4.Add(recBound.BottomLeft);
			pt4.Add(recBound.TopLeft);
			Pen pen = GetPen(PenWidth);
			MindLine.DrawPolyLine(dc, pen, pt4);

			Brush bgBrush = Line.SelectColor;
			foreach (PointInNode pt in ListPointInNode)
			{
				this._DrawCapRectAtPoint(dc, pt.ptCapInNode, capSize, bgBrush, Brushes.White, "_DrawCapRectAtPointInNode");
			}
		}
	}
}
