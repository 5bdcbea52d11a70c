/*
 * Adds, selects, edits, copies, pastes and deletes mind-map nodes, drives undo and redo, takes
 * screenshots for printing, converts points between map, window and screen coordinates, and
 * forwards IME input to whichever text editor is active. Changes to the node tree are registered
 * on MapModel.UndoMG as do/undo pairs: AddNodeControl is paired with DeleteNode, or DeleteNode
 * with AddNodeControl. Those pairs usually run inside RunUndoTransection, which brackets them with
 * pairs that begin and end a data transaction and re-render the map. Shared state ties the methods
 * together: CurrentSelectedNodes, CurrentEditNode, CurrentEditLineTextBox, LastMousePoint and
 * stopNewNode are read and written across selection, paste, delete and IME handling.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using DAL;
using FormulaTextEditor.Controls;
using Infrastucture;
using Infrastucture.EventNames;
using MindMath;
using MindMath.Controls;
using MindMath.Data;
using Microsoft.Practices.Prism.Events;


using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Layout;
using WPFMindControls.Line;
using WPFMindControls.Node;
using WPFMindControls.FlowChart;
using Microsoft.Win32;

namespace WPFMindControls.Map
{
    public partial class MindMap : FormulaTextEditor.Controls.IKeyboardOwner
    {
        #region 内部方法


        //插入图片节点
        public void NewImageNode(MindBaseNode parentNode, BitmapSource image)
        {
            // Any exception thrown while building or adding the node is published as a tracked
            // message through the event aggregator, so the caller never sees it.
            try
            {
                //插入图片时，参数为空报错
                if (image == null)
                {
                    // A null image only shows a message box; no model, control or undo entry is
                    // created.
                    MessageBox.Show("图片文件路径有误，请核对后重新添加！");
                    return;
                }
                // In a flow chart the image always hangs from the root, whatever parent was passed
                // in.
                if (IsFlowChart())
                {
                    parentNode = RootNode;
                }
                //1. 创建节点model实例
                NodeModel nodeModel = new NodeModel();
                // The model is linked to its parent both by identifier and by direct reference,
                // and to the map by reference and identifier, before any control exists.
                nodeModel.NodeType = MMNodeType.ImageNode;
                nodeModel.ParentIdentifier = parentNode.NodeModel.Identifier;
                //这一步主要为了获得方便
                nodeModel.ParentNodeModel = parentNode.NodeModel;
                nodeModel.MapModel = MapModel;
                nodeModel.MapIdentifier = MapModel.Identifier;

                // Parent style is copied into the model before the control is built, so the image
                // node is created with the inherited style.
                InitNodeCustomStyleFromParent(nodeModel, parentNode, true);

                // The control gets its parent and a relative location before it is added to the
                // tree in the undo pair below.
                MindBaseNode node = MindBaseNode.createImageNodeFromModel(MapModel, nodeModel, Skin, image, false);
                node.ParentNode = parentNode;

                InitRelativeLocation(node);

                // The undo transaction is opened with needSaveData false and needRefreshMap true.
                // The add/delete pair registered inside it lets undo remove the new image node.
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    RunUndoTransection(() =>
                    {
                        // Both lambdas capture this one variable, and AddNodeControl and
                        // DeleteNode take it by ref. If the add reassigns it, the undo deletes
                        // whatever node the add left there.
                        var targetNode = node;
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            AddNodeControl(ref targetNode, null);
                        }, () =>
                        {
                            DeleteNode(ref targetNode);
                        });
                    }, false, true);

                    //选中
                    SelectNode(node);

                }, null, true);

            }
            catch (Exception e)
            {
                // The published message carries the exception, with MessageType.Normal.
                TrackedMessage mes = new TrackedMessage("add image node error！", MessageType.Normal, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mes);
            }

        }
        //鼠标获取光标、编辑导图节点后，向系统提供窗口聚焦
        public void SetFocus()
        {
            // Sets logical focus, focus-scope focus and keyboard focus on the map, then lets
            // KeyboardHandler take focus too. The IME overrides further down depend on the map
            // receiving keyboard input.
            Focus();
            FocusManager.SetFocusedElement(this, this);
            Keyboard.Focus(this);
            KeyboardHandler.SetFocus();
        }

        //编辑导图节点时，向系统告知主窗体DrawingWwindow坐标
        public void SetCompositionRect(Rect rect)
        {
            // Only the location is converted to scaled window coordinates; the size is kept as
            // given. The handler's bounds are replaced with this one rectangle.
            rect = new Rect(ConvertMapPointToWindow(rect.Location), rect.Size);
            KeyboardHandler.compositionBounds = new List<Rect>() { rect };
        }

        //转换坐标
        public Point ConvertMapPointToScreen(Point point)
        {
            // The point is first expressed in sourceWindow coordinates, then shifted to the
            // screen. When maximized only X loses 8 and Y is left as is, so (100,50) becomes
            // (92,50). Otherwise the window origin is added: with Left 200 and Top 100, (100,50)
            // becomes (300,150).
            Point p = TranslatePoint(point, sourceWindow);
            if (sourceWindow.WindowState == WindowState.Maximized)
            {
                //最大化时四周Margin都是8
                p.X -= 8;
            }
            else
            {
                p = new Point(p.X + sourceWindow.Left, p.Y + sourceWindow.Top);
            }
            return p;
        }

        public Point ConvertPointToMainWindow(Point point)
        {
            // Same path as ConvertMapPointToScreen, plus scaling by m_scaleX and m_scaleY. When
            // maximized the point is scaled first and 8 is then subtracted unscaled. Otherwise the
            // window offset is added first and the sum is scaled. With a scale of 1.5, Left 200
            // and Top 100, (100,50) becomes (300,150) and then (450,225).
            Point p = TranslatePoint(point, sourceWindow);
            if (sourceWindow.WindowState == WindowState.Maximized)
            {
                //最大化时四周Margin都是8
                p = new Point(p.X * m_scaleX, p.Y * m_scaleY);
                p.X -= 8;
            }
            else
            {
                p = new Point(p.X + sourceWindow.Left, p.Y + sourceWindow.Top);
                p = new Point(p.X * m_scaleX, p.Y * m_scaleY);
            }
            return p;
        }

        public Point ConvertMapPointToWindow(Point point)
        {
            // No target element is given to TranslatePoint; only the scale factors are applied,
            // and no window offset is added.
            Point p = TranslatePoint(point, null);

            return new Point(p.X * m_scaleX, p.Y * m_scaleY);
        }
        #endregion

        #region 获取联想文本
        //获取联想文本
        public MindMath.Data.LatexInfo ProgressAssociateText(MindNormalNode node, AssociateTextInfo text)
        {
            // Passes the node's current structure associate text along with the request. When no
            // handler is attached the result is null.
            return ProgressAssociateTextEvent?.Invoke(node, text, node.TextEditor.CurrentStructAssociateText);
        }
        public object ProgessContentSelect()
        {
            // Returns null without doing anything.
            return null;
        }

        public bool SendHotKeyToAssociateForm(KeyEventArgs e)
        {
            // The comparison with true makes a missing handler count as false.
            return SendEventToAssociateFormEvent?.Invoke(e) == true;
        }
        #endregion

        #region 节点操作

        /// <summary>
        /// 选中所有导图节点
        /// </summary>
        public void SelectAll()
        {
            // The root is added only to a copy of the list, which is used for line selection.
            // CurrentSelectedNodes itself stays without the root if SelectAllNodes left it out.
            CurrentSelectedNodes = RootNode.SelectAllNodes(false);
            if (!CurrentSelectedNodes.Contains(RootNode))
            {
                // GetRange(0, Count) copies the list, so adding the root does not touch
                // CurrentSelectedNodes.
                var newNodes = CurrentSelectedNodes.GetRange(0, CurrentSelectedNodes.Count);
                newNodes.Add(RootNode);
                SelectAllLines(newNodes);
            }
            else
            {
                SelectAllLines(CurrentSelectedNodes);
            }
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }
        /// <summary>
        /// 选中节点
        /// </summary>
        public void SelectNode(MindBaseNode node)
        {
             
            // A null node leaves the selection and the fold state unchanged.
            if (node == null)
                return;
            //自动展开其父节点
            var parentNode = node.ParentNode;
            // Walks every ancestor up to the root and unfolds each one that is folded or hides its
            // subnodes, so the selected node becomes visible.
            var foldChanged = false;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                while (parentNode != null)
                {
                    if (parentNode.Folded || parentNode.NodeModel.HideSubNode)
                    {
                        foldChanged = true;
                        parentNode.UnfoldSelf(false, true, false);
                    }
                    parentNode = parentNode.ParentNode;
                }
            }, null, false);
            // The map is re-rendered only when at least one ancestor was actually unfolded.
            if (foldChanged)
            {
                Render();
            }
            
            // If the node is already the only selection, it is selected again visually and the
            // method returns, with no change event and no scroll.
            if (CurrentSelectedNodes.Count == 1 && CurrentSelectedNodes.Contains(node))
            {
                node.Select();
                return;
            }

            // Previous selections are un-highlighted. A new list then replaces the old one, so
            // anyone still holding the old list does not see it change.
            foreach (var item in CurrentSelectedNodes)
            { 
                item.UnSelect();
               
            }

            CurrentSelectedNodes = new List<MindBaseNode>();
            node.Select();
            CurrentSelectedNodes.Add(node);

            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);

            // Scrolling runs on a thread-pool thread after a 10 ms delay, after the change event
            // has already fired.
            Task.Run(() =>
            {
                Thread.Sleep(10);
                ScrollNodeToVisibleRect(node, false);
            });
            
        }
        //从model选中节点 从搜索框地方调用
        public void SelectNode(NodeModel nodeModel)
        {
            // A model that is not in the current node tree is ignored silently.
            var node = RootNode.GetNodeByModel(nodeModel);
            if (node != null)
            {
                SelectNode(node);
            }
        }
        #endregion

        #region 编辑导图节点

        /// <summary>
        /// 开始编辑导图节点
        /// </summary>
        /// <param name="node"></param>
        public void EditNode(MindNormalNode node, bool isTableInit = false, bool showPopup = false)
        {
            // CurrentEditNode is set first. The node's control is then removed and added back
            // before editing starts.
            CurrentEditNode = node;
            RemoveNode(node);
            AddNode(node, false);

            // A node that is already editing is not restarted, but the map still takes focus
            // again.
            if (!node.IsEditing)
            {
                node.StartEdting(isTableInit, showPopup);
            }

            // Focus must be on the map because the IME overrides below forward composition to
            // CurrentEditNode.
            SetFocus();
        }
        /// <summary>
        /// 节点编辑结束
        /// </summary>
        public void EndEditNode(bool needFocus = true )
        {
            // Nothing happens when no node is being edited. Otherwise editing ends, the associate
            // text is cleared through the event, the formula keyboard closes, and only then is
            // CurrentEditNode cleared.
            if (CurrentEditNode!=null)
            {
                CurrentEditNode.EndEdting(needFocus);
                ProgressAssociateTextEvent?.Invoke(CurrentEditNode, null,"");
                CloseFormulaKeyboard();

                CurrentEditNode = null;

            }
            
            
        }
        #endregion

        //剪贴板操作
        #region 复制 剪贴 粘贴
        public void CopyNode(List<MindBaseNode> nodes)
        {
            // An empty list returns before the pasteboard is cleared, so the previous clipboard
            // content survives.
            if(nodes.Count == 0)
            {
                return;
            }
            
            // The pasteboard is cleared before the new set is built, so only this copy is held.
            PasteBoard.DefaultPasteBoard().ClearNodeModel();
            List<MindBaseNode> wholeMergeNodes = GetTopNodes(nodes);
            // Top nodes are ordered by X for vertical or free layouts and by Y otherwise, so
            // clipboard order follows their position on screen.
            if (MapModel.LayoutType == PageLayoutType.Vertical || MapModel.isFreelayout)
            {
                wholeMergeNodes = wholeMergeNodes.OrderBy(s => s.Location.X).ToList();
            }
            else
            {
                wholeMergeNodes = wholeMergeNodes.OrderBy(s => s.Location.Y).ToList();
            }
            List<NodeModel> originNodes = new List<NodeModel>();
            foreach (MindBaseNode oneNode in wholeMergeNodes)
            {
                originNodes.Add(oneNode.NodeModel);
            }
            //因为粘贴板可能需要存储图片信息，所以必须生成一份离线的nodeModelList
            List<NodeModel> copyNodeModels = new NodeRepository(DatabaseType).CopyNodeModels(originNodes, false, false);
            PasteBoard.DefaultPasteBoard().AddNodeModels(copyNodeModels);
            
        }

        /// <summary>
        /// Maps each node through GetTopNodeFromNodeList, checked against CurrentSelectedNodes
        /// rather than the list passed in. Null results are dropped.
        /// </summary>
        private List<MindBaseNode> GetTopNodes(List<MindBaseNode> nodes)
        {
            List<MindBaseNode> mergeNodes = new List<MindBaseNode>();
            foreach (MindBaseNode node in nodes)
            {
                MindBaseNode parent = node.GetTopNodeFromNodeList(CurrentSelectedNodes);
                if(parent != null)
                {
                    mergeNodes.Add(parent);
                }
            }
            return mergeNodes;
        }

        public void CutNode(List<MindBaseNode> nodes)
        {
            // A cut copies first and then deletes without the confirmation window. The copy is
            // therefore already on the pasteboard even if the delete returns false.
            CopyNode(nodes);

            DeleteNode(nodes, false);
        }
        public void PasteNode(MindBaseNode targetNode)
        {
            // A non-root target that has a relative position moves LastMousePoint to that position
            // offset by 50 on each axis, for example (200,120) becomes (250,170). A root target
            // leaves LastMousePoint unchanged.
            if (targetNode != null && targetNode.ParentNode != null && targetNode.RelativePostion.HasValue)
            {
                LastMousePoint = targetNode.RelativePostion.Value;

                LastMousePoint = new Point(LastMousePoint.X + 50, LastMousePoint.Y + 50);
            }
            // In a flow chart everything is pasted under the root.
            if (IsFlowChart())
            {
                targetNode = RootNode;
            }
            // Label nodes cannot receive pasted content; a warning is shown and nothing is pasted.
            if (targetNode.NodeModel.NodeType == MMNodeType.Label)
            {
                ShowWarning("操作失败", "无法粘贴至标注节点");
                return;
            }
            var nodeModels = PasteBoard.DefaultPasteBoard().pasteNodeModels;

            //图片粘贴
            if (PasteSystemClipBoradImage(targetNode))
            {
                return;
            }

            //Node节点粘贴
            if (nodeModels.Count > 0)
            {
                // The target is unfolded before the undo transaction, so the pasted children are
                // visible.
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    targetNode.UnfoldSelf(false, true, false);
                    RunUndoTransection(() =>
                    {
                        List<NodeModel> enableCopyModels = new List<NodeModel>();
                        // A model whose ancestor is also on the pasteboard is skipped, because it
                        // arrives inside that ancestor's copy. If A and its child B were both
                        // copied, only A is pasted, with B inside it.
                        foreach (NodeModel node in nodeModels)
                        {
                            bool needSkip = false;
                            //查找parent
                            for (NodeModel parent = node.ParentNodeModel; parent != null; parent = parent.ParentNodeModel)
                            {
                                //也在复制nodeModels中时，为子节点，跳过
                                if (nodeModels.Contains(parent))
                                {
                                    needSkip = true;
                                    break;
                                }
                            }
                            if (needSkip == true)
                            {
                                continue;
                            }
                            // Rebinds each kept model to this map, so content copied from another
                            // map belongs here.
                            node.MapModel = MapModel;
                            enableCopyModels.Add(node);
                        }

                        //与状态无关复制nodeModels 替换Id
                        List<NodeModel> pastedTempNodeModels = new NodeRepository(DatabaseType).CopyNodeModels(enableCopyModels, false, false);

                        //如果是flowchart，需要获取子节点model
                        List<NodeModel> copyNodeModels = new List<NodeModel>();
                        // In a flow chart each copied tree is flattened with GetAllNodes. At 427
                        // every model's subnode lists are emptied, so each node is pasted flat
                        // under the root.
                        bool isFlowChart = IsFlowChart();
                        if (isFlowChart)
                        {
                            foreach (var item in pastedTempNodeModels)
                            {
                                copyNodeModels.AddRange(item.GetAllNodes());
                            }
                        }
                        else
                        {
                            copyNodeModels.AddRange(pastedTempNodeModels);
                        }
                        List<MindBaseNode> newNodes = new List<MindBaseNode>();
                        //添加到目标节点
                        foreach (var node in copyNodeModels)
                        {
                            if (isFlowChart)
                            {
                                node.SubNodeIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>();
                                node.SubNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
                            }
                            else
                            {
                                node.InitBranchRelativePosition();
                            }

                            // Types below Label become one level deeper than the target, capped at
                            // Normal. A target of type Normal therefore yields Normal children.
                            if(node.NodeType < MMNodeType.Label)
                            {
                                node.NodeType = (MMNodeType)Math.Min((int)targetNode.NodeModel.NodeType + 1, (int)MMNodeType.Normal);
                            }

                            // The target is looked up again in the tree by identifier, and the
                            // model is pasted onto that node.
                            MindBaseNode newNode = RootNode.GetNodeFromNodeTree(targetNode.NodeModel.Identifier).PasteModel(node);
                            newNodes.Add(newNode);
                        }
                        if (isFlowChart)
                        {
                            // GetPasteRelativePoint also moves LastMousePoint on by 50 in each
                            // direction, so repeated flow-chart pastes cascade.
                            FlowChartLayoutHelper.InitNodesPosition(newNodes, GetPasteRelativePoint());
                        }

                        //把新的节点添加到节点树
                        foreach (var node in newNodes)
                        {
                            // Each pasted node gets its own captured variable, which
                            // AddNodeControl and DeleteNode can reassign by ref for their pair.
                            MindBaseNode targetNode1 = node;
                            if (targetNode1 != null)
                            {
                                MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                                {
                                    AddNodeControl(ref targetNode1, null);
                                }, () =>
                                {
                                    DeleteNode(ref targetNode1);
                                });
                            }
                        }
                    }, true, true);
                }, null, false);


            }
        }
        /// <summary>
        /// The system clipboard is read only when the pasteboard reports that its last valid
        /// content came from it. Otherwise this returns false and the map's own nodes are pasted.
        /// </summary>
        public bool PasteSystemClipBoradImage(MindBaseNode targetNode)
        {
            //系统剪贴板最近一次放入的是图片或文件时粘贴它，否则留给导图自建的节点
            if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.SystemClipBoard)
            {
                try
                {
                    // A bitmap that arrives as an InteropBitmap becomes one image node; file lists
                    // are checked only when that is not the case.
                    BitmapSource bitmap = Clipboard.GetImage();

                    IDataObject iData = Clipboard.GetDataObject();

                    //系统直接识别了文件拷贝为bitmap的情况
                    if (bitmap is System.Windows.Interop.InteropBitmap)
                    {
                        targetNode.UnfoldSelf(false, false, false);
                        NewImageNode(targetNode, bitmap);
                        return true;

                        //粘贴系统中文件数据
                    }
                    else if (iData.GetDataPresent(DataFormats.FileDrop))
                    {
                        // Each non-empty path is loaded, compressed to under one MB and inserted
                        // as its own image node. A file System.Drawing cannot open throws, so the
                        // catch returns false, while nodes inserted for earlier paths stay in the
                        // map.
                        string[] picPaths = (string[])iData.GetData(DataFormats.FileDrop);

                        //是否有文件存在
                        if (picPaths != null && picPaths.Count() > 0)
                        {
                            //逐个打开并插入节点
                            foreach (var picPath in picPaths)
                            {
                                if (!string.IsNullOrEmpty(picPath))
                                {
                                    System.Drawing.Bitmap db = new System.Drawing.Bitmap(picPath);
                                    if (db != null)
                                    {
                                        System.Drawing.Bitmap compImage = NodeRepository.CompressBitmapToLessThanOneMB(db);
                                        BitmapImage convertImage = ConvertImageToBitmapImage(compImage);
                                        targetNode.UnfoldSelf(false, false, false);
                                        NewImageNode(targetNode, convertImage);
                                    }
                                }
                            }
                            // Returns true once the list is non-empty, even when every entry was
                            // an empty string. An empty list falls through to return false.
                            return true;
                        }
                    }
                    else
                    {
                        // Other formats only publish a tip and return false, so PasteNode goes on
                        // to the map's own pasteboard models.
                        TrackedMessage mes = new TrackedMessage("The data in system clipboard is not Bitmap or FileDrop format !！", MessageType.Tip);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mes);

                    }
                }
                catch (Exception e)
                {
                    // A failure returns false, and PasteNode then falls back to pasting node
                    // models.
                    TrackedMessage mes = new TrackedMessage("从剪切板粘贴图片节点时出错！", MessageType.Normal, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mes);
                    return false;
                }
            }
            return false;
        }
        #endregion


        #region 删除节点

        /// <summary>
        /// 删除选中的导图节点
        /// </summary>
        public void DeleteSelected()
        {
            // Deleting is blocked while a node's text or a line's text is being edited.
            if (CurrentEditNode != null || CurrentEditLineTextBox!=null)
            {
                return;
            }

            RunUndoTransection(() =>
            {
                // Node, line and line-text deletion share one undo transaction, and one undo
                // restores them all. The node deletion can still be cancelled by its own
                // confirmation.
                DeleteNode(CurrentSelectedNodes, true, CurrentSelectedLines);
                DeleteLineText(CurrentSelectedLineText);
            }, true, true);
        }

        public void DeleteLineText(FlowChartLineTextBox lineText)
        {
            // Only a line text that is not being edited and is attached to a line is removed. Its
            // text is cleared and saved before the remove/add pair is registered.
            if (lineText != null && !lineText.OnEditing)
            {
                var line = lineText.AttachedLine;
                if(line != null)
                {
                    lineText.Text = "";
                    lineText.SaveText();
                    MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        line.RemoveLineText();
                    }, () =>
                    {
                        line.AddLineText();
                    });
                }
            }
        }

        /// <summary>
        /// 删除节点
        /// </summary>
        /// <param name="deleteNodes"></param>
        public bool DeleteNode(List<MindBaseNode> deleteNodes, bool showTipWindow = true, List<MindLine> deleteLines = null)
        {
            // Only SQLite maps can delete nodes; any other database type returns false and changes
            // nothing.
            if (DatabaseType != DatabaseType.SQLite)
            {
                return false;
            }

            // With no nodes, only the given lines are deleted, in their own undo transaction, and
            // the result is true.
            if (deleteNodes.Count == 0)
            {
                if (deleteLines != null && deleteLines.Count > 0)
                {
                    RunUndoTransection(() =>
                    {
                        deleteLine(deleteLines);
                    }, true, true);
                }

                return true;
            }

            // An array snapshot is used because deleteNodes may be CurrentSelectedNodes itself,
            // and that list is modified at 673 while the loop runs.
            var nodes = deleteNodes.ToArray();
            //不能移除根节点
            foreach (var node in nodes)
            {
                // Any node not found in the root's tree aborts the whole delete with an error.
                // Nodes checked before it stay deselected.
                node.Selected = false;
                if (!RootNode.NodeTreeContainNode(node))
                {
                    //估计是删除根节点引起错误
                    ErrorInfoShow.Invoke("删除失败", "根节点无法被删除");
                    return false;
                }
            }
            if (deleteNodes.Any())
            {
                // Confirmation is asked only when requested and a callback exists. OK or Yes
                // proceed; any other answer cancels and returns false.
                if(showTipWindow == true && DeleTipShow != null)
                {
                    switch (DeleTipShow?.Invoke())
                    {
                        case MessageBoxResult.OK:
                        case MessageBoxResult.Yes:
                            break;
                        default:
                            //如果出现了确认删除框要阻止新建子节点防止误操作(一开始就取消删除的情况不阻止新建子节点)
                            stopNewNode = true;
                            //异步执行，不阻塞已经传递下去的"节点不能为空消息"
                            Task.Run(() =>
                            {
                                Thread.Sleep(100);
                                stopNewNode = false;
                            });
                            return false;
                    }
                }


                RunUndoTransection(() =>
                {
                    // Lines are removed first, inside the same transaction as the nodes.
                    deleteLine(deleteLines);

                    foreach (var mmBaseNode in nodes)
                    {
                        mmBaseNode.Selected = false;
                        if ((RootNode.NodeTreeContainNode(mmBaseNode)) && mmBaseNode.ParentNode != null)
                        {
                            //记录卡片序号与位置
                            NodeIndex nodeIndex = mmBaseNode.GetNodeIndex();

                            //检查当前节点的是否存在祖先节点处于当前选中列表
                            var curCheckNode = mmBaseNode.ParentNode;
                            // Walks up the ancestors. Reaching the root means no ancestor is being
                            // deleted, so the node is deleted. Meeting an ancestor that is in the
                            // list skips the node, because it goes with that ancestor. If A and
                            // its child B are both selected, only A gets an undo pair.
                            while (true)
                            {
                                if (curCheckNode.ParentNode == null)
                                {
                                    var targetNode = mmBaseNode;
                                    // willDelte is called before the delete/add pair is
                                    // registered.
                                    targetNode.willDelte();
                                    MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                                    {
                                        var node1 = RootNode.GetNodeFromNodeTree(mmBaseNode.NodeModel.Identifier);
                                        DeleteNode(ref targetNode);
                                    }, () =>
                                    {
                                        AddNodeControl(ref targetNode, nodeIndex);
                                    });
                                    break;
                                }
                                else if (nodes.Contains(curCheckNode))
                                {
                                    break;
                                }
                                else
                                {
                                    curCheckNode = curCheckNode.ParentNode;
                                }
                            }

                            // The node leaves the selection whether it was deleted itself or went
                            // with an ancestor.
                            if (CurrentSelectedNodes.Contains(mmBaseNode))
                            {
                                CurrentSelectedNodes.Remove(mmBaseNode);
                            }
                        }
                    }


                }, true, true);
            }

            return true;
        }

        #endregion

        #region Undo/Redo

        /// <summary>
        /// 节点回退结束编辑/编辑框保存编辑
        /// </summary>
        private void EndOperate()
        {
            // Ends any line-text edit and saves it before undo runs.
            EndEditLineText(true);
        }
        public void Undo()
        {
            EndOperate();
            if (MapModel.UndoMG.CanUndo())
            {
                MapModel.UndoMG.Undo();
            }
            // The undo and redo button state refreshes even when nothing was undone.
            RefreshUndoBtnState?.Invoke();

        }
        public void Redo()
        {
            if (MapModel.UndoMG.CanRedo())
            {
                MapModel.UndoMG.Redo();
            }
            RefreshUndoBtnState?.Invoke();
        }

        #endregion

        /// <summary>
        /// 获取粘贴相对位置
        /// </summary>
        /// <returns></returns>
        private Point GetPasteRelativePoint()
        {
            // The visible area is built in content coordinates from the scroll offsets and the
            // viewport size.
            double width = ScrollView.ViewportWidth;
            double height = ScrollView.ViewportHeight;
            double left = ScrollView.HorizontalOffset;
            double top = ScrollView.VerticalOffset;
            Rect visibleRect = new Rect(left, top, width, height);

            //优先使用右键点击位置
            if ((LastMousePoint.X == 0 && LastMousePoint.Y == 0) || (!visibleRect.Contains(LastMousePoint)))
            {
                LastMousePoint = visibleRect.Center();
            }
            var pos = LastMousePoint;

            //将光标点往左下移动指定距离
            LastMousePoint = new Point(LastMousePoint.X + 50, LastMousePoint.Y + 50);

            return pos;
        }

        #region 获取视图截图


        /// <summary>
        /// 获取想要的导图截图
        /// </summary>
        /// <returns></returns>
        public List<BitmapSource> GetPrintImages()
        {
            // Free layout only shows a warning and still returns the whole-map result.
            if (m_isFreeLayout)
                WarningInfoShow?.Invoke("智能分页打印无效", "自由布局暂不支持智能分页打印。\n已为您提供整体打印结果");

            // Each call builds a new MapScreenShot from this map, its background brush, scroll
            // view, layout flag and layout helper.
            MindNetForWPF.PrintScreenshot.MapScreenShot screenShot = new MindNetForWPF.PrintScreenshot.MapScreenShot(this,
                backBrush, ScrollView, m_isFreeLayout, _layoutHelper);
            return screenShot.GetPrintImages();
        }

        //根据某个节点获取一张截图
        /// <summary>
        /// get visual image of a node
        /// </summary>
        /// <param name="node"></param>
        /// <param name="needRefreshMap">Whether need to refresh map state ,defalut is true</param>
        /// <returns></returns>
        public RenderTargetBitmap GetImageFromNode(MindBaseNode node, bool needRefreshMap = true, bool A4PageScale = false, bool needPageCount = false)
        {
            MindNetForWPF.PrintScreenshot.MapScreenShot screenShot = new MindNetForWPF.PrintScreenshot.MapScreenShot(this,
                backBrush, ScrollView, m_isFreeLayout, _layoutHelper);
            // needRefreshMap, A4PageScale and needPageCount are passed through unchanged.
            return screenShot.GetImageFromNode(node, needRefreshMap, A4PageScale, needPageCount);
        }

        /// <summary>
        /// get visual from node
        /// </summary>
        /// <param name="node">mindBaseNode</param>
        /// <param name="needRefreshMap">Whether need to refresh map state ,defalut is true</param>
        /// <returns></returns>
        public DrawingVisual GetVisualFromNode(MindBaseNode node, bool needRefreshMap = true)
        {
            MindNetForWPF.PrintScreenshot.MapScreenShot screenShot = new MindNetForWPF.PrintScreenshot.MapScreenShot(this,
                backBrush, ScrollView, m_isFreeLayout, _layoutHelper);
            return screenShot.GetDrawingVisualFromNode(node, null, needRefreshMap);
        }

        /// <summary>
        /// 一个页面一张截图
        /// </summary>
        /// <returns></returns>
        public List<DrawingVisual> GetPrintVisual()
        {
            if (m_isFreeLayout)
                WarningInfoShow?.Invoke("智能分页打印无效", "自由布局暂不支持智能分页打印。\n已为您提供整体打印结果");

            MindNetForWPF.PrintScreenshot.MapScreenShot screenShot = new MindNetForWPF.PrintScreenshot.MapScreenShot(this,
                backBrush, ScrollView, m_isFreeLayout, _layoutHelper);
            return screenShot.GetPrintVisual();
        }

        /// <summary>
        /// Each guideline sits half a pixel outside an edge, for WPF pixel snapping. A location of
        /// (10,20) and size (100,40) give X guidelines 9.5 and 110.5 and Y guidelines 19.5 and
        /// 60.5.
        /// </summary>
        public GuidelineSet GenerateGuidelines(Point location, Size size)
        {
            return new GuidelineSet()
            {
                GuidelinesX =
                {
                    location.X-0.5,
                    location.X+size.Width+0.5
                },
                GuidelinesY =
                {
                    location.Y-0.5,
                    location.Y+size.Height+0.5
                }
            };
        }

        #endregion

        #region 数据操作

        /// <summary>
        /// Without UndoMG the action is not run at all, so nothing inside it takes effect.
        /// </summary>
        public void RunUndoTransection(Action action, bool needSaveData, bool needRefreshMap)
        {
            if (MapModel.UndoMG == null)
            {
                return;
            }
            // Non-SQLite maps use a TransactionManager created for this call; SQLite maps use
            // DataInstanceManager's transaction.
            if (DatabaseType != DatabaseType.SQLite)
            {
                TransactionManager transaction = new TransactionManager(DatabaseType);

                MapModel.UndoMG.RunActionInUndoTransaction(() =>
                {
                    // The opening pair begins the transaction and renders with false, and the
                    // closing pair renders with true and ends it. Their undo halves are mirrored:
                    // the closing pair's undo begins and the opening pair's undo ends. The bracket
                    // therefore also holds when the actions are undone in reverse order.
                    if (needSaveData || needRefreshMap)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        if (needSaveData)
                        {
                            transaction.BeginTransaction();
                        }
                        if (needRefreshMap)
                            renderMap(false);
                    }, () =>
                    {
                        if (needRefreshMap)
                            renderMap(true);
                        if (needSaveData)
                        {
                            transaction.EndTransaction();
                        }
                        // On this path the file-modify check runs after the transaction ends. The
                        // SQLite path at 900 runs it before.
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.Middle);
                    });
                    }

                    // The action's own do/undo pairs are registered between the two bracket pairs.
                    action();
                    //异步场景下拉起事务
                    if (needRefreshMap || needSaveData)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            if (needRefreshMap)
                                renderMap(true);
                            if (needSaveData)
                            {
                                transaction.EndTransaction();
                            }
                            FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.Middle);
                        }, () =>
                        {
                            if (needRefreshMap)
                                renderMap(false);

                            if (needSaveData)
                            {
                                transaction.BeginTransaction();
                            }

                        });
                    }
                });
            }
            else
            {
                MapModel.UndoMG.RunActionInUndoTransaction(() =>
                {
                    if (needSaveData || needRefreshMap)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        if (needSaveData)
                        {
                            DataInstanceManager.BeginTransaction();
                        }
                        if (needRefreshMap)
                            renderMap(false);
                    }, () =>
                    {
                        if (needRefreshMap)
                            renderMap(true);
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.Middle);
                        if (needSaveData)
                        {
                            DataInstanceManager.EndTransaction();
                        }
                    });
                    }

                    action();
                    //异步场景下拉起事务
                    if (needRefreshMap || needSaveData)
                    {
                        MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            if (needRefreshMap)
                                renderMap(true);

                            FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.Middle);
                            if (needSaveData)
                            {
                                DataInstanceManager.EndTransaction();
                            }
                        }, () =>
                        {
                            if (needRefreshMap)
                                renderMap(false);
                            
                            if (needSaveData)
                            {
                                DataInstanceManager.BeginTransaction();
                            }

                        });
                    }
                });

            }
        }
        #endregion

        public void ShowWarning(string info, string message)
        {
            WarningInfoShow?.Invoke(info, message);
        }

        public void ClearAllCustomAppearance()
        {
            RootNode.ClearAllCustomAppearance();
        }

        #region 编辑导图

        /// <summary>
        /// Offsets are truncated to int and stored under the map identifier. Nothing is stored when
        /// no map is loaded.
        /// </summary>
        public void RecordScrollLocation()
        {
            if (MapModel != null)
            {
                ConfigHelper.UpdatePageScrollPos(MapModel.Identifier, (int)ScrollView.HorizontalOffset,
                    (int)ScrollView.VerticalOffset);
            }
        }
        #endregion

        #region ime

        /// <summary>
        /// IME events go to the node editor when a node is being edited, otherwise to the line-text
        /// editor. With neither active they are dropped.
        /// </summary>
        public override void OnIMEStartComposition()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEStartComposition();
                return;
            }

            if (CurrentEditLineTextBox != null)
            {
                CurrentEditLineTextBox.TextEditor.OnIMEStartComposition();
            }
        }

        public override void OnIMEComposition(string text)
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEComposition(text);
                return;
            }

            if (CurrentEditLineTextBox != null)
            {
                CurrentEditLineTextBox.TextEditor.OnIMEComposition(text);
            }
        }

        public override void OnIMEEndComposition()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEEndComposition();
                return;
            }

            if (CurrentEditLineTextBox != null)
            {
                CurrentEditLineTextBox.TextEditor.OnIMEEndComposition();
            }
        }

        public override void UpdateCompositionBounds(List<Rect> bounds)
        {
            // The new bounds replace the previous list entirely.
            KeyboardHandler.compositionBounds = bounds;
        }

        public override void OnIMEInput()
        {
            if (CurrentEditNode != null)
            {
                CurrentEditNode.TextEditor.OnIMEInput();
                return;
            }

            if (CurrentEditLineTextBox != null)
            {
                CurrentEditLineTextBox.TextEditor.OnIMEInput();
            }
        }

        #endregion
        #region Check info

        protected bool HasCustomSkinInfo(SkinInfo skinInfo)
        {
            // The result depends only on the map's background colour being non-empty; the skinInfo
            // argument is not read.
            if (!string.IsNullOrEmpty(MapModel.BackColor))
            {
                return true;
            }
            return false;
        }
        //获取当前子孙节点中是否存在自定义属性
        public bool ChildHasCustomSkinInfo(SkinInfo skinInfo)
        {
            // Returns false when there is no root. A map-level custom background returns true
            // before any node is visited.
            if (RootNode == null)
            {
                return false;
            }
            if (HasCustomSkinInfo(skinInfo))
            {
                return true;
            }
            return RootNode.ChildHasCustomSkinInfo(skinInfo);
        }

        #endregion
    }
}
