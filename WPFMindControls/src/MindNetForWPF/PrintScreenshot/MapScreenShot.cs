/*
 * Produces printable pages from a mind map, either as bitmaps (GetPrintImages, GetImageFromNode)
 * or as unrasterized drawing visuals (GetPrintVisual, GetPageVisualFromNode). In normal layout the
 * map is unfolded, GetAllCutNode collects the branches the layout helper reports as fitting a
 * page, sortPrintNodes orders them by tree level and numbers them, and each branch is laid out
 * again by tempLayoutNode and drawn as one page. In free layout the whole map becomes a single
 * page, and its branch is shifted by an offset and shifted back afterwards. The calls share state
 * held outside this class: the helper's IsPrintMode and PrintMode, each node's NeedCut and
 * PrintPageIndex, and the fold state. These are set before drawing and cleared afterwards, and the
 * map is re-rendered at the scroll position saved at the start.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Layout;
using WPFMindControls.Node;
using WPFMindControls.PrintScreenshot;
using WPFMindControls.Map;
using Infrastucture;
using FormulaTextEditor.Render;

namespace MindNetForWPF.PrintScreenshot
{
    /// <summary>
    /// Builds print output for a mind map: in normal layout it splits the map into branches that
    /// each fit one page, and in free layout it renders the whole map once. Every call moves or
    /// re-lays nodes temporarily and ends by re-rendering the map, so it must run on the UI thread.
    /// </summary>
    public class MapScreenShot
    {
        /// <summary>
        /// Page template in device-independent units: 210 x 297 mm times 3.93701 gives 827 x 1169.
        /// </summary>
        public const int A4_Width = 827;
        public const int A4_Height = 1169;//以A4纸大小创建一个模板
        /// <summary>
        /// Fills each page rectangle first, so nodes and lines are drawn on top of it.
        /// </summary>
        protected SolidColorBrush backBrush;
        /// <summary>
        /// Only read, to save the scroll offsets that RenderWithInitPoint restores after printing.
        /// </summary>
        protected ScrollViewer ScrollView;
        /// <summary>
        /// Chooses between one whole-map page and per-branch pages, and between shifting a branch
        /// by an offset and re-laying it out at a new point.
        /// </summary>
        protected bool m_isFreeLayout;
        protected MindBaseNode RootNode;
        protected BaseLayoutHelper _layoutHelper;
        protected MindMap mindMap;
        /// <summary>
        /// Passed to every MoveNodeBranchWithOffset call, both when shifting a branch for printing
        /// and when shifting it back.
        /// </summary>
        private bool _isFlowChart = false;
        /// <summary>
        /// The root node is read once here, and every later call works from this reference.
        /// </summary>
        public MapScreenShot(MindMap _mindMap, SolidColorBrush backBrush, ScrollViewer ScrollView, bool isFreeLayout, BaseLayoutHelper LayoutHelper)
        {
            mindMap = _mindMap;
            this.backBrush = backBrush;
            this.ScrollView = ScrollView;
            m_isFreeLayout = isFreeLayout;
            RootNode = _mindMap.RootNode;
            _layoutHelper = LayoutHelper;
            // Flow-chart mode is chosen by the runtime type of the helper, not by a separate flag.
            _isFlowChart = _layoutHelper is FlowChartLayoutHelper;
        }

        /// <summary>
        /// 获取打印内容
        /// </summary>
        /// <returns></returns>
        public List<BitmapSource> GetPrintImages()
        {
            // Pages whose bitmap comes back null are skipped, so the list can be shorter than the
            // number of cut branches; in free layout it holds at most one image.
            List<BitmapSource> ret = new List<BitmapSource>();

            // Remember the scroll position now, because laying nodes out for print moves the view;
            // it is restored at the end.
            var point = new Point(ScrollView.HorizontalOffset, ScrollView.VerticalOffset);
            if (m_isFreeLayout == false)
            {
                // Expand everything so every branch is measured and printed; ReloadFoldState below
                // undoes this and must stay paired with it.
                RootNode.UnFoldState();

                // Pages must be numbered before rendering, because GetImageFromNode draws
                // node.PrintPageIndex onto each page.
                var fitNodeArr = GetAllCutNode();

                //node页面index赋值
                sortPrintNodes(ref fitNodeArr);

                // m_isFreeLayout is always false inside this branch, so PrintMode is Normal here.
                _layoutHelper.PrintMode = m_isFreeLayout ? LayoutPrintMode.Free : LayoutPrintMode.Normal;
                // needRefreshMap is false here, so the map is redrawn once at the end instead of
                // after each page; the two true flags give A4-proportioned pages with a
                // page-number badge.
                foreach (var node in fitNodeArr)
                {
                    //A4-饱和
                    BitmapSource imgsource = GetImageFromNode(node, false, true, true);

                    if (imgsource != null)
                    {
                        ret.Add(imgsource);
                    }                    
                }
                // Reset before the NeedCut flags and fold state are restored, so those restores
                // happen outside print mode.
                _layoutHelper.PrintMode = LayoutPrintMode.None;
                // Clear the cut flags set by GetAllCutNode, so a later print or a normal render
                // does not treat these branches as separate pages.
                foreach (var node in fitNodeArr)
                {
                    node.NeedCut = false;
                }
                RootNode.ReloadFoldState();
            }
            else
            {
                // Free layout uses A4 proportions without a page badge and refreshes the map right
                // after drawing, before the scroll position is restored below.
                var imgSource = GetImageFromNode(RootNode, true, true);
                if (imgSource != null)
                {
                    ret.Add(imgSource);
                }
            }

            //恢复UI位置
            mindMap.RenderWithInitPoint(point);
            return ret;
        }

        /// <summary>
        /// 对节点进行排序--在树中的layer越大排后
        /// </summary>
        /// <param name="nodes"></param>
        private void sortPrintNodes(ref List<MindBaseNode> nodes)
        {
            // Sorts by GetNodeLevel ascending, so shallower branches come first; List.Sort is not
            // stable, so branches on the same level may come out in any order.
            nodes.Sort((a,b)=> {
                return a.GetNodeLevel().CompareTo(b.GetNodeLevel());
            });
            // Numbering starts at 1 in sorted order; for example, branches at levels 0, 1 and 2
            // get pages 1, 2 and 3.
            int printIndex = 1;
            foreach (var node in nodes)
            {
                node.PrintPageIndex = printIndex;
                printIndex++;
            }
        }

        /// <summary>
        /// Lays out a node's branch at a temporary position inside a page rectangle, and returns
        /// that rectangle with its origin at zero. With A4PageScale the rectangle is grown to A4
        /// proportions and pageScale becomes the rectangle width divided by the A4 page width.
        /// nodeMoveOffset is nonzero only in free layout, and the caller must move the branch back
        /// by its negation.
        /// </summary>
        private Rect tempLayoutNode(MindBaseNode node,bool A4PageScale,ref double pageScale,out Point nodeMoveOffset)
        {
            Size size = new Size();
            Rect layoutRect = new Rect();
                                        //调整图片内容位置
            if (m_isFreeLayout)
            {
                // In free layout the branch keeps its hand-placed position, so its current
                // bounding rectangle supplies both the size and the Location subtracted later.
                layoutRect = _layoutHelper.GetLayoutRectForBranch(node);
                size = layoutRect.Size;
            }
            else
            {
                // In normal layout only the size is needed, because the branch is laid out again
                // from a new starting point further down.
                size = _layoutHelper.GetTotalNeedsSizeForNode(node);
            }
            node.LoadAllNodeImage();
            // 130 and 65 are fixed total margins; half of each ends up on either side after
            // centring below.
            double wLen = size.Width + 130, hLen = size.Height + 65;
            // Only one side is enlarged so the content keeps its size on the page. Example: 2000 x
            // 500 is landscape; 500 / 827 * 1169 is about 707, which is less than 2000, so the
            // height becomes 2000 / 1169 * 827 + 1, about 1416. pageScale is then 2000 / 1169,
            // about 1.71.
            if (A4PageScale)
            {
                // Exactly square content (wLen equal to hLen) takes the portrait branch.
                if (wLen > hLen)//横版
                {
                    // The page is too short for its width, so the height is raised to match A4
                    // landscape proportions; otherwise the width is raised instead.
                    if (hLen / A4_Width * A4_Height < wLen)
                    {
                        hLen = wLen / A4_Height * A4_Width + 1;
                    }
                    else
                    {
                        wLen = hLen / A4_Width * A4_Height + 1;
                    }
                   
                    // In landscape the long side of the page maps to A4_Height, so the scale is
                    // measured against that side.
                    pageScale = wLen / A4_Height;
                }
                else //立版
                {
                    // Portrait example: 400 x 500; 400 / 827 * 1169 is about 565, which is not
                    // less than 500, so the height becomes 566 and pageScale becomes 400 / 827,
                    // about 0.48. A scale below 1 makes the renderers draw small content larger.
                    if (wLen / A4_Width * A4_Height < hLen)
                    {
                        wLen = hLen / A4_Height * A4_Width + 1;
                    }
                    else
                    {
                        hLen = wLen / A4_Width * A4_Height + 1;
                    }
                    // pageScale is the factor by which this page is wider than A4; the renderers
                    // divide by it to bring the page back to A4 size.
                    pageScale = wLen / A4_Width;
                }
            }
            double xMore = 0;
            double yMore = 0;
            // Centre the content in the possibly enlarged page.
            xMore = (wLen - size.Width) / 2;
            yMore = (hLen - size.Height) / 2;


            nodeMoveOffset = new Point();
            if (m_isFreeLayout)
            {
                //右侧和底部还有多少空间（无视空间左和上的间距，保证内容的四周上下左右边距基本相同）
                var offset =new Point((int)(xMore - layoutRect.Location.X),(int)(yMore - layoutRect.Location.Y));
                // The offset is truncated to whole units and subtracts the branch's current
                // Location, so its top-left corner lands at (xMore, yMore); the caller must apply
                // the negated offset afterwards.
                FreeLayoutHelper.MoveNodeBranchWithOffset(node,offset,BaseLayoutHelper.MoveMode.PrintLayout, _isFlowChart);
                nodeMoveOffset = offset;
            }
            else
            {
                if (node.ParentNode == null)
                {
                    // The target point is the centring margin plus the node's LeftTopOffset, and
                    // the branch and its subnodes are laid out from there, which changes the live
                    // node positions until the map is rendered again.
                    _layoutHelper.LayoutNodeAndSubnodes(node, new Point(xMore + node.LayoutPosiUtil.LeftTopOffset.X, yMore + node.LayoutPosiUtil.LeftTopOffset.Y));
                }
                else
                {
                    _layoutHelper.LayoutNodeAndSubnodes(node, new Point(xMore + node.LayoutPosiUtil.LeftTopOffset.X, yMore + node.LayoutPosiUtil.LeftTopOffset.Y));
                }
            }

            Point p = new Point();
            // The rectangle starts at zero, so it is the page in its own coordinates, not in map
            // coordinates.
            layoutRect = new Rect(p,new Size(wLen, hLen));
            return layoutRect;
        }


        /// <summary>
        /// 获取DrawintVisual对象
        /// </summary>
        /// <returns></returns>
        public DrawingVisual GetDrawingVisualFromNode(MindBaseNode node,Action<DrawingVisual> Render = null,bool needRefreshMap = true)
        {
            // IsPrintMode stays true through the temporary layout and the drawing, and is set back
            // after the drawing context is closed.
            _layoutHelper.IsPrintMode = true;
            Point nodeMoveOffset = new Point();

           
            DrawingVisual dv = new DrawingVisual();
            try
            {
                double pageScale = 1;
                // With A4PageScale false, pageScale stays 1 and the page is the content plus the
                // fixed margins.
                var layoutRect = this.tempLayoutNode(node,false, ref pageScale,out nodeMoveOffset);

                double renderScale = 1;
                var renderImgWidth = layoutRect.Size.Width;


                using (var dc = dv.RenderOpen())
                {
                    double mark = 100.5;//偏移0.5个像素
                    // renderScale and pageScale are both 1 here, so this transform leaves sizes
                    // unchanged, unlike the 1.5 used for bitmaps.
                    ScaleTransform scaleTransform = new ScaleTransform(renderScale / pageScale, renderScale / pageScale);
                    dc.PushTransform(scaleTransform);

                    dc.DrawRectangle(backBrush, new Pen(Brushes.White, 0), layoutRect);
                    GuidelineSet guidelines = new GuidelineSet();
                    guidelines.GuidelinesX.Add(mark);
                    guidelines.GuidelinesY.Add(mark);
                    dc.PushGuidelineSet(guidelines);

                    bool isrootFolded = false;
                    // Connectors to children are drawn only for an unfolded node, and before the
                    // node contents, so the nodes paint over the line ends.
                    if (!node.Folded)
                    {
                        //绘制直线
                        if(node.IsRootNode() && node.Map.IsFlowChart())
                        {
                            //不能直接从根节点划线，对于流程图根节点第一层子节点，要把左侧的线划到横竖之间的转弯点
                            _layoutHelper.DrawConnetPath(node, null, dc, mindMap.GetLineType(null, null),0, 0);
                            // The flag is passed to RenderLineInContext below; it is true only for
                            // an unfolded flow-chart root.
                            isrootFolded = true;
                        }
                        else
                        {
                            // Each direct child's connector path is drawn with the map's default
                            // line type and two zero arguments, which the bitmap methods leave
                            // out.
                            foreach (var childNode in node.ChildNodes)
                            {
                                //绘制直线
                                _layoutHelper.DrawConnetPath(childNode, null, dc, mindMap.GetLineType(null, null), 0, 0);
                            }
                           
                        }
                    }

                    //绘制直线
                    node.RenderLineInContext(dc, isrootFolded);
                    node.RenderInContext(dc);
                    // Not needed inside using; disposing the context closes it as well.
                    dc.Close();
                }


                _layoutHelper.IsPrintMode = false;
            }
            catch (Exception ep)
            {
                // On failure the exception is only logged, and the visual is still returned with
                // whatever had been drawn.
                Logger.LogException("GetDrawingVisualFromNode异常",ep);
            }


            // The branch is shifted back in HandLayout mode by the negated offset; this runs
            // outside the try, so it also happens after a logged failure.
            if (m_isFreeLayout)
            {
                if (nodeMoveOffset.X != 0 || nodeMoveOffset.Y != 0)
                {
                    //恢复平移
                    FreeLayoutHelper.MoveNodeBranchWithOffset(node, new Point(-nodeMoveOffset.X, -nodeMoveOffset.Y), BaseLayoutHelper.MoveMode.HandLayout, _isFlowChart);
                    // The branch was moved back, so the map must be redrawn whatever the caller
                    // asked.
                    needRefreshMap = true;
                }
            }
            if (needRefreshMap)
            {
                // The map is re-rendered focused on the root, which redraws it at the restored
                // node positions.
                mindMap.RenderWithFocusNode(RootNode);
            }


            return dv;
        }

        /// <summary>
        /// 从节点获取图片
        /// </summary>
        /// <returns></returns>
        public RenderTargetBitmap GetImageFromNode(MindBaseNode node, bool needRefreshMap = true,bool A4PageScale = false,bool needPageCount = false)
        {
            _layoutHelper.IsPrintMode = true;
            // Clears the flag while this node is laid out and drawn as a page, so the node itself
            // is treated as content; its descendants keep their own NeedCut flags.
            bool needCut = node.NeedCut;
            node.NeedCut = false;
            Point nodeMoveOffset = new Point();

            // Distance of the page-number badge from the page's top-right corner, in A4 units.
            Point roundPoint = new Point(20, 20);

            RenderTargetBitmap bitmap = null;
            try
            {
                double pageScale = 1;
                
                var layoutRect = this.tempLayoutNode(node,A4PageScale,ref pageScale,out nodeMoveOffset);

                // Renders at 1.5 times the A4 size to give the bitmap more pixels.
                double renderScale = 1.5;
                var renderImgWidth = layoutRect.Size.Width;
                DrawingVisual dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    double mark = 100.5;//偏移0.5个像素
                    // Dividing by pageScale shrinks an oversized page back to A4 size; 1.5 then
                    // adds resolution.
                    ScaleTransform scaleTransform = new ScaleTransform(renderScale / pageScale, renderScale / pageScale);
                    dc.PushTransform(scaleTransform);

                    dc.DrawRectangle(backBrush, new Pen(Brushes.White, 0), layoutRect);
                    GuidelineSet guidelines = new GuidelineSet();
                    guidelines.GuidelinesX.Add(mark);
                    guidelines.GuidelinesY.Add(mark);
                    dc.PushGuidelineSet(guidelines);

                    bool isrootFolded = false;
                    if (!node.Folded)
                    {
                        //绘制直线
                        if (node.IsRootNode() && node.Map.IsFlowChart())
                        {
                            //不能直接从根节点划线，对于流程图根节点第一层子节点，要把左侧的线划到横竖之间的转弯点
                            _layoutHelper.DrawConnetPath(node, null, dc, mindMap.GetLineType(null, null));
                            isrootFolded = true;
                        }
                        else
                        {
                            foreach (var childNode in node.ChildNodes)
                            {
                                //绘制直线
                                _layoutHelper.DrawConnetPath(childNode, null, dc, mindMap.GetLineType(null, null));
                            }
                        }
                    }
                    //绘制直线
                    node.RenderLineInContext(dc, isrootFolded);
                    // The true argument is passed here and in GetPageVisualFromNode, but not in
                    // GetDrawingVisualFromNode.
                    node.RenderInContext(dc,true);

                    if (needPageCount)
                    {
                        #region 绘制页面页码

                        // Undo pageScale so the badge is drawn in A4 units and keeps the same size
                        // on every page.
                        dc.PushTransform(new ScaleTransform(pageScale, pageScale));
                        Typeface typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                        FormattedText formatText = new FormattedText("页码" + node.PrintPageIndex.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 14, Brushes.White);

                        // Text size is truncated and padded: 8 extra units of width give 4 on each
                        // side, and 6 extra units of height give 3 above and below, matching the
                        // text offset below. Example: text 50.3 x 18.6 gives a badge of 59 x 25.
                        var tHeight = (int)(formatText.Height) + 1;
                        var tWidth = (int)(formatText.Width) + 1 + 8;

                        var rHeight = tHeight + 6;

                        //圆角矩形
                        var rect = new Rect((int)(Math.Round(renderImgWidth / pageScale) - tWidth- roundPoint.X), roundPoint.Y, tWidth, rHeight);
                        dc.PushGuidelineSet(mindMap.GenerateGuidelines(rect.Location,rect.Size));
                        // Dark grey with alpha 200, so the white text stays readable over any
                        // background.
                        dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 51, 51, 51)), null, rect);

                        //文本
                        Point dot = new Point(rect.X + 4, rect.Y + 3);
                        dc.DrawText(formatText, dot);

                        // Nothing is drawn after this push; the pushes are dropped when the
                        // context closes.
                        dc.PushTransform(new ScaleTransform(renderScale, renderScale));
                        #endregion end
                    }
                    dc.Close();
                }

                _layoutHelper.IsPrintMode = false;

                var content = dv.ContentBounds;
                var des = dv.DescendantBounds;
                // Rasterized only after the context is closed, because the visual holds no content
                // until its drawing context is closed.
                bitmap = DrawingVisualUtils.DrawingVisualToBitmap(dv);
            }
            catch (Exception ep)
            {
                // After a failure bitmap stays null, so callers such as GetPrintImages leave that
                // page out.
                Logger.LogException("GetImageFromNode异常", ep);
            }


            if (m_isFreeLayout)
            {
                if (nodeMoveOffset.X != 0 || nodeMoveOffset.Y != 0)
                {
                    //恢复平移
                    FreeLayoutHelper.MoveNodeBranchWithOffset(node, new Point(-nodeMoveOffset.X, -nodeMoveOffset.Y), BaseLayoutHelper.MoveMode.HandLayout, _isFlowChart);
                    needRefreshMap = true;
                }
            }
            // Restored after the branch has been shifted back, and outside the try, so the flag
            // returns even after a logged failure.
            node.NeedCut = needCut;
            if (needRefreshMap)
            {
                mindMap.RenderWithFocusNode(RootNode);
            }
            return bitmap;
        }



        #region drawingvisual方式打印

        /// <summary>
        /// 获取打印内容
        /// </summary>
        /// <returns></returns>
        public List<DrawingVisual> GetPrintVisual()
        {
            // Follows the same steps as GetPrintImages, but keeps each page as a DrawingVisual at
            // 1.5 times A4 size instead of rasterizing it.
            List<DrawingVisual> ret = new List<DrawingVisual>();

            var point = new Point(ScrollView.HorizontalOffset, ScrollView.VerticalOffset);
            if (m_isFreeLayout == false)
            {
                RootNode.UnFoldState();

                var fitNodeArr = GetAllCutNode();

                //node页面index赋值
                sortPrintNodes(ref fitNodeArr);

                _layoutHelper.PrintMode = m_isFreeLayout ? LayoutPrintMode.Free : LayoutPrintMode.Normal;
                foreach (var node in fitNodeArr)
                {
                    //A4-饱和
                    var visual = GetPageVisualFromNode(node, false, true, true);

                    if (visual != null)
                    {
                        ret.Add(visual);
                    }
                }
                _layoutHelper.PrintMode = LayoutPrintMode.None;
                // Clears the flags set by GetAllCutNode once every page has been drawn, before the
                // fold state is restored.
                foreach (var node in fitNodeArr)
                {
                    node.NeedCut = false;
                }
                RootNode.ReloadFoldState();
            }
            else
            {
                var visual = GetPageVisualFromNode(RootNode, true, true);
                if (visual != null)
                {
                    ret.Add(visual);
                }
            }

            //恢复UI位置
            mindMap.RenderWithInitPoint(point);

            return ret;
        }

        /// <summary>
        /// 从节点获取图片
        /// </summary>
        /// <returns></returns>
        public DrawingVisual GetPageVisualFromNode(MindBaseNode node, bool needRefreshMap = true, bool A4PageScale = false, bool needPageCount = false)
        {
            _layoutHelper.IsPrintMode = true;

            bool needCut = node.NeedCut;
            node.NeedCut = false;
            Point nodeMoveOffset = new Point();

            Point roundPoint = new Point(20, 20);

            // Created before the try, so this method returns a visual even when drawing fails part
            // way.
            DrawingVisual dv = new DrawingVisual();
            try
            {
                double pageScale = 1;

                var layoutRect = this.tempLayoutNode(node, A4PageScale, ref pageScale, out nodeMoveOffset);

                double renderScale = 1.5;
                var renderImgWidth = layoutRect.Size.Width;
              
                using (var dc = dv.RenderOpen())
                {
                    double mark = 100.5;//偏移0.5个像素
                    ScaleTransform scaleTransform = new ScaleTransform(renderScale / pageScale, renderScale / pageScale);
                    dc.PushTransform(scaleTransform);

                    dc.DrawRectangle(backBrush, new Pen(Brushes.White, 0), layoutRect);
                    GuidelineSet guidelines = new GuidelineSet();
                    guidelines.GuidelinesX.Add(mark);
                    guidelines.GuidelinesY.Add(mark);
                    dc.PushGuidelineSet(guidelines);

                    bool isrootFolded = false;
                    if (!node.Folded)
                    {
                        //绘制直线
                        if (node.IsRootNode() && node.Map.IsFlowChart())
                        {
                            //不能直接从根节点划线，对于流程图根节点第一层子节点，要把左侧的线划到横竖之间的转弯点
                            _layoutHelper.DrawConnetPath(node, null, dc, mindMap.GetLineType(null, null));
                            isrootFolded = true;
                        }
                        else
                        {
                            foreach (var childNode in node.ChildNodes)
                            {
                                //绘制直线
                                _layoutHelper.DrawConnetPath(childNode, null, dc, mindMap.GetLineType(null, null));
                            }
                        }
                    }
                    //绘制直线
                    node.RenderLineInContext(dc, isrootFolded);
                    node.RenderInContext(dc, true);

                    if (needPageCount)
                    {
                        #region 绘制页面页码

                        // From here the badge code matches GetImageFromNode, so any change to the
                        // badge layout has to be made in both methods.
                        dc.PushTransform(new ScaleTransform(pageScale, pageScale));
                        Typeface typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                        FormattedText formatText = new FormattedText("页码" + node.PrintPageIndex.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 14, Brushes.White);

                        var tHeight = (int)(formatText.Height) + 1;
                        var tWidth = (int)(formatText.Width) + 1 + 8;

                        var rHeight = tHeight + 6;

                        //圆角矩形
                        var rect = new Rect((int)(Math.Round(renderImgWidth / pageScale) - tWidth - roundPoint.X), roundPoint.Y, tWidth, rHeight);
                        dc.PushGuidelineSet(mindMap.GenerateGuidelines(rect.Location,rect.Size));
                        dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 51, 51, 51)), null, rect);

                        //文本
                        Point dot = new Point(rect.X + 4, rect.Y + 3);
                        dc.DrawText(formatText, dot);

                        dc.PushTransform(new ScaleTransform(renderScale, renderScale));
                        #endregion end
                    }
                    // The visual is returned as a drawing, without rasterizing, so its
                    // ContentBounds and scale are left for the caller to handle.
                    dc.Close();
                }

                _layoutHelper.IsPrintMode = false;

                
            }
            catch (Exception ex)
            {
                // Unlike the bitmap method, nothing here tells the caller that drawing failed;
                // only the log records it.
                Logger.LogException("GetPageVisualFromNode异常", ex);
            }

            if (m_isFreeLayout)
            {
                if (nodeMoveOffset.X != 0 || nodeMoveOffset.Y != 0)
                {
                    //恢复平移
                    FreeLayoutHelper.MoveNodeBranchWithOffset(node, new Point(-nodeMoveOffset.X, -nodeMoveOffset.Y), BaseLayoutHelper.MoveMode.HandLayout, _isFlowChart);
                    needRefreshMap = true;
                }
            }
            node.NeedCut = needCut;
            if (needRefreshMap)
            {
                // Each page of GetPrintVisual skips this refresh, because needRefreshMap is false
                // there and only free layout forces it.
                mindMap.RenderWithFocusNode(RootNode);
            }
            return dv;
        }



        #endregion end


        //获取所有需要打印的子图
        private List<MindBaseNode> GetAllCutNode()
        {
            // Each found node is flagged NeedCut before the next search from the root, and the
            // loop runs until the helper reports null.
            List<MindBaseNode> nodes = new List<MindBaseNode>();
            MindBaseNode node;
            _layoutHelper.GetFitNodeForSize(RootNode, out node);
            while (node != null)
            {
                nodes.Add(node);
                node.NeedCut = true;
                _layoutHelper.GetFitNodeForSize(RootNode, out node);
            }
            // The root is added last as the page holding everything not cut away, unless the
            // helper already returned it as a cut, so it never appears twice.
            if (RootNode.NeedCut == false)
            {
                nodes.Add(RootNode);
            }

            return nodes;
        }

    }
}
