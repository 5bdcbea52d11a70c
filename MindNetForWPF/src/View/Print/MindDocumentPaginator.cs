/*
 * Prints a list of drawings one per page, at the A4 size of the default print queue. The
 * constructor fixes the page count and looks up the A4 dimensions. GetPage turns landscape
 * drawings upright with a 90° rotation, scales each drawing to fit the page while keeping its
 * aspect ratio, and centres it. The paginator has no source document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MindNetForWPF.View.Print
{
    public class MindDocumentPaginator : DocumentPaginator
    {
        /// <summary>
        /// Fixed at construction from the list count, and IsPageCountValid is always true, so
        /// printing asks only for pages 0 to count-1.
        /// </summary>
        private int _pageCount;
        private Size _pageSize;
        private List<DrawingVisual> _images = new List<DrawingVisual>();

        public MindDocumentPaginator(List<DrawingVisual> visuals)
        {
            // A null list leaves the empty default list, which gives zero pages.
            if (visuals != null) _images = visuals;
            _pageCount = _images.Count;
            // Looks up the ISO A4 entry among the default queue's media sizes; if none is found,
            // _pageSize stays 0 by 0 until the PageSize setter is used.
            var pmc = System.Printing.LocalPrintServer.GetDefaultPrintQueue().GetPrintCapabilities()
                      .PageMediaSizeCapability.FirstOrDefault(
                          x => x.PageMediaSizeName == System.Printing.PageMediaSizeName.ISOA4);
            //将图片打印到A4纸大小
            if (pmc != null) _pageSize = new Size(pmc.Width.Value, pmc.Height.Value);
        }
        public override DocumentPage GetPage(int pageNumber)
        {
            // Out-of-range page numbers return null rather than throwing.
            if (pageNumber < 0 || pageNumber >= this._images.Count)
            {
                return null;
            }
            DrawingVisual visual = this._images[pageNumber];
            var imgSize = visual.ContentBounds.Size;
            var imgWith = imgSize.Width;
            var imgHeight = imgSize.Height;
            TransformGroup tg = new TransformGroup();
            // Only drawings wider than tall are rotated; square and portrait drawings print as
            // drawn.
            if (imgSize.Width > imgSize.Height)
            {
                //旋转90°
                var offset = imgSize.Width - imgSize.Height;
                DrawingVisual visual2 = new DrawingVisual();
                using (DrawingContext dc = visual2.RenderOpen())
                {
                    //简单应用 宽高相等
                    var rotateTransform = new RotateTransform(90, imgSize.Height / 2, imgSize.Height / 2);
                    // Turning 90° about (h/2, h/2) maps a point (x, y) to (h - y, x), so content
                    // spanning 0..w by 0..h lands on 0..h by 0..w; for a 300 by 200 drawing the
                    // new bounds are 200 by 300.
                    dc.PushTransform(rotateTransform);
                    dc.DrawDrawing(visual.Drawing);
                    dc.Close();
                }
                visual = visual2;
                // The size is read again from the rotated visual so that scaling uses the swapped
                // width and height.
                imgSize = visual.ContentBounds.Size;
                imgWith = imgSize.Width;
                imgHeight = imgSize.Height;
            }
            //页面缩放系数比
            double scale = Math.Min(this._pageSize.Width / imgWith, this._pageSize.Height / imgHeight);
            // The smaller ratio fits the whole drawing and keeps its aspect ratio: on an 800 by
            // 1100 page, a 400 by 1000 drawing gets min(2, 1.1) = 1.1 and becomes 440 by 1100.
            tg.Children.Add(new ScaleTransform(scale, scale));
            //x偏移量(居中)
            double tx = (this._pageSize.Width - imgWith * scale) / 2.0;
            // y 偏移量
            double ty = (this._pageSize.Height - imgHeight * scale) / 2.0;
            // Added after the scale, so the offset is in page units; in the example tx = (800 -
            // 440) / 2 = 180 and ty = 0, which centres the drawing horizontally.
            tg.Children.Add(new TranslateTransform(tx, ty));
            // Assigned to the visual itself, replacing any transform left by an earlier call for
            // the same page.
            visual.Transform = tg;
            // The page, bleed and content boxes all equal the full page size.
            return new DocumentPage(visual, this._pageSize, new Rect(this._pageSize), new Rect(this._pageSize));
        }

        public override bool IsPageCountValid { get { return true; } }
        public override int PageCount { get { return this._pageCount; } }
        public override Size PageSize
        {
            get
            {
                return this._pageSize;
            }
            set
            {
                this._pageSize = value;
            }
        }
        public override IDocumentPaginatorSource Source { get { return null; } }
    }
}
