/*
 * Builds two SyncMapModel trees, one from the local map and one from the cloud map, so that each
 * tree also lists child files found only on the other side. MergeFile converts each MapModel tree.
 * CompareAndMergeFile then walks the other side's MapModel level by level and matches children by
 * identifier. An unmatched child is converted as a placeholder and inserted at the slot
 * FindInsertIndex picks from its neighbours. Each SyncMapModel keeps a reference to the MapModel
 * it was built from.
 */
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Infrastucture;
using System;
using System.Linq;

namespace MindNetForWPF.Data.Sync.ConflictHandle
{
    public class SyncFileMergeHelper
    {
        /// <summary>
        /// Each pass reads the other side's original MapModel, so the cloud pass never sees
        /// placeholders added to the local tree. A failed conversion leaves that out value null and
        /// its merge is skipped.
        /// </summary>
        public static void MergeFile(MapModel localMapModel,MapModel cloudMapModel,out SyncMapModel localSyncMap,out SyncMapModel cloudSyncMap)
        {
            try
            {
                localSyncMap = ConvertMapModel2SyncMapModel(localMapModel);
                if (localSyncMap != null)
                {
                    CompareAndMergeFile(localSyncMap, cloudMapModel);
                }
                cloudSyncMap = ConvertMapModel2SyncMapModel(cloudMapModel);
                if (cloudSyncMap != null)
                {
                    CompareAndMergeFile(cloudSyncMap, localMapModel);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("Error happened when MergeFile !", e);
                throw;
            }
            
        }

        /// <summary>
        /// Adds to syncMapModel's children every child of mapModel whose identifier is absent, and
        /// recurses into children found on both sides. The two root identifiers themselves are not
        /// compared. Exceptions are logged and swallowed, so a failure leaves the tree partly
        /// merged.
        /// </summary>
        private static void CompareAndMergeFile(SyncMapModel syncMapModel,MapModel mapModel)
        {
            try
            {
                if (mapModel.ChildFileModels != null && mapModel.ChildFileModels.Count > 0)
                {
                    for (int i = 0; i < mapModel.ChildFileModels.Count; i++)
                    {
                        MapModel subMapModel = mapModel.ChildFileModels[i];
                        SyncMapModel var = syncMapModel.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(subMapModel.identifier));
                        if (var == null)
                        {
                            int mapIndex = FindInsertIndex(syncMapModel, mapModel, subMapModel);
                            // The placeholder flag is passed down, so the whole missing subtree is
                            // marked, not only its top entry.
                            var = ConvertMapModel2SyncMapModel(subMapModel, true);
                            syncMapModel.ChildFileModels.Insert(mapIndex, var);
                        }
                        else
                        {
                            CompareAndMergeFile(var, subMapModel);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException("Error Happened When Generate Merged SyncMapModel !", e);
            }
        }

        /// <summary>
        /// Probes siblings of subMapModel in the source list at offsets 0, -1, +1, -2, +2 and so
        /// on, skipping the first and last positions. It returns the target index of the first
        /// probed sibling already present, so Insert puts the new entry just ahead of that sibling.
        /// Otherwise it returns the target count, which appends.
        /// </summary>
        private static int FindInsertIndex(SyncMapModel syncMapModel,MapModel mapModel,MapModel subMapModel)
        {
            int res = syncMapModel.ChildFileModels.Count;
            try
            {
                if(syncMapModel.ChildFileModels.Count == 0){ return res; }
                int index = mapModel.ChildFileModels.IndexOf(subMapModel);
                int j = 0;
                SyncMapModel preMap = null;
                while (preMap == null)
                {
                    int count = index + j;
                    // Example: with five source children and index 3, positions 3, 2 and 1 are
                    // probed (4 is skipped as last), then offset +2 reaches 5 and the target count
                    // is returned.
                    if(Math.Abs(count) > mapModel.ChildFileModels.Count-1){ return res; } //定位越界, 返回排到最后
                    if (count > 0 && count < (mapModel.ChildFileModels.Count - 1)) //判断是否可以定位： 不越界，不处于第一位、最后一位
                    {
                        MapModel preMapModel = mapModel.ChildFileModels[count];
                        preMap = syncMapModel.ChildFileModels.FirstOrDefault(p => p.Identifier.Equals(preMapModel.identifier));
                        if (preMap != null)
                        {
                            res = syncMapModel.ChildFileModels.IndexOf(preMap);
                            return res;
                        }
                    }
                    if (j == 0)
                    {
                        j += -1;
                    }
                    else if (j > 0)
                    {
                        j *= -1;
                        j += -1;
                    }
                    else
                    {
                        j *= -1;
                    }
                }
                return res;
            }
            catch (Exception e)
            {
                Logger.LogException("Error Happened When Find Insert Index !", e);
                return res;
            }
        }

        /// <summary>
        /// Copies identifier, name, type, parent id and conflict id, and recurses into children
        /// with the same placeholder flag. Any exception returns null for that subtree.
        /// </summary>
        public static SyncMapModel ConvertMapModel2SyncMapModel(MapModel mapModel,bool isPlaceHolder =false)
        {
            try
            {
                SyncMapModel syncMapModel = new SyncMapModel();
                syncMapModel.Identifier = mapModel.identifier;
                syncMapModel.Name = mapModel.Name;
                syncMapModel.FileType = mapModel.FileType;
                syncMapModel.ParentIdentifier = mapModel.ParentIdentifier;
                syncMapModel.MapModel = mapModel;
                if (mapModel.ChildFileModels!=null && mapModel.ChildFileModels.Count > 0)
                {
                    foreach (var item in mapModel.ChildFileModels)
                    {
                        SyncMapModel childSyncMapModel = ConvertMapModel2SyncMapModel(item, isPlaceHolder);
                        syncMapModel.ChildFileModels.Add(childSyncMapModel);
                    }
                }
                syncMapModel.ConflictFileId = mapModel.ConflictFileId;
                syncMapModel.IsPlaceHolder = isPlaceHolder;
                return syncMapModel;
            }
            catch (Exception e)
            {
                Logger.LogException("Error happend when convert MapModel to SyncMapModel ！", e);
                return null;
            }
        }
    }
}
