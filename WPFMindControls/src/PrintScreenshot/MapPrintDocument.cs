/*
 * Turns a mind map node tree into a WPF FlowDocument for printing and preview, and sends a
 * paginated document to a print queue. InitPrintDoc sizes the page from the chosen printer and
 * ticket. LoadTextModeData then clears the document and walks the tree depth first, giving each
 * node a paragraph styled by its level and filled with its text, formulas, tables, links and
 * images. AnasysText resolves text formatting per character into TypeBlock runs, using model lists
 * that AddContent stores in fields for the node being written, so AddText depends on AddContent
 * having set them first. XPS writer callbacks update a progress string and show the finished
 * preview, and PrintDocument prints all pages or a selected page range through the stored
 * paginator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Model;
using Common;
using FormulaTextEditor.Controls;
using Infrastucture;
using MindMath.Controls;
using WPFMindControls.Map;
using WPFMindControls.Node;
using Brushes = System.Windows.Media.Brushes;

namespace WPFMindControls.PrintScreenshot
{
    public partial class MapPrintDocument
    {
        /// <summary>
        /// Signature of the LoadingVisibleChanged and PrintStateChanged callbacks; true is sent
        /// when the state begins and false when it ends.
        /// </summary>
        public delegate void ChangeStateDelegate(bool visible);

        /// <summary>
        /// Signature of UpdateProgress, which receives the formatted page progress text.
        /// </summary>
        public delegate void SendInfoDelegate(string info);

        /// <summary>
        /// 当前页是否是加载状态
        /// </summary>
        public ChangeStateDelegate LoadingVisibleChanged;


        /// <summary>
        /// 当前页是否正在打印
        /// </summary>
        public ChangeStateDelegate PrintStateChanged;


        /// <summary>
        /// Receives a progress string from Writer_WritingProgressChanged each time a higher page
        /// number is reported.
        /// </summary>
        public SendInfoDelegate UpdateProgress;

        private readonly MindMap _map;

        /// <summary>
        /// The single document that every Add method appends to; LoadTextModeData clears its blocks
        /// before each rebuild, and InitPrintDoc sets its page size.
        /// </summary>
        private FlowDocument flowDocument;

        /// <summary>
        /// Page media size chosen by InitPrintDoc: the ticket's size, or ISO A4 when the queue does
        /// not list it.
        /// </summary>
        private PageMediaSize currPageSize;

        private DocumentViewer documentViewer;

        /// <summary>
        /// Paginator that PrintTask prints directly or converts to XPS; PrintDocument does nothing
        /// while it is null.
        /// </summary>
        private DocumentPaginator DocumentPaginator = null;

        private FlowDocumentPaginator flowDocumentPaginator;

        /// <summary>
        /// XPS package whose fixed document sequence becomes the preview in
        /// Writer_WritingCompleted, which also closes it.
        /// </summary>
        private XpsDocument xpsDoc;

        /// <summary>
        /// Holds the highest page number reported so far; Writer_WritingCompleted shows the preview
        /// only once this equals pageCount.
        /// </summary>
        private int loadingNum = 0; //记录当前打印文档的页数

        /// <summary>
        /// Compared with loadingNum; while it is 0, Writer_WritingCompleted never shows the
        /// preview.
        /// </summary>
        private int pageCount = 0; //记录文档总页数
        /// <summary>
        /// One font family instance shared by every paragraph that SetParagraphStyle styles.
        /// </summary>
        private static FontFamily font = new FontFamily("等线");

        /// <summary>
        /// Dialog stored by PrintDocument; PrintTask reads its queue, ticket, page range selection
        /// and page range.
        /// </summary>
        private PrintDialog _PrintDialog = null;
        /// <summary>
        /// Per-node formatting lists. AddContent replaces them for each node, and AnasysText reads
        /// them when AddText splits text into runs.
        /// </summary>
        private List<TextAttributeModel> attributeList;
        private List<FgColorModel> foregroundList;
        private List<BgColorModel> backgroundList;
        private List<MarkLineModel> markLineList;
        /// <summary>
        /// Blocks produced by the latest AnasysText call; AddText creates a new list before each
        /// call.
        /// </summary>
        private List<TypeBlock> typeBlocks;

        //按行分割的字符
        private char[] spareChars = {'\r', '\n'};

        /// <summary>
        /// Only stores the map and creates an empty flow document; PageSize reflects the printer
        /// page only after InitPrintDoc has run.
        /// </summary>
        public MapPrintDocument(MindMap map)
        {
            _map = map;
            flowDocument = new FlowDocument();
        }

        /// <summary>
        /// Current page size of the flow document; InitPrintDoc has already swapped width and
        /// height for landscape tickets.
        /// </summary>
        public Size PageSize
        {
            get { return new Size(flowDocument.PageWidth, flowDocument.PageHeight); }
        }

        /// <summary>
        /// Looks up the ticket's media size among the queue's supported sizes. PageMediaSize values
        /// are in 1/96 inch, which matches WPF device-independent units, so A4 at about 793.7 by
        /// 1122.5 becomes PageWidth 793.7 in portrait and 1122.5 in landscape. Padding of 80 on the
        /// left and right leaves 633.7 units of text width in the portrait case.
        /// </summary>
        public void InitPrintDoc(PrintDialog printDialog)
        {
            var pageMediaSizes = printDialog.PrintQueue.GetPrintCapabilities().PageMediaSizeCapability;

            currPageSize = pageMediaSizes.FirstOrDefault(p =>
                p.PageMediaSizeName == printDialog.PrintTicket.PageMediaSize.PageMediaSizeName);
            if (currPageSize == null)
            {
                currPageSize = pageMediaSizes.FirstOrDefault(p => p.PageMediaSizeName == PageMediaSizeName.ISOA4);
            }

            flowDocument.PagePadding = new Thickness(80, 80, 80, 60);
            double width = (double) currPageSize.Width.Value; //获取页面宽度
            double height = (double) currPageSize.Height.Value; //获取页面高度
            flowDocument.PageWidth = width;
            flowDocument.PageHeight = height;
            // Landscape is produced by swapping the page width and height, not by rotating the
            // content.
            if (printDialog.PrintTicket.PageOrientation == PageOrientation.Landscape)
            {
                flowDocument.PageWidth = height;
                flowDocument.PageHeight = width;
            }

            // A column as wide as the page keeps the FlowDocument to a single column; without it,
            // pages can be split into several narrower columns.
            flowDocument.ColumnWidth = flowDocument.PageWidth;
        }

        /// <summary>
        /// Only a page number above the last one updates loadingNum and sends the message, so
        /// repeated reports are ignored. With pageCount 10 and e.Number 3, the message shows 3/10.
        /// </summary>
        private void Writer_WritingProgressChanged(object sender, WritingProgressChangedEventArgs e)
        {
            if (loadingNum < e.Number)
            {
                loadingNum = e.Number;
                string loading = "正在加载 " + loadingNum.ToString() + "/" + pageCount.ToString() + " 页";
                UpdateProgress?.Invoke(loading);
            }
        }

        /// <summary>
        /// Shows the preview only after every page has been written; with pageCount 10 and
        /// loadingNum 9 it returns at once. That early return leaves the method before
        /// xpsDoc.Close, so the package is closed only when the preview was set or the attempt
        /// threw and was logged.
        /// </summary>
        private void Writer_WritingCompleted(object sender, WritingCompletedEventArgs e)
        {
            try
            {
                if (pageCount == 0 || loadingNum != pageCount)
                {
                    return;
                }

                FixedDocumentSequence fds = xpsDoc.GetFixedDocumentSequence();

                documentViewer.Document = fds;
                LoadingVisibleChanged?.Invoke(false);
            }
            catch (Exception ee)
            {
                Logger.LogWarn("生成预览异常终止", ee);
            }

            xpsDoc.Close();
        }

        /// <summary>
        /// Reports whether PrintTask finished without an exception.
        /// </summary>
        private delegate void PrintCallBack(bool success);

        /// <summary>
        /// Prints nothing and never calls the callback when no dialog is stored. With all pages
        /// selected, the paginator goes straight to PrintDialog.PrintDocument. Otherwise the
        /// document is first rendered into an in-memory XPS package so that single fixed pages can
        /// be picked out. An exception is logged and reported as false; otherwise true is reported
        /// after the work finishes.
        /// </summary>
        private void PrintTask(PrintCallBack printCallback)
        {
            if (_PrintDialog != null)
            {
                try
                {
                    if (_PrintDialog.PageRangeSelection == PageRangeSelection.AllPages)
                    {
                        _PrintDialog.PrintDocument(DocumentPaginator, "userpages");
                    }
                    else
                    {
                        // URI for the in-memory package, built by joining the current day of year,
                        // hour, minute and second as digits without separators; the extra unary
                        // plus signs leave each number unchanged.
                        string key = "pack://temp" + "" + +DateTime.Now.DayOfYear +
                                     +DateTime.Now.Hour +
                                     +DateTime.Now.Minute +
                                     +DateTime.Now.Second + ".xps";


                        MemoryStream ms = new MemoryStream();
                        // The package is registered in PackageStore under that URI so that
                        // XpsDocument can resolve its parts through the pack URI.
                        var pack = System.IO.Packaging.Package.Open(ms, FileMode.Create, FileAccess.ReadWrite);
                        System.IO.Packaging.PackageStore.AddPackage(new Uri(key), pack);


                        var doc = new XpsDocument(pack, System.IO.Packaging.CompressionOption.SuperFast, key);
                        XpsDocument.CreateXpsDocumentWriter(doc).Write(DocumentPaginator);
                        var fixd = doc.GetFixedDocumentSequence();
                        // A visuals collator batches the chosen pages into one print job, writing
                        // each with the dialog's ticket; EndBatchWrite ends that job.
                        VisualsToXpsDocument viz = (VisualsToXpsDocument) PrintQueue
                            .CreateXpsDocumentWriter(_PrintDialog.PrintQueue)
                            .CreateVisualsCollator();
                        // PageRange is 1-based and inclusive while GetPage is 0-based, so PageFrom
                        // 2 and PageTo 4 print indexes 1, 2 and 3.
                        for (int index = _PrintDialog.PageRange.PageFrom - 1;
                            index < _PrintDialog.PageRange.PageTo;
                            index++)
                        {
                            var vis = fixd.DocumentPaginator.GetPage(index).Visual;
                            // Each page visual is written inside a fresh ContainerVisual and
                            // removed from it after writing, so it does not stay attached to that
                            // container.
                            ContainerVisual vsv = new ContainerVisual();
                            vsv.Children.Add(vis);
                            viz.Write(vsv, _PrintDialog.PrintTicket);
                            vsv.Children.Remove(vis);
                        }

                        viz.EndBatchWrite();
                        doc.Close();
                        ms.Close();
                        ms.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarn("打印异常终止", ex);
                    printCallback?.Invoke(false);
                    return;
                }

                printCallback?.Invoke(true);
            }
        }

        /// <summary>
        /// Stores the dialog for PrintTask and brackets printing with PrintStateChanged(true) and,
        /// from the callback, PrintStateChanged(false), whether or not printing succeeded.
        /// </summary>
        public void PrintDocument(PrintDialog printDialog)
        {
            _PrintDialog = printDialog;

            if (DocumentPaginator != null)
            {
                PrintStateChanged?.Invoke(true);
                PrintTask(success =>
                {
                    PrintStateChanged?.Invoke(false);
                }); //打印文档
            }
        }

        /// <summary>
        /// Rebuilds the document from node down: the node becomes a title paragraph followed by a
        /// dividing line, and AddChildNodeToFlowDocument appends its descendants. For a null node
        /// the document is left empty. The wait cursor on ele is reset to the arrow on both the
        /// null return and normal completion.
        /// </summary>
        public async Task LoadTextModeData(FrameworkElement ele, MindBaseNode node)
        {
            flowDocument.Blocks.Clear();
            ele.Cursor = Cursors.Wait;
            Paragraph paragraph = new Paragraph();

            if (node == null)
            {
                ele.Cursor = Cursors.Arrow;
                return;
            }

            SetParagraphStyle(paragraph, node);
            AddContent(paragraph, (MindNormalNode) node);
            flowDocument.Blocks.Add(paragraph);

            AddDividingLine();

            await AddChildNodeToFlowDocument(node); //导图所有节点添加到文档流中

            ele.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Adds a paragraph holding a black Border 1 unit high and as wide as the column, which is
        /// the full page width once InitPrintDoc has run.
        /// </summary>
        public void AddDividingLine()
        {
            Paragraph paragraph = new Paragraph();
            InlineUIContainer container = new InlineUIContainer();
            System.Windows.Controls.Border border = new System.Windows.Controls.Border();

            border.Background = new SolidColorBrush(Colors.Black);
            border.Width = flowDocument.ColumnWidth;
            border.Height = 1;
            container.Child = border;
            paragraph.Inlines.Add(container);
            flowDocument.Blocks.Add(paragraph);
        }

        /// <summary>
        /// 目前都默认使用左对齐的方式
        /// </summary>
        /// <param name="node"></param>
        private void SetParagraphStyle(Paragraph para, MindBaseNode node)
        {
            para.FontFamily = font;
            para.TextAlignment = TextAlignment.Left;
            // Level 0 is the root title, size 32 bold, with no path prefix. Levels 1 to 3 get a
            // run holding the node path plus a space (an empty run if the path is empty), bold
            // sizes 24, 18 and 16, and a left margin of 20 per level below 1, so level 3 is
            // indented 40. Deeper levels use size 15 and line height 20. They are bold with wider
            // spacing only when a prefix exists, and are indented the same way, so level 5 starts
            // at 80.
            int nodeLevel = node.GetNodeLevel();
            string pre = node.GetNodePath();
            // The trailing space separates the path prefix from the node text that AddContent
            // appends after it.
            if (!string.IsNullOrEmpty(pre))
            {
                pre += " ";
            }

            switch (nodeLevel)
            {
                case 0:
                    para.FontSize = 32;
                    para.FontWeight = FontWeights.Bold;
                    break;
                case 1:
                    Run run1 = new Run(pre);
                    run1.FontSize = 24;
                    run1.BaselineAlignment = BaselineAlignment.Center;
                    para.Inlines.Add(run1);
                    para.FontSize = 24;
                    para.FontWeight = FontWeights.Bold;
                    para.Padding = new Thickness(3, 8, 3, 3);
                    para.Margin = new Thickness(0, 14.4, 0, 24);
                    break;
                case 2:
                    Run run2 = new Run(pre);
                    run2.FontSize = 18;
                    run2.BaselineAlignment = BaselineAlignment.Center;
                    para.Inlines.Add(run2);
                    para.FontSize = 18;
                    para.FontWeight = FontWeights.Bold;
                    para.Padding = new Thickness(3, 8, 3, 3);
                    para.Margin = new Thickness(20 * (nodeLevel - 1), 10.8, 0, 18);
                    break;
                case 3:
                    Run run3 = new Run(pre);
                    run3.FontSize = 16;
                    run3.BaselineAlignment = BaselineAlignment.Center;
                    para.Inlines.Add(run3);
                    para.FontSize = 16;
                    para.FontWeight = FontWeights.Bold;
                    para.Padding = new Thickness(3, 8, 3, 3);
                    para.Margin = new Thickness(20 * (nodeLevel - 1), 12, 0, 15);
                    break;
                default:
                    para.FontSize = 15;
                    para.LineHeight = 20;
                    if (!string.IsNullOrEmpty(pre))
                    {
                        Run run = new Run(pre);
                        run.FontSize = 15;
                        run.BaselineAlignment = BaselineAlignment.Center;
                        para.Inlines.Add(run);
                        para.FontWeight = FontWeights.Bold;
                        para.Margin = new Thickness(20 * (nodeLevel - 1), 10, 0, 10);
                    }
                    else
                    {
                        para.Margin = new Thickness(20 * (nodeLevel - 1), 5, 0, 5);
                    }

                    break;
            }

            // Image nodes override the level's weight with normal italic, so their prefix is not
            // bold.
            if (node.NodeModel.NodeType == MMNodeType.ImageNode)
            {
                para.FontWeight = FontWeights.Normal;
                para.FontStyle = FontStyles.Italic;
            }

            // Paragraph text color comes from the node's RGBA string; an empty string keeps the
            // inherited foreground, and runs with their own colors still override it.
            var color = node.NodeModel.TextColor;
            if (!string.IsNullOrEmpty(color))
            {
                para.Foreground = Common.Utils.ColorBrushFromRGBAString(color);
            }
        }

        /// <summary>
        /// Splits the node string around embedded objects: each formula or table occupies one
        /// character position in NodeString, and each link marks a range of it. Objects are visited
        /// in ascending location. Plain text between them goes through AddText and is marked as
        /// link text while it lies before tempLinkMaxLoc, the end of the latest link. An object at
        /// or past the string end stops the walk, and any remaining text is added at the end.
        /// Example: "ab?cd" with a formula at 2 gives text "ab", the formula, then "cd" from
        /// location 3.
        /// </summary>
        private void AddContent(Paragraph paragraph, MindNormalNode node)
        {
            string nodeString = node.NodeModel.NodeString;

            var formulaList = node.NodeModel.FormulaModels;
            var tableList = node.NodeModel.TableInfos;
            var linkList = node.NodeModel.LinkModels;
            // These lists must be set before any AddText call below, because AnasysText reads them
            // to split the text into formatted runs.
            attributeList = node.NodeModel.TextAttributeModels;
            foregroundList = node.NodeModel.FgColorModels;
            backgroundList = node.NodeModel.BgColorModels;
            markLineList = node.NodeModel.MarkLineModels;
            int textIndex = 0;
            // Every object is keyed by its location, so a formula and a table that share a
            // location make Dictionary.Add throw an ArgumentException. A link that starts where a
            // formula or table sits is kept in sharedLinks instead.
            Dictionary<int, Object> addDic = new Dictionary<int, object>();
            Dictionary<int, LinkModel> sharedLinks = new Dictionary<int, LinkModel>();
            if (formulaList?.Count > 0)
            {
                foreach (var fm in formulaList)
                {
                    addDic.Add(fm.formulaLocation, fm);
                }
            }

            if (tableList?.Count > 0)
            {
                foreach (var tableInfo in tableList)
                {
                    addDic.Add(tableInfo.loc, tableInfo);
                }
            }

            if (linkList?.Count > 0)
            {
                foreach (var link in linkList)
                {
                    // A link set aside here only extends tempLinkMaxLoc when its formula or table
                    // is reached, so the text after that object is styled as link text.
                    if (addDic.ContainsKey(link.LinkRange.Location))
                    {
                        sharedLinks[link.LinkRange.Location] = link;
                    }
                    else
                    {
                        addDic.Add(link.LinkRange.Location, link);
                    }
                }
            }

            if (addDic.Count > 0)
            {
                // Sorted keys give document order; tempLinkMaxLoc holds the end of the most recent
                // link, and 0 means no link is active.
                List<int> keyList = addDic.Keys.OrderBy((s) => s).ToList();
                int tempLinkMaxLoc = 0;
                foreach (var form in keyList)
                {
                    var o = addDic[form];
                    FormulaModel formula;
                    TableInfo tableInfo;
                    LinkModel link;
                    LinkModel sharedLink;
                    if ((formula = o as FormulaModel) != null)
                    {
                        // Keys are sorted, so every later object is also past the end, and
                        // breaking skips them all.
                        if (form >= nodeString.Length)
                        {
                            break;
                        }

                        if (form > textIndex && form < nodeString.Length)
                        {
                            var curLoc = textIndex;
                            var formLoc = form;

                            // Text still covered by an earlier link is emitted underlined first,
                            // up to the link end or the formula, whichever comes first; the rest
                            // up to the formula is plain.
                            if (tempLinkMaxLoc > curLoc)
                            {
                                var searchLoc = Math.Min(tempLinkMaxLoc, formLoc);
                                var linkLength = searchLoc - curLoc;
                                string nonFormulaText0 = nodeString.Substring(curLoc, linkLength);
                                AddText(paragraph, nonFormulaText0, true, new Range(textIndex, linkLength));
                                curLoc = searchLoc;
                            }

                            if (formLoc > curLoc)
                            {
                                var length = formLoc - curLoc;
                                string nonFormulaText = nodeString.Substring(curLoc, length);
                                AddText(paragraph, nonFormulaText, false, new Range(curLoc, length));
                            }
                        }

                        if (sharedLinks.TryGetValue(form, out sharedLink))
                        {
                            tempLinkMaxLoc = sharedLink.LinkRange.maxRange();
                        }

                        // A formula inside an active link range is drawn underlined in blue.
                        // Example: with a link at 2 whose maxRange is 8, a formula at 5 gets
                        // isLink true because 8 > 5.
                        bool isLink = tempLinkMaxLoc > form;
                        AddFormula(paragraph, formula.formulaLatex, isLink);
                        // Skips the formula's single placeholder character so that the following
                        // text starts after it.
                        textIndex = form + 1;
                    }
                    else if ((tableInfo = o as TableInfo) != null)
                    {
                        if (form >= nodeString.Length)
                        {
                            break;
                        }

                        if (form > textIndex && form < nodeString.Length)
                        {
                            var curLoc = textIndex;
                            var formLoc = form;

                            if (tempLinkMaxLoc > curLoc)
                            {
                                var searchLoc = Math.Min(tempLinkMaxLoc, formLoc);
                                var linkLength = searchLoc - curLoc;
                                string nonFormulaText0 = nodeString.Substring(curLoc, linkLength);
                                AddText(paragraph, nonFormulaText0, true, new Range(textIndex, linkLength));
                                curLoc = searchLoc;
                            }

                            if (formLoc > curLoc)
                            {
                                var length = formLoc - curLoc;
                                string nonFormulaText = nodeString.Substring(curLoc, length);
                                AddText(paragraph, nonFormulaText, false, new Range(curLoc, length));
                            }
                        }

                        string enterStr = "\n";
                        AddText(paragraph, enterStr, false, new Range(form, 1)); //加一个换行符防止表格和文字在一行

                        if (sharedLinks.TryGetValue(form, out sharedLink))
                        {
                            tempLinkMaxLoc = sharedLink.LinkRange.maxRange();
                        }

                        // The table itself gets no link styling; a shared link affects only the
                        // text after it.
                        AddTable(paragraph, tableInfo);
                        textIndex = form + 1;
                        if (textIndex < nodeString.Length)
                        {
                            string enterStr0 = "\n";
                            AddText(paragraph, enterStr0, false, new Range(textIndex, 1)); //不够长度的话 再加一个换行
                        }
                    }
                    else if ((link = o as LinkModel) != null)
                    {
                        // The previous link end is kept so that text it still covers, left over
                        // when an object cut that link short, is emitted underlined before the
                        // plain gap up to this link.
                        var prevLinkMaxLoc = tempLinkMaxLoc;
                        tempLinkMaxLoc = link.LinkRange.maxRange();
                        if (form >= nodeString.Length)
                        {
                            break;
                        }

                        if (form > textIndex)
                        {
                            if (prevLinkMaxLoc > textIndex && prevLinkMaxLoc <= nodeString.Length)
                            {
                                var prevLength = Math.Min(prevLinkMaxLoc, form) - textIndex;
                                AddText(paragraph, nodeString.Substring(textIndex, prevLength), true,
                                    new Range(textIndex, prevLength));
                                textIndex += prevLength;
                            }

                            var length = form - textIndex;
                            string nonFormulaText = nodeString.Substring(textIndex, length);
                            AddText(paragraph, nonFormulaText, false, new Range(textIndex, length));

                            //更新location
                            textIndex = form;
                        }

                        //到这一定是链接
                        var linkLength = link.LinkRange.Length;
                        // The link text stops at the first formula or table inside the link; the
                        // rest of it is emitted after that object.
                        var linkStop = Math.Min(tempLinkMaxLoc,
                            keyList.Where(k => k > form).DefaultIfEmpty(tempLinkMaxLoc).Min());
                        // Example: nodeString "abcdefghij", a link at 2 with maxRange 8 and a
                        // formula at 5. "ab" is plain, and linkStop is min(8, 5) = 5, so "cde" is
                        // link text. The formula is underlined, and with character 5 as its
                        // placeholder, the trailing section adds "gh" as link text and "ij" as
                        // plain.
                        if (linkStop < tempLinkMaxLoc)
                        {
                            linkLength = linkStop - textIndex;
                        }

                        // If the link reaches past the string end, nothing is emitted here and
                        // textIndex stays put, so the trailing section below adds the remaining
                        // text as plain text.
                        if (tempLinkMaxLoc <= nodeString.Length)
                        {
                            string formulaText = nodeString.Substring(textIndex, linkLength);


                            AddText(paragraph, formulaText, true, new Range(textIndex, linkLength));
                            textIndex = linkStop;
                        }
                    }
                }

                // Handles the text after the last object: the part still inside the last link, up
                // to tempLinkMaxLoc if that lies within the string, is underlined, and the rest is
                // plain.
                if (textIndex < nodeString.Length)
                {
                    int start = textIndex;
                    int end = nodeString.Length;
                    if (tempLinkMaxLoc > start && tempLinkMaxLoc <= end)
                    {
                        AddText(paragraph, nodeString.Substring(start, tempLinkMaxLoc - start), true,
                            new Range(start, tempLinkMaxLoc - start));
                        start = tempLinkMaxLoc;
                    }
                    if (end > start)
                    {
                        string nonFormulaText = nodeString.Substring(start, end - start);
                        AddText(paragraph, nonFormulaText, false, new Range(start, nonFormulaText.Length));
                    }
                }
            }
            else
            {
                // Without objects the whole string is one AddText call over (0, length), so only
                // the formatting lists affect it; an empty string adds no runs.
                AddText(paragraph, nodeString, false, new Range(textIndex, nodeString.Length));
            }
        }

        /// <summary>
        /// Turns str into runs, one per TypeBlock that AnasysText finds for range. Range positions
        /// are absolute in NodeString, and str[0] sits at range.Location, so a block at loc maps to
        /// str.Substring(loc - range.Location, len). Without a range, str is treated as starting at
        /// position 0.
        /// </summary>
        private void AddText(Paragraph paragraph, string str, bool isLink, Range range = null)
        {
            typeBlocks = new List<TypeBlock>();
            if (range == null)
            {
                range = new Range(0, str.Length);
            }

            AnasysText(range);
            if (typeBlocks.Any())
            {
                foreach (var block in typeBlocks)
                {
                    var i = range.Location;
                    var loc = block.Location;
                    var len = block.Length;

                    // Zero-length blocks, such as an empty final block from AnasysText, produce no
                    // run.
                    if (len != 0)
                    {
                        // A block that starts before the range is trimmed to begin there: block
                        // (0, 5) with a range starting at 3 becomes (3, 2).
                        if (loc < i)
                        {
                            //这里出来的都是段内的属性范围，不会是加载格式的
                            len = len - (i - loc);
                            loc = i;
                        }

                        var inline = new Run(str.Substring(loc - i, len));
                        // Link runs get the shared Underline collection and blue text; a
                        // foreground model applied below replaces the blue.
                        if (isLink)
                        {
                            inline.TextDecorations = TextDecorations.Underline;
                            inline.Foreground = new SolidColorBrush(Colors.Blue);
                        }

                        if (block.TextAttribute != null)
                        {
                            var fName = block.TextAttribute.FName;
                            if (string.IsNullOrEmpty(fName))
                            {
                                inline.FontFamily = new FontFamily();
                            }
                            else
                            {
                                inline.FontFamily = new FontFamily(fName);
                            }

                            inline.FontSize = block.TextAttribute.FSize;
                            // FStyle is used as an index into the family's typefaces to take their
                            // style and weight; an index beyond the list leaves the run's
                            // defaults. A bold paragraph keeps its runs bold even when the chosen
                            // typeface is lighter.
                            var fontStyle = (int) block.TextAttribute.FStyle;
                            var layers = inline.FontFamily.FamilyTypefaces;
                            if (fontStyle < layers.Count)
                            {
                                inline.FontStyle = layers[fontStyle].Style;
                                inline.FontWeight = layers[fontStyle].Weight;
                                if (paragraph.FontWeight == FontWeights.Bold)
                                {
                                    inline.FontWeight = FontWeights.Bold;
                                }
                            }
                        }

                        if (block.FgColor != null)
                        {
                            // Run colors are parsed from ARGB strings, unlike the paragraph color,
                            // which SetParagraphStyle parses from RGBA.
                            inline.Foreground = Common.Utils.ColorBrushFromARGBString(block.FgColor.FColor);
                        }

                        if (block.BgColor != null)
                        {
                            inline.Background = Common.Utils.ColorBrushFromARGBString(block.BgColor.BColor);
                        }

                        if (block.MarkLine != null)
                        {
                            // Underline is added only when the run's decoration collection can be
                            // modified, whereas strikethrough clones a frozen collection first so
                            // that it can be added.
                            if (block.MarkLine.UnderLineExist && !inline.TextDecorations.IsFrozen)
                            {
                                inline.TextDecorations.Add(TextDecorations.Underline);
                            }

                            if (block.MarkLine.StrikeThroughExist)
                            {
                                if (inline.TextDecorations.IsFrozen)
                                {
                                    inline.TextDecorations = inline.TextDecorations.Clone();
                                }

                                inline.TextDecorations.Add(TextDecorations.Strikethrough);
                            }
                        }

                        paragraph.Inlines.Add(inline);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the range one character at a time and groups consecutive characters into
        /// TypeBlocks. For each character it takes the first model in each list whose range is
        /// contained in, contains or equals that character, and sums flags: 1 text attribute, 2
        /// foreground, 4 background, 8 mark line, so styled text in a foreground color gives 3. A
        /// new block starts when the sum changes or when a found model begins exactly at this
        /// character, which keeps adjacent models of the same kind apart. Null, negative or empty
        /// ranges leave typeBlocks empty.
        /// </summary>
        private void AnasysText(Range textRange)
        {
            if (textRange == null)
            {
                return;
            }

            int loc = textRange.Location;
            int len = textRange.Length;

            if (loc < 0 || len <= 0)
            {
                return;
            }

            int last = 0;
            var block = new TypeBlock();
            for (int index = loc; index < loc + len; index++)
            {
                //判断一个文本是否在modelList中，即判断对应下标是否标注加载model的属性
                int type = 0;
                bool isNext = false;
                var relation = RangeRelation.Contained | RangeRelation.Contains | RangeRelation.Equal;
                var currRange = new Range(index, 1);
                var textAttribute =
                    attributeList?.Find(p => (p.Range.rangeRelation(currRange) & relation) != 0);

                if (textAttribute != null)
                {
                    type += 1;
                    if (textAttribute.Range.Location == index)
                    {
                        isNext = true;
                    }
                }

                var fgColor =
                    foregroundList?.Find(p => (p.Range.rangeRelation(currRange) & relation) != 0);

                if (fgColor != null)
                {
                    type += 2;
                    if (fgColor.Range.Location == index)
                    {
                        isNext = true;
                    }
                }

                var bgColor =
                    backgroundList?.Find(p => (p.Range.rangeRelation(currRange) & relation) != 0);

                if (bgColor != null)
                {
                    type += 4;
                    if (bgColor.Range.Location == index)
                    {
                        isNext = true;
                    }
                }

                var markLine =
                    markLineList?.Find(p => (p.Range.rangeRelation(currRange) & relation) != 0);

                if (markLine != null)
                {
                    type += 8;
                    if (markLine.Range.Location == index)
                    {
                        isNext = true;
                    }
                }

                if (type != last || isNext)
                {
                    // A block is stored only once it has grown past zero length.
                    if (block.Range.Length != 0)
                    {
                        typeBlocks.Add(block);
                    }

                    block = new TypeBlock();
                    block.Range = currRange;
                    block.Type = type;
                    block.TextAttribute = textAttribute;
                    block.FgColor = fgColor;
                    block.BgColor = bgColor;
                    block.MarkLine = markLine;
                }
                else
                {
                    block.Range.Add(currRange);
                }

                last = type;
            }

            // Stores the last open block without a length check; AddText skips it if it is empty.
            typeBlocks.Add(block);
        }

        /// <summary>
        /// Hosts the LaTeX formula in a FormulaControl scaled to the paragraph font size, so a
        /// level 2 paragraph gives scale 18. For link formulas, the container is wrapped in an
        /// Underline span with a blue foreground.
        /// </summary>
        public void AddFormula(Paragraph paragraph, string formulaLatex, bool isLink)
        {
            InlineUIContainer container = new InlineUIContainer(new FormulaControl()
            {
                Scale = paragraph.FontSize,
                Formula = formulaLatex,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
            container.BaselineAlignment = BaselineAlignment.Center;
            Inline inline = container;
            if (isLink)
            {
                inline = new Underline(inline);
                inline.Foreground = new SolidColorBrush(Colors.Blue);
            }

            paragraph.Inlines.Add(inline);
        }

        /// <summary>
        /// Hosts the table in a TableControl inline; AddContent puts line breaks around it so that
        /// it does not share a line with text.
        /// </summary>
        public void AddTable(Paragraph paragraph, TableInfo tableInfo)
        {
            InlineUIContainer container = new InlineUIContainer(new TableControl()
            {
                TableInfo = tableInfo,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });
            container.BaselineAlignment = BaselineAlignment.Center;
            Inline inline = container;
            paragraph.Inlines.Add(inline);
        }


        /// <summary>
        /// 把节点添加到文档流中
        /// </summary>
        /// <param name="parentNode"></param>
        private async Task AddChildNodeToFlowDocument(MindBaseNode parentNode)
        {
            // Walks the tree depth first in pre-order: each child's paragraph is appended before
            // its own descendants, so the printed order follows the outline. Nodes that are
            // neither normal nor image nodes still add an empty paragraph. Each level has its own
            // try/catch, so an exception is logged and skips that level's remaining siblings while
            // outer levels keep going.
            if (parentNode.ChildNodes.Count == 0)
            {
                return;
            }

            try
            {
                foreach (var node in parentNode.ChildNodes)
                {
                    Paragraph paragraph = new Paragraph();
                    if (node is MindNormalNode)
                    {
                        SetParagraphStyle(paragraph, node);
                        AddContent(paragraph, (MindNormalNode) node);
                    }
                    else if (node is MindImageNode)
                    {
                        SetParagraphStyle(paragraph, node);
                        // Awaited so that an image not yet loaded can load before the paragraph is
                        // added.
                        await AddImage(paragraph, (MindImageNode) node);
                    }

                    flowDocument.Blocks.Add(paragraph);

                    //递归添加子节点
                    await AddChildNodeToFlowDocument(node);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("打印文本内容出错", e);
            }
        }

        /// <summary>
        /// Uses the node's cached image or awaits LoadImage; if there is still none, the paragraph
        /// keeps only its prefix and no image is added.
        /// </summary>
        private async Task AddImage(Paragraph paragraph, MindImageNode node)
        {
            System.Windows.Media.Imaging.BitmapSource bitmap = new System.Windows.Media.Imaging.BitmapImage();

            if (node.ContentImage != null)
            {
                bitmap = node.ContentImage;
            }
            else
            {
                await node.LoadImage(); //确保图片存在
                if (node.ContentImage == null)
                {
                    return;
                }

                bitmap = node.ContentImage;
            }

            //image会自动初始化为原图片的大小，太大会影响打印效果，设置大小与节点的大小一致
            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
            image.Source = bitmap;
            image.Width = node.Size.Width;
            image.Height = node.Size.Height;
            // Fill stretches the bitmap to exactly the node's width and height, even when that
            // changes its aspect ratio.
            image.Stretch = System.Windows.Media.Stretch.Fill;
            var pointer = paragraph.ContentStart;
            // This constructor inserts the container at ContentStart, so the image comes before
            // the path prefix run that SetParagraphStyle added.
            InlineUIContainer parent = new InlineUIContainer(image, pointer);
            parent.BaselineAlignment = BaselineAlignment.Center;
        }
    }

    /// <summary>
    /// One stretch of text with a single combination of formatting models; AnasysText builds it and
    /// AddText turns it into one Run.
    /// </summary>
    class TypeBlock
    {
        /// <summary>
        /// Sum of the flags 1, 2, 4 and 8 for the models present; AnasysText compares it between
        /// characters to decide where blocks split.
        /// </summary>
        public int Type { get; set; }

        public TextAttributeModel TextAttribute { get; set; }

        public FgColorModel FgColor { get; set; }

        public BgColorModel BgColor { get; set; }

        public MarkLineModel MarkLine { get; set; }

        /// <summary>
        /// Location and Length read and write this Range object directly rather than a copy of it.
        /// </summary>
        public Range Range { get; set; } = new Range(0, 0);

        public int Location
        {
            set { Range.Location = value; }
            get { return Range.Location; }
        }

        public int Length
        {
            set { Range.Length = value; }
            get { return Range.Length; }
        }
    }
}
