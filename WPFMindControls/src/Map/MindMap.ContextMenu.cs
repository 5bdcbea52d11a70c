/*
 * Lays out and draws a mind map, builds its right-click menu, passes editor callbacks on to
 * events, and exports a node's subtree to XPS, PDF or an image file. Render sizes the control from
 * the layout helper, runs a pre-layout pass and then a layout pass from the root, renders nodes
 * recursively, repaints backgroundVisual with the connectors, and finally raises RenderFinished.
 * popContextMenu builds a new menu on every call from four inputs: whether a node or the canvas
 * was clicked, the database type, flow-chart mode and the student-version flag. All three exports
 * share one sequence: a save dialog, a notice window, a visual from GetNodeDrawingVisual, a
 * MapXPSDocument write, an asynchronous MemoryClear call, closing the notice, and an error dialog
 * if the write reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WPFMindControls.Layout;
using WPFMindControls.Node;
using WPFMindControls.Line;
using WPFMindControls.PrintScreenshot;
using WPFMindControls.Data;
using WPFMindControls.Other;
using MindNetForWPF.PrintScreenshot;
using System.Windows.Controls;
using WPFMindControls.Other.Customize;
using FormulaCommons;
using System.Windows.Documents;
using System.Windows.Input;
using WPFMindControls.Map;
using FormulaTextEditor.Controls;
using System.Diagnostics.Contracts;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using MindNetForWPF;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;

namespace WPFMindControls.Map
{
    /// <summary>
    /// 脑图大类，包含脑图数据，对脑图节点的连接线进行处理
    /// </summary>
    public partial class MindMap : IKeyboardOwner
    {
        /// <summary>
        /// 直接调用脑图绘制函数，进行脑图的绘制
        /// </summary>
        public void Render()
        {
            // The counter is incremented on every call, even when there is no root node and
            // nothing gets laid out.
            renderCount++;

            if (RootNode != null)
            {
                Size size = _layoutHelper.GetTotalNeedsSizeForNode(RootNode);

                //增加的margin宽度，这样在拖动后才有空间可拖
                size = new Size(Math.Max(this.ScrollView.ViewportWidth, size.Width) + MarginWidth * 2, Math.Max(this.ScrollView.ViewportHeight, size.Height) + MarginWidth);
                // Width gets the margin on both sides but height gets it only once. Example:
                // viewport 800x600, needed size 1000x400, MarginWidth 50 gives Width =
                // max(800,1000)+100 = 1100 and Height = max(600,400)+50 = 650.
                this.Width = size.Width;
                this.Height = size.Height;

                // The pre-layout pass runs before the real layout pass, and both start the root at
                // the origin (0,0).
                _layoutHelper.PreLayoutNodeAndSubnodes(RootNode, new Point());

                _layoutHelper.LayoutNodeAndSubnodes(RootNode, new Point(), false);
            }

            //渲染脑图的状态
            isRendered = true;

            //从根节点开始，渲染该节点及其子孙节点
            RootNode?.RenderRecursive();

            //执行背景的渲染
            RenderBackground();

            // Here the new-button state is refreshed only when a node is hovered and the database
            // is SQLite, while RedrawConnectPath refreshes it for any database type.
            if (CurrentHoveredNode != null && DatabaseType == DatabaseType.SQLite)
            {
                configNewBtnState();
            }

            // Raised last, after the background is drawn, and also when RootNode is null.
            RenderFinished?.Invoke();
        }

        /// <summary>
        /// 测试连线情况的绘制函数，将节点及其子孙节点的连线画到给定的绘图上下文中
        /// </summary>
        private void TestDraw(DrawingContext dc, MindBaseNode node)
        {
            // Draws debug connectors in red. The root has no parent, so it draws nothing for
            // itself, but the recursion below still visits its children.
            MindBaseNode parentNode = node.ParentNode;
            if (parentNode != null)
            {
                // 连线的路线拐弯点
                List<Point> linePoints = MindLineLayout.TestGetLineKeyPoints(parentNode, node);
                Pen pen = new Pen(System.Windows.Media.Brushes.Red, 1);
                // Draws one segment between each pair of consecutive key points, so n points give
                // n-1 segments. Example: 3 points draw p0-p1 and p1-p2, and the break at the last
                // index stops the read of linePoints[i+1] past the end.
                for (int i = 0; i < linePoints.Count; i++)
                {
                    if (i == linePoints.Count - 1)
                    {
                        break;
                    }
                    Point p1 = linePoints[i];
                    Point p2 = linePoints[i + 1];
                    dc.DrawLine(pen, p1, p2);
                }
            }

            //如果该节点可以展开
            if (node.ChildNodes != null)
            {
                // Recursion goes as deep as the subtree, so every descendant's connector to its
                // parent is drawn.
                foreach (MindBaseNode subNode in node.ChildNodes)
                {
                    TestDraw(dc, subNode);
                }
            }
        }

        /// <summary>
        /// 背景渲染和父子连接线的渲染
        /// </summary>
        private void RenderBackground()
        {
            // RenderOpen discards what backgroundVisual held before, so each call repaints the
            // whole background and every connector from scratch.
            using (DrawingContext dc = backgroundVisual.RenderOpen())
            {
                // The same value is used as the single vertical and the single horizontal
                // guideline pushed below, so the connector drawing is pixel-snapped against it.
                var offset = 100.5;

                // The fill covers the full Width and Height that Render assigned, so it must run
                // after sizing or part of the canvas stays unpainted.
                dc.DrawRectangle(this.backBrush, new Pen(System.Windows.Media.Brushes.White, 0), new Rect(0, 0, this.Width, this.Height));
                // 画连接线
                var guideLines = new GuidelineSet(new[] { offset }, new[] { offset });
                dc.PushGuidelineSet(guideLines);
                // Drawing starts at the root with a null parent, and the line type comes from
                // GetLineType called with no specific nodes.
                this._layoutHelper.DrawConnetPath(this.RootNode, null, dc, this.GetLineType(null, null));
            }
        }

        /// <summary>
        /// Repaints only the background and connectors, with the same drawing as RenderBackground
        /// and no relayout or node rendering. It then refreshes the new-button state whenever a
        /// node is hovered, whatever the database type.
        /// </summary>
        public void RedrawConnectPath()
        {
            using (DrawingContext dc = backgroundVisual.RenderOpen())
            {
                var offset = 100.5;

                dc.DrawRectangle(this.backBrush, new Pen(System.Windows.Media.Brushes.White, 0), new Rect(0, 0, this.Width, this.Height));
                // 画连接线
                var guideLines = new GuidelineSet(new[] { offset }, new[] { offset });
                dc.PushGuidelineSet(guideLines);
                this._layoutHelper.DrawConnetPath(this.RootNode, null, dc, this.GetLineType(null, null));
            }

            if (CurrentHoveredNode != null)
            {
                configNewBtnState();
            }
        }

        public bool IsFlowChart()
        {
            // A missing MapModel counts as not a flow chart.
            if (this.MapModel != null && this.MapModel.ItemType == MMItemType.FlowChart)
                return true;

            return false;
        }

        private void popContextMenu(MindBaseNode node)
        {
            // The click position is stored in LastMousePoint before the menu is built, so handlers
            // run later can use where the user right-clicked.
            Point point = Mouse.GetPosition(this);
            LastMousePoint = point;

            ContextMenu menu = new ContextMenu();

            // True exactly when the database type is SQLite. Most item groups below depend on this
            // flag.
            bool isAliYunDB = this.DatabaseType == DatabaseType.SQLite;
            bool isFlowChart = this.IsFlowChart();

            // Canvas click: the root becomes the right-click target, so node-based handlers such
            // as expand or collapse act on the whole map.
            if (node == null)
            {
                /**************以下是点击右键画布****************/

                _currentRightClickNode = RootNode;

                menu.MaxHeight = 600;
                MenuItem itemExpandAll = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);
                MenuItem itemCollapseAll = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);
                MenuItem itemSelectAll = WPFUtil.CreateMenuItem("全选", Item_SelectAll_Click);

                MenuItem itemReDownloadImage = WPFUtil.CreateMenuItem("重新载入图片", Item_ReFetchImage_Click);

                //以下两个方法
                MenuItem itemConvertMark = WPFUtil.CreateMenuItem("将所有标注节点转换成普通节点", Item_ConvertLabelToNormalNode_Click);
                MenuItem itemConvertNormal = WPFUtil.CreateMenuItem("恢复转成普通节点的标注节点", Item_ReConvertNormalNodeToLabel_Click);

                // On the canvas, non-flow charts get expand and collapse. Flow charts get only
                // paste, and only with SQLite, so a non-flow chart never offers paste here.
                if (isFlowChart == false)
                {
                    menu.Items.Add(itemExpandAll);
                    menu.Items.Add(itemCollapseAll);
                    menu.Items.Add(new Separator());
                }
                else if (isAliYunDB == true)
                {
                    MenuItem item_paste = WPFUtil.CreateMenuItem("粘贴", Item_Paste_Click);
                    item_paste.InputGestureText = "Ctrl+V";
                    menu.Items.Add(item_paste);
                }

                // Export, print, image reload and select-all are offered only for SQLite. Example:
                // a non-SQLite canvas click on a non-flow chart yields just expand, collapse and a
                // separator.
                if (isAliYunDB == true)
                {
                    MenuItem itemExport = WPFUtil.CreateMenuItem("导出", null);
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成mindnet文件", Map_ExportFile));
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成PDF", Map_ExportPDF));
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成图片", Map_ExportImage));

                    menu.Items.Add(itemExport);

                    MenuItem itemPrint = WPFUtil.CreateMenuItem("打印", Item_PrintNode_Click);
                    menu.Items.Add(itemPrint);
                    menu.Items.Add(new Separator());

                    menu.Items.Add(itemReDownloadImage);
                    menu.Items.Add(itemSelectAll);
                }

                // The label-conversion pair needs all three conditions at once: SQLite, student
                // version and not a flow chart.
                if (isAliYunDB == true && IsStudentVersion == true && isFlowChart == false)
                {
                    menu.Items.Add(itemConvertMark);
                    menu.Items.Add(itemConvertNormal);
                }

                /**************以上是点击右键画布****************/
            }
            else if (isAliYunDB == false)
            {
                // Node click with a non-SQLite database: a short menu. For a flow chart with a
                // non-image node it ends up empty, and the check at the end then suppresses the
                // menu.
                _currentRightClickNode = node;
                menu.MaxHeight = 600;
                MenuItem itemExpandAll = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);
                MenuItem itemCollapseAll = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);

                // For image nodes the image-info item is added before expand and collapse, so it
                // appears at the top of this short menu.
                if (node.NodeModel.NodeType == MMNodeType.ImageNode)
                {
                    menu.Items.Add(new Separator());
                    MenuItem itemImageInfo = WPFUtil.CreateMenuItem("图片信息", Item_ImageInfo);
                    menu.Items.Add(itemImageInfo);
                }

                if (isFlowChart == false)
                {
                    menu.Items.Add(itemExpandAll);
                    menu.Items.Add(itemCollapseAll);
                }
            }
            else
            {
                // 右键节点
                menu.MaxHeight = 600;
                // Full node menu for SQLite: every item is created first, then enabled or disabled
                // by node type and mode, and only then added in a fixed order below.
                _currentRightClickNode = node;
                if (this.DatabaseType == DatabaseType.SQLite)
                {
                    var item_createSubMap = WPFUtil.CreateMenuItem("创建子图", Item_CreateChildMap_Click);
                    var item_moveSubNodeToSubMap = WPFUtil.CreateMenuItem("将子节点迁移到子图", Item_MoveAllChildsToChildMap_Click);
                    // Only a header is set here. Its submenu is filled later from the content-map
                    // search, and it is disabled when that search finds nothing.
                    var item_addContentMap = new MenuItem();
                    {
                        item_addContentMap.Header = "添加子图";
                    }

                    MenuItem itemLocalImage = WPFUtil.CreateMenuItem("本地创建图片节点", Item_CreateImageNode_Click);
                    MenuItem itemCameraImage = WPFUtil.CreateMenuItem("摄像头拍照创建图片节点", Item_Photograph_Click);
                    MenuItem itemPhoneImage = WPFUtil.CreateMenuItem("手机拍照创建图片节点", Phone_Photograph_Click);
                    MenuItem itemNewTableNode = WPFUtil.CreateMenuItem("新建表格节点", Item_NewTableNode_Click);
                    itemNewTableNode.InputGestureText = "Ctrl+Tab";
                    MenuItem item_createLableNode = WPFUtil.CreateMenuItem("新建标注节点", Item_CreateLabelNode_Click);
                    item_createLableNode.InputGestureText = "Shift+Tab";
                    MenuItem itemInsertFormula = WPFUtil.CreateMenuItem("插入公式", Item_InsertFormulaItem_Click);
                    MenuItem itemInsertTable = WPFUtil.CreateMenuItem("插入表格", Item_InsertTableItem_Click);
                    MenuItem itemMarkImport = WPFUtil.CreateMenuItem("添加重要标记", Item_AddMark_Click);
                    MenuItem itemRemoveMark = WPFUtil.CreateMenuItem("移除重要标记", Item_RemoveMark_Click);

                    MenuItem itemCopy = WPFUtil.CreateMenuItem("复制", Item_Copy_Click);
                    itemCopy.InputGestureText = "Ctrl+C";
                    MenuItem itemCut = WPFUtil.CreateMenuItem("剪切", Item_Cut_Click);
                    itemCut.InputGestureText = "Ctrl+X";
                    MenuItem itemPaste = WPFUtil.CreateMenuItem("粘贴", Item_Paste_Click);
                    itemPaste.InputGestureText = "Ctrl+V";
                    MenuItem itemDelete = WPFUtil.CreateMenuItem("删除", Item_Delete_Click);
                    itemDelete.InputGestureText = "Delete";

                    MenuItem itemReSelectImage = WPFUtil.CreateMenuItem("重新选择图片", Item_ReSelectImage_Click);
                    MenuItem itemReDownloadImage = WPFUtil.CreateMenuItem("重新下载图片", Item_ReDownloadImage_Click);

                    MenuItem item_createParent = WPFUtil.CreateMenuItem("创建父节点", Item_CreateParentNode_Click);
                    MenuItem itemExpandAll = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);
                    MenuItem itemCollapseAll = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);


                    MenuItem item_nodesPosAlign = null;        //节点对齐
                    MenuItem item_nodesSpaceSame = null;       //节点等距

                    // The alignment and equal-spacing submenus exist only for flow charts, or for
                    // the student version with free layout. Otherwise they stay null and are
                    // skipped when items are added.
                    if (isFlowChart)
                    {
                        item_nodesPosAlign = WPFUtil.CreateMenuItem("对齐方式", null);
                        item_nodesSpaceSame = WPFUtil.CreateMenuItem("等距", null);
                    }
                    else if (IsStudentVersion == true && MapModel.isFreelayout == true)
                    {
                        item_nodesPosAlign = WPFUtil.CreateMenuItem("对齐方式", null);
                        item_nodesSpaceSame = WPFUtil.CreateMenuItem("等距", null);
                    }

                    if (item_nodesPosAlign != null)
                    {
                        const double MenuItemNodesPosAlignIconSize = 13;
                        // Every alignment entry shares Item_NodesPosAlign_Click and passes its
                        // LayoutAlign value as an int, so the handler must tell the entries apart
                        // by that value.
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("左对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Left_Align, "icon_layoutAlign_Left", MenuItemNodesPosAlignIconSize));
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("水平居中对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Center_Align, "icon_layoutAlign_HC", MenuItemNodesPosAlignIconSize));
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("右对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Right_Align, "icon_layoutAlign_Right", MenuItemNodesPosAlignIconSize));
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("顶部对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Top_Align, "icon_layoutAlign_Top", MenuItemNodesPosAlignIconSize));
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("垂直居中对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Middle_Align, "icon_layoutAlign_VC", MenuItemNodesPosAlignIconSize));
                        item_nodesPosAlign.Items.Add(WPFUtil.CreateMenuItem("底部对齐", Item_NodesPosAlign_Click, (int)LayoutAlign.Bottom_Align, "icon_layoutAlign_Bottom", MenuItemNodesPosAlignIconSize));
                        // The whole submenu is enabled or disabled at once from
                        // IsNodesPosAlignEnable, based on the current selection.
                        item_nodesPosAlign.IsEnabled = this.IsNodesPosAlignEnable();
                    }

                    if (item_nodesSpaceSame != null)
                    {
                        const double MenuItemNodesSpaceSameIconSize = 13;

                        // Same pattern as alignment: one handler, with a LayoutSpaceSame value
                        // passed as an int for each direction.
                        item_nodesSpaceSame.Items.Add(WPFUtil.CreateMenuItem("垂直等距", Item_NodesSpaceSame_Click, (int)LayoutSpaceSame.Vertical, "icon_layoutAlign_equalSpaceV", MenuItemNodesSpaceSameIconSize));
                        item_nodesSpaceSame.Items.Add(WPFUtil.CreateMenuItem("水平等距", Item_NodesSpaceSame_Click, (int)LayoutSpaceSame.Horizontal, "icon_layoutAlign_equalSpaceH", MenuItemNodesSpaceSameIconSize));
                        item_nodesSpaceSame.IsEnabled = this.IsNodesSpaceSameEnable();
                    }

                    MenuItem itemSelectAllChildren = WPFUtil.CreateMenuItem("全选所有子节点", Item_SelectAllChildren_Click);

                    MenuItem itemExport = WPFUtil.CreateMenuItem("导出", null);
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成mindnet文件", Item_ExportNodeRecursively_Click));
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成PDF", Item_ExportPDF));
                    itemExport.Items.Add(WPFUtil.CreateMenuItem("导出成图片", Item_ScreenShotToLocal_Click));

                    MenuItem itemScreenshot = WPFUtil.CreateMenuItem("截图", null);
                    MenuItem item_screenshotToLocal = WPFUtil.CreateMenuItem("截图到本地", Item_ScreenShotToLocal_Click);
                    MenuItem itemScreenshotToClipboard = WPFUtil.CreateMenuItem("截图到剪切板", Item_ScreenShotToClipBoard_Click);
                    itemScreenshot.Items.Add(item_screenshotToLocal);
                    itemScreenshot.Items.Add(itemScreenshotToClipboard);

                    MenuItem itemPrint = WPFUtil.CreateMenuItem("打印", Item_PrintNode_Click);

                    // Disabled by default. It is enabled below only for an image node that is not
                    // downloading.
                    itemReSelectImage.IsEnabled = false;

                    // The root cannot be deleted or cut, so those two items are greyed out for it.
                    if (node == RootNode)
                    {
                        itemDelete.IsEnabled = false;
                        itemCut.IsEnabled = false;
                        item_createParent.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        item_createParent.Visibility = Visibility.Hidden;
                    }

                    if (node.NodeModel.NodeType == MMNodeType.ImageNode)
                    {
                        // The cast relies on every node whose NodeType is ImageNode being a
                        // MindImageNode instance.
                        if (((MindImageNode)node).IsImageDownloading == true)
                        {
                            itemReSelectImage.IsEnabled = false;
                        }
                        else
                        {
                            itemReSelectImage.IsEnabled = true;
                        }

                        // Formula, table insertion and export are disabled for image nodes.
                        itemInsertFormula.IsEnabled = false;
                        itemInsertTable.IsEnabled = false;
                        itemExport.IsEnabled = false;
                    }

                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        // Label nodes lose sub-map, expand/collapse, export, image, table, label
                        // and paste items. The sub-map, table and label items are also left out of
                        // the menu for labels further below.
                        item_createSubMap.IsEnabled = false;
                        item_moveSubNodeToSubMap.IsEnabled = false;
                        item_addContentMap.IsEnabled = false;
                        itemCollapseAll.IsEnabled = false;
                        itemExpandAll.IsEnabled = false;

                        itemExport.IsEnabled = false;
                        itemCameraImage.IsEnabled = false;
                        itemPhoneImage.IsEnabled = false;
                        itemNewTableNode.IsEnabled = false;
                        item_createLableNode.IsEnabled = false;
                        itemPaste.IsEnabled = false;
                        itemLocalImage.IsEnabled = false;
                    }
                    else if (isFlowChart == false)
                    {
                        // Failures in the child check or the repository search are published as a
                        // TrackedMessage through the event aggregator instead of escaping, and the
                        // rest of the menu is still built.
                        try
                        {
                            // 判断当前节点是否还有子节点  有则可以移动  否则不能移动
                            if (node.ChildNodes.Count == 0)
                            {
                                item_moveSubNodeToSubMap.IsEnabled = false;
                            }

                            // 当前节点是图片节点 则禁止创建子图  移动子节点到子图  添加子图
                            if (node.NodeModel.NodeType == MMNodeType.ImageNode)
                            {
                                item_createSubMap.IsEnabled = false;
                                item_moveSubNodeToSubMap.IsEnabled = false;
                                item_addContentMap.IsEnabled = false;
                            }

                            // Searches from the workspace's root file model for content maps that
                            // fit this node's model.
                            MapModel map = node.NodeModel.MapModel.WorkSpaceModel.rootFileModel;

                            var repo = new MapRepository(this.DatabaseType);
                            var searchResult = repo.SearchFitContentMapForNodeModel(node.NodeModel, map);
                            if (searchResult != null && searchResult.Count > 0)
                            {
                                foreach (MapModel childMap in searchResult)
                                {
                                    // Each matching map becomes one submenu entry with its
                                    // MapModel in Tag, so Item_AddContentMap_click can find out
                                    // which map was chosen.
                                    MenuItem one = WPFUtil.CreateMenuItem(childMap.Name, Item_AddContentMap_click);
                                    one.Tag = childMap;
                                    item_addContentMap.Items.Add(one);
                                }
                            }
                            else
                            {
                                if (searchResult.Count == 0)
                                {
                                    item_addContentMap.IsEnabled = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TrackedMessage message = new TrackedMessage(GetType().FullName, MessageType.Exception, ex);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                        }
                    }

                    // Reselect and redownload image are added only for nodes that are not
                    // MindNormalNode instances. Camera, phone and local image creation are always
                    // added.
                    bool isNormalNode = node is WPFMindControls.Node.MindNormalNode;
                    menu.Items.Add(itemCameraImage);
                    menu.Items.Add(itemPhoneImage);
                    menu.Items.Add(itemLocalImage);
                    if (isNormalNode == false)
                    {
                        menu.Items.Add(itemReSelectImage);
                        menu.Items.Add(itemReDownloadImage);
                    }

                    menu.Items.Add(new Separator());

                    // Label nodes skip table creation, label creation and the sub-map group.
                    if (node.NodeModel.NodeType != MMNodeType.Label)
                    {
                        menu.Items.Add(itemNewTableNode);

                        if (isFlowChart == false)
                        {
                            menu.Items.Add(item_createLableNode);
                        }

                        menu.Items.Add(new Separator());

                        // The sub-map group is shown only outside the student version and outside
                        // flow charts.
                        if (IsStudentVersion == false && isFlowChart == false)
                        {
                            menu.Items.Add(item_createSubMap);
                            menu.Items.Add(item_moveSubNodeToSubMap);
                            menu.Items.Add(item_addContentMap);
                            menu.Items.Add(new Separator());
                        }
                    }

                    menu.Items.Add(itemInsertFormula);
                    menu.Items.Add(itemInsertTable);
                    menu.Items.Add(new Separator());

                    // Whether the node has a RankBox decides which mark item appears, so only one
                    // of add and remove is ever shown.
                    if (node.RankBox == null)
                    {
                        menu.Items.Add(itemMarkImport);
                        menu.Items.Add(new Separator());
                    }
                    else
                    {
                        menu.Items.Add(itemRemoveMark);
                        menu.Items.Add(new Separator());
                    }

                    menu.Items.Add(itemCopy);
                    menu.Items.Add(itemCut);
                    menu.Items.Add(itemPaste);
                    menu.Items.Add(new Separator());

                    // Flow charts get no expand, collapse or select-children items.
                    if (isFlowChart == false)
                    {
                        menu.Items.Add(itemExpandAll);
                        menu.Items.Add(itemCollapseAll);
                        menu.Items.Add(itemSelectAllChildren);
                    }

                    // Null when the map is neither a flow chart nor a free-layout student map, and
                    // then nothing is added.
                    if (item_nodesPosAlign != null)
                    {
                        menu.Items.Add(item_nodesPosAlign);
                    }

                    if (item_nodesSpaceSame != null)
                    {
                        menu.Items.Add(item_nodesSpaceSame);
                    }

                    menu.Items.Add(new Separator());

                    // Export, screenshot and print are left out for flow charts.
                    if (isFlowChart == false)
                    {
                        menu.Items.Add(itemExport);
                        menu.Items.Add(itemScreenshot);
                        menu.Items.Add(itemPrint);
                        menu.Items.Add(new Separator());
                    }

                    menu.Items.Add(itemDelete);

                    if (node.NodeModel.NodeType == MMNodeType.ImageNode)     //图片节点，添加逆时针转90°选项
                    {
                        menu.Items.Add(new Separator());
                        MenuItem itemImageLeft = WPFUtil.CreateMenuItem("逆时针转90度", Item_ImageRotateLeft);
                        MenuItem itemImageRight = WPFUtil.CreateMenuItem("顺时针转90度", Item_ImageRotateRight);
                        // Rotation stays disabled until the image has loaded.
                        if (((MindImageNode)node).GetImageLoadedState() == false)
                        {
                            itemImageLeft.IsEnabled = false;
                            itemImageRight.IsEnabled = false;
                        }
                        else
                        {
                            itemImageLeft.IsEnabled = true;
                            itemImageRight.IsEnabled = true;
                        }

                        menu.Items.Add(itemImageLeft);
                        menu.Items.Add(itemImageRight);

                        menu.Items.Add(new Separator());
                        MenuItem itemImageInfo = WPFUtil.CreateMenuItem("图片信息", Item_ImageInfo);
                        menu.Items.Add(itemImageInfo);
                    }

                    //添加恢复丢失节点的右键菜单
                    MenuItem itemRetrive = WPFUtil.CreateMenuItem("找回丢失的节点", Item_ItemRetrive_Click);
                    // Node recovery is offered only outside flow charts.
                    if (isFlowChart == false)
                    {
                        menu.Items.Add(itemRetrive);
                    }
                }
            }

            // 菜单项个数为0时不弹出菜单
            if (menu != null && menu.Items.Count == 0)
            {
                menu = null;
            }

            this.ContextMenu = menu;
        }

        public override void HideToggleTip()
        {
            this.ToggleHideTip(null);
        }

        public override void LinkInsert()
        {
            if (this.CurrentEditNode != null)
            {
                // Forwards only while a node is in edit mode, and the null-conditional call skips
                // it when nothing is subscribed.
                this.NodeLinkInsert?.Invoke(this.CurrentEditNode);
            }
        }

        public override void LinkEditEvent()
        {
            if (this.CurrentEditNode != null)
            {
                this.NodeLinkEdit?.Invoke(this.CurrentEditNode);
            }
        }

        public override void GotoLinkNode(string linkid)
        {
            // The link id is passed through unchanged to subscribers.
            this.NodeLinkGotoEvent?.Invoke(linkid);
        }

        public override void ShowWarn(string title, string info)
        {
            ShowWarning(title, info);
        }

        public override void ShowTabelSetting(bool isTable)
        {
            TableActiveChanged?.Invoke(isTable);
        }

        /// <summary>
        /// 显示自定义属性面板
        /// </summary>
        /// <param name="caretLocation"></param>
        public override void ShowCustomAttributePop(Point caretLocation, CustomAttribute customAttribute, CustomAttribute.AttributeChangedEventHandler attributeChanged)
        {
            // The colors are cleared each time the popup opens, before the attribute object is put
            // into the shared manager instance.
            customAttribute.ForegroundColor = string.Empty;
            customAttribute.BackgroundColor = string.Empty;
            CustomAttributeManager.ShareInstance().CustomAttribute = customAttribute;

            // The caret location is converted to main-window coordinates because the popup is
            // positioned relative to the main window.
            Point absPosition = ConvertPointToMainWindow(caretLocation);

            // The lambda passes every change from the popup straight on to the caller's
            // attributeChanged handler.
            CustomizePopup.ShowInPosition(this, absPosition, (attribute, changeType) => { attributeChanged(attribute, changeType); });
        }

        public override void CloseCustomAttributePop()
        {
            CustomizePopup.Close();
        }

        /// <summary>
        /// 统计图片丢失的个数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_LocalCount(object sender, RoutedEventArgs e)
        {
            int local = 0;
            int upload = 0;
            int uploadNoLink = 0;
            // The three counters are accumulated by reference over the tree starting at the root,
            // then shown in one message box.
            CountImageInfo(this.RootNode, ref local, ref upload, ref uploadNoLink);
            MessageBox.Show("本地图片丢失数：" + local + "\r\n未上传图片数：" + upload + "\r\n未更新链接图片数：" + uploadNoLink);
        }

        /// <summary>
        /// 递归打印节点信息
        /// </summary>
        /// <param name="node"></param>
        /// <param name="strTitle"></param>
        private void Node_DetailInfo(MindBaseNode node, string strTitle = null)
        {
            // A null title is treated as empty, so a top-level call can omit the argument.
            if (strTitle == null)
            {
                strTitle = "";
            }
            // Each line is prefixed with the parent's title. Example: root gives "|--root", a
            // child gives "\t|--child", a grandchild "\t\t|--...".
            string strContent = string.Format("{0}|--{1}", strTitle, node.DebugString());

            // One tab is added per level before recursing, so indentation grows with depth.
            strTitle = "\t" + strTitle;
            foreach (MindBaseNode childNode in node.ChildNodes)
            {
                Node_DetailInfo(childNode, strTitle);
            }
        }

        /// <summary>
        /// 输出所有节点的debug信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Map_DetailInfo(object sender, RoutedEventArgs e)
        {
            if (this.RootNode != null)
            {
                // Walks the whole tree only when a root exists.
                Node_DetailInfo(this.RootNode);
            }

            int n = 0;
            foreach (DrawingVisual v in visuals)
            {
                n++;
            }
        }

        /// <summary>
        /// 获取节点及其子节点的绘图层
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public DrawingVisual GetNodeDrawingVisual(MindBaseNode node)
        {
            // A new MapScreenShot is built on each call from the current brush, scroll view,
            // free-layout flag and layout helper, so it reflects the current state.
            MapScreenShot screenShot = new MapScreenShot(this, this.backBrush, this.ScrollView, this.m_isFreeLayout, this._layoutHelper);

            return screenShot.GetDrawingVisualFromNode(node);
        }

        /// <summary>
        /// 导出xps文档
        /// </summary>
        /// <param name="node"></param>
        /// <param name="defFileName"></param>
        public void NodeExportXPS(MindBaseNode node, string defFileName)
        {
            // Null nodes return before any dialog is shown.
            if (node == null)
            {
                return;
            }

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "XPS文档(*.xps)|*.xps";
            saveFileDialog.FilterIndex = 2;
            saveFileDialog.FileName = defFileName;
            saveFileDialog.RestoreDirectory = true;
            // A cancelled dialog ends the export with no notice window or error.
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // The notice window stays open while the visual is captured and written on the calling
            // thread.
            Window msg = NoticeInfoShow_New("", "正在导出成XPS文件，请稍后…");

            //调用
            DrawingVisual visual = this.GetNodeDrawingVisual(node);
            string strFileName = saveFileDialog.FileName;
            MapXPSDocument m_mapDocument = new MapXPSDocument(this);
            bool hasExport = m_mapDocument.ExportXPS(strFileName, visual, true);
            // MemoryClear is started asynchronously and not awaited, so the notice window closes
            // right away.
            MemoryClear?.BeginInvoke(null, null);
            msg.Close();

            // An error dialog appears only when ExportXPS returns false.
            if (!hasExport)
            {
                ErrorInfoShow("导出成XPS文档", "导出失败！");
            }
        }

        /// <summary>
        /// 导出pdf文档
        /// </summary>
        /// <param name="node"></param>
        /// <param name="defFileName"></param>
        public void NodeExportPDF(MindBaseNode node, string defFileName)
        {
            if (node == null)
            {
                return;
            }
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "PDF文档(*.pdf)|*.pdf";
            saveFileDialog.FilterIndex = 2;
            saveFileDialog.FileName = defFileName;
            saveFileDialog.RestoreDirectory = true;
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            Window msg = NoticeInfoShow_New("", "正在导出成PDF，请稍后…");
            //调用
            DrawingVisual visual = this.GetNodeDrawingVisual(node);
            string strFileName = saveFileDialog.FileName;
            MapXPSDocument m_mapDocument = new MapXPSDocument(this);
            // Same capture path as the XPS export, written with ExportPDF instead.
            bool hasExport = m_mapDocument.ExportPDF(strFileName, visual, true);
            MemoryClear?.BeginInvoke(null, null);
            msg.Close();

            if (!hasExport)
            {
                ErrorInfoShow("导出成PDF", "导出失败！");
            }
        }

        /// <summary>
        /// 导出图片
        /// </summary>
        /// <param name="node"></param>
        /// <param name="defFileName"></param>
        public void NodeExportImage(MindBaseNode node, string defFileName)
        {
            // Image export also needs a root, because every node image is loaded from the root
            // before capture.
            if (this.RootNode == null)
            {
                return;
            }
            if (node == null)
            {
                return;
            }

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "图像文件(*.png)|*.png";
            // The filter string is extended one image type at a time, giving four choices: png,
            // jpg, jpeg and bmp.
            saveFileDialog.Filter += "|图像文件(*.jpg)|*.jpg";
            saveFileDialog.Filter += "|图像文件(*.jpeg)|*.jpeg";
            saveFileDialog.Filter += "|图像文件(*.bmp)|*.bmp";
            saveFileDialog.FilterIndex = 2;
            saveFileDialog.FileName = defFileName;
            saveFileDialog.RestoreDirectory = true;
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            Window msg = NoticeInfoShow_New("", "正在导出成图片，请稍后…");
            // Images for the whole map are loaded, not only the exported subtree, so the captured
            // visual does not miss pictures that are not loaded yet.
            this.RootNode.LoadAllNodeImage();
            //调用
            DrawingVisual visual = this.GetNodeDrawingVisual(node);
            MapXPSDocument m_mapDocument = new MapXPSDocument(this);
            // The file name from the dialog is passed directly to ExportImage.
            bool hasExport = m_mapDocument.ExportImage(saveFileDialog.FileName, visual, true);
            MemoryClear?.BeginInvoke(null, null);
            msg.Close();

            if (!hasExport)
            {
                // An error dialog appears only when ExportImage reports failure.
                ErrorInfoShow("导出成图片", "导出失败！");
            }
        }
    }
}
