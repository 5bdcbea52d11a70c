/*
 * Presents a DrawingVisual as a one-page document for the XPS writer. The page is sized to the
 * visual's content bounds, so the whole drawing lands on that one page.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using WPFMindControls.Map;
using Common;

namespace WPFMindControls.PrintScreenshot
{
    public class MapXpsDocumentPaginator : DocumentPaginator
    {
        MindMap _map = null;
        private Size _pageSize;
        DrawingVisual _drawingVisual;


        /// <summary>
        /// 
        /// </summary>
        /// <param name="drawingVisual"></param>
        /// <param name="map"></param>
        public MapXpsDocumentPaginator(DrawingVisual drawingVisual, MindMap map)
        {
            _map = map;
            _drawingVisual = drawingVisual;
            // The page size is taken from the content bounds at construction and changes
            // afterwards only through the PageSize setter.
            _pageSize = drawingVisual.ContentBounds.Size;
        }



        public override DocumentPage GetPage(int pageNumber)
        {
            var rectSize = new Rect(0, 0, _pageSize.Width, _pageSize.Height);
            // Every request, whatever the number, returns the same visual, with bleed and content
            // boxes equal to the full page rectangle at the origin.
            return new DocumentPage(_drawingVisual, this._pageSize, rectSize, rectSize);
        }

        public override bool IsPageCountValid
        {
            get
            {
                // The count is fixed, so the writer can treat PageCount as final.
                return true;
            }
        }

        public override int PageCount
        {
            get
            {
                return 1;
            }
        }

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

        public override IDocumentPaginatorSource Source
        {
            get
            {
                return null;
            }
        }
    }
}
