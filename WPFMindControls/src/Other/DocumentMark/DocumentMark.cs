/*
 * Draws a small black mark, either a filled ellipse or an outlined one, inside a Canvas. The mark
 * is rendered into one DrawingVisual, which a VisualHost child makes visible. The constructor
 * creates the visual, attaches it, stores the size and offset, widens the canvas by the offset and
 * renders once. Render is private and called only from the constructor, so changing MarkType
 * afterwards does not redraw.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFMindControls.Other.DocumentMark
{
    /// <summary>
    /// 文档状态标记
    /// </summary>
    public class DocumentMark : Canvas
    {
         private DrawingVisual _visual;
         private VisualHost _visualHost;
        public DocumentMarkType MarkType { get; set; }
        private double _markOffset;

        private Size _size;

        public DocumentMark(Size size, double markOffset, DocumentMarkType markType)
        {
            _visual = new DrawingVisual();
            // Must come after _visual is created, because the host registers that exact visual as
            // its child.
            LoadVisualElement();
            MarkType = markType;
            _size = size;
            _markOffset = markOffset;

            // The offset adds empty width to the right of the mark, e.g. size 10x10 with offset 4
            // gives a 14x10 canvas.
            Width = size.Width + markOffset;
            Height = size.Height;
            Render();

        }

        private void LoadVisualElement()
        {
            _visualHost = new VisualHost();
            _visualHost.Visuals = new List<Visual>();
            _visualHost.AddVisual(_visual);
            this.Children.Add(_visualHost);

        }




        private void Render()
        {
            Rect rectSize = new Rect(0,0,_size.Width, _size.Height);
            using (DrawingContext dc = _visual.RenderOpen())
            {

                // A transparent rectangle across the full width, offset included, so the drawing's
                // extent covers the whole control and not just the mark.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(rectSize.Location, new Size(_size.Width + _markOffset, _size.Height)));
                switch (MarkType)
                {
                    case DocumentMarkType.Circle:
                        // Corner radii of half the width and half the height turn the rectangle
                        // into an ellipse, e.g. 10x10 gives radii 5 and 5, a circle.
                        dc.DrawRoundedRectangle(Brushes.Black, null, rectSize, _size.Width / 2.0, _size.Height / 2.0);
                        break;
                    case DocumentMarkType.Ring:
                        dc.DrawRoundedRectangle(null, new Pen(Brushes.Black, 1), rectSize, _size.Width / 2.0, _size.Height / 2.0);
                        break;
                    default:
                        break;
                }


            }
        }
    }
}
