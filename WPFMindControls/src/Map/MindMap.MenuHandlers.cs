/*
 * Context-menu handlers for the mind map, most of which publish a tracked user-event message
 * through the Prism event aggregator and then act on _currentRightClickNode, the selection or
 * RootNode. They export files, create, delete, copy, cut and paste nodes, move a node's children
 * into a new submap, attach an existing map as a content map, and pick, rotate or reload images.
 * Data changes run inside DataInstanceManager.DataTransactionChangeAction. Edits that take part in
 * change tracking first put a GetPreModifiedNodeModel snapshot into the pool with
 * UpdateNodesModifyCheckPool, change the model, and then call CheckFileModifyState on the owning
 * map. Results leave this class through events such as NewSubmapEvent, MoveChildIntoSubmapEvent,
 * MoveFileNodeInto, GotoMap and UploadImageEvent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using Common;
using DAL;
using FormulaTextEditor.Controls;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using Microsoft.Win32;
using WPFMindControls.Node;

namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        /// <summary>
        /// Exports the whole map through MindMapUtils.ExportFile, passing NoticeInfoShow_New so the
        /// utility can show its own notices.
        /// </summary>
        private void Map_ExportFile(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-Map-导出文件", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            MindMapUtils.ExportFile(MapModel, NoticeInfoShow_New, true);
        }

        /// <summary>
        /// Map-level exports pass RootNode, so the whole tree is exported, and take the file name
        /// from MapModel plus the given extension.
        /// </summary>
        private void Map_ExportXPS(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-Map-导出XPS", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            NodeExportXPS(RootNode, MapModel.ExportFileName(".xps"));
        }

        private void Map_ExportPDF(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-Map-导出PDF", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            NodeExportPDF(RootNode, MapModel.ExportFileName(".pdf"));
        }

        /// <summary>
        /// Unlike the XPS and PDF variants, the image export passes an empty extension to
        /// ExportFileName.
        /// </summary>
        private void Map_ExportImage(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-Map-导出图片", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            NodeExportImage(RootNode, MapModel.ExportFileName(string.Empty));
        }


        /// <summary>
        /// Node-level exports use the right-clicked node as the root of the exported subtree and
        /// take the name from its NodeModel. With no right-clicked node nothing happens, and no
        /// message is published either.
        /// </summary>
        private void Item_ExportXPS(object sender, RoutedEventArgs e)
        {
            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-Node-导出XPS", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                NodeModel nodeModel = _currentRightClickNode.NodeModel;
                NodeExportXPS(_currentRightClickNode, nodeModel.ExportFileName(".xps"));
            }
        }

        private void Item_ExportPDF(object sender, RoutedEventArgs e)
        {
            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-Node-导出PDF", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                NodeModel nodeModel = _currentRightClickNode.NodeModel;
                NodeExportPDF(_currentRightClickNode, nodeModel.ExportFileName(".pdf"));
            }
        }

        /// <summary>
        /// 返回数量
        /// </summary>
        /// <param name="node"></param>
        /// <param name="localMissing"></param>
        /// <param name="noUpdatedImage"></param>
        /// <param name="noUploadImage"></param>
        public void CountImageInfo(MindBaseNode node, ref int localMissing, ref int noUpdatedImage, ref int noUploadImage)
        {
            // Only the children of the given node are inspected, never the node itself, so a call
            // on the root counts the image nodes below it. The counters are passed by ref and only
            // incremented, so they add up across the recursive calls, and the caller must start
            // them at zero.
            if (node.ChildNodes.Any())
            {
                foreach (MindBaseNode childNode in node.ChildNodes)
                {
                    if (childNode is MindImageNode)
                    {
                        NodeModel nodeModel = childNode.NodeModel;
                        if (nodeModel != null)
                        {
                            var hasLocalImg = false;
                            // A node counts as having a local image when the first resource path
                            // exists. An empty Identifier also skips the fallback check and lands
                            // in the else branch, so it counts as having a local image too.
                            if (!File.Exists(ImageUtil.CreateImageResPath(nodeModel.Identifier)) &&
                                !String.IsNullOrEmpty(nodeModel.Identifier))
                            {
                                // Only a node whose image is missing from both the first and the
                                // fallback path counts as localMissing.
                                if (!File.Exists(ImageUtil.GetImageNodeResFile(nodeModel.Identifier)))
                                {
                                    localMissing++;
                                }
                                else
                                {
                                    hasLocalImg = true;
                                }
                            }
                            else
                            {
                                hasLocalImg = true;
                            }


                            // An empty ContentImageUrl counts as noUpdatedImage. A URL that does
                            // not contain the Identifier counts as noUploadImage. A URL that
                            // contains it adds to no counter. Example: with Identifier "abc",
                            // ".../abc.png" counts nothing, while ".../xyz.png" adds one to
                            // noUploadImage.
                            if (String.IsNullOrEmpty(nodeModel.ContentImageUrl))
                            {
                                noUpdatedImage++;
                            }
                            else if (!nodeModel.ContentImageUrl.Contains(nodeModel.Identifier))
                            {
                                noUploadImage++;
                                //可以上传后直接更新
                                if (hasLocalImg)
                                {
                                    // The upload is raised only when a local file was found above,
                                    // so nodes that are missing locally are counted but never
                                    // uploaded.
                                    UploadImageEvent?.Invoke(nodeModel);
                                }
                            }
                        }
                    }

                    // The recursion runs for every child, not only image nodes, so images nested
                    // under text nodes are counted as well.
                    if (childNode.ChildNodes.Any())
                    {
                        CountImageInfo(childNode, ref localMissing, ref noUpdatedImage, ref noUploadImage);
                    }
                }
            }
        }

        //丢失节点找回
        private void Item_ItemRetrive_Click(object sender, RoutedEventArgs e)
        {
            // These repositories are fixed to SQLite rather than using the DatabaseType property
            // that the other handlers pass.
            NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            if (_currentRightClickNode != null)
            {
                DataInstanceManager.BeginTransaction();
                try
                {
                    // The callback's model and guid arguments are not used. The success notice is
                    // shown first. The modify check and the tracked message follow only when the
                    // root node's map resolves.
                    nodeRepository.FindLostNodeById(_currentRightClickNode.NodeModel.Identifier, (model, guid) =>
                    {
                        NoticeInfoShow_New("操作成功", "该节点已经找回，请到目录中查看！");
                        // This is the map that owns the root node of the current map, and it is
                        // the one flagged as modified.
                        var rootMap = MapModel.RootNodeModel.MapModel;
                        if (rootMap == null)
                        {
                            return;
                        }

                        FileModifyCheckManager.GetInstance().CheckFileModifyState(rootMap, DatabaseType,
                            ModifyPriority.Middle);
                        /**修改脑图内容
                         */
                        TrackedMessage message = new TrackedMessage("修改节点内容", MessageType.Info);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                            .Publish(message);
                    });
                }
                catch (Exception exception)
                {
                    // On an exception, the transaction is ended before the warning is shown and a
                    // Fatal tracked message carrying the exception is published.
                    DataInstanceManager.EndTransaction();
                    ShowWarning("操作失败", "找回丢失节点时发生异常！");
                    TrackedMessage trackedMessage = new TrackedMessage("找回丢失节点时发生异常", MessageType.Fatal, exception);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(trackedMessage);
                }
            }
        }

        private void Item_CreateLabelNode_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-新建标注节点", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                // The true flag, with false in Item_CreateNormalNode_Click, is the only difference
                // between the two node-creation handlers.
                NewTextNode(_currentRightClickNode, true);
            }
        }

        private void Item_CreateNormalNode_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-新建子节点", MessageType.Info);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                NewTextNode(_currentRightClickNode, false);
            }
        }

        /// <summary>
        /// 右击菜单里面的删除
        /// </summary>
        public void Item_Delete_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-删除节点", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // The delete set is the current selection plus the right-clicked node. Right-clicking
            // a node that is not selected therefore deletes it together with whatever is already
            // selected, and the Contains check keeps it from being listed twice.
            List<MindBaseNode> toDeletes = new List<MindBaseNode>();
            toDeletes.AddRange(CurrentSelectedNodes);
            if (!toDeletes.Contains(_currentRightClickNode))
            {
                toDeletes.Add(_currentRightClickNode);
            }

            DeleteNode(toDeletes);
        }

        #region 子图相关方法
        private void Item_CreateChildMap_Click(object sender, System.EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-节点上创建子图", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Only the right-clicked node's model is handed on through NewSubmapEvent. The tracked
            // message above is published even when no node is right-clicked.
            if (_currentRightClickNode != null)
            {
                var nodeModel = _currentRightClickNode.NodeModel;
                NewSubmapEvent?.Invoke(nodeModel);
            }
        }

        private void Item_MoveAllChildsToChildMap_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-将子节点前移到子图", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_currentRightClickNode is { } node)
            {
                var nodeModel = node.NodeModel;
                // Image and label nodes are refused silently, so their children are never moved
                // into a submap.
                if (nodeModel.NodeType is MMNodeType.ImageNode or MMNodeType.Label)
                {
                    return;
                }
                // The snapshot of the node before the change goes into the modify-check pool
                // before the transaction, so the later CheckFileModifyState has the earlier state
                // to compare against.
                NodeModel preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(nodeModel);
                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(nodeModel?.MapModel,
                    new List<NodeModel> { preModifiedNodeModel });
                DataInstanceManager.DataTransactionChangeAction((() =>
                {
                    NodeRepository nodeRepository = new NodeRepository(DatabaseType);
                    MapRepository mapRepository = new MapRepository(DatabaseType);
                    // The new map gets a fresh GUID and is registered as a sub-file of the node's
                    // current map, with the modify check on.
                    MapModel subMap = new MapModel();
                    subMap.Identifier = Guid.NewGuid().ToString();
                    var oldMap = nodeModel.MapModel;
                    mapRepository.AddSubModel(subMap, touchModifyCheck: true, parentFileModel: oldMap);
                    // The submap's root is a copy of the right-clicked node retyped as Root. Its
                    // content-map lists are replaced with empty ones, so the copy does not carry
                    // over the source node's map links.
                    NodeModel rootNodeModel = nodeRepository.CopySelf(nodeModel);
                    rootNodeModel.NodeType = MMNodeType.Root;
                    rootNodeModel.MapModel = subMap;
                    rootNodeModel.ContentMapIdentifiers = new ObservableCollection<string>();
                    rootNodeModel.ContentMapModels = new ObservableCollection<MapModel>();
                    rootNodeModel.MapIdentifier = subMap.Identifier;
                    subMap.RootNodeModel = rootNodeModel;
                    subMap.RootNodeIdentifier = rootNodeModel.Identifier;
                    // The submap takes its name from the node text and its workspace from the old
                    // map. SourceNodeModel points back to the node it came from.
                    subMap.Name = rootNodeModel.NodeString;
                    subMap.WorkSpaceModel = oldMap.WorkSpaceModel;
                    subMap.WorkSpaceIdentifier = oldMap.WorkSpaceIdentifier;
                    subMap.FileType = MMMapType.File;
                    subMap.SourceNodeModel = nodeModel;
                    nodeRepository.AddContentMapModel(subMap, nodeModel); //将新的脑图作为子脑图插入至中间的node
                    // SubNodeModels is copied into a separate list first, so the loop walks a
                    // fixed snapshot while AddSubModel reparents each child under the new root.
                    List<NodeModel> movingSubModels = new List<NodeModel>();
                    movingSubModels.AddRange(nodeModel.SubNodeModels);
                    foreach (var subModel in movingSubModels)
                    {
                        nodeRepository.AddSubModel(subModel, parentModel: rootNodeModel);
                    }

                    nodeRepository.ValidateChildModel(rootNodeModel);

                    // Maps attached anywhere under the moved children are gathered from the visual
                    // ChildNodes of the right-clicked node. They are then reparented in the map
                    // tree from the old map to the submap, with the modify check off for each.
                    var toMoveMapModels = new List<MapModel>();
                    foreach (var childNode in _currentRightClickNode.ChildNodes)
                    {
                        toMoveMapModels.AddRange(nodeRepository.GetAllChildMapModels(childNode.NodeModel));
                    }

                    foreach (var mapModel in toMoveMapModels)
                    {
                        mapRepository.RemoveModel(mapModel, touchModifyCheck: false, parentFileModel: nodeModel.MapModel);
                        mapRepository.AddSubModel(mapModel, touchModifyCheck: false, parentFileModel: subMap);
                    }

                    // The new map is persisted first, then the old map. Only after both saves are
                    // the event raised and the old map's modify state checked.
                    mapRepository.SaveData(subMap);
                    mapRepository.SaveToDatabase(nodeModel.MapModel);

                    MoveChildIntoSubmapEvent?.Invoke(subMap);
                    FileModifyCheckManager.GetInstance()
                        .CheckFileModifyState(nodeModel.MapModel, DatabaseType, ModifyPriority.Middle);
                }));
            }
        }

        #endregion

        #region 节点的复制）粘贴
        /// <summary>
        /// 右击菜单里面的复制
        /// </summary>
        public void Item_Copy_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-节点复制", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // The copy set follows the same rule as delete: the selection plus the right-clicked
            // node, added once.
            List<MindBaseNode> toCopys = new List<MindBaseNode>();
            toCopys.AddRange(CurrentSelectedNodes);
            if (!toCopys.Contains(_currentRightClickNode))
            {
                toCopys.Add(_currentRightClickNode);
            }

            CopyNode(toCopys);
        }

        /// <summary>
        /// 右击菜单里面的剪切
        /// </summary>
        public void Item_Cut_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-节点剪切", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // Cut builds its node list exactly as copy does and differs only in calling CutNode.
            List<MindBaseNode> toCopys = new List<MindBaseNode>();
            toCopys.AddRange(CurrentSelectedNodes);
            if (!toCopys.Contains(_currentRightClickNode))
            {
                toCopys.Add(_currentRightClickNode);
            }

            CutNode(toCopys);
        }

        /// <summary>
        /// 右击菜单里面的粘贴
        /// </summary>
        public void Item_Paste_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-节点粘贴", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // With a right-clicked node, the paste goes into that node. Without one, it goes into
            // the root only for flow charts, and otherwise nothing is pasted.
            if (_currentRightClickNode != null)
            {
                // Nothing can be pasted into Label nodes.
                if (_currentRightClickNode.NodeModel.NodeType == MMNodeType.Label)
                {
                    ShowWarning("操作失败", "无法粘贴至标注节点");
                    return;
                }

                // When the internal pasteboard holds nothing valid, an image on the system
                // clipboard is tried first. If that paste succeeds the handler stops. Otherwise it
                // still falls through to PasteNode.
                if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.None)
                {
                    if (_currentRightClickNode.PasteSystemClipBoradImage())
                    {
                        return;
                    }
                }

                PasteNode(_currentRightClickNode);
            }
            else
            {
                if (IsFlowChart())
                {
                    PasteNode(RootNode);
                }
            }
        }

        #endregion


        /// <summary>
        /// 跳转至子图
        /// </summary>
        protected void Item_GotoContentMap_Click(object sender, EventArgs e)
        {
            // The target map comes from the MenuItem's Tag. A sender or Tag of any other type is
            // ignored, but the tracked message is still published.
            if (sender is MenuItem menuitem)
            {
                if (menuitem.Tag is { } && menuitem.Tag is MapModel)
                {
                    var model = menuitem.Tag as MapModel;
                    GotoMap?.Invoke(model);
                }
            }

            TrackedMessage message = new TrackedMessage("用户事件-节点上跳转至子图", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        private void Item_AddContentMap_click(object sender, EventArgs e)
        {
            // Without a right-clicked node there is no attach target, so the handler returns
            // before publishing its message.
            if (_currentRightClickNode == null)
            {
                return;
            }

            if (sender is MenuItem menuitem)
            {
                if (menuitem.Tag is { } && menuitem.Tag is MapModel)
                {
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        var mapModel = menuitem.Tag as MapModel;
                        var nodeModel = _currentRightClickNode.NodeModel;
                        MapRepository mapRepository = new MapRepository(DatabaseType);
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType);

                        // A map that already has a parent is first detached. It is removed from
                        // its source node's content maps and from its old parent file, and the old
                        // parent is saved before the map is re-attached below.
                        if (mapModel != null && mapModel.ParentFileModel != null)
                        {
                            var parentFileModel = mapModel.ParentFileModel;
                            if (mapModel.SourceNodeModel != null)
                            {
                                nodeRepository.RemoveContentMapModel(mapModel, mapModel.SourceNodeModel);
                            }

                            // 本地脑图树中的旧父亲不能是空节点
                            mapRepository.RemoveModel(mapModel, touchModifyCheck: false, parentFileModel: parentFileModel);
                            mapRepository.SaveToDatabase(parentFileModel);
                        }

                        // The map is linked to the right-clicked node in the node tree and added
                        // under that node's map in the file tree, with the modify check on.
                        var map2 = nodeModel.MapModel;
                        //添加至本地节点树中的新父亲
                        nodeRepository.AddContentMapModel(mapModel, nodeModel);
                        // 需要改变脑图树中的 脑图父子关系
                        mapRepository.AddSubModel(mapModel, touchModifyCheck: true, parentFileModel: map2);
                        // The node's submap state is checked again and the node re-rendered, so it
                        // reflects the newly attached map before MoveFileNodeInto is raised.
                        _currentRightClickNode.CheckHasSubmap();
                        _currentRightClickNode.Render();
                        MoveFileNodeInto?.Invoke(mapModel);
                    });
                }
            }

            TrackedMessage message = new TrackedMessage("用户事件-节点上添加子图", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        #region 图片节点相关方法

        private void Item_CreateImageNode_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-创建图片节点", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            Stream myStream;
            // The filter's first entry limits the dialog to jpg, png, jpeg and bmp files, and the
            // second allows any file.
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = @"图像文件|*.jpg;*.png;*.jpeg;*.bmp;|所有文件|*.*"
            };
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == true)
            {
                // The stream is opened and then closed in finally, but the bitmap is loaded from
                // the file URI, not from this stream.
                if ((myStream = ofd.OpenFile()) != null)
                {
                    try
                    {
                        BitmapImage image = new BitmapImage(new Uri(ofd.FileName));
                        NewImageNode(_currentRightClickNode, image);
                    }
                    catch (Exception exp)
                    {
                        // Any failure while loading the image or creating the node is shown to the
                        // user with the full exception text.
                        MessageBox.Show("抱歉，出现错误：\n" + exp, @"提示");
                    }
                    finally
                    {
                        myStream.Close();
                    }
                }
            }
        }

        private void Item_ReSelectImage_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-图片节点重新选择图片", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            Stream myStream;
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = @"图像文件|*.jpg;*.png;*.jpeg;*.bmp;|所有文件|*.*"
            };
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == true)
            {
                if ((myStream = ofd.OpenFile()) != null)
                {
                    try
                    {
                        BitmapImage image = new BitmapImage(new Uri(ofd.FileName));
                        // A new picture is applied only when the right-clicked node is a
                        // MindImageNode. For other nodes the file is chosen and then ignored.
                        if (image != null && _currentRightClickNode != null && _currentRightClickNode is MindImageNode)
                        {
                            var imgNodeModel = _currentRightClickNode.NodeModel;
                            // The node is snapshotted into the modify-check pool before
                            // ContentImage is replaced, so the tracked state is the one from
                            // before the new picture.
                            var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(imgNodeModel);
                            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(imgNodeModel.MapModel,
                                new List<NodeModel> { preModifiedNodeModel });
                            MindImageNode imageNode = (_currentRightClickNode as MindImageNode);
                            imageNode.ContentImage = image;
                            DataInstanceManager.DataTransactionChangeAction(() =>
                            {
                                // The size, rotation and storage size of the old picture are reset
                                // to zero before AdjustImageSize runs on the new image.
                                imageNode.NodeModel.ImageSize = new KeyValuePair<int, int>(0, 0);
                                imageNode.NodeModel.ImgRotateAngle = 0;
                                imageNode.NodeModel.ImgStorageSize = 0;
                                imageNode.AdjustImageSize();

                                // NodeImageUploaded is cleared before SaveImage, marking the new
                                // picture as not uploaded. The node and the whole map are then
                                // re-rendered, and the owning map's modify state is checked.
                                imageNode.NodeModel.NodeImageUploaded = false;
                                imageNode.SaveImage();
                                imageNode.Render();
                                renderMap(true);

                                var map = imageNode.NodeModel?.MapModel;
                                if (map != null)
                                {
                                    FileModifyCheckManager.GetInstance().CheckFileModifyState(map, DatabaseType,
                                        ModifyPriority.Middle);
                                }
                            });
                        }
                    }
                    catch (Exception exp)
                    {
                        MessageBox.Show("抱歉，出现错误：\n" + exp, @"提示");
                    }
                    finally
                    {
                        myStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 重新下载图片
        /// </summary>
        private void Item_ReDownloadImage_Click(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-图片节点重新加载图片", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Only image nodes are reloaded. For any other right-clicked node, only the tracked
            // message is published.
            var imageNode = _currentRightClickNode as MindImageNode;
            imageNode?.LoadImageAsync(true);
        }

        public void Item_ImageRotateRight(object sender, EventArgs e)
        {
            // Positive angles rotate clockwise and negative angles anticlockwise. The rotation
            // runs before the tracked message is published.
            ImageTurn(90);
            TrackedMessage message = new TrackedMessage("用户事件-图片节点顺时针旋转90度", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        public void Item_ImageRotateLeft(object sender, EventArgs e)
        {
            ImageTurn(-90);
            TrackedMessage message = new TrackedMessage("用户事件-图片节点逆时针旋转90度", MessageType.Info);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
        }

        #endregion

        private void ImageTurn(int Angle)
        {
            if (_currentRightClickNode == null)
            {
                return;
            }

            try
            {
                // Only nodes whose model type is ImageNode are rotated. Any exception is logged
                // and not shown to the user.
                if (_currentRightClickNode.NodeModel.NodeType == MMNodeType.ImageNode)
                {
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        var nodeModel = _currentRightClickNode.NodeModel;
                        // The snapshot goes into the pool before RotateImage is called, so it
                        // stays there even if the rotation returns null and the method exits
                        // without changes.
                        var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(nodeModel);
                        var mindBaseNode = (MindImageNode)_currentRightClickNode;
                        var map = mindBaseNode.NodeModel?.MapModel;
                        if (map != null)
                        {
                            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(map,
                                new List<NodeModel> { preModifiedNodeModel });
                        }
                        BitmapSource bitmapSource = mindBaseNode.ContentImage;
                        double imgWidth = mindBaseNode.ContentRect.Width;
                        double imgHeight = mindBaseNode.ContentRect.Height;
                        var img = mindBaseNode.RotateImage(bitmapSource, Angle);
                        if (img != null)
                        {
                            mindBaseNode.ContentImage = img;
                            var imgRenderWidth = img.Width;
                            var imgRenderHeight = img.Height;
                            // The rotated image is scaled so that its longer side matches the
                            // longer side the node showed before. Example: shown at 300x150, with
                            // the rotated image 50 wide and 100 high, scale = 300/100 = 3, giving
                            // 150x300.
                            double scale = Math.Max(imgWidth, imgHeight) / Math.Max(imgRenderWidth, imgRenderHeight);
                            imgWidth = imgRenderWidth * scale;
                            imgHeight = imgRenderHeight * scale;
                        }
                        else
                        {
                            return;
                        }

                        // The angle is kept within 0–359. Example: 0 with -90 gives (0-90+360)%360
                        // = 270, and 270 with +90 gives (270+90+360)%360 = 0.
                        var newAngel = (mindBaseNode.NodeModel.ImgRotateAngle + Angle + 360) % 360;
                        mindBaseNode.NodeModel.ImgRotateAngle = newAngel;

                        // The stored size is truncated to whole pixels.
                        mindBaseNode.NodeModel.ImageSize = new KeyValuePair<int, int>((int)imgWidth, (int)imgHeight);

                        // The model is saved before the node size is recomputed from the new
                        // content size and re-rendered with focus. The map's modify state is
                        // checked last.
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType);
                        nodeRepository.SaveToDatabase(mindBaseNode.NodeModel);

                        mindBaseNode.Size = mindBaseNode.CalculateTotalSize(new System.Windows.Size(imgWidth, imgHeight));
                        RenderWithFocusNode(mindBaseNode);
                        if (map != null)
                        {
                            FileModifyCheckManager.GetInstance().CheckFileModifyState(map, DatabaseType,
                                ModifyPriority.Middle);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("旋转图片时出错！", ex);
            }
        }
    }
}
