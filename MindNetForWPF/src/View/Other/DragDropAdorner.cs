/*
 * Draws a copy of the adorned element at the mouse cursor, over the system highlight brush, so a
 * dragged tab appears to follow the pointer.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// 选项卡拖放线框跟随鼠标移动
    /// </summary>
    public class DragDropAdorner : Adorner
    {
        private FrameworkElement mDraggedElement;

        public DragDropAdorner(UIElement parent) : base(parent)
        {
            // Keeps the drawing out of hit testing so it does not intercept mouse input or drop
            // targets under the cursor.
            IsHitTestVisible = false;
            mDraggedElement = parent as FrameworkElement;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (mDraggedElement != null)
            {
                Win32.POINT p = default(Win32.POINT);
                if (Win32.GetCursorPos(ref p))
                {
                    // GetCursorPos returns screen pixels, and PointFromScreen turns them into
                    // adorner coordinates. The copy's top-left corner therefore sits at the
                    // cursor, at the element's actual size.
                    Point r = this.PointFromScreen(new Point(p.X, p.Y));

                    Rect tabItemRect = new Rect(r.X, r.Y, mDraggedElement.ActualWidth, mDraggedElement.ActualHeight);
                    drawingContext.PushOpacity(1);
                    Brush bkBrush = mDraggedElement.TryFindResource(SystemColors.HighlightBrushKey) as Brush;
                    if (bkBrush != null)
                    {
                        drawingContext.DrawRectangle(bkBrush, new Pen(Brushes.Red, 0), tabItemRect);
                    }
                    drawingContext.DrawRectangle(
                        new VisualBrush(mDraggedElement),
                        new Pen(Brushes.Transparent, 0),
                        tabItemRect);
                    drawingContext.Pop();
                }
            }
        }
    }
}
