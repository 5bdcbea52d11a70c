/*
 * Resolves sync conflicts between a cloud map and its local counterpart by filling the lists on a
 * SyncCompareResultModel (maps and workspaces to save, upload or recycle); nothing is written
 * here. Conflict data that came from this same device is handed to FileSyncHelper's upload path
 * instead of being duplicated. The automatic handlers copy the cloud map, either into a new
 * workspace or as a sibling of the local map, cross-link the original and the copy, and stamp both
 * with High priority. The manual path first marks maps with SetFileConflictState. Later, one
 * HandleConflictWithHandleType* method walks ConflictMaps (cloud map as key, local map as value),
 * queues work for the chosen side, clears the conflict state and removes each handled pair.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Common;
using Infrastucture;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// All members are static and keep no state of their own; every result goes into the
    /// SyncCompareResultModel or lists passed in by the caller.
    /// </summary>
    public class FileSyncConflictHandler
    {
        /// <summary>
        /// 同步冲突处理（未采用手动解决冲突）
        /// </summary>
        /// <param name="conflictMap">冲突的云端文件</param>
        /// <param name="originalMap">冲突的本地文件</param>
        /// <param name="compareResultModel">同步对比结果</param>
        public static void HandleFileConflict(MapModel conflictMap, MapModel originalMap, SyncCompareResultModel compareResultModel)
        {
            // The current device code is compared with the code stamped on the cloud map to detect
            // conflict copies that this device uploaded earlier.
            var deviceCode = SyncUtils.GetCurrentDeviceCode();

            // 跳过从当前设备生成的云端冲突数据，否则生成多个副本文件造成 冲突-副本 无限递归
            if (!string.IsNullOrEmpty(conflictMap.DeviceCode) && !string.IsNullOrEmpty(deviceCode)
                && conflictMap.DeviceCode.Equals(deviceCode)) // 当前设备添加的数据
            {
                // Passed by ref as false; whatever the helper writes back is ignored, because the
                // method returns right after.
                bool isConflictWhenPull = false; // 【1】上传同步阶段处理冲突
                FileSyncHelper.AddFileToNeedUploadMapsList(conflictMap, originalMap, compareResultModel, ref isConflictWhenPull);
                return;
            }

            // case1 : 工作空间重名导致页面id冲突，或者是冲突为文件夹冲突，此时 把 map copy出一份副本成为工作空间跟文件，与原文件共同存在
            if (originalMap == originalMap.WorkSpaceModel.rootFileModel)
            {
                // Case 1 is reached only when originalMap is its workspace's root file, so the
                // copy cannot be placed under a parent and gets a workspace of its own.
                WorkSpaceRepository workSpaceRepo = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
                MapRepository mapRepo = new MapRepository(DAL.DatabaseType.SQLite);

                // The copy gets its own Identifier, which is then stored in
                // originalMap.ConflictFileId.
                MapModel copyMap = mapRepo.CopyMapModel(conflictMap, false);
                // The new workspace is queued both to be saved locally and to be uploaded, so the
                // copy exists on both sides.
                WorkSpaceModel copyWorkSpace = workSpaceRepo.CreateNewByMap(copyMap);
                compareResultModel.NeedSaveWorkspaces.Add(copyWorkSpace);
                compareResultModel.NeedUploadWorkspaces.Add(copyWorkSpace);
                // The whole tree of the copy is queued, not just its root, so every sub-map of the
                // cloud version is saved and uploaded.
                var copyMaps = copyMap.GetAllMapModel();
                compareResultModel.NeedSaveMaps.AddRange(copyMaps);
                compareResultModel.NeedUploadMaps.AddRange(copyMaps);

                // The original tree is queued only for upload; the original root itself is queued
                // for saving further down, after its conflict links have been set.
                var originalMaps = originalMap.GetAllMapModel();
                compareResultModel.NeedUploadMaps.AddRange(originalMaps);

                // Links run both ways: the original holds the copy and its identifier, and the
                // copy points back to the original.
                originalMap.ConflictFile = copyMap;
                originalMap.ConflictFileId = copyMap.Identifier;
                copyMap.ConflictOriginalFile = originalMap;

                // Both maps get High priority and a fresh ModifyTime, so they win the next
                // priority or time comparison.
                UpdateFileToHighModifyPriority(originalMap);
                UpdateFileToHighModifyPriority(copyMap);

                compareResultModel.NeedSaveMaps.Add(originalMap);
            }
            // case2 : 文件id冲突，此时把 云端map 生成一份副本 关联于原map下
            else
            {
                // Case 2 needs a parent to hold the sibling copy; when originalMap has no
                // ParentFileModel, nothing is queued and the conflict is left as it is.
                if (originalMap.ParentFileModel != null)
                {
                    MapModel parentMap = originalMap.ParentFileModel;
                    MapRepository mapRepo = new MapRepository(DAL.DatabaseType.SQLite);
                    // The copy is given the original's parent by both identifier and reference
                    // before it is inserted, so it sits beside the original in the same folder.
                    MapModel copyMap = mapRepo.CopyMapModel(conflictMap, false);
                    UpdateFileToHighModifyPriority(copyMap);
                    copyMap.ParentIdentifier = originalMap.ParentIdentifier;
                    copyMap.ParentFileModel = originalMap.ParentFileModel;
                    // The original's position among its siblings is passed to InsertSubModel, so
                    // the copy is placed relative to the original rather than at an arbitrary
                    // place in the list.
                    var idxOfOriginal = parentMap.ChildFileModels.IndexOf(originalMap);
                    mapRepo.InsertSubModel(copyMap, idxOfOriginal, false, parentMap);
                    // The parent's child list has changed, so the parent is raised to High
                    // priority and queued for both save and upload.
                    UpdateFileToHighModifyPriority(parentMap);

                    compareResultModel.NeedSaveMaps.Add(parentMap);
                    compareResultModel.NeedUploadMaps.Add(parentMap);
                    var copyMaps = copyMap.GetAllMapModel();
                    compareResultModel.NeedSaveMaps.AddRange(copyMaps);
                    compareResultModel.NeedUploadMaps.AddRange(copyMaps);

                    // 树内地图可能存在变化，需要重新上传
                    var originalMaps = originalMap.GetAllMapModel();
                    compareResultModel.NeedUploadMaps.AddRange(originalMaps);

                    // 树内地图可能存在变化，需要重新上传
                    var tobeMoveWorkspace = compareResultModel.NeedSaveWorkspaces.Find(p => p.identifier.Equals(originalMap.WorkSpaceModel.identifier));
                    // The original's workspace is queued for upload only when no workspace with
                    // the same identifier is already waiting in NeedSaveWorkspaces.
                    if (tobeMoveWorkspace == null)
                    {
                        compareResultModel.NeedUploadWorkspaces.Add(originalMap.WorkSpaceModel);
                    }

                    // Same two-way linking and priority bump as in case 1, followed by queuing the
                    // original root for saving.
                    originalMap.ConflictFile = copyMap;
                    originalMap.ConflictFileId = copyMap.Identifier;
                    copyMap.ConflictOriginalFile = originalMap;

                    UpdateFileToHighModifyPriority(originalMap);
                    UpdateFileToHighModifyPriority(copyMap);

                    compareResultModel.NeedSaveMaps.Add(originalMap);
                }
            }

        }


        /// <summary>
        /// Same flow as HandleFileConflict, except a ConflictHandleType of UseLocal also takes the
        /// upload shortcut.
        /// </summary>
        public static void HandleFileConflictNew(MapModel conflictMap, MapModel originalMap, SyncCompareResultModel compareResultModel)
        {
            // Because && binds tighter than ||, the condition below reads (device codes match) ||
            // UseLocal; for example, with UseLocal set and different device codes, the upload path
            // is still taken.
            var deviceCode = SyncUtils.GetCurrentDeviceCode();

            // 跳过从当前设备生成的云端冲突数据，否则生成多个副本文件造成 冲突-副本 无限递归
            if (!string.IsNullOrEmpty(conflictMap.DeviceCode) && !string.IsNullOrEmpty(deviceCode)
                && conflictMap.DeviceCode.Equals(deviceCode) 
                || compareResultModel.ConflictHandleType == FileSyncConflictHandleType.UseLocal) // 当前设备添加的数据 或者 强行使用本地的数据
            {
                bool isConflictWhenPull = false; // 【1】上传同步阶段处理冲突
                FileSyncHelper.AddFileToNeedUploadMapsList(conflictMap, originalMap, compareResultModel, ref isConflictWhenPull);
                return;
            }

            switch (compareResultModel.ConflictHandleType)
            {
                case FileSyncConflictHandleType.None:
                    break;
                case FileSyncConflictHandleType.UseLocal:
                    break;
                case FileSyncConflictHandleType.UseCloud:
                    break;
                default:
                    break;
            }
            
            // case1 : 工作空间重名导致页面id冲突，或者是冲突为文件夹冲突，此时 把 map copy出一份副本成为工作空间跟文件，与原文件共同存在
            if (originalMap == originalMap.WorkSpaceModel.rootFileModel)
            {
                // From here on the steps match case 1 and case 2 of HandleFileConflict line for
                // line.
                WorkSpaceRepository workSpaceRepo = new WorkSpaceRepository(DAL.DatabaseType.SQLite);
                MapRepository mapRepo = new MapRepository(DAL.DatabaseType.SQLite);

                MapModel copyMap = mapRepo.CopyMapModel(conflictMap, false);
                WorkSpaceModel copyWorkSpace = workSpaceRepo.CreateNewByMap(copyMap);
                compareResultModel.NeedSaveWorkspaces.Add(copyWorkSpace);
                compareResultModel.NeedUploadWorkspaces.Add(copyWorkSpace);
                var copyMaps = copyMap.GetAllMapModel();
                compareResultModel.NeedSaveMaps.AddRange(copyMaps);
                compareResultModel.NeedUploadMaps.AddRange(copyMaps);

                var originalMaps = originalMap.GetAllMapModel();
                compareResultModel.NeedUploadMaps.AddRange(originalMaps);

                originalMap.ConflictFile = copyMap;
                originalMap.ConflictFileId = copyMap.Identifier;
                copyMap.ConflictOriginalFile = originalMap;

                UpdateFileToHighModifyPriority(originalMap);
                UpdateFileToHighModifyPriority(copyMap);

                compareResultModel.NeedSaveMaps.Add(originalMap);
            }
            // case2 : 文件id冲突，此时把 云端map 生成一份副本 关联于原map下
            else
            {
                // As in HandleFileConflict, a local map without a parent leaves this case with
                // nothing queued.
                if (originalMap.ParentFileModel != null)
                {
                    MapModel parentMap = originalMap.ParentFileModel;
                    MapRepository mapRepo = new MapRepository(DAL.DatabaseType.SQLite);
                    MapModel copyMap = mapRepo.CopyMapModel(conflictMap, false);
                    UpdateFileToHighModifyPriority(copyMap);
                    copyMap.ParentIdentifier = originalMap.ParentIdentifier;
                    copyMap.ParentFileModel = originalMap.ParentFileModel;
                    var idxOfOriginal = parentMap.ChildFileModels.IndexOf(originalMap);
                    mapRepo.InsertSubModel(copyMap, idxOfOriginal, false, parentMap);
                    UpdateFileToHighModifyPriority(parentMap);

                    compareResultModel.NeedSaveMaps.Add(parentMap);
                    compareResultModel.NeedUploadMaps.Add(parentMap);
                    var copyMaps = copyMap.GetAllMapModel();
                    compareResultModel.NeedSaveMaps.AddRange(copyMaps);
                    compareResultModel.NeedUploadMaps.AddRange(copyMaps);

                    // 树内地图可能存在变化，需要重新上传
                    var originalMaps = originalMap.GetAllMapModel();
                    compareResultModel.NeedUploadMaps.AddRange(originalMaps);

                    // 树内地图可能存在变化，需要重新上传
                    var tobeMoveWorkspace = compareResultModel.NeedSaveWorkspaces.Find(p => p.identifier.Equals(originalMap.WorkSpaceModel.identifier));
                    if (tobeMoveWorkspace == null)
                    {
                        compareResultModel.NeedUploadWorkspaces.Add(originalMap.WorkSpaceModel);
                    }

                    originalMap.ConflictFile = copyMap;
                    originalMap.ConflictFileId = copyMap.Identifier;
                    copyMap.ConflictOriginalFile = originalMap;

                    UpdateFileToHighModifyPriority(originalMap);
                    UpdateFileToHighModifyPriority(copyMap);

                    compareResultModel.NeedSaveMaps.Add(originalMap);
                }
            }

        }

        /// <summary>
        /// 同步冲突处理（采用手动解决冲突）
        /// </summary>
        /// <param name="conflictMap">冲突的云端文件</param>
        /// <param name="originalMap">冲突的本地文件</param>
        /// <param name="compareResultModel">同步对比结果</param>
        public static bool SetFileConflictState(MapModel conflictMap, MapModel originalMap, SyncCompareResultModel compareResultModel)
        {
            // Returns false when the conflict was sent to the upload path, and true when the local
            // map was marked for the user to resolve.
            var deviceCode = SyncUtils.GetCurrentDeviceCode();

            // 跳过从当前设备生成的云端冲突数据，否则生成多个副本文件造成 冲突-副本 无限递归
            if (!string.IsNullOrEmpty(conflictMap.DeviceCode) && !string.IsNullOrEmpty(deviceCode)
                && conflictMap.DeviceCode.Equals(deviceCode)) // 当前设备添加的数据
            {
                bool isConflictWhenPull = false;
                FileSyncHelper.AddFileToNeedUploadMapsList(conflictMap, originalMap, compareResultModel, ref isConflictWhenPull);
                return false;
            }

            // The map is only flagged here, and its workspace is recorded in ConflictWorkspaces;
            // the actual resolution happens later in one of the HandleConflictWithHandleType*
            // methods.
            originalMap.IsConflictFile = true; // 将文件设置为冲突状态
            compareResultModel.ConflictWorkspaces.Add(originalMap.WorkSpaceModel);
            return true;
        }

        /// <summary>
        /// 处理本地当前设备文件与云端冲突时，选择使用本地文件的情况（优先用本地文件，将云端文件置入回收站）
        /// </summary>
        /// <param name="cloudMap"></param>
        /// <param name="localMap"></param>
        /// <param name="needUploadWorkspaces"></param>
        /// <param name="needUploadMaps"></param>
        /// <param name="needRecycleMaps"></param>
        public static void HandleFileConflictWithManual(MapModel cloudMap, MapModel localMap, List<WorkSpaceModel> needUploadWorkspaces, List<MapModel> needUploadMaps, List<MapModel> needRecycleMaps)
        {
            MapRepository repository = new MapRepository(DAL.DatabaseType.SQLite);
            RecycleRepository recyclerRepo = new RecycleRepository(DAL.DatabaseType.Recycle);
            // The cloud version is kept as a copy in needRecycleMaps, while the local tree and its
            // workspace are queued for upload, so the local version wins.
            MapModel copyMap = repository.CopyMapModel(cloudMap, false);
            needRecycleMaps.Add(copyMap);

            var mapFileList = localMap.GetAllMapModel();
            var workspace = localMap.WorkSpaceModel;
            needUploadMaps.AddRange(mapFileList);
            needUploadWorkspaces.Add(workspace);

        }

        /// <summary>
        /// 更新 文件 模型到高优先级
        /// 1. 解决冲突的情况下，需要手动对最高优先级
        /// </summary>
        /// <param name="mapModel"></param>
        private static void UpdateFileToHighModifyPriority(MapModel mapModel)
        {
            // Both priority fields are set to High and ModifyTime is set to the current timestamp.
            mapModel.ModifyPriority = Business.Enum.ModifyPriority.High;
            mapModel.FileModifyPriority = Business.Enum.ModifyPriority.High;
            mapModel.ModifyTime = Utils.GetCurrentTimeStamp();
        }

        /// <summary>
        /// 冲突处理 处理方式为：优先选择上传旧数据（采用本地数据）
        /// </summary>
        public static void HandleConflictWithHandleTypeLocal(SyncCompareResultModel compareResultModel)
        {
            try
            {
                var conflictMaps = compareResultModel.ConflictMaps;
                // The loop runs over a copy of ConflictMaps, so removing pairs from the real
                // dictionary inside the loop does not break the enumeration.
                var conflictMaps_new = new Dictionary<MapModel, MapModel>(conflictMaps);
                if (conflictMaps_new != null && conflictMaps_new.Count > 0)
                {
                    foreach (var pair in conflictMaps_new)
                    {
                        MapModel localMap = pair.Value; // 本地需要覆盖
                        MapModel cloudMap = pair.Key;  // 云端需要上传的
                        var allModifiedInLocalMap = localMap.GetAllMapModel();
                        // Only maps whose ModifyPriority is above None are queued for upload,
                        // which means only the locally modified parts of the tree.
                        var mapFileModelsModifiedInLocal = allModifiedInLocalMap.FindAll(p => p.ModifyPriority > Business.Enum.ModifyPriority.None);
                        compareResultModel.NeedUploadMaps.AddRange(mapFileModelsModifiedInLocal);

                        // 将云端的旧数据副本到回收站
                        if (cloudMap.FileType == Business.Enum.MMMapType.File || cloudMap.ChildFileModels.Count == 0)
                        {
                            // For a file or an empty folder, the whole cloud tree is recycled only
                            // when CompareDateTime returns a positive value; zero or a negative
                            // value recycles nothing.
                            int result = Utils.CompareDateTime(cloudMap.UploadTime, localMap.UploadTime);
                            if (result > 0) // 选中的冲突云端数据比 本地临时自动生成的副本数据新
                            {
                                addCloud2LocalRecycle(cloudMap);
                            }
                        }
                        else
                        {
                            // Folders are matched one level deep, by child identifier; each cloud
                            // child is then either compared by UploadTime or, when it has no local
                            // match, recycled outright.
                            foreach (var cloudMapSub in cloudMap.ChildFileModels)
                            {
                                var targetLocalMapSub = localMap.ChildFileModels.FirstOrDefault(p => p.identifier.Equals(cloudMapSub.identifier));
                                if (targetLocalMapSub != null)
                                {
                                    int result = Utils.CompareDateTime(cloudMapSub.UploadTime, targetLocalMapSub.UploadTime);
                                    if (result > 0) // 选中的冲突云端数据比 本地临时自动生成的副本数据新
                                    {
                                        addCloud2LocalRecycle(cloudMapSub);
                                    }
                                }
                                else // 本地没有找到冲突文件，直接将云端数据放入回收站
                                {
                                    addCloud2LocalRecycle(cloudMapSub);
                                }
                            }
                        }

                        // The conflict links and the flag are cleared, and the pair is removed
                        // from ConflictMaps so a later pass does not handle it again.
                        localMap.ConflictFile = null;
                        localMap.ConflictFileId = String.Empty;
                        cloudMap.ConflictOriginalFile = null;
                        localMap.IsConflictFile = false;
                        conflictMaps.Remove(cloudMap);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception stops the loop, so pairs not yet handled stay in ConflictMaps, and
                // whatever was queued before the failure remains queued.
                Logger.LogException("Error happend when CompareFileWithConflictHandleTypeLocal !", ex);
                return;
            }

            // 临时数据持久化到本地
            void addCloud2LocalRecycle(MapModel targetCloudMap)
            {
                // The local function captures compareResultModel and puts the whole subtree of the
                // given cloud map into NeedSaveRecycleMaps.
                var allFileModels = targetCloudMap.GetAllMapModel();
                compareResultModel.NeedSaveRecycleMaps.AddRange(allFileModels);
            }
        }

        /// <summary>
        /// 冲突处理 处理方式为：优先选择上传旧数据（采用本地数据）
        /// </summary>
        public static void HandleConflictWithHandleTypeLocal2(SyncCompareResultModel compareResultModel)
        {
            try
            {
                var conflictMaps = compareResultModel.ConflictMaps;
                var conflictMaps_new = new Dictionary<MapModel, MapModel>(conflictMaps);
                if (conflictMaps_new != null && conflictMaps_new.Count > 0)
                {
                    foreach (var pair in conflictMaps_new)
                    {
                        MapModel localMap = pair.Value; // 本地需要覆盖
                        MapModel cloudMap = pair.Key;  // 云端需要上传的

                        // Every map in the cloud map's workspace is passed along, and the per-file
                        // decisions are left to FileSyncComparator.CompareFileWhileUploadConflict.
                        var allRootFileModels = cloudMap.WorkSpaceModel.GetAllMaps();
                        FileSyncComparator.CompareFileWhileUploadConflict(cloudMap, localMap, compareResultModel, allRootFileModels);

                        // Only IsConflictFile is cleared, on both maps; unlike
                        // HandleConflictWithHandleTypeLocal, the ConflictFile and
                        // ConflictOriginalFile links are not reset here.
                        localMap.IsConflictFile = false;
                        cloudMap.IsConflictFile = false;

                        conflictMaps.Remove(cloudMap);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Error happend when CompareFileWithConflictHandleTypeLocal !", ex);
                return;
            }
        }

        /// <summary>
        /// 冲突处理 处理方式为：优先下载数据到本地（采用云端数据）
        /// </summary>
        public static void HandleConflictWithHandleTypeCloud(SyncCompareResultModel compareResultModel)
        {
            try
            {
                var conflictMaps = compareResultModel.ConflictMaps;
                var conflictMaps_new = new Dictionary<MapModel, MapModel>(conflictMaps);
                if (conflictMaps_new != null && conflictMaps_new.Count > 0)
                {
                    foreach (var pair in conflictMaps_new)
                    {
                        MapModel localMap = pair.Value; // 本地需要覆盖
                        MapModel cloudMap = pair.Key;  // 云端需要上传的

                        // For a file or an empty folder, the whole cloud tree is queued for local
                        // saving, and the locally modified parts of the local tree go to the
                        // recycle list.
                        if (cloudMap.FileType == Business.Enum.MMMapType.File || cloudMap.ChildFileModels.Count == 0)
                        {
                            // 优先将云端的数据下载
                            addCloudMap2Local(cloudMap);

                            // 然后将临时创建的版本放入回收站
                            addLocalMap2Recycle(localMap);
                        }
                        else
                        {
                            // Local children that also exist in the cloud are recycled only when
                            // the child itself has ModifyPriority above None; addLocalMap2Recycle
                            // then filters its subtree by the same rule.
                            foreach (var cloudMapSub in cloudMap.ChildFileModels)
                            {
                                var targetLocalMapSub = localMap.ChildFileModels.FirstOrDefault(p => p.identifier.Equals(cloudMapSub.identifier));
                                if (targetLocalMapSub != null && targetLocalMapSub.ModifyPriority >  Business.Enum.ModifyPriority.None)
                                {
                                    addLocalMap2Recycle(targetLocalMapSub);
                                }
                            }

                            // Local children with no cloud match by identifier are recycled too,
                            // limited to their locally modified maps; this folder branch queues no
                            // cloud maps into NeedSaveMaps.
                            foreach (var localMapSub in localMap.ChildFileModels)
                            {
                                var targetCloudMapSub = cloudMap.ChildFileModels.FirstOrDefault(p => p.identifier.Equals(localMapSub.identifier));
                                if (targetCloudMapSub == null)
                                {
                                    addLocalMap2Recycle(localMapSub);
                                }
                            }
                        }

                        // The same cleanup as in the local handler: the links and the flag are
                        // cleared, and the pair is removed from ConflictMaps.
                        localMap.ConflictFile = null;
                        localMap.ConflictFileId = String.Empty;
                        cloudMap.ConflictOriginalFile = null;
                        localMap.IsConflictFile = false;
                        conflictMaps.Remove(cloudMap);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception leaves the pairs that were not yet reached in ConflictMaps.
                Logger.LogException("Error happend when HandleConflictWithHandleTypeCloud !", ex);
                return;
            }

            // 将云端数据保存到本地
            void addCloudMap2Local(MapModel targetCloudMap)
            {
                // Every map in the cloud subtree is added to NeedSaveMaps, so the cloud version
                // replaces the local one when the lists are saved.
                var mapFilesList = targetCloudMap.GetAllMapModel();
                compareResultModel.NeedSaveMaps.AddRange(mapFilesList);
            }

            // 放到回收站
            void addLocalMap2Recycle(MapModel targetLocalMap)
            {
                var mapFilesList = targetLocalMap.GetAllMapModel();
                // Maps with ModifyPriority None are left out, so only local edits are kept in the
                // recycle bin.
                var mapFilesListModifiedInLocal = mapFilesList.FindAll(p => p.ModifyPriority > Business.Enum.ModifyPriority.None);
                compareResultModel.NeedSaveRecycleMaps.AddRange(mapFilesListModifiedInLocal);
            }
        }

        /// <summary>
        /// 冲突处理 处理方式为：优先下载数据到本地（采用云端数据）
        /// </summary>
        public static void HandleConflictWithHandleTypeCloud2(SyncCompareResultModel compareResultModel)
        {
            try
            {
                var conflictMaps = compareResultModel.ConflictMaps;
                var conflictMaps_new = new Dictionary<MapModel, MapModel>(conflictMaps);
                if (conflictMaps_new != null && conflictMaps_new.Count > 0)
                {
                    foreach (var pair in conflictMaps_new)
                    {
                        MapModel localMap = pair.Value; // 本地需要覆盖
                        MapModel cloudMap = pair.Key;  // 云端需要上传的

                        // Maps from both workspaces are collected and passed to
                        // FileSyncComparator.CompareFileWhileDownloadConflict, which makes the
                        // per-file decisions.
                        var allLocalRootFileModels = localMap.WorkSpaceModel.GetAllMaps();
                        var allCloudRootFileModels = cloudMap.WorkSpaceModel.GetAllMaps();
                        FileSyncComparator.CompareFileWhileDownloadConflict(cloudMap, localMap, compareResultModel, allCloudRootFileModels, allLocalRootFileModels);

                        // Only the conflict flags are cleared before the pair is removed from
                        // ConflictMaps; the ConflictFile links are left unchanged.
                        localMap.IsConflictFile = false;
                        cloudMap.IsConflictFile = false;
                        conflictMaps.Remove(cloudMap);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogException("Error happend when HandleConflictWithHandleTypeCloud !", ex);
                return;
            }
        }
    }
}
