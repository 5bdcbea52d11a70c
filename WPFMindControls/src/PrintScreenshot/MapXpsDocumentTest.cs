/*
 * Static export helpers for trying out XPS and PDF output. Most public methods show a save dialog,
 * pass the confirmed path to a protected worker of the same name, and then open the file. The
 * workers build a sample drawing, a FixedDocument whose single page holds the given DrawingVisual
 * through MapXpsCanvas, or a sample text page, and write it with an XpsDocumentWriter. The PDF
 * worker writes its XPS into an in-memory package registered in PackageStore and converts it with
 * PdfSharp, as MapXPSDocument.ExportPDF does.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Common;
using Microsoft.Win32;
using WPFMindControls.Map;
using PdfSharp.Xps;

namespace WPFMindControls.PrintScreenshot
{

    public class MapXpsDocumentTest
    {
        public static void SaveDrawingVisualToXPS()
        {
            var doc = new SaveFileDialog();
            // The default name is MyFile followed by the current day, month, year, hour, minute
            // and second as digits. The extension comes from DefaultExt.
            doc.FileName = string.Format("MyFile{0:ddMMyyyyHHmmss}", DateTime.Now);
            doc.DefaultExt = ".xps";
            doc.Filter = "XPS Documents (.xps)|*.xps";

            // Show save file dialog box
            bool? result = doc.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = doc.FileName;

                // ShowDialog returns false or null when cancelled, so only an explicit true
                // reaches here.
                SaveDrawingVisualToXPS(fileName);

                //查看
                Common.Utils.OpenFile(fileName);
            }
        }

        /// <summary>
        /// 保存DrawingVisual
        /// </summary>
        /// <param name="fileName"></param>
        protected static void SaveDrawingVisualToXPS(string fileName)
        {
            // Create the DrawingVisual.
            var drawingVisual = new DrawingVisual();
            // The drawing is built in a DrawingContext, and its content is committed to the visual
            // only when the context is closed.
            var drawingContext = drawingVisual.RenderOpen();
            Pen penBlue = new Pen(Brushes.Blue, 1);
            // Draws a yellow 800 by 1000 rectangle offset by 10, then a half-transparent magenta
            // ellipse centred at 400,500 with radii 300 and 200. The ellipse stays inside the
            // rectangle.
            drawingContext.DrawRectangle(Brushes.Yellow, penBlue,
              new Rect(10, 10, 800, 1000));
            //Create brushes use to draw ellipse.
            Brush brush = new SolidColorBrush(Color.FromArgb(128, 255, 0, 255));
            Pen pen = new Pen(Brushes.Black, 1);
            drawingContext.DrawEllipse(brush, pen,
              new Point(400, 500), 300, 200);
            drawingContext.Close();

            // Save the graph to a file
            var xpsDocument = new XpsDocument(fileName, System.IO.FileAccess.Write);
            // Writing the bare visual produces a single page, and closing the document finishes
            // the file.
            XpsDocument.CreateXpsDocumentWriter(xpsDocument).Write(drawingVisual);
            xpsDocument.Close();
        }

        private void SaveFlowDocument(string fileName)
        {
            Paragraph p = new Paragraph(new Run("aiueo"));
            FlowDocument doc = new FlowDocument()
            {
                Background = Brushes.AliceBlue,
            };
            doc.Blocks.Add(p);

            // The flow document is paginated at the given page size when the writer asks for
            // pages.
            DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            // 794 by 1123 device-independent units is A4 at 96 units per inch (210 mm ÷ 25.4 × 96
            // ≈ 793.7).
            paginator.PageSize = new Size(794, 1123);//A4サイズ

            var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(fileName, System.IO.FileAccess.Write);
            System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xpsDocument).Write(paginator);
            xpsDocument.Close();
        }

        public static void SaveMapToXPS(MindMap map)
        {
            var dlgSave = new SaveFileDialog();
            // The default file name comes from the map model's ExportFileName called with an empty
            // argument.
            dlgSave.FileName = map.MapModel.ExportFileName("");
            dlgSave.DefaultExt = ".xps";
            dlgSave.Filter = "XPS Documents (.xps)|*.xps";

            // Show save file dialog box
            bool? result = dlgSave.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = dlgSave.FileName;

                //存储
                MapXPSDocument doc = new MapXPSDocument(map);
                // Unlike the other dialog helpers, opening the result is left to ExportXPS through
                // its last argument, and no visual is passed.
                doc.ExportXPS(fileName, null, true);
            }
        }

        /// <summary>
        /// SaveDrawingVisualFixedDocumentPDF
        /// </summary>
        /// <param name="drawingVisual"></param>
        public static void SaveDrawingVisualFixedDocumentPDF(DrawingVisual drawingVisual)
        {
            var dlgSave = new SaveFileDialog();
            dlgSave.FileName = string.Format("MyFile{0:ddMMyyyyHHmmss}", DateTime.Now);
            dlgSave.DefaultExt = ".pdf";
            dlgSave.Filter = "PDF Documents (.pdf)|*.pdf";

            // Show save file dialog box
            bool? result = dlgSave.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = dlgSave.FileName;

                //存储
                SaveDrawingVisualFixedDocumentPDF(fileName, drawingVisual);

                //查看
                Common.Utils.OpenFile(fileName);
            }
        }

        /// <summary>
        /// SaveDrawingVisualFixedDocumentPDF
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="drawingVisual"></param>
        protected static void SaveDrawingVisualFixedDocumentPDF(string fileName, DrawingVisual drawingVisual)
        {
            // Also saves the visual as a PNG beside the target, named by appending .png to the
            // full name: report.pdf gives report.pdf.png.
            string fileName2 = fileName + ".png";
            DrawingVisualUtils.SaveDrawingVisualPNG(drawingVisual, fileName2);

            //获得图片大小
            var size = drawingVisual.ContentBounds.Size;
            // Sizes are truncated to whole units: bounds of 1234.7 by 800.2 give a 1234 by 800
            // page.
            int width = (int)size.Width;
            int height = (int)size.Height;

            //创建文档
            FixedDocument fxDoc = new FixedDocument();
            // The page size is set on the paginator here and again on the FixedPage itself below.
            fxDoc.DocumentPaginator.PageSize = new Size(width, height);

            //创建页面节点
            PageContent pc = new PageContent();

            //视图节点
            FixedPage fxPage = new FixedPage();
            fxPage.Width = width;
            fxPage.Height = height;

            //创建使用DrawingVisual做画板的控件
            MapXpsCanvas canvas = new MapXpsCanvas(drawingVisual);

            // The page holds the canvas, the PageContent holds the page, and the document holds
            // the PageContent; the writer walks this chain.
            fxPage.Children.Add(canvas);
            ((IAddChild)pc).AddChild(fxPage);
            fxDoc.Pages.Add(pc);

            // Uses the same in-memory approach as MapXPSDocument.ExportPDF: a MemoryStream package
            // under a fixed pack URI, with any earlier registration removed first because
            // AddPackage rejects a duplicate URI.
            var package2 = Package.Open(new System.IO.MemoryStream(), FileMode.Create, FileAccess.ReadWrite);

            var package_uri = new Uri("pack://InMemoryDocument.xps");
            PackageStore.RemovePackage(package_uri);
            PackageStore.AddPackage(package_uri, package2);

            var doc2 = new XpsDocument(package2, CompressionOption.Fast, package_uri.AbsoluteUri);
            XpsDocument.CreateXpsDocumentWriter(doc2).Write(fxDoc.DocumentPaginator);

            // PdfSharp converts the in-memory XPS into the PDF at fileName.
            XpsConverter.Convert(doc2, fileName, 0);

            // The XPS document is closed before the package that holds it.
            doc2.Close();
            package2.Close();
        }

        public static void SaveDrawingVisualFixedDocument(DrawingVisual drawingVisual)
        {
            var dlgSave = new SaveFileDialog();
            dlgSave.FileName = string.Format("MyFile{0:ddMMyyyyHHmmss}", DateTime.Now);
            dlgSave.DefaultExt = ".xps";
            dlgSave.Filter = "XPS Documents (.xps)|*.xps";

            // Show save file dialog box
            bool? result = dlgSave.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = dlgSave.FileName;

                //存储
                SaveDrawingVisualFixedDocument(fileName, drawingVisual);

                //查看
                Common.Utils.OpenFile(fileName);
            }
        }

        protected static void SaveDrawingVisualFixedDocument(string fileName, DrawingVisual drawingVisual)
        {
            //获得图片大小
            var size = drawingVisual.ContentBounds.Size;
            // Builds the page the same way as the PDF worker, but without the PNG copy.
            int width = (int)size.Width;
            int height = (int)size.Height;

            //创建文档
            FixedDocument fxDoc = new FixedDocument();
            fxDoc.DocumentPaginator.PageSize = new Size(width, height);

            //创建页面节点
            PageContent pc = new PageContent();

            //视图节点
            FixedPage fxPage = new FixedPage();
            fxPage.Width = width;
            fxPage.Height = height;

            //创建使用DrawingVisual做画板的控件
            MapXpsCanvas canvas = new MapXpsCanvas(drawingVisual);

            fxPage.Children.Add(canvas);
            ((IAddChild)pc).AddChild(fxPage);
            fxDoc.Pages.Add(pc);

            // Here the package is a file opened with FileMode.Create, so an existing file at the
            // path is replaced.
            var package = System.IO.Packaging.Package.Open(fileName, FileMode.Create);
            XpsDocument doc = new XpsDocument(package);
            XpsDocument.CreateXpsDocumentWriter(doc).Write(fxDoc.DocumentPaginator);
            // The document is closed before the package that holds it.
            doc.Close();
            package.Close();
        }

        public static void SaveFixedDocument()
        {
            var dlgSave = new SaveFileDialog();
            dlgSave.FileName = string.Format("MyFile{0:ddMMyyyyHHmmss}", DateTime.Now);
            dlgSave.DefaultExt = ".xps";
            dlgSave.Filter = "XPS Documents (.xps)|*.xps";

            // Show save file dialog box
            bool? result = dlgSave.ShowDialog();
            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string fileName = dlgSave.FileName;

                //存储
                SaveFixedDocument(fileName);

                //查看
                Common.Utils.OpenFile(fileName);
            }
        }

        protected static void SaveFixedDocument(string fileName)
        {
            //创建文档
            FixedDocument fxDoc = new FixedDocument();
            // Uses the same A4 size as SaveFlowDocument. The page and the canvas are also 794 by
            // 1123, so the beige canvas covers the blue page background completely.
            fxDoc.DocumentPaginator.PageSize = new Size(794, 1123);//A4サイズ

            //创建页面节点
            PageContent pc = new PageContent();

            //视图节点
            FixedPage fxPage = new FixedPage();
            fxPage.Background = Brushes.AliceBlue;
            fxPage.Width = 794;
            fxPage.Height = 1123;

            //创建画布
            Canvas cv = new Canvas();
            cv.Background = Brushes.Beige;
            cv.Width = 794;
            cv.Height = 1123;
            // Pins the canvas to the page origin through FixedPage's attached position properties.
            cv.SetValue(FixedPage.LeftProperty, 0.0);
            cv.SetValue(FixedPage.TopProperty, 0.0);

            //节点上放置文字
            TextBlock txb = new TextBlock();
            txb.FontSize = 16;
            txb.Text = "aiueo";
            // Places the text 20 units in from the canvas's top-left corner.
            txb.SetValue(Canvas.LeftProperty, 20.0);
            txb.SetValue(Canvas.TopProperty, 20.0);
            cv.Children.Add(txb);

            fxPage.Children.Add(cv);
            ((IAddChild)pc).AddChild(fxPage);
            fxDoc.Pages.Add(pc);

            var package = System.IO.Packaging.Package.Open(fileName, FileMode.Create);
            XpsDocument doc = new XpsDocument(package);
            XpsDocument.CreateXpsDocumentWriter(doc).Write(fxDoc.DocumentPaginator);
            doc.Close();
            package.Close();
        }
    }
}
