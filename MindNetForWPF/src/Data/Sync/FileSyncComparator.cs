/*
 * Compares a cloud tree of map models with the local tree and sorts each node into the action
 * lists on a SyncCompareResultModel: save from the cloud, upload from local, move to the recycle
 * list, or record a conflict. CompareFile is the entry point for a normal sync. It branches on
 * whether a local copy exists and how the two upload times compare, then hands off to one of the
 * three CompareFileWhen helpers. Each helper recurses back into CompareFile for child models,
 * matching children by Identifier, so one shared result model collects decisions for the whole
 * tree. The two conflict methods are separate entry points that walk a tree after a conflict has
 * been resolved. The download variant lets the cloud copy win, and the upload variant lets the
 * local copy win.
 */
using Business.BusinessModel;
using Business.Enum;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// Holds only static methods, and all of its state lives in the SyncCompareResultModel passed
    /// in. The order of calls matters, because several checks look at what earlier calls added,
    /// such as NeedSaveMaps for a parent or NeedSaveRecycleMaps for an ancestor.
    /// </summary>
    public class FileSyncComparator
    {
        /// <summary>
        /// Decides the action for one cloud node and, through the helpers, for its subtree;
        /// localMap may be null when no local model has the same identifier. A cloud model with an
        /// empty UploadTime is skipped with all of its children, because the outer check guards
        /// every branch.
        /// </summary>
        public static void CompareFile(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel)
        {
            // Every recursive call goes back through this try, so an exception in one subtree is
            // shown in a message box and the caller's loop moves on to the next sibling; the
            // helper methods have no handler of their own.
            try
            {
                if (!string.IsNullOrEmpty(cloudMap.UploadTime))
                {
                    //1、如果本地存在云端的文件
                    if (localMap != null)
                    {
                        //如果本地文件不是打开过的状态（如果是打开过的状态，并且写入了数据库，那么UploadTime为空。）
                        if (!string.IsNullOrEmpty(localMap.UploadTime))
                        {
                            //2、比较云端与本地时间
                            int compareResult = Common.Utils.CompareDateTime(cloudMap.UploadTime, localMap.UploadTime);

                            // Branches are chosen by the sign of CompareDateTime(cloud, local): a
                            // positive result is treated as the cloud upload being later, zero as
                            // the same version, and negative as the local upload being later.
                            if (compareResult > 0)//3、本地创建时间比云端旧
                            {
                                // Example: cloud UploadTime later than local UploadTime gives a
                                // positive result, so the local-old rules decide between taking
                                // the cloud copy, uploading, or raising a conflict.
                                CompareFileWhenLocalOld(cloudMap, localMap, compareResultModel);
                            }
                            else if (compareResult == 0)//本地创建时间与云端创建时间相等
                            {
                                CompareFileWhenEqual(cloudMap, localMap, compareResultModel);
                            }
                            else//4、本地创建时间比云端新
                            {
                                CompareFileWhenLocalNew(cloudMap, localMap, compareResultModel);
                            }
                        }
                        else//本地没有出入库时间，回收云端版本并上传本地文件
                        {
                            // An empty local UploadTime with a local copy present means the file
                            // was opened and written locally, so the local copy replaces the cloud
                            // one. The cloud version goes to the recycle list and the local
                            // subtree is uploaded without comparing children.
                            compareResultModel.NeedSaveRecycleMaps.Add(cloudMap);
                            List<MapModel> localMaps = localMap.GetAllMapModel();
                            compareResultModel.AddNeedUploadMaps(localMaps);
                            // Workspaces are kept unique by identifier, so a workspace shared by
                            // many uploaded maps appears once.
                            var existUploadWorkspace = compareResultModel.NeedUploadWorkspaces.Find(p => p.identifier.Equals(localMap.WorkSpaceModel.identifier));
                            if (existUploadWorkspace == null)
                            {
                                compareResultModel.NeedUploadWorkspaces.Add(localMap.WorkSpaceModel);
                            }
                        }

                    }
                    //2、如果本地不存在云端的文件
                    else
                    {
                        // A child that exists only in the cloud is saved only when its cloud
                        // parent is already in NeedSaveMaps. If the parent is not being saved, for
                        // example because the local side won, the child is dropped. A top-level
                        // cloud model has no parent and always continues.
                        if (cloudMap.ParentFileModel != null && !compareResultModel.NeedSaveMaps.Contains(cloudMap.ParentFileModel))
                            return;

                        //获取本地不存在的文件夹下面的所有模型，为了简化流程
                        List<MapModel> cloudMaps = cloudMap.GetAllMapModel();
                        // The whole cloud subtree is saved at once, so these children are not
                        // compared one by one.
                        compareResultModel.AddNeedSaveMaps(cloudMaps);
                        // As with uploads, the cloud workspace is added to NeedSaveWorkspaces only
                        // if no entry with the same identifier is present.
                        var existWorkspace = compareResultModel.NeedSaveWorkspaces.Find(p => p.identifier.Equals(cloudMap.WorkSpaceModel.identifier));
                        if ( existWorkspace== null)
                        {
                            compareResultModel.NeedSaveWorkspaces.Add(cloudMap.WorkSpaceModel);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The error is reported to the user and not rethrown, so the caller gets no signal
                // that part of the result may be missing.
                System.Windows.MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Handles a local copy uploaded later than the cloud copy: the cloud version is replaced
        /// by the local one, and then the children are reconciled.
        /// </summary>
        protected static void CompareFileWhenLocalNew(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel)
        {
            // Walks up from cloudMap through ParentFileModel. If cloudMap or any ancestor is
            // already queued for recycling, cloudMap is covered and is not added again. Example:
            // with folder A > B > file C and A already queued, the walk C→B→A finds A, so C is not
            // added.
            bool isParentInNeedSaveRecycleMaps = false;
            MapModel currentParent = cloudMap;
            while (currentParent != null && !isParentInNeedSaveRecycleMaps)
            {
                if (compareResultModel.NeedSaveRecycleMaps.Contains(currentParent))
                {
                    isParentInNeedSaveRecycleMaps = true;
                    break;
                }
                currentParent = currentParent.ParentFileModel;
            }
            if (!isParentInNeedSaveRecycleMaps)
            {
                compareResultModel.NeedSaveRecycleMaps.Add(cloudMap);
            }

            // Starts as true; AddFileToNeedUploadMapsList can change it through ref, and when it
            // comes back false the children are not visited.
            bool hasAddChild = true;
            FileSyncHelper.AddFileToNeedUploadMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);
            if (hasAddChild)
            {
                //当前父节点需要上传
                //当前父节点为新增
                if (compareResultModel.NeedUploadMaps.Contains(localMap))
                {
                    // Once the local node is being uploaded, local children with no cloud child of
                    // the same Identifier are new locally, so each of their whole subtrees is
                    // uploaded.
                    foreach (var subMap in localMap.ChildFileModels)
                    {
                        var matchedSubCloudMap = cloudMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subMap.Identifier));
                        if (matchedSubCloudMap == null)
                        {
                            compareResultModel.AddNeedUploadMaps(subMap.GetAllMapModel());
                        }
                    }

                }
                //当前父节点为修改
                foreach (var subCloudMap in cloudMap.ChildFileModels)
                {
                    // A cloud child with no local match is passed with null, and CompareFile then
                    // applies its parent-in-NeedSaveMaps rule to it.
                    var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                    CompareFile(subCloudMap, subLocalMap, compareResultModel);
                }
            }
        }

        /// <summary>
        /// Handles equal upload times. The node is uploaded only when it has a non-empty ModifyTime
        /// that differs from its UploadTime, which means it was changed locally after the last
        /// transfer.
        /// </summary>
        protected static void CompareFileWhenEqual(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel)
        {

            // If the node was never modified, this stays true and the children are still compared.
            // The flag can only become false through the upload helper.
            bool hasAddChild = true;
            if (!string.IsNullOrEmpty(localMap.ModifyTime))
            {
                if (!localMap.UploadTime.Equals(localMap.ModifyTime))//表示 出入库的时间与修改的时间不一样了，说明本地是改动过的
                {
                    FileSyncHelper.AddFileToNeedUploadMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);
                }
            }
            if (hasAddChild)
            {

                if (compareResultModel.NeedUploadMaps.Contains(localMap))
                {
                    //子文件如果不在云端，肯定修改了，需要上传
                    foreach (var subMap in localMap.ChildFileModels)
                    {
                        // Because the upload times are equal, a local child missing from the cloud
                        // can only have been added locally, so its subtree is uploaded.
                        var matchedSubCloudMap = cloudMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subMap.Identifier));
                        if (matchedSubCloudMap == null)
                        {
                            compareResultModel.AddNeedUploadMaps(subMap.GetAllMapModel());
                        }
                    }

                }
                // Only cloud children that also exist locally are compared here. A cloud-only
                // child under an equal-time parent is not passed on, so it is neither saved nor
                // recycled.
                foreach (var subCloudMap in cloudMap.ChildFileModels)
                {
                    var matchedSubLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                    if (matchedSubLocalMap != null)
                    {
                        CompareFile(subCloudMap, matchedSubLocalMap, compareResultModel);
                    }
                }
            }

        }

        /// <summary>
        /// Handles a cloud copy uploaded later than the local copy. If the local node has no edits
        /// since its own upload, the cloud copy simply wins; otherwise the priorities of the cloud
        /// and local changes decide the outcome.
        /// </summary>
        protected static void CompareFileWhenLocalOld(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel)
        {

            // Unmodified means ModifyTime is empty or equal to UploadTime. Example: both are the
            // same timestamp string, so no local edit is pending.
            if (string.IsNullOrEmpty(localMap.ModifyTime) || localMap.UploadTime.Equals(localMap.ModifyTime))
            {
                //没被修改过，根据云端需保存
                bool hasAddChild = true;
                // CloudUpdateExist is set whether or not the save helper clears hasAddChild, so
                // callers learn that the cloud brought changes.
                FileSyncHelper.AddFileToNeedSaveMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);
                compareResultModel.CloudUpdateExist = true;
                if (hasAddChild)
                {
                    foreach (var subCloudMap in cloudMap.ChildFileModels)
                    {

                        var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                        CompareFile(subCloudMap, subLocalMap, compareResultModel);
                    }
                }
            }
            #region workspace  cloudmap localmap
            else//被修改过，需要判断修改优先级
            {
                // The cloud change counts as high priority only when CloudHightPriorityModifyTime
                // is set and later than the local UploadTime. A high-priority cloud edit made
                // before the local copy was last uploaded has already been seen locally.
                bool isCloudHightPriorityModifcation = false;//标志 是否是高优先级改动
                if (!string.IsNullOrEmpty(cloudMap.CloudHightPriorityModifyTime))//云端是否存在高优先级改动
                {
                    int compareResult = Common.Utils.CompareDateTime(cloudMap.CloudHightPriorityModifyTime, localMap.UploadTime);//云端修改时间是否晚于本地出入库时间，
                    if (compareResult > 0)
                    {
                        isCloudHightPriorityModifcation = true;
                        compareResultModel.CloudUpdateExist = true;
                    }
                }
                // The local node's ModifyPriority selects the branch: High, Comman or Middle, or
                // any other value, which is handled as unmodified.
                if (localMap.ModifyPriority == Business.Enum.ModifyPriority.High)
                {
                    if (isCloudHightPriorityModifcation)//1、如果云端是高优先级改动
                    {
                        // Both sides made high-priority changes. For a plain file the versions
                        // cannot be merged, so the pair is recorded as a conflict.
                        if (cloudMap.FileType == Business.Enum.MMMapType.File)
                        {
                            //文件冲突
                            if (!compareResultModel.ConflictMaps.Keys.Contains(cloudMap))
                            {
                                compareResultModel.ConflictMaps.Add(cloudMap, localMap);
                                compareResultModel.CloudUpdateExist = true;
                                string str = "";
                                if (cloudMap.FileType == MMMapType.Folder)
                                {
                                    str += "文件夹产生冲突（结构不一致）：";
                                }
                                else
                                {
                                    str += "文件产生冲突：";
                                }
                                // The log line records both upload times, the local modify time,
                                // the name and the identifier, plus the uploading device code when
                                // the cloud model has one.
                                str += "云端比本地新，云端是高优先级改动 云端UploadTime：" + cloudMap.UploadTime + " 本地uploadTime：" + localMap.UploadTime + " 本地modifyTime：" + localMap.ModifyTime
                                    + " 文件名称： " + localMap.Name + " 文件id：" + localMap.Identifier;
                                if (!string.IsNullOrEmpty(cloudMap.DeviceCode))
                                {
                                    str += " 云端文件上传设备ID号：" + cloudMap.DeviceCode;
                                }
                                SyncUtils.TrackLogInfo(str);
                            }

                        }
                        else//2 如果是文件夹情况下， 获取云端比本地新的子文件
                        {
                            // For a folder with high-priority changes on both sides,
                            // IsGroupContentSame decides whether the local folder can still be
                            // uploaded. If it returns false, the folder is recorded as a conflict
                            // instead.
                            var isLocalContainAllCloudChild = FileSyncHelper.IsGroupContentSame(cloudMap, localMap);


                            if (isLocalContainAllCloudChild)
                            {
                                //上传当前文件夹及其所在的工作区
                                compareResultModel.AddNeedUploadMap(localMap);
                                // The local workspace is queued once per identifier, together with
                                // the folder upload.
                                var existWorkspace = compareResultModel.NeedUploadWorkspaces.Find(p => p.identifier.Equals(localMap.WorkSpaceModel.identifier));
                                if (existWorkspace == null)
                                {
                                    compareResultModel.NeedUploadWorkspaces.Add(localMap.WorkSpaceModel);
                                }
                                //继续比较文件夹下的文件
                                foreach (var subCloudMap in cloudMap.ChildFileModels)
                                {
                                    // Children are still compared one by one, so files inside the
                                    // folder can each resolve differently.
                                    var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                                    CompareFile(subCloudMap, subLocalMap, compareResultModel);
                                }
                            }
                            else
                            {
                                if (!compareResultModel.ConflictMaps.Keys.Contains(cloudMap))
                                //文件夹冲突
                                {
                                    compareResultModel.ConflictMaps.Add(cloudMap, localMap);
                                    compareResultModel.CloudUpdateExist = true;
                                    string str = "";
                                    if (cloudMap.FileType == MMMapType.Folder)
                                    {
                                        str += "文件夹产生冲突（结构不一致）：";
                                    }
                                    else
                                    {
                                        str += "文件产生冲突：";
                                    }
                                    str += "云端比本地新，云端是高优先级改动 云端UploadTime：" + cloudMap.UploadTime + " 本地uploadTime：" + localMap.UploadTime + " 本地modifyTime：" + localMap.ModifyTime
                                        + " 文件名称： " + localMap.Name + " 文件id：" + localMap.Identifier;
                                    if (!string.IsNullOrEmpty(cloudMap.DeviceCode))
                                    {
                                        str += " 云端文件上传设备ID号：" + cloudMap.DeviceCode;
                                    }
                                    SyncUtils.TrackLogInfo(str);
                                }
                            }
                        }

                    }
                    else //3 本地改动是高优先级改动
                    {
                        //本地修改是高优先级改动，可以根据文件类型分别修改  2017.2.15
                        bool hasAddChild = true;

                        // Only the local change is high priority, so the local node is uploaded.
                        FileSyncHelper.AddFileToNeedUploadMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);
                        if (hasAddChild)
                        {
                            if (compareResultModel.NeedUploadMaps.Contains(localMap))
                            {
                                foreach (var subMap in localMap.ChildFileModels)
                                {
                                    var matchedSubCloudMap = cloudMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subMap.Identifier));
                                    if (matchedSubCloudMap == null)
                                    {
                                        compareResultModel.AddNeedUploadMaps(subMap.GetAllMapModel());
                                    }
                                }

                            }
                            foreach (var subCloudMap in cloudMap.ChildFileModels)
                            {
                                var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                                // A cloud child missing locally can be skipped, which keeps its
                                // local removal in place. This happens when the parent's local and
                                // cloud UploadTime strings are equal, or when the cloud's
                                // high-priority time is not later than the local UploadTime. Note
                                // that these checks read the parent's times, not the child's.
                                if (subLocalMap == null)
                                {
                                    if (!string.IsNullOrEmpty(localMap.UploadTime))
                                    {
                                        if (localMap.UploadTime.Equals(cloudMap.UploadTime))
                                            continue;
                                        if (!string.IsNullOrEmpty(cloudMap.CloudHightPriorityModifyTime))
                                        {
                                            int compareResult = Common.Utils.CompareDateTime(cloudMap.CloudHightPriorityModifyTime, localMap.UploadTime);//云端修改时间是否晚于本地出入库时间，
                                            if (compareResult <= 0)
                                                continue;
                                        }
                                    }
                                }

                                // Children not skipped are compared normally; with a null local
                                // side they fall under CompareFile's parent-in-NeedSaveMaps rule.
                                CompareFile(subCloudMap, subLocalMap, compareResultModel);
                            }
                        }
                    }
                }
                else if (localMap.ModifyPriority == Business.Enum.ModifyPriority.Comman 
                    || localMap.ModifyPriority == Business.Enum.ModifyPriority.Middle) // 数据或关系被修改
                {
                    if (isCloudHightPriorityModifcation)//1、如果云端是高优先级改动
                    {
                        bool hasAddChild = true;
                        // A lower-priority local edit loses to a newer high-priority cloud edit,
                        // so the cloud version is saved over it.
                        FileSyncHelper.AddFileToNeedSaveMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);

                        isCloudHightPriorityModifcation = true;
                        if (hasAddChild)
                        {
                            foreach (var subCloudMap in cloudMap.ChildFileModels)
                            {
                                var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                                CompareFile(subCloudMap, subLocalMap, compareResultModel);
                            }
                        }

                    }
                    else //2、如果本地是高优先级改动(非冲突情况，因为冲突情况在 CompareFileWhenLocalOld CompareFile分支被截断)
                    {
                        bool hasAddChild = true;

                        // Without a newer high-priority cloud change, the lower-priority local
                        // edit is uploaded. Every cloud child is still recursed, including ones
                        // missing locally.
                        FileSyncHelper.AddFileToNeedUploadMapsList(cloudMap, localMap, compareResultModel, ref hasAddChild);

                        if (hasAddChild)
                        {
                            foreach (var subCloudMap in cloudMap.ChildFileModels)
                            {
                                var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                                CompareFile(subCloudMap, subLocalMap, compareResultModel);
                            }
                        }

                    }
                }
                else//是没被修改的状态，那么需要将修改时间置空然后存，同时进行遍历子集
                {
                    // The local node counts as unchanged, so a leftover ModifyTime is cleared and
                    // the node is saved. This stops later runs from seeing it as modified.
                    if (!string.IsNullOrEmpty(localMap.ModifyTime))
                    {
                        //clear modify time
                        localMap.ModifyTime = null;
                        compareResultModel.AddNeedSaveMap(localMap);
                    }
                    foreach (var subCloudMap in cloudMap.ChildFileModels)
                    {
                        var subLocalMap = localMap.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subCloudMap.Identifier));
                        CompareFile(subCloudMap, subLocalMap, compareResultModel);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        ///云端和本地的文件 在进行冲突文件下载的处理
        /// </summary>
        public static void CompareFileWhileDownloadConflict(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel, List<MapModel> allCloudMaps, List<MapModel> allLocalMaps)
        {
            // Walks the cloud tree and lets the cloud copy win. Local matches are looked up by
            // identifier in the flat allLocalMaps list, so a child moved to another local parent
            // is still found. When localMap is present but cloudMap is null, nothing is queued and
            // the recursion stops.
            if (localMap != null)
            {
                if (cloudMap != null)
                {
                    // In spite of its name, this flag is true when the parents match: both
                    // ParentIdentifier values are empty, or the cloud one is non-empty and equal
                    // to the local one.
                    var hasDifferentParent = string.IsNullOrEmpty(cloudMap.ParentIdentifier) && string.IsNullOrEmpty(localMap.ParentIdentifier)
                        || (!string.IsNullOrEmpty(cloudMap.ParentIdentifier) && (cloudMap.ParentIdentifier).Equals((localMap.ParentIdentifier)));
                    //如果ParentIdentifier 不同
                    if (!hasDifferentParent)
                    {
                        var hasNoParent = true;
                        // The node moved. If the local parent has a cloud counterpart, that cloud
                        // parent is saved and the local parent is recycled, so the cloud structure
                        // replaces the local one.
                        if (localMap.ParentFileModel != null)//如果父结构是本地是存在的， 处理本地父级
                        {
                            var targetCloudParentModel = allCloudMaps.FirstOrDefault(p => p.identifier.Equals(localMap.ParentFileModel.identifier));
                            if (targetCloudParentModel != null)//本地的父模型在 云端数据模型中存在
                            {
                                hasNoParent = false;
                                var compareResult = Common.Utils.CompareDateTime(targetCloudParentModel.UploadTime, localMap.ParentFileModel.UploadTime);
                                compareResultModel.AddNeedSaveMap(targetCloudParentModel);
                                compareResultModel.NeedSaveRecycleMaps.Add(localMap.ParentFileModel);
                            }
                        }
                        else
                        {
                            hasNoParent = false;
                        }

                        //如果存在关系修改
                        if ((int)localMap.ModifyPriority > 0 && !FileSyncHelper.IsFileContainedInMaps(localMap, compareResultModel.NeedSaveRecycleMaps))
                        {
                            compareResultModel.NeedSaveRecycleMaps.Add(localMap);
                        }
                        compareResultModel.AddNeedSaveMap(cloudMap);

                    }
                    //如果ParentIdentifier 相同
                    else if (cloudMap.UploadTime.Equals(localMap.UploadTime) && FileSyncHelper.IsGroupContentSame(cloudMap, localMap))
                    {
                        //如果云端和本地的模型是一致的情况下
                        //如果有元素被修改过
                        if ((int)localMap.ModifyPriority > 0)
                        {
                            //由于本地文件修改过，本地模型进行上传 （修改过的模型 合并版 我们跳过冲突的分支来实现， 同时解决了位置被移动的情况如果上传下载时间相同）（出入库相同时间， 云端模型和本地模型的位置不一样）
                            var needUploadChildMaps = localMap.GetAllMapModel().FindAll(p => (int)p.ModifyPriority > 0);
                            // Same parent, same upload time and same group content: only the
                            // locally edited models in the subtree are uploaded. The method
                            // returns here, so the children are not recursed. If nothing was
                            // edited, control falls through to the child loop without saving this
                            // node.
                            compareResultModel.AddNeedUploadMaps(needUploadChildMaps);
                            return;
                        }
                    }
                    //保存云端
                    else
                    {
                        // Any other difference takes the cloud copy; a locally edited node is also
                        // kept in the recycle list, as in the moved case.
                        compareResultModel.AddNeedSaveMap(cloudMap);
                        //如果存在关系修改
                        if ((int)localMap.ModifyPriority > 0 && !FileSyncHelper.IsFileContainedInMaps(localMap, compareResultModel.NeedSaveRecycleMaps))
                        {
                            compareResultModel.NeedSaveRecycleMaps.Add(localMap);
                        }
                    }
                    if (cloudMap.ChildFileModels.Count > 0)
                    {
                        foreach (var cloudChildMap in cloudMap.ChildFileModels)
                        {
                            var matchedLocalMap = allLocalMaps.Find(s => s.identifier.Equals(cloudChildMap.identifier));
                            CompareFileWhileDownloadConflict(cloudChildMap, matchedLocalMap, compareResultModel, allCloudMaps, allLocalMaps);
                        }
                    }
                }
            }
            else
            {

                // The node exists only in the cloud, so it is saved, and its children are still
                // looked up locally because they may exist under another parent.
                compareResultModel.AddNeedSaveMap(cloudMap);
                if (cloudMap.ChildFileModels.Count > 0)
                {
                    foreach (var cloudChildMap in cloudMap.ChildFileModels)
                    {
                        var matchedLocalMap = allLocalMaps.Find(s => s.identifier.Equals(cloudChildMap.identifier));
                        CompareFileWhileDownloadConflict(cloudChildMap, matchedLocalMap, compareResultModel, allCloudMaps, allLocalMaps);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the download variant but walks the local tree and lets the local copy win. Cloud
        /// matches come from the flat allCloudMaps list. When cloudMap is present but localMap is
        /// null, nothing is queued for that node.
        /// </summary>
        public static void CompareFileWhileUploadConflict(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel, List<MapModel> allCloudMaps)
        {
            if (cloudMap != null)
            {
                if (localMap != null)
                {
                    // True when the parents match: both ParentIdentifier values are empty, or the
                    // cloud one is non-null and equal to the local one.
                    var hasDifferentParent = string.IsNullOrEmpty(cloudMap.ParentIdentifier) && string.IsNullOrEmpty(localMap.ParentIdentifier) || (cloudMap.ParentIdentifier != null && cloudMap.ParentIdentifier.Equals(localMap.ParentIdentifier));
                    //如果ParentIdentifier 不同
                    if (!hasDifferentParent)
                    {
                        var hasNoParent = true;
                        var cloudParentModel = cloudMap.ParentFileModel;
                        if (cloudParentModel != null)
                        //如果云端父结构存在， 处理对应的本地父级
                        {
                            // The local counterpart of the cloud parent is searched in every map
                            // of the local node's workspace. If it is found, it is uploaded and
                            // the cloud parent is recycled.
                            var targetLocalParentModel = localMap.WorkSpaceModel.GetAllMaps().Find(s => s.identifier.Equals(cloudParentModel.identifier));
                            if (targetLocalParentModel != null)//云端的父模型在 本地数据模型中存在
                            {
                                hasNoParent = false;
                                compareResultModel.AddNeedUploadMap(targetLocalParentModel);
                                compareResultModel.NeedSaveRecycleMaps.Add(cloudParentModel);
                            }
                        }
                        else
                        {
                            hasNoParent = false;
                        }
                        // A moved node always replaces the cloud version: the cloud copy is
                        // recycled and the local copy uploaded.
                        compareResultModel.NeedSaveRecycleMaps.Add(cloudMap);
                        compareResultModel.AddNeedUploadMap(localMap);
                    }
                    //如果ParentIdentifier 相同
                    else if (cloudMap.UploadTime.Equals(localMap.UploadTime) && FileSyncHelper.IsGroupContentSame(cloudMap, localMap))
                    {
                        //如果云端和本地的模型是一致的情况下
                        //如果有元素被修改过
                        if ((int)localMap.ModifyPriority > 0)
                        {
                            //由于本地文件修改过，本地模型进行上传 （修改过的模型 合并版 我们跳过冲突的分支来实现， 同时解决了位置被移动的情况如果上传下载时间相同）（出入库相同时间， 云端模型和本地模型的位置不一样）
                            var needUploadChildMaps = localMap.GetAllMapModel().FindAll(p => (int)p.ModifyPriority > 0);
                            // As in the download variant, an unchanged tree with local edits
                            // uploads only the edited models and stops without recursing.
                            compareResultModel.AddNeedUploadMaps(needUploadChildMaps);
                            return;
                        }
                    }
                    //如果为高优先级改动，那么上传本地
                    else if (localMap.ModifyPriority == ModifyPriority.High)
                    {
                        //高优先级改动
                        compareResultModel.AddNeedUploadMap(localMap);
                    }
                    //不为高优先级改动， 那么保存云端
                    else
                    {
                        // Without a high-priority local change, the cloud copy is saved even on
                        // the upload path.
                        compareResultModel.AddNeedSaveMap(cloudMap);
                    }
                    if (localMap.ChildFileModels.Count > 0)
                    {
                        foreach (var localChildMap in localMap.ChildFileModels)
                        {
                            var matchedCloudMap = allCloudMaps.Find(s => s.identifier.Equals(localChildMap.identifier));
                            CompareFileWhileUploadConflict(matchedCloudMap, localChildMap, compareResultModel, allCloudMaps);
                        }
                    }
                }
            }
            else
            {
                // A node with no cloud counterpart is uploaded. Its children are still matched
                // against the cloud by identifier, because they may exist there under another
                // parent.
                compareResultModel.AddNeedUploadMap(localMap);
                foreach (var localChildMap in localMap.ChildFileModels)
                {
                    var matchedCloudMap = allCloudMaps.Find(s => s.identifier.Equals(localChildMap.identifier));
                    CompareFileWhileUploadConflict(matchedCloudMap, localChildMap, compareResultModel, allCloudMaps);
                }
            }
        }
    }
}
