/*
 * Keeps a hierarchy of map files (a parent map, its ordered ChildFileModels and the parallel
 * ChildsIdentifiers list) consistent while local and cloud versions are synchronised. Synced maps
 * are swapped into the tree, child order is rebuilt from cloud metadata, node and workspace
 * back-references are relinked, and files waiting to be uploaded or saved are collected. Any
 * method that edits ChildFileModels afterwards rebuilds ChildsIdentifiers from it, so the two
 * lists stay in step. FileSyncInfo carries the manual-sync flag and the conflict-handling choice
 * for a sync run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel;
using System.Windows.Forms;
using Business.Enum;
using System.Windows;

namespace MindNetForWPF.Data.Sync
{
    public class FileSyncHelper
    {
        /// <summary>
        /// Rebuilds mapModel's children in the order of cloudChildMaps, matching by Identifier.
        /// Local children with no cloud match go to the end in their old relative order. Example:
        /// cloud [B, A], local [A, A', B], A.ConflictFile is A' with the same UploadTime: gives [B,
        /// A', A].
        /// </summary>
        public static void ReorderReplacedFiles(MapModel mapModel, List<MapModel> cloudChildMaps)
        {
            // A copy is needed because ChildFileModels is cleared next. Each map placed is removed
            // from the copy, so what is left is the unplaced remainder.
            List<MapModel> allLocalChildMapsCopy = new List<MapModel>();
            allLocalChildMapsCopy.AddRange(mapModel.ChildFileModels);

            mapModel.ChildFileModels.Clear();

            foreach (MapModel subMap in cloudChildMaps)
            {
                MapModel childMap = allLocalChildMapsCopy.FirstOrDefault(p => p.Identifier.Equals(subMap.Identifier));
                if (childMap != null)//云端版本与本地文件中存在着关联
                {
                    mapModel.ChildFileModels.Add(childMap);
                    allLocalChildMapsCopy.Remove(childMap);

                    if (childMap.ConflictFile != null)//本地文件存在着冲突文件
                    {
                        // The conflict file is looked up only among maps not yet placed. One that
                        // was already placed as its own cloud match stays where it is.
                        MapModel conflictMap = allLocalChildMapsCopy.FirstOrDefault(p => p.Identifier.Equals(childMap.ConflictFile.Identifier));
                        if (conflictMap != null)//冲突的跟文件
                        {
                            // The conflict map is moved only when both share an upload time.
                            // Otherwise it stays in the remainder and is appended at the end.
                            if (conflictMap.UploadTime.Equals(childMap?.UploadTime))//根文件与它可能的冲突文件插入到同样的位置
                            {
                                // Both branches insert at the child's current index, so the
                                // conflict map lands directly in front of its child.
                                int index = mapModel.ChildFileModels.IndexOf(childMap);
                                if (index == 0)
                                {
                                    mapModel.ChildFileModels.Insert(0, conflictMap);
                                }
                                else
                                {
                                    mapModel.ChildFileModels.Insert(index, conflictMap);
                                }

                                allLocalChildMapsCopy.Remove(conflictMap);
                            }
                        }

                    }
                }
            }

            //将有上传时间但是却又不再云端元数据中的文件放置到最后
            foreach (MapModel subMap in allLocalChildMapsCopy)
            {
                mapModel.ChildFileModels.Add(subMap);
            }

            //重置子图标识集合
            mapModel.ChildsIdentifiers.Clear();
            // Rebuilt from the final list so the identifier order matches the new child order.
            foreach (MapModel subMap in mapModel.ChildFileModels)
            {
                mapModel.ChildsIdentifiers.Add(subMap.Identifier);
            }
        }

        /// <summary>
        /// Puts newMap in oldMap's place: as the workspace root, or at oldMap's position among its
        /// parent's children. With onlySelf, newMap also takes over oldMap's children. Finally
        /// newMap's subtree gets oldMap's workspace.
        /// </summary>
        public static void ReplaceMapWithNewMap(MapModel oldMap, MapModel newMap, bool onlySelf = true)
        {
            // Reference equality only; a different instance with the same identifier is still
            // replaced.
            if (oldMap == newMap)
            {
                return;
            }

            // Read before any relinking, because the workspace update at the end relies on
            // oldMap's workspace.
            WorkSpaceModel workSpaceModel = oldMap.WorkSpaceModel;

            if (oldMap.IsRootMap)//根文件
            {
                workSpaceModel.rootFileIdentifier = newMap.Identifier;
                workSpaceModel.rootFileModel = newMap;
            }
            else//所有子文件(普通文件和冲突文件)
            {
                MapModel parentMap = oldMap.ParentFileModel;
                if (parentMap == null)
                {
                    // Fallback when the parent link is unset: scan every map in the workspace for
                    // one that lists oldMap as a child. With no such parent the method returns
                    // early, and the workspace update is skipped.
                    var all = workSpaceModel.GetAllMaps();
                    var parents = all.FindAll(p => p.ChildFileModels.Contains(oldMap));

                    if (!parents.Any())
                    {
                        return;
                    }
                    parentMap = parents.First();
                }

                // The index is taken before removal. Example: [X, old, Y] gives index 1, then [X,
                // Y], then [X, new, Y]. If old was last ([X, old]), index 1 equals the new count
                // 1, so newMap is appended. Index -1 (not found) also appends.
                int index = parentMap.ChildFileModels.IndexOf(oldMap);

                parentMap.ChildFileModels.Remove(oldMap);
                if (index < 0 || index >= parentMap.ChildFileModels.Count)
                {
                    parentMap.ChildFileModels.Add(newMap);
                }
                else
                {
                    parentMap.ChildFileModels.Insert(index, newMap);
                }

                //刷新父文件子文件标识列表
                parentMap.ChildsIdentifiers.Clear();
                foreach (MapModel subMap in parentMap.ChildFileModels)
                {
                    // Null or empty identifiers are left out, so this list can be shorter than
                    // ChildFileModels.
                    if (!string.IsNullOrEmpty(subMap.Identifier))
                    {
                        parentMap.ChildsIdentifiers.Add(subMap.Identifier);
                    }
                }

                //确定新文件的父文件
                newMap.ParentFileModel = parentMap;
                // Node relinking happens in this branch only, so a replaced root map's nodes are
                // not relinked here. It also runs before the onlySelf block copies oldMap's
                // children into newMap.
                newMap.ParentIdentifier = parentMap.Identifier;

                //重新关联文件中节点与新文件的关联关系
                UpdateNodesInfoInMap(newMap);
            }

            //修改子文件的父文件关联
            if (onlySelf)
            {
                // newMap's existing children are discarded. oldMap's children are copied over and
                // re-parented to newMap, and empty child identifiers are dropped.
                newMap.ChildFileModels.Clear();
                foreach (MapModel subMap in oldMap.ChildFileModels)
                {
                    newMap.ChildFileModels.Add(subMap);
                    subMap.ParentFileModel = newMap;
                    subMap.ParentIdentifier = newMap.Identifier;
                }
                newMap.ChildsIdentifiers.Clear();
                foreach (string childIdentifier in oldMap.ChildsIdentifiers)
                {
                    if (!string.IsNullOrEmpty(childIdentifier))
                    {
                        newMap.ChildsIdentifiers.Add(childIdentifier);
                    }
                }
            }

            UpdateWorkspacePropertyForMap(newMap, workSpaceModel);
        }

        /// <summary>
        /// 刷新文件内容中的节点的MapModel标识，和源节点的关系
        /// </summary>
        /// <param name="mapModel"></param>
        public static void UpdateNodesInfoInMap(MapModel mapModel)
        {
            // Returns without changes when the map or its root node is null.
            if (mapModel != null && mapModel.RootNodeModel != null)
            {
                NodeModel rootNode = mapModel.RootNodeModel;
                List<NodeModel> allTopics = rootNode.GetAllNodes().ToList();

                // Content maps are re-resolved against this list by identifier. References to map
                // instances outside mapModel's own set of maps are dropped from the node.
                List<MapModel> subMaps = mapModel.GetAllMapModel();

                allTopics.ForEach(delegate (NodeModel nodeModel)
                {
                    nodeModel.MapModel = mapModel;
                    nodeModel.MapIdentifier = mapModel.identifier;

                    if (nodeModel.ContentMapModels != null && nodeModel.ContentMapModels.Count > 0)
                    {
                        // A snapshot is taken because the node's lists are cleared and then
                        // refilled from it.
                        List<MapModel> maps = new List<MapModel>(nodeModel.ContentMapModels);

                        nodeModel.ContentMapModels.Clear();

                        nodeModel.ContentMapIdentifiers.Clear();

                        maps.ForEach(delegate (MapModel map)
                        {
                            // Each match also gets its SourceNodeModel set, so the content map
                            // points back to the node that references it.
                            MapModel newMap = subMaps.FirstOrDefault(p => p.identifier.Equals(map.identifier));
                            if (newMap != null)
                            {
                                nodeModel.ContentMapModels.Add(newMap);
                                nodeModel.ContentMapIdentifiers.Add(newMap.identifier);

                                newMap.SourceNodeModel = nodeModel;
                            }
                        });
                    }
                });
            }
        }

        //修改文件和它的子文件中的工作空间属性
        public static void UpdateWorkspacePropertyForMap(MapModel mapModel, WorkSpaceModel workSpaceModel, bool recursively = true)
        {
            // Recursion passes down the workspace just set here, so the whole subtree ends up with
            // the same workspace and identifier.
            mapModel.WorkSpaceModel = workSpaceModel;
            mapModel.WorkSpaceIdentifier = workSpaceModel.identifier;

            if (recursively)
            {
                foreach (MapModel subMap in mapModel.ChildFileModels)
                {
                    UpdateWorkspacePropertyForMap(subMap, mapModel.WorkSpaceModel, recursively);
                }
            }
        }

        /// <summary>
        /// Adds localMap's workspace to NeedUploadWorkspaces once, matched by identifier. The maps
        /// themselves are added without a duplicate check.
        /// </summary>
        public static void AddFileToNeedUploadMapsList(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel, ref bool continueTraversal)
        {
            try
            {
                WorkSpaceModel needUploadWorkspace = compareResultModel.NeedUploadWorkspaces.Find(p => p.identifier.Equals(localMap.WorkSpaceModel.identifier));
                if (needUploadWorkspace == null)
                {
                    compareResultModel.NeedUploadWorkspaces.Add(localMap.WorkSpaceModel);
                }
            }
            catch (Exception)
            {
                throw;
            }

            // For a folder map, everything returned by GetAllMapModel is queued at once.
            // continueTraversal is then set to false so the caller does not walk into those
            // children again. Other map types queue only themselves and allow traversal to
            // continue.
            if (localMap.FileType == MMMapType.Folder) //本地文件是组合文件的情况
            {
                List<MapModel> childMaps = localMap.GetAllMapModel();
                compareResultModel.NeedUploadMaps.AddRange(childMaps);
                continueTraversal = false;//与同下夫文件的超链接的情况区分开

            }
            else
            {
                compareResultModel.NeedUploadMaps.Add(localMap);
                continueTraversal = true;
            }
        }

        /// <summary>
        /// Mirror of the upload case, but it uses cloudMap's workspace and contents and fills the
        /// NeedSave lists.
        /// </summary>
        public static void AddFileToNeedSaveMapsList(MapModel cloudMap, MapModel localMap, SyncCompareResultModel compareResultModel, ref bool continueTraversal)
        {
            WorkSpaceModel needSaveWorkspace = compareResultModel.NeedSaveWorkspaces.Find(p => p.identifier.Equals(cloudMap.WorkSpaceModel.identifier));
            if (needSaveWorkspace == null)
            {
                compareResultModel.NeedSaveWorkspaces.Add(cloudMap.WorkSpaceModel);
            }

            if (cloudMap.FileType == MMMapType.Folder) //云端文件是组合文件的情况
            {
                List<MapModel> childMaps = cloudMap.GetAllMapModel();
                compareResultModel.NeedSaveMaps.AddRange(childMaps);

                continueTraversal = false;//与同下夫文件的超链接的情况区分开
            }
            else
            {
                compareResultModel.NeedSaveMaps.Add(cloudMap);

                continueTraversal = true;
            }
        }

        /// <summary>
        /// Compares child identifier sets regardless of order: each list is copied, sorted and
        /// concatenated with no separator. Example: ["b","a"] and ["a","b"] both become "ab", so
        /// the result is true. A null list and an empty list both give "", so they count as equal.
        /// </summary>
        public static bool IsGroupContentSame(MapModel map1, MapModel map2)
        {
            List<string> content1 = new List<string>();
            if (map1.ChildsIdentifiers != null && map1.ChildsIdentifiers.Count > 0)
            {
                content1.AddRange(map1.ChildsIdentifiers);

                content1.Sort();
            }

            List<string> content2 = new List<string>();
            if (map2.ChildsIdentifiers != null && map2.ChildsIdentifiers.Count > 0)
            {
                content2.AddRange(map2.ChildsIdentifiers);

                content2.Sort();
            }

            string joinStr1 = string.Join("", content1.ToArray());
            string joinStr2 = string.Join("", content2.ToArray());
            if (joinStr1.Equals(joinStr2))
            {
                return true;
            }

            return false;
        }

        public static bool IsFileContainedInMaps(MapModel mapModel, List<MapModel> mapModels)
        {
            bool contained = false;

            // Checks each map's full set from GetAllMapModel by reference, not by identifier.
            // Returns on the first hit.
            foreach (MapModel map in mapModels)
            {
                List<MapModel> subMaps = map.GetAllMapModel();
                MapModel removeMap = subMaps.Find(p => p == mapModel);
                if (removeMap != null)
                {
                    return true;
                }
            }

            // Reached only when no map contains mapModel, including when mapModels is empty, so
            // the result is false.
            return contained;
        }
    }

    /// <summary>
    /// 文件同步信息
    /// </summary>
    public class FileSyncInfo
    {
        public bool IsSyncByHand { get; set; }

        public FileSyncConflictHandleType ConflictHandleType { get; set; }

        /// <summary>
        /// No constructor sets this list, so it stays null until it is assigned.
        /// </summary>
        public List<MapModel> ConflictMaps { get; set; }

        public FileSyncInfo()
        {

        }

        public FileSyncInfo(bool isSyncByHand)
        {
            IsSyncByHand = isSyncByHand;
        }

        public FileSyncInfo(FileSyncConflictHandleType conflictHandleType)
        {
            ConflictHandleType = conflictHandleType;
        }

        public FileSyncInfo(FileSyncConflictHandleType conflictHandleType, bool isSyncByHand)
        {
            ConflictHandleType = conflictHandleType;

            IsSyncByHand = isSyncByHand;
        }
    }
}
