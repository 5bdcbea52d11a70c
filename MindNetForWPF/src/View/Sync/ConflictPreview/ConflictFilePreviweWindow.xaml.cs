/*
 * Opens a modal preview that shows a local mind map beside its cloud counterpart. Show keeps one
 * window in a static field, stores the map to compare and displays it through the application
 * dispatcher. Loaded and the retry button both call RequestConflictFileInfo, which asks
 * FileSyncManager for conflict pairs and picks the local and cloud maps to show. A plain map pair
 * is rendered side by side. Pairs with child files go into the two list views instead, whose
 * selections are mirrored by identifier. Closing the window clears the static field so the next
 * Show builds a fresh window.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using DAL;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.CenterPanel;
using System.Threading.Tasks;
using MindNetForWPF.View.Cloud;
using MindNetForWPF.View.LeftListView;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MindNetForWPF.View.Sync.ConflictPreview
{
    /// <summary>
    /// ConflictFilePreviweWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ConflictFilePreviweWindow : Window
    {
        /// <summary>
        /// The one live window. Show creates it only when this is null, and the Closed handler sets
        /// it back to null. Several instance methods reach controls through this field rather than
        /// through this.
        /// </summary>
        private static ConflictFilePreviweWindow conflictFilePreviweWindow;


        /// <summary>冲突脑图所在的本地脑图 </summary>
        public MapModel MapModel { get; private set; }

        /// <summary>
        /// 最终的本地冲突脑图
        /// </summary>
        public MapModel LocalConflictMap { get; private set; }

        /// <summary>
        /// 最终的云端脑图
        /// </summary>
        public MapModel CloudConflictMap { get; private set; }
        public ConflictFilePreviweWindow()
        {
            InitializeComponent();

            // Both center panels are used only for viewing, so their tab control, fold buttons and
            // map tool are collapsed.
            localCenterPanel.tabControl.Visibility = Visibility.Collapsed;
            localCenterPanel.fileListFoldBtn.Visibility = Visibility.Collapsed;
            localCenterPanel.rightViewFoldBtn.Visibility = Visibility.Collapsed;
            localCenterPanel.mapTool.Visibility = Visibility.Collapsed;

            cloudCenterPanel.tabControl.Visibility = Visibility.Collapsed;
            cloudCenterPanel.fileListFoldBtn.Visibility = Visibility.Collapsed;
            cloudCenterPanel.rightViewFoldBtn.Visibility = Visibility.Collapsed;
            cloudCenterPanel.mapTool.Visibility = Visibility.Collapsed;
            this.Closed += ConflictFilePreviweWindow_Closed;

            this.Loaded += ConflictFilePreviweWindow_Loaded;
            localListView.SelectionChanged += ListView_SelectionChanged;
            cloudListView.SelectionChanged += ListView_SelectionChanged;
            // The error panel starts visible, and showLoadingDialog hides it as soon as a request
            // starts.
            this.errorRetryPanel.Visibility = Visibility.Visible;
            this.errorRetryPanel.RetryHandler += ErrorRetryPanel_RetryHandler;
        }

        private void ErrorRetryPanel_RetryHandler()
        {
            RequestConflictFileInfo();
        }

        /// <summary>
        /// Called by either list view. The chosen map is paired with the map of equal identifier in
        /// the other side's conflict tree, and the other list's selection is moved onto that
        /// partner. Both panes are redrawn unless the chosen map is a folder. Example: picking
        /// local map "a" selects cloud map "a". If the cloud tree has no "a", the cloud list is
        /// cleared and its pane shows the not-found tip.
        /// </summary>
        private void ListView_SelectionChanged(MapModel mapModel, SyncFilelistView listView)
        {
            // Runs on a pool thread so the selection handler does not wait for it.
            MemoryClear();
            if (mapModel == null)
                return;

            MapModel localRenderMap = null;
            MapModel cloudRenderMap = null;
            if (listView == localListView)
            {
                localRenderMap = mapModel;
                var allCloudMaps = CloudConflictMap.GetAllMapModel();
                cloudRenderMap = allCloudMaps.FirstOrDefault(p => p.identifier.Equals(localRenderMap.identifier));
                this.cloudListView.Unselect();
                this.cloudListView.Select(cloudRenderMap);
            }
            else if (listView == cloudListView)
            {
                cloudRenderMap = mapModel;
                var allLocalMaps = LocalConflictMap.GetAllMapModel();
                localRenderMap = allLocalMaps.FirstOrDefault(p => p.identifier.Equals(cloudRenderMap.identifier));
                this.localListView.Unselect();
                this.localListView.Select(localRenderMap);
            }

            if(localRenderMap == null)
            {
                this.localListView.Unselect();
            }
            if (cloudRenderMap == null)
            {
                this.cloudListView.Unselect();
            }


            // Picking a folder only syncs the list selections, and the panes keep their current
            // content. Both mind maps are cleared before either load, so an old file is not left
            // on one side when the other side's partner is missing.
            if (mapModel.FileType != Business.Enum.MMMapType.Folder)
            {
                localCenterPanel.mindMap.Clear();
                cloudCenterPanel.mindMap.Clear();
                ShowLocalFile(localRenderMap);
                ShowCloudFile(cloudRenderMap);
            }
        }

        private void MemoryClear()
        {
            Task.Run(() =>
            {
                Win32.ClearMemory();
            });
        }

        private void ConflictFilePreviweWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RequestConflictFileInfo();
        }

        /// <summary>
        /// Does nothing until MapModel is set, which Show does before the dialog loads. Every UI
        /// change inside the callback goes through the dispatcher, so the callback may run on any
        /// thread.
        /// </summary>
        private void RequestConflictFileInfo()
        {
            if (MapModel != null)
            {
                try
                {
                    showLoadingDialog(true);

                    FileSyncManager.GetInstance().RequestConfictFiles(delegate (Dictionary<MapModel, MapModel> conflictMaps, TaskStatusCode taskStatusCode)
                    {
                        showLoadingDialog(false);

                        //选择一个有相同identifier的map作为结果
                        List<MapModel> cloudList = conflictMaps != null ? conflictMaps.Keys.ToList() : null;
                        // In the callback's dictionary, the keys are cloud maps and the values are
                        // their matching local maps.
                        List<MapModel> localList = conflictMaps != null ? conflictMaps.Values.ToList() : null;

                        LocalConflictMap = null;
                        CloudConflictMap = null;
                        // A null or empty result skips matching and reports the request's own
                        // status code.
                        if (cloudList != null && localList != null && cloudList.Count > 0 && localList.Count > 0)
                        {
                            // First case: the conflict is the opened map itself. It is found among
                            // the cloud keys by identifier, and its local partner is that key's
                            // dictionary value.
                            CloudConflictMap = cloudList.FirstOrDefault(m => m.identifier.Equals(MapModel.identifier));

                            if (CloudConflictMap != null)
                            {
                                conflictMaps.TryGetValue(CloudConflictMap, out MapModel localMapModel);

                                LocalConflictMap = localMapModel;
                            }
                            else
                            {
                                // Second case: the opened map contains a conflicting map somewhere
                                // below it. A cloud key counts if its identifier matches any map
                                // in the local tree. The first such key's workspace is searched
                                // for the cloud map with the opened map's identifier, and the
                                // opened map itself becomes the local side.
                                var allLocalMaps = MapModel.GetAllMapModel();

                                var conflictMap = cloudList.FindAll(map =>
                                {
                                    var tmpMap = allLocalMaps.FirstOrDefault(m => m.identifier.Equals(map.identifier));
                                    if (tmpMap != null)
                                        return true;
                                    return false;
                                });
                                //子Map中存在冲突文件
                                if (conflictMap != null && conflictMap.Count > 0)
                                {
                                    var map = conflictMap.FirstOrDefault();
                                    WorkSpaceModel workSpaceModel = map.WorkSpaceModel;
                                    var allCloudMaps = workSpaceModel?.GetAllMaps();
                                    CloudConflictMap = allCloudMaps?.FirstOrDefault(m => m.identifier.Equals(MapModel.identifier));

                                    LocalConflictMap = MapModel;
                                }

                            }


                            // When both sides are found, child files on either side choose the
                            // list view layout. Otherwise the two maps are shown directly.
                            if (CloudConflictMap != null && LocalConflictMap != null)
                            {
                                this.Dispatcher.Invoke(delegate()
                                {
                                    if((CloudConflictMap.ChildFileModels != null && CloudConflictMap.ChildFileModels.Count > 0) ||
                                    (LocalConflictMap.ChildFileModels != null && LocalConflictMap.ChildFileModels.Count > 0))
                                    {
                                        showConflictFolder(LocalConflictMap, CloudConflictMap);
                                    }
                                    else
                                    {
                                        showConflictMap(LocalConflictMap, CloudConflictMap);
                                    }
                                });
                                return;
                            }

                            // Conflicts were returned but none pair with the opened map. Success
                            // is passed so the message says no conflict info was obtained, instead
                            // of showing an error code.
                            showErrorMsg(TaskStatusCode.Success);
                            return;
                        }

                        showErrorMsg(taskStatusCode);
                    });
                }
                catch (Exception e)
                {
                    // The loading panel is hidden before logging so it does not stay up after a
                    // request that threw.
                    showLoadingDialog(false);
                    Infrastucture.Logger.LogException("Exception Occurred When Request Conflict File Info !", e);
                }
            }
        }

        private void showLoadingDialog(bool show)
        {
            // Invoke runs the delegate on the UI thread and waits for it, so this method can be
            // called from the request callback. Hiding only the loading panel leaves the next step
            // to show either rootGrid or the error panel.
            this.Dispatcher.Invoke(delegate ()
            {
                if (show)
                {
                    loadingPanel.Visibility = Visibility.Visible;
                    rootGrid.Visibility = Visibility.Hidden;
                    errorRetryPanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    loadingPanel.Visibility = Visibility.Hidden;
                }
            });
        }

        private void showErrorMsg(TaskStatusCode statusCode)
        {
            this.Dispatcher.Invoke(delegate ()
            {
                rootGrid.Visibility = Visibility.Hidden;
                errorRetryPanel.Visibility = Visibility.Visible;
                // Success reaching here means data arrived without a usable pair, so a fixed
                // message replaces the code. Other statuses show their numeric enum value; for
                // example, a status whose value is 5 puts "(5)" in the title.
                if (statusCode == TaskStatusCode.Success)
                {
                    errorRetryPanel.ErrorMessage = "未请求到冲突文件信息！";
                    errorRetryPanel.subTitleLabel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    errorRetryPanel.ErrorMessage = string.Format("获取冲突文件信息时出错({0})", (int)statusCode);
                    string errorDesc = getErroDesc(statusCode);

                    // Statuses without a description leave the subtitle collapsed and empty.
                    if (string.IsNullOrEmpty(errorDesc))
                    {
                        errorRetryPanel.subTitleLabel.Visibility = Visibility.Collapsed;
                        errorRetryPanel.subTitleLabel.Content = "";
                    }
                    else
                    {
                        errorRetryPanel.subTitleLabel.Visibility = Visibility.Visible;
                        errorRetryPanel.subTitleLabel.Content = errorDesc;
                    }
                }
            });
        }

        private string getErroDesc(TaskStatusCode taskStatus)
        {
            string errorDesc = string.Empty;
            // Statuses not listed here fall through with an empty string. Network problems and
            // timeouts share one text, as do missing local data and missing cloud data.
            switch (taskStatus)
            {
                case TaskStatusCode.Offline:
                    errorDesc = "用户已退出登录";
                    break;
                case TaskStatusCode.InvalidToken:
                    errorDesc = "用户登录信息已失效";
                    break;
                case TaskStatusCode.NetworkProblem:
                case TaskStatusCode.TimeOut:
                    errorDesc = "网络错误";
                    break;
                case TaskStatusCode.NoLocalData:
                case TaskStatusCode.NoCloudData:
                    errorDesc = "未发现冲突文件信息";
                    break;
            }
            return errorDesc;
        }


        private void showConflictMap(MapModel localMap, MapModel cloudMap)
        {
            this.Dispatcher.Invoke(delegate ()
            {
                rootGrid.Visibility = Visibility.Visible;
                errorRetryPanel.Visibility = Visibility.Hidden;
                ShowLocalFile(localMap);
                ShowCloudFile(cloudMap);

                //默认隐藏左右文件列表
                int width = 0;
                // A width of 0 on columns 0 and 1 hides them fully. rootGrid must have at least
                // two column definitions, or the indexer throws.
                GridLength gridLength = new GridLength(width);

                rootGrid.ColumnDefinitions[0].Width = gridLength;
                rootGrid.ColumnDefinitions[1].Width = gridLength;
            });
        }

        private void showConflictFolder(MapModel localMap, MapModel cloudMap)
        {
            this.Dispatcher.Invoke(delegate ()
            {
                rootGrid.Visibility = Visibility.Visible;
                errorRetryPanel.Visibility = Visibility.Hidden;

                // Each list gets a one-item list holding the top map of its side. Picking inside
                // either list then drives ListView_SelectionChanged to render the matching files.
                conflictFilePreviweWindow.localListView.LoadWithMaps(new List<MapModel>() { localMap });
                conflictFilePreviweWindow.cloudListView.LoadWithMaps(new List<MapModel>() { cloudMap });
            });
        }



        /// <summary>
        /// Clearing the field lets the next Show create a new window with a new MapModel.
        /// </summary>
        private void ConflictFilePreviweWindow_Closed(object sender, EventArgs e)
        {
            ConflictFilePreviweWindow.conflictFilePreviweWindow = null;
        }

        /// <summary>
        /// When a window already exists, the passed map is ignored and the existing window is shown
        /// again. The dialog is shown from a new thread, so this method returns without waiting for
        /// the modal dialog to close.
        /// </summary>
        public static void Show(MapModel mapModel)
        {
            if (conflictFilePreviweWindow == null)
            {
                conflictFilePreviweWindow = new ConflictFilePreviweWindow();
                conflictFilePreviweWindow.MapModel = mapModel;
            }
            System.Threading.Thread thread = new System.Threading.Thread(ShowInMainThread);
            thread.Start();
        }

        private static void ShowInMainThread()
        {
            // Invoke blocks this worker thread until ShowDialog returns, which happens when the
            // window closes. The dialog itself runs on the UI thread.
            Application.Current.Dispatcher.Invoke(delegate ()
            {
                conflictFilePreviweWindow.ShowDialog();

            });
        }

        /// <summary>
        /// Fills the local pane. A null map shows a not-found tip, and a map without nodes is first
        /// loaded from the SQLite database. A map that still has no root node after that shows a
        /// cannot-open tip.
        /// </summary>
        private void ShowLocalFile(MapModel mapModel)
        {
            if (mapModel == null)
            {
                Application.Current.Dispatcher.Invoke(delegate ()
                {
                    conflictFilePreviweWindow.localCenterPanel.Visibility = Visibility.Hidden;
                    conflictFilePreviweWindow.localTipsTextBlock.Visibility = Visibility.Visible;
                    conflictFilePreviweWindow.localTipsTextBlock.Text = "文件不存在";
                });
                return;
            }
            Application.Current.Dispatcher.Invoke(delegate ()
            {
                conflictFilePreviweWindow.localCenterPanel.Visibility = Visibility.Visible;
                conflictFilePreviweWindow.localTipsTextBlock.Visibility = Visibility.Hidden; ;
            });

            //获取结点数据
            if (mapModel.RootNodeModel == null)
            {
                // Node loading runs on the calling thread, outside the dispatcher. RootNodeModel
                // is checked again afterwards to see whether this load filled it in.
                NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                nodeRepository.GetNodeModelsByMap(mapModel);
            }

            // The delegate is async, so Invoke returns at the first await, and LoadData may still
            // be running when ShowLocalFile returns.
            Application.Current.Dispatcher.Invoke(async delegate ()
            {
                if (mapModel.RootNodeModel == null)
                {
                    conflictFilePreviweWindow.localCenterPanel.Visibility = Visibility.Hidden;
                    conflictFilePreviweWindow.localTipsTextBlock.Visibility = Visibility.Visible;
                    conflictFilePreviweWindow.localTipsTextBlock.Text = "文件无法打开";
                    return;
                }


                conflictFilePreviweWindow.localCenterPanel.Visibility = Visibility.Visible;
                conflictFilePreviweWindow.localTipsTextBlock.Visibility = Visibility.Hidden;
                WPFMindControls.Data.SkinInfo skinInfo = SkinManager.GetSkinInfo(mapModel);
                await conflictFilePreviweWindow.localCenterPanel.mindMap.LoadData(mapModel, skinInfo, DatabaseType.Tmp, false);
            });
        }

        /// <summary>
        /// Fills the cloud pane the same way, except that a map without nodes is fetched through
        /// CloudDataTransMg and rendered only from the fetch callback.
        /// </summary>
        private void ShowCloudFile(MapModel mapModel)
        {
            if (mapModel == null)
            {
                Application.Current.Dispatcher.Invoke(delegate ()
                {
                    conflictFilePreviweWindow.cloudCenterPanel.Visibility = Visibility.Hidden;
                    conflictFilePreviweWindow.cloudTipsTextBlock.Visibility = Visibility.Visible;
                    conflictFilePreviweWindow.cloudTipsTextBlock.Text = "文件不存在";
                });
                return;
            }
            Application.Current.Dispatcher.Invoke(delegate ()
            {
                conflictFilePreviweWindow.cloudCenterPanel.Visibility = Visibility.Visible;
                conflictFilePreviweWindow.cloudTipsTextBlock.Visibility = Visibility.Hidden; ;
            });

            // Kept as a delegate so the same render step serves both the already-loaded path and
            // the fetch callback. The RootNodeModel check inside it catches a fetch that reported
            // success but left the map without nodes.
            Action renderCloudMap = async delegate ()
            {
                if (mapModel.RootNodeModel == null)
                {
                    conflictFilePreviweWindow.cloudCenterPanel.Visibility = Visibility.Hidden;
                    conflictFilePreviweWindow.cloudTipsTextBlock.Visibility = Visibility.Visible;
                    conflictFilePreviweWindow.cloudTipsTextBlock.Text = "文件无法打开";
                    return;
                }

                conflictFilePreviweWindow.cloudCenterPanel.Visibility = Visibility.Visible;
                conflictFilePreviweWindow.cloudTipsTextBlock.Visibility = Visibility.Hidden;


                WPFMindControls.Data.SkinInfo skinInfo = SkinManager.GetSkinInfo(mapModel);
                await conflictFilePreviweWindow.cloudCenterPanel.mindMap.LoadData(mapModel, skinInfo, DatabaseType.Tmp, false);
            };

            //获取结点数据
            if (mapModel.RootNodeModel == null)
            {
                // The loading hud covers the cloud map during the fetch, and the failure branch
                // below turns it off.
                conflictFilePreviweWindow.cloudCenterPanel.mindMap.ShowLoadingHud(true);
                CloudDataTransMg.GetInstance().RequestCloudMapData(mapModel, delegate (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult)
                {
                    Application.Current.Dispatcher.Invoke(delegate ()
                    {
                        if (success)
                        {
                            renderCloudMap();
                        }
                        else
                        {
                            conflictFilePreviweWindow.cloudCenterPanel.mindMap.ShowLoadingHud(false);
                        }
                    });
                });
                // Returning here leaves rendering to the callback, so the method does not wait for
                // the cloud data.
                return;
            }
            // Maps that already have nodes render at once on the UI thread.
            Application.Current.Dispatcher.Invoke(renderCloudMap);

        }
    }
}
