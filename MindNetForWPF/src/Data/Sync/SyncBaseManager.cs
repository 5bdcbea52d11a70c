/*
 * Reconciles three copies of the user's workspaces and maps: the cloud list fetched from the
 * server, the local SQLite store, and the models currently shown in the file tree (reached through
 * FileMgr and RenderingMap). A sync first calls RequestCloudFileList, which also stores
 * SyncVersion. getNewLocalWorkspaceByCloudChangeMaps then merges cloud and local data and compares
 * the rendered models against the result, filling the NeedUpload and NeedSave lists of a shared
 * SyncCompareResultModel. SaveCloudData2Local writes the save lists to SQLite, and
 * UploadLocalData2Cloud sends the upload lists back with the stored SyncVersion. The string
 * timestamps FileSyncStartTime and DataUploadStartTime act as cutoffs that tell edits made during
 * a sync apart from edits that were already included in it.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using Business.ICloud;
using Common;
using DAL;
using Infrastucture;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// Holds the sync state flags and the shared compare, save and upload steps. The protected
    /// members can only be called from subclasses, which drive the order of a sync run.
    /// </summary>
    public class SyncBaseManager
    {
        #region 事件处理

        /// <summary>
        /// 触发事件--当同步任务一次完成的时候
        /// </summary>
        public SyncTaskCompleteEvent AutoSyncTaskComplete;

        /// <summary>
        /// Receives the final outcome of SaveCloudData2Local, which is one of Success, DataSaveFail
        /// or Exception.
        /// </summary>
        public delegate void ResultCallback(TaskStatusCode code);

        /// <summary>
        /// Signature for reporting a file sync outcome: the status, the resulting workspaces, the
        /// maps listed in needUploadKnowledgeLibMaps, whether a login is required, and an error
        /// text.
        /// </summary>
        public delegate void FileSyncCallback(TaskStatusCode statusCode, List<WorkSpaceModel> workSpaceModels,
            List<MapModel> needUploadKnowledgeLibMaps, bool needLogin, string errorMessage);

        public delegate void DeleteCallback(bool success);

        /// <summary>
        /// 云同步任务完成事件的触发代理及事件定义
        /// </summary>
        public delegate void SyncTaskCompleteEvent();

        #endregion

        /// <summary>
        /// 当前显示的地图
        /// </summary>
        public MapModel RenderingMap { get; set; }

        /// <summary>
        /// Reports true while an automatic sync runs, and also whenever AutoSyncDisable is set.
        /// Callers that check this before starting a sync therefore also back off when auto sync is
        /// disabled.
        /// </summary>
        public bool IsAutoSyncing
        {
            get
            {
                bool syncState = false;
                // Dispatcher.Invoke is synchronous, so a background caller blocks until the UI
                // thread has evaluated the flags. On the UI thread the lambda runs inline.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    syncState = isAutoSyncing || AutoSyncDisable;
                });
                return syncState;
            }
            set
            {
                // The setter does not marshal to the UI thread. It writes the field directly on
                // the calling thread.
                isAutoSyncing = value;
                // Every assignment of false raises AutoSyncTaskComplete, even when the flag was
                // already false. Subscribers can therefore be notified more than once for a single
                // run.
                if (!isAutoSyncing)
                {
                    AutoSyncTaskComplete?.Invoke();
                }
            }
        }

        /// <summary>
        /// Exposes whether a sync conflict is pending, so other parts of the UI can react to it.
        /// </summary>
        public bool IsConflictExist
        {
            get { return isConflictExist; }
            set
            {
                isConflictExist = value;
                // The change is published on every assignment, including repeated assignments of
                // the same value. Listeners receive the new boolean as the payload.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SyncConflictExistStatusChanged>()
                    .Publish(isConflictExist);
            }
        }

        /// <summary>
        /// Plain flag for a manual sync in progress. Unlike IsAutoSyncing, it raises no event.
        /// </summary>
        public bool IsHandSyncing
        {
            get { return isHandSyncing; }
            set { isHandSyncing = value; }
        }

        /// <summary>
        /// 主要是为了获取正在渲染的地图信息
        /// </summary>
        public FileTreeNodeMgr FileMgr { get; set; }

        /// <summary>
        /// Time cutoffs compared through Utils.CompareDateTime. In the comparison code, a map
        /// counts as edited during the run only when its ModifyTime compares greater than
        /// FileSyncStartTime. An empty value is restored by InitSyncTime.
        /// </summary>
        protected string FileSyncStartTime = string.Empty;
        protected string FileCompareFinishedTime = string.Empty;
        /// <summary>
        /// Cutoff for UploadLocalData2Cloud. Maps modified after this moment keep their modified
        /// state after a successful upload. When it is empty, every uploaded map is treated as
        /// unchanged.
        /// </summary>
        protected string DataUploadStartTime = string.Empty;

        /// <summary>
        /// 版本
        /// </summary>
        protected string SyncVersion;

        /// <summary>
        /// 标志是否要重新渲染当前地图
        /// </summary>
        protected bool NeedReRenderMap = false;

        /// <summary>
        /// Backing field for IsAutoSyncing. The getter reads it through the dispatcher, while the
        /// setter writes it directly.
        /// </summary>
        private bool isAutoSyncing = false;
        private bool isConflictExist = false;
        /// <summary>
        /// Public switch that makes IsAutoSyncing report true regardless of whether a sync is
        /// actually running.
        /// </summary>
        public bool AutoSyncDisable = false;
        private bool isHandSyncing = false;

        /// <summary>
        /// Clears all three cutoffs before a new run, so that values from an earlier run cannot
        /// leak into the comparisons.
        /// </summary>
        protected void InitSyncTime()
        {
            FileSyncStartTime = string.Empty;
            FileCompareFinishedTime = string.Empty;
            DataUploadStartTime = string.Empty;
        }

        /// <summary>
        /// 请求云端的文件列表并转换为本地模型
        /// </summary>
        public void RequestCloudFileList(out List<WorkSpaceModel> cloudSpaceModels, out List<MapModel> cloudMaps,
            out DataRequestResult dataRequestResult)
        {
            // Both out lists start empty. A null response, missing parts of the response, or an
            // exception therefore still leave the caller with non-null lists.
            cloudSpaceModels = new List<WorkSpaceModel>();
            cloudMaps = new List<MapModel>();
            try
            {
                // The server call assigns dataRequestResult itself. The second argument is passed
                // as null here.
                CloudDataInfo dataInfo =
                    ServerSessionUtil.RequestDataInfoList(User.Instance, null, out dataRequestResult);
                // All three parts must be present. If any one is null, nothing is converted and
                // both lists stay empty.
                if (dataInfo != null && dataInfo.tworkspaces != null && dataInfo.tfiles != null)
                {
                    cloudSpaceModels = dataInfo.tworkspaces.ToModelList();
                    cloudMaps = dataInfo.tfiles.ToModelList();
                    // The version sent by the server is kept on the instance and returned as
                    // dataInfo.weights by UploadLocalData2Cloud. The request must therefore run
                    // before the upload within the same manager.
                    SyncVersion = dataInfo.weights;

                    // Links the flat map list into each workspace's tree. The returned list
                    // replaces the converted one.
                    cloudSpaceModels = SyncDataRebuilder.RebuildRelationship(cloudSpaceModels, cloudMaps, null);

                    foreach (WorkSpaceModel workSpaceModel in cloudSpaceModels)
                    {
                        // Only each workspace's root model is marked as a cloud file here.
                        // Workspaces without a root are skipped by the null-conditional call.
                        workSpaceModel.rootFileModel?.SetCloudFileInfo(true);
                    }
                }

                // Runs after both the success and the empty path, so workspaces whose tree could
                // not be rooted are never returned.
                cloudSpaceModels.RemoveAll(p => p.rootFileModel == null);
            }
            catch (Exception ex)
            {
                // The out lists are not reset here. If the failure happened after they were
                // assigned, the caller still receives the partly filled lists, together with the
                // State "500" result.
                dataRequestResult = new DataRequestResult { State = "500" };

                Logger.LogException("请求并组装云端文件列表时出错！", ex);
            }
        }

        /// <summary>
        /// Makes the local map win over the synced one. All synced ids, including those of
        /// sub-maps, leave both lists, the local model takes the synced model's place in the tree,
        /// and it is always queued for saving.
        /// </summary>
        private void ReplaceSyncedFileWithLocalNewFile(MapModel localMapModel, MapModel syncedMapModel,
            SyncCompareResultModel compareResultModel)
        {
            // The true argument asks for the ids of the whole subtree. Stale child entries are
            // therefore removed as well as the top map.
            List<string> syncedMapIds = SyncDataRebuilder.GetAllMapIdsByMap(syncedMapModel, true);
            SyncDataRebuilder.RemoveMap(syncedMapIds, compareResultModel.NeedUploadMaps);
            SyncDataRebuilder.RemoveMap(syncedMapIds, compareResultModel.NeedSaveMaps);

            FileSyncHelper.ReplaceMapWithNewMap(syncedMapModel, localMapModel,false);
            SyncDataRebuilder.AddMap(localMapModel, compareResultModel.NeedSaveMaps,true);

            // ClearMapModifyState sets ModifyTime to null. A non-empty value therefore means local
            // edits that have not yet been cleared, and only those are queued for upload.
            if (!string.IsNullOrEmpty(localMapModel.ModifyTime))
            {
                SyncDataRebuilder.AddMap(localMapModel, compareResultModel.NeedUploadMaps,true);
            }
        }

        /// <summary>
        /// 将渲染中的地图文件节点与云端数据比较
        /// </summary>
        /// <param name="renderingMapModel"></param>
        /// <param name="syncedMapModel"></param>
        /// <param name="syncedWorkspace"></param>
        /// <param name="compareResultModel"></param>
        private void CompareRenderingFilesWithSyncedFiles(MapModel renderingMapModel, MapModel syncedMapModel,
            WorkSpaceModel syncedWorkspace, SyncCompareResultModel compareResultModel)
        {
            // A synced map may have no rendered counterpart. Recursion passes rendered children
            // only, so this guards the root call.
            if (renderingMapModel == null)
            {
                return;
            }

            try
            {
                // Only an item whose ModifyTime compares after FileSyncStartTime goes further. For
                // example, with a start of 10:00 an edit at 10:05 continues, while an edit at
                // 09:59 or an empty time returns.
                string modifyTime = renderingMapModel.ModifyTime;
                int compareResult = Utils.CompareDateTime(modifyTime, FileSyncStartTime);
                // The test is applied to folders as well. A folder that was not itself modified
                // after the start therefore returns here, and its children are not visited.
                if ((string.IsNullOrEmpty(modifyTime) || compareResult <= 0))
                {
                    return;
                }

                // No synced counterpart means the item was created locally and does not yet exist
                // in the merged data.
                if (syncedMapModel == null) //只处理新增的情况
                {
                    // A new root takes over the synced workspace: its id, its name and the
                    // workspace properties come from the rendered root.
                    if (renderingMapModel.IsRootMap) //添加文件夹
                    {
                        syncedWorkspace.rootFileIdentifier = renderingMapModel.Identifier;
                        syncedWorkspace.rootFileModel = renderingMapModel;
                        syncedWorkspace.name = renderingMapModel.Name;
                        FileSyncHelper.UpdateWorkspacePropertyForMap(renderingMapModel, syncedWorkspace, true);

                        // Any earlier upload or save entries for this workspace are dropped first.
                        // The workspace and its new root are then re-queued as the single source
                        // for it.
                        SyncDataRebuilder.RemoveMapByWorkspaceId(syncedWorkspace.identifier, compareResultModel.NeedUploadMaps);
                        SyncDataRebuilder.RemoveMapByWorkspaceId(syncedWorkspace.identifier, compareResultModel.NeedSaveMaps);

                        SyncDataRebuilder.AddWorkspace(syncedWorkspace, compareResultModel.NeedUploadWorkspaces);
                        SyncDataRebuilder.AddMap(renderingMapModel, compareResultModel.NeedUploadMaps,true);
                    }
                    else //添加思维地图
                    {
                        // The parent is looked up by ParentIdentifier among the synced maps. If it
                        // is missing, the map goes under the synced workspace root.
                        List<MapModel> syncedMaps = syncedWorkspace.GetAllMaps();
                        MapModel syncedParentMap = syncedMaps.FirstOrDefault(p => p.Identifier.Equals(renderingMapModel.ParentIdentifier));  
                        if (syncedParentMap == null)
                        {
                            syncedParentMap = syncedWorkspace.rootFileModel;
                        }

                        // Keeps the rendered position where possible. For example, with rendered
                        // siblings [A,B,New] the index is 2. It is inserted at 2 when the synced
                        // parent has at least two children, and appended when it has only [A],
                        // because 2 > 1.
                        int index = renderingMapModel.ParentFileModel.ChildFileModels.IndexOf(renderingMapModel);
                        if (index < 0 || index > syncedParentMap.ChildFileModels.Count)
                        {
                            syncedParentMap.ChildFileModels.Add(renderingMapModel);
                        }
                        else
                        {
                            syncedParentMap.ChildFileModels.Insert(index, renderingMapModel);
                        }
                        
                        // The id list is rebuilt from ChildFileModels so that it matches the new
                        // child order exactly.
                        syncedParentMap.ChildsIdentifiers.Clear();
                        foreach (MapModel childFileModel in syncedParentMap.ChildFileModels)
                        {
                            syncedParentMap.ChildsIdentifiers.Add(childFileModel.Identifier);
                        }

                        // The parent is removed from both lists before being added back. This
                        // ensures that each list holds this updated instance and no stale copy
                        // with the same id.
                        SyncDataRebuilder.RemoveMap(syncedParentMap, compareResultModel.NeedSaveMaps, true);
                        SyncDataRebuilder.RemoveMap(syncedParentMap, compareResultModel.NeedUploadMaps, true);

                        SyncDataRebuilder.AddMap(syncedParentMap, compareResultModel.NeedUploadMaps,
                            true);
                        SyncDataRebuilder.AddMap(syncedParentMap, compareResultModel.NeedSaveMaps, true);
                    }

                    // A new item needs no further comparison, because there is nothing on the
                    // synced side to reconcile with.
                    return;
                }

                // Folders carry only a name and an expanded state. These are copied onto the
                // synced folder, which is queued for upload whatever its priority, and then each
                // child is compared.
                if (renderingMapModel.FileType == MMMapType.Folder)
                {
                    // 如果是文件夹，更新名称，展开状态
                    syncedMapModel.Name = renderingMapModel.Name;
                    syncedMapModel.Expanded = renderingMapModel.Expanded;
                    //无论何种优先级均上传
                    SyncDataRebuilder.AddMap(syncedMapModel, compareResultModel.NeedUploadMaps, false);
                    SyncDataRebuilder.AddWorkspace(syncedWorkspace, compareResultModel.NeedUploadWorkspaces);

                    // Iterates over a copy, because the recursive calls add models to child
                    // collections and must not disturb this enumeration.
                    List<MapModel> subRenderingMaps = new List<MapModel>();
                    subRenderingMaps.AddRange(renderingMapModel.ChildFileModels);
                    foreach (MapModel localSubMap in subRenderingMaps)
                    {
                        MapModel subSyncedFile =
                            syncedMapModel.ChildFileModels.FirstOrDefault(p =>
                                p.Identifier.Equals(localSubMap.Identifier));
                        // When no synced child with the same id exists, subSyncedFile is null and
                        // the child is handled as new by the branch above.
                        CompareRenderingFilesWithSyncedFiles(localSubMap, subSyncedFile, syncedWorkspace,
                            compareResultModel);
                    }
                }
                else
                {
                    //已经更新了则不更新，否则需要将最新下载的内容返回
                    MapModel uploadedMap =
                        compareResultModel.NeedUploadMaps.FirstOrDefault(p =>
                            p.Identifier.Equals(renderingMapModel.Identifier));
                    MapModel needSaveMap =
                        compareResultModel.NeedSaveMaps.FirstOrDefault(p =>
                            p.Identifier.Equals(renderingMapModel.Identifier));
                    // The map is already queued for upload, so the rendered model replaces the
                    // synced one. Any conflict copy attached during comparison is first re-linked
                    // both ways to the rendered model.
                    if (uploadedMap != null)
                    {
                        MapModel conflictFile = uploadedMap.ConflictFile;
                        if (conflictFile != null) //需要上传
                        {
                            renderingMapModel.ConflictFile = conflictFile;
                            renderingMapModel.ConflictFileId = conflictFile.Identifier;
                            conflictFile.ConflictOriginalFile = renderingMapModel;

                            // In the conflict case the workspace is not added to the upload list
                            // here, unlike the non-conflict case below.
                            ReplaceSyncedFileWithLocalNewFile(renderingMapModel, syncedMapModel, compareResultModel);
                        }
                        else
                        {
                            ReplaceSyncedFileWithLocalNewFile(renderingMapModel, syncedMapModel, compareResultModel);
                            SyncDataRebuilder.AddWorkspace(renderingMapModel.WorkSpaceModel, compareResultModel.NeedUploadWorkspaces);
                        }
                    }
                    else if (needSaveMap != null)
                    {
                        //当前渲染文件已经上传但是紧接着又修改了
                        string syncModifyTime = syncedMapModel.CloudHightPriorityModifyTime;
                        string uploadTime = renderingMapModel.UploadTime;
                        bool cloudChanged = false;
                        if (!string.IsNullOrEmpty(syncModifyTime))
                        {
                            // For example, with an upload at 10:00 and a high-priority cloud
                            // change at 10:02, the result is positive and cloudChanged becomes
                            // true. An empty cloud time leaves it false.
                            int changeCompare = Utils.CompareDateTime(syncModifyTime, uploadTime);
                            if (changeCompare > 0)
                            {
                                //有修改且在同步上传之后
                                cloudChanged = true;
                            }
                        }

                        if (cloudChanged)
                        {
                            // Only Comman-priority local edits are treated as a conflict. For
                            // other priorities nothing is queued, and the downloaded version
                            // stands.
                            if (renderingMapModel.ModifyPriority == ModifyPriority.Comman)
                            {
                                //LastSyncTime前后已经被修改，则冲突
                                FileSyncConflictHandler.HandleFileConflict(syncedMapModel, renderingMapModel,
                                    compareResultModel);

                                if (renderingMapModel.ParentFileModel != null)
                                {
                                    MapModel parentMap = renderingMapModel.ParentFileModel;
                                    MapModel syncedParentMap = syncedMapModel.ParentFileModel;
                                    ReplaceSyncedFileWithLocalNewFile(parentMap, syncedParentMap, compareResultModel);

                                }

                                SyncDataRebuilder.AddWorkspace(renderingMapModel.WorkSpaceModel,
                                    compareResultModel.NeedUploadWorkspaces);
                            }
                            //如果仅仅是节点变化，则忽略，为了获取节点信息
                        }
                        else
                        {
                            // The cloud did not change after the last upload, so the local edit
                            // simply wins and is queued.
                            ReplaceSyncedFileWithLocalNewFile(renderingMapModel, syncedMapModel, compareResultModel);
                            SyncDataRebuilder.AddWorkspace(renderingMapModel.WorkSpaceModel, compareResultModel.NeedUploadWorkspaces);
                        }
                    }
                    else
                    {
                        // The map is in neither list, so the rendered edit wins outright.
                        ReplaceSyncedFileWithLocalNewFile(renderingMapModel, syncedMapModel, compareResultModel);
                        SyncDataRebuilder.AddWorkspace(renderingMapModel.WorkSpaceModel, compareResultModel.NeedUploadWorkspaces);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged under this type's full name and then rethrown, so the
                // whole compare pass stops and the caller sees the failure.
                Logger.LogException(this.GetType().FullName, ex);
                throw ex;
            }
        }

        /// <summary>
        /// 将渲染中的工作空间与云端数据比较
        /// </summary>
        /// <param name="renderingWorkspaces"></param>
        /// <param name="syncedWorkspaces"></param>
        public void CompareRenderingWorkspacesWithSyncedWorkspaces(List<WorkSpaceModel> renderingWorkspaces,
            List<WorkSpaceModel> syncedWorkspaces, SyncCompareResultModel compareResultModel)
        {
            // Each rendered workspace is matched by identifier. A match is compared from the root
            // down, while an unmatched workspace is treated as new.
            foreach (WorkSpaceModel renderingWorkspace in renderingWorkspaces)
            {
                WorkSpaceModel syncedWorkspace =
                    syncedWorkspaces.FirstOrDefault(p => p.identifier.Equals(renderingWorkspace.identifier));
                if (syncedWorkspace != null)
                {
                    /*很有可能是工作空间被合并了，不能直接以LocalModifyTime判断！！！！！！！！！！！！！！！！！！！！
                     * 并且是合并了一部分，不合并另一部分
                     */
                    MapModel renderingRootMap = renderingWorkspace.rootFileModel;
                    MapModel syncedRootMap = syncedWorkspace.rootFileModel;

                    CompareRenderingFilesWithSyncedFiles(renderingRootMap, syncedRootMap, syncedWorkspace,
                        compareResultModel);
                }
                else
                {
                    // The caller's list is mutated here. Through
                    // getNewLocalWorkspaceByCloudChangeMaps, the new workspace becomes part of the
                    // returned local workspaces.
                    syncedWorkspaces.Add(renderingWorkspace);

                    SyncDataRebuilder.AddWorkspace(renderingWorkspace, compareResultModel.NeedUploadWorkspaces);
                    //一个新建的空间，根地图ID已经被记录在空间中
                    SyncDataRebuilder.AddMap(renderingWorkspace.rootFileModel, compareResultModel.NeedUploadMaps,true);
                }
            }
        }

        /// <summary>
        /// 检查渲染中地图是否已经被不同的Id重复建立
        /// </summary>
        /// <param name="syncedWorkspaces"></param>
        /// <param name="compareResultModel"></param>
        private void CheckAndReplaceRenderingMap(List<WorkSpaceModel> syncedWorkspaces,
            SyncCompareResultModel compareResultModel)
        {
            // Without an open map there is nothing to reconcile, and NeedReRenderMap is left
            // unchanged.
            if (RenderingMap == null)
            {
                return;
            }
            //只取文件节点和导图节点
            List<MapModel> syncedMaps = new List<MapModel>();

            // Flattens every synced workspace tree into one list, so the open map can be found by
            // id wherever it lives.
            foreach (WorkSpaceModel workSpaceModel in syncedWorkspaces)
            {
                if (workSpaceModel.rootFileModel != null)
                {
                    syncedMaps.AddRange(workSpaceModel?.rootFileModel?.GetAllMapModel());
                }
            }
            MapModel renderingMap = RenderingMap;
            var syncedMap = syncedMaps.FirstOrDefault(p => p.Identifier.Equals(renderingMap.Identifier));
            // The open map is no longer present in the merged data, so the view must be rebuilt.
            if (syncedMap == null)
            {
                //当前打开的渲染导图被删除
                NeedReRenderMap = true;
                return;
            }
            // Only maps not edited after FileSyncStartTime are handled below. Later edits were
            // already reconciled by CompareRenderingFilesWithSyncedFiles.
            int compareResult =
                Utils.CompareDateTime(renderingMap.ModifyTime, FileSyncStartTime);

            //如果还没有同步就访问了渲染地图的节点数据则需要重新取数据
            if (compareResult <= 0)
            {
                // A save entry with the same id means that a downloaded version exists for the
                // open map.
                MapModel updatedMap =
                    compareResultModel.NeedSaveMaps.FirstOrDefault(p => p.Identifier.Equals(renderingMap.Identifier));
                if (updatedMap != null)
                {
                    // The cloud was changed by a high-priority edit after this client's upload, so
                    // the displayed nodes are outdated and a re-render is requested instead of a
                    // merge.
                    compareResult = Utils.CompareDateTime(updatedMap.CloudHightPriorityModifyTime, renderingMap.UploadTime);
                    if (compareResult > 0) //正在压缩数据并且云端已更新则需要同步后重新访问节点
                    {
                        NeedReRenderMap = true;
                        return;
                    }
                    // A conflict pair exists, so the rendered model takes over the conflict links
                    // and replaces the downloaded model in the lists and the tree. The identity
                    // that the upper layer loaded therefore stays in use.
                    if (updatedMap.ConflictFile != null && updatedMap.ConflictFile.ConflictOriginalFile != null)
                    {
                        //覆盖掉本地的，只需要告诉上层
                        renderingMap.ConflictFile = updatedMap.ConflictFile;
                        renderingMap.ConflictFileId = updatedMap.ConflictFileId;

                        updatedMap.ConflictFile.ConflictOriginalFile = renderingMap;
                        //sync时，没有打开冲突文件的时候，本地中已经使用了云端的数据，但ID并没有改变，
                        //需要改变，上层的通知是加载的这个文件
                        ReplaceSyncedFileWithLocalNewFile(renderingMap, updatedMap, compareResultModel);
                    }
                    else
                    {
                        // Without a conflict, the rendered model adopts the downloaded upload time
                        // and name. It is then put in place of the synced model, so the open
                        // instance stays the one kept.
                        renderingMap.UploadTime = updatedMap.UploadTime;
                        renderingMap.Name = updatedMap.Name;

                        syncedMap = syncedMaps.FirstOrDefault(p => p.Identifier.Equals(renderingMap.Identifier));

                        if (syncedMap != null)
                        {
                            FileSyncHelper.ReplaceMapWithNewMap(syncedMap, renderingMap,true);
                        }
                    }
                }
                else
                {
                    // No downloaded version exists, so the rendered model simply replaces the
                    // synced model of the same id.
                    syncedMap = syncedMaps.FirstOrDefault(p => p.Identifier.Equals(renderingMap.Identifier));
                    if (syncedMap != null)
                    {
                        FileSyncHelper.ReplaceMapWithNewMap(syncedMap, renderingMap, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the merge in three passes over the same localWorkspaces list, which it mutates and
        /// returns: a rebuild from cloud data, a comparison against the rendered workspaces when
        /// needCompare is set, and a reconciliation of the open map.
        /// </summary>
        protected List<WorkSpaceModel> getNewLocalWorkspaceByCloudChangeMaps(List<WorkSpaceModel> localWorkspaces,
            List<WorkSpaceModel> cloudWorkSpaces,
            SyncCompareResultModel compareResultModel, bool needCompare, bool needCheckRenderingMap = true)
        {
            List<MapModel> allLocalMaps = new List<MapModel>();
            foreach (WorkSpaceModel workSpaceModel in localWorkspaces)
            {
                if (workSpaceModel.rootFileModel != null)
                {
                    allLocalMaps.AddRange(workSpaceModel.rootFileModel.GetAllMapModel());
                }
            }
            // Captured before RebuildSyncedFiles runs. The open-map pass therefore depends on
            // whether the caller's result model already held maps to save.
            bool hasChangedMaps = compareResultModel.NeedSaveMaps != null && compareResultModel.NeedSaveMaps.Count > 0;

            // The rendering map is passed in so that the rebuild can take the open map into
            // account while merging cloud and local trees.
            SyncDataRebuilder.RebuildSyncedFiles(localWorkspaces, cloudWorkSpaces, compareResultModel
                , RenderingMap);
            //(syncedWorkspaces=>以服务器成功返回的数据为基准)第一道处理，反向同步本地比云端中较新的修改模型
            if (needCompare)
            {
                //(renderingWorkspaces=>渲染区中工作空间)第二道处理->比较渲染区中的ID是否与云端的数据一致
                CompareRenderingWorkspacesWithSyncedWorkspaces(GetRenderingWorkspaces(), localWorkspaces,
                    compareResultModel);
            }
            //修正渲染的地图，如果两次相同ID地图的修改时间一致，则用最新的地图替换渲染区的地图（相同内容与云端比较，
            //一一对应，已经替换了文件名，修改时间等属性，只需要替换掉Syned模型就OK了
            if (hasChangedMaps&& needCheckRenderingMap)
            {
                // Both steps run only when downloaded maps exist. Without them, the rendered
                // models cannot have gone stale.
                CheckAndReplaceRenderingMap(localWorkspaces, compareResultModel);

                //移除和与渲染地图ID和名称相同的地图，重建的可能与渲染的不一致（地图可能已经有被替换了）
                SyncDataRebuilder.UpdateSyncedMapsNodeDataAndContentMapInfo(localWorkspaces
                    , GetRenderingWorkspaces());
            }
            
            return localWorkspaces;
        }

        /// <summary>
        /// 获取动态渲染地图信息
        /// </summary>
        /// <returns></returns>
        public List<WorkSpaceModel> GetRenderingWorkspaces()
        {
            // Gathers the workspace of each root node in the file tree. Contains keeps a workspace
            // from being listed twice when several roots share it.
            List<WorkSpaceModel> workspaces = new List<WorkSpaceModel>();
            if (FileMgr != null)
            {
                foreach (FileTreeNode rootNode in FileMgr.Nodes)
                {
                    MapModel rootMap = rootNode.MapModel;
                    WorkSpaceModel workspace = rootMap.WorkSpaceModel;
                    if (!workspaces.Contains(workspace))
                    {
                        workspaces.Add(workspace);
                    }
                }
            }

            // All workspaces are read from SQLite on every call, and their three timestamps are
            // copied onto the rendered objects. Each call therefore mutates those objects and
            // costs a database read.
            var workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            List<WorkSpaceModel> localWorkspaces = workSpaceRepository.GetAll();
            foreach (WorkSpaceModel workspace in workspaces)
            {
                WorkSpaceModel localModel =
                    localWorkspaces.FirstOrDefault(p => p.identifier.Equals(workspace.identifier));
                if (localModel != null)
                {
                    workspace.ModifyTime = localModel.ModifyTime;
                    workspace.UploadTime = localModel.UploadTime;
                    workspace.CreateTime = localModel.CreateTime;
                }
            }

            // With no FileMgr the list is empty, although the database read above still takes
            // place.
            return workspaces;
        }

        public List<MapModel> GetRenderingMaps()
        {
            // Collects in depth-first pre-order. For example, a root R with children A (which
            // holds A1) and B yields [R, A, A1, B].
            List<MapModel> GetSubRenderingMaps(FileTreeNode treeNode)
            {
                List<MapModel> subMaps = new List<MapModel>();
                if (treeNode != null)
                {
                    subMaps.Add(treeNode.MapModel);
                    foreach (FileTreeNode childNode in treeNode.Children)
                    {
                        subMaps.AddRange(GetSubRenderingMaps(childNode));
                    }
                }

                return subMaps;
            }

            List<MapModel> renderingMaps = new List<MapModel>();
            if (FileMgr != null)
            {
                foreach (FileTreeNode rootNode in FileMgr.Nodes)
                {
                    // Maps come from the tree nodes themselves, so only maps that have a node in
                    // the file tree are returned.
                    renderingMaps.AddRange(GetSubRenderingMaps(rootNode));
                }
            }

            return renderingMaps;
        }

        public List<MapModel> GetRenderingMaps(List<MapModel> maps)
        {
            // Unlike the parameterless overload, this searches each rendered workspace's MapModels
            // list rather than the tree nodes.
            List<WorkSpaceModel> workspaces = GetRenderingWorkspaces();
            List<MapModel> renderingMaps = new List<MapModel>();
            // A null or empty input yields an empty list without searching.
            if (maps != null && maps.Count() > 0)
            {
                if (workspaces != null && workspaces.Count() > 0)
                {
                    foreach (WorkSpaceModel wp in workspaces)
                    {
                        List<MapModel> ms = wp.MapModels;
                        if (ms != null)
                        {
                            foreach (MapModel map in maps)
                            {
                                try
                                {
                                    //列举出所有知识库
                                    renderingMaps.AddRange(ms.FindAll(s => s.Identifier.Equals(map.Identifier)));
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }
                }
            }

            return renderingMaps;
        }

        /// <summary>
        /// Same search as the overload above, keyed by id strings instead of map models.
        /// </summary>
        public List<MapModel> GetRenderingMaps(List<string> mapIds)
        {
            List<WorkSpaceModel> workspaces = GetRenderingWorkspaces();
            List<MapModel> renderingMaps = new List<MapModel>();
            if (mapIds != null && mapIds.Count() > 0)
            {
                if (workspaces != null && workspaces.Count() > 0)
                {
                    foreach (WorkSpaceModel wp in workspaces)
                    {
                        List<MapModel> ms = wp.MapModels;
                        if (ms != null)
                        {
                            foreach (string mapId in mapIds)
                            {
                                try
                                {
                                    //列举出所有知识库
                                    renderingMaps.AddRange(ms.FindAll(s => s.Identifier.Equals(mapId)));
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }
                }
            }

            return renderingMaps;
        }

        /// <summary>
        /// 将未压缩的地图模型列表数据保存到回收站
        /// </summary>
        /// <param name="mapModels"></param>
        /// <returns></returns>
        private bool SaveData2Recycle(List<MapModel> mapModels)
        {
            // A null or empty list counts as success, so callers can pass an empty recycle list
            // unconditionally.
            if (mapModels == null || mapModels.Count == 0)
            {
                return true;
            }

            // Maps and nodes are written to the recycle database, while missing nodes are read
            // from the normal SQLite store.
            MapRepository mapRepository = new MapRepository(DatabaseType.Recycle);
            NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
            //压缩地图模型
            List<MapModel> recycleMapModels = new List<MapModel>();
            List<RecycleRecord> recycleRecords = new List<RecycleRecord>();
            foreach (MapModel mapModel in mapModels)
            {
                // Local maps may not have their nodes loaded yet, so nodes are fetched for every
                // sub-map that lacks a root node.
                if (!mapModel.IsCloudFile)
                {
                    List<MapModel> subMaps = mapModel.GetAllMapModel();
                    foreach (MapModel subMap in subMaps)
                    {
                        if (subMap.RootNodeModel == null)
                        {
                            // The returned list is discarded here. The call is made for its effect
                            // on subMap before the copy is taken.
                            nodeRepository.GetNodeModelsByMap(subMap);
                        }
                    }
                }
                else
                {
                    // Cloud files are expected to carry their nodes already. A file without them
                    // is only logged, and it is still copied without nodes.
                    if (mapModel.FileType == MMMapType.File&& mapModel.RootNodeModel==null)
                    {
                        Logger.LogError("从云端下载的文件没有节点信息！", null);
                    }
                }

                // The copy keeps the parent and workspace ids of the original, so the recycle
                // entry can later be put back in place.
                MapModel recycleMap = mapRepository.CopyMapModel(mapModel, false);
                recycleMap.ParentIdentifier = mapModel.ParentIdentifier;
                recycleMap.WorkSpaceIdentifier = mapModel.WorkSpaceIdentifier;
                // Every map in the copied subtree is saved, but only one recycle record is made
                // per top-level input map.
                List<MapModel> recycleMaps = recycleMap.GetAllMapModel();
                recycleMapModels.AddRange(recycleMaps);
                RecycleRecord rr = new RecycleRecord(recycleMap);
                recycleRecords.Add(rr);
            }
            List<NodeModel> nodeModels = new List<NodeModel>();
            foreach (MapModel mapModel in recycleMapModels)
            {
                var tempNodeModels = mapModel.NodeModels.ToList();
                nodeModels.AddRange(tempNodeModels);
                // The copies are stripped of modify state so that recycled data never appears as
                // pending changes.
                mapModel.ModifyPriority = ModifyPriority.None;
                mapModel.FileModifyPriority = ModifyPriority.None;
                mapModel.ModifyTime = null;
            }

            mapRepository.SaveToDatabase(recycleMapModels);
            //保存节点信息
            var recycleNodeRepository = new NodeRepository(DatabaseType.Recycle);
            //幂等性
            recycleNodeRepository.SaveToDatabase(nodeModels);
            //保存回收站文件记录
            var recycleRecordRepository = new RecycleRepository(DatabaseType.Recycle);
            //幂等性
            bool result = recycleRecordRepository.SaveToDatabase(recycleRecords);
            // Only the outcome of saving the records decides the result. The map and node saves
            // above do not affect it.
            return result;
        }

        /// <summary>
        /// 将云端数据保存到本地
        /// </summary>
        protected void SaveCloudData2Local(SyncCompareResultModel compareResultModel, ResultCallback callback)
        {
            // Nothing to store, so success is reported at once without touching any database.
            if (compareResultModel.NeedSaveWorkspaces.Count == 0 && compareResultModel.NeedSaveMaps.Count == 0 &&
                compareResultModel.NeedSaveRecycleMaps.Count == 0)
            {
                callback?.Invoke(TaskStatusCode.Success);
                return;
            }

            try
            {
                // The recycle bin is written first. If that fails, DataSaveFail is reported and no
                // workspace or map is saved.
                if (compareResultModel.NeedSaveRecycleMaps.Count > 0)
                {
                    //去除重复项
                    List<MapModel> distinctList = compareResultModel.NeedSaveRecycleMaps.Distinct(new MapComparer())
                        .ToList();
                    bool result = SaveData2Recycle(distinctList);
                    if (!result) //放入回收站失败需要赶紧返回告知用户无法保存空间
                    {
                        callback?.Invoke(TaskStatusCode.DataSaveFail);
                        return;
                    }
                }

                // The database work is wrapped in DataTransactionChangeAction on the UI thread.
                // Its success flag selects Success or DataSaveFail for the callback.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DataInstanceManager.DataTransactionChangeAction(
                        () =>
                        {
                            var workspaceRepository =
                                new WorkSpaceRepository(DatabaseType.SQLite);
                            var mapRepository = new MapRepository(DatabaseType.SQLite);
                            var nodeRepository = new NodeRepository(DatabaseType.SQLite);
                            if (compareResultModel.NeedSaveWorkspaces.Count > 0)
                            {
                                // The saved workspace that holds the open map records that map as
                                // the last opened file.
                                WorkSpaceModel renderingWorkspace = compareResultModel.NeedSaveWorkspaces.FirstOrDefault(p => p.identifier.Equals(RenderingMap?.WorkSpaceIdentifier));
                                if (renderingWorkspace != null)
                                {
                                    renderingWorkspace.lastOpenFileID = RenderingMap?.Identifier;
                                }

                                workspaceRepository.SaveToDatabase(compareResultModel.NeedSaveWorkspaces);
                            }

                            if (compareResultModel.NeedSaveMaps.Count > 0)
                            {
                                List<NodeModel> nodeModels = new List<NodeModel>();
                                foreach (MapModel mapModel in compareResultModel.NeedSaveMaps)
                                {
                                    var tempNodeModels = mapModel.NodeModels.ToList();
                                    nodeModels.AddRange(tempNodeModels);
                                    // Maps still queued for upload, and conflict files, keep their
                                    // modified state. Only purely downloaded maps are marked
                                    // clean.
                                    if (!compareResultModel.NeedUploadMaps.Contains(mapModel) &&
                                        !mapModel.IsConflictFile)
                                    {
                                        ClearMapModifyState(mapModel);
                                    }
                                }

                                //图片节点单独建立一个List，在比较的过程中，只向此加入在云端新添加的节点，不会被本地数据
                                //覆盖，需要从正在渲染的地图中比较，将已经下载下来的图片节点的状态更改为已下载的状态
                                List<WorkSpaceModel> renderingWorkspaces = FileSyncManager.GetInstance().GetRenderingWorkspaces();
                                List<NodeModel> renderingNodeModels =new List<NodeModel>();
                                foreach (WorkSpaceModel wsModel in renderingWorkspaces)
                                {
                                    List<MapModel> renderingMaps = wsModel.rootFileModel?.GetAllMapModel();
                                    foreach (var renderingMap in renderingMaps)
                                    {
                                        renderingNodeModels.AddRange(renderingMap.GetNodeModels());
                                    }
                                }

                                List<NodeModel> renderingImgNodeModels = renderingNodeModels.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                                List<NodeModel> imgNodeModels = nodeModels.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                                // Downloaded image nodes take the upload flag of their rendered
                                // counterpart with the same id, so an image that is already
                                // uploaded is not marked as pending again.
                                foreach (NodeModel nodeModel in imgNodeModels)
                                {
                                    NodeModel renderingImgNodeModel = renderingImgNodeModels.FirstOrDefault(n =>n.Identifier.Equals(nodeModel.Identifier));
                                    if (renderingImgNodeModel != null)
                                    {
                                        nodeModel.NodeImageUploaded = renderingImgNodeModel.NodeImageUploaded;
                                    }
                                }
                                
                                // Maps are saved before their nodes, and both writes run inside
                                // the same transaction action.
                                mapRepository.SaveToDatabase(compareResultModel.NeedSaveMaps);
                                nodeRepository.SaveToDatabase(nodeModels);
                            }
                        }, (success) =>
                        {
                            if (success)
                            {
                                callback?.Invoke(TaskStatusCode.Success);
                            }
                            else
                            {
                                callback?.Invoke(TaskStatusCode.DataSaveFail);
                            }
                        }, true);
                });
            }
            catch (Exception ex)
            {
                Logger.LogException("保存云端数据出错！", ex);
                // Only exceptions raised before or while the transaction call runs reach this
                // point. They are reported as Exception.
                callback?.Invoke(TaskStatusCode.Exception);
            }
        }
        /// <summary>
        /// 更新工作空间到最新数据
        /// </summary>
        protected void UpdateSyncedFilesInfo(List<MapModel> uploadMaps, List<WorkSpaceModel> uploadWorkspaces, List<WorkSpaceModel> syncedWorkspaces)
        {
            // A null synced list stops the method before any update, even when upload data exists.
            if (syncedWorkspaces == null)
            {
                return ;
            }

            // Map times are applied to the rendered tree models, while workspace times go to the
            // synced workspaces. Entries that match nothing are skipped.
            List<MapModel> renderingMaps = GetRenderingMaps();
            //更新工作空间上传时间
            if (uploadWorkspaces != null)
            {
                foreach (WorkSpaceModel uploadWorkspace in uploadWorkspaces)
                {
                    WorkSpaceModel syncedWorkspace =
                        syncedWorkspaces.FirstOrDefault(p => p.identifier.Equals(uploadWorkspace.identifier));
                    if (syncedWorkspace != null)
                    {
                        syncedWorkspace.UploadTime = uploadWorkspace.UploadTime;
                    }
                }
            }

            if (uploadMaps != null)
            {
                foreach (MapModel uploadMap in uploadMaps)
                {
                    MapModel renderingMap = renderingMaps.FirstOrDefault(p => p.Identifier.Equals(uploadMap.Identifier));

                    if (renderingMap != null)
                    {
                        // The rendered map mirrors the times and both priorities of the uploaded
                        // model with the same id, so it no longer differs from what was sent.
                        renderingMap.UploadTime = uploadMap.UploadTime;
                        renderingMap.ModifyTime = uploadMap.ModifyTime;
                        renderingMap.ModifyPriority = uploadMap.ModifyPriority;
                        renderingMap.FileModifyPriority = uploadMap.FileModifyPriority;
                    }
                }
            }
        }

        /// <summary>
        /// 与ClearUploadedModifyState不同点在于可能也需要清理节点修改状态
        /// </summary>
        /// <param name="map"></param>
        protected void ClearMapModifyState(MapModel map)
        {
            // A null map is ignored.
            if (map != null)
            {
                map.ModifyPriority = ModifyPriority.None;
                map.FileModifyPriority = ModifyPriority.None;
                // A null ModifyTime is what ReplaceSyncedFileWithLocalNewFile reads as "no local
                // edits", so a cleared map is no longer queued for upload.
                map.ModifyTime = null;

                // The map's nodes are removed from the change check pool, so they are not reported
                // as modified again.
                FileModifyCheckManager.GetInstance().RemoveNodesFromModifiedCheckPool(map);
            }
        }

        /// <summary>
        /// 上传需要上传的数据
        /// </summary>
        /// <param name="needUploadWorkspaces"></param>
        /// <param name="needUploadMaps"></param>
        /// <param name="dataUploadResult"></param>
        protected void UploadLocalData2Cloud(List<WorkSpaceModel> needUploadWorkspaces,
            List<MapModel> needUploadMaps,
            out DataUploadResult dataUploadResult)
        {
            // When both lists are null or empty, a default result is returned and the server is
            // not contacted.
            if ((needUploadWorkspaces == null || !needUploadWorkspaces.Any()) &&
                (needUploadMaps == null || !needUploadMaps.Any()))
            {
                dataUploadResult = new DataUploadResult();
                return;
            }

            //保证mapID不会重复
            needUploadMaps = needUploadMaps.Distinct(new MapComparer()).ToList();

            var nodeRepository = new NodeRepository(DatabaseType.SQLite);
            List<NodeModel> needUploadNodes = new List<NodeModel>();
            int imageMaxSize = System.Convert.ToInt32(ConfigurationManager.AppSettings["ImageMaxSize"]);

            // Only File maps contribute nodes, while folders are sent as map records alone. Nodes
            // come from SQLite when the map has none loaded, and from memory otherwise.
            foreach (MapModel mapModel in needUploadMaps)
            {
                if (mapModel.FileType == MMMapType.File)
                {
                    if (mapModel.RootNodeModel == null)
                    {
                        //获取
                        List<NodeModel> modelModels = nodeRepository.GetNodeModelsByMap(mapModel);
                        needUploadNodes.AddRange(modelModels);
                    }
                    else
                    {
                        var tempNodes = mapModel.GetNodeModels().ToList();
                        needUploadNodes.AddRange(tempNodes);
                    }
                }
            }

            UploadDataInfo dataInfo = new UploadDataInfo();
            dataInfo.WorkspaceModels.AddRange(needUploadWorkspaces);
            dataInfo.MapModels.AddRange(needUploadMaps);
            dataInfo.NodeModels.AddRange(needUploadNodes);
            // The version stored by RequestCloudFileList is sent back with the data. If no request
            // ran on this instance, the value is null.
            dataInfo.weights = this.SyncVersion;
            ServerSessionUtil.UploadFileData(User.Instance, dataInfo, out dataUploadResult);

            string userEmail = dataUploadResult.UserEmail;
            string uploadTime = dataUploadResult.UploadTime;
            // A failed upload changes no local state, and the caller inspects dataUploadResult.
            if (dataUploadResult.Success)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // If the server returns no upload time, nothing below runs, including the
                    // database save and the success event.
                    if (!string.IsNullOrEmpty(uploadTime))
                    {
                        foreach (WorkSpaceModel workspaceModel in needUploadWorkspaces)
                        {
                            workspaceModel.UploadTime = uploadTime;
                        }

                        List<MapModel> renderingMaps = GetRenderingMaps();
                        foreach (MapModel map in needUploadMaps)
                        {
                            map.UploadTime = uploadTime;
                            map.IsConflictFile = false;
                            string modifyTime = map.ModifyTime;
                            //获取最新的map
                            int compareResult = Utils.CompareDateTime(modifyTime, DataUploadStartTime);
                            bool needClearModifyState = false;
                            // A map is cleared only when it was not edited after
                            // DataUploadStartTime, or when no cutoff was recorded. For example,
                            // with a cutoff of 10:00, an edit at 09:58 is cleared, while an edit
                            // at 10:01 stays pending for the next sync.
                            if (compareResult <= 0 || string.IsNullOrEmpty(DataUploadStartTime))
                            {
                                //上传成功后内存模型未变。
                                needClearModifyState = true;
                                //比较同ID地图，可能是上传的本地文件（可能渲染的文件已经被替换）
                                if (renderingMaps.Count > 0)
                                {
                                    MapModel renderingMap = renderingMaps.Find(s => s.Identifier.Equals(map.Identifier));
                                    // The uploaded model may be a replaced copy of the rendered
                                    // one. In that case the rendered instance is stamped too, and
                                    // if it was edited after the cutoff, the uploaded model also
                                    // keeps its modified state.
                                    if (renderingMap != null && renderingMap != map)
                                    {
                                        renderingMap.UploadTime = map.UploadTime;
                                        renderingMap.IsConflictFile = false;
                                        string renderingModifyTime = renderingMap.ModifyTime;
                                        int changeCompareResult =
                                            Utils.CompareDateTime(renderingModifyTime,
                                                DataUploadStartTime);
                                        if (changeCompareResult <= 0 || string.IsNullOrEmpty(DataUploadStartTime))
                                        {
                                            ClearMapModifyState(renderingMap);
                                        }
                                        else
                                        {
                                            needClearModifyState = false;
                                        }
                                    }
                                }
                            }

                            //上传之后，如果没有修改则修改map的ModifyPriority为0 fileModifyPriority为0
                            if (needClearModifyState)
                            {
                                ClearMapModifyState(map);
                            }
                        }

                        MapModel tempUploadMap = null;
                        if (RenderingMap != null)
                        {
                            tempUploadMap = needUploadMaps.FirstOrDefault(p =>
                                p.Identifier.Equals(RenderingMap?.Identifier));
                        }

                        // The open map is stamped separately, because it may be a different
                        // instance from the one in the upload list. Its check does not treat an
                        // empty cutoff as "unchanged".
                        if (tempUploadMap != null)
                        {
                            RenderingMap.UploadTime = uploadTime;
                            RenderingMap.IsConflictFile = false;
                            string modifyTime = RenderingMap.ModifyTime;
                            int changeCompareResult = Utils.CompareDateTime(modifyTime, DataUploadStartTime);
                            if (changeCompareResult <= 0)
                            {
                                ClearMapModifyState(RenderingMap);
                            }
                        }

                        WorkSpaceRepository workspaceRepository =
                            new WorkSpaceRepository(DatabaseType.SQLite);
                        MapRepository mapRepository =
                            new MapRepository(DatabaseType.SQLite);
                        List<NodeModel> imgNodeModels =
                            needUploadNodes.FindAll(p => p.NodeType == MMNodeType.ImageNode);
                        // Only image nodes from this upload are passed on to the image uploader,
                        // with false as the second argument.
                        ImageUploader.GetInstance().UploadImages2Cloud(imgNodeModels, false);

                        //更新数据
                        DataInstanceManager.DataTransactionChangeAction(
                            () =>
                            {
                                workspaceRepository.SaveToDatabase(
                                    needUploadWorkspaces);
                                mapRepository.SaveToDatabase(
                                    needUploadMaps);
                            }, null, false);
                        //发布上传成功消息
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FileUploadSuccessEvent>().Publish(true);
                    }
                });
            }
        }

        /// <summary>
        /// 从云端删除工作空间
        /// </summary>
        /// <param name="spaceID"></param>
        /// <param name="awaited">是否等待执行结果并刷新列表</param>
        public async void DeleteWorkSpaceFromCloud(string spaceID,bool awaited)
        {
            // An empty or null id does nothing.
            if (!string.IsNullOrEmpty(spaceID))
            {
                try
                {
                    List<string> workList = new List<string>();
                    workList.Add(spaceID);
                    // When awaited, the recycle request runs on the thread pool. The continuation
                    // then publishes refreshes of the cloud file list and of the cloud recycle
                    // list, but only if the server reports success.
                    if (awaited)
                    {
                        bool isSuccess = await Task<bool>.Run(() =>
                        {
                            ServerHelp serverHelp = new ServerHelp();
                            return serverHelp.RequestRecycleData(workList, new List<string>());
                        });
                        if (isSuccess)
                        {
                            //刷新云文件和文件回收站
                            EventAggregatorRepository.GetInstance().eventAggregator
                                .GetEvent<RefreshCloudFileList>().Publish(true);
                            EventAggregatorRepository.GetInstance().eventAggregator
                                .GetEvent<RefreshCloudRecycleList>().Publish(true);
                        }
                    }
                    else
                    {
                        // Fire and forget: the result is discarded, and failures inside the task
                        // are not logged by the catch below.
                        Task.Run(() =>
                        {
                            ServerHelp serverHelp = new ServerHelp();
                            return serverHelp.RequestRecycleData(workList, new List<string>());
                        });
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException("删除云端项目出错！", e);
                }
            }
        }


        /// <summary>
        /// Nested in this class, so outside code names it SyncBaseManager.UpDownLoadType. Its three
        /// values take the default numbering 0, 1 and 2 in declaration order.
        /// </summary>
        public enum UpDownLoadType
        {
            /// <summary>
            /// 主动检测但手动上传
            /// </summary>
            Auto,

            /// <summary>
            /// 手动上传
            /// </summary>
            ManualUpload,

            /// <summary>
            /// 手动下载
            /// </summary>
            ManualDownload
        }
    }
}
