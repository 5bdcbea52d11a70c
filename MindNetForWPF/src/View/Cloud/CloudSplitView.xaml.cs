/*
 * Hosts two stacked lists: the user's cloud files on top and a foldable cloud recycle bin in grid
 * row 2, with a splitter between them. Only when the app type is External does the constructor
 * create the tree-node managers and subscribe to aggregator events. After that, login,
 * upload-success and refresh events trigger reloads. Each load marks its list as Loading, queries
 * the server on a thread-pool task, turns server records into models and rebuilds workspace/file
 * links. It then passes the result to the tree managers through the dispatcher. Failures are
 * published as tracked error messages and leave the list in the Error state with a zero count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Windows.Threading;
using MindNetForWPF.Data;
using MindNetForWPF.View;

using Business;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.ICloud;
using Business.JsonData;

using DAL;

using MindNetCommon;


using MindNetForWPF.Enum;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using WPFMindControls;
using FormulaCommons;
using IntPtr = System.IntPtr;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudSplitView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudSplitView : Border
    {
        /// <summary>
        /// 右侧主窗体按钮操作的类
        /// </summary>
        private CloudFileTreeNodeMgr cloudFileTreeNodeMgr { get; set; }
        /// <summary>
        /// Tree manager for the recycle bin. Like the file manager above, it is only assigned in
        /// External mode, and every handler that uses it is also wired up only in that mode.
        /// </summary>
        private CloudRecycleTreeNodeMgr recycleFileTreeNodeMgr { get; set; }

        /// <summary>
        /// Last expanded height of the recycle row, restored when the header is unfolded. It starts
        /// at 250 and is raised to miniHeight if it is ever smaller.
        /// </summary>
        GridLength recycleHeightCatch = new GridLength(250);
        /// <summary>
        /// Minimum height of the recycle row while it is expanded, and the lower bound for
        /// recycleHeightCatch.
        /// </summary>
        private int miniHeight = 200;
        /// <summary>
        /// Height of the recycle row when folded, which leaves only the header visible. The fold
        /// handler detects the folded state by comparing the row height to exactly this value.
        /// </summary>
        GridLength collapsedHeight = new GridLength(30);

        public CloudSplitView()
        {
            InitializeComponent();
            // Outside the External app type nothing is wired up: there are no managers and no
            // subscriptions, so the view stays as laid out in XAML.
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            {
                cloudFileTreeNodeMgr = new CloudFileTreeNodeMgr(cloudFileListView.treeView);
                recycleFileTreeNodeMgr = new CloudRecycleTreeNodeMgr(recycleListView.treeView);
                // Giving each list view its manager through FileMG lets the view's own actions
                // work on the same node collection that this class clears and reloads.
                cloudFileListView.FileMG = cloudFileTreeNodeMgr;
                recycleListView.FileMG = recycleFileTreeNodeMgr;
                recycleListHeader.FoldedStateChanged += HeadView_FoldedStateChanged;
           
                // Subscribing comes last because every handler relies on the managers assigned
                // above.
                SubscribeEvent();
            }
        }

        /// <summary>
        /// Toggles the recycle row between folded and expanded. It goes by the row's current
        /// height, not by the folded argument, which is only used for the log text. Example: with
        /// the row expanded at 320, folding stores 320, sets the height to 30, disables the
        /// splitter and lowers MinHeight to 30. Unfolding then restores 320 with MinHeight 200 and
        /// reloads the recycle list. A stored height of 150 would be raised to 200 first.
        /// </summary>
        private void HeadView_FoldedStateChanged(bool folded)
        {
            // Logs a user-event record saying whether the recycle list was hidden or shown.
            string message = string.Format("用户事件-右侧列表-云端回收站列表{0}", folded ? "隐藏" : "显示");
            TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.RECORD, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            var height = cloudSplitGrid.RowDefinitions[2].Height;

            // The clamp runs before either branch, so a restored height never falls below the
            // expanded minimum.
            if (recycleHeightCatch.Value < miniHeight)
            {
                recycleHeightCatch = new GridLength(miniHeight);
            }

            // GridLength equality compares both the value and the unit type, so only a row of
            // exactly 30 pixels counts as folded.
            if (height.Equals(collapsedHeight))
            {
                cloudSplitGrid.RowDefinitions[2].Height = recycleHeightCatch;
                splitter.IsEnabled = true;
                cloudSplitGrid.RowDefinitions[2].MinHeight = miniHeight;

                // The recycle bin is fetched again on every expand, so it shows fresh data rather
                // than what was loaded before folding.
                LoadCloudRecycleDataList();
            }
            else
            {
                // Saves the current (possibly splitter-resized) height so the next unfold restores
                // it.
                recycleHeightCatch = cloudSplitGrid.RowDefinitions[2].Height;
                cloudSplitGrid.RowDefinitions[2].Height = collapsedHeight;
                splitter.IsEnabled = false;
                cloudSplitGrid.RowDefinitions[2].MinHeight = collapsedHeight.Value;
            }
        }

        /// <summary>
        /// All four subscriptions go through the singleton aggregator. With Prism's default options
        /// the handlers run on the thread that publishes the event, which is why the load methods
        /// reach the UI through the dispatcher.
        /// </summary>
        private void SubscribeEvent()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FileUploadSuccessEvent>().Subscribe(OnFileUploadSuccessEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudFileList>().Subscribe(OnRefreshCloudFileList);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshCloudRecycleList>().Subscribe(OnRefreshCloudRecycleList);
        }
        
        /// <summary>
        /// A refresh only runs when the event carries true and a user object exists and is online;
        /// otherwise the event is ignored without any message.
        /// </summary>
        private void OnRefreshCloudFileList(bool state)
        {
            if (!state) return;

            if (Business.User.Instance != null && Business.User.Instance.isOnline)
            {
                string message = string.Format("用户事件-右侧列表-刷新云端文件列表");
                TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.RECORD, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

                // The returned Task is not awaited here; LoadServerDataList catches and reports
                // its own errors.
                LoadServerDataList();
            }
        }

        /// <summary>
        /// Same guard as the file-list refresh, but reloads the recycle bin instead.
        /// </summary>
        private void OnRefreshCloudRecycleList(bool state)
        {
            if (!state) return;

            if (Business.User.Instance != null && Business.User.Instance.isOnline)
            {
                string message = string.Format("用户事件-右侧列表-刷新云端回收站列表");
                TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.RECORD, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

                LoadCloudRecycleDataList();
            }            
        }

        /// <summary>
        /// A successful upload reloads the cloud file list. It is logged as an OPERATE message,
        /// while the refresh events log RECORD messages.
        /// </summary>
        private void OnFileUploadSuccessEvent(bool state)
        {
            if (!state) return;

            if (Business.User.Instance != null && Business.User.Instance.isOnline)
            {
                string message = string.Format("用户事件-右侧列表-文件上传成功");
                TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.OPERATE, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

                LoadServerDataList();
            }            
        }

        /// <summary>
        /// Handles login notifications. A true state with a user holding a non-empty token hides
        /// the login panel and loads both lists. A false state or a missing token shows the login
        /// panel. The recycle loader publishes false here when the server reports an expired
        /// session.
        /// </summary>
        private void GetUserInformation(bool state)
        {
            try
            {
                if (state)
                {
                    if (Business.User.Instance != null && !string.IsNullOrEmpty(Business.User.Instance.token))
                    {
                        cloudUserLoginPanel.Visibility = Visibility.Collapsed;
                        LoadServerDataList();
                        LoadCloudRecycleDataList();
                    }
                    else
                    {
                        cloudUserLoginPanel.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    cloudUserLoginPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("获取用户信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                // Any error while checking the user falls back to showing the login panel.
                cloudUserLoginPanel.Visibility = Visibility.Visible;
            }
          
        }

     
        /// <summary>
        /// Fetches the cloud file data straight from the server, without touching the local
        /// database. Workspaces and files are converted to models and linked by
        /// RebuildRelationship. Workspaces without a root file are then dropped, and the rest are
        /// sorted newest upload first before they replace the tree's nodes. Example: upload times
        /// 5, 9, 7 are shown as 9, 7, 5.
        /// </summary>
        private async Task LoadServerDataList()
        {
            try
            {
                // This runs on the caller's thread, before the server work is moved to the thread
                // pool.
                cloudFileListView.UpdateLoadingState(LoadState.Loading);

                await Task.Run(() =>
                {
                    // The request is made with an empty file-id list.
                    List<string> fileids = new List<string>();
                    
                    CloudDataInfo downloadinfo = ServerSessionUtil.RequestDataInfoList(User.Instance, fileids, out var requestResult);
                   
                    var state = requestResult.State;

                    // The server result code is a string, and only "200" counts as success.
                    if (state.Equals("200"))
                    {
                        List<MapModel> filelist = downloadinfo.tfiles.ToModelList();
                        List<WorkSpaceModel> workspacelist = downloadinfo.tworkspaces.ToModelList();

                        CloudDataTransMg.RebuildRelationship(workspacelist, filelist);
                        // Filtering happens after the relationships are rebuilt, because
                        // rootFileModel is only filled in by that step.
                        workspacelist = workspacelist.FindAll(p => p.rootFileModel != null);
                        workspacelist.Sort((obj1,obj2)=> 
                        {
                            // Multiplying by -1 reverses the comparison, so later upload times
                            // sort first.
                            return obj1.UploadTime.CompareTo(obj2.UploadTime) * -1;
                        });

                        // Invoke blocks the worker until the tree has been updated on the UI
                        // thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            cloudFileListView.UpdateLoadingState(LoadState.Done);
                            cloudFileListView.UpdateFileCount(workspacelist.Count);
                            // The nodes are cleared before loading, so a reload replaces the tree
                            // instead of appending to it.
                            this.cloudFileTreeNodeMgr.ClearAllNodes();
                            this.cloudFileTreeNodeMgr.LoadCloudTreeNode(workspacelist);
                        });
                    }
                    else
                    {
                        cloudFileListView.UpdateLoadingState(LoadState.Error);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            cloudFileListView.UpdateFileCount(0);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("加载云端文件列表时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    cloudFileListView.UpdateLoadingState(LoadState.Error);
                    cloudFileListView.UpdateFileCount(0);
                });
            }
        }

        /// <summary>
        /// Brings the local SQLite copy in line with the server, then rebuilds the tree from the
        /// database. Both the project-list code and the data-info code must be "200". Local
        /// workspaces the server no longer lists are deleted together with their maps and nodes.
        /// Server files that are new, or whose UploadTime differs from the local map, are queued
        /// for download. Local maps the server no longer has are deleted recursively.
        /// </summary>
        private async void LoadServerData()
        {
            try
            {
                cloudFileListView.UpdateLoadingState(LoadState.Loading);

                // The repositories are created here and used inside the task through closure
                // capture.
                Business.BusinessModel.Repository.WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                Business.BusinessModel.Repository.MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                Business.BusinessModel.Repository.NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                List<WorkSpaceModel> workspacelist = new List<WorkSpaceModel>();
                List<MapModel> maplist = new List<MapModel>();

                await Task.Run(() =>
                {
                    string message = "";
                    // The local lists are reassigned inside the task and read later in the same
                    // task.
                    workspacelist = workSpaceRepository.GetAllData();
                    maplist = mapRepository.GetAll();
                    List<ProjectListItem> workspacelist_server = ServerSessionUtil.RequestProjectList(ref message);

                    CloudDataInfo downloadinfo = ServerSessionUtil.RequestDataInfoList(User.Instance, new List<string>(), out var requestResult);
                   

                    var state =  requestResult.State;

                    // A missing or non-"200" code from either request stops the sync before any
                    // local data is changed.
                    if (string.IsNullOrEmpty(message)
                        || !message.Equals("200")
                        || string.IsNullOrEmpty(state)
                        || !state.Equals("200"))
                    {
                        cloudFileListView.UpdateLoadingState(LoadState.Error);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            cloudFileListView.UpdateFileCount(0);
                        });
                        return;
                    }

                    // Success codes with a null payload are treated as an empty result: the state
                    // is Done and the count is 0.
                    if (workspacelist_server == null || downloadinfo == null)
                    {
                        cloudFileListView.UpdateLoadingState(LoadState.Done);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            cloudFileListView.UpdateFileCount(0);
                        });
                        return;
                    }

                    List<MapModel> filelist_service = downloadinfo.tfiles.ToModelList(); ;
                    List<ServerSpaceModel> workspacelist_service = downloadinfo.tworkspaces;

                    List<FileList> reqList = new List<FileList>();

                    if (message == "200")
                    {
                        foreach (var workSpaceModel in workspacelist)
                        {
                            // A local workspace is kept only if a server project matches both its
                            // identifier and its name, so a rename on the server removes the local
                            // copy.
                            if (workspacelist_server.Exists(s => s.identifier == workSpaceModel.identifier && s.name == workSpaceModel.name) == false)
                            {
                                workSpaceRepository.DeleteByRecursion(workSpaceModel);
                                // The workspace's maps are found by WorkSpaceIdentifier, and each
                                // map's nodes are deleted by the map identifier.
                                foreach (var mapModel in maplist.FindAll(p => p.WorkSpaceIdentifier == workSpaceModel.identifier))
                                {
                                    mapRepository.Delete(mapModel);
                                    nodeRepository.DeleteNodeByMapId(mapModel.Identifier);
                                }
                            }

                        }
                    }
                    if (state == "200")
                    {
                        foreach (var fileModel in filelist_service)
                        {
                            if (fileModel != null && !string.IsNullOrEmpty(fileModel.Identifier))
                            {
                                var map = maplist.FirstOrDefault(p => p.Identifier == fileModel.Identifier);
                                if (map != null)
                                {
                                    // An existing map is downloaded again only when its UploadTime
                                    // differs from the server's value; equal times keep the local
                                    // copy.
                                    if (fileModel.UploadTime != map.UploadTime)
                                    {
                                        reqList.Add(new FileList(fileModel.Name, fileModel.Identifier));
                                    }
                                }
                                else
                                {
                                    reqList.Add(new FileList(fileModel.Name, fileModel.Identifier));
                                }
                            }
                        }

                        // Server files are matched to local maps by identifier only; a local map
                        // that no server file matches is deleted recursively.
                        foreach (var mapModel in maplist)
                        {
                            if (filelist_service.Exists(c => c.Identifier == mapModel.Identifier) == false)
                            {
                                mapRepository.DeleteByRecursion(mapModel);
                            }
                        }
                        if (reqList.Count > 0)
                        {
                            System.Net.HttpWebRequest httpWebRequest = null;
                            // The callback runs for each downloaded model. Only a non-null model
                            // with state "200" is saved to the database as CLOUD data, after which
                            // the tree is rebuilt from the database. If saving fails, an error is
                            // published and the tree is not refreshed for that model.
                            ServerSessionUtil.RequestFileList(reqList, ref httpWebRequest, async (double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult1) =>
                            {
                                var dataRequestState = dataRequestResult1.State;
                                if (downloadModel != null && "200".Equals(dataRequestState))
                                {
                                    try
                                    {
                                        await downloadModel.SaveToDatabase(ClientType.CLOUD);
                                    }
                                    catch (Exception ex)
                                    {
                                        TrackedMessage trackedMessage = new TrackedMessage("保存下载数据至本地时出错！", MessageType.Error, ex);
                                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                                        return;
                                    }
                                    UpdateFileTreeView();
                                }
                            });
                        }
                        else
                        {
                            // When nothing needs downloading, the tree is rebuilt at once from
                            // what is already stored locally.
                            UpdateFileTreeView();
                        }
                    }
                    else
                    {
                        UpdateFileTreeView();
                    }
                });
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("加载云端文件列表时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    cloudFileListView.UpdateLoadingState(LoadState.Error);
                    cloudFileListView.UpdateFileCount(0);
                });

            }

        }

        /// <summary>
        /// Reads every workspace model from SQLite on the calling thread, then swaps the tree's
        /// nodes and count on the UI thread. It is called from a worker task or a download
        /// callback, so the dispatcher is needed.
        /// </summary>
        private void UpdateFileTreeView()
        {
            WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            var workspacelist = workSpaceRepository.GetAllWorkspaceModel();

            Application.Current.Dispatcher.Invoke(() =>
            {
                cloudFileListView.UpdateLoadingState(LoadState.Done);
                cloudFileListView.UpdateFileCount(workspacelist.Count);
                this.cloudFileTreeNodeMgr.ClearAllNodes();
                this.cloudFileTreeNodeMgr.LoadCloudTreeNode(workspacelist);
            });
        }

        /// <summary>
        /// Loads the cloud recycle bin. Invoke sets the Loading state synchronously from any
        /// thread, then a task is started and not awaited. A server code of "200" fills the list.
        /// Codes "204", "205" and "206" show a re-login prompt and publish a logged-out notice. Any
        /// other non-empty code shows the Error state.
        /// </summary>
        private void LoadCloudRecycleDataList()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {                
                recycleListView.UpdateLoadingState(LoadState.Loading);

            });

            Task.Run(() =>
            {
                try
                {
                    string message = "";
                    var cloudRecycleItem = ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref message);
                    

                    if (!string.IsNullOrEmpty(message))
                    {
                        if (message.Equals("200"))
                        {
                            // A successful but empty response clears the tree's ItemsSource and
                            // shows a zero count instead of reusing old nodes.
                            if (cloudRecycleItem == null || !cloudRecycleItem.Any())
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    recycleListView.UpdateLoadingState(LoadState.Done);
                                    recycleListHeader.UpdateRecycleFileCount(0);
                                    recycleListView.treeView.ItemsSource = null;
                                });
                                return;
                            }

                            // Sorted by recycleTime, newest first, so the tree lists items in that
                            // order.
                            cloudRecycleItem.Sort((obj1,obj2) => 
                            {
                                return obj1.recycleTime.CompareTo(obj2.recycleTime) * -1;
                            });

                            List<object> recycleList = new List<object>();
                            cloudRecycleItem.ForEach(obj => 
                            {
                                // Type 1 entries carry a workspace and its files. They are only
                                // added when both are present and there is at least one file;
                                // otherwise they are skipped without a message.
                                if (obj.type == 1)
                                {
                                    if (obj.tworkspace != null && obj.tfiles != null && obj.tfiles.Any())
                                    {
                                        List<ServerSpaceModel> workSpaceInfoList = new List<ServerSpaceModel>() { obj.tworkspace };
                                        List<WorkSpaceModel> workspacelist = workSpaceInfoList.ToModelList();
                                        List<MapModel> filelist = obj.tfiles.ToModelList();

                                        CloudDataTransMg.RebuildRelationship(workspacelist, filelist);
                                        
                                        // The list was built from exactly one server workspace, so
                                        // First returns the model converted from obj.tworkspace.
                                        var workspace = workspacelist.First();
                                        if (workspace != null)
                                        {                                            
                                            recycleList.Add(workspace);                                           
                                        }
                                    }
                                }
                                else if (obj.type == 2)
                                {
                                    // Type 2 entries carry files. Top-level maps of type File are
                                    // collapsed first, links are rebuilt with no workspaces, and
                                    // only the map whose identifier equals the entry's identifier
                                    // is added.
                                    if (obj.tfiles != null && obj.tfiles.Any())
                                    {
                                        List<MapModel> filelist = obj.tfiles.ToModelList();

                                        var mappapModels = filelist.FindAll(p => p.ParentFileModel == null && p.FileType == MMMapType.File);
                                        mappapModels.ForEach(map => {
                                            map.Expanded = false;
                                        });

                                        CloudDataTransMg.RebuildRelationship(new List<WorkSpaceModel>(), filelist);
                                        var recycleMap = filelist.Find(p => p.Identifier.Equals(obj.identifier));
                                        
                                        if (recycleMap != null)
                                        {
                                            recycleList.Add(recycleMap);
                                        }
                                    }
                                }
                            });                           

                            // Clearing before loading keeps repeated refreshes from duplicating
                            // nodes.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                recycleFileTreeNodeMgr.ClearAllNodes();
                                recycleListView.UpdateLoadingState(LoadState.Done);
                                recycleFileTreeNodeMgr.LoadRecycleTreeNode(recycleList);

                                // The count is the number of items that passed the filters above,
                                // so it can be smaller than the number of entries the server
                                // returned.
                                int fileCount = recycleList.Count;

                                recycleListHeader.UpdateRecycleFileCount(fileCount);

                                // Binding ItemsSource to the manager's Nodes after loading
                                // replaces the null source set by the empty-response branch.
                                recycleListView.treeView.ItemsSource = recycleFileTreeNodeMgr.Nodes;

                            });
                        }
                        else if(message.Equals("204") || message.Equals("205") || message.Equals("206"))
                        {
                            // The message box is shown from the worker thread and blocks the task
                            // until dismissed. Only after that is false published on the UI
                            // thread, which makes GetUserInformation show the login panel.
                            System.Windows.MessageBox.Show("登录信息已过期，请重新登录后在试");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                recycleListView.UpdateLoadingState(LoadState.Error);
                                recycleListHeader.UpdateRecycleFileCount(0);
                            });
                        }
                    }

                }
                catch (Exception ex)
                {
                    TrackedMessage trackedMessage = new TrackedMessage("加载云端回收站列表时出错！", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        recycleListView.UpdateLoadingState(LoadState.Error);
                        recycleListHeader.UpdateRecycleFileCount(0);
                    });
                }
            });
        }

        /// <summary>
        /// Loads the recycle bin through ServerHelp. Recycled identifiers are split into workspaces
        /// (type 1) and files (type 2), and both are downloaded together. The models are then
        /// relinked by DownloadModel. After the await, the workspaces are loaded first, then each
        /// requested file that was found. Example: 2 workspaces and 3 file ids, of which 2 are
        /// found, give a count of 4.
        /// </summary>
        private async void LoadRecycleData()
        {
            try
            {
                recycleListView.UpdateLoadingState(LoadState.Loading);

                ServerHelp server = new ServerHelp();

                List<ServerSpaceModel> spaceModels = new List<ServerSpaceModel>();
                List<ServerMapModel> mapModels = new List<ServerMapModel>();
                List<ServerNodeModel> nodeModels = new List<ServerNodeModel>();

                List<WorkSpaceModel> spacelist = new List<WorkSpaceModel>();
                List<MapModel> filelist = new List<MapModel>();
                List<NodeModel> nodelist = new List<NodeModel>();

                List<string> fileids = new List<string>();
                var list = await Task.Run(() =>
                {
                    var recycleFiles = server.RequestDataRecycleList();
                    List<string> reqWorkSpaceList = recycleFiles.Where(p => p.type == 1).Select(s => s.identifier).ToList();
                    // fileids is reassigned inside the task and read after the await, so the loop
                    // below sees the server's file ids.
                    fileids = recycleFiles.Where(p => p.type == 2).Select(s => s.identifier).ToList();

                    bool result = server.RequestDataRecycleDownload(reqWorkSpaceList, fileids, out spaceModels, out mapModels, out nodeModels);

                    if (result)
                    {
                        spacelist = spaceModels.ToModelList();
                        filelist = mapModels.ToModelList();
                        nodelist = nodeModels.ToModelList();

                        DownloadModel model = new DownloadModel();
                        var rebuiltList = model.RebuildRelationship(spacelist, filelist, nodelist);


                        return rebuiltList;
                    }

                    // A failed download returns an empty workspace list, and filelist stays empty,
                    // so the loop adds nothing and the count is 0.
                    return new List<WorkSpaceModel>();
                });

                var workspacelist = list;

                // These tree and header calls come after the await and so run on the context that
                // started the method, not on the worker thread.
                recycleFileTreeNodeMgr.ClearAllNodes();
                recycleListView.UpdateLoadingState(LoadState.Done);
                recycleFileTreeNodeMgr.LoadRecycleTreeNode(workspacelist);
                int fileCount = 0;
                foreach (var fileid in fileids)
                {
                    var filemodel = filelist.FirstOrDefault(p => p.Identifier == fileid);
                    if (filemodel != null)
                    {
                        recycleFileTreeNodeMgr.LoadRecycleTreeNode(filemodel);
                        fileCount++;
                    }
                }

                fileCount = fileCount + workspacelist.Count;

                recycleListHeader.UpdateRecycleFileCount(fileCount);

            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("加载云端回收站时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                recycleListView.UpdateLoadingState(LoadState.Error);
                recycleListHeader.UpdateRecycleFileCount(0);
            }
        }

    }
}
