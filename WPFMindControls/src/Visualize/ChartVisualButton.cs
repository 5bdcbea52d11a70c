/*
 * Draws a small glyph button around a flow-chart node and, when a create-node button gains hover,
 * opens the shared popup next to the control frame. Hover state is kept in IsOnHover, and each
 * change re-renders the button and may trigger the popup. The popup position depends on Orient and
 * on the manager's ChartControlFrame. A choice made in the popup is passed back to the map
 * together with this button. CtrlMgr must be set before hover can show a popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFMindControls.FlowChart;
using WPFMindControls.Map;
using WPFMindControls.Other.FlowChartPopup;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace WPFMindControls.Visualize
{
    public class ChartVisualButton : VisualButton
    {
        private bool _isOnHover = false;
        public double Angle { get; set; }

        public Vector RelativeOffset { get; set; }
        public ChartButtonType ButtonType { get; set; }
        public FlowOrientation Orient { get; set; }
        private int popGap = 5;
        //箭头蓝色背景 Color #1890FF 0.47
        public static readonly Brush DefaultBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#771890FF"));
        public static readonly Brush DefaultHoverBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1890FF"));

        public FlowChartCtrlManager CtrlMgr;
        private FlowChartPopup.BtnClickHandler clickEvent;
        /// <summary>
        /// Without an explicit colour the button falls back to the shared default and hover
        /// brushes; Size is then set to 14 x 8 after the base constructor has run.
        /// </summary>
        public ChartVisualButton(FlowChartCtrlManager ctrlMgr,Rect frame = new Rect(),Brush renderColor = null) : base(frame,renderColor,false)
        {
            if(renderColor == null)
            {
                RenderBrush = DefaultBrush;
                HoverBrush = DefaultHoverBrush;
            }
            CtrlMgr = ctrlMgr;
            Size = new Size(14, 8);
        }
        /// <summary>
        /// 是否mouse是否停留在按钮上
        /// </summary>
        public bool IsOnHover
        {
            get => _isOnHover;
            set
            {
                // Only a real change notifies, so repeated hover updates neither reopen the popup
                // nor redraw.
                if (_isOnHover != value)
                {
                    _isOnHover = value;
                    OnHoverPropertyChanged();
                }
            }
        }
        /// <summary>
        /// 清除选中标记
        /// </summary>
        public void ClearHoverState()
        {
            if (_isOnHover)
            {
                IsOnHover = false;
            }
        }
        
        /// <summary>
        /// With bRender false the visual is opened and closed empty, which clears it. Otherwise
        /// nothing is drawn unless DefaultGeometry is set, and CheckedGeometry replaces it while
        /// IsCheck is true.
        /// </summary>
        public override void Render(bool bRender = true)
        {
            if (!bRender)
            {
                using (var dc = RenderOpen())
                {
                }

                return;
            }

            using (var dc = RenderOpen())
            {
                Brush finalBrush = RenderBrush;
                if (IsOnHover)
                {
                    finalBrush = HoverBrush;
                }
                if (DefaultGeometry != null)
                {
                    var finalGeometry = DefaultGeometry;
                    if (IsCheck && CheckedGeometry != null)
                    {
                        finalGeometry = CheckedGeometry;
                    }

                    if (BorderBrush != null)
                    {
                        var pen = new Pen(BorderBrush, 1);
                    }

                    // The glyph is scaled uniformly to the button width: a geometry 28 wide with
                    // Size.Width 14 gives scale 0.5.
                    var scale = Size.Width / finalGeometry.Bounds.Width;
                    Point finalLocation = new Point();
                    finalLocation.X = Location.X + RelativeOffset.X;
                    finalLocation.Y = Location.Y + RelativeOffset.Y;
                    // Transforms stack in order, so the glyph is moved to Location plus
                    // RelativeOffset, rotated by Angle degrees about that point, then scaled.
                    dc.PushTransform(new TranslateTransform(finalLocation.X, finalLocation.Y));
                    dc.PushTransform(new RotateTransform(Angle));

                    Rect newFrame = new Rect(Size);
                    // A transparent rectangle 2 units larger on every side is drawn so the visual
                    // registers hits around the glyph, not only on its strokes.
                    newFrame.Inflate(2, 2);
                    dc.DrawRectangle(Brushes.Transparent, null, newFrame);
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.DrawGeometry(finalBrush, new Pen(finalBrush, 1), finalGeometry);
                }
            }
        }
        private void OnHoverPropertyChanged()
        {
            // Only entering hover on a CreateNode button opens the popup; leaving hover just
            // redraws.
            if (_isOnHover && ButtonType == ChartButtonType.CreateNode)
            {
                ChartPanelPop();
            }

            Render();
        }

        private void ChartPanelPop()
        {
            if (CtrlMgr != null)
            {
                MindMap mindMap = CtrlMgr.Map;
                Point point = GetPopupPosition();
                // Removing before adding keeps exactly one copy of the handler in the delegate,
                // however often hover is re-entered.
                this.clickEvent -= ClickEventHandler;
                this.clickEvent += ClickEventHandler;
                FlowChartPopup.SharedInstance.ShowInPosition(mindMap, point,clickEvent);
            }
        }
        /// <summary>
        /// Places the popup outside the control frame on the side given by Orient, popGap units
        /// away and centred on that side; for example, Right with frame.Right 200, Center.Y 100 and
        /// a popup 60 high gives (205, 70). Left and Right set the popup's orientation to vertical
        /// before popup.Size is read, while Top and Bottom set it to horizontal. Any other Orient
        /// value returns (0, 0).
        /// </summary>
        private Point GetPopupPosition()
        {
            Point point = new Point();
            var sourceNode = CtrlMgr.CurrentNode;
            FlowChartPopup popup = FlowChartPopup.SharedInstance;
            if (Orient == FlowOrientation.Left || Orient == FlowOrientation.Right)
            {
                popup.SetPopOrient(Orientation.Vertical);
            }
            else
            {
                popup.SetPopOrient(Orientation.Horizontal);
            }
            Size panelSize = popup.Size;
            ControlFrame frame = CtrlMgr.ChartControlFrame;
            switch (Orient)
            {
                case FlowOrientation.Left:
                    point = new Point(frame.Left - panelSize.Width - popGap, frame.Center.Y - panelSize.Height / 2);
                    break;
                case FlowOrientation.Top:
                    point = new Point(frame.Center.X - panelSize.Width / 2, frame.Top - panelSize.Height - popGap);
                    break;
                case FlowOrientation.Right:
                    point = new Point(frame.Right + popGap, frame.Center.Y - panelSize.Height / 2);
                    break;
                case FlowOrientation.Bottom:
                    point = new Point(frame.Center.X - panelSize.Width / 2, frame.Bottom + popGap);
                    break;
            }
            return point;
        }
        /// <summary>
        /// Forwards the border type chosen in the popup to the map, with this button as the sender.
        /// </summary>
        private void ClickEventHandler(Business.Enum.MMBorderType border)
        {
            CtrlMgr.Map.ClickAtFlowChartButtonUp(this, border);
        }
    }
}
