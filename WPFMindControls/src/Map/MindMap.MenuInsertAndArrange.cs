/*
 * Handles the map's context-menu commands, mostly acting on the node last right-clicked
 * (_currentRightClickNode) and in some commands falling back to the root node or to the current
 * selection. Most menu handlers first publish a tracked user-event message through the shared
 * event aggregator. They then either raise a map event for the host to act on, change nodes inside
 * an undo or data transaction, or save the models and reload the whole map. Camera and phone
 * capture turn a System.Drawing image into a WPF BitmapImage before adding an image node under the
 * current selection. The file also draws the "become child" tip bubble above a target node and
 * scrolls the view so a node or its editing caret is visible.
 */
using System.Windows.Controls;
using Newtonsoft.Json;
using Business.Enum;
using Business.BusinessModel;
using Repository = Business.BusinessModel.Repository;
using WPFMindControls.Node;
using MindMath;
using GraphicsLayoutHelper;
using Business;
using Common;
using FormulaTextEditor.Controls;
using Infrastucture;
using EventNames = Infrastucture.EventNames;
using WPFMindControls.Map;
using WPFMindControls.Other;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;
using WPFMindControls.Data;

namespace WPFMindControls.Map {
    public partial class MindMap : IKeyboardOwner {
        /// <summary>
        /// Fills the shared ImageInfoData instance from the right-clicked node, then shows
        /// ImagePanel modally. When the node is not a MindImageNode nothing is written, so the
        /// dialog opens with whatever values the shared instance already held.
        /// </summary>
        private void Item_ImageInfo(object sender, RoutedEventArgs e) {
            var currentImageNode = _currentRightClickNode as MindImageNode;
            var imageInfo = new ImagePanel();

            ImageInfoData data = ImageInfoData.ShareInstance();

            if (currentImageNode != null) {
                data.ImageID = currentImageNode.NodeModel.Identifier;
                if (currentImageNode.Width != Double.NaN && currentImageNode.Height != Double.NaN) {
                    data.ImageSize = currentImageNode.Width.ToString();
                }
                data.ImageUrl = currentImageNode.NodeModel.ContentImageUrl;
                data.ImageSize = Business.Base.MMNodeBaseUtils.SizeToString(currentImageNode.NodeModel.ImageSize);
                // The angle is formatted with a degree sign, so a stored angle of 90 becomes
                // "90°".
                data.ImgRotateAngle = string.Format("{0}°", currentImageNode.NodeModel.ImgRotateAngle);
                // The storage size is shown as a plain number followed by " KB", so 12 becomes "12
                // KB".
                data.ImgStroageSize = string.Format("{0} KB", currentImageNode.NodeModel.ImgStorageSize);
            }
            imageInfo.ShowDialog();
        }
        private void Item_CreateParentNode_Click(object sender, EventArgs e) { }
        /// <summary>
        /// The tracked message is published before the null check, so the event is logged even when
        /// no node was right-clicked. The insertion itself is left to whoever handles
        /// NodeFormulaInsert.
        /// </summary>
        private void Item_InsertFormulaItem_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-插入公式", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                NodeFormulaInsert?.Invoke(_currentRightClickNode);
            }
        }
        /// <summary>
        /// Works like formula insertion, but hands the right-clicked node to NodeTableInsert.
        /// </summary>
        private void Item_InsertTableItem_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-插入表格", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                NodeTableInsert?.Invoke(_currentRightClickNode);
            }
        }
        /// <summary>
        /// Only a MindNormalNode supports marks. For image or other node types the cast yields null
        /// and the command does nothing beyond logging.
        /// </summary>
        private void Item_AddMark_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-添加重要标记", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                var normalNode = _currentRightClickNode as MindNormalNode;
                if (normalNode != null) {
                    normalNode.AddMark();
                }
            }
        }
        /// <summary>
        /// Mirrors Item_AddMark_Click, calling DeleteMark instead of AddMark under the same type
        /// restriction.
        /// </summary>
        private void Item_RemoveMark_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-移除重要标记", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                var normalNode = _currentRightClickNode as MindNormalNode;
                if (normalNode != null) {
                    normalNode.DeleteMark();
                }
            }
        }

        /// <summary>
        /// Link insertion is handed to the host through NodeLinkInsert, with the right-clicked node
        /// as its target.
        /// </summary>
        private void Item_InsertLink_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-插入链接", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                NodeLinkInsert?.Invoke(_currentRightClickNode);
            }
        }

        private void Item_Photograph_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-摄像头拍照创建图片节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            // Dispatcher.Invoke runs the capture synchronously on the UI thread. The camera wizard
            // is shown modally inside that call.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                CreateImageNodeWithCamera();
            }));
        }
        /// <summary>
        /// Same as the camera command, but image capture goes through the phone photo sniffer.
        /// </summary>
        private void Phone_Photograph_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-手机拍照创建图片节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            Application.Current.Dispatcher.Invoke(new Action(() => {
                CreateImageNodeWithCellPhone();
            }));
        }

        /// <summary>
        /// Unlike the other handlers, the tracked message is published only when a node was
        /// right-clicked. The new node is created relative to that node through NewTextNode.
        /// </summary>
        private void Item_NewTableNode_Click(object sender, EventArgs e) {
            if (_currentRightClickNode != null) {
                var message = new EventNames.TrackedMessage("用户事件-新建表格节点", EventNames.MessageType.userEvent);
                EventAggregatorRepository.GetInstance()
                    .eventAggregator.GetEvent<EventNames.SendMessageEvent>()
                    .Publish(message);
                NewTextNode(_currentRightClickNode, false, true);
            }
        }

        /// <summary>
        /// NodeFoldMouseUp is raised before folding. The fold runs inside a data transaction and
        /// covers the right-clicked node's subtree, or the whole map from the root when nothing was
        /// right-clicked.
        /// </summary>
        private void Item_CollapseAllNodesRecursively_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-收起所有节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            NodeFoldMouseUp?.Invoke();
            DataInstanceManager.DataTransactionChangeAction(() => {
                if (_currentRightClickNode != null) {
                    _currentRightClickNode.FoldAllChildren();
                } else {
                    RootNode.FoldAllChildren();
                }

            }, null, false);
        }

        /// <summary>
        /// Mirrors the collapse command: NodeUnFoldMouseUp is raised first, then every level is
        /// unfolded from the right-clicked node or, without one, from the root.
        /// </summary>
        private void Item_ExpandSubNodesRecursively_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-展开所有节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            NodeUnFoldMouseUp?.Invoke();

            DataInstanceManager.DataTransactionChangeAction(() => {
                if (_currentRightClickNode != null) {
                    _currentRightClickNode.UnFoldAllChildren();
                } else {
                    RootNode.UnFoldAllChildren();
                }
            }, null, false);
        }

        /// <summary>
        /// Resets stored relative positions for the right-clicked node's subtree, or for the whole
        /// map when nothing was right-clicked. The call is wrapped in RunUndoTransection so it is
        /// recorded as an undoable change.
        /// </summary>
        private void Item_ArrangeBranch_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-整理节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            MindBaseNode actionNode = _currentRightClickNode ?? RootNode;
            if (actionNode != null) {
                RunUndoTransection(() => {
                    actionNode.ClearRelativePostionRecursive();
                }, true, true);
            }
        }

        /// <summary>
        /// Public entry point that runs the same position reset as PosRevert inside an undo
        /// transaction, with the same flags the menu arrange command uses.
        /// </summary>
        public void ClearRelativePostionWithRevert() {
            RunUndoTransection(() => {
                PosRevert();
            }, true, true);
        }

        /// <summary>
        /// With an empty selection the whole map is reset from the root; otherwise each selected
        /// node's subtree is reset. It returns without doing anything when either the root or the
        /// selection list is null.
        /// </summary>
        private void PosRevert() {
            if(RootNode == null || CurrentSelectedNodes == null) {
                return;
            }

            if(CurrentSelectedNodes.Count == 0) {
                RootNode.ClearRelativePostionRecursive();
            } else {
                // The loop runs over a snapshot array, so changes to CurrentSelectedNodes during
                // the reset cannot break the enumeration. Null entries are skipped by the
                // null-conditional call.
                var tmpArr = CurrentSelectedNodes.ToArray();
                foreach(var item in tmpArr) {
                    item?.ClearRelativePostionRecursive();
                }
            }
        }

        /// <summary>
        /// Arranges the union of the current selection and the right-clicked node, without
        /// duplicates. For example, selection {A,B} with a right-click on C gives {A,B,C}, while a
        /// right-click on A gives {A,B}.
        /// </summary>
        private void Item_ArrangeSelected_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-整理节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);

            if (_currentRightClickNode != null) {
                var selectdNodes = new List<MindBaseNode>();
                // Copies into a new list, so adding the right-clicked node leaves
                // CurrentSelectedNodes itself unchanged.
                selectdNodes.AddRange(CurrentSelectedNodes);
                if (!selectdNodes.Contains(_currentRightClickNode)) {
                    selectdNodes.Add(_currentRightClickNode);
                }
                // Every node's UpdateRelativePositionWithUndo call is grouped inside one
                // RunUndoTransection call.
                RunUndoTransection(() => {
                    foreach (var node in selectdNodes) {
                        node.UpdateRelativePositionWithUndo(null);
                    }
                }, true, true);
            }
        }

        private void Item_SelectAll_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-全选节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            SelectAll();
        }

        /// <summary>
        /// The actual reloading is done by whoever subscribes to ReFetchImageEvent.
        /// </summary>
        private void Item_ReFetchImage_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-重新载入图片", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            ReFetchImageEvent?.Invoke();
        }

        /// <summary>
        /// Converts label nodes on the model tree first. Only if at least one node changed does it
        /// raise the map's modify priority with the current timestamp and save the changed nodes
        /// and the map in one data transaction. It then reloads the whole map from MapModel so the
        /// visual nodes match the new types, and shows the notice only after the reload finishes.
        /// </summary>
        private async void Item_ConvertLabelToNormalNode_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-将所有标注节点转换成普通节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (RootNode != null && RootNode.NodeModel != null) {
                List<NodeModel> changedNodeModels = RootNode.NodeModel.ConvertAllLabelToNormalNode();

                if (changedNodeModels.Count > 0) {
                    string tms = Utils.GetCurrentTimeStamp();
                    MapModel.SetHighModifyPriority(tms);
                    DataInstanceManager.DataTransactionChangeAction(() => {
                        var nodeRepo = new Repository.NodeRepository();
                        nodeRepo.SaveToDatabase(changedNodeModels, null);

                        var mapRepo = new Repository.MapRepository();
                        mapRepo.SaveToDatabase(MapModel, null);
                    }, null);

                    await this.LoadData(MapModel, Skin, default(DAL.DatabaseType));
                    NoticeInfoShow?.Invoke(null, "转换完成");
                }
            }
        }
        /// <summary>
        /// Mirrors the label conversion above, but uses RollBackLabelToNormalNodeConvert. The save,
        /// reload and notice steps happen in the same order and only when something changed.
        /// </summary>
        private async void Item_ReConvertNormalNodeToLabel_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-恢复转换成普通节点的标注节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (RootNode != null && RootNode.NodeModel != null) {
                 List<NodeModel> changedNodeModels = RootNode.NodeModel.RollBackLabelToNormalNodeConvert();

                if (changedNodeModels.Count > 0) {
                    string tms = Utils.GetCurrentTimeStamp();
                    MapModel.SetHighModifyPriority(tms);
                    DataInstanceManager.DataTransactionChangeAction(() => {
                        var nodeRepo = new Repository.NodeRepository();
                        nodeRepo.SaveToDatabase(changedNodeModels, null);

                        var mapRepo = new Repository.MapRepository();
                        mapRepo.SaveToDatabase(MapModel, null);
                    }, null);

                    await this.LoadData(MapModel, Skin, default(DAL.DatabaseType));
                    NoticeInfoShow?.Invoke(null, "恢复完成");
                }
            }
        }
        /// <summary>
        /// Copies the right-clicked subtree into a standalone map model and passes it to
        /// MindMapUtils.ExportFile. Any exception from copying or exporting is published as a
        /// trackFatal message carrying the exception, not rethrown.
        /// </summary>
        private void Item_ExportNodeRecursively_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-导出节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null && _currentRightClickNode.NodeModel != null) {
                try {
                    var newMapModel = CreateNewMapWithNode(_currentRightClickNode.NodeModel);
                    MindMapUtils.ExportFile(newMapModel, NoticeInfoShow_New);
                } catch (Exception ex) {
                    message = new EventNames.TrackedMessage("导出节点失败", EventNames.MessageType.trackFatal, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
                }
            }
        }

        /// <summary>
        /// The file name comes from the node model's ExportFileName. Rendering and writing the
        /// image are done by NodeExportImage.
        /// </summary>
        private void Item_ScreenShotToLocal_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-截图到本地", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode == null) {
                return;
            }
            var fileName = _currentRightClickNode.NodeModel.ExportFileName();
            NodeExportImage(_currentRightClickNode, fileName);
        }
        /// <summary>
        /// Renders the right-clicked node to an image, which is cast to BitmapSource for the
        /// clipboard. After that the map is re-rendered with focus on the root node.
        /// </summary>
        private void Item_ScreenShotToClipBoard_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-截图到剪切板", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                Clipboard.SetImage((BitmapSource)GetImageFromNode(_currentRightClickNode));
                RenderWithFocusNode(RootNode);
            }
        }
        /// <summary>
        /// Falls back to the root node when nothing was right-clicked. Printing is done by the
        /// PrintNodeEvent handler, and the map is re-rendered from the root afterwards.
        /// </summary>
        private void Item_PrintNode_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("用户事件-打印节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            MindBaseNode node = _currentRightClickNode ?? RootNode;
            if (node != null) {
                PrintNodeEvent?.Invoke(node);
                RenderWithFocusNode(RootNode);
            }
        }

        private void Item_SelectAllChildren_Click(object sender, EventArgs e) {
            var message = new EventNames.TrackedMessage("选择所有子节点", EventNames.MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<EventNames.SendMessageEvent>().Publish(message);
            if (_currentRightClickNode != null) {
                SelectAllChildrenNodeForNode(_currentRightClickNode);
            }
        }

        /// <summary>
        /// Unselects and re-renders each currently selected node before replacing the selection, so
        /// no stale highlight remains. The node itself becomes CurrentSelectedNode and the list
        /// from SelectAllNodes becomes the selection. ignoreFolded is passed straight through to
        /// SelectAllNodes, and NodeSelectedChanged reports the new list.
        /// </summary>
        private void SelectAllChildrenNodeForNode(MindBaseNode node,bool ignoreFolded = false) {
            if(CurrentSelectedNodes.Count > 0) {
                foreach(var item in CurrentSelectedNodes) {
                    item.UnSelect();
                    item.Render(true);
                }
            }

            var nodes = node.SelectAllNodes(ignoreFolded);
            CurrentSelectedNode = node;
            CurrentSelectedNodes = nodes;
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }

        /// <summary>
        /// Label nodes cannot receive image nodes, so the method returns early for them. The
        /// wizard's callback is marshalled onto the UI thread and adds the image under
        /// CurrentSelectedNode, not the right-clicked node. A null bitmap shows a message box and
        /// creates nothing.
        /// </summary>
        private void CreateImageNodeWithCamera() {
            if (_currentRightClickNode == null) {
                return;
            }
            if ((MMNodeType)_currentRightClickNode.GetNodeType() == MMNodeType.Label) {
                return;
            }
            cameraWizard = new CameraWizard((img) => {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    var bitmap = ConvertImageToBitmapImage(img);
                    if(bitmap == null) {
                        var showMessage = "图片文件路径有误，请核对后重新添加！";
                        MessageBox.Show(showMessage);
                        return;
                    }
                    if (CurrentSelectedNode == null) {
                        return;
                    }
                    NewImageNode(CurrentSelectedNode, bitmap);
                }));
            });
            // ShowDialog blocks until the wizard closes. The wizard instance is kept in the
            // cameraWizard field.
            cameraWizard.ShowDialog();
        }
        /// <summary>
        /// Follows the same checks as camera capture, but starts the phone sniffer singleton with
        /// the callback instead of showing a dialog. Each delivered image is marshalled onto the UI
        /// thread before a node is touched.
        /// </summary>
        private void CreateImageNodeWithCellPhone() {
            if (_currentRightClickNode == null) {
                return;
            }
            if ((MMNodeType)_currentRightClickNode.GetNodeType() == MMNodeType.Label) {
                return;
            }
            AndroidDataTransportor.AndroidPhotoSniffer.GetInstance().StartSniffer((img) => {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    var bitmap = ConvertImageToBitmapImage(img);
                    if (bitmap == null) {
                        var showMessage = "图片文件路径有误，请核对后重新添加！";
                        MessageBox.Show(showMessage);
                        return;
                    }
                    if (CurrentSelectedNode == null) {
                        return;
                    }
                    NewImageNode(CurrentSelectedNode, bitmap);
                }));
            });
        }
        /// <summary>
        /// Converts by saving a PNG into memory and decoding it as a WPF BitmapImage. Both the
        /// source image and the temporary bitmap are disposed here, so the caller's image is
        /// unusable after this call.
        /// </summary>
        private BitmapImage ConvertImageToBitmapImage(System.Drawing.Image image) {
            using (System.IO.MemoryStream outStream = new System.IO.MemoryStream())
            {
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image);
                bmp.Save(outStream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds the stream after the save, so the decoder reads from the first byte.
                outStream.Position = 0;
                BitmapImage bimg = new BitmapImage();
                bimg.BeginInit();
                bimg.StreamSource = outStream;
                // OnLoad makes EndInit read the whole stream at once, so the BitmapImage stays
                // valid after the using block disposes the MemoryStream.
                bimg.CacheOption = BitmapCacheOption.OnLoad;
                bimg.EndInit();
                image.Dispose();
                bmp.Dispose();
                return bimg;
            }
        }

        /// <summary>
        /// Builds a standalone map around a copy of the node's subtree, keeping the source map's
        /// skin, layout and line type. The map is named after the copied node's text, or a fixed
        /// default name when that text is empty. The copy becomes the root, its descendants are
        /// retyped, and the map and root are linked to each other through identifiers and
        /// references.
        /// </summary>
        private MapModel CreateNewMapWithNode(NodeModel nodeModel) {
            MapModel oldMapModel = nodeModel.MapModel;
            MapModel newMapModel = new MapModel();
            var nodeRepo = new Repository.NodeRepository();
            var newNodeModel = nodeRepo.CopyNodeModel(nodeModel, false, true);
            newMapModel.SkinIndex = oldMapModel.SkinIndex;
            newMapModel.LayoutType = oldMapModel.LayoutType;
            newMapModel.LineType = oldMapModel.LineType;
            newMapModel.FileType = MMMapType.File;
            newMapModel.Name = string.IsNullOrEmpty(newNodeModel.NodeString) ? "未命名" : newNodeModel.NodeString;

            newNodeModel.NodeType = MMNodeType.Root;
            UpdateNodeTypeRecursively(newNodeModel);

            newMapModel.RootNodeModel = newNodeModel;
            newMapModel.RootNodeIdentifier = newNodeModel.Identifier;

            newNodeModel.MapIdentifier = newMapModel.Identifier;
            newNodeModel.MapModel = newMapModel;
            return newMapModel;
        }

        /// <summary>
        /// Retypes descendants by depth: children of a Root become Head1, and all deeper nodes
        /// become Normal, so a Root→A→B→C chain ends as Head1, Normal, Normal. Label nodes keep
        /// their type and their subtrees are not visited.
        /// </summary>
        private void UpdateNodeTypeRecursively(NodeModel nodeModel) {
            foreach (var subNode in nodeModel.SubNodeModels) {
                if (subNode.NodeType != MMNodeType.Label && subNode.NodeType != MMNodeType.Label) {
                    if (nodeModel.NodeType == MMNodeType.Root) {
                        subNode.NodeType = MMNodeType.Head1;

                    } else if (nodeModel.NodeType == MMNodeType.Head1) {
                        subNode.NodeType = MMNodeType.Normal;
                    } else {
                        subNode.NodeType = MMNodeType.Normal;

                    }
                   
                    
                    UpdateNodeTypeRecursively(subNode);
                }
            }
        }

        /// <summary>
        /// BecomeChildTip is added to the visual tree only once, until HideBecomeChildTop clears
        /// the flag. The bubble is redrawn only when the target node changes.
        /// </summary>
        private void ShowBecomeChildTip(MindBaseNode node) {
            if (node != null) {
                if (!_becomeChildTipHasShown) {
                    _becomeChildTipHasShown = true;
                    AddVisual(BecomeChildTip);
                }
                if (tipShownNode == null || tipShownNode != node) {
                    tipShownNode = node;

                    double width = 100;
                    double height = 40;
                    //leftTop Position
                    double posX = node.Location.X + Math.Round((node.ContentRect.Width - width) / 2);
                    double posY = node.Location.Y - height - 10;
                    using (var g = BecomeChildTip.RenderOpen()) {
                        var bubblePosX = 100.5;
                        // A guideline set at a half-unit coordinate asks WPF to snap nearby edges
                        // to device pixels, keeping the rectangle edges crisp.
                        var guidelineSet = new GuidelineSet(new double[] { bubblePosX }, new double[] { bubblePosX });
                        g.PushGuidelineSet(guidelineSet);
                        //绘制矩形
                        g.DrawRectangle(new SolidColorBrush(Color.FromArgb(255, 252, 98, 93)), null, new Rect(posX, posY, width, height));

                        //绘制文字
                        var typeFace = FormulaTextEditor.Render.NodeRender.GetInstance().DefaultDrawer.Typeface;
                        var formattedText = new FormattedText("成为子节点", System.Globalization.CultureInfo.CurrentCulture,
                           FlowDirection.LeftToRight, typeFace, 16, Brushes.White);
                        double formattedTextHeight = formattedText.Height;
                        double formattedTextWidth = formattedText.Width;
                        // Centres the measured text inside the bubble, rounding each offset to a
                        // whole unit.
                        Point strPos = new Point(posX + Math.Round((width - formattedTextWidth) / 2), posY + Math.Round((height - formattedTextHeight) / 2));
                        g.DrawText(formattedText, strPos);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the flag and the remembered node together, so the next ShowBecomeChildTip re-adds
        /// the visual and redraws it even for the same node.
        /// </summary>
        private void HideBecomeChildTop() {
            _becomeChildTipHasShown = false;
            tipShownNode = null;
            RemoveVisual(BecomeChildTip);
        }

        /// <summary>
        /// Runs synchronously on the control's dispatcher. When the target is not fully inside the
        /// current viewport, or centring is forced, it scrolls so the target is centred, clamped to
        /// the scrollable range. For an editing normal node the target is the caret's rectangle
        /// rather than the whole node.
        /// </summary>
        public void ScrollNodeToVisibleRect(MindBaseNode node,bool forceToCenter = false) {
            Dispatcher.Invoke(new Action(() => {
                
                //判定该节点是否已经是可见的
                double offsetX = ScrollView.HorizontalOffset;
                double offsetY = ScrollView.VerticalOffset;
                var currentRect = new Rect(offsetX, offsetY, ScrollView.ActualWidth, ScrollView.ActualHeight);

                var targetRect = node.GetTotalRect();
                var normalNode = node as MindNormalNode;
                if (normalNode != null && normalNode.IsEditing) {
                    targetRect = normalNode.GetCaretVisibleRect();
                }
                // Rect.Scale multiplies both position and size, moving the target into scaled
                // scroll coordinates. Inflating by 1 adds a one-unit margin on every side.
                targetRect.Scale(Scale, Scale);
                targetRect = Rect.Inflate(targetRect, new Size(1, 1));
                var displaySize = currentRect.Size;
                var fullSize = new Size(Width, Height);
                // The largest scroll distance on each axis is the gap between the viewport and the
                // scaled content size.
                var maxOffsetX = Math.Abs(displaySize.Width - fullSize.Width * Scale);
                var maxOffsetY = Math.Abs(displaySize.Height - fullSize.Height * Scale);
                // The non-short-circuit "|" still means either condition triggers scrolling.
                // Offsets are computed as negative translations, clamped to the range from −max to
                // 0, then negated for ScrollToPoint. For example, a viewport 800 wide with a
                // target at x=1000 and width 200 gives (800−200)/2 − 1000 = −700, so it scrolls to
                // 700. A target at x=100 gives +200, which clamps to 0.
                if (!currentRect.Contains(targetRect) | forceToCenter) {
                    //节点必须刷新到中间
                    offsetX = (displaySize.Width - targetRect.Size.Width) / 2 - targetRect.Location.X;
                    offsetY = (displaySize.Height - targetRect.Size.Height) / 2 - targetRect.Location.Y;
                    if (offsetX > 0) {
                        offsetX = 0;
                    }
                    if (Math.Abs(offsetX) > maxOffsetX) {
                        offsetX = -maxOffsetX;
                    }
                    if (offsetY > 0) {
                        offsetY = 0;
                    }
                    if (Math.Abs(offsetY) > maxOffsetY) {
                        offsetY = -maxOffsetY;
                    }
                    ScrollToPoint(new Point(-offsetX, -offsetY));
                }
            }));
        }
    }
}
