/*
 * Handles mouse and selection input for a mind map or flow chart, and records node moves as
 * undoable steps. A right-button press stores the point in clickPoint and runs singleClickCallback
 * through RunHitTest, which sends the topmost hit visual to a ClickAt* handler (node, adorner,
 * line, flow-chart button, line text or empty map). Those handlers share and update the selection
 * state: CurrentSelectedNode(s), CurrentSelectedLine(s), CurrentSelectedLineText, and flags such
 * as isMultiSelecting, isLeftMouseCap and _leftMouseDragWithoutNode. Flow-chart buttons run in
 * order: ClickAtFlowChartButtonDown stores the button and parent node, then
 * ClickAtFlowChartButtonDraging or ClickAtFlowChartButtonUp uses them. Line text moves from
 * selection to dragging (LineTextDraging, LineTextDragEnd) or to editing (BeginEditLineText,
 * EndEditLineText).
 */
using Business.BusinessModel;
using Business.Enum;
using DAL;
using FormulaCommons;
using FormulaTextEditor;
using FormulaTextEditor.Controls;
using MindMath;
using Newtonsoft.Json;
using PList;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using WPFMindControls.FlowChart;
using WPFMindControls.Line;
using WPFMindControls.Node;
using WPFMindControls.Visualize;


namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        /// <summary>
        /// Registers one undo step for a batch of nodes, each with its own offset. The first
        /// delegate shifts every node by its offset and the second shifts it by the negated offset.
        /// A null or empty list registers nothing.
        /// </summary>
        private void RecordUndoActionForNodesMove(List<KeyValuePair<MindBaseNode, Point>> nodeMoveInfos)
        {
            if (nodeMoveInfos == null || nodeMoveInfos.Count <= 0)
                return;

            RunUndoTransection(() =>
            {
                int nodeMoveCount = nodeMoveInfos.Count;
                // Offsets and fold states are copied into parallel arrays while the step is
                // recorded, so later replays use the fold state each node had at that moment, not
                // its current one.
                bool[] nodeFoldStates = new bool[nodeMoveCount];
                MindBaseNode[] targetNodes = new MindBaseNode[nodeMoveCount];
                Point[] offsets = new Point[nodeMoveCount];
                int index = 0;
                foreach (var info in nodeMoveInfos)
                {
                    MindBaseNode node = info.Key;
                    targetNodes[index] = node;
                    offsets[index] = info.Value;
                    nodeFoldStates[index] = node.Folded;
                    index++;
                }

                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    int nodeindex = 0;
                    foreach (MindBaseNode node in targetNodes)
                    {
                        Point offset = offsets[nodeindex];
                        node.UpdateRelativePositionWithOffset(offset, true, 0);

                        // Only nodes that were folded when recorded also have their children
                        // shifted by the same offset; the whole moved set is passed along.
                        if (nodeFoldStates[nodeindex])
                        {
                            node.UpdateAllChildrenRelaPositionWithOffset(offset, targetNodes.ToList());
                        }
                        nodeindex++;
                    }
                }, () =>
                {
                    int nodeindex = 0;
                    foreach (MindBaseNode node in targetNodes)
                    {
                        Point offset = offsets[nodeindex];
                        // The undo path mirrors the redo path with the sign flipped, e.g. an
                        // offset of (30, -10) is undone with (-30, 10).
                        Point reverseOffset = new Point(-offset.X, -offset.Y);
                        node.UpdateRelativePositionWithOffset(reverseOffset, true, 0);

                        if (nodeFoldStates[nodeindex])
                        {
                            node.UpdateAllChildrenRelaPositionWithOffset(reverseOffset, targetNodes.ToList());
                        }
                        nodeindex++;
                    }
                });
            }, true, true);
        }

        /// <summary>
        /// Registers one undo step that moves every target node by the same offset, in one of two
        /// modes. When needMoveNode is false the nodes are already at their new place: each
        /// position is written into the model, attached lines and folded children are shifted, and
        /// the data is saved. When it is true, the registered delegate performs the move.
        /// </summary>
        private void RecordUndoActionForNodeMove(Point offset, List<MindBaseNode> targetNodes, bool needMoveNode = false)
        {
            // tempOffset is captured by the undo delegates as a variable, not as a value, so what
            // they apply depends on what it holds when they run.
            Point tempOffset = new Point(0, 0);
            if (targetNodes == null || targetNodes.Count == 0)
            {
                return;
            }
            if (needMoveNode)
            {
                tempOffset.X = offset.X;
                tempOffset.Y = offset.Y;
            }

            RunUndoTransection(() =>
            {
                try
                {
                    bool[] nodeFoldStates = new bool[targetNodes.Count];
                    int tmpIndex = 0;
                    foreach (MindBaseNode node in targetNodes)
                    {
                        if (!needMoveNode)
                        {
                            // Copies the on-screen relative position into the model before
                            // SaveData, so the saved data matches where the node was dropped.
                            node.NodeModel.RelativeLocation = node.RelativePostion;
                            node.UpdateLineOffset(targetNodes, new Vector(offset.X, offset.Y));
                            node.SaveData();
                            if (node.Folded)
                            {
                                node.UpdateAllChildrenRelaPositionWithOffset(offset, targetNodes);
                            }
                        }
                        // Fold state is recorded in both modes so undo and redo shift the children
                        // of exactly the nodes that were folded at this moment.
                        nodeFoldStates[tmpIndex] = node.Folded;
                        tmpIndex++;
                    }

                    #region Undo
                    MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        // A zero offset makes both delegates do nothing. For example, with
                        // needMoveNode false and offset (20, 5), any call made before the
                        // assignment below sees (0, 0) and skips; later undo applies (-20, -5) and
                        // redo applies (20, 5).
                        if (tempOffset.X != 0 || tempOffset.Y != 0)
                        {
                            int index = 0;
                            foreach (MindBaseNode node in targetNodes)
                            {
                                node.UpdateRelativePositionWithOffset(tempOffset, true, 0);
                                node.UpdateLineOffset(targetNodes, new Vector(tempOffset.X, tempOffset.Y));
                                if (nodeFoldStates[index])
                                {
                                    node.UpdateAllChildrenRelaPositionWithOffset(tempOffset, targetNodes);
                                }
                                index++;
                            }

                        }
                    }, () =>
                    {
                        if (tempOffset.X != 0 || tempOffset.Y != 0)
                        {
                            Point reverseOffset = new Point(-tempOffset.X, -tempOffset.Y);
                            int index = 0;
                            foreach (MindBaseNode node in targetNodes)
                            {
                                node.UpdateRelativePositionWithOffset(reverseOffset, true, 0);
                                node.UpdateLineOffset(targetNodes, new Vector(reverseOffset.X, reverseOffset.Y));
                                if (nodeFoldStates[index])
                                {
                                    node.UpdateAllChildrenRelaPositionWithOffset(reverseOffset, targetNodes);
                                }
                                index++;
                            }
                        }
                    });
                    // Assigned only after registration, so nodes that were already moved are not
                    // moved a second time, while later undo and redo calls see the real offset.
                    if (!needMoveNode)
                    {
                        tempOffset.X = offset.X;
                        tempOffset.Y = offset.Y;
                    }
                    #endregion
                }
                catch (Exception )
                {
                    throw;
                }
            }, true, true);
        }


        /// <summary>
        /// Right-button press: keeps the model current at press time, resets the drag flags and
        /// runs two hit tests at the same point. The single-click pass updates the selection first,
        /// then the right-click pass acts on it.
        /// </summary>
        private void MindMap_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mapModelWhileMouseDown = MapModel;

            MapMouseDownEvent?.Invoke();

            _currentRightClickNode = null;
            if (CurrentEditNode != null && CurrentEditNode.IsEditing)
            {
                WPFMindControls.Other.Customize.CustomizePopup.Close();
            }

            // The point is stored both as rightClickPoint and as clickPoint, because the
            // single-click handlers (line drag, selection square, line text drag) read clickPoint.
            var mapPt = e.GetPosition(sender as IInputElement); rightClickPoint = mapPt;
            _rightMouseDragWithNode = false;

            _rightMouseDrag = false;
            _rightMouseDown = true;
            m_isEditNodeHit = false;

            clickPoint = rightClickPoint;

            // Equality means only Ctrl on its own starts multi-selection; Ctrl held together with
            // Shift or Alt does not match.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            {
                isMultiSelecting = true;
            }
            else
            {
                isMultiSelecting = false;
            }

            this.RunHitTest(singleClickCallback, rightClickPoint);

            // Reset after the single-click pass: that pass sets isLeftMouseCap, and ClickAtMapArea
            // sets _leftMouseDragWithoutNode. Clearing both keeps a right press from acting as a
            // left drag or a selection-square drag afterwards.
            isLeftMouseCap = false;
            _leftMouseDragWithoutNode = false;

            WPFMindControls.Other.RankPop.RankPop.Close();
            this.RunHitTest(RightMouseClickCallback, mapPt);
        }

        /// <summary>
        /// Right-button release: ends a right drag or, when there was no drag, runs the
        /// right-button-up hit test. It then always releases capture, restores the arrow cursor and
        /// clears rightClickPoint.
        /// </summary>
        private void MindMap_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            _rightMouseDown = false;
            _rightMouseDragWithNode = false;
            isLeftMouseCap = false;

            if (_rightMouseDrag)
            {
                // After a right drag of nodes in free layout, dragging stops and a multi-selection
                // shrinks back to CurrentSelectedNode alone.
                if (DraggingNodes.Count > 0 && m_isFreeLayout)
                {
                    ClearMouseMoveState();
                    StopDragging();
                    if (CurrentSelectedNodes.Count > 1)
                    {
                        foreach (MindBaseNode item in CurrentSelectedNodes)
                        {
                            if (item != CurrentSelectedNode)
                            {
                                item.UnSelect();
                            }
                        }

                        CurrentSelectedNodes.Clear();
                        CurrentSelectedNodes.Add(CurrentSelectedNode);
                    }
                }
                // Clears the context menu after any right drag, so none stays attached to the map
                // once the drag ends.
                this.ContextMenu = null;
            }
            else
            {
                var mapPt = e.GetPosition(sender as IInputElement);
                this.RunHitTest(RightMouseUpCallback, mapPt);
            }
            this.ReleaseMouseCapture();

            _rightMouseDrag = false;
            this.Cursor = Cursors.Arrow;
            rightClickPoint = new Point();
        }



        /// <summary>
        /// Shows the "become child" hint only while nodes are dragged with the left button, the
        /// target is not an image node and the map is not a flow chart.
        /// </summary>
        private void MindMap_DragToNodeEvent(MindBaseNode node)
        {
            if (DraggingNodes.Count > 0 && node.NodeModel.NodeType != MMNodeType.ImageNode && !_rightMouseDrag && MapModel.ItemType != MMItemType.FlowChart)
            {
                ShowBecomeChildTip(node);
            }
        }

        /// <summary>
        /// Hit-test callback for a single click. It clears CurrentSelectedNode and preFoldNode,
        /// then dispatches on the hit visual's type and returns Stop so only the topmost hit is
        /// handled.
        /// </summary>
        HitTestResultBehavior singleClickCallback(HitTestResult result)
        {
            CurrentSelectedNode = null;
            preFoldNode = null;
            bool isEnforce = DatabaseType == default(DatabaseType);
            DependencyObject visual = result.VisualHit;
            // Line text is left selected when a line text box is hit, so ClickAtChartLineTextBox
            // can still match it with CurrentSelectedLineText and treat the click as a second
            // click.
            if (!(visual is FlowChartLineTextBox))
            {
                UnselectAllLineText();
            }

            // Clicks are handled only when DatabaseType holds its default value; otherwise only a
            // VisualButton reacts. The exact-type test means a subclass of VisualButton goes to
            // the first branch instead.
            if (isEnforce && visual.GetType() != typeof(VisualButton))
            {
                isLeftMouseCap = true;
                if (visual is MindBaseNode baseNode)
                {
                    ClickAtNodeArea(baseNode);
                }
                else if (visual.GetType() == typeof(VisualAdorner))
                {
                    VisualAdorner metxAdno = visual as VisualAdorner;
                    ClickAtAdornerArea(metxAdno);
                }
                else if (visual is MindLine mindLine)
                {
                    ClickAtLine(mindLine);
                }
                else if (visual is MindLineDragBase lineDrag)
                {
                    ClickAtLine(lineDrag.Line);
                }
                else if (visual is ChartVisualButton chartBtn)
                {
                    ClickAtFlowChartButtonDown(chartBtn);
                }
                else if (visual is FlowChartLineTextBox lineText)
                {
                    ClickAtChartLineTextBox(lineText);
                }
                else
                {
                    ClickAtMapArea();
                }
            }
            else if (visual.GetType() == typeof(VisualButton))
            {
                VisualButton v = visual as VisualButton;
                ClickAtVisualButtonArea(v);
            }

            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// First step of the flow-chart button sequence: remembers the pressed button and the node
        /// it belongs to for the drag or release that follows.
        /// </summary>
        public void ClickAtFlowChartButtonDown(ChartVisualButton chartButton)
        {
            FlowChartButton = chartButton;
            FlowChartParentNode = FlowChartManager.CurrentNode;
        }

        /// <summary>
        /// Turns a drag that starts on a flow-chart button into a new line from the stored parent
        /// node. The line is selected and starts dragging at once. FlowChartParentNode must be set
        /// by ClickAtFlowChartButtonDown first, because it is used without a check.
        /// </summary>
        public void ClickAtFlowChartButtonDraging(Point pt)
        {
            List<PointInNodeType> lineTypeMap = new List<PointInNodeType>();
            lineTypeMap.Add(PointInNodeType.eRight);
            lineTypeMap.Add(PointInNodeType.eTop);
            lineTypeMap.Add(PointInNodeType.eLeft);
            lineTypeMap.Add(PointInNodeType.eBottom);

            PointInNodeType pointType = default(PointInNodeType);
            if (FlowChartButton != null)
            {
                // The button's Orient value is an index into the list above: 0 gives eRight, 1
                // eTop, 2 eLeft, 3 eBottom. Without a stored button the default PointInNodeType is
                // used.
                pointType = lineTypeMap[(int)FlowChartButton.Orient];
            }

            MindLine newLine = FlowChartParentNode.NewLine(pt, pointType);
            CurrentSelectedLine = newLine;
            CurrentSelectedLines.Add(CurrentSelectedLine);
            newLine.DragNewLine = true;
            newLine.Select(pt);
            LineStartDrag(newLine, pt);

            // Clearing the button ends the sequence, so a later release does not reuse it.
            FlowChartButton = null;
        }

        /// <summary>
        /// Release on a flow-chart button. A null button only refreshes the buttons and a control
        /// button does nothing. Any other button stores its orientation in _CreatOrient and then
        /// creates a text node from the current node.
        /// </summary>
        public void ClickAtFlowChartButtonUp(ChartVisualButton chartButton, MMBorderType borderType = MMBorderType.Default)
        {
            if (chartButton == null)
            {
                FlowChartManager?.ConfigChartButtons();
                return;
            }

            if (chartButton.ButtonType == ChartButtonType.CtrlBtn)
            {
                return;
            }

            _CreatOrient = chartButton.Orient;
            MindBaseNode node = FlowChartManager?.CurrentNode;
            if (node != null)
                NewTextNode(node, borderType: borderType);

            FlowChartManager?.ConfigChartButtons();
        }

        /// <summary>
        /// Creates a flow-chart node centred at centerPoint. An exactly single selection becomes
        /// the current node passed to the creation logic; any other selection clears it.
        /// </summary>
        public void NewFlowChartNode(Point centerPoint, MMBorderType borderType)
        {
            if (!IsFlowChart()) { return; }

            if (CurrentSelectedNodes != null && CurrentSelectedNodes.Count == 1)
            {
                FlowChartManager.CurrentNode = CurrentSelectedNodes[0];
            }
            else
            {
                FlowChartManager.CurrentNode = null;
            }

            NewTextNode(null, false, false, borderType, centerPoint);
            FlowChartManager?.ConfigChartButtons();
        }

        /// <summary>
        /// Opens the rank popup at the node's rank box, converted to main-window coordinates. The
        /// chosen rate is truncated to an int and applied only when the node is a MindNormalNode.
        /// </summary>
        private void SettingRankForNode(MindBaseNode node)
        {
            Point point = ConvertPointToMainWindow(node.RankBox.Location);
            Other.RankPop.RankPop.ShowInPosition(this, point, node.RankBox.Rank, (rate) =>
            {
                if (node is MindNormalNode n)
                {
                    n.SetRank((int)rate);
                }
            });
        }

        /// <summary>
        /// Click on empty map: clears every node, line and line-text selection, then starts a new
        /// selection square. Any previous square visual is removed first so only one exists, and
        /// its top-left corner is fixed at the click point.
        /// </summary>
        void ClickAtMapArea()
        {
            UnselectAllLines();
            UnselectAllNodes();
            UnselectAllLineText();
            MapLeftMouseDown?.Invoke();
            if (selectionSquare != null)
            {
                this.RemoveVisual(selectionSquare);
            }
            selectionSquare = new DrawingVisual();
            this.AddVisual(selectionSquare, false);
            selectionSquareTopLeft = clickPoint;

            _leftMouseDragWithoutNode = true;
        }

        /// <summary>
        /// A new list replaces the old one rather than clearing it, so handlers of
        /// NodeSelectedChanged receive the new empty list, and anyone holding the old list still
        /// sees its old contents.
        /// </summary>
        void UnselectAllNodes()
        {
            foreach (var item in CurrentSelectedNodes)
            {
                item.UnSelect();
            }
            CurrentSelectedNodes = new List<MindBaseNode>();
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }

        /// <summary>
        /// Drops only CurrentSelectedLine from the selection; other lines in CurrentSelectedLines
        /// stay selected.
        /// </summary>
        void UnselectLine()
        {
            if (CurrentSelectedLine != null)
            {
                if (CurrentSelectedLines.Contains(CurrentSelectedLine))
                {
                    CurrentSelectedLines.Remove(CurrentSelectedLine);
                }

                CurrentSelectedLine.UnSelect();
                CurrentSelectedLine = null;
            }
        }

        public void UnselectAll()
        {
            UnselectAllLines();
            UnselectAllNodes();
            UnselectAllLineText();
        }

        /// <summary>
        /// Unselects every selected text box on the line-text layer and forgets the current line
        /// text.
        /// </summary>
        public void UnselectAllLineText()
        {
            VisualCollection visuals = LineTextLayer.Children;
            if (visuals.Count > 0)
            {
                foreach (var visual in visuals)
                {
                    if (visual is FlowChartLineTextBox lineText && lineText.IsSelected)
                    {
                        lineText.UnSelect();
                    }
                }
            }

            CurrentSelectedLineText = null;
        }

        void UnselectAllLines()
        {
            foreach (var item in CurrentSelectedLines)
            {
                item.UnSelect();
            }
            CurrentSelectedLines = new List<Line.MindLine>();
            CurrentSelectedLine = null;
        }

        /// <summary>
        /// The loop breaks right after Remove, because going on with foreach over a List that was
        /// just changed throws.
        /// </summary>
        public void UnselectLine(Line.MindLine unselctLine)
        {
            if (CurrentSelectedLines == null) { return; }

            foreach (var item in CurrentSelectedLines)
            {
                if (unselctLine == item)
                {
                    item.UnSelect();
                    CurrentSelectedLines.Remove(item);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds every line attached to the given nodes to the line selection, skipping lines
        /// already in it so none is added or selected twice.
        /// </summary>
        private void SelectAllLines(List<MindBaseNode> selectedNodes)
        {
            foreach (var node in selectedNodes)
            {
                if (node.AttachLine != null)
                {
                    foreach (var line in node.AttachLine)
                    {
                        if (!CurrentSelectedLines.Contains(line))
                        {
                            CurrentSelectedLines.Add(line);
                            line.Select(new Point(-1, -1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes mindLine the current line and adds it to the list once. A hover on the line's cap
        /// node is dropped so the node doesn't show as hovered under a selected line.
        /// </summary>
        public void SelectLine(Line.MindLine mindLine, Point pt)
        {
            if (CurrentSelectedLine != mindLine)
            {
                CurrentSelectedLine = mindLine;
                if (!CurrentSelectedLines.Contains(CurrentSelectedLine))
                {
                    CurrentSelectedLines.Add(CurrentSelectedLine);
                }
                mindLine.Select(pt);
            }
            if (CurrentHoveredNode != null)
            {
                if (CurrentHoveredNode == mindLine.GetCapNode())
                {
                    CurrentHoveredNode.UnHover();
                    CurrentHoveredNode = null;
                }
            }
        }

        /// <summary>
        /// Ctrl-click toggles the line in the multi-selection. A plain click replaces the current
        /// line and clears the node selection. A drag then starts only when the left button was
        /// captured.
        /// </summary>
        void ClickAtLine(Line.MindLine mindLine)
        {
            if (isMultiSelecting)
            {
                if (CurrentSelectedLines.Contains(mindLine))
                {
                    CurrentSelectedLines.Remove(mindLine);
                    mindLine.UnSelect();
                }
                else
                {
                    CurrentSelectedLines.Add(mindLine);
                    mindLine.Select(new Point(-1, -1));
                }
                NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
            }
            else
            {
                if (CurrentSelectedLine != mindLine)
                {
                    UnselectLine();
                    SelectLine(mindLine, clickPoint);
                }
                UnselectAllNodes();
            }

            // In multi-select mode CurrentSelectedLine may be a line other than the one just
            // clicked; that line is the one dragged.
            if (CurrentSelectedLine != null && isLeftMouseCap)
            {
                LineStartDrag(CurrentSelectedLine, clickPoint);
            }
        }

        /// <summary>
        /// Click on a node. A node that is being edited only sets m_isEditNodeHit. Otherwise the
        /// node becomes current, its visual is re-added, its click handler runs and the selection
        /// is updated; after that, resizing starts if the press was on a left or right edge.
        /// </summary>
        void ClickAtNodeArea(MindBaseNode node)
        {
            if (CurrentEditNode != null && node == CurrentEditNode)
            {
                m_isEditNodeHit = true;
                return;
            }

            CurrentSelectedNode = node;
            this.RemoveVisual(node);
            this.AddVisual(node, true);

            if (node is MindImageNode imageNode)
            {
                imageNode.HideAdorner();
                imageNode.ShowAdorner();
            }

            node?.OnClick();

            // In free layout a node that is already selected is left as it is, which keeps an
            // existing multi-selection intact; m_currentInitSelect keeps the node's selection
            // state from before this click.
            if (m_isFreeLayout)
            {
                m_currentInitSelect = node.Selected;
                if (!CurrentSelectedNodes.Contains(node))
                {
                    if (justfyNodeSelected(node))
                    {
                        NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
                    }
                }
            }
            else if (justfyNodeSelected(node))
            {
                NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
            }

            if (node is MindNormalNode cNormalNode)
            {
                Point pt = Mouse.GetPosition(this);
                // Edge areas are in node-local coordinates, e.g. mouse (120, 50) with the node at
                // (100, 40) is tested as (20, 10).
                Vector nodeOffset = pt - node.Location;
                Point pos = new Point(nodeOffset.X, nodeOffset.Y);

                bool right = false;
                if (cNormalNode.LeftEdgeArea.Contains(pos))
                {
                    isResizing = true;
                    resizeNode = cNormalNode;
                }
                else if (cNormalNode.RightEdgeArea.Contains(pos))
                {
                    right = true;
                    isResizing = true;
                    resizeNode = cNormalNode;
                }

                if (resizeNode != null)
                {
                    resizeNode.StartResize(pt, right);
                }
            }
        }

        /// <summary>
        /// A press on an image node's adorner starts resizing that image from the mouse position
        /// and hides the new-node button.
        /// </summary>
        void ClickAtAdornerArea(VisualAdorner visualAdorner)
        {
            if (visualAdorner.Tag != null && visualAdorner.Tag is MindImageNode imageNode)
            {
                currentResizeAdnorer = visualAdorner;
                isResizing = true;
                imageNode.StartResize(Mouse.GetPosition(this), visualAdorner);
                HideNewBtn();
            }
        }

        /// <summary>
        /// The fold button only marks preFoldNode here, for handling later in the click. The
        /// formula button inserts an empty LaTeX entry at position 0 into the node being edited.
        /// </summary>
        void ClickAtVisualButtonArea(VisualButton visualBtn)
        {
            if (visualBtn.Tag != null)
            {
                var tag = visualBtn.Tag;
                if (tag is MindBaseNode node)
                {
                    if (visualBtn == node.FoldedBtn)
                    {
                        preFoldNode = node;
                    }
                    else if (visualBtn == node.FormulaBtn)
                    {
                        CurrentEditNode.InsertLatex("", 0);
                    }
                }
            }
        }


        /// <summary>
        /// A second click on the line text that is already selected flags editing; a first click
        /// selects it. In both cases a drag is prepared when DragStart accepts the click point, and
        /// any hover highlight is removed.
        /// </summary>
        void ClickAtChartLineTextBox(FlowChartLineTextBox lineText)
        {
            if (CurrentSelectedLineText != null && lineText == CurrentSelectedLineText)
            {
                m_isEditingLineText = true;
            }
            else
            {
                lineText.Select();
                CurrentSelectedLineText = lineText;
            }

            if (lineText != null && lineText.DragStart(clickPoint))
            {
                lineText.DraggingStartPoint = clickPoint;
                DraggingLineText = lineText;
            }

            if (CurrentHoverLineText != null)
            {
                CurrentHoverLineText.UnHover();
                CurrentHoverLineText = null;
            }
        }

        void LineTextDraging(Point pt)
        {
            if (DraggingLineText == null) { return; }
            DraggingLineText.DragMove(pt);
        }

        /// <summary>
        /// DraggingLineText is cleared even when no drag was active, so each drag needs a new
        /// DragStart.
        /// </summary>
        void LineTextDragEnd(Point pt)
        {
            if (DraggingLineText != null)
            {
                DraggingLineText.DragEnd(pt);
            }

            DraggingLineText = null;
        }

        /// <summary>
        /// Hit-test callback for a double click. It resets both edit-hit flags, then opens editing
        /// for the hit item when DatabaseType is default; otherwise, for a non-teacher,
        /// double-clicking a node only shows a warning that editing is not available in preview
        /// mode.
        /// </summary>
        private HitTestResultBehavior doubleClickCallback(HitTestResult result)
        {
            bool isEnforce = DatabaseType == default(DatabaseType);
            m_isEditNodeHit = false;
            m_isEditingLineText = false;
            if (isEnforce)
            {
                DependencyObject visual = result.VisualHit;
                if (visual is MindBaseNode)
                {
                    MindBaseNode baseNode = visual as MindBaseNode;
                    if (baseNode == CurrentEditNode)
                    {
                        m_isEditNodeHit = true;
                    }
                    else
                    {
                        NodeDoubleClick?.Invoke(baseNode);
                    }
                    // The background is redrawn only for nodes with a parent node.
                    if (baseNode.ParentNode != null)
                    {
                        RenderBackground();
                    }
                }
                else if (visual is FlowChartLine line)
                {
                    FlowChartLineTextBox lineText = line.LineText;
                    // Double-clicking a flow-chart line or its drag handle opens the line text
                    // editor only while the text is empty; a text box with text is edited by
                    // double-clicking the text itself.
                    if (string.IsNullOrEmpty(lineText.Text))
                    {
                        EnterTextEditor(lineText);
                    }
                }
                else if (visual is FlowChartLineDrag lineDrag)
                {
                    FlowChartLine dragLine = lineDrag.Line as FlowChartLine;
                    if (dragLine != null)
                    {
                        FlowChartLineTextBox lineText = dragLine.LineText;
                        if (string.IsNullOrEmpty(lineText.Text))
                        {
                            EnterTextEditor(lineText);
                        }
                    }
                }
                else if (visual is FlowChartLineTextBox lineText)
                {
                    EnterTextEditor(lineText);
                }
            }
            else if (!IsTeacher)
            {
                DependencyObject visual = result.VisualHit;
                if (visual is MindBaseNode)
                {
                    ShowWarning("无法编辑", "预览模式下无法编辑，请先下载或恢复当前文件到本地！");
                }
            }
            return HitTestResultBehavior.Stop;
        }

        /// <summary>
        /// A text box already in edit mode is not restarted; the flag alone marks that the click
        /// landed in the editor.
        /// </summary>
        private void EnterTextEditor(FlowChartLineTextBox lineText)
        {
            if (lineText.OnEditing)
            {
                m_isEditingLineText = true;
                return;
            }

            BeginEditLineText(lineText);
        }

        /// <summary>
        /// Starts editing a line text box: stores it as CurrentEditLineTextBox, starts editing
        /// unless it already is, and moves keyboard focus to the map.
        /// </summary>
        void BeginEditLineText(FlowChartLineTextBox lineTextBox)
        {
            if (lineTextBox == null) { return; }
            Cursor = Cursors.Arrow;
            CurrentEditLineTextBox = lineTextBox;

            if (!lineTextBox.OnEditing)
            {
                lineTextBox.StartEdting();
            }

            SetFocus();
        }

        /// <summary>
        /// Ends editing of the current line text box, if there is one, and forgets it.
        /// </summary>
        public void EndEditLineText(bool needFocus = true)
        {
            if (CurrentEditLineTextBox != null)
            {
                CurrentEditLineTextBox.EndEditing();
                CurrentEditLineTextBox = null;
            }
        }
    }
}
