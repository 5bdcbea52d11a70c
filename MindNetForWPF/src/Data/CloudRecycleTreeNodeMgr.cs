/*
 * Builds and manages the cloud recycle-bin tree shown in a TreeViewEx, and sends restore,
 * permanent-delete and recycle requests for its items. Recycled content can arrive as whole
 * workspaces, as single map models, or as a mixed object list, and each is turned recursively into
 * FileTreeNode objects whose top-level nodes go into a collection bound to the tree view. Each
 * operation removes non-root nodes from the tree immediately, calls the server on a background
 * task, and on success publishes refresh events so the file and recycle lists reload. Selection
 * helpers keep CurrentMapModel matched to the selected node.
 */
using Business;
using Business.BusinessModel;
using Business.ICloud;
using MindNetForWPF.View.Other;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MindNetCommon;
using System.Windows;
using System.Windows.Controls;
using Business.Enum;
using System.Collections.ObjectModel;
using Infrastucture;

namespace MindNetForWPF.Data
{
    public class CloudRecycleTreeNodeMgr : BaseTreeNodeMgr
    {
        /// <summary>
        /// Recycled files loaded one by one sit here as top-level nodes beside whole workspaces,
        /// which is why removal falls back to this collection when a node has no parent.
        /// </summary>
        public ObservableCollection<FileTreeNode> Nodes { get; private set; }
        /// <summary>
        /// 事件──当前地图改变
        /// </summary>
        public delegate void NoArgsHandle();
        public event NoArgsHandle CurrentMapChanged = null;

        /// <summary>
        /// 表示当前地图
        /// </summary>
        public MapModel CurrentMapModel { get; set; }

        public CloudRecycleTreeNodeMgr(TreeViewEx treeView) : base(treeView)
        {
            Nodes = new ObservableCollection<FileTreeNode>();
            // The tree view reads this observable collection directly, so Add, Remove and Clear
            // show up in the view at once.
            TargetTreeView.ItemsSource = Nodes;
        }

        #region 清空所有的节点
        public void ClearAllNodes()
        {
            Nodes.Clear();
        }
        #endregion

        #region 回收站
        /// <summary>
        /// 加载节点树，参数是工作空间
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public void LoadRecycleTreeNode(List<WorkSpaceModel> workSpaceModels)
        {
            if (workSpaceModels == null || !workSpaceModels.Any()) { return; }
            foreach (WorkSpaceModel workSpaceModel in workSpaceModels)
            {
                LoadRecycleTreeNode(workSpaceModel);
            }
        }
        /// <summary>
        /// 加载工作空间
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public void LoadRecycleTreeNode(WorkSpaceModel workSpaceModel)
        {
            if (workSpaceModel == null) { return; }
            MapModel mapModel = workSpaceModel.rootFileModel;
            // The root model of each workspace becomes one top-level node with its subtree.
            FileTreeNode node = LoadTreeNode(null,mapModel);
            if (node != null)
            {
                Nodes.Add(node);
            }
        }

        /// <summary>
        /// 根据列表加载回收站的文件
        /// </summary>
        /// <param name="mapModels"></param>
        public void LoadRecycleTreeNode(List<MapModel> mapModels)
        {
            if (mapModels == null)
            {
                return;
            }
            // A null list is a no-op; each item is loaded as its own top-level node.
            mapModels.ForEach(obj =>
            {
                LoadRecycleTreeNode(obj);
            });
        }

        /// <summary>
        /// 根据文件加载回收站数据
        /// </summary>
        /// <param name="mapModel">回收站列表</param>
        public void LoadRecycleTreeNode(MapModel mapModel)
        {
            if (mapModel == null)
            {
                return;
            }
            // Even a recycled file that sits deep in a workspace is loaded with a null parent, so
            // here it appears as a top-level entry.
            FileTreeNode node = LoadTreeNode(null, mapModel);
            if (node != null)
            {
                Nodes.Add(node);
            }
        }

        /// <summary>
        /// The list must not be null; items are dispatched by runtime type, and anything that is
        /// neither a MapModel nor a WorkSpaceModel is ignored.
        /// </summary>
        public void LoadRecycleTreeNode(List<object> list)
        {
            list.ForEach(obj =>
            {
                if (obj is MapModel)
                {
                    LoadRecycleTreeNode(obj as MapModel);
                }
                else if (obj is WorkSpaceModel)
                {
                    LoadRecycleTreeNode(obj as WorkSpaceModel);
                }
            });
        }

        /// <summary>
        /// 加载树形节点
        /// </summary>
        /// <param name="mapModel"></param>
        public FileTreeNode LoadTreeNode(FileTreeNode parentNode,MapModel mapModel)
        {
            if (mapModel == null)
            {
                return null;
            }
            // An already-present model returns null and its children are not visited, so loading
            // the same data twice adds no duplicate nodes.
            if (IsContainMapModel(mapModel))
            {
                return null;
            }
            FileTreeNode fileTreeNode = CreateNewNode(mapModel);
            AddNodeToNodeTree(parentNode, mapModel, fileTreeNode);
            foreach (MapModel mm in mapModel.ChildFileModels)
            {
                LoadTreeNode(fileTreeNode, mm);
            }
            return fileTreeNode;
        }
        #endregion
        #region 恢复删除或加入回收站
        public enum CommandType
        {
            AddRecycle = 1,  //添加到回收站
            RestoreData = 2, //恢复数据
            DeleteRecycle = 3, //从回收站删除
        }

        /// <summary>
        /// 恢复文件
        /// </summary>
        /// <param name="node"></param>
        public void RestoreRecycleFile(FileTreeNode node)
        {
            var mapModel = node.MapModel;
            if (!mapModel.IsRootMap)
            {
                // Files loaded as top-level entries have no parent node, so they are removed from
                // Nodes instead; the removal happens before the server request is sent.
                if (node.Parent != null) { node.Parent.Children.Remove(node); } else { Nodes.Remove(node); }
                OperateMapModel(mapModel, CommandType.RestoreData);//恢复节点
            }
            else
            {
                OperateMapModel(mapModel, CommandType.RestoreData);//恢复云端文件
            }
        }

        /// <summary>
        /// 移出回收站文件
        /// </summary>
        /// <param name="node"></param>
        public void DeleteRecycleFile(FileTreeNode node)
        {
            var mapModel = node.MapModel;
            if (!mapModel.IsRootMap)
            {
                // Same removal rule as in restore: remove from the parent when one exists,
                // otherwise from the top-level collection.
                if (node.Parent != null) { node.Parent.Children.Remove(node); } else { Nodes.Remove(node); }
                OperateMapModel(mapModel, CommandType.DeleteRecycle);//删除节点
            }
            else
            {
                OperateMapModel(mapModel, CommandType.DeleteRecycle);//删除回收站的文件
            }
        }

        /// <summary>
        /// 删除云端文件
        /// </summary>
        /// <param name="node"></param>
        public void DeleteCloudFile(FileTreeNode node)
        {
            var mapModel = node.MapModel;
            if (!mapModel.IsRootMap)
            {
                // This path removes the node only from its parent's children, with no fallback to
                // the top-level collection.
                node.Parent.Children.Remove(node);
                OperateMapModel(mapModel, CommandType.AddRecycle);//删除节点
            }
            else
            {
                OperateMapModel(mapModel, CommandType.AddRecycle);//把云端文件放到回收站
            }
        }

        /// <summary>
        /// 云端文档加入回收站和恢复回收站中的文档（接口）
        /// </summary>
        /// <param name="mapModel">文档</param>
        /// <param name="commandType">操作类型</param>
        private async void OperateMapModel(MapModel mapModel, CommandType commandType)
        {
            if (mapModel != null)
            {
                List<string> workList = new List<string>();
                List<string> fileList = new List<string>();
                // A model with no parent identifier is treated as a workspace and sent by
                // workspace identifier; any other model is sent by its own file identifier.
                if (string.IsNullOrEmpty(mapModel.ParentIdentifier))
                {
                    workList.Add(mapModel.WorkSpaceIdentifier);
                }
                else
                {
                    fileList.Add(mapModel.Identifier);
                }

                // The server request runs on a background task; this method is private and async
                // void, so the public methods that call it return before the request completes.
                bool isSuccess = await Task.Run(() =>
                {
                    ServerHelp help = new ServerHelp();
                    bool isSuccess1 = false;
                    switch (commandType)
                    {
                        case CommandType.AddRecycle:
                            isSuccess1 = help.RequestRecycleData(workList, fileList);
                            break;
                        case CommandType.RestoreData:
                            isSuccess1 = help.RestoreDataRecycle(workList, fileList);
                            break;
                        case CommandType.DeleteRecycle:
                            isSuccess1 = help.DeleteRecycle(workList, fileList);
                            break;
                    }
                    return isSuccess1;
                });
                if (isSuccess)
                {
                    // Restore and recycle change both cloud lists, so both refresh events are
                    // published; permanent deletion refreshes only the recycle list.
                    if (commandType == CommandType.AddRecycle || commandType == CommandType.RestoreData)
                    {
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudFileList>().Publish(true);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudRecycleList>().Publish(true);
                    }
                    else
                    {
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudRecycleList>().Publish(true);
                    }
                }
                else
                {
                    MessageBox.Show("操作失败,请重新操作!");
                }
            }
        }

        #endregion

        #region 选择文件

        /// <summary>
        /// 选中具体一张图，一般是搜索时会用到
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="loadFile"></param>
        public void SetSelectFile(MapModel mapModel, bool loadFile = true)
        {
            MapModel selectMapModel = null;
            if (mapModel.FileType == MMMapType.File)
            {
                selectMapModel = mapModel;
            }
            else
            {
                // For folders and workspaces, every descendant model is searched for one that can
                // be opened.
                List<MapModel> allMapModels = mapModel.GetAllMapModel();
                foreach (var item in allMapModels)
                {
                    // Only non-folder items with a root node qualify, and each later match
                    // replaces the earlier one, so the last match wins.
                    if (item != null && item.FileType != MMMapType.Folder && item.RootNodeModel != null)
                    {
                        selectMapModel = item;
                    }
                }
            }

            if (selectMapModel != null)
            {
                SetSelectNode(selectMapModel.Identifier);
                if (loadFile)
                {
                    ChangeCurrentMapModel(selectMapModel);
                }
                else
                {
                    // With loadFile false, the map is recorded as current without raising
                    // CurrentMapChanged, so listeners do not load it.
                    CurrentMapModel = selectMapModel;
                }
            }
            else
            {
                SetSelectNode(mapModel.Identifier);
            }
        }

        /// <summary>
        /// 改变当前图
        /// </summary>
        public void ChangeCurrentMapModel(MapModel mapModel)
        {
            // The event fires only when a different map reference is assigned; repeating the
            // current map has no effect.
            if (CurrentMapModel != mapModel)
            {
                CurrentMapModel = mapModel;
                CurrentMapChanged?.Invoke();
            }
        }

        /// <summary>
        /// Checks the given node first, then its children depth-first, and stops at the first
        /// identifier match; null means the subtree has no such id.
        /// </summary>
        private FileTreeNode GetTreeNode(FileTreeNode node, string id)
        {
            if (node.MapModel.Identifier.Equals(id))
            {
                return node;
            }
            foreach (FileTreeNode ftNode in node.Children)
            {
                FileTreeNode tempNode = GetTreeNode(ftNode, id);
                if (tempNode != null)
                {
                    return tempNode;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the node's map model and then, recursively, those of all its descendants in
        /// pre-order.
        /// </summary>
        private List<MapModel> GetAllMapModels(FileTreeNode node)
        {
            List<MapModel> mmList = new List<MapModel>();
            mmList.Add(node.MapModel);
            foreach (FileTreeNode ftNode in node.Children)
            {
                mmList.AddRange(GetAllMapModels(ftNode));
            }
            return mmList;
        }

        #endregion
    }
}
