/*
 * Turns WPF hit-test results from mouse events on the mind-map canvas into node, line, button and
 * menu actions, and adds rendering helpers that keep the scroll position steady. RunHitTest sends
 * a point through VisualTreeHelper.HitTest with a filter that skips EditorInnerVisual, and the
 * callback passed in (left-button up, right-button down or up, or mouse move) looks at the topmost
 * hit visual. Most branches return Stop after that first visual; the drag branch returns Continue
 * to see past dragged or selected nodes. The move callback keeps shared hover state
 * (CurrentHoveredNode, CurrentHoveredLine, CurrentHoverLineText, m_tempLinkInfo) current and
 * drives cursor shapes and the tooltip button. Link tooltips are shown after 500 ms by showTimer
 * and hidden after 5000 ms by hideTimer, with both timer callbacks marshalled back to the
 * dispatcher.
 */
using DAL;
using Business.BusinessModel;
using FormulaCommons;
using FormulaTextEditor.Controls;
using FormulaTextEditor.Visuals;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFMindControls.Data;
using WPFMindControls.Visualize;
using WPFMindControls.Node;
using WPFMindControls.Line;
using WPFMindControls.FlowChart;
using Business.Enum;

namespace WPFMindControls.Map
{
    public partial class MindMap : FormulaTextEditor.Controls.IKeyboardOwner
    {
        #region Mouse DragEvent Visual相关

        /// <summary>
        /// 鼠标在松开时处理的过程
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private HitTestResultBehavior MouseUpCallBack(System.Windows.Media.HitTestResult result)
        {
            // HitTest reports visuals from topmost to bottommost, and this callback always returns
            // Stop, so VisualHit is the frontmost visual under the released point.
            DependencyObject visual = result.VisualHit;
            // An exact type comparison, so a type derived from VisualButton does not take this
            // branch and falls to the else branch below.
            if (visual.GetType() == typeof(VisualButton))
            {
                var visualButton = (VisualButton)visual;
                // Buttons tagged with a node are that node's own buttons. Untagged buttons are
                // compared against the map's shared newNodeVisualBtn and newLabelVisualBtn in the
                // else-if branches further down.
                if (visualButton.Tag != null)
                {
                    if (visualButton.Tag is MindBaseNode)
                    {
                        var node = visualButton.Tag as MindBaseNode;
                        // Reference comparison against the node's own button fields decides which
                        // action the release means.
                        if (visualButton == node.FoldedBtn)
                        {
                            // The toggle happens only when the release lands on the same node as
                            // preFoldNode. Both right-button callbacks set preFoldNode to null, so
                            // a right press in between cancels a pending fold click.
                            if (preFoldNode != null && preFoldNode == node)
                            {
                                // The toggle depends on the current state: an unfolded node
                                // collapses, a folded one expands. In each case a tracked message
                                // is published and the matching event is raised before the node
                                // changes.
                                if (!node.Folded)
                                {
                                    //埋点记录
                                    Infrastucture.EventNames.TrackedMessage collapseMessage = new Infrastucture.EventNames.TrackedMessage("用户事件-收起子节点");
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(collapseMessage);
                                    NodeFoldMouseUp?.Invoke();
                                    node.FoldSelf(true, true);
                                }
                                else
                                {
                                    //埋点记录
                                    var expandMessage = new Infrastucture.EventNames.TrackedMessage("用户事件-展开子节点");
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(expandMessage);

                                    NodeUnFoldMouseUp?.Invoke();
                                    node.UnfoldSelf(true, true);
                                }
                            }
                        }
                        else if (visualButton == node.SubmapBtn)//处理连接子图
                        {
                            NodeModel model = node.NodeModel;
                            // With no linked maps nothing happens. With exactly one linked map
                            // GotoMap is raised directly. With two or more, a menu lets the user
                            // pick one.
                            if (model.ContentMapModels.Count > 0)
                            {
                                if (model.ContentMapModels.Count == 1)
                                {
                                    //埋点统计:双击子图链接按钮
                                    var trackedMessage = new Infrastucture.EventNames.TrackedMessage("用户事件-节点上跳转到子图");
                                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);

                                    MapModel mapModel = model.ContentMapModels[0];
                                    GotoMap?.Invoke(mapModel);
                                }
                                else
                                {
                                    ContextMenu contextMenu = new ContextMenu();
                                    contextMenu.Style = null;
                                    int i = 0;
                                    // Each item keeps its MapModel in Tag, and all items share the
                                    // Item_GotoContentMap_Click handler.
                                    foreach (var mode in model.ContentMapModels)
                                    {
                                        MenuItem item = WPFUtil.CreateMenuItem(mode.Name, Item_GotoContentMap_Click);
                                        item.Style = null;
                                        item.Tag = mode;
                                        contextMenu.Items.Add(item);
                                        i++;
                                    }

                                    contextMenu.IsOpen = true;
                                }
                            }
                        }
                        else if (visualButton == node.GotoMainMapBtn)//处理跳转到父图
                        {
                            //埋点统计:点击“跳转至父图”按钮
                            var trackedMessage = new Infrastucture.EventNames.TrackedMessage("用户事件-跳转至父图");
                            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);


                            //跳到指定的主图
                            if (node.NodeModel.MapModel.SourceNodeModel != null)
                            {
                                // Navigation happens only when the map has a SourceNodeModel.
                                // Otherwise an error-type tracked message is published and the
                                // view stays put.
                                GotoMainMapEvent?.Invoke(node.NodeModel.MapModel.SourceNodeModel);
                            }
                            else
                            {
                                //埋点统计:尝试跳转至父图失败
                                trackedMessage = new Infrastucture.EventNames.TrackedMessage("尝试跳转至父图失败，找不到关联的节点！", Infrastucture.EventNames.MessageType.Error);
                                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                            }
                        }
                    }
                }
                else if (visualButton == newNodeVisualBtn)//处理Hover节点右侧时的新增子节点事件  
                {
                    // CurrentHoveredNode is maintained by mouseEnterOrLeaveCallback, so the button
                    // acts on whichever node the mouse last hovered. Label nodes never get a text
                    // child from here.
                    MindBaseNode baseHoverNode = CurrentHoveredNode;
                    if (baseHoverNode != null && baseHoverNode.NodeModel.NodeType != MMNodeType.Label)
                    {
                        //埋点统计：新建子节点
                        var trackedMessage = new Infrastucture.EventNames.TrackedMessage("用户事件-新建子节点");
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                        NewTextNode(baseHoverNode);
                    }
                }
                else if (visualButton == newLabelVisualBtn)
                {
                    // The hovered node is recorded as _currentRightClickNode before the menu is
                    // built, so the menu's actions refer to the node the button belonged to.
                    MindBaseNode mindHoverNode = CurrentHoveredNode;
                    _currentRightClickNode = mindHoverNode;
                    ContextMenu contextMenu = new ContextMenu();

                    MenuItem createLabelNodeMenuItem = WPFUtil.CreateMenuItem("新建标注节点", Item_CreateLabelNode_Click);
                    // InputGestureText only displays the shortcut beside the item; it does not
                    // bind the key.
                    createLabelNodeMenuItem.InputGestureText = "Shift+Tab";

                    MenuItem newTableNodeMenuItem = WPFUtil.CreateMenuItem("新建表格节点", Item_NewTableNode_Click);
                    newTableNodeMenuItem.InputGestureText = "Ctrl+Tab";
                    //新建图片节点
                    MenuItem newImageNodeMenuItem = WPFUtil.CreateMenuItem("本地创建图片节点", Item_CreateImageNode_Click);
                    MenuItem newCameraImageNodeMenuItem = WPFUtil.CreateMenuItem("摄像头拍照创建图片节点", Item_Photograph_Click);
                    MenuItem newPhoneImageNodeMenuItem = WPFUtil.CreateMenuItem("手机拍照创建图片节点", Phone_Photograph_Click);
                    //展开所有子节点
                    MenuItem expandNodesRecursivelyMenuItem = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);
                    //收起所有子节点
                    MenuItem collapseNodesRecursivelyMenuItem = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);

                    // Menu order: three image-node items, separator, table and label items,
                    // separator, the three sub-map items, separator, expand-all and collapse-all.
                    contextMenu.Items.Add(newImageNodeMenuItem);
                    contextMenu.Items.Add(newCameraImageNodeMenuItem);
                    contextMenu.Items.Add(newPhoneImageNodeMenuItem);
                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(newTableNodeMenuItem);
                    contextMenu.Items.Add(createLabelNodeMenuItem);
                    contextMenu.Items.Add(new Separator());
                    //创建子图
                    MenuItem createChildMapMenuItem = WPFUtil.CreateMenuItem("创建子图", Item_CreateChildMap_Click);
                    //将所有子节点都加入到子图
                    MenuItem createAllChildNodesToChildMapMenuItem = WPFUtil.CreateMenuItem("将子节点迁移到子图", Item_MoveAllChildsToChildMap_Click);
                    //添加已有子图
                    MenuItem addMapMenuItem = new MenuItem();
                    // Unlike the other items, this one gets no click handler; it acts as a submenu
                    // whose children are the maps found by the search below.
                    addMapMenuItem.Header = "添加子图";
                    // Everything that reads the hovered node or the repository is inside the try.
                    // If CurrentHoveredNode is null, or the search throws, an exception-type
                    // tracked message is published and the menu still opens with whatever state
                    // the items had reached.
                    try
                    {
                        // Moving children into a sub-map is disabled when the node has no
                        // children.
                        if (mindHoverNode.ChildNodes.Count == 0)
                        {
                            //子节点为0 则移除
                            createAllChildNodesToChildMapMenuItem.IsEnabled = false;
                        }
                        //子图为标注节点时移除
                        if (mindHoverNode.NodeModel.NodeType == MMNodeType.Label)
                        {
                            // For a Label node all three sub-map items are disabled, even if the
                            // child-count check above left one enabled.
                            createChildMapMenuItem.IsEnabled = false;
                            createAllChildNodesToChildMapMenuItem.IsEnabled = false;
                            addMapMenuItem.IsEnabled = false;
                        }

                        // Candidate maps are searched within the workspace's root file model,
                        // using a repository created for the map's current DatabaseType.
                        Business.BusinessModel.MapModel rootFile = mindHoverNode.NodeModel.MapModel.WorkSpaceModel.rootFileModel;
                        var repository = new Business.BusinessModel.Repository.MapRepository(DatabaseType);
                        var searchMaps = repository.SearchFitContentMapForNodeModel(mindHoverNode.NodeModel, rootFile);
                        // Each found map becomes a submenu item carrying the MapModel in Tag. An
                        // empty result disables the whole submenu.
                        if (searchMaps != null && searchMaps.Count > 0)
                        {
                            foreach (var item in searchMaps)
                            {
                                MenuItem mapMenuItem = WPFUtil.CreateMenuItem(item.Name, Item_AddContentMap_click);
                                mapMenuItem.Tag = item;
                                addMapMenuItem.Items.Add(mapMenuItem);
                            }
                        }
                        else if (searchMaps.Count == 0)
                        {
                            addMapMenuItem.IsEnabled = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        //埋点统计:添加子图时发生异常
                        var trackedMessage = new Infrastucture.EventNames.TrackedMessage(this.GetType().FullName, Infrastucture.EventNames.MessageType.Exception, ex);
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(trackedMessage);
                    }


                    contextMenu.Items.Add(createChildMapMenuItem);
                    contextMenu.Items.Add(createAllChildNodesToChildMapMenuItem);
                    contextMenu.Items.Add(addMapMenuItem);

                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(expandNodesRecursivelyMenuItem);
                    contextMenu.Items.Add(collapseNodesRecursivelyMenuItem);

                    // Assigning this.ContextMenu replaces whatever menu the map held before,
                    // including menus set by RightMouseUpCallback.
                    this.ContextMenu = contextMenu;

                    // The menu is opened only if it is not already open. PlacementTarget is set to
                    // the map so the default mouse-point placement is computed relative to it.
                    if (!this.ContextMenu.IsOpen)
                    {
                        this.ContextMenu.PlacementTarget = this;
                        this.ContextMenu.IsOpen = true;
                    }
                }
            }
            else
            {
                VisualRank visualRank;
                MindBaseNode node;

                // Non-button visuals: a rank visual opens rank setting for its node, and a node
                // refreshes the flow-chart buttons shown for that node.
                if ((visualRank = visual as VisualRank) != null)
                {
                    SettingRankForNode(visualRank.Node);
                }
                else if ((node = visual as MindBaseNode) != null)//处理画标注框按钮时只能画的效果
                {
                    FlowChartManager?.ConfigChartButtons(node);
                }
            }

            // Stop ends the walk, so only the frontmost visual is handled per release.
            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// Checks the selected lines in order. The first line whose drag rectangle contains pt is
        /// hovered and true is returned. With no selected lines, or no hit, the result is false.
        /// Callers use it to avoid replacing the line's own cursor.
        /// </summary>
        protected bool isOverLineCap(Point pt)
        {
            foreach (MindLine iter in CurrentSelectedLines)
            {
                if (iter.isInDragRect(pt,"isOverLineCap") != LineSelectType.None)
                {
                    iter.Hover(pt);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 处理鼠标移到哪个节点控件或标注框的方法
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public HitTestResultBehavior mouseEnterOrLeaveCallback(System.Windows.Media.HitTestResult result)
        {
            // Cleared on every move. MouseMoveAboveNode sets it again when the mouse is still over
            // a link, and the tooltip-hide test at the end reads it, so only a link hovered during
            // this move keeps the tooltip.
            m_tempLinkInfo = null;
            DependencyObject visual = result.VisualHit;

            // A left drag that did not start on a node skips all hover handling.
            if (_leftMouseDragWithoutNode)
            {
                return HitTestResultBehavior.Stop;
            }

            //Move-From_start
            if (isDragging)
            {
                // 只有在拖动时需要设置一个该成员变量
                MindBaseNode node;
                // While nodes are dragged, only nodes are drop targets. A dragged node returns
                // Continue so the hit test moves on to the node beneath it.
                if ((node = visual as MindBaseNode) != null)  // Only move over nodes
                {
                    // Ignore nodes being dragged
                    if (DraggingNodes.Contains(node))
                        return HitTestResultBehavior.Continue;

                    // In free layout the hovered node and each of its ancestors are checked
                    // against the selection. Example: A is selected and B is A's child; hovering B
                    // walks B, then A, finds A and continues. So DragToNodeEvent is never raised
                    // for a selected node or its descendants.
                    if (m_isFreeLayout)
                    {
                        for (MindBaseNode n = node; n != null; n = n.ParentNode)
                        {
                            if (CurrentSelectedNodes.Contains(n))
                                return HitTestResultBehavior.Continue;
                        }
                    }

                    if (DragToNodeEvent != null)
                        DragToNodeEvent(node);
                }
                else if (_becomeChildTipHasShown)
                {
                    // Leaving nodes during a drag hides the become-child tip if it is showing.
                    HideBecomeChildTop();
                }

                // During a drag the method returns before any hover, cursor or tooltip logic.
                return HitTestResultBehavior.Stop;
            }
            //Move-From_end

            if (CurrentHoveredLine != null)
            {
                // Line and line-text hover are dropped on every move and re-established below only
                // if the hit visual is still a line or line text.
                CurrentHoveredLine.UnHover(mouseMovePoint);
                CurrentHoveredLine = null;
            }
            if (CurrentHoverLineText != null)
            {
                CurrentHoverLineText.UnHover();
                CurrentHoverLineText = null;
            }

            // While the mouse stays inside the hovered node's interface rect, the node keeps its
            // hover even when another visual is hit. The rect is tested in map coordinates, the
            // same space Mouse.GetPosition(this) returns.
            bool bHoverCursors = false;
            if (CurrentHoveredNode != null)
            {
                Rect irect = CurrentHoveredNode.GetInterfaceRect();
                Point pt = Mouse.GetPosition(this);
                if (irect.Contains(pt))
                {
                    bHoverCursors = true;
                }
            }
            bool bLineHoverCursors = false;
            if (bHoverCursors)
            {
                // 鼠标仍在当前Hover节点范围内
            }
            else if (visual is MindBaseNode)//鼠标移到哪个节点控件上时
            {
                MindBaseNode node = visual as MindBaseNode;

                //用于处理移到节点控件上时更新Hover出来的标注框,其他节点全部移除显示的标注框
                FlowChartManager?.ConfigChartButtons(node);

                //解决当还没滑出节点, 又滑入节点时unhover无效的问题
                if (CurrentHoveredNode != node)
                {
                    // Hover and UnHover run only when the hovered node changes, not on every move
                    // over the same node.
                    bHoverCursors = true;
                    if (CurrentHoveredNode != null)
                    {
                        CurrentHoveredNode.UnHover();
                    }

                    MindLine curSelectedLine = CurrentSelectedLine;
                    // When a selected line's cap is being dragged, the node returned by its
                    // GetCapNode is not hovered.
                    if (curSelectedLine != null && curSelectedLine.IsDargging && node == curSelectedLine.GetCapNode())
                    {
                        CurrentHoveredNode = null;
                    }
                    else
                    {
                        CurrentHoveredNode = node;
                        CurrentHoveredNode.Hover();

                        // Here the new-node button state is refreshed only for SQLite, but leaving
                        // a node below refreshes it for any database type.
                        if (this.DatabaseType == DatabaseType.SQLite)
                        {
                            //修改新建按钮的状态
                            configNewBtnState();
                        }
                    }
                }
            }
            else if (visual is FlowChartLineTextBox)  //如果鼠标移到线框上(既包括当前线框也包括线框的修饰)
            {
                FlowChartLineTextBox flowChartLineText = visual as FlowChartLineTextBox;

                bHoverCursors = true;
                CurrentHoverLineText = flowChartLineText;
                CurrentHoverLineText.Hover();
            }
            else if (visual is MindLine)  //连线移入
            {
                MindLine mindLine = visual as MindLine;

                bHoverCursors = true;
                CurrentHoveredLine = mindLine;
                // The line's Hover result is passed on to MouseMoveAboveNode, where true stops
                // that method from changing the cursor.
                bLineHoverCursors = CurrentHoveredLine.Hover(mouseMovePoint);
            }
            else if (visual is MindLineDragBase)
            {
                // A drag handle hovers the line it belongs to, the same as hovering the line
                // itself.
                MindLineDragBase mindLineDragBase = visual as MindLineDragBase;
                bHoverCursors = true;
                CurrentHoveredLine = mindLineDragBase.Line;
                bLineHoverCursors = CurrentHoveredLine.Hover(mouseMovePoint);
            }

            //Move-From_start
            if (bHoverCursors)
            {
                // Reached when the mouse is over a node (still or newly hovered), line text, a
                // line or a line drag handle.
                this.MouseMoveAboveNode(bLineHoverCursors);
            }
            else
            {
                // The arrow cursor is restored only while no mouse button is pressed, so a cursor
                // chosen during a press is kept.
                if (!bLineHoverCursors && Mouse.LeftButton != MouseButtonState.Pressed && Mouse.RightButton != MouseButtonState.Pressed)
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }

                if (CurrentHoveredNode != null)
                {
                    CurrentHoveredNode.UnHover();
                    CurrentHoveredNode = null;

                    //修改新建按钮的状态
                    configNewBtnState();
                }

                if (CurrentHoverLineText != null)
                {
                    CurrentHoverLineText.UnHover();
                    CurrentHoverLineText = null;
                }
            }
            //Move-From_end


            if (visual is VisualAdorner)
            {
                // An image node's adorner adjusts the cursor through the node's ChangeCosur.
                VisualAdorner adorner = visual as VisualAdorner;
                if (adorner.Tag != null && adorner.Tag is MindImageNode)
                {
                    (adorner.Tag as MindImageNode).ChangeCosur(adorner);
                }
            }

            // Only a ChartVisualButton gets the hover flag. Any other visual clears the hover
            // state of all chart buttons.
            if (visual is ChartVisualButton)//改变标注框按钮的状态
            {
                (visual as ChartVisualButton).IsOnHover = true;
            }
            else
            {
                FlowChartManager?.ClearHoverState();//清除标注框按钮的显示状态
            }

            // The chart button group is hidden once the mouse leaves the border of
            // ChartControlFrame.
            if (FlowChartManager.CurrentNode != null)
            {
                //鼠标移动到其他节点,标注框按钮组消失
                if (!FlowChartManager.ChartControlFrame.Border.Contains(mouseMovePoint))
                {
                    FlowChartManager.ConfigChartButtons(null);
                }
            }

            // Both rects are built from Location and Size, in the same map coordinates as
            // mouseMovePoint.
            var newLabelButtonRect = new Rect(newLabelVisualBtn.Location, newLabelVisualBtn.Size);
            var newNodeButtonRect = new Rect(newNodeVisualBtn.Location, newNodeVisualBtn.Size);

            // Button tooltips appear only while newLabelVisualBtn is in the visual tree and no
            // tooltip is already showing. The widths 72 and 114 fit the two texts, and hideTimer
            // hides the tip after 5000 ms.
            if (ContainVisual(newLabelVisualBtn))
            {
                if (newLabelButtonRect.Contains(mouseMovePoint))
                {
                    if (!ContainVisual(toolTipBtn))
                    {
                        CreateToolTip("更多选项...", 72);
                        hideTimer = new System.Threading.Timer(ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);

                    }
                }
                else if (newNodeButtonRect.Contains(mouseMovePoint))
                {
                    if (!ContainVisual(toolTipBtn))
                    {
                        CreateToolTip("新建子节点(Enter)", 114);
                        hideTimer = new System.Threading.Timer(ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);
                    }
                }
            }

            // The tooltip is hidden when the mouse is over neither button and no link was found
            // during this move.
            if (!newLabelButtonRect.Contains(mouseMovePoint) && !newNodeButtonRect.Contains(mouseMovePoint) && m_tempLinkInfo == null)
            {
                HideTipBtn();
            }

            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// 鼠标经过节点的光标变化（节点宽度调整，超链接点击链接）
        /// </summary>
        /// <param name="bHoverCursors"></param>
        private void MouseMoveAboveNode(bool bHoverCursors)
        {
            #region 设置节点宽度光标

            // Sets the cursor for width-resizing on a normal node's edges, or handles link hover.
            // Image nodes only reset the cursor near their body.
            if (CurrentHoveredNode is MindNormalNode)
            {
                MindNormalNode mindNormalNode = (CurrentHoveredNode as MindNormalNode);
                // Converts the mouse point into node-local coordinates, because the edge areas are
                // tested relative to Location. Example: node at (100,50), mouse at (103,60) gives
                // (3,10), which is then tested against LeftEdgeArea and RightEdgeArea.
                Vector vectorMove = mouseMovePoint - mindNormalNode.Location;
                Point pointMove = new Point(vectorMove.X, vectorMove.Y);

                //处理节点宽度光标
                Rect rect = mindNormalNode.LeftEdgeArea;
                bool isMouseOverNodeEdge = rect.Contains(pointMove);
                if (!isMouseOverNodeEdge)
                {
                    rect = mindNormalNode.RightEdgeArea;
                    isMouseOverNodeEdge = rect.Contains(pointMove);
                }

                //当鼠标处在节点边缘的控制条上时
                if (isMouseOverNodeEdge)
                {
                    // Over an edge, SizeWE is set unless a line flagged hover or the mouse is over
                    // a selected line's cap. The early return skips link handling entirely.
                    if (!bHoverCursors && !isOverLineCap(mouseMovePoint))
                        this.Cursor = System.Windows.Input.Cursors.SizeWE;
                    return;
                }
                else
                {
                    if (!bHoverCursors && !isOverLineCap(mouseMovePoint))
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            #endregion

                //处理超链接样式
                Point mousePoint = Mouse.GetPosition(this);
                Rect outRect;

                // Asks the node's text editor for the link under the mouse without a button press;
                // outRect is not used afterwards.
                LinkInfo info = mindNormalNode.TextEditor.OnMouseMoveWithoutPress(mousePoint, out outRect);

                if (info != null)
                {
                    m_tempLinkInfo = info;
                    // A link path is preferred over its URI as the tooltip text. A pending
                    // showTimer is disposed first, so only the latest link can trigger a tooltip
                    // 500 ms later.
                    if (!ContainVisual(toolTipBtn))
                    {
                        string text = null;
                        if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkPath))
                        {
                            text = m_tempLinkInfo.LinkPath;
                        }
                        else if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri))
                        {
                            text = m_tempLinkInfo.LinkUri;
                        }
                        if (!string.IsNullOrEmpty(text) && !ContainVisual(toolTipBtn))
                        {
                            LinkInfo link = m_tempLinkInfo;
                            if (showTimer != null)
                            {
                                showTimer.Dispose();
                                showTimer = null;
                            }
                            showTimer = new System.Threading.Timer(ToggleShowTip, link, 500, System.Threading.Timeout.Infinite);
                        }
                    }

                    // While Ctrl is held over a link, the Hand cursor signals that a click opens
                    // it.
                    if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && !bHoverCursors)
                    {
                        this.Cursor = System.Windows.Input.Cursors.Hand;
                    }
                }
                else
                {
                    // Without a link under the mouse, the node's identity mark icon gets its hover
                    // check instead.
                    mindNormalNode.IdentityMarkIconHover(mousePoint);
                }
            }
            else if (CurrentHoveredNode is MindImageNode)
            {
                //处理鼠标移到图片右下角时的光标样式
                var node = CurrentHoveredNode as MindImageNode;
                Vector vec = mouseMovePoint - node.Location;
                // Beyond 5 units right and down from the image's Location, the cursor returns to
                // the arrow unless a line flagged hover.
                if (vec.X > 5 && vec.Y > 5)
                {
                    if (!bHoverCursors)
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }
        //定时器方法
        private void ToggleHideTip(object state)
        {
            // System.Threading.Timer fires on a thread-pool thread, so the visual work is
            // marshalled to the UI thread with Dispatcher.Invoke, which blocks the timer thread
            // until it finishes.
            this.Dispatcher.Invoke(() =>
            {
                HideTipBtn();
            });
        }
        //定时器方法
        private void ToggleShowTip(object state)
        {
            // Runs on the UI thread via the dispatcher, because the timer fires on a thread-pool
            // thread.
            this.Dispatcher.Invoke(() =>
            {

                // state is the LinkInfo captured when the timer started. The tooltip shows only if
                // that same object is still the hovered link; if the mouse left the link,
                // m_tempLinkInfo was cleared or replaced and the timer is just disposed.
                if (CurrentHoveredNode != null && m_tempLinkInfo != null && m_tempLinkInfo == state)
                {
                    string ctrlHintText = "按住Ctrl并单击来访问链接";
                    string linkText = null;
                    if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkPath))
                    {
                        linkText = m_tempLinkInfo.LinkPath;
                    }
                    else if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri))
                    {
                        linkText = m_tempLinkInfo.LinkUri;
                    }
                    if (!string.IsNullOrEmpty(linkText) && !ContainVisual(toolTipBtn))
                    {
                        Point point = Mouse.GetPosition(this);
                        // A two-line tip, 180 wide, placed 10 left of and 60 above the mouse: the
                        // link on one trimmed line, with the Ctrl hint below it.
                        CreateToolTip(linkText, ctrlHintText, 180, new Point(point.X - 10, point.Y - 60));
                        hideTimer = new System.Threading.Timer(ToggleHideTip, null, 5000, System.Threading.Timeout.Infinite);
                    }
                }
                else
                {
                    if (showTimer != null)
                    {
                        showTimer.Dispose();
                        showTimer = null;
                    }
                }
            });
        }
        /// <summary>
        /// Single-line tip 24 high, placed 10 right of and 20 below mouseMovePoint. TipText is
        /// cleared so no second line from an earlier link tip remains.
        /// </summary>
        private void CreateToolTip(string text, int width)
        {
            ShowTipBtn();

            Brush brush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            var formatText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, brush);
            toolTipBtn.ContentText = formatText;
            toolTipBtn.TipText = null;
            toolTipBtn.Location = new Point(mouseMovePoint.X + 10, mouseMovePoint.Y + 20);
            toolTipBtn.Size = new System.Windows.Size(width, 24);
            toolTipBtn.Render(true);
        }

        private void CreateToolTip(string contentText, string tipText, int width, Point location)
        {
            ShowTipBtn();
            Brush brush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

            Brush brushTip = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            var formatText = new FormattedText(contentText, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, brush);
            // Leaves 10 units of padding. With a width of 180 the link text is limited to 170, cut
            // to one line and ended with an ellipsis.
            formatText.MaxTextWidth = width - 10;

            var formatTextTip = new FormattedText(tipText, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, brushTip);

            formatText.Trimming = TextTrimming.CharacterEllipsis;
            formatText.MaxLineCount = 1;

            toolTipBtn.ContentText = formatText;
            toolTipBtn.TipText = formatTextTip;
            toolTipBtn.Location = location;
            toolTipBtn.Size = new System.Windows.Size(width, 40);
            toolTipBtn.Render(true);
        }
        /// <summary>
        /// Updates the Lost flag on the hovered link and, when it changes, re-renders the text
        /// editor that owns that link.
        /// </summary>
        public void IsLostCurrentLink(bool lost)
        {
            //使超链接状态发生变化
            if (m_tempLinkInfo != null)
            {
                // Owner search order: the editing node first, then the hovered normal node, then
                // the selected nodes, stopping at the first owner found.
                if (m_tempLinkInfo.Lost != lost)
                {
                    m_tempLinkInfo.Lost = lost;
                    var node = CurrentEditNode;

                    if (node != null && node.TextEditor.LinkInfos != null && node.TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                    {
                        node.TextEditor.UpdateContentRender("");
                    }
                    else if (CurrentHoveredNode is MindNormalNode && (CurrentHoveredNode as MindNormalNode).TextEditor.LinkInfos != null && (CurrentHoveredNode as MindNormalNode).TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                    {
                        (CurrentHoveredNode as MindNormalNode).TextEditor.UpdateContentRender("");
                    }
                    else if (CurrentSelectedNodes != null)
                    {
                        foreach (var item in CurrentSelectedNodes)
                        {
                            if (item is MindNormalNode)
                            {
                                var n = item as MindNormalNode;
                                if (n.TextEditor.LinkInfos != null && n.TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                                {
                                    n.TextEditor.UpdateContentRender("");
                                    break;
                                }
                            }
                        }
                    }
                }

                // Each call with lost true raises ErrorInfoShow, even when the flag was already
                // set. The URI is reported in preference to the path.
                if (lost)
                {
                    if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri))
                    {
                        if(ErrorInfoShow!=null)
                            ErrorInfoShow("打开链接失败", "无效的链接: " + m_tempLinkInfo.LinkUri);
                    }
                    else
                    {
                        if (ErrorInfoShow != null)
                            ErrorInfoShow("打开链接失败", "无效的链接: " + m_tempLinkInfo.LinkPath);
                    }
                }
            }
        }

        /// <summary>
        /// 右键松开的处理方法
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private HitTestResultBehavior RightMouseUpCallback(System.Windows.Media.HitTestResult result)
        {
            // Clearing preFoldNode means a fold button released after a right press does not
            // toggle.
            preFoldNode = null;
            DependencyObject visual = result.VisualHit;
            MindBaseNode node;

            // A right release on a node that is not being edited ends any other edit and pops the
            // node menu. On the editing node, the map takes the table-cell menu when a cell is
            // captured, otherwise the editor's menu. The node becomes selected in both cases.
            if ((node = visual as MindBaseNode) != null)
            {
                if (node != CurrentEditNode)
                {
                    if (CurrentEditNode != null)//如果有正在编辑中的节点，则处理编辑结束
                    {
                        EndEditNode(true);
                    }
                    popContextMenu(visual as MindBaseNode);//弹出右键菜单
                }
                else
                {
                    var visualTable = CurrentEditNode.TextEditor.ActiveVisual as VisualTable;
                    if (visualTable != null && visualTable.isCapturedCell())
                    {
                        this.ContextMenu = visualTable.GetContextMenu();
                    }
                    else
                    {
                        this.ContextMenu = CurrentEditNode.TextEditor.GetContextMenu();
                    }
                }
                CurrentSelectedNode = visual as MindBaseNode;
            }
            else if (visual.Equals(backgroundVisual))
            {
                if (CurrentEditNode != null)//如果有正在编辑中的节点，则处理编辑结束
                {
                    EndEditNode(true);
                }

                if (MapRightMouseDown != null)
                {
                    MapRightMouseDown();
                }
                // The background ends editing, raises MapRightMouseDown and pops the map-level
                // menu, which is built for no node.
                popContextMenu(null);
            }
            else
            {
                // Any other visual leaves the map with no context menu.
                this.ContextMenu = null;
            }

            // Any right release resets the left-button capture flag.
            isLeftMouseCap = false;

            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// 右键下沉响应
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private HitTestResultBehavior RightMouseClickCallback(System.Windows.Media.HitTestResult result)
        {
            // Clearing preFoldNode cancels a fold click that a left press may have started.
            preFoldNode = null;

            DependencyObject visual = result.VisualHit;
            MindBaseNode node;

            // Records that the right press began on a node, for later move and release handling.
            if ((node = visual as MindBaseNode) != null)
            {
                _rightMouseDragWithNode = true;
            }

            isLeftMouseCap = false;

            // Capturing the mouse keeps the following move and release events on the map even when
            // the pointer leaves it.
            this.CaptureMouse();

            return HitTestResultBehavior.Stop;
        }
        #endregion

        /*** 核心执行方法 ***/

        /// <summary>
        /// 查找右键点击位置处于哪个控件的方法
        /// </summary>
        private void RunHitTest(HitTestResultCallback hitTestResult, Point pt)
        {
            // pt must be in the map's coordinate space, because the hit test starts at this
            // control.
            VisualTreeHelper.HitTest(this, new HitTestFilterCallback(HitTestFilter), hitTestResult, new PointHitTestParameters(pt));
        }

        /// <summary>
        /// ContinueSkipSelf stops an EditorInnerVisual from being reported but still tests its
        /// children, so hits inside the editor resolve to the visuals the callbacks know.
        /// </summary>
        private HitTestFilterBehavior HitTestFilter(DependencyObject o)
        {
            if (o is EditorInnerVisual)
            {
                return HitTestFilterBehavior.ContinueSkipSelf;
            }
            else
            {
                return HitTestFilterBehavior.Continue;
            }
        }
        //保持指定焦点节点保持位置不动的渲染方法
        public void RenderWithFocusNode(MindBaseNode node)
        {
            // Render runs inside KeepNodePositionAction, so the given node keeps its place on
            // screen after layout changes.
            KeepNodePositionAction(delegate { Render(); }, node);
        }
        public void RenderWithRootNodeInCenter()
        {
            // Render runs before the null check, so the map is rendered even without a root node
            // or scroll viewer.
            Render();
            if (RootNode == null || ScrollView == null)
                return;
            double w = (ScrollView).ViewportWidth;
            double h = (ScrollView).ViewportHeight;
            // Scrolls so the root node's centre sits in the viewport's centre, clamped at 0.
            // Example: viewport 800 wide, root at X 1000 and 200 wide gives 1000 - 300 = 700, so
            // the root spans 1000 to 1200 inside the visible 700 to 1500.
            double scrollX = Math.Max(RootNode.Location.X - (w - RootNode.Width) / 2, 0);
            double scrollY = Math.Max(RootNode.Location.Y - (h - RootNode.Height) / 2, 0);
            ScrollToPoint(new Point(scrollX, scrollY));
        }

        //保持指定节点在同一个位置
        public void KeepNodePositionAction(Action action, MindBaseNode node)
        {
            // Without a node or a scroll viewer, the action just runs with no scroll compensation.
            if (node == null || ScrollView == null)
            {
                action();
                return;
            }

            // Location and offsets must be read before the action runs, because it may move the
            // node.
            Point pt = node.Location;
            double x = ScrollView.HorizontalOffset;
            double y = ScrollView.VerticalOffset;

            action();

            // The scroll offsets move by the node's displacement, so the node stays at the same
            // screen spot. Example: offsets (100,50) and node moving from (300,200) to (340,180)
            // scroll to (140,30).
            Vector vec = node.Location - pt;
            if (vec.X != 0 || vec.Y != 0)
            {
                x += vec.X;
                y += vec.Y;

                ScrollToPoint(new Point(x, y));
            }
        }
        //专门处理编辑节点的渲染方式
        public bool RenderWithEditingNode(MindNormalNode node)
        {
            // Returns true only when it rendered. With a scroll viewer present, it never renders
            // and always returns false.
            bool res = false;

            if (ScrollView == null)
            {
                // Re-renders when the node's right or bottom edge comes within 50 units of the
                // map's Width or Height. Example: Width 1000, node at X 900 and 80 wide gives 980
                // > 950, so it renders.
                if (node.Location.X + node.Size.Width > this.Width - 50 || node.Location.Y + node.Size.Height > this.Height - 50)
                {
                    this.Render();
                    res = true;
                }
            }

            return res;
        }

        //第一次渲染位置
        public void RenderWithInitPoint(Point point)
        {
            // Renders first, then sets the initial scroll from the given point.
            Render();
            initScroll(point);
        }
    }
}
