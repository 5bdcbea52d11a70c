/*
 * Runs a two-way sync between local mind-map workspaces and the cloud, through one shared manager
 * object. AutoSyncFileList is the main path. On the calling thread it checks that local data is
 * loaded, that no conflict is pending and that the user is online. A worker task then fetches the
 * cloud list and deletion records, loads and filters local workspaces, compares both sides,
 * handles conflicts, downloads node content, rebuilds the merged list, and finally saves and
 * uploads. The failure paths report through the failure callback, write a sync record through
 * SyncRecordMg and reset IsAutoSyncing. Deletion records sit in one lock-guarded list shared by
 * the public add and remove methods and the sync, while RequestConfictFiles and SyncTest reuse
 * only the compare steps.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.ICloud;
using Common;
using Infrastucture;
using Infrastucture.EventNames;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 文件同步处理管理器
    /// </summary>
    public class FileSyncManager : SyncBaseManager
    {
        #region 事件
        /// <summary>
        /// Answers whether the open map view can be edited right now. GetMapViewEditState reads it
        /// on the UI thread, and a false answer makes CheckAndReplaceRenderingMap ask for a
        /// re-render. As with any multicast delegate that returns a value, only the last handler's
        /// return value is seen when several handlers are attached.
        /// </summary>
        public delegate bool CheckMapViewEditStateEvent();
        public event CheckMapViewEditStateEvent CheckEditStateEvent = null;
        #endregion
        #region  回调委托
        /// <summary>
        /// Receives, in this order, the reordered merged workspace list, the maps to push to the
        /// knowledge library, and the re-render, cloud-update and chosen-file flags. The success
        /// branch of AutoSyncFileList builds that SyncSucceedResult.
        /// </summary>
        public delegate void SyncSucceedCallback(SyncSucceedResult syncSucceedResult);
        /// <summary>
        /// Receives the status code and the user-facing message for every refused or failed run.
        /// Some call sites also pass a boolean: the first offline refusal passes false and the
        /// expired-login case passes true.
        /// </summary>
        public delegate void SyncFailedCallback(SyncFailedResult syncFailedResult);
        public delegate void FileSyncProgressCallback(double progress);
        /// <summary>
        /// Used only by RequestConfictFiles. The dictionary pairs each conflicting map with its
        /// counterpart. It is null whenever the status is anything but Success, so callers must
        /// check the status before reading it.
        /// </summary>
        public delegate void ConflictRequestCallBack(Dictionary<MapModel, MapModel> conflictMaps, TaskStatusCode taskStatusCode);
        #endregion

        #region 字段
        /// <summary>
        /// Created on the first GetInstance call. Because the constructor is private, GetInstance
        /// is the only way to obtain a FileSyncManager.
        /// </summary>
        private static FileSyncManager _instance;

        /// <summary>
        /// Static lock object for WorkspaceDelRecords. AddDeleteWorkspace and RemoveDeletWorkspace
        /// take it, as do the refresh of cloud records during a sync and
        /// IsWorkspaceDeletedInCloudOrLocal, so no reader sees the list half-changed.
        /// </summary>
        private static object locker = new object();


        /// <summary>
        /// Stays empty until the first successful AutoSyncFileList run. The setter is private, and
        /// only the two success branches of the sync write to it.
        /// </summary>
        public string AutoSyncCode { get; private set; } = string.Empty;


        //记录一下上次已经上传的知识库map
        public MapModel preUploadKnowledgeMap;

        /// <summary>
        /// Mixes two kinds of record in one list. DelType.Workspace entries are fetched from the
        /// cloud and replaced on each sync, and DelType.WorkspaceRecord entries are queued locally
        /// by AddDeleteWorkspace. Each record carries an identifier and an upload time, and
        /// IsWorkspaceDeletedInCloudOrLocal weighs that time against a workspace's own upload time.
        /// Read or change it only while holding locker.
        /// </summary>
        private List<WorkspaceDelRecord> WorkspaceDelRecords = new List<WorkspaceDelRecord>();
        /// <summary>
        /// Set only by its initializer. When true, the sync fetches deletion records, filters both
        /// workspace lists and removes open tree nodes before comparing. When false, it keeps every
        /// workspace and takes the branch without DeleteRenderingWorkspaceIfNeed.
        /// </summary>
        private bool AutoDeleteEnabled = true;


        #endregion

        #region 构造函数

        private FileSyncManager()
        {
        }

        /// <summary>
        /// Returns the shared instance, creating it on the first call. Every later call returns
        /// that same object, so all state below (deletion records, flags, AutoSyncCode) is
        /// process-wide.
        /// </summary>
        public static FileSyncManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new FileSyncManager();
            }
            return _instance;
        }
        #endregion

        #region 公有方法


        private static readonly bool UseNewConflictMethod = true;

        /// <summary>
        /// Gate checked first by AutoSyncFileList and RequestConfictFiles; while it is false, both
        /// answer with TaskStatusCode.Disable and do nothing else. This class never sets it to
        /// true; callers do so through the public setter once local data is in memory.
        /// </summary>
        public bool LocalDataLoaded { get; set; } = false;


        /// <summary>
        /// Queues a local deletion record so the next sync can drop the matching cloud workspace.
        /// The record's time is the root file's upload time when there is a root, otherwise the
        /// workspace's own upload time.
        /// </summary>
        public void AddDeleteWorkspace(WorkSpaceModel workSpaceModel)
        {
            WorkspaceDelRecord record = new WorkspaceDelRecord();
            record.identifier = workSpaceModel.identifier;
            record.name = workSpaceModel.name;
            record.uploadTime = workSpaceModel.UploadTime;
            if (workSpaceModel.rootFileModel != null)
            {
                record.uploadTime = workSpaceModel.rootFileModel.UploadTime;
            }
            // DelType.WorkspaceRecord marks the entry as local. The cloud refresh in
            // AutoSyncFileList removes only DelType.Workspace entries, so this record survives it,
            // and IsWorkspaceDeletedInCloudOrLocal finds it when called with any deleteType other
            // than 0.
            record.delType = DelType.WorkspaceRecord;
            // On the UI thread the add is pushed to a worker so the UI never waits on locker while
            // a sync holds it. As a result, the record may not be in the list yet when this method
            // returns.
            if(Common.Utils.IsMainThread())
            {
                Task.Run(() =>
                {
                    lock (locker)
                    {
                        WorkspaceDelRecords.Add(record);
                    }
                });
            }
            else
            {
                // Off the UI thread the add happens inline under the lock. The record is then in
                // the list as soon as this method returns, and the next deletion check sees it.
                lock (locker)
                {
                    WorkspaceDelRecords.Add(record);
                }
            }
        }

        /// <summary>
        /// Drops only the local (WorkspaceRecord) entries for this identifier. Cloud records are
        /// left alone. The same main-thread offload as in AddDeleteWorkspace applies.
        /// </summary>
        public void RemoveDeletWorkspace(WorkSpaceModel workSpaceModel)
        {
            if(Common.Utils.IsMainThread())
            {
                Task.Run(()=>
                {
                    lock (locker)
                    {
                        // RemoveAll with no match changes nothing, so removing a workspace that
                        // was never queued is a no-op. Every matching local entry is dropped, not
                        // just the first, so repeated AddDeleteWorkspace calls for one workspace
                        // are all undone by a single call.
                        WorkspaceDelRecords.RemoveAll((p) => p.identifier.Equals(workSpaceModel.identifier) && p.delType == DelType.WorkspaceRecord);
                    }
                });
            }else
            {
                lock (locker)
                {
                    WorkspaceDelRecords.RemoveAll((p) => p.identifier.Equals(workSpaceModel.identifier) && p.delType == DelType.WorkspaceRecord);
                }

            }
        }

        /// <summary>
        /// Copies this run's timestamps and final code into the current sync record. It must run
        /// before SaveSyncRecord2Disk.
        /// </summary>
        private void RecordSyncArgs(TaskStatusCode taskStatusCode)
        {
            // Each time field holds whatever value it had when this is called. On an early
            // failure, the stamps that this run has not reached yet keep their earlier values, so
            // the record can show only the steps the run got through.
            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().CurrentSynceRecord.SyncStartTime = FileSyncStartTime;
            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().CurrentSynceRecord.SyncFileCompareFinishedTime = FileCompareFinishedTime;
            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().CurrentSynceRecord.SyncFileUploadStartTime = DataUploadStartTime;
            // The finish time is taken at the moment of this call, so it marks when the outcome
            // was decided, just before the record is written to disk.
            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().CurrentSynceRecord.SyncFinishedTime = Utils.GetCurrentTimeStamp();
            // The status is stored as its integer value, the same number PublishSyncState
            // publishes.
            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().CurrentSynceRecord.SyncFinishedCode = (int)taskStatusCode;
        }

        /// <summary>
        /// Events are published on the UI thread, since subscribers update the sync status icon.
        /// </summary>
        public void PublishSyncState(TaskStatusCode statusCode)
        {
            //发送同步报错信息打开主界面同步状态图标的提示
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Success goes to DataSyncSuccessStatusEvent. Every other code, including Conflict
                // and Offline, goes to DataSyncFailedStatusEvent, and both carry the integer
                // status. Dispatcher.Invoke blocks the calling thread until the UI thread has
                // published, and it runs the action directly when already on the UI thread.
                if (statusCode == TaskStatusCode.Success)
                {
                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.DataSyncSuccessStatusEvent>().Publish((int)statusCode);
                }
                else
                {
                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.DataSyncFailedStatusEvent>().Publish((int)statusCode);
                }
            });
        }
        /// <summary>
        /// 同步文件列表
        /// </summary>
        public void AutoSyncFileList(SyncSucceedCallback syncSucceed, SyncFailedCallback syncFailed, FileSyncInfo syncInfo)
        {

            // One variable shared by every branch for the user-facing text handed to
            // SyncFailedResult. The nested lambdas capture and overwrite this same variable
            // instead of declaring their own.
            string errorMessage = "";
            // Captured before the worker starts. Its only use is to decide whether to show the
            // "all files are up to date" box when nothing needed syncing, so automatic runs with
            // no changes stay silent.
            bool syncByHand = syncInfo.IsSyncByHand;

            // The sync is refused until local data has loaded and any earlier conflict has been
            // resolved. Both cases return before IsAutoSyncing is set.
            if (!LocalDataLoaded)
            {
                errorMessage = "本地数据未加载完成，暂时无法同步!";
                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Disable, errorMessage);
                syncFailed?.Invoke(failedArgs);
                return;
            }
            if (IsConflictExist)
            {
                errorMessage = "文件冲突未解决，暂时无法同步!";
                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.ConflictNotHandled, errorMessage);
                syncFailed?.Invoke(failedArgs);
                return;
            }

            // Set only after both refusals above, so a refused call never touches the flag.
            IsAutoSyncing = true;
            // Starts false on each run. Only CheckAndReplaceRenderingMap sets it to true during
            // the run, and the success callback receives whatever value it ends with.
            NeedReRenderMap = false;
            InitSyncTime();

            try
            {
                // If reading User.Instance throws here, the outer catch at the end of this method
                // reports Exception and resets IsAutoSyncing.
                bool isOnline = Business.User.Instance.isOnline;
                if (!isOnline)
                {
                    // Unlike the two refusals above, the offline exit writes a sync record,
                    // because the run has already started and its timestamps were initialised.
                    RecordSyncArgs(TaskStatusCode.Offline);
                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                    errorMessage = "用户已退出登录，请登录后重试！";
                    SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Offline, errorMessage, false);
                    syncFailed?.Invoke(failedArgs);
                    IsAutoSyncing = false;
                    return;
                }
                // Task.Run returns at once, so AutoSyncFileList returns before any network work is
                // done. Results arrive only through the callbacks, which can therefore run on a
                // thread other than the caller's. UI work inside them goes through the dispatcher,
                // as the message box further down does.
                Task.Run(() =>
                {
                    // Collects every decision of the compare step: maps and workspaces to save,
                    // maps and workspaces to upload, conflict pairs and CloudUpdateExist. The same
                    // object is then handed to conflict handling, node download, rebuild and
                    // SaveAndUpload.
                    SyncCompareResultModel compareResultModel = new SyncCompareResultModel();
                    // The caller's mode decides what conflicts do: Manual conflicts stop the run,
                    // while the other modes resolve them and carry on.
                    compareResultModel.ConflictHandleType = syncInfo.ConflictHandleType;
                    // Filled only after the rebuild, with the union of saved and uploaded maps, to
                    // decide which tree nodes get marks and whether the run changed anything.
                    List<MapModel> needSyncModels = new List<MapModel>();
                    // Collects every node whose sync mark was made visible, both here and in
                    // InitFileTreeNodes, so each exit can hide exactly those marks again.
                    List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();

                    try
                    {
                        List<FileTreeNode> treeNodes = new List<FileTreeNode>();
                        // GetAllModifyStateNode supplies the nodes with local changes. The filter
                        // below keeps only those whose ModifyPriority ranks above None, so nodes
                        // that only appear in that list with priority None are not marked.
                        treeNodes = this.FileMgr.GetAllModifyStateNode();
                        if (treeNodes.Any())
                        {
                            foreach (FileTreeNode treeNode in treeNodes)
                            {
                                // Nodes are marked as syncing before the cloud request. Every exit
                                // path below must collapse the marks again, or the icons stay
                                // visible.
                                if((int)(treeNode.MapModel.ModifyPriority)>(int)(ModifyPriority.None))
                                {
                                    needSyncTreeNodes.Add(treeNode);

                                }
                            }
                        }
                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Visible);

                        //1,请求云端文件列表
                        RequestCloudFileList(out List<WorkSpaceModel> cloudWorkspaces, out List<MapModel> cloudMaps, out DataRequestResult dataRequestResult);

                        // The state is compared as a string, and only exactly "200" lets the run
                        // continue.
                        string rmState = dataRequestResult.State;
                        if (!rmState.Equals("200"))
                        {
                            SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                            // States 204, 205 and 206 are treated as an expired login and reported
                            // with the re-login flag set. Every other non-200 state is treated as
                            // a plain request failure.
                            if (rmState.Equals("204") || rmState.Equals("205") || rmState.Equals("206"))
                            {
                                RecordSyncArgs(TaskStatusCode.InvalidToken);
                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                errorMessage = "登录信息失效，请重新登录！";
                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.InvalidToken, errorMessage, true);
                                syncFailed?.Invoke(failedArgs);
                            }
                            else
                            {
                                RecordSyncArgs(TaskStatusCode.FailRequestData);
                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                errorMessage = "获取云端数据时失败，请稍后再试！";
                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.FailRequestData, errorMessage);
                                syncFailed?.Invoke(failedArgs);
                            }
                            IsAutoSyncing = false;
                            return;
                        }
                        // The cloud list goes into the sync record before any deletion filtering,
                        // so the record shows the workspaces exactly as the cloud returned them.
                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().RecordWorkspaces(cloudWorkspaces, MindNetForWPF.Data.SyncVisualization.WorkspaceListRecordType.Cloud);

                        if(AutoDeleteEnabled)
                        {
                            // resultCode starts empty and is filled through the ref argument. A
                            // null or empty code is handled the same way as an error code, which
                            // ends the run as FailRequestDel.
                            string resultCode = string.Empty;
                            WorkspaceDelInfo workspaceDelInfo = MindNetCommon.ServerSessionUtil.RequestCloudWorkspaceDelRecords(
                            Business.User.Instance, ref resultCode);

                            // A failed fetch of deletion records aborts the whole sync rather than
                            // comparing without them, so no workspace deleted elsewhere gets
                            // re-uploaded or re-downloaded by mistake.
                            if (!string.IsNullOrEmpty(resultCode) && resultCode.Equals("200"))
                            {
                                List<WorkspaceDelRecord> tempRecords = null;
                                // Cloud records are replaced wholesale on each run, but locally
                                // queued WorkspaceRecord entries are kept so pending local
                                // deletions survive the refresh.
                                lock(locker)
                                {
                                    // A null data list would make AddRange throw
                                    // ArgumentNullException. That exception happens inside the
                                    // worker's try block, so it is reported as Exception.
                                    tempRecords = workspaceDelInfo.data;
                                    WorkspaceDelRecords.RemoveAll((p) => p.delType == DelType.Workspace) ;
                                    WorkspaceDelRecords.AddRange(tempRecords);
                                }

                            }
                            else
                            {
                                SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                                RecordSyncArgs(TaskStatusCode.FailRequestDel);
                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                errorMessage = "获取云端删除项目列表时出错！";
                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.FailRequestDel, errorMessage);
                                syncFailed?.Invoke(failedArgs);
                                IsAutoSyncing = false;
                                return;
                            }

                        }


                        WorkSpaceRepository workspaceRepository = new WorkSpaceRepository();
                        MapRepository mapRepository = new MapRepository();


                        // The start time is stamped only now, after the cloud list and the
                        // deletion records have arrived. CheckAndReplaceRenderingMap compares the
                        // open map's modify time with it, so edits made during those network
                        // requests count as made before the sync and can be merged.
                        FileSyncStartTime = Utils.GetCurrentTimeStamp();


                        //2,请求本地文件列表
                        List<WorkSpaceModel> localWorkspaces = new List<WorkSpaceModel>();
                        List<MapModel> localMaps = new List<MapModel>();

                        try
                        {
                            // A null result ends the run as NoLocalData. An empty list is not an
                            // error: the run continues with no local workspaces, and the compare
                            // downloads every cloud workspace that has no local deletion record.
                            List<WorkSpaceModel> localWorkspaceModels = ORMDataManager.GetInstance().GetWorkspaceModels(true);
                            if(localWorkspaceModels == null)
                            {
                                SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                                RecordSyncArgs(TaskStatusCode.NoLocalData);
                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                errorMessage = "自动同步出错！";
                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.NoLocalData, errorMessage);
                                syncFailed?.Invoke(failedArgs);
                                IsAutoSyncing = false;
                                return;
                            }

                            // Recorded before filtering, like the cloud list, so the sync record
                            // keeps the full local set including workspaces skipped below.
                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().RecordWorkspaces(localWorkspaceModels, MindNetForWPF.Data.SyncVisualization.WorkspaceListRecordType.Local);
                            //去除被标记为删除的数据
                            if (localWorkspaceModels != null && localWorkspaceModels.Count > 0)
                            {
                                localWorkspaces = new List<WorkSpaceModel>();
                                foreach (WorkSpaceModel workSpaceModel in localWorkspaceModels)
                                {
                                    if(AutoDeleteEnabled)
                                    {
                                        // Local workspaces with a newer cloud deletion record are
                                        // left out of the comparison, so they are neither uploaded
                                        // nor kept in the synced list.
                                        bool isDeletedInCloud = IsWorkspaceDeletedInCloudOrLocal(workSpaceModel, 0);

                                        // deleteType 0 checks the records fetched from the cloud.
                                        // Because the test is at-or-after, a record whose time
                                        // equals the local upload time also hides the workspace.
                                        // Its open tree node is then removed by
                                        // DeleteRenderingWorkspaceIfNeed, which repeats the same
                                        // check.
                                        if (isDeletedInCloud)
                                        {
                                            continue;
                                        }
                                    }
                                    localWorkspaces.Add(workSpaceModel);
                                }
                            }

                            //去除被标记为删除的云端工作空间
                            if (cloudWorkspaces != null && cloudWorkspaces.Count > 0)
                            {
                                List<WorkSpaceModel> temp = new List<WorkSpaceModel>();

                                foreach (WorkSpaceModel workSpaceModel in cloudWorkspaces)
                                {
                                    if(AutoDeleteEnabled)
                                    {
                                        // Cloud workspaces that this client deleted locally are
                                        // deleted on the cloud and left out of the comparison, so
                                        // they are not downloaded again.
                                        bool isDeletedInCloud = IsWorkspaceDeletedInCloudOrLocal(workSpaceModel, 1);
                                        if (isDeletedInCloud)
                                        {
                                            // The second argument is passed as false, and the
                                            // outcome is not checked here. The workspace is left
                                            // out of this run whatever the cloud call does.
                                            DeleteWorkSpaceFromCloud(workSpaceModel.identifier, false);
                                           
                                            continue;
                                        }
                                    }
                                    temp.Add(workSpaceModel);
                                }
                                // The filtered copy replaces cloudWorkspaces, so the compare and
                                // the rebuild never see the skipped workspaces.
                                cloudWorkspaces = temp;
                            }


                            // With auto-delete on, the comparison runs only after the deletion of
                            // open tree nodes has finished, inside the callback. The else branch
                            // below runs the same steps directly.
                            int localModelsCount = localWorkspaces.Count;
                            if(AutoDeleteEnabled)
                            {
                                localModelsCount = localWorkspaces.Count;
                                //校验是否需要删除当前内存中的文件
                                DeleteRenderingWorkspaceIfNeed((finished) =>
                                {
                                    // The finished flag is ignored, so the compare and everything
                                    // after it run whether or not the removal of open tree nodes
                                    // succeeded.
                                    localMaps = new List<MapModel>();
                                    //3,比对文件列表，得到哪些文件需要下载，哪些文件需要上传到云端，哪些文件冲突
                                    lock (localMaps)
                                    {
                                        foreach (WorkSpaceModel workSpaceModel in localWorkspaces)
                                        {
                                            if (workSpaceModel.rootFileModel != null)
                                            {
                                                localMaps.AddRange(workSpaceModel.rootFileModel.GetAllMapModel());
                                            }
                                        }
                                    }

                                    // After this call localWorkspaces also holds the cloud-only
                                    // workspaces queued for download. That merged list is what the
                                    // rebuild works on and what the success callback returns.
                                    CompareLocalAndCloudWorkspaces(localWorkspaces, cloudWorkspaces, compareResultModel);

                                    // Test data is recorded only when something would be saved,
                                    // uploaded or is in conflict, so a run with no changes writes
                                    // nothing there.
                                    if (compareResultModel.NeedSaveMaps.Count > 0 || compareResultModel.NeedUploadMaps.Count > 0 || compareResultModel.ConflictMaps.Count>0)
                                    {
                                        //记录测试信息
                                        MindNetForWPF.Data.SyncTest.SyncTestUtil.RecordTestData(localWorkspaces, cloudWorkspaces);
                                    }
                                    // The compare is stamped as finished before conflict handling,
                                    // so the record separates compare time from download and save
                                    // time.
                                    FileCompareFinishedTime = Utils.GetCurrentTimeStamp();

                                    // The record lists NeedUploadMaps as local changes and
                                    // NeedSaveMaps as cloud changes, as they stand before conflict
                                    // handling adjusts the lists.
                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().UpdateLocalModifyFiles(compareResultModel.NeedUploadMaps);
                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().UpdateCloudModifyFiles(compareResultModel.NeedSaveMaps);


                                    if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
                                    {
                                        if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.Manual)
                                        {
                                            // The loop iterates over a copy because it removes
                                            // entries from ConflictMaps; removing from the
                                            // dictionary being enumerated would throw.
                                            Dictionary<MapModel,MapModel> tempConflictFileDic = new Dictionary<MapModel,MapModel>(compareResultModel.ConflictMaps);
                                            foreach (KeyValuePair<MapModel, MapModel> kvp in tempConflictFileDic)
                                            {
                                                bool success = FileSyncConflictHandler.SetFileConflictState(kvp.Key, kvp.Value, compareResultModel);
                                                // A pair whose conflict state cannot be set is
                                                // dropped. If none remain, the sync carries on as if
                                                // there were no conflict.
                                                if (!success)
                                                {
                                                    compareResultModel.ConflictMaps.Remove(kvp.Key);
                                                }
                                            }
                                            if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
                                            {
                                                // SetConflictFileState is given the workspaces
                                                // currently rendered, not the merged list, so the
                                                // open file tree shows which files are in conflict.
                                                SyncDataRebuilder.SetConflictFileState(GetRenderingWorkspaces(), compareResultModel);

                                                SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                                                RecordSyncArgs(TaskStatusCode.Conflict);
                                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                errorMessage = "同步内容冲突！";
                                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Conflict, errorMessage);
                                                syncFailed?.Invoke(failedArgs);

                                                // IsConflictExist blocks every later
                                                // AutoSyncFileList call until a successful run
                                                // clears it.
                                                IsConflictExist = true;
                                                IsAutoSyncing = false;

                                                return;
                                            }
                                        }
                                        else if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.UseLocal)
                                        {
                                            //以本地为准
                                            FileSyncConflictHandler.HandleConflictWithHandleTypeLocal2(compareResultModel);
                                        }
                                        else
                                        {
                                            // Any handle type other than Manual and UseLocal ends
                                            // up here, including any value added to the enum
                                            // later.
                                            FileSyncConflictHandler.HandleConflictWithHandleTypeCloud2(compareResultModel);
                                        }

                                    }
                                    //4,请求冲突文件节点内容
                                    RequestNodesForMaps(compareResultModel, (code) =>
                                    {
                                        // RequestNodesForMaps reports Success at once when there
                                        // is nothing to download, so this branch also runs for
                                        // syncs with only local changes or none at all.
                                        if (code == TaskStatusCode.Success)
                                        {
                                            //5,数据重组
                                            SyncDataRebuilder.RebuildSyncedFiles(localWorkspaces, cloudWorkspaces, compareResultModel,RenderingMap);

                                            //重新给 WorkspaceRenderingModel赋值
                                            CompareRenderingWorkspacesWithSyncedWorkspaces(GetRenderingWorkspaces(), localWorkspaces, compareResultModel);

                                            // Runs only when something came from the cloud. It can
                                            // set NeedReRenderMap or copy the downloaded data into
                                            // the open map object.
                                            if (compareResultModel.CloudUpdateExist)
                                            {
                                                CheckAndReplaceRenderingMap(localWorkspaces, compareResultModel);
                                            }

                                            // The upload phase is timed from here, so it covers
                                            // the save of downloads as well as the upload itself.
                                            DataUploadStartTime = Utils.GetCurrentTimeStamp();

                                            // The account is checked again after the rebuild. If
                                            // the user logged out, or the cloud answered for a
                                            // different email, the run stops before anything is
                                            // saved or uploaded. An empty email from the server
                                            // skips the email comparison.
                                            string userEmail = dataRequestResult?.UserEmail;
                                            if (Business.User.Instance == null || !Business.User.Instance.isOnline || (!string.IsNullOrEmpty(userEmail) && Business.User.Instance.Email != userEmail))
                                            {
                                                RecordSyncArgs(TaskStatusCode.Offline);
                                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                errorMessage = "用户已退出登录，请登录后重试！";
                                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Offline, errorMessage);
                                                syncFailed?.Invoke(failedArgs);
                                                IsAutoSyncing = false;
                                                return;
                                            }

                                            // Downloads are added before uploads. For a map
                                            // present in both lists, Distinct keeps its first
                                            // occurrence, which is the download entry.
                                            needSyncModels.AddRange(compareResultModel.NeedSaveMaps);
                                            needSyncModels.AddRange(compareResultModel.NeedUploadMaps);
                                            // A map can be both downloaded and uploaded;
                                            // MapComparer collapses such duplicates so each tree
                                            // node is marked only once.
                                            needSyncModels = needSyncModels.Distinct(new MapComparer()).ToList();


                                            // InitFileTreeNodes marks the nodes for these maps too
                                            // and returns them, so they are hidden along with the
                                            // earlier ones. A node marked at the start can appear
                                            // twice in the list; setting its visibility twice has
                                            // no further effect.
                                            needSyncTreeNodes.AddRange(InitFileTreeNodes(needSyncModels));

                                            // ToList never returns null, so only the empty case
                                            // applies: neither side changed anything.
                                            if (needSyncModels == null || !needSyncModels.Any())
                                            {
                                                if (syncByHand)
                                                {
                                                    // Only manual runs show this box. The run still goes
                                                    // on to SaveAndUpload, which reports Success without
                                                    // an upload request when both upload lists are
                                                    // empty.
                                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                                    {
                                                        MindNetCommon.FormAndCtrls.MMMessageBox.Show("所有文件已是最新版本！");
                                                    });
                                                }
                                            }
                                            if (compareResultModel.CloudUpdateExist)
                                            {
                                                //同步本地或者知识库mmap文件内的Tag和ContentMap信息
                                                SyncDataRebuilder.UpdateSyncedMapsNodeDataAndContentMapInfo(localWorkspaces, GetRenderingWorkspaces());
                                            }

                                            // This repeats the account check right before saving,
                                            // since UpdateSyncedMapsNodeDataAndContentMapInfo may
                                            // have taken time.
                                            if (Business.User.Instance == null || !Business.User.Instance.isOnline || (!string.IsNullOrEmpty(userEmail) && Business.User.Instance.Email != userEmail))
                                            {
                                                RecordSyncArgs(TaskStatusCode.Offline);
                                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                errorMessage = "用户已退出登录，请登录后重试！";
                                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Offline, errorMessage);
                                                syncFailed?.Invoke(failedArgs);
                                                IsAutoSyncing = false;
                                                return;
                                            }

                                            //6,文件保存，并重新定义需要上传的文件列表
                                            SaveAndUpload(compareResultModel, (statusCode, tempModel, needUploadKnowledgeLibMaps, needLogin, erroMsg) =>
                                            {
                                                try
                                                {
                                                    // Of the SaveAndUpload results, only the status and
                                                    // the knowledge-library list are used. tempModel,
                                                    // needLogin and erroMsg are ignored.
                                                    if (statusCode == TaskStatusCode.Success)
                                                    {
                                                        // Distinct with WorkspaceComparer drops repeated
                                                        // workspaces from the merged list, keeping the first
                                                        // occurrence of each.
                                                        localWorkspaces = localWorkspaces.Distinct(new WorkspaceComparer()).ToList();

                                                        // Maps saved from the recycle list tell the caller
                                                        // that the chosen file may need refreshing.
                                                        bool needUpdateChosenFile = compareResultModel.NeedSaveRecycleMaps.Count > 0 ? true : false;
                                                        //如果云端有更新，则直接使用已经被替换的文件塞回容器
                                                        //如果本地有更新，则使用本地文件进行替换
                                                        if (!compareResultModel.CloudUpdateExist)
                                                        {
                                                            UpdateSyncedFilesInfo(compareResultModel.NeedUploadMaps, compareResultModel.NeedUploadWorkspaces, GetRenderingWorkspaces());
                                                        }


                                                        // A new ordered list is returned so the main window
                                                        // sees a changed collection and refreshes it.
                                                        localWorkspaces = ReorderWorkspaceList(localWorkspaces);
                                                        // The record is finished and saved before the
                                                        // success callback runs, so anything reading the
                                                        // sync record from that callback sees this run's
                                                        // result.
                                                        RecordSyncArgs(statusCode);
                                                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().RecordWorkspaces(localWorkspaces, MindNetForWPF.Data.SyncVisualization.WorkspaceListRecordType.Synced);
                                                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                        // The third argument is the value
                                                        // CheckAndReplaceRenderingMap left, or false when it
                                                        // did not run because the cloud had no update.
                                                        SyncSucceedResult succeedArgs = new SyncSucceedResult(localWorkspaces, needUploadKnowledgeLibMaps, NeedReRenderMap, compareResultModel.CloudUpdateExist, needUpdateChosenFile);
                                                        syncSucceed?.Invoke(succeedArgs);

                                                        IsConflictExist = false;

                                                        // A new code is issued on every successful run, so
                                                        // listeners can tell that a fresh sync result
                                                        // exists.
                                                        AutoSyncCode = Guid.NewGuid().ToString();
                                                        // Marks are hidden only after the callback returns,
                                                        // so the icons stay visible while the caller handles
                                                        // the new list.
                                                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                                       
                                                    }
                                                    else
                                                    {
                                                        // A failed save or upload reports SaveAndUpload's
                                                        // own code: DataUploadFail, Exception, or whatever
                                                        // status the local save returned.
                                                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                                        RecordSyncArgs(statusCode);
                                                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                        errorMessage = "自动同步失败！数据保存或上传失败！";
                                                        SyncFailedResult failedArgs = new SyncFailedResult(statusCode, errorMessage);
                                                        syncFailed.Invoke(failedArgs);
                                                        IsAutoSyncing = false;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // This catch also covers exceptions thrown by the
                                                    // success callback itself. A subscriber that throws
                                                    // is therefore reported through syncFailed as
                                                    // Exception, even though syncSucceed was already
                                                    // called.
                                                    SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                                    RecordSyncArgs(TaskStatusCode.Exception);
                                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                    errorMessage = "自动同步出错！";
                                                    SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Exception, errorMessage);
                                                    syncFailed?.Invoke(failedArgs);

                                                    Logger.LogException("自动同步失败！", ex);
                                                    IsAutoSyncing = false;
                                                }
                                            });

                                        }
                                        else
                                        {
                                            // Any code other than Success from the node download
                                            // lands here. Only Conflict gets its own message and
                                            // marks the conflict files in the open workspaces;
                                            // every other code is logged as a failure to build the
                                            // file list relations.
                                            errorMessage = "自动同步失败！";

                                            if (code == TaskStatusCode.Conflict)
                                            {
                                                errorMessage = "同步内容冲突！";
                                                SyncDataRebuilder.SetConflictFileState(GetRenderingWorkspaces(), compareResultModel);
                                            }

                                            SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                            RecordSyncArgs(code);
                                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);
                                            SyncFailedResult failedArgs = new SyncFailedResult(code, errorMessage);
                                            syncFailed?.Invoke(failedArgs);
                                            if (code == TaskStatusCode.Conflict)
                                            {
                                                Logger.LogInfo("自动同步失败！发现冲突数据", null);
                                            }
                                            else
                                            {
                                                Logger.LogInfo("自动同步失败！文件列表关系组建失败", null);
                                            }
                                            IsAutoSyncing = false;
                                        }
                                    });

                                });
                            }
                            else
                            {
                                // This is the same pipeline as the auto-delete branch, minus the
                                // removal of open tree nodes.
                                localMaps = new List<MapModel>();
                                //3,比对文件列表，得到哪些文件需要下载，哪些文件需要上传到云端，哪些文件冲突
                                lock (localMaps)
                                {
                                    foreach (WorkSpaceModel workSpaceModel in localWorkspaces)
                                    {
                                        if (workSpaceModel.rootFileModel != null)
                                        {
                                            localMaps.AddRange(workSpaceModel.rootFileModel.GetAllMapModel());
                                        }
                                    }
                                }

                                // In this branch the compare and all later steps run straight away
                                // on the worker, because there is no deletion callback to wait
                                // for.
                                CompareLocalAndCloudWorkspaces(localWorkspaces, cloudWorkspaces, compareResultModel);

                                if (compareResultModel.NeedSaveMaps.Count > 0 || compareResultModel.NeedUploadMaps.Count > 0 || compareResultModel.ConflictMaps.Count > 0)
                                {
                                    //记录测试信息
                                    MindNetForWPF.Data.SyncTest.SyncTestUtil.RecordTestData(localWorkspaces, cloudWorkspaces);
                                }
                                FileCompareFinishedTime = Utils.GetCurrentTimeStamp();

                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().UpdateLocalModifyFiles(compareResultModel.NeedUploadMaps);
                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().UpdateCloudModifyFiles(compareResultModel.NeedSaveMaps);


                                if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
                                {
                                    if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.Manual)
                                    {
                                        // Copied first, as in the other branch, because pairs
                                        // whose conflict state cannot be set are removed from the
                                        // dictionary inside the loop.
                                        Dictionary<MapModel, MapModel> tempConflictFileDic = new Dictionary<MapModel, MapModel>(compareResultModel.ConflictMaps);
                                        foreach (KeyValuePair<MapModel, MapModel> kvp in tempConflictFileDic)
                                        {
                                            bool success = FileSyncConflictHandler.SetFileConflictState(kvp.Key, kvp.Value, compareResultModel);
                                            if (!success)
                                            {
                                                compareResultModel.ConflictMaps.Remove(kvp.Key);
                                            }
                                        }
                                        if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
                                        {
                                            SyncDataRebuilder.SetConflictFileState(GetRenderingWorkspaces(), compareResultModel);

                                            SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                                            RecordSyncArgs(TaskStatusCode.Conflict);
                                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                            errorMessage = "同步内容冲突！";
                                            SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Conflict, errorMessage);
                                            syncFailed?.Invoke(failedArgs);

                                            IsConflictExist = true;
                                            IsAutoSyncing = false;

                                            return;
                                        }
                                    }
                                    else if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.UseLocal)
                                    {
                                        //以本地为准
                                        FileSyncConflictHandler.HandleConflictWithHandleTypeLocal2(compareResultModel);
                                    }
                                    else
                                    {
                                        FileSyncConflictHandler.HandleConflictWithHandleTypeCloud2(compareResultModel);
                                    }
                                }
                                //4,请求冲突文件节点内容
                                RequestNodesForMaps(compareResultModel, (code) =>
                                {
                                    if (code == TaskStatusCode.Success)
                                    {
                                        //5,数据重组
                                        SyncDataRebuilder.RebuildSyncedFiles(localWorkspaces, cloudWorkspaces, compareResultModel,RenderingMap);

                                        //重新给 WorkspaceRenderingModel赋值
                                        CompareRenderingWorkspacesWithSyncedWorkspaces(GetRenderingWorkspaces(), localWorkspaces, compareResultModel);

                                        if (compareResultModel.CloudUpdateExist)
                                        {
                                            CheckAndReplaceRenderingMap(localWorkspaces, compareResultModel);
                                        }

                                        DataUploadStartTime = Utils.GetCurrentTimeStamp();

                                        // userEmail comes from the cloud list response fetched at
                                        // the start of this run. An account change since then
                                        // stops the run before anything is written.
                                        string userEmail = dataRequestResult?.UserEmail;
                                        if (Business.User.Instance == null || !Business.User.Instance.isOnline || (!string.IsNullOrEmpty(userEmail) && Business.User.Instance.Email != userEmail))
                                        {
                                            RecordSyncArgs(TaskStatusCode.Offline);
                                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                            errorMessage = "用户已退出登录，请登录后重试！";
                                            SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Offline, errorMessage);
                                            syncFailed?.Invoke(failedArgs);
                                            IsAutoSyncing = false;
                                            return;
                                        }

                                        needSyncModels.AddRange(compareResultModel.NeedSaveMaps);
                                        needSyncModels.AddRange(compareResultModel.NeedUploadMaps);
                                        needSyncModels = needSyncModels.Distinct(new MapComparer()).ToList();

                                        needSyncTreeNodes.AddRange(InitFileTreeNodes(needSyncModels));

                                        if (needSyncModels == null || !needSyncModels.Any())
                                        {
                                            if (syncByHand)
                                            {
                                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    MindNetCommon.FormAndCtrls.MMMessageBox.Show("所有文件已是最新版本！");
                                                });
                                            }
                                        }
                                        if (compareResultModel.CloudUpdateExist)
                                        {
                                            //同步本地或者知识库mmap文件内的Tag和ContentMap信息
                                            SyncDataRebuilder.UpdateSyncedMapsNodeDataAndContentMapInfo(localWorkspaces, GetRenderingWorkspaces());
                                        }

                                        // Second account check, made after the content-map update
                                        // and just before SaveAndUpload writes anything.
                                        if (Business.User.Instance == null || !Business.User.Instance.isOnline || (!string.IsNullOrEmpty(userEmail) && Business.User.Instance.Email != userEmail))
                                        {
                                            RecordSyncArgs(TaskStatusCode.Offline);
                                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                            errorMessage = "用户已退出登录，请登录后重试！";
                                            SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Offline, errorMessage);
                                            syncFailed?.Invoke(failedArgs);
                                            IsAutoSyncing = false;
                                            return;
                                        }
                                        //6,文件保存，并重新定义需要上传的文件列表
                                        SaveAndUpload(compareResultModel, (statusCode, tempModel, needUploadKnowledgeLibMaps, needLogin, erroMsg) =>
                                        {
                                            try
                                            {
                                                if (statusCode == TaskStatusCode.Success)
                                                {
                                                    // Repeated workspaces are dropped here too, keeping
                                                    // the first occurrence, before the list is reordered
                                                    // and returned.
                                                    localWorkspaces = localWorkspaces.Distinct(new WorkspaceComparer()).ToList();

                                                    bool needUpdateChosenFile = compareResultModel.NeedSaveRecycleMaps.Count > 0 ? true : false;
                                                    //如果云端有更新，则直接使用已经被替换的文件塞回容器
                                                    //如果本地有更新，则使用本地文件进行替换
                                                    if (!compareResultModel.CloudUpdateExist)
                                                    {
                                                        UpdateSyncedFilesInfo(compareResultModel.NeedUploadMaps, compareResultModel.NeedUploadWorkspaces, GetRenderingWorkspaces());
                                                    }


                                                    localWorkspaces = ReorderWorkspaceList(localWorkspaces);
                                                    RecordSyncArgs(statusCode);
                                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().RecordWorkspaces(localWorkspaces, MindNetForWPF.Data.SyncVisualization.WorkspaceListRecordType.Synced);
                                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                    SyncSucceedResult succeedArgs = new SyncSucceedResult(localWorkspaces, needUploadKnowledgeLibMaps, NeedReRenderMap, compareResultModel.CloudUpdateExist, needUpdateChosenFile);
                                                    syncSucceed?.Invoke(succeedArgs);

                                                    IsConflictExist = false;

                                                    AutoSyncCode = Guid.NewGuid().ToString();
                                                    SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                                                }
                                                else
                                                {
                                                    SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                                    RecordSyncArgs(statusCode);
                                                    MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                    errorMessage = "自动同步失败！数据保存或上传失败！";
                                                    SyncFailedResult failedArgs = new SyncFailedResult(statusCode, errorMessage);
                                                    syncFailed.Invoke(failedArgs);
                                                    IsAutoSyncing = false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                                RecordSyncArgs(TaskStatusCode.Exception);
                                                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                                                errorMessage = "自动同步出错！";
                                                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Exception, errorMessage);
                                                syncFailed?.Invoke(failedArgs);

                                                Logger.LogException("自动同步失败！", ex);
                                                IsAutoSyncing = false;
                                            }
                                        });

                                    }
                                    else
                                    {
                                        errorMessage = "自动同步失败！";

                                        if (code == TaskStatusCode.Conflict)
                                        {
                                            errorMessage = "同步内容冲突！";
                                            SyncDataRebuilder.SetConflictFileState(GetRenderingWorkspaces(), compareResultModel);
                                        }

                                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                                        RecordSyncArgs(code);
                                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);
                                        SyncFailedResult failedArgs = new SyncFailedResult(code, errorMessage);
                                        syncFailed?.Invoke(failedArgs);
                                        if (code == TaskStatusCode.Conflict)
                                        {
                                            Logger.LogInfo("自动同步失败！发现冲突数据", null);
                                        }
                                        else
                                        {
                                            Logger.LogInfo("自动同步失败！文件列表关系组建失败", null);
                                        }
                                        IsAutoSyncing = false;
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers the local load, the filtering and every step that throws
                            // synchronously on this worker. Exceptions raised on other threads by
                            // asynchronous callbacks never reach it.
                            SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                            RecordSyncArgs(TaskStatusCode.Exception);
                            MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                            // No message text is passed here, unlike the other failure results.
                            SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Exception);
                            syncFailed?.Invoke(failedArgs);

                            Logger.LogException("自动同步中出错！", ex);
                            IsAutoSyncing = false;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Catches failures in the cloud list and deletion-record requests and in
                        // marking the nodes, which happen before the inner try. It reports them
                        // the same way as the inner catch.
                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);
                        RecordSyncArgs(TaskStatusCode.Exception);
                        MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);
                        SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Exception);
                        syncFailed?.Invoke(failedArgs);

                        Logger.LogException("自动同步中出错！", ex);
                        IsAutoSyncing = false;
                    }
                });
            }
            catch (Exception ex)
            {
                // Only exceptions raised on the calling thread land here, such as reading
                // User.Instance or starting the task. The worker handles its own exceptions.
                RecordSyncArgs(TaskStatusCode.Exception);
                MindNetForWPF.Data.SyncVisualization.SyncRecordMg.GetInstance().SaveSyncRecord2Disk(true);

                SyncFailedResult failedArgs = new SyncFailedResult(TaskStatusCode.Exception);
                syncFailed?.Invoke(failedArgs);
                Logger.LogException("自动同步中出错！", ex);
                IsAutoSyncing = false;
            }
        }
        #region Helper
        /// <summary>
        /// Only maps with a priority above Normal get a visible sync mark. Null maps and maps with
        /// no tree node are skipped.
        /// </summary>
        private List<FileTreeNode> InitFileTreeNodes(List<MapModel> needSyncModels)
        {
            // Returns an empty list for empty input without touching any mark. Otherwise it
            // returns exactly the nodes it marked, so the caller can hide them later.
            List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();
            if(needSyncModels.Any())
            {
                needSyncModels.ForEach((mapmodel)=>
                {
                    if(mapmodel!=null)
                    {
                        FileTreeNode target = FileMgr.GetTreeNode(mapmodel.Identifier);
                        // Priority is read from the tree node's own MapModel, not from the synced
                        // map passed in. A node whose object has priority None stays unmarked even
                        // if the synced copy of that map changed.
                        if (target != null && (int)(target.MapModel.ModifyPriority) > (int)(ModifyPriority.None))
                        {
                            needSyncTreeNodes.Add(target);
                        }
                    }
                });
                SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Visible);

            }
            return needSyncTreeNodes;
        }
        #endregion
        /// <summary>
        /// Fetches the cloud list and compares it to get the current conflict pairs, without saving
        /// or uploading. The callback gets null plus a status on any failure, and the ConflictMaps
        /// dictionary on success.
        /// </summary>
        public void RequestConfictFiles(ConflictRequestCallBack callBack)
        {
            // Unlike AutoSyncFileList, there is no IsConflictExist check here, so this runs even
            // while a manual conflict is still pending.
            if (!LocalDataLoaded)
            {
                callBack?.Invoke(null, TaskStatusCode.Disable);
                return;
            }
            // Set for the duration of the check. Each return and catch below resets it.
            IsAutoSyncing = true;
            InitSyncTime();

            try
            {
                bool isOnline = Business.User.Instance.isOnline;
                if (!isOnline)
                {
                    // Being offline is reported as InvalidToken here, not Offline as in
                    // AutoSyncFileList.
                    callBack?.Invoke(null, TaskStatusCode.InvalidToken);
                    IsAutoSyncing = false;
                    return;
                }
                Task.Run(() =>
                {
                    SyncCompareResultModel compareResultModel = new SyncCompareResultModel();

                    List<MapModel> needSyncModels = new List<MapModel>();
                    List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();

                    //1,请求云端文件列表
                    RequestCloudFileList(out List<WorkSpaceModel> cloudWorkspaces, out needSyncModels, out DataRequestResult dataRequestResult);

                    // Uses the same mapping as AutoSyncFileList: 204, 205 and 206 become
                    // InvalidToken and any other non-200 state becomes FailRequestData. No sync
                    // record is written and no marks were shown.
                    string rmState = dataRequestResult.State;
                    if (!rmState.Equals("200"))
                    {
                        SetSyncMark(needSyncTreeNodes, System.Windows.Visibility.Collapsed);

                        if (rmState.Equals("204") || rmState.Equals("205") || rmState.Equals("206"))
                        {
                            callBack?.Invoke(null, TaskStatusCode.InvalidToken);
                        }
                        else
                        {
                            callBack?.Invoke(null, TaskStatusCode.FailRequestData);
                        }
                        IsAutoSyncing = false;
                        return;
                    }


                    WorkSpaceRepository workspaceRepository = new WorkSpaceRepository();
                    MapRepository mapRepository = new MapRepository();


                    //2,请求本地文件列表
                    List<WorkSpaceModel> localWorkspaces = new List<WorkSpaceModel>();
                    List<MapModel> localMaps = new List<MapModel>();
                    List<WorkSpaceModel> localWorkspaceModels = ORMDataManager.GetInstance().GetWorkspaceModels(true);

                    if (localWorkspaceModels == null)
                    {
                        callBack?.Invoke(null, TaskStatusCode.NoLocalData);
                        IsAutoSyncing = false;
                        return;
                    }

                    // Both lists are copied without filtering. Deletion records are neither
                    // fetched nor applied here, so every local and cloud workspace goes into the
                    // compare.
                    if (localWorkspaceModels != null && localWorkspaceModels.Count > 0)
                    {
                        localWorkspaces = new List<WorkSpaceModel>();
                        foreach (WorkSpaceModel workSpaceModel in localWorkspaceModels)
                        {
                            //CAUTION 如果在预同步检查的时候就进行删除操作，会导致当云端工作空间被删除时无法再次同步而且无法更新为最新
                            localWorkspaces.Add(workSpaceModel);
                        }
                    }

                    if (cloudWorkspaces != null && cloudWorkspaces.Count > 0)
                    {
                        List<WorkSpaceModel> temp = new List<WorkSpaceModel>();
                        foreach (WorkSpaceModel workSpaceModel in cloudWorkspaces)
                        {
                            temp.Add(workSpaceModel);
                        }
                        cloudWorkspaces = temp;
                    }

                    try
                    {
                        localMaps = new List<MapModel>();
                        lock (localMaps)
                        {
                            foreach (WorkSpaceModel workSpaceModel in localWorkspaces)
                            {
                                if (workSpaceModel.rootFileModel != null)
                                {
                                    localMaps.AddRange(workSpaceModel.rootFileModel.GetAllMapModel());
                                }
                            }
                        }

                        //3,比对文件列表，得到哪些文件需要下载，哪些文件需要上传到云端，哪些文件冲突
                        CompareLocalAndCloudWorkspaces(localWorkspaces, cloudWorkspaces, compareResultModel);

                        // Unlike the main sync, test data is not recorded when conflicts are the
                        // only difference.
                        if (compareResultModel.NeedSaveMaps.Count > 0 || compareResultModel.NeedUploadMaps.Count > 0)
                        {
                            //记录测试信息
                            MindNetForWPF.Data.SyncTest.SyncTestUtil.RecordTestData(localWorkspaces, cloudWorkspaces);
                        }
                        // The result of SetFileConflictState is ignored. Pairs whose state could
                        // not be set stay in the dictionary, unlike manual mode in
                        // AutoSyncFileList, so the callback may receive them.
                        foreach (KeyValuePair<MapModel, MapModel> kvp in compareResultModel.ConflictMaps)
                        {
                            FileSyncConflictHandler.SetFileConflictState(kvp.Key, kvp.Value, compareResultModel);
                        }

                        // The dictionary is passed as it is. An empty one still comes with
                        // Success, meaning no conflicts were found.
                        callBack?.Invoke(compareResultModel.ConflictMaps, TaskStatusCode.Success);

                        IsAutoSyncing = false;
                    }
                    catch (Exception ex)
                    {
                        callBack?.Invoke(null, TaskStatusCode.Exception);
                        Logger.LogException("自动同步中出错！", ex);
                        IsAutoSyncing = false;
                    }
                });

            }
            catch (Exception ex)
            {
                // Reached for exceptions on the calling thread, such as reading User.Instance
                // before the task starts.
                callBack?.Invoke(null, TaskStatusCode.Exception);
                Logger.LogException("自动同步中出错！", ex);
                IsAutoSyncing = false;
            }
        }

        /// <summary>
        /// Asks the map view on the UI thread whether editing is possible. With no handler attached
        /// the answer is true.
        /// </summary>
        private bool GetMapViewEditState()
        {
            bool mapEditing = true;
            if (CheckEditStateEvent != null)
            {
                // Dispatcher.Invoke blocks the worker until the handler has answered on the UI
                // thread, so mapEditing holds the answer when the method returns.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    mapEditing = CheckEditStateEvent.Invoke();
                });
            }
            return mapEditing;
        }

        /// <summary>
        /// Runs compare, conflict handling and rebuild on lists the caller supplies, with no
        /// network, disk save, sync record or tree marks. It returns localWorkspaces, which by then
        /// also holds the cloud-only workspaces appended by the compare.
        /// </summary>
        public List<WorkSpaceModel> SyncTest(List<WorkSpaceModel> localWorkspaces, List<WorkSpaceModel> cloudWorkspaces, FileSyncConflictHandleType conflictHandleType)
        {
            SyncCompareResultModel compareResultModel = new SyncCompareResultModel();
            compareResultModel.ConflictHandleType = conflictHandleType;

            //3,比对文件列表，得到哪些文件需要下载，哪些文件需要上传到云端，哪些文件冲突
            CompareLocalAndCloudWorkspaces(localWorkspaces, cloudWorkspaces, compareResultModel);



            void CheckRelationship()
            {
            }

            CheckRelationship();

            if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
            {
                if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.Manual)
                {
                    // In manual mode each pair is marked, and the conflict state is applied to the
                    // given local workspaces again after every pair, so N pairs apply it N times.
                    foreach (KeyValuePair<MapModel, MapModel> kvp in compareResultModel.ConflictMaps)
                    {
                        FileSyncConflictHandler.SetFileConflictState(kvp.Key, kvp.Value, compareResultModel);
                        SyncDataRebuilder.SetConflictFileState(localWorkspaces, compareResultModel);
                    }
                }
                else if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.UseLocal)
                {
                    FileSyncConflictHandler.HandleConflictWithHandleTypeLocal2(compareResultModel);
                }
                else
                {
                    FileSyncConflictHandler.HandleConflictWithHandleTypeCloud2(compareResultModel);
                }
            }
            // Disctinct runs on the result model before the rebuild, as SaveAndUpload also calls
            // it before saving.
            compareResultModel.Disctinct();
            CheckRelationship();
            //5,数据重组
            SyncDataRebuilder.RebuildSyncedFiles(localWorkspaces, cloudWorkspaces, compareResultModel,RenderingMap);
            CheckRelationship();



            foreach (WorkSpaceModel workSpaceModel in localWorkspaces)
            {
                List<MapModel> maps = workSpaceModel.GetAllMaps();
                foreach (MapModel mapModel in maps)
                {
                    // The test helper marks uploaded maps as synced (Mark, with a fresh upload
                    // time and no modify time), which is the state a real upload leaves behind.
                    if (compareResultModel.NeedUploadMaps.Contains(mapModel))
                    {
                        mapModel.ModifyPriority = ModifyPriority.None;
                        mapModel.UploadTime = Utils.GetCurrentTimeStamp();
                        mapModel.ModifyTime = null;
                    }
                }
            }

            return localWorkspaces;
        }

        private void SetSyncMark(List<FileTreeNode> targetTreeNode, System.Windows.Visibility visible)
        {
            // A null or empty list is a no-op. That is why exit paths can call this before any
            // node was collected.
            if (targetTreeNode != null && targetTreeNode.Any())
            {
                targetTreeNode.ForEach((node) => { node.SyncMarkVisible = visible; });
            }
        }

        /// <summary>
        /// Calls deleteCallback exactly once: true when there is nothing to delete or the deletion
        /// succeeded, false on failure or exception.
        /// </summary>
        private void DeleteRenderingWorkspaceIfNeed(DeleteCallback deleteCallback)
        {
            try
            {
                // With an empty tree no node can be open, so the callback gets true at once and
                // the sync goes straight on to the compare.
                if (FileMgr.Nodes.Count <= 0)
                {
                    deleteCallback(true);
                    return;
                }
                List<FileTreeNode> shouldDeleteTreeNodes = new List<FileTreeNode>();

                foreach (FileTreeNode fileTreeNode in FileMgr.Nodes)
                {
                    MapModel mapModel = fileTreeNode.MapModel;
                    // Only cloud-fetched records (deleteType 0) are checked, against the workspace
                    // that owns each node's map. A node whose map has no workspace counts as not
                    // deleted.
                    bool isDeletedInCloud = IsWorkspaceDeletedInCloudOrLocal(mapModel.WorkSpaceModel, 0);
                    if (isDeletedInCloud)
                    {
                        shouldDeleteTreeNodes.Add(fileTreeNode);
                    }
                }
                // treeNodes is a separate copy because shouldDeleteTreeNodes is emptied inside the
                // loop over the deleted nodes. Looping over the list being emptied would throw.
                List<FileTreeNode> treeNodes = new List<FileTreeNode>();
                treeNodes.AddRange(shouldDeleteTreeNodes);

                //删除文件树for文件操作
                if (treeNodes.Count > 0)
                {
                    // The deletion runs inside DataTransactionChangeAction. Its completion
                    // callback is empty, so the sync continues from the DeleteNodes callback
                    // instead.
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        int count = treeNodes.Count;

                        FileMgr.DeleteNodes(treeNodes, (success) =>
                        {
                            if (success)
                            {
                                foreach (FileTreeNode fileTreeNode in treeNodes)
                                {
                                    shouldDeleteTreeNodes.Remove(fileTreeNode);
                                    // Each node is removed from the tree on the UI thread. Invoke
                                    // blocks for each node, so all nodes are gone from the tree
                                    // before deleteCallback(true) runs. shouldDeleteTreeNodes
                                    // reaches zero on the last node only, which is when the
                                    // default node is reset.
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        FileMgr.RemoveNode(fileTreeNode);
                                        // The default node is reset only once, after the last
                                        // deleted node is removed from the tree.
                                        if (shouldDeleteTreeNodes.Count == 0)
                                        {
                                            SetDefaultNode(fileTreeNode);
                                        }
                                    });
                                }
                                deleteCallback(true);
                            }
                            else
                            {
                                deleteCallback(false);
                            }
                        });
                    }, (finished) =>
                    {

                    });
                }
                else
                {
                    deleteCallback(true);
                }

            }
            catch (Exception ex)
            {
                // On an exception the callback gets false and an error message is published for
                // display. AutoSyncFileList ignores that flag, so the compare still runs.
                deleteCallback(false);
                TrackedMessage message = new TrackedMessage("同步中删除本地项目出错！", MessageType.Sync, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }
        /// <summary>
        /// 删除的如果是默认节点，则需要设置新的默认节点
        /// </summary>
        /// <param name="fileTreeNode"></param>
        private void SetDefaultNode(FileTreeNode fileTreeNode)
        {
            // Picks a new default file when the deleted node is the current map, one of its
            // ancestors, or there is no current map. Otherwise it only reselects the current map.
            if(fileTreeNode == null)
            {
                return;
            }
            bool needToSetDefaultNode = false;
            // The current map is matched by reference here, while its ancestors below are matched
            // by Identifier.
            if(fileTreeNode.MapModel == FileMgr.CurrentMapModel)
            {
                needToSetDefaultNode = true;
            }
            else if(FileMgr.CurrentMapModel != null)
            {
                // Walks up the parent chain from the current map. If the current map sits two
                // levels below the deleted node, the loop finds the deleted node on its second
                // step and a new default is set.
                MapModel tempfileModel = FileMgr.CurrentMapModel.ParentFileModel;

                while (tempfileModel != null)
                {
                    if (tempfileModel.Identifier.Equals(fileTreeNode.MapModel.Identifier))
                    {
                        needToSetDefaultNode = true;
                        break;
                    }

                    tempfileModel = tempfileModel.ParentFileModel;
                }
            }else
            {
                needToSetDefaultNode = true;
            }
            if(needToSetDefaultNode)
            {
                FileMgr.SetDefaultFile(fileTreeNode);
            }else
            {
                // When the deleted node is unrelated to the current map, that map is selected
                // again by its identifier, so the tree selection survives the removal.
                FileMgr.SetSelectNode(FileMgr.CurrentMapModel.Identifier);
            }


        }
        /// <summary>
        /// Checks the deletion records for one workspace. deleteType 0 looks at records fetched
        /// from the cloud (DelType.Workspace); any other value looks at records this client added
        /// locally (DelType.WorkspaceRecord). A null workspace, no matching record, or an exception
        /// all count as "not deleted".
        /// </summary>
        private bool IsWorkspaceDeletedInCloudOrLocal(WorkSpaceModel workSpaceModel, int deleteType)
        {

            if (workSpaceModel == null)
            {
                return false;
            }
            // Any value other than 0 selects local records, so 1 and 2 behave alike.
            DelType delType = deleteType == 0 ? DelType.Workspace : DelType.WorkspaceRecord;
            try
            {
                // The same locker guards every read and write of WorkspaceDelRecords, because
                // records are added from Task.Run threads while a sync is reading them.
                lock(locker)
                {
                    List<WorkspaceDelRecord> records = WorkspaceDelRecords.FindAll((p) => p.identifier.Equals(workSpaceModel.identifier) && p.delType == delType);
                    if (records != null && records.Count > 0)
                    {
                        // Only the newest record decides, so records are ordered by uploadTime and
                        // the last one is taken.
                        records = records.OrderBy((p) => p.uploadTime).ToList();
                        var tempObjtemp = records.LastOrDefault();
                        if (tempObjtemp != null)
                        {
                            string recordTime = tempObjtemp.uploadTime;
                            string modelTime = workSpaceModel.UploadTime;

                            // A record at or after the workspace's own upload time means the
                            // deletion supersedes that copy. For example, a record time of 10:05
                            // against a workspace uploaded at 10:00 returns true. If the workspace
                            // was uploaded again at 10:10, it survives.
                            int re = Utils.CompareDateTime(recordTime, modelTime);
                            if (re >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("校验删除记录出错：", ex);
            }
            return false;
        }

        //调整排序顺序，通过这种方式才能让主界面刷新列表
        private List<WorkSpaceModel> ReorderWorkspaceList(List<WorkSpaceModel> workSpaceModels)
        {
            // The sort setting is read on every call. CreateTime and ModifyTime have their own
            // orders, and every other value sorts by name.
            Business.Enum.FileSortType localFileSortType = Business.ConfigHelper.GetFileSortType();
            if (localFileSortType == Business.Enum.FileSortType.CreateTime)
            {
                workSpaceModels = LocalDataLoader.ReorderWorkspacesByCreateTime(workSpaceModels);
            }
            else if (localFileSortType == Business.Enum.FileSortType.ModifyTime)
            {
                workSpaceModels = LocalDataLoader.ReorderWorkspaceListByModifyTime(workSpaceModels);
            }
            else
            {
                workSpaceModels = LocalDataLoader.ReorderWorkspacesByName(workSpaceModels);
            }
            return workSpaceModels;
        }

        /// <summary>
        /// Decides whether the open map must be re-rendered or can absorb the cloud changes in
        /// place. NeedReRenderMap is set when the open map is missing from the synced set, when the
        /// cloud change is newer than its upload, or when the view cannot be edited.
        /// </summary>
        private void CheckAndReplaceRenderingMap(List<WorkSpaceModel> syncedWorkspaces, SyncCompareResultModel compareResultModel)
        {
            // With no open map there is nothing to reconcile, and NeedReRenderMap keeps its
            // current value.
            if(RenderingMap == null )
            {
                return;
            }
            List<MapModel> syncedMaps = new List<MapModel>();
            // Collects every map of the merged workspaces after the rebuild. Workspaces without a
            // root add nothing.
            foreach (WorkSpaceModel workSpaceModel in syncedWorkspaces)
            {
                if (workSpaceModel.rootFileModel != null)
                {
                    syncedMaps.AddRange(workSpaceModel?.rootFileModel?.GetAllMapModel());
                }
            }
            MapModel renderingMap = RenderingMap;
            // The open map is looked up in the merged set by Identifier. The match found here is
            // what ReplaceMapWithNewMap later replaces with the open object.
            MapModel renderingNeedUpdateMap = syncedMaps.FirstOrDefault((p) => p.Identifier.Equals(renderingMap.Identifier));
            if (renderingNeedUpdateMap == null)
            {
                NeedReRenderMap = true;
                return;
            }

            // Maps edited after the sync started (re > 0) are left untouched so edits made during
            // the sync are not overwritten.
            int re = Utils.CompareDateTime(renderingMap.ModifyTime, FileSyncStartTime);
            if (re <= 0)
            {
                // Looks for the downloaded version of the open map. Null means the map is not in
                // the download list, so the open object simply replaces the synced entry.
                MapModel needsSaveMap = compareResultModel.NeedSaveMaps.FirstOrDefault((p) => p.Identifier.Equals(renderingMap.Identifier));

                if (needsSaveMap != null)
                {
                    // Cloud high-priority changes newer than the open map's last upload cannot be
                    // merged, so the view is re-rendered instead.
                    re = Utils.CompareDateTime(needsSaveMap.CloudHightPriorityModifyTime, renderingMap.UploadTime);
                    if (re > 0)
                    {
                        //需要替换渲染效果
                        NeedReRenderMap = true;
                        return;
                    }

                    // Asked only after the time test passes, so the UI thread is queried only when
                    // an in-place merge is otherwise possible.
                    bool mapCanEdit = GetMapViewEditState();
                    if (!mapCanEdit)
                    {
                        NeedReRenderMap = true;
                        return;
                    }

                    // When the download carries a conflict copy, the open map takes over that
                    // conflict link and becomes its original. The synced entry in the save and
                    // upload lists is then swapped for the open map.
                    if (needsSaveMap != null && needsSaveMap.ConflictFile != null &&
                        needsSaveMap.ConflictFile.ConflictOriginalFile != null)
                    {
                        renderingMap.ConflictFile = needsSaveMap.ConflictFile;
                        renderingMap.ConflictFileId = needsSaveMap.ConflictFileId;

                        // The link is pointed back at the live object so later conflict handling
                        // edits what is on screen.
                        needsSaveMap.ConflictFile.ConflictOriginalFile = renderingMap;

                        // Upload time and name come from the download first, then
                        // CopyMediumProperties copies more data on the map and, when both have
                        // one, on its root node.
                        renderingMap.UploadTime = needsSaveMap.UploadTime;

                        renderingMap.Name = needsSaveMap.Name;

                        renderingMap.CopyMediumProperties(needsSaveMap);
                        if (renderingMap.RootNodeModel != null && needsSaveMap.RootNodeModel != null)
                        {
                            renderingMap.RootNodeModel.CopyMediumProperties(needsSaveMap.RootNodeModel);
                        }

                        ReplaceSyncedFileWithLocalNewFile(renderingMap, needsSaveMap, compareResultModel);

                    }
                    else
                    {
                        // Same property copy as the conflict case. The open object then replaces
                        // the synced one through ReplaceMapWithNewMap with true, whereas the
                        // conflict case goes through ReplaceSyncedFileWithLocalNewFile, which
                        // passes false.
                        renderingMap.UploadTime = needsSaveMap.UploadTime;

                        renderingMap.Name = needsSaveMap.Name;

                        renderingMap.CopyMediumProperties(needsSaveMap);
                        if (renderingMap.RootNodeModel != null && needsSaveMap.RootNodeModel != null)
                        {
                            renderingMap.RootNodeModel.CopyMediumProperties(needsSaveMap.RootNodeModel);
                        }
                        //直接替换内存中正在渲染的文件对象
                        FileSyncHelper.ReplaceMapWithNewMap(renderingNeedUpdateMap, renderingMap, true);
                    }
                }
                else
                {
                    //直接替换内存中正在渲染的文件对象
                    FileSyncHelper.ReplaceMapWithNewMap(renderingNeedUpdateMap, renderingMap, true);
                }
            }
        }

        /// <summary>
        /// Fills compareResultModel and also appends cloud-only workspaces to localWorkspaces, so
        /// callers end up holding the merged list.
        /// </summary>
        public void CompareLocalAndCloudWorkspaces(List<WorkSpaceModel> localWorkspaces, List<WorkSpaceModel> cloudWorkspaces,
            SyncCompareResultModel compareResultModel)
        {

            //先下载云端，将工作空间下所有文件和文件夹添加到待下载数据集合
            foreach (WorkSpaceModel cloudWorkspace in cloudWorkspaces)
            {
                // Workspaces are matched by identifier with Find. If the local list holds one
                // identifier twice, only the first is compared.
                WorkSpaceModel localWorkspace = localWorkspaces.Find((p) => p.identifier.Equals(cloudWorkspace.identifier));
                if (localWorkspace != null)
                {
                    MapModel cloudRootMap = cloudWorkspace.rootFileModel;
                    MapModel localRootMap = localWorkspace.rootFileModel;

                    // If both sides have a root, the maps are compared file by file. If only one
                    // side has a root, that side wins entirely: a cloud root is downloaded, a
                    // local root is uploaded.
                    if (cloudRootMap != null && localRootMap != null)
                    {
                        FileSyncComparator.CompareFile(cloudRootMap, localRootMap, compareResultModel);
                    }
                    else if (cloudRootMap != null)
                    {
                        List<MapModel> cloudMaps = cloudRootMap.GetAllMapModel();

                        // The whole cloud tree is queued for saving and CloudUpdateExist is set.
                        // That flag later triggers CheckAndReplaceRenderingMap and the tag and
                        // content-map refresh.
                        compareResultModel.NeedSaveMaps.AddRange(cloudMaps);
                        compareResultModel.NeedSaveWorkspaces.Add(cloudRootMap.WorkSpaceModel);
                        compareResultModel.CloudUpdateExist = true;
                    }
                    else if (localRootMap != null)
                    {
                        List<MapModel> localMaps = localRootMap.GetAllMapModel();
                        // Uploads alone do not set CloudUpdateExist, so after a successful save
                        // the success path updates the open workspaces in place through
                        // UpdateSyncedFilesInfo.
                        compareResultModel.NeedUploadMaps.AddRange(localMaps);
                        compareResultModel.NeedUploadWorkspaces.Add(localRootMap.WorkSpaceModel);
                    }
                }
                else
                {

                    // Cloud-only workspaces are downloaded unless this client has a newer local
                    // deletion record for them.
                    bool isDeletedInCloud = IsWorkspaceDeletedInCloudOrLocal(cloudWorkspace, 1);
                    if (!isDeletedInCloud)
                    {
                        // The workspace's GetAllMaps is used here, while the matched case above
                        // uses the root's GetAllMapModel.
                        List<MapModel> cloudMaps = cloudWorkspace.GetAllMaps();

                        compareResultModel.NeedSaveMaps.AddRange(cloudMaps);
                        compareResultModel.NeedSaveWorkspaces.Add(cloudWorkspace);
                        // Because the workspace is added here, the upload loop below finds its
                        // cloud match and does not upload it back.
                        localWorkspaces.Add(cloudWorkspace);
                        compareResultModel.CloudUpdateExist = true;
                    }
                }
            }
            //本地独有且有修改的文件上传到云端
            foreach (WorkSpaceModel localWorkspace in localWorkspaces)
            {
                WorkSpaceModel cloudWorkspace = cloudWorkspaces.Find((p) => p.identifier.Equals(localWorkspace.identifier));
                MapModel rootModel = localWorkspace.rootFileModel;
                // Local-only workspaces are uploaded only if the root has a modify time and a
                // priority above Mark, so untouched local copies stay local.
                if (cloudWorkspace == null
                    && rootModel != null && !string.IsNullOrEmpty(rootModel.ModifyTime) && rootModel.ModifyPriority > ModifyPriority.None
                    )
                {
                    // All maps of the workspace are queued, not only changed ones, since the
                    // fetched cloud list has no copy of this workspace at all.
                    List<MapModel> localMaps = localWorkspace.GetAllMaps();
                    compareResultModel.NeedUploadMaps.AddRange(localMaps);
                    compareResultModel.NeedUploadWorkspaces.Add(localWorkspace);
                }
            }
        }

        /// <summary>
        /// Downloads node content only for maps listed as cloud saves. With nothing to fetch it
        /// reports Success at once without a request.
        /// </summary>
        private void RequestNodesForMaps(SyncCompareResultModel compareResultModel, ResultCallback callback)
        {
            try
            {
                List<MapModel> needRequestNodeMaps = new List<MapModel>();
                needRequestNodeMaps.AddRange(compareResultModel.NeedSaveCloudMaps);
                needRequestNodeMaps.AddRange(compareResultModel.NeedSaveCloudRecycleMaps);
                // A map in both lists is requested only once.
                needRequestNodeMaps = needRequestNodeMaps.Distinct(new MapComparer()).ToList();

                if (needRequestNodeMaps.Count == 0)
                {
                    callback?.Invoke(TaskStatusCode.Success);
                }
                else
                {
                    // The response details are ignored. Any unsuccessful response becomes
                    // FailRequestData, and an exception while starting the request becomes
                    // Exception in the catch below.
                    CloudDataTransMg.GetInstance().RequestCloudMapData(needRequestNodeMaps, (success, dataRequestResult) =>
                    {
                        if (success)
                        {
                            callback?.Invoke(TaskStatusCode.Success);
            }
            else
            {
                            callback?.Invoke(TaskStatusCode.FailRequestData);
                            Logger.LogError("自动同步请求云端文件数据出错", null);
                        }
                    }, null, true);
                }
            }
            catch (Exception ex)
            {
                callback?.Invoke(TaskStatusCode.Exception);
                Logger.LogException("自动同步下载云端文件节点并解决冲突时出错！", ex);
            }
        }

        /// <summary>
        /// In manual mode nothing is downloaded except conflict data: the save lists are cleared,
        /// the conflict states are set and saved, and the result is reported as Conflict even when
        /// the save succeeds.
        /// </summary>
        private void HandleConflictFile(SyncCompareResultModel compareResultModel, ResultCallback callback)
        {
            if (compareResultModel.ConflictMaps != null && compareResultModel.ConflictMaps.Count > 0)
            {
                if (compareResultModel.ConflictHandleType == FileSyncConflictHandleType.Manual)
                {
                    // Clearing the save lists first means the save that follows only handles what
                    // the conflict-state step leaves in the result model.
                    compareResultModel.NeedSaveMaps.Clear();
                    compareResultModel.NeedSaveWorkspaces.Clear();
                    foreach (KeyValuePair<MapModel, MapModel> kvp in compareResultModel.ConflictMaps)
                    {
                        FileSyncConflictHandler.SetFileConflictState(kvp.Key, kvp.Value, compareResultModel);
                    }

                    SaveCloudData2Local(compareResultModel, (statusCode) =>
                    {
                        if (statusCode == TaskStatusCode.Success)
                        {
                            callback?.Invoke(TaskStatusCode.Conflict);
                        }
                        else
                        {
                            callback?.Invoke(TaskStatusCode.DataSaveFail);
                            Logger.LogInfo("自动同步失败，因为保存云端数据到本地失败");
                        }
                    });
                    return;
                }
                else
                {
                    // The other modes resolve each pair with HandleFileConflictNew and then carry
                    // on as a normal sync.
                    foreach (KeyValuePair<MapModel, MapModel> kvp in compareResultModel.ConflictMaps)
                    {
                        FileSyncConflictHandler.HandleFileConflictNew(kvp.Key, kvp.Value, compareResultModel);
                    }
                }

            }
            // Only the non-manual path reaches this point, because the manual path has already
            // returned.
            compareResultModel.Disctinct();
            callback?.Invoke(TaskStatusCode.Success);
        }

        /// <summary>
        /// Saves downloads first and uploads only after the save succeeds, so a failed save never
        /// pushes half-merged data to the cloud.
        /// </summary>
        private void SaveAndUpload(SyncCompareResultModel compareResultModel, FileSyncCallback callback, bool isAutoSync = true)
        {
            try
            {
                compareResultModel.Disctinct();
                WorkSpaceRepository workspaceRepository = new WorkSpaceRepository();
                MapRepository mapRepository = new MapRepository();
                NodeRepository nodeRepository = new NodeRepository();
                RecycleRepository markRepository = new RecycleRepository();

                SaveCloudData2Local(compareResultModel, (statusCode) =>
                {
                    if (statusCode == TaskStatusCode.Success)
                    {
                        //保存完毕后 将下载的数据上传到知识库 更新后也直接同时上传到知识库
                        List<MapModel> needUploadKnowledgeLibMaps = new List<MapModel>();
                        if(compareResultModel.NeedUploadMaps!=null)
                        {
                            foreach(MapModel fileModel in compareResultModel.NeedUploadMaps)
                            {
                                // If any map to upload is Force priority, the whole upload list
                                // goes to the knowledge library. The Distinct below removes the
                                // repeats this adds.
                                if(fileModel.ModifyPriority == Business.Enum.ModifyPriority.High)
                                {
                                    // Example: with three maps to upload of which two are High,
                                    // the full list is added twice, giving six entries that
                                    // Distinct reduces back to three. With no High map, the list
                                    // stays empty.
                                    needUploadKnowledgeLibMaps.AddRange(compareResultModel.NeedUploadMaps);
                                }
                            }
                        }
                        needUploadKnowledgeLibMaps = needUploadKnowledgeLibMaps.Distinct(new MapComparer()).ToList();
                        // With nothing to upload, Success is reported without any request. The
                        // knowledge-library list is empty in that case, because it is built only
                        // from NeedUploadMaps.
                        if (compareResultModel.NeedUploadWorkspaces.Count == 0 && compareResultModel.NeedUploadMaps.Count == 0)
                        {
                            callback?.Invoke(TaskStatusCode.Success, null, needUploadKnowledgeLibMaps, false, "数据同步成功！");
                            return;
                        }
                        DataUploadResult dataUploadResult;
                        // The result comes back through an out parameter, so the checks below see
                        // the finished upload.
                        UploadLocalData2Cloud(compareResultModel.NeedUploadWorkspaces, compareResultModel.NeedUploadMaps, out dataUploadResult);

                        string userEmail = dataUploadResult.UserEmail;
                        string uploadTime = dataUploadResult.UploadTime;

                        // An upload counts as successful only when the server returns an upload
                        // time for the same logged-in user. Otherwise it is DataUploadFail.
                        if (!dataUploadResult.Success || Business.User.Instance == null || !Business.User.Instance.isOnline ||
                            ((!string.IsNullOrEmpty(userEmail) && Business.User.Instance.Email != userEmail) || string.IsNullOrEmpty(uploadTime)))
                        {
                            // On failure the knowledge-library list is replaced by null, so the
                            // caller gets no maps to push after a failed upload.
                            callback?.Invoke(TaskStatusCode.DataUploadFail, null, null, false, "数据同步失败！");
                            Logger.LogInfo("自动同步失败，因为云端未返回更新版本号");
                        }
                        else
                        {
                            callback?.Invoke(TaskStatusCode.Success, null, needUploadKnowledgeLibMaps, false, "数据同步成功！");
                        }
                    }
                    else
                    {
                        // The save's own status code is passed on unchanged, and no upload is
                        // attempted.
                        callback?.Invoke(statusCode, null, null, false, "数据同步失败!");
                        Logger.LogInfo("自动同步失败，因为保存云端数据到本地失败");
                    }
                });
            }
            catch (Exception ex)
            {
                callback?.Invoke(TaskStatusCode.Exception, null, null, false, "数据同步失败!");
                Logger.LogException("自动同步出错！", ex);
            }
        }

        /// <summary>
        /// 使用冲突文件的目录来替换本地文件，并将原始文件列表中的保存更新文件重置为新文件
        /// </summary>
        /// <param name="localMapModel"></param>
        /// <param name="compareResultModel"></param>
        private void ReplaceSyncedFileWithLocalNewFile(MapModel localMapModel, MapModel syncedMapModel, SyncCompareResultModel compareResultModel)
        {
            // The synced map and all its child maps are taken out of both lists before the local
            // object replaces it, so no stale object is saved or uploaded.
            List<string> deleteModelIds = SyncDataRebuilder.GetAllMapIdsByMap(syncedMapModel, true);
            SyncDataRebuilder.RemoveMap(deleteModelIds, compareResultModel.NeedUploadMaps);
            SyncDataRebuilder.RemoveMap(deleteModelIds, compareResultModel.NeedSaveMaps);

            // false is passed here, where the direct replacement in CheckAndReplaceRenderingMap
            // passes true.
            FileSyncHelper.ReplaceMapWithNewMap(syncedMapModel, localMapModel, false);

            // The local object is always put back into NeedSaveMaps in place of the entries
            // removed above.
            SyncDataRebuilder.AddMap(localMapModel, compareResultModel.NeedSaveMaps, true);

            // The local map is queued for upload only if it has unsaved edits (a modify time).
            if (!string.IsNullOrEmpty(localMapModel.ModifyTime))
            {
                SyncDataRebuilder.AddMap(localMapModel, compareResultModel.NeedUploadMaps, true);
            }
        }
        #endregion
    }

}
