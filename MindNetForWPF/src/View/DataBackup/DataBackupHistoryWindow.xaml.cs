/*
 * A window that combines the backup record list, the file list of the selected record and a mind
 * map canvas that previews the selected file, and it carries out restore requests from either
 * list. A single instance is kept through the static dataBackupHistoryWindow and the static
 * isClosed flag, both managed by ShowBackupWindow. Selecting a record loads its files, and
 * selecting a file renders it. If a file's nodes have not been fetched yet, they are requested on
 * a worker task, and the in-flight HttpWebRequest is held in httpWebRequest2 so that refreshes can
 * abort it. A restore waits for any running auto-sync, then marks syncing as busy, calls the
 * server and runs a full sync behind a loading window; each outcome path shown resets
 * IsAutoSyncing on the UI thread.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.ICloud;
using Business.JsonData;
using DAL;
using Infrastucture;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using ServerSessionUtil = MindNetCommon.ServerSessionUtil;

namespace MindNetForWPF.View.DataBackup
{
    /// <summary>
    /// DataBackupHistoryWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DataBackupHistoryWindow : Window
    {
        /// <summary>
        /// Holds the shared instance; ShowBackupWindow replaces it once IsClosed reports true.
        /// </summary>
        public static DataBackupHistoryWindow dataBackupHistoryWindow;
        /// <summary>
        /// Static, so it is shared by all instances. It starts as true so that the first
        /// ShowBackupHistoryList loads and shows the window, and OnClosed sets it back to true.
        /// </summary>
        protected static bool isClosed = true;

        /// <summary>
        /// The request that is currently fetching a file's nodes. ServerSessionUtil fills it
        /// through ref, so CancelMapDataRequest and the next fetch can abort it.
        /// </summary>
        private System.Net.HttpWebRequest httpWebRequest2;
        /// <summary>
        /// Progress window shown while waiting for a sync and during a restore. It is reused while
        /// open and recreated after it closes.
        /// </summary>
        private MindNetForWPF.View.Other.ImportLoadingWindow loadingWindow;

        /// <summary>
        /// Hides the parts of the shared center panel that the preview does not use. The
        /// DataRestore delegates of both list views are routed to the RestoreBackupEventInvoked
        /// overloads, so restores from a record or a file follow one path.
        /// </summary>
        public DataBackupHistoryWindow()
        {
            InitializeComponent();
            centerPanel.tabControl.Visibility = Visibility.Collapsed;
            centerPanel.fileListFoldBtn.Visibility = Visibility.Collapsed;
            centerPanel.rightViewFoldBtn.Visibility = Visibility.Collapsed;
            centerPanel.mapTool.Visibility = Visibility.Collapsed;
            backupHistoryListView.SelectionChanged += BackupHistoryListView_SelectionChanged;
            backupHistoryListView.DataRefreshInvoked += BackupHistoryListView_DataRefreshInvoked;
            backupHistoryListView.DataRestore += RestoreBackupEventInvoked;

            backupFileListView.SelectionChanged += BackupFileListView_SelectionChanged;
            backupFileListView.DataListReRequested += BackupFileListView_DataListReRequested;
            backupFileListView.DataRestore += RestoreBackupEventInvoked;
        }

        private void BackupHistoryListView_SelectionChanged(CloudBackup cloudBackup)
        {
            backupFileListView.LoadBackupFileList(cloudBackup);
        }

        private void BackupHistoryListView_DataRefreshInvoked()
        {
            CancelMapDataRequest();
            ClearMindMapCanvas();
        }
        
        private void BackupFileListView_SelectionChanged(MapModel mapModel)
        {
            // MemoryClear runs on a worker task, so it does not hold up rendering.
            MemoryClear();
            RenderFile(mapModel);
        }

        /// <summary>
        /// Null maps and folders are ignored. A file whose RootNodeModel is null has not been
        /// fetched yet. For such a file a loading hud is shown and the nodes are requested,
        /// converted and linked to the map on the worker. The map is then loaded into the canvas on
        /// the UI thread, while a failed state only hides the hud. Files that already have nodes go
        /// straight to LoadData.
        /// </summary>
        private void RenderFile(MapModel mapModel)
        {
            if (mapModel == null || mapModel.FileType == Business.Enum.MMMapType.Folder)
            {
                return;
            }

            var skin = Data.SkinManager.GetSkinInfo(mapModel);
            if (mapModel.RootNodeModel == null)
            {
                centerPanel.mindMap.ShowLoadingHud(true);
                var fileModel = mapModel;
                // The callback runs on the worker task, so only the node conversion happens there
                // and all canvas work is marshalled.
                RequestDataBackupFileInfo(mapModel, ((cloudBackupFileInfo) =>
                {
                    var state = cloudBackupFileInfo.state;
                    if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                    {
                        List<ServerNodeModel> serverNodeModels = cloudBackupFileInfo.tnodes;
                        List<NodeModel> nodeModels = serverNodeModels.ToModelList();
                        Data.CloudDataTransMg.RebuildRelationship(new List<MapModel> {fileModel}, nodeModels);
                    }

                    // The state is checked again here because this UI-thread lambda must choose
                    // between loading the map and just hiding the hud.
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                        {
                            await centerPanel.mindMap.LoadData(mapModel, skin, DatabaseType.Cloud);
                        }
                        else
                        {
                            centerPanel.mindMap.ShowLoadingHud(false);
                        }
                    });
                }));
                return;
            }

            Application.Current.Dispatcher.Invoke(async () =>
            {
                await centerPanel.mindMap.LoadData(mapModel, skin, DatabaseType.Cloud);
            });
        }
        
        private void BackupFileListView_DataListReRequested()
        {
            CancelMapDataRequest();
            ClearMindMapCanvas();
        }

        /// <summary>
        /// Aborts the in-flight node request, if there is one, and forgets it, so a response for a
        /// map that is no longer shown is not awaited.
        /// </summary>
        private void CancelMapDataRequest()
        {
            if (httpWebRequest2 != null)
            {
                httpWebRequest2.Abort();
                httpWebRequest2 = null;
            }
        }

        private void ClearMindMapCanvas()
        {
            // Marshalled through the dispatcher so that callers on any thread can clear the
            // canvas.
            Application.Current.Dispatcher.Invoke(() =>
            {
                centerPanel.mindMap.Clear();
            });
        }

        public Boolean IsClosed
        {
            get
            {
                return isClosed;
            }
        }

        /// <summary>
        /// Resets the static flag so that ShowBackupWindow builds a fresh window next time, since a
        /// closed WPF window cannot be shown again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            isClosed = true;
            MemoryClear();
        }

        /// <summary>
        /// Creates a new window when none exists or the last one was closed, then either brings the
        /// open one forward or loads the list and shows it.
        /// </summary>
        public static void ShowBackupWindow()
        {
            if (dataBackupHistoryWindow == null || dataBackupHistoryWindow.IsClosed)
            {
                dataBackupHistoryWindow = new DataBackupHistoryWindow();
            }
            dataBackupHistoryWindow.ShowBackupHistoryList();
        }

        /// <summary>
        /// An open window is restored from minimized and activated without reloading. Otherwise the
        /// flag is cleared first, then the record list starts loading and the window is shown.
        /// </summary>
        public void ShowBackupHistoryList()
        {
            if (isClosed == false)
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                return;
            }

            isClosed = false;
            backupHistoryListView.LoadCloudDatabackupHistoryList();
            Show();
        }

        private delegate void RequestFileInfoCallback(CloudBackupFileInfo cloudBackupFileInfo);

        /// <summary>
        /// A null mapModel returns without calling back. Otherwise the work runs on a worker task:
        /// any earlier request is aborted first, so only one node fetch is in flight, and the
        /// callback receives the server result. On an exception it receives an info object with
        /// state "500" instead, so the caller hides the hud on that path too.
        /// </summary>
        private void RequestDataBackupFileInfo(MapModel mapModel, RequestFileInfoCallback callback)
        {
            if (mapModel == null)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (httpWebRequest2 != null)
                    {
                        httpWebRequest2.Abort();
                        httpWebRequest2 = null;
                    }

                    CloudBackupFileInfo cloudBackupFileInfo =
                        ServerSessionUtil.RequestDataBackupFileInfo(User.Instance, ref httpWebRequest2,
                            mapModel.Identifier);
                    callback?.Invoke(cloudBackupFileInfo);
                }
                catch (Exception e)
                {
                    Logger.LogException("请求指定备份文件节点信息时出错！", e);
                    CloudBackupFileInfo errorCloudBackupFileInfo = new CloudBackupFileInfo();
                    errorCloudBackupFileInfo.state = "500";
                    callback?.Invoke(errorCloudBackupFileInfo);
                }
            });
        }
        
        private void RestoreBackupEventInvoked(string lineId)
        {
            // Restore of a whole record: passes an empty identifier list, which RestoreCloudBackup
            // leaves out of the request.
            RestoreBackupEventInvoked(lineId, new List<string>());
        }
        
        /// <summary>
        /// If an auto-sync is running, shows the loading window with a waiting message and
        /// subscribes a one-shot handler to AutoSyncTaskComplete. That handler unsubscribes itself
        /// before restoring, so later sync completions do not restore again. Otherwise the restore
        /// starts at once.
        /// </summary>
        private void RestoreBackupEventInvoked(string lineId, List<string> identifiers)
        {
            if (Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing)
            {
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (loadingWindow == null || loadingWindow.IsClosed)
                    {
                        loadingWindow = new Other.ImportLoadingWindow();
                        loadingWindow.ShowAsynchronously();
                    }
                    loadingWindow.SetTitle("正在等待当前同步完成，请稍后...");
                });
                
                // Declared as null first so that the anonymous method can refer to itself when it
                // unsubscribes.
                Data.Sync.SyncBaseManager.SyncTaskCompleteEvent syncTaskComplete = null;
                syncTaskComplete = delegate()
                {
                    Data.Sync.FileSyncManager.GetInstance().AutoSyncTaskComplete -= syncTaskComplete;
                    
                    RestoreCloudBackup(lineId, identifiers);
                };
                Data.Sync.FileSyncManager.GetInstance().AutoSyncTaskComplete += syncTaskComplete;
                return;
            }
            
            RestoreCloudBackup(lineId, identifiers);
        }
        
        /// <summary>
        /// Sets IsAutoSyncing to true before anything else, shows the loading window, and runs the
        /// server restore on a worker task. On "200" it clears IsConflictExist and runs
        /// AutoSyncFileList. Each outcome then closes the loading window, shows a message and
        /// resets IsAutoSyncing on the UI thread. Success also publishes a refresh of the local and
        /// recycle lists and a status of 200, while a sync failure publishes its task status code.
        /// </summary>
        private void RestoreCloudBackup(string lineId,List<string> identifiers)
        {
            Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (loadingWindow == null || loadingWindow.IsClosed)
                {
                    loadingWindow = new Other.ImportLoadingWindow();
                    loadingWindow.ShowAsynchronously();
                }
                loadingWindow.SetTitle("正在恢复备份数据，请稍后...");
            });
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    CloudDataRestoreInfo cloudDataRestoreInfo = new CloudDataRestoreInfo();
                    cloudDataRestoreInfo.lineId = lineId;
                    // Identifiers are added only when there are any, so a whole-record restore
                    // sends just the lineId.
                    if (identifiers != null && identifiers.Count > 0)
                    {
                        cloudDataRestoreInfo.identifiers.AddRange(identifiers);
                    }

                    string state = string.Empty;
                    string succeedTime;
                    ServerSessionUtil.RestoreCloudHistoryData(User.Instance, cloudDataRestoreInfo, ref state, out succeedTime);
                    if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            loadingWindow.SetTitle("备份数据恢复成功！请等待数据同步完成！");
                        });
                        // The conflict flag is reset before the follow-up sync starts.
                        Data.Sync.FileSyncManager.GetInstance().IsConflictExist = false;
                        Data.Sync.FileSyncManager.GetInstance().AutoSyncFileList(
                            delegate(Data.Sync.SyncSucceedResult succeedResult)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (loadingWindow != null && !loadingWindow.IsClosed)
                                    {
                                        loadingWindow.Close();
                                    }
                                });
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MMMessageBox.Show("备份数据恢复成功！");
                                    EventAggregatorRepository.GetInstance().eventAggregator
                                        .GetEvent<RefreshLocalAndRecycleList>().Publish(true);
                                    EventAggregatorRepository.GetInstance().eventAggregator
                                        .GetEvent<DataSyncSuccessStatusEvent>().Publish(200);
                                    Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing = false;
                                });
                            }, delegate(Data.Sync.SyncFailedResult failedResult)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (loadingWindow != null && !loadingWindow.IsClosed)
                                    {
                                        loadingWindow.Close();
                                    }
                                });
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MMMessageBox.Show("备份数据恢复失败！");
                                    EventAggregatorRepository.GetInstance().eventAggregator
                                        .GetEvent<DataSyncFailedStatusEvent>().Publish((int)failedResult.TaskStatusCode);
                                    Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing = false;
                                });
                            }, new Data.Sync.FileSyncInfo(true));
                          
                    }
                    else
                    {
                        // A state other than "200" only closes the window and reports failure; no
                        // sync is run.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (loadingWindow != null && !loadingWindow.IsClosed)
                            {
                                loadingWindow.Close();
                            }
                        });
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MMMessageBox.Show("备份数据恢复失败！");
                            Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing = false;
                        });
                    }
                }
                catch (Exception e)
                {
                    // Exception path: closes the window, logs the error, reports failure and
                    // releases the busy flag, just like a failed state.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (loadingWindow != null && !loadingWindow.IsClosed)
                        {
                            loadingWindow.Close();
                        }
                    });
                    Logger.LogException("恢复备份数据时出错！", e);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MMMessageBox.Show("备份数据恢复失败！");
                        Data.Sync.FileSyncManager.GetInstance().IsAutoSyncing = false;
                    });
                }
            });
        }

        /// <summary>
        /// Calls Win32.ClearMemory on a thread-pool task, so its callers (file selection and
        /// OnClosed) do not wait for it.
        /// </summary>
        private void MemoryClear()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Win32.ClearMemory();
            });
        }
    }
}
