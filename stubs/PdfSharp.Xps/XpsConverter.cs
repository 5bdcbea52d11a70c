// Stand-in for PdfSharp.Xps (the XPS-to-PDF converter of PDFsharp 1.x), the one call the map export makes.
// Each fixed page of the chosen document is rendered to a bitmap and written by PDFsharp 6 as one PDF page
// of the same size, so the PDF shows the pages as images (text is not searchable).
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        // Pages are rendered at twice the screen resolution, less for very large pages.
        private const double Dpi = 192;
        private const double MaxPixels = 40000000;

        /// <summary>
        /// Writes document docIndex of the XPS document to pdfFileName, one PDF page per fixed page.
        /// Must run on a WPF (STA) thread.
        /// </summary>
        public static void Convert(XpsDocument xpsDocument, string pdfFileName, int docIndex)
        {
            FixedDocumentSequence sequence = xpsDocument.GetFixedDocumentSequence();
            FixedDocument document = sequence.References[docIndex].GetDocument(false);
            using (PdfDocument pdf = new PdfDocument())
            {
                foreach (PageContent content in document.Pages)
                {
                    FixedPage page = content.GetPageRoot(false);
                    Size size = new Size(page.Width, page.Height);
                    page.Measure(size);
                    page.Arrange(new Rect(size));
                    page.UpdateLayout();

                    double scale = Math.Min(Dpi / 96, Math.Sqrt(MaxPixels / Math.Max(1, size.Width * size.Height)));
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(size.Width * scale)),
                        Math.Max(1, (int)Math.Ceiling(size.Height * scale)), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                    bitmap.Render(page);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    MemoryStream png = new MemoryStream();
                    encoder.Save(png);
                    png.Position = 0;

                    // WPF units are 1/96 inch, PDF points 1/72 inch.
                    PdfPage pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(size.Width * 72 / 96);
                    pdfPage.Height = XUnit.FromPoint(size.Height * 72 / 96);
                    // The image stays open until the document is saved.
                    using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage))
                    {
                        graphics.DrawImage(XImage.FromStream(png), 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                    }
                }
                pdf.Save(pdfFileName);
            }
        }
    }
}
