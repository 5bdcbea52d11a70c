/*
 * Builds and manages the cloud file tree shown in a TreeViewEx, and carries out download, recycle,
 * restore and permanent-delete requests for its items. Workspace root models are turned
 * recursively into FileTreeNode objects, and the top-level ones go into an observable collection
 * bound to the tree view. Downloads go through the sync manager with a modal progress window, and
 * login is prompted first when no token is held. Recycle operations call the server on a
 * background task and then publish refresh events so that both cloud lists reload. Selection
 * helpers keep CurrentMapModel in step with the selected tree node and raise CurrentMapChanged
 * when it changes.
 */
using Business;
using Business.BusinessModel;
using Business.ICloud;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Business.Enum;
using System.Windows;
using MindNetCommon;
using MindNetForWPF.View.Other;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.UserModule;
using System.Collections.ObjectModel;
using Infrastucture;
using Infrastucture.EventNames;

namespace MindNetForWPF.Data
{
    public class CloudFileTreeNodeMgr : BaseTreeNodeMgr
    {
        /// <summary>
        /// Holds only the top-level workspace nodes; deeper nodes hang off each node's Children, so
        /// clearing this collection empties the visible tree.
        /// </summary>
        public ObservableCollection<FileTreeNode> Nodes { get; private set; }

        public delegate void NoArgsHandle();
        /// <summary>
        /// Raised only by ChangeCurrentMapModel, and only when the map reference actually changes.
        /// </summary>
        public event NoArgsHandle CurrentMapChanged = null;

        /// <summary>
        /// Setting this property directly, as SetSelectFile does when loadFile is false, does not
        /// raise CurrentMapChanged.
        /// </summary>
        public MapModel CurrentMapModel { get; set; }

        public CloudFileTreeNodeMgr(TreeViewEx treeView) : base(treeView)
        {
            Nodes = new ObservableCollection<FileTreeNode>();
            // Binding the ObservableCollection as ItemsSource lets later Add and Clear calls show
            // up in the tree view without a manual refresh.
            TargetTreeView.ItemsSource = Nodes;
        }
        #region 清空所有的节点
        public void ClearAllNodes()
        {
            Nodes.Clear();
        }
        #endregion
        #region 云端节点
        /// <summary>
        /// 加载云端节点
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public void LoadCloudTreeNode(List<WorkSpaceModel> workSpaceModels)
        {
            // A null or empty list is a no-op, so calling this with no workspaces leaves the
            // existing nodes untouched.
            if (workSpaceModels == null || !workSpaceModels.Any()) { return; }
            foreach (WorkSpaceModel workSpaceModel in workSpaceModels)
            {
                LoadCloudTreeNode(workSpaceModel);
            }
        }
        /// <summary>
        /// 加载云端工作空间
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public void LoadCloudTreeNode(WorkSpaceModel workSpaceModel)
        {
            if (workSpaceModel == null) { return; }
            MapModel mapModel = workSpaceModel.rootFileModel;
            // A null parent builds a top-level node, and only that returned node is added to Nodes
            // here; child nodes are attached inside the recursive call.
            FileTreeNode node = LoadCloudTreeNode(null, mapModel);
            if (node != null)
            {
                Nodes.Add(node);
            }
        }
        public delegate void FileLoadDelegate(List<WorkSpaceModel> workSpaceModels, List<MapModel> changeMaps);
        /// <summary>
        /// Raised from DownloadFile on the UI thread after a successful download that returned new
        /// workspaces, passing those workspaces and the changed maps.
        /// </summary>
        public event FileLoadDelegate FileLoadEvent = null;
        /// <summary>
        /// 加载云端节点及其子节点
        /// </summary>
        /// <param name="mapModel"></param>
        public FileTreeNode LoadCloudTreeNode(FileTreeNode parentNode, MapModel mapModel)
        {
            if (mapModel == null)
            {
                return null;
            }
            // A model already present in the tree returns null, which also skips its whole subtree
            // and keeps reloads from duplicating nodes.
            if (IsContainMapModel(mapModel))
            {
                return null;
            }
            FileTreeNode fileTreeNode = CreateNewNode(mapModel);
            // The node is attached before its children are loaded, so each child call receives a
            // parent node that is already in the tree.
            AddNodeToNodeTree(parentNode, mapModel, fileTreeNode);
            foreach (MapModel mm in mapModel.ChildFileModels)
            {
                LoadCloudTreeNode(fileTreeNode, mm);
            }
            return fileTreeNode;
        }
        /// <summary>
        /// 下载云端节点
        /// </summary>
        /// <param name="fileTreeNode"></param>
        public void DownloadFile(FileTreeNode fileTreeNode)
        {
            // With no token, the user is sent to the login panel first; the login callback calls
            // this method again only if a token is then present, so a cancelled login ends the
            // download.
            if (string.IsNullOrEmpty(User.Instance.token))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UserLoginWindow loginWindow = new UserLoginWindow();
                    loginWindow.ShowLoginPanel(() =>
                    {
                        User user = User.Instance;
                        if (user != null)
                        {
                            if (!string.IsNullOrEmpty(user.token))
                            {
                                DownloadFile(fileTreeNode);
                            }
                        }
                    });
                });
                return;
            }
            MapModel mapModel = fileTreeNode.MapModel;
            if (mapModel == null)
            {
                MessageBox.Show("指定内容其他平台删除！");
                return;
            }
            // Shared by the completion callback and the code after the request; the callback
            // clears it so the dialog is not opened once the work has already finished.
            bool needShowLoadingWindow = true;
            ///开启进度条
            Action closeLoadingWindow=null;
            ImportLoadingWindow loadingWindow = new ImportLoadingWindow();
            loadingWindow.SetTitle("正在处理，请稍候...");
            // Closing has to go through the dispatcher because the sync callback may run off the
            // UI thread, and the IsVisible check allows this to run before the dialog was ever
            // shown.
            closeLoadingWindow= () =>
            {
                needShowLoadingWindow = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (loadingWindow != null && loadingWindow.IsVisible)
                    {
                        loadingWindow.Close();
                    }
                });
            };
            try
            {
                ///开始请求
                FileHandSyncManager.GetInstance().DownLoadSingleFile(delegate (TaskStatusCode statusCode, List<WorkSpaceModel> localNewWorkSpaces,
                    List<MapModel> changedMaps, bool needLogin, string errorMessage)
                {
                    //先关掉进度
                    closeLoadingWindow();
                    //开始处理结果
                    if (statusCode == TaskStatusCode.Success)
                    {
                        // FileLoadEvent and the message box touch WPF objects, so both are
                        // marshalled to the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (localNewWorkSpaces != null && localNewWorkSpaces.Count > 0)
                            {
                                //重新加载打开的文件
                                FileLoadEvent(localNewWorkSpaces, changedMaps);
                            }
                            // On success the returned message text is still shown to the user.
                            MMMessageBox.Show(errorMessage);
                        });
                    }
                    else
                    {
                        // A failure that needs login opens the login panel and, after a successful
                        // login, repeats the whole download for the same node.
                        if (needLogin)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                UserLoginWindow loginWindow = new UserLoginWindow();
                                loginWindow.ShowLoginPanel(() =>
                                {
                                    User user = User.Instance;
                                    if (user != null)
                                    {
                                        if (!string.IsNullOrEmpty(user.token))
                                        {
                                            DownloadFile(fileTreeNode);
                                        }
                                    }
                                });
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Failures show the message followed by the status code name in
                                // parentheses, in the form "message(StatusName)".
                                MMMessageBox.Show(string.Format("{0}({1})", errorMessage, statusCode));
                            });
                        }
                    }
                }, mapModel);
                //开始显示进度框
                if (needShowLoadingWindow)
                {
                    needShowLoadingWindow = false;
                    // ShowDialog blocks here until closeLoadingWindow closes the window from the
                    // completion callback, so the dialog stays up for the length of the request.
                    loadingWindow.ShowDialog();
                }
            }
            catch (Exception e1)
            {
                // An exception thrown while starting the request closes any open progress window,
                // and the error goes out as a tracked message instead of a dialog.
                needShowLoadingWindow = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (loadingWindow != null && loadingWindow.IsVisible)
                    {
                        loadingWindow.Close();
                    }
                });
                TrackedMessage trackedMessage = new TrackedMessage("下载文件出错", MessageType.Error, e1);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            }
        }

        #endregion

        #region 恢复删除或加入回收站
        /// <summary>
        /// The numeric values choose which server call OperateMapModel makes and which refresh
        /// events follow.
        /// </summary>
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
            // A non-root node is removed from its parent's children at once, before the server
            // answers; a root node stays in place and disappears only when the published refresh
            // reloads the list.
            if (!mapModel.IsRootMap)
            {
                node.Parent.Children.Remove(node);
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
                node.Parent.Children.Remove(node);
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
        public async void OperateMapModel(MapModel mapModel, CommandType commandType)
        {
            if (mapModel != null)
            {
                List<string> workList = new List<string>();
                List<string> fileList = new List<string>();
                // An empty parent identifier marks a workspace root, so the workspace identifier
                // is sent; otherwise the file's own identifier is sent, and exactly one of the two
                // lists gets one entry.
                if (string.IsNullOrEmpty(mapModel.ParentIdentifier))
                {
                    workList.Add(mapModel.WorkSpaceIdentifier);
                }
                else
                {
                    fileList.Add(mapModel.Identifier);
                }

                // The server call runs on a thread-pool task so the UI thread is free while it
                // waits; because this method is async void, callers continue straight away and
                // never see the result.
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
                    // Recycling or restoring moves an item between the file list and the recycle
                    // list, so both are refreshed; a permanent delete only affects the recycle
                    // list.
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
                    // On failure any node removed earlier is not put back; only this message is
                    // shown.
                    MessageBox.Show("操作失败,请重新操作!");
                }
            }
        }

        #endregion
        #region 选择文件
        public void SetSelectFile(MapModel mapModel, bool loadFile = true)
        {
            MapModel selectMapModel = null;
            // A plain file is selected as it is; for any other type the descendants are searched
            // for a map to open.
            if (mapModel.FileType == MMMapType.File)
            {
                selectMapModel = mapModel;
            }
            else
            {
                List<MapModel> allMapModels = mapModel.GetAllMapModel();
                foreach (var item in allMapModels)
                {
                    // Every item that is not a folder and has a root node overwrites the previous
                    // pick, so the last such item in GetAllMapModel order is the one selected.
                    if (item!=null && item.FileType != MMMapType.Folder && item.RootNodeModel != null)
                    {
                        selectMapModel = item;
                    }
                }
            }

            if (selectMapModel != null)
            {
                // The tree selection moves to the chosen map, not to the folder or workspace that
                // was passed in.
                SetSelectNode(selectMapModel.Identifier);
                if (loadFile)
                {
                    ChangeCurrentMapModel(selectMapModel);
                }
                else
                {
                    CurrentMapModel = selectMapModel;
                }
            }
            else
            {
                // When no openable map is found, the passed model's own node is selected and
                // CurrentMapModel is left unchanged.
                SetSelectNode(mapModel.Identifier);
            }
        }

        /// <summary>
        /// 改变当前图
        /// </summary>
        public void ChangeCurrentMapModel(MapModel mapModel)
        {
            // Comparison is by reference, so passing the current map again raises no event.
            if (CurrentMapModel != mapModel)
            {
                CurrentMapModel = mapModel;
                CurrentMapChanged?.Invoke();
            }
        }

        /// <summary>
        /// Depth-first search that checks the node before its children and returns the first node
        /// whose identifier matches, or null when none does.
        /// </summary>
        private FileTreeNode GetTreeNode( FileTreeNode node,string id )
        {
            if ( node.MapModel.Identifier.Equals( id ) )
            {
                return node;
            }
            foreach ( FileTreeNode ftNode in node.Children )
            {
                FileTreeNode tempNode = GetTreeNode( ftNode , id );
                if ( tempNode != null )
                {
                    return tempNode;
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens the subtree in pre-order: root A with children B (which has child C) and D
        /// gives [A, B, C, D].
        /// </summary>
        private List<MapModel> GetAllMapModels( FileTreeNode node)
        {
            List<MapModel> mmList = new List<MapModel>();
            mmList.Add( node.MapModel );
            foreach ( FileTreeNode ftNode in node.Children )
            {
                mmList.AddRange( GetAllMapModels( ftNode ) );
            }
            return mmList;
        }
        #endregion
    }
}
