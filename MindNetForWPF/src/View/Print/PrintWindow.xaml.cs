/*
 * Previews and prints a mind map in one of three ways: the whole map as a paginated text document
 * in docViewer, the whole map as a list of page images, or a single node as one image. The
 * constructors call _InitPrintWindow, which wires the window and mapDocument events and fills the
 * device, range, paper size and orientation boxes from the static printDialog while _IsEventEnable
 * is false. Loaded, or the map's first change, runs initialData to build the preview. Later
 * choices in the boxes write into printDialog's ticket and rerun initialData or UpdatePageCount.
 * PrintBtn_Click sends either mapDocument's text document or a MindDocumentPaginator of visuals to
 * printDialog.
 */
using HandyControl.Data;
using Infrastucture;
using MindNetForWPF.View.Control;
using MindNetForWPF.View.TipWindow;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Map;
using WPFMindControls.Node;
using WPFMindControls.PrintScreenshot;

namespace MindNetForWPF.View.Print
{
    /// <summary>
    /// PrintWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PrintWindow : Window
    {
        /// <summary>
        /// Map being printed; it is also the source of the node images, page images and visuals
        /// used by image mode.
        /// </summary>
        private MindMap _map;
        /// <summary>
        /// Node printed on its own when currPrintNode is SingleNode; only the two-argument
        /// constructor sets it.
        /// </summary>
        private MindBaseNode _printNode;
        /// <summary>
        /// Static, so every PrintWindow shares one PrintDialog and its queue, ticket and range
        /// carry over from one opening of the window to the next; InitPrintWindowData seeds the
        /// controls from it.
        /// </summary>
        private static PrintDialog printDialog = new PrintDialog();
        /// <summary>
        /// Local print server, enumerated to fill cbDevice and enumerated again to find the queue
        /// the user picks.
        /// </summary>
        private PrintServer printServer;
        /// <summary>
        /// Paper sizes the current queue supports, refreshed by UpdatePageSizeList and searched by
        /// CbPageSize_SelectionChanged.
        /// </summary>
        private List<PageMediaSize> allPageSizeList;
        /// <summary>
        /// Maps each range choice to its label; the combo box holds only the labels, so
        /// CbRange_SelectionChanged finds the key again by value and the labels must stay distinct.
        /// </summary>
        private Dictionary<PageRangeSelection, string> printRangeDictionatry;
        private Dictionary<PageOrientation, string> printOrientation;
        /// <summary>
        /// Extra width added to the page width when deciding whether docViewer must zoom out to fit
        /// a page.
        /// </summary>
        private double viewPageGap = 20;
        /// <summary>
        /// Page count of the loaded text preview, or the bitmap count in single-node mode;
        /// UpdatePageCount uses it for the all-pages case.
        /// </summary>
        private int textPageCount = 0;
        private List<DocumentPage> _textPages;
        /// <summary>
        /// Images for image mode; null until initialData (single node) or ImageModePrint builds
        /// them, and PrintBtn_Click prints nothing in MindMap mode while it is null or empty.
        /// </summary>
        private List<BitmapSource> _bitmaps;
        private PrintDocument _printDoc;
        /// <summary>
        /// Chooses between the text document and the image pages when printing.
        /// </summary>
        private PrintModel currPrintModel;
        /// <summary>
        /// Whether a single node is printed; checked before currPrintModel throughout.
        /// </summary>
        private PrintNode currPrintNode;
        /// <summary>
        /// Paper sizes offered to the user; a size the queue supports but that is absent here never
        /// appears in cbPageSize.
        /// </summary>
        private Dictionary<PageMediaSizeName, string> pageSizeDictionary;
        /// <summary>
        /// Help text shown in the balloon tip that InfoBtn_Click opens.
        /// </summary>
        private string TipText_MindMapModel = "为了打印出来的内容清晰可见，幂宝思维为您\r\n" +
                                             "推出了智能分页打印！\r\n\r\n" +
                                             "当内容较多时，将一个导图分成几个关联的子\r\n" +
                                             "图，每个子图一张打印纸；另外，我们会在打\r\n" +
                                             "印稿上标出页码关系，方便浏览与整理。";

        private string TipText_TextModel = "导图转换成文本模式，方便打印！\r\n" +
                                           "满足您多样的打印需求。";
        /// <summary>
        /// Builds and prints the text-mode document; its events drive the loading cover, the
        /// progress text and the printing notice.
        /// </summary>
        MapPrintDocument mapDocument;

        /// <summary>
        /// Whole-map constructor: it does not call configViewWithPrintMode, so the layout set in
        /// _InitPrintWindow stays, with the text viewer visible and the image list hidden.
        /// </summary>
        public PrintWindow(MindMap map)
        {
            InitializeComponent();
            _map = map;
            _InitPrintWindow();
        }

        /// <summary>
        /// Single-node constructor: fixes the mode to MindMap and SingleNode before
        /// _InitPrintWindow, then configViewWithPrintMode switches to the single-image layout.
        /// </summary>
        public PrintWindow(MindMap map, MindBaseNode printNode)
        {
            InitializeComponent();
            _map = map;
            _printNode = printNode;
            currPrintModel = PrintModel.MindMap;
            currPrintNode = PrintNode.SingleNode;
            _InitPrintWindow();
            configViewWithPrintMode();
        }

        /// <summary>
        /// False while InitPrintWindowData seeds the controls, so the selection and value handlers
        /// return early instead of writing the seeded values back into printDialog or rerunning
        /// initialData.
        /// </summary>
        private bool _IsEventEnable;

        /// <summary>
        /// Printing notice, created at most once by ChangePrintStateHandler and closed in OnClosed.
        /// </summary>
        Window notice;
        private void _InitPrintWindow()
        {
            // mapDocument must exist before its events are subscribed below.
            mapDocument = new MapPrintDocument(_map);

            this.Loaded += new RoutedEventHandler(PrintWindow_Loaded);
            this.Closing += new CancelEventHandler(PrintWindow_Closing);
            this.MouseDown += new MouseButtonEventHandler(PrintWindow_MouseDown);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(PrintWindow_MouseLeftButtonDown);
            mapDocument.PrintStateChanged += ChangePrintStateHandler;
            mapDocument.LoadingVisibleChanged += LoadingVisiableChangeHandle;
            mapDocument.UpdateProgress += UpdateProcessHandler;
            PrintImageList.Visibility = Visibility.Hidden;
            docViewer.Visibility = Visibility.Visible;
            this.LocationChanged += PrintWindow_LocationChanged;
            _textPages = new List<DocumentPage>();
            printServer = new LocalPrintServer();
            pageSizeDictionary = new Dictionary<PageMediaSizeName, string>();
            // The size whitelist must be filled before InitPrintWindowData, because
            // UpdatePageSizeList filters the queue's sizes against it.
            InitPageSizeDic();
            InitPrintWindowData();
        }
        /// <summary>
        /// Places the notice centred horizontally and 50 units below this window's top edge: the
        /// point (ActualWidth/2, h/2) maps to screen, half the notice's size is subtracted and 50
        /// added, so the h/2 terms cancel. With ActualWidth 800 and a notice 300 wide, Left is this
        /// window's left plus 250.
        /// </summary>
        Window MindMap_NoticeInfoShow_New(string info, string message)
        {
            Window window = MindMessageNotice.ShowInfo(info, message);
            var windowTopLeftInScreen = PointToScreen(new Point(ActualWidth / 2, window.Height / 2));
            window.Left = windowTopLeftInScreen.X - window.Width / 2;
            window.Top = windowTopLeftInScreen.Y - window.Height / 2 + 50;
            return window;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this runs once per window, from
        /// _InitPrintWindow.
        /// </summary>
        private void InitPageSizeDic()
        {
            pageSizeDictionary.Add(PageMediaSizeName.ISOA3, "A3");
            pageSizeDictionary.Add(PageMediaSizeName.ISOA4, "A4");
            pageSizeDictionary.Add(PageMediaSizeName.ISOA5, "A5");
            pageSizeDictionary.Add(PageMediaSizeName.ISOB2, "B2");
            pageSizeDictionary.Add(PageMediaSizeName.ISOB3, "B3");
            pageSizeDictionary.Add(PageMediaSizeName.ISOB4, "B4");
            pageSizeDictionary.Add(PageMediaSizeName.JISB3, "B3(JIS)");
            pageSizeDictionary.Add(PageMediaSizeName.JISB4, "B4(JIS)");
            pageSizeDictionary.Add(PageMediaSizeName.JISB5, "B5(JIS)");
        }

        /// <summary>
        /// Mirrors printDialog's current queue, range, page range, copies, paper size and
        /// orientation into the controls.
        /// </summary>
        private void InitPrintWindowData()
        {
            _IsEventEnable = false;
            printRangeDictionatry = new Dictionary<PageRangeSelection, string>();
            printOrientation = new Dictionary<PageOrientation, string>();

            PrintQueueCollection devices = printServer.GetPrintQueues();
            // With no queues at all, cbDevice is left with no items.
            if (devices.Any())
            {
                cbDevice.ItemsSource = devices.ToList().ConvertAll(new Converter<PrintQueue, string>((p) => { return p.Name; }));
                // Selects the dialog's current queue by its name, since the combo box holds name
                // strings.
                cbDevice.SelectedItem = printDialog.PrintQueue.Name;
            }

            printRangeDictionatry.Add(PageRangeSelection.AllPages, "打印所有页");
            printRangeDictionatry.Add(PageRangeSelection.CurrentPage, "打印当前页");
            printRangeDictionatry.Add(PageRangeSelection.UserPages, "打印自定义范围");
            // The combo box items are the label strings, in the order they were added.
            cbRange.ItemsSource = printRangeDictionatry.ToList().ConvertAll(new Converter<KeyValuePair<PageRangeSelection, string>, string>((p) => { return p.Value; }));
            var range = printDialog.PageRangeSelection;
            // Shows the label of the range currently stored in the dialog.
            cbRange.SelectedItem = printRangeDictionatry[range];
            //根据所选的不同值显示不用的输入框
            if (range == PageRangeSelection.UserPages)
            {
                stackFromTo.Visibility = Visibility.Visible;
                pageFrom.Value = printDialog.PageRange.PageFrom;
                pageTo.Value = printDialog.PageRange.PageTo;
            }
            else
            {
                stackFromTo.Visibility = Visibility.Collapsed;
            }
            // CopyCount is nullable; a ticket without a count is shown as 0 copies.
            var copyern = printDialog.PrintTicket.CopyCount ?? 0;
            this.printCopies.Value = copyern;

            // Fills cbPageSize for the current queue and selects the ticket's size when it is
            // whitelisted.
            UpdatePageSizeList();
            printOrientation.Add(PageOrientation.Landscape, "横向");
            printOrientation.Add(PageOrientation.Portrait, "纵向");

            cbLayout.ItemsSource = printOrientation.ToList().ConvertAll(new Converter<KeyValuePair<PageOrientation, string>, string>((p) => { return p.Value; }));
            var ticket = printDialog.PrintTicket.PageOrientation;
            // The ticket's orientation is nullable; when it is unset, cbLayout is left without a
            // selection.
            if (ticket != null)
            {
                cbLayout.SelectedItem = printOrientation[ticket.Value];
            }
            
            // From here on, user changes to the controls reach the handlers.
            _IsEventEnable = true;
        }

        void UpdateProcessHandler(string info)
        {
            // Shows the progress text reported by mapDocument.
            loadingInfo.Text = info;
        }

        void LoadingVisiableChangeHandle(bool visible)
        {
            // Runs the visibility change on the window's dispatcher, so it works whichever thread
            // raises the event.
            this.Dispatcher.Invoke(() =>
            {
                if (visible)
                    coverBorder.Visibility = Visibility.Visible;
                else
                    coverBorder.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// 根据导出模式配置View展示
        /// </summary>
        private void configViewWithPrintMode()
        {
            // Single-node mode takes precedence over currPrintModel: only the single image grid is
            // shown, and paper size, layout and range are collapsed because exactly one node image
            // is printed; the return skips the mode switch.
            if (currPrintNode == PrintNode.SingleNode)
            {
                PrintImageList.Visibility = Visibility.Hidden;
                docViewer.Visibility = Visibility.Hidden;
                PrintImageListGrid.Visibility = Visibility.Hidden;
                smartPrintLabel.Visibility = Visibility.Hidden;

                topPanel.Visibility = Visibility.Hidden;
                SingleImagePrintGrid.Visibility = Visibility.Visible;
                singlePrintLabel.Visibility = Visibility.Visible;
                gridPageSize.Visibility = Visibility.Collapsed;
                gridLayout.Visibility = Visibility.Collapsed;
                stackRange.Visibility = Visibility.Collapsed;
                return;
            }
            // Text and MindMap differ only in whether docViewer or the image list is visible; both
            // keep the top panel and the smart-print label.
            switch (currPrintModel)
            {
                case PrintModel.Text:
                    PrintImageList.Visibility = Visibility.Hidden;
                    docViewer.Visibility = Visibility.Visible;
                    PrintImageListGrid.Visibility = Visibility.Visible;
                    smartPrintLabel.Visibility = Visibility.Visible;

                    topPanel.Visibility = Visibility.Visible;
                    SingleImagePrintGrid.Visibility = Visibility.Hidden;
                    singlePrintLabel.Visibility = Visibility.Hidden;
                    break;
                case PrintModel.MindMap:
                    PrintImageList.Visibility = Visibility.Visible;
                    docViewer.Visibility = Visibility.Hidden;

                    PrintImageListGrid.Visibility = Visibility.Visible;
                    smartPrintLabel.Visibility = Visibility.Visible;
                    topPanel.Visibility = Visibility.Visible;
                    SingleImagePrintGrid.Visibility = Visibility.Hidden;
                    singlePrintLabel.Visibility = Visibility.Hidden;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// 窗口关闭 清空帮助提示小弹窗
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintWindow_Closing(object sender, CancelEventArgs e)
        {
            // The balloon tip is a shared instance owned outside this window, so it is closed here
            // to keep it from staying on screen after the window goes.
            if (_tipShow)
            {
                GraphicsLayoutHelper.BalloonTip.GetInstace().Close();
                _tipShow = false;
            }
        }

        /// <summary>
        /// 窗口上的鼠标点击事件 用于实现除帮助小弹窗 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any click in the window dismisses an open help tip; the tip is reopened only through
            // InfoBtn_Click.
            if (_tipShow)
            {
                GraphicsLayoutHelper.BalloonTip.GetInstace().Close();
                _tipShow = false;
            }
        }

        void ChangePrintStateHandler(bool visible)
        {
            // Only the visible case acts here; the null check keeps repeated events from opening a
            // second notice, and the notice stays until OnClosed closes it.
            this.Dispatcher.Invoke(() =>
            {
                if (visible)
                {
                    if (notice != null)
                        return;
                    notice = MindMap_NoticeInfoShow_New("", "正在打印，请稍候…");
                    notice.Show();
                }
            });
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(System.EventArgs e)
        {
            // Closes the printing notice together with the window, because it is a separate
            // window.
            if (notice != null)
            {
                notice.Close();
            }
            base.OnClosed(e);
        }
        /// <summary>
        /// 位置改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintWindow_LocationChanged(object sender, EventArgs e)
        {
            // Keeps an open tip anchored to InfoBtn's right edge at half its height while the
            // window is dragged; the coordinates are truncated to int for System.Drawing.Point.
            if (_tipShow)
            {
                var relationMessagePoint = InfoBtn.PointToScreen(new Point(InfoBtn.Width, InfoBtn.Height / 2));
                GraphicsLayoutHelper.BalloonTip.GetInstace().Location = new System.Drawing.Point((int)relationMessagePoint.X, (int)relationMessagePoint.Y);
            }
        }

        /// <summary>
        /// 顶部拖拽生效方法
        /// </summary>
        private void PrintWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only when the press falls inside a rectangle of titleGrid's size
            // placed at the window's origin; with titleGrid 600×40, a press at (100, 20) drags and
            // one at (100, 60) does not.
            var point = e.GetPosition(this);
            var pointRect = new Rect(titleGrid.RenderSize);
            if (pointRect.Contains(point))
            {
                DragMove();
            }
        }

        private void PrintWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With no root node yet, the preview waits for MapChanged; removing the handler before
            // adding it keeps a single subscription if Loaded runs more than once.
            if (_map == null || _map.RootNode == null)
            {
                _map.MapChanged -= _map_MapChanged;
                _map.MapChanged += _map_MapChanged;
                return;
            }

            // Queues initialData on the dispatcher instead of running it inside the Loaded
            // handler.
            this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        initialData();
                    }));
        }

        /// <summary>
        /// One-shot handler: the first map change builds the preview and then removes the handler,
        /// so later edits to the map do not rebuild it.
        /// </summary>
        private void _map_MapChanged(Business.BusinessModel.MapModel mapModel)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                initialData();
                _map.MapChanged -= _map_MapChanged;
            }));
        }
        /// <summary>
        /// async void, so callers cannot await it; every exception is caught below. It runs on
        /// load, on the map's first change, and after paper size or orientation changes.
        /// </summary>
        private async void initialData()
        {

            try
            {
                // Single-node mode renders only the node's image and never builds the text
                // document.
                if (currPrintNode == PrintNode.SingleNode)
                {
                    coverBorder.Visibility = Visibility.Collapsed;
                    if (_map == null || _printNode == null)
                    {
                        MessageBoxUtil.ShowError("打印参数错误");
                        return;
                    }
                    var render = _map.GetImageFromNode(_printNode, true);
                    if (render != null)
                    {
                        _bitmaps = new List<BitmapSource>();
                        _bitmaps.Add((BitmapSource)render);
                        singleImageView.Source = render;
                    }
                    else
                    {
                        MessageBoxUtil.ShowError("打印内容加载失败");
                    }

                    if (_bitmaps != null)
                    {
                        textPageCount = _bitmaps.Count;
                        // Sets the copy count only when the ticket has none; here textPageCount is
                        // 1, so a ticket without a count gets 1 copy.
                        printDialog.PrintTicket.CopyCount = printDialog.PrintTicket.CopyCount ?? textPageCount;
                        pageCounter.Text = $"共打印{textPageCount}页";
                    }
                    else
                    {
                        pageCounter.Text = $"共打印0页";
                    }

                    return;
                }
              
                // Hands the shared dialog to mapDocument before the text layout is loaded.
                mapDocument.InitPrintDoc(printDialog);
                coverBorder.Visibility = Visibility.Visible;
                if (_map == null)
                {

                    return;
                }
                // Lays out the whole map as text, starting from the root node.
                await mapDocument.LoadTextModeData((FrameworkElement)this, _map.RootNode);
                var layoutWith = mapDocument.PageSize.Width;

                // Zooms out only when a page plus the gap is wider than the viewport: with a
                // 700-wide viewport and a 794-wide page, Zoom becomes 700 / 814 × 100 ≈ 86; a
                // wider viewport leaves the zoom unchanged.
                if (docViewer.ViewportWidth < layoutWith + viewPageGap)
                {
                    var viewZoom = (docViewer.ViewportWidth / (layoutWith + viewPageGap));
                    docViewer.Zoom = viewZoom * 100;
                }
                // LoadXps fills docViewer and returns the page count that UpdatePageCount later
                // uses for the all-pages case.
                textPageCount = mapDocument.LoadXps(docViewer);
                pageCounter.Text = $"共打印{textPageCount}页";
            }
            catch (Exception ex)
            {
                // On failure the cover is hidden so the window stays usable; the error is only
                // logged and not shown to the user.
                coverBorder.Visibility = Visibility.Hidden;
                Logger.LogException("打印出错", ex);
            }
        }

        /// <summary>
        /// Builds _bitmaps only on the first switch to image mode and reuses them afterwards. On
        /// failure it stores an empty list, so rendering is not retried and PrintBtn_Click then
        /// prints nothing.
        /// </summary>
        private void ImageModePrint()
        {
            if (_map == null)
            {
                return;
            }
            if (_bitmaps == null)
            {
                if (currPrintNode == PrintNode.SingleNode)
                {
                    if (_printNode == null)
                    {
                        MessageBoxUtil.ShowError("打印参数错误");
                        _bitmaps = new List<BitmapSource>();
                    }
                    else
                    {
                        var render = _map.GetImageFromNode(_printNode, true );
                        if (render != null)
                        {
                            _bitmaps = new List<BitmapSource>();
                            _bitmaps.Add((BitmapSource)render);
                        }
                        else
                        {
                            MessageBoxUtil.ShowError("打印内容加载失败");
                            _bitmaps = new List<BitmapSource>();
                        }
                    }
                }
                else
                {
                    // The whole map is taken as its list of print images.
                    _bitmaps = _map.GetPrintImages();
                }
               
            }
            // Binds the images as thumbnails and swaps the image list in for the text viewer.
            PrintImageList.ItemsSource = _bitmaps;
            PrintImageList.Visibility = Visibility.Visible;
            docViewer.Visibility = Visibility.Hidden;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// 文本模式打印
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextModeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Brings back the size, layout and range panels that image mode collapses; the counter
            // shows the raw text page count, without copies or range, until UpdatePageCount next
            // runs.
            currPrintModel = PrintModel.Text;
            PrintImageList.Visibility = Visibility.Hidden;
            docViewer.Visibility = Visibility.Visible;
            gridPageSize.Visibility = Visibility.Visible;
            gridLayout.Visibility = Visibility.Visible;
            stackRange.Visibility = Visibility.Visible;
            pageCounter.Text = $"共打印{textPageCount}页";
        }
        /// <summary>
        /// 图片模式打印
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageModeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Image pages are printed through their own paginator, so the paper size, layout and
            // range panels are collapsed and the counter shows the image count.
            currPrintModel = PrintModel.MindMap;
            ImageModePrint();
            gridPageSize.Visibility = Visibility.Collapsed;
            gridLayout.Visibility = Visibility.Collapsed;
            stackRange.Visibility = Visibility.Collapsed;
            if (_bitmaps != null)
            {
                pageCounter.Text = $"共打印{_bitmaps.Count}页";
            }
            else
            {
                pageCounter.Text = $"共打印0页";
            }
        }

        /// <summary>
        /// 小图片双击大图放大预览
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the thumbnail's bitmap in a separate ImageBrowser; any other sender or content
            // is ignored.
            if (sender is Button)
            {
                var btn = (sender as Button);

                if (btn.Content is Image)
                {
                    var img = btn.Content as Image;
                    if (img.Source is BitmapSource)
                    {
                        ImageBrowser imageBrowser = new ImageBrowser(img.Source as BitmapSource);
                        imageBrowser.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Whether the shared balloon tip is currently open for this window; read by the closing,
        /// click and move handlers.
        /// </summary>
        private bool _tipShow = false;
        /// <summary>
        /// 左侧提示帮助文案
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InfoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each click toggles the tip; an open tip is placed at InfoBtn's right edge,
            // mid-height, and extends to the left.
            if (!_tipShow)
            {
                var btn = InfoBtn;
                var relationMessagePoint = btn.PointToScreen(new Point(btn.Width, btn.Height / 2));
                GraphicsLayoutHelper.BalloonTip.GetInstace().ShowAt((int)relationMessagePoint.X, (int)relationMessagePoint.Y, "", TipText_MindMapModel,
                    GraphicsLayoutHelper.BalloonTipIconType.Non, GraphicsLayoutHelper.BalloonTipExtendDirection.Left);
                _tipShow = true;
            }
            else
            {
                GraphicsLayoutHelper.BalloonTip.GetInstace().Close();
                _tipShow = false;
            }
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                switch (currPrintModel)
                {
                    case PrintModel.Text:
                        // For the current-page choice, the page shown in docViewer becomes a
                        // one-page range, e.g. page 3 gives PageRange(3, 3).
                        if (printDialog.PageRangeSelection == PageRangeSelection.CurrentPage)
                        {
                            var page = docViewer.MasterPageNumber;
                            printDialog.PageRange = new PageRange(page, page);
                        }
                        mapDocument.PrintDocument(printDialog);
                        // Setting DialogResult closes a window that was opened with ShowDialog and
                        // reports success to the caller.
                        DialogResult = true;
                        break;
                    case PrintModel.MindMap:
                        // Without images nothing is printed and the window stays open.
                        if (_bitmaps == null || _bitmaps.Count == 0)
                        {
                            return;
                        }
                        var visuals = new List<DrawingVisual>();
                        // The printed visuals are generated again from the map; _bitmaps only
                        // gates this branch and feeds the preview.
                        if (currPrintNode == PrintNode.SingleNode)
                        {
                            var visual = _map.GetVisualFromNode( _printNode, true);
                            visuals = new List<DrawingVisual>();
                            visuals.Add(visual);
                        }
                        else
                        {
                            visuals = _map.GetPrintVisual();
                        }
                        var documentPaginator = new MindDocumentPaginator(visuals);
                        var fileName = _map.MapModel.ExportFileName("");
                        // Dots in the job name become underscores, e.g. "plan.v2" becomes
                        // "plan_v2".
                        fileName = fileName.Replace(".", "_");
                        printDialog.PrintDocument(documentPaginator, fileName);
                        DialogResult = true;
                        break;
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and shown, and the window stays open so the user can try
                // again.
                Logger.LogException("打印失败", ex);

                MessageBoxUtil.ShowError("打印出错");
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// 设置打印数量
        /// </summary>
        /// <param name="count"></param>
        private void setPrintCount(int count)
        {
            // Writes the number straight into the TextBox inside the printCopies control's visual
            // tree.
            var childBox = this.GetChildObject<System.Windows.Controls.TextBox>(this.printCopies);
            if (childBox != null)
            {
                childBox.Text = count.ToString();
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first T it meets, testing each
        /// child before descending into it; it returns null when the subtree has none.
        /// </summary>
        public T GetChildObject<T>(DependencyObject obj)
        where T : FrameworkElement
        {
            DependencyObject child = null;
            T grandChild = null;

            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    return (T)child;
                }
                else
                {
                    grandChild = this.GetChildObject<T>(child);
                    if (grandChild != null)
                        return grandChild;
                }
            }
            return null;
        }
        /// <summary>
        /// 设置打印份数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void printCounter_ValueChanged(object sender, FunctionEventArgs<double> e)
        {
            if (!_IsEventEnable)
            {
                return;
            }

            if (printDialog == null)
            {
                return;
            }
            // Stores the copy count in the shared ticket and refreshes the page total.
            printDialog.PrintTicket.CopyCount = (int)printCopies.Value;
            UpdatePageCount();
        }

        private void CbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            var currentDevice = cbDevice.SelectedItem.ToString();
            if (string.IsNullOrEmpty(currentDevice))
            {
                return;
            }

            // Enumerates the queues again and matches by name; with exactly one match that queue
            // is used, otherwise the combo box index picks the queue, which relies on
            // GetPrintQueues returning the same order used to fill cbDevice.
            PrintQueueCollection devices = printServer.GetPrintQueues();
            if (devices.Any())
            {
                var queues = devices.Where(s => s.Name == currentDevice);
                if (queues != null)
                {
                    if (queues.Count() == 1)
                    {
                        printDialog.PrintQueue = queues.FirstOrDefault();                       
                    }
                    else
                    {
                        var device = cbDevice.SelectedIndex;
                        if (device < devices.Count())
                        {
                            printDialog.PrintQueue = devices.ElementAt(device);
                        }
                    }
                    // A different queue can support different paper sizes, so the size list is
                    // rebuilt for it.
                    UpdatePageSizeList();
                }
            }
            UpdatePageCount();
        }

        private void UpdatePageSizeList()
        {
            // Lists only sizes that the queue supports and pageSizeDictionary contains, in the
            // queue's order; the ticket's size is preselected only when it is in the whitelist.
            allPageSizeList = printDialog.PrintQueue.GetPrintCapabilities().PageMediaSizeCapability.ToList();
            var printTicketPageSize = printDialog.PrintTicket.PageMediaSize;
            List<string> pages = new List<string>();
            if (allPageSizeList.Any())
            {
                allPageSizeList.ForEach(p =>
                {
                    if (p.PageMediaSizeName != null)
                    {
                        var name = p.PageMediaSizeName.Value;
                        if (pageSizeDictionary.ContainsKey(name))
                        {
                            pages.Add(pageSizeDictionary[name]);
                        }
                    }

                });
            }
            cbPageSize.ItemsSource = pages;
            if (printTicketPageSize != null && printTicketPageSize.PageMediaSizeName != null)
            {
                var itemName = printTicketPageSize.PageMediaSizeName.Value;
                if (pageSizeDictionary.ContainsKey(itemName))
                {
                    cbPageSize.SelectedItem = pageSizeDictionary[itemName];
                }
            }
        }

        private void CbRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            var currentRange = cbRange.SelectedItem.ToString();
            if (string.IsNullOrEmpty(currentRange))
            {
                return;
            }
            // A label with no match yields the default pair, whose key is AllPages.
            var range = printRangeDictionatry.FirstOrDefault(n => n.Value == currentRange).Key;
            printDialog.PageRangeSelection = range;

            //根据所选的不同值显示不用的输入框
            if (range == PageRangeSelection.UserPages)
            {
                // The dialog's enable flags follow the choice: custom range enables user pages,
                // current page enables the current page, all pages disables both.
                printDialog.UserPageRangeEnabled = true;
                printDialog.CurrentPageEnabled = false;
                stackFromTo.Visibility = Visibility.Visible;
            }
            else
            {
                printDialog.UserPageRangeEnabled = false;
                if (range == PageRangeSelection.CurrentPage)
                {
                    printDialog.CurrentPageEnabled = true;
                }
                else
                {
                    printDialog.CurrentPageEnabled = false;
                }
                stackFromTo.Visibility = Visibility.Collapsed;
            }
            UpdatePageCount();
        }

        private void PageFrom_ValueChanged(object sender, FunctionEventArgs<double> e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            UpdatePageRange();
        }

        private void PageTo_ValueChanged(object sender, FunctionEventArgs<double> e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            UpdatePageRange();
        }

        /// <summary>
        /// Keeps from ≤ to by raising to: from 5 and to 3 give the range 5–5. Both the inner text
        /// box and Value are written so the display changes at once; the values are truncated to
        /// int.
        /// </summary>
        private void UpdatePageRange()
        {
            var fromPage = pageFrom.Value;
            var toPage = pageTo.Value;
            if (fromPage > toPage)
            {
                toPage = fromPage;
                SetNumControl(pageTo, (int)toPage);
                this.pageTo.Value = toPage;
            }
            printDialog.PageRange = new PageRange((int)fromPage, (int)toPage);
            UpdatePageCount();
        }

        /// <summary>
        /// Writes the value into the first TextBox found inside the NumericUpDown's template.
        /// </summary>
        public void SetNumControl(HandyControl.Controls.NumericUpDown control, int value)
        {
            var count = VisualTreeHelper.GetChildrenCount(control);

            var childBoxs = this.GetChildObjects<System.Windows.Controls.TextBox>(control);
            if (childBoxs.Any())
            {
                var childBox = childBoxs.First();
                childBox.Text = value.ToString();
            }
        }

        /// <summary>
        /// Collects every T at any depth, each child ahead of its own descendants and the children
        /// in order.
        /// </summary>
        public List<T> GetChildObjects<T>(DependencyObject obj)
        where T : FrameworkElement
        {
            DependencyObject child = null;
            List<T> t = new List<T>();
            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                {
                    t.Add((T)child);
                }
                t.AddRange(this.GetChildObjects<T>(child));
            }
            return t;
        }

        /// <summary>
        /// Total sheets are pages × copies: a user range of 2–5 with 3 copies gives (5 − 2 + 1) × 3
        /// = 12; the current page gives 1 × copies; all pages uses textPageCount, which holds the
        /// text page count.
        /// </summary>
        public void UpdatePageCount()
        {
            var pageCount = 0;
            if (printDialog == null)
            {
                return;
            }
            var countCopies = (int)printCopies.Value;
            switch (printDialog.PageRangeSelection)
            {
                case PageRangeSelection.UserPages:
                    pageCount = printDialog.PageRange.PageTo - printDialog.PageRange.PageFrom + 1;
                    break;
                case PageRangeSelection.CurrentPage:
                    pageCount = 1;
                    break;
                default:
                    pageCount = textPageCount;
                    break;
            }
            pageCount *= countCopies;
            pageCounter.Text = $"共打印{pageCount}页";
        }

        /// <summary>
        /// Resets the range to 1–1, the copies text to 1 and cbRange to its first label; if that
        /// index changes while events are enabled, CbRange_SelectionChanged runs and writes the
        /// range choice into printDialog.
        /// </summary>
        private void ReSetPageRange()
        {
            int pageFrom = 1;
            int pageTo = 1;
            this.pageFrom.Value = pageFrom;
            this.pageTo.Value = pageTo;
            SetNumControl(this.pageFrom, pageFrom);
            SetNumControl(this.pageTo, pageTo);
            SetNumControl(this.printCopies, 1);
            this.cbRange.SelectedIndex = 0;
            printDialog.PageRange = new PageRange(pageFrom, pageTo);
        }

        private void CbPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            var currentSize = cbPageSize.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(currentSize))
            {
                return;
            }

            // A new paper size changes the page count, so the old page range is reset first.
            ReSetPageRange();

            var pageSizePair = pageSizeDictionary.FirstOrDefault(s => s.Value == currentSize);

            // Takes the first entry of the queue's supported sizes that has the chosen name.
            var findResult = allPageSizeList.FindAll(s => s.PageMediaSizeName == pageSizePair.Key);
            if (findResult != null)
            {
                var size = findResult.FirstOrDefault();
                printDialog.PrintTicket.PageMediaSize = size;

                // The preview is rebuilt later on the dispatcher; the count computed below uses
                // the old textPageCount until initialData writes the new total.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    initialData();
                }));
            }
            UpdatePageCount();
        }

        private void CbLayout_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_IsEventEnable)
            {
                return;
            }
            var layout = cbLayout.SelectedItem.ToString();

            if (string.IsNullOrEmpty(layout))
            {
                return;
            }
            // Orientation also changes pagination, so the range is reset before the ticket is
            // updated and the preview is rebuilt.
            ReSetPageRange();
            var printOrientationPair = printOrientation.FirstOrDefault(v => v.Value == layout);
            printDialog.PrintTicket.PageOrientation = printOrientationPair.Key;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                initialData();
            }));

            UpdatePageCount();
        }

        private void Combobox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marks the wheel event handled, so it goes no further along its route.
            e.Handled = true;
        }
    }
}
