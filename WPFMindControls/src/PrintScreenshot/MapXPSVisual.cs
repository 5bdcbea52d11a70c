/*
 * Wraps a DrawingVisual in an element so it can sit on a Canvas inside a FixedPage. The canvas
 * takes its size from the visual's content bounds.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using WPFMindControls.Map;
using Common;

namespace WPFMindControls.PrintScreenshot
{
    public class VisualHost : UIElement
    {
        public Visual Visual { set; get; }
        protected override int VisualChildrenCount
        {
            get
            {
                // Reports one child when a visual is set and none otherwise; GetVisualChild
                // ignores the index.
                if (this.Visual == null)
                {
                    return 0;
                }
                return 1;
            }
        }
        protected override Visual GetVisualChild(int index)
        {
            return this.Visual;
        }
    }

    public class MapXpsCanvas : Canvas
    {
        public MapXpsCanvas(DrawingVisual drawingVisual)
        {
            //放入视图
            VisualHost vh = new VisualHost
            {
                Visual = drawingVisual,
            };
            Children.Add(vh);

            //控件大小
            this.Width = drawingVisual.ContentBounds.Size.Width;
            this.Height = drawingVisual.ContentBounds.Size.Height;
        }
    }

}
