using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Globalization;

namespace WPFMindControls.PrintScreenshot
{
    /// <summary>
    /// Wraps a FlowDocument's paginator and adds a centred page number to each page, slightly
    /// compressing the page content vertically.
    /// </summary>
    class FlowDocumentPaginator : DocumentPaginator
    {
        #region MyResources

        //Documentpaginator that performs the actual pagination
        DocumentPaginator m_paginator;

        //PageCount from m_Paginator
        //we need this value later when querying the DocumentPaginator.PageCount
        //Simply returning the m_paginator.Pagecount in DocumentPaginator.PageCount will return -1
        //because the pages will be formatted in a worker thread, eventually changing the value from -1 to some thing else;
        int _pageCount;

        //We need the MediaSize when asked for GetPages
        Size _pageSize;

        //Constructor
        public FlowDocumentPaginator(FlowDocument flowDocument)
        {
            this.m_paginator = ((IDocumentPaginatorSource)flowDocument).DocumentPaginator;
            // Page count is computed up front and cached, because the wrapped count is -1 while
            // pages are still being formatted in the background.
            m_paginator.ComputePageCount();
            _pageCount = m_paginator.PageCount;
            _pageSize = new Size(flowDocument.PageWidth, flowDocument.PageHeight);
        }
        #endregion

        #region DocumentPaginator

        public override DocumentPage GetPage(int pageNumber)
        {
            try
            {
                /*
                 * We are going to create the following visual tree
                 * 
                 *  ContainerVisual
                 *      |----->ContainerVisual
                 *      |            |-->DocumentPage.Visual (Contains the hosted FlowDocument) 
                 *      |-->DrawingVisual which contains page number
                 */


                DocumentPage documentPage = m_paginator.GetPage(pageNumber);
                ContainerVisual root = new ContainerVisual();

                #region PageNumberVisual
                DrawingVisual pageNumberDrawingVisual = new DrawingVisual();
                // Create a DrawingContext to draw the page number at the bottom
                using (DrawingContext ctx = pageNumberDrawingVisual.RenderOpen())
                {
                    // pageNumber is zero-based, so the first page prints "- 1 -".
                    FormattedText formattedText = new FormattedText("- " + (pageNumber + 1) + " -", CultureInfo.CurrentCulture, FlowDirection.RightToLeft, new Typeface("Courier New"), 14.0, Brushes.Black);
                    // Centred in the content box, then shifted 45 units right, and placed 60 units
                    // above the page bottom.
                    Point point = new Point(documentPage.ContentBox.Left + Math.Round((documentPage.ContentBox.Width - formattedText.Width) / 2) + 45, _pageSize.Height - 60);
                    ctx.DrawText(formattedText, point);
                }


                #endregion

                #region FlowDocumentPage
                
                Visual fdPageVisual = documentPage.Visual;
                ContainerVisual fdPageContainer = new ContainerVisual();
                fdPageContainer.Children.Add(fdPageVisual);

                // Shrinks the page content to 98% of its height, leaving space at the bottom for
                // the page number.
                fdPageContainer.Transform = new MatrixTransform(1.0, 0, 0, 0.98, 0, 0d);

                #endregion

                root.Children.Add(fdPageContainer);
                root.Children.Add(pageNumberDrawingVisual);
                return new DocumentPage(root, documentPage.Size, documentPage.BleedBox, documentPage.ContentBox);


            }
            catch (Exception)
            {
                // Any failure while building the page returns null instead of throwing to the
                // print pipeline.
                return null;
            }
        }

        public override bool IsPageCountValid
        {
            // Always reports valid because the count was fully computed in the constructor.
            get { return true; }
        }

        public override int PageCount
        {
            get { return _pageCount; ; }
        }

        public override Size PageSize
        {
            get
            {
                return _pageSize;
            }

            set
            {
                _pageSize = value;
            }
        }

        public override IDocumentPaginatorSource Source
        {
            get { return null; }
        }

        #endregion

    }
}
