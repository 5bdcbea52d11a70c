/*
 * Exports a MindMap rendering to XPS, PDF or PNG files and can open the result afterwards.
 * ExportXPS and ExportPDF make the same choice: GetExportIndex checks the DrawingVisual's content
 * bounds. A visual up to 60000 on each side is written through a single-page
 * MapXpsDocumentPaginator. A larger one makes the writer serialize the map control itself, after
 * its selection is cleared. ExportPDF builds that XPS in an in-memory package registered in
 * PackageStore and hands it to PdfSharp's converter, while ExportImage and ExportImageList encode
 * bitmaps through SaveBitmap.
 */
using PdfSharp.Xps;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using WPFMindControls.Map;
using Common;
using Infrastucture;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Markup;

namespace WPFMindControls.PrintScreenshot
{
    /// <summary>
    /// The XPS, PDF and image-list exports need a map; ExportImage works from the visual alone.
    /// </summary>
    public class MapXPSDocument
    {
        /// <summary>
        /// Set once by the constructor. The XPS, PDF and list exports return false when it is null.
        /// </summary>
        MindMap _map = null;

        public MapXPSDocument(MindMap map)
        {
            this._map = map;
        }

        /// <summary>
        /// 判断使用XPS打印还是图片打印
        /// 官方文档：https://docs.microsoft.com/zh-cn/office/open-xml/open-xml-sdk
        /// 注：XPS虽然能生成大图（64000x64000），但是无法打印200MB以上的文件，所以打印大图使用image
        /// </summary>
        /// <param name="drawingVisual"></param>
        /// <returns></returns>
        protected int GetExportIndex(DrawingVisual drawingVisual)
        {
            // Returns 2 when either side of the content bounds exceeds 60000, else 1. Example:
            // bounds of 70000 by 800 give 2, and 59000 by 59000 give 1. Callers treat 1 as the
            // paginated visual path and anything else as writing the map control.
            double maxSize = 60000d;
            Size size = drawingVisual.ContentBounds.Size;
            if (size.Width > maxSize || size.Height > maxSize)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// 打印XPS
        /// 参考：https://stackoverflow.com/questions/1142657/generate-xps-document-from-visual
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="drawingVisual"></param>
        /// <param name="bOpenFinish"></param>
        /// <returns></returns>
        public bool ExportXPS(string fileName, DrawingVisual drawingVisual, bool bOpenFinish = true)
        {
            // Both the map and the visual are required; if either is missing, the method returns
            // false before any document is opened.
            if (_map == null)
            {
                return false;
            }

            if (drawingVisual == null)
            {
                return false;
            }

            try
            {
                var xpsDocument = new XpsDocument(fileName, System.IO.FileAccess.Write);
                var writer = XpsDocument.CreateXpsDocumentWriter(xpsDocument);
                if (drawingVisual != null)
                {
                    //使用DrawingVisual的控件，无法用XPS打印（会把连线都横向显示，主题顺序颠倒）
                    if (GetExportIndex(drawingVisual) == 1)
                    {
                        var paginater = new MapXpsDocumentPaginator(drawingVisual, _map);
                        writer.Write(paginater);
                    }
                    else//太大无法打印XPS
                    {
                        // Selection is cleared first so the control is written without a selected
                        // state.
                        _map.UnselectAll();
                        writer.Write(_map);
                    }
                }
                else
                {
                    writer.Write(_map);
                }

                // Closing finishes the package, so the file is opened for viewing only after this
                // point.
                xpsDocument.Close();

                //打开查看
                if (bOpenFinish)
                {
                    Common.Utils.OpenFile(fileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while creating, writing or closing is logged and turned into a false
                // return.
                Logger.LogException("ExportXPS异常", ex);
            }
            return false;
        }

        /// <summary>
        /// 打印PDF
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="drawingVisual"></param>
        /// <param name="bOpenFinish"></param>
        /// <returns></returns>
        public bool ExportPDF(string fileName, DrawingVisual drawingVisual, bool bOpenFinish = true)
        {
            if (_map == null)
            {
                return false;
            }

            if (drawingVisual == null)
            {
                return false;
            }

            //注：如果放到内存中，如果操作过于频繁，会导致系统变卡，最后异常：
            //“在写入FileFormatException数据包部件[0][0000000000000000]”期间出错。具有指定名称的部件已存在。
            try
            {
                // The XPS lives only in memory. A package over a MemoryStream is registered in
                // PackageStore so the XpsDocument can address it by its pack URI.
                var package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
                var package_uri = new Uri("pack://InMemoryDocument.xps");
                // AddPackage refuses a URI that is already registered, so any package an earlier
                // export left under this fixed URI is removed first.
                PackageStore.RemovePackage(package_uri);
                PackageStore.AddPackage(package_uri, package);

                var xpsDocument = new XpsDocument(package, CompressionOption.Fast, package_uri.AbsoluteUri);
                var writer = XpsDocument.CreateXpsDocumentWriter(xpsDocument);
                if (drawingVisual != null)
                {
                    //使用DrawingVisual的控件，无法用XPS打印（会把连线都横向显示，主题顺序颠倒）
                    if (GetExportIndex(drawingVisual) == 1)
                    {
                        var paginater = new MapXpsDocumentPaginator(drawingVisual, _map);
                        writer.Write(paginater);
                    }
                    else//太大无法打印XPS
                    {
                        _map.UnselectAll();
                        writer.Write(_map);
                    }
                }
                else
                {
                    writer.Write(_map);
                }

                //XPS转PDF
                //注：图片太大无法转
                XpsConverter.Convert(xpsDocument, fileName, 0);

                //打开查看
                if (bOpenFinish)
                {
                    // Reached only after the PdfSharp conversion to fileName returned without
                    // throwing.
                    Common.Utils.OpenFile(fileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures in packaging, writing or conversion are logged and reported as false.
                Logger.LogException("ExportPDF异常", ex);
            }
            return false;
        }

        /// <summary>
        /// 打印图片
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="drawingVisual"></param>
        /// <param name="bOpenFinish"></param>
        /// <returns></returns>
        public bool ExportImage(string fileName, DrawingVisual drawingVisual, bool bOpenFinish = true)
        {
            // Unlike the XPS and PDF paths, this needs no map; it rasterizes the visual directly.
            if (drawingVisual == null)
            {
                return false;
            }

            //获得图片
            var bitMap = DrawingVisualUtils.DrawingVisualToBitmap(drawingVisual);
            // A null bitmap from the conversion helper ends the export with false before
            // SaveBitmap is called.
            if (bitMap == null)
            {
                return false;
            }

            //保存图片
            if (!SaveBitmap(bitMap, fileName))
            {
                return false;
            }

            //打开查看
            if (bOpenFinish)
            {
                Common.Utils.OpenFile(fileName);
            }
            return true;
        }

        /// <summary>
        /// AddFileNameIndex
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="strPre"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string AddFileNameIndex(string fileName, string strPre, int index)
        {
            // Inserts an underscore, the prefix and the index before the extension, in the same
            // folder. Example: out\map.png with prefix 页码 and index 2 becomes out\map_页码2.png. A
            // bare name has an empty directory, so the result is just the new name.
            string strWithoutEx = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string extention = System.IO.Path.GetExtension(fileName);
            string strPath = System.IO.Path.GetDirectoryName(fileName);

            fileName = strWithoutEx + "_" + strPre + index + extention;
            return System.IO.Path.Combine(strPath, fileName);
        }

        /// <summary>
        /// 打印图片列表
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="listBitmap"></param>
        /// <param name="bOpenFinish"></param>
        /// <returns></returns>
        public bool ExportImageList(string fileName, List<BitmapSource> listBitmap, bool bOpenFinish = true)
        {
            if (_map == null)
            {
                return false;
            }

            try
            {
                // Collects only the files actually written, in page order.
                List<string> listFile = new List<string>();

                //拆图
                int nPage = 1;
                string strFileName = "";
                // The page number advances only after a successful save, so names stay consecutive
                // when a null bitmap is skipped. Example: null, b, c are saved as 页码1 for b and
                // 页码2 for c.
                foreach (var bitMap in listBitmap)
                {
                    //获得序列文件名
                    strFileName = AddFileNameIndex(fileName, "页码", nPage);

                    //保存图片
                    if (SaveBitmap(bitMap, strFileName))
                    {
                        //导出成功返回的文件数量
                        listFile.Add(strFileName);
                        nPage += 1;
                    }
                }

                //打开查看
                if (bOpenFinish && listFile.Count > 0)
                {
                    // Only the first saved page is opened, and only if at least one page was
                    // saved.
                    Common.Utils.OpenFile(listFile[0]);
                }

                // Returns true even when no page was saved. False comes only from a missing map or
                // an exception.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("ExportPNG异常", ex);
            }

            return false;
        }

        private bool SaveXpsDocumentToImage(XpsDocument xpsDocument, string fileName)
        {
            // Renders only the first page of the fixed sequence at 192 dpi. The zero-by-zero size
            // requests no pixel size, so GetPageBitmap keeps that dpi.
            FixedDocumentSequence fdseq = xpsDocument.GetFixedDocumentSequence();
            DocumentPaginator paginator = fdseq.DocumentPaginator;
            RenderTargetBitmap rtb = GetPageBitmap(paginator, 0, 192.0, new Size());
            return SaveBitmap(rtb, fileName);
        }

        private bool SaveBitmap(BitmapSource bitmap, string fileName)
        {
            // A null bitmap is reported as false before any file is touched.
            if (bitmap == null)
            {
                return false;
            }

            //创建一个PNG编码器，编码器的可用类型有：TiffBitmapEncoder、JpegBitmapEncoder、BmpBitmapEncoder、PngBitmapEncoder、GifBitmapEncoder等等
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            BitmapFrame frame = BitmapFrame.Create(bitmap);
            encoder.Frames.Add(frame);

            //创建一个内存流，并将编码器中的图片save到这个流里面
            MemoryStream ms = new MemoryStream();
            // The whole PNG is encoded in memory first and then copied to disk.
            encoder.Save(ms);

            //将流里面的信息写到本地磁盘上
            System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
            // GetBuffer can be longer than the data, so only Length bytes are written.
            // FileMode.Create replaces an existing file, and errors here propagate to the caller.
            fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
            fs.Close();

            return true;
        }

        private RenderTargetBitmap GetPageBitmap(System.Windows.Documents.DocumentPaginator documentPaginator, int pageNumber, double dpi, Size size)
        {
            // A requested pixel size counts only when it is positive. Each accepted size rescales
            // dpi so that the page dimension comes out at exactly that many pixels.
            Func<int, bool> isSizeDefined = (requiredSize) => { return requiredSize > 0; };
            Action<int, double> updateSize = (requiredSize, pageSize) =>
            {
                if (isSizeDefined(requiredSize))
                {
                    dpi = requiredSize / pageSize * DrawingVisualUtils.dpiConst;
                }
            };
            try
            {
                using (System.Windows.Documents.DocumentPage page = documentPaginator.GetPage(pageNumber))
                {
                    if (!size.IsEmpty)
                    {
                        // Portrait or square pages fit the requested height and landscape pages
                        // fit the width; when the preferred dimension is not positive, the other
                        // one is used. Example: a page 1000 high, asked for 2000 pixels, gets a
                        // dpi of twice dpiConst, so scaleDpi is 2 and the bitmap is 2000 pixels
                        // high.
                        bool sizeValue = page.Size.Height >= page.Size.Width;
                        if (sizeValue || !isSizeDefined((int)size.Width))
                        {
                            updateSize((int)size.Height, page.Size.Height);
                        }
                        if (!sizeValue || !isSizeDefined((int)size.Height))
                        {
                            updateSize((int)size.Width, page.Size.Width);
                        }
                    }

                    // scaleDpi converts device-independent page units to pixels, and the bitmap
                    // size is rounded to whole pixels.
                    double scaleDpi = dpi / DrawingVisualUtils.dpiConst;
                    RenderTargetBitmap result = new RenderTargetBitmap((int)Math.Round(page.Size.Width * scaleDpi), (int)Math.Round(page.Size.Height * scaleDpi), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
                    result.Render(page.Visual);
                    ((System.Windows.Documents.FixedPage)page.Visual).UpdateLayout();
                    return result;
                }
            }
            catch (XamlParseException)
            {
                // A XAML parse failure while loading the page yields null, which SaveBitmap turns
                // into false.
                return null;
            }
        }
    }
}
