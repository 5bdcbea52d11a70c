/*
 * Wraps a drag visual in a layer object whose Add and Remove put it into, and take it out of, the
 * map's visual list or the map's line list, chosen once per line type by CreateLayer. The drag
 * object keeps one layer and must Remove it before creating a replacement.
 */
using Business.Enum;

namespace WPFMindControls.Line
{
	/// <summary>
	/// Decides where the drag visual is hosted: line types with centered info go to the line
	/// collection, all others to the map visuals.
	/// </summary>
	public class MindLineDragLayer
	{
		protected readonly MindLineDragBase DragLine;
		/// <summary>
		/// Kept so the drag object can tell whether the line type changed and the layer must be
		/// rebuilt.
		/// </summary>
		public readonly MMLineType LineType = MMLineType.Default;

		public MindLineDragLayer(MindLineDragBase dragLine, MMLineType lineType)
		{
			this.DragLine = dragLine;
			this.LineType = lineType;
		}

		public virtual void Add() 
		{ 
		
		}

		public virtual void Remove() 
		{
		
		}

		public static MindLineDragLayer CreateLayer(MindLineDragBase dragLine, MMLineType lineType)
		{
			// A type without info counts as not centered and gets the map-visual layer.
			Layout.BaseLineInfo info = Layout.BaseLineHelper.ShareInstance().getItem(lineType);
			if (info != null && info.isCenter)
				return new MindLineDragLayerLine(dragLine, lineType);
			else
				return new MindLineDragLayerMap(dragLine, lineType);
		}
	}

	class MindLineDragLayerMap : MindLineDragLayer
	{
		public MindLineDragLayerMap(MindLineDragBase dragLine, MMLineType lineType)
			: base(dragLine, lineType)
		{

		}

		public override void Add()
		{
			DragLine.Line.AttachedNode.Map.AddVisual(DragLine);
		}

		public override void Remove()
		{
			DragLine.Line.AttachedNode.Map.RemoveVisual(DragLine);
		}
	}

	class MindLineDragLayerLine : MindLineDragLayer
	{
		public MindLineDragLayerLine(MindLineDragBase dragLine, MMLineType lineType)
			: base(dragLine, lineType)
		{

		}

		public override void Add()
		{
			DragLine.Line.AttachedNode.Map.AddLine(DragLine);
		}

		public override void Remove()
		{
			DragLine.Line.AttachedNode.Map.RemoveLine(DragLine);
		}
	}
}
