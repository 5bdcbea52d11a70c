/*
 * Splits the loaded flow document into pages and writes them asynchronously into an in-memory XPS
 * package registered in PackageStore, for display in the given viewer. The page count is returned
 * straight away. Progress and completion are reported later through the two writer handlers.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Controls;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace WPFMindControls.PrintScreenshot
{
    public partial class MapPrintDocument
    {
        /// <summary>
        /// 把已加载的文本内容分页后写成内存中的 XPS，写完后显示在预览中；返回总页数
        /// </summary>
        public int LoadXps(DocumentViewer viewer)
        {
            documentViewer = viewer;
            flowDocumentPaginator = new FlowDocumentPaginator(flowDocument);
            DocumentPaginator = flowDocumentPaginator;
            pageCount = DocumentPaginator.PageCount;
            loadingNum = 0;
            if (pageCount == 0)
            {
                // 没有页可写时不会有写完的通知，加载遮罩在这里收起
                LoadingVisibleChanged?.Invoke(false);
                return 0;
            }
            LoadingVisibleChanged?.Invoke(true);

            // 包的地址每次不同，PackageStore 不接受重复的地址
            Uri packageUri = new Uri("pack://preview" + Guid.NewGuid().ToString("N") + ".xps");
            // The package lives on a MemoryStream, so nothing is written to disk.
            Package package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            PackageStore.AddPackage(packageUri, package);
            xpsDoc = new XpsDocument(package, CompressionOption.SuperFast, packageUri.AbsoluteUri);

            XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
            writer.WritingProgressChanged += Writer_WritingProgressChanged;
            writer.WritingCompleted += Writer_WritingCompleted;
            // WriteAsync returns before the pages are written; the page count is returned
            // immediately, and later results come only through the handlers attached above.
            writer.WriteAsync(DocumentPaginator);
            return pageCount;
        }
    }
}
