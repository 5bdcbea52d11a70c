/*
 * Links workspaces, maps and nodes into object graphs and merges cloud sync results into local
 * workspaces. RebuildRelationship turns flat lists that refer to each other by identifier into
 * linked objects: nodes to sub-nodes and content maps, maps to child maps and root node, and
 * workspaces to root map. It then pairs conflict maps. RebuildSyncedFiles copies workspace fields
 * from the compare result, walks each cloud root map tree through ReplaceLocalMapWithCloudMap to
 * graft or swap maps into the local tree, and finally relinks conflict pairs. The remaining
 * helpers add or remove workspaces and maps in plain lists by instance or identifier, and handle
 * conflict workspaces in the rendering set.
 */
using Business.Base;
using Business.BusinessModel;
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 用来和云端数据比对，并重建本地正确的类之间关联关系的类
    /// </summary>
    public class SyncDataRebuilder
    {
        /// <summary>
        /// 更新已响应同步结果的工作空间对应Map里的NodeData和ContentMap信息
        /// 因为信息统一在明确所有Maps后再处理一遍，该方法只更新对应节点的NodeData信息,
        ///
        /// 然后因为其中涉及到一些Node的 状态可见性 的同步问题 : 比如决策方案节点 显隐状态 , 已解决问题节点的 显隐状态 折叠状态
        /// 所以这三种状态需要从本地同步
        /// </summary>
        /// <param name="syncedWorkspaces">已应用同步结果的工作空间</param>
        public static void UpdateSyncedMapsNodeDataAndContentMapInfo(List<WorkSpaceModel> syncedWorkspaces, List<WorkSpaceModel> renderingWorkspaces)
        {
            //已应用同步结果的所有maps (contentMap 也包括的)
            List<MapModel> allSyncedMaps = new List<MapModel>();
            //渲染的工作空间对应的所有Maps;
            List<MapModel> allRenderingMaps;
            // Flattens every synced workspace into one list of maps so that matching below does
            // not depend on which workspace a map came from.
            foreach (WorkSpaceModel syncedWorkspace in syncedWorkspaces)
            {
                List<MapModel> allMaps = syncedWorkspace.GetAllMaps();
                allSyncedMaps.AddRange(allMaps);
            }
            allRenderingMaps = new List<MapModel>();
            foreach (WorkSpaceModel renderingMap in renderingWorkspaces)
            {
                List<MapModel> allMaps = renderingMap.GetAllMaps();
                allRenderingMaps.AddRange(allMaps);
            }

            // Only file-type maps whose root node is still unknown are kept. Maps that already
            // have a node tree are left as they are.
            allSyncedMaps = allSyncedMaps.FindAll((p) => p.RootNodeModel == null && p.FileType == MMMapType.File);

            // 只给已响应同步结果且不知道节点数据的maps赋值
            foreach (MapModel syncedMap in allSyncedMaps)
            {
                // The match is by Identifier, so a rendering map supplies its node tree even when
                // it is a separate instance from the synced map.
                MapModel renderingMap = allRenderingMaps.FirstOrDefault(p => p.Identifier.Equals(syncedMap.Identifier));
                if (renderingMap != null)
                {
                    // The synced map takes the rendering map's root node object itself, so the
                    // node state held locally is carried over unchanged. UpdateNodesInfoInMap then
                    // runs on the synced map with that tree.
                    syncedMap.RootNodeModel = renderingMap.RootNodeModel;
                    FileSyncHelper.UpdateNodesInfoInMap(syncedMap);
                }
            }
        }

        /// <summary>
        /// 根据map 获取(递归获取所有)下面所有map 的所有map id ,该方法主要用来给 文件向其父文件迁移时(move),同步其下面所有map的parent 用
        /// </summary>
        /// <param name="mapModel"></param>
        public static List<string> GetAllMapIdsByMap(MapModel mapModel, bool recursively = true)
        {
            List<string> results = new List<string>();
            List<MapModel> maps = new List<MapModel>();
            // With recursion the ids come from GetAllMapModel. Without it, only the direct
            // ChildFileModels are used, so grandchildren are not included.
            if (recursively)
            {
                maps = mapModel.GetAllMapModel();
            }
            else
            {
                maps.AddRange(mapModel.ChildFileModels);
            }
            foreach (var m in maps)
            {
                results.Add(m.Identifier);
            }
            return results;
        }

        /// <summary>
        /// 将workspaceModel 加入其中
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public static void AddWorkspace(WorkSpaceModel workSpaceModel, List<WorkSpaceModel> workSpaceModels)
        {
            if (workSpaceModel == null)
            {
                return;
            }
            // Removes the same instance first, then the first other entry with an equal
            // identifier. The given workspace is then appended, so it always ends up last.
            // Example: [A(id1), B(id2)] plus A'(id1) gives [B, A'].
            if (workSpaceModels.Contains(workSpaceModel))
            {
                workSpaceModels.Remove(workSpaceModel);
            }
            WorkSpaceModel workSpace = workSpaceModels.FirstOrDefault(p => p.identifier.Equals(workSpaceModel.identifier));
            if (workSpace != null)
            {
                workSpaceModels.Remove(workSpace);
            }
            workSpaceModels.Add(workSpaceModel);
        }

        /// <summary>
        /// 将mapModel 加入其中 后续调用者也要更新相应maps 中的workspace信息
        /// </summary>
        /// <param name="mapModel"></param>
        public static void AddMap(MapModel mapModel, List<MapModel> mapModels, bool recursively)
        {
            if (mapModel == null)
            {
                return;
            }
            // Removing first keeps a re-added map from being listed twice. With recursion, the old
            // subtree is removed before the new subtree from GetAllMapModel is appended.
            RemoveMap(mapModel, mapModels, recursively);
            mapModels.Add(mapModel);
            if (recursively)
            {
                List<MapModel> subMaps = mapModel.GetAllMapModel();
                mapModels.AddRange(subMaps);
            }
        }

        /// <summary>
        /// 移除mapModel 后续调用者也要更新相应maps 中的workspace信息
        /// 该方法只移除相应的Map  不设置父子关系
        /// </summary>
        /// <param name="mapModel"></param>
        public static void RemoveMap(MapModel mapModel, List<MapModel> mapModels, bool recursively)
        {
            if (mapModel == null)
            {
                return;
            }
            // Matches by instance first and falls back to the first entry with an equal
            // Identifier. Recursion follows the ChildFileModels of the instance that was actually
            // removed from the list. If a child is not found in the list, its own descendants are
            // not visited.
            if (mapModels.Contains(mapModel))
            {
                mapModels.Remove(mapModel);
                if (recursively)
                {
                    foreach (MapModel subMapModel in mapModel.ChildFileModels)
                    {
                        RemoveMap(subMapModel, mapModels, recursively);
                    }
                }
            }
            else
            {
                MapModel tempMapModel = mapModels.FirstOrDefault(p => p.Identifier.Equals(mapModel.Identifier));
                if (tempMapModel != null)
                {
                    mapModels.Remove(tempMapModel);
                    if (recursively)
                    {
                        foreach (MapModel subMapModel in tempMapModel.ChildFileModels)
                        {
                            RemoveMap(subMapModel, mapModels, recursively);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 根据map ids 将其移除 后续调用者也要更新相应maps 中的workspace信息
        /// 该方法只移除相应的Map  不设置父子关系
        /// </summary>
        /// <param name="mapModel"></param>
        public static void RemoveMap(List<string> mapIds, List<MapModel> mapModels)
        {
            // Removes every entry whose Identifier appears in mapIds. Ids with no matching map are
            // ignored.
            mapModels.RemoveAll(p => mapIds.Contains(p.Identifier));
        }

        public static void RemoveMapByWorkspaceId(string workspaceId, List<MapModel> mapModels)
        {
            // A map is removed if either its stored workspace id or its linked workspace model's
            // identifier equals workspaceId.
            mapModels.RemoveAll(p => p.WorkSpaceIdentifier.Equals(workspaceId) || p.WorkSpaceModel.identifier.Equals(workspaceId));
        }

        /// <summary>
        /// 用云端数据重构同步后的文件系统, 根据compareResultModel ,然后在根据workspace进行的合并查漏补缺操作
        /// </summary>
        /// <param name="localWorkspaces"></param>
        /// <param name="cloudWorkspaces"></param>
        /// <param name="compareResultModel"></param>
        public static void RebuildSyncedFiles(List<WorkSpaceModel> localWorkspaces, List<WorkSpaceModel> cloudWorkspaces,
            SyncCompareResultModel compareResultModel, MapModel renderingMap)
        {
            // The null-conditional Count makes a null NeedSaveWorkspaces behave like an empty one.
            if (compareResultModel.NeedSaveWorkspaces?.Count > 0)
            {
                foreach (WorkSpaceModel needSaveWorkspace in compareResultModel.NeedSaveWorkspaces)
                {
                    WorkSpaceModel local = (localWorkspaces != null ? localWorkspaces.FirstOrDefault(s => s.identifier.Equals(needSaveWorkspace.identifier)) : null);
                    if (local != null)
                    {
                        // Upload time and name always come from the cloud copy. lastOpenFileID is
                        // taken from the cloud only when this workspace does not hold the
                        // rendering map.
                        local.UploadTime = needSaveWorkspace.UploadTime;
                        local.name = needSaveWorkspace.name;
                        if (!local.identifier.Equals(renderingMap?.WorkSpaceIdentifier))
                        {
                            local.lastOpenFileID = needSaveWorkspace.lastOpenFileID;
                        }
                        else
                        {
                            // For the workspace being rendered, the last-open file is forced to
                            // the rendering map's id. Example: if the rendering map M sits in
                            // workspace W, W.lastOpenFileID becomes M.Identifier whatever the
                            // cloud says.
                            local.lastOpenFileID = renderingMap?.Identifier;
                        }
                    }
                    else if(!localWorkspaces.Contains(needSaveWorkspace))
                    {
                        localWorkspaces.Add(needSaveWorkspace);
                    }
                }
            }
            // 将云端的maps 替换到localWorkspace中
            if (compareResultModel.NeedSaveMaps?.Count > 0)
            {
                foreach (WorkSpaceModel cloudWorkspace in cloudWorkspaces)
                {
                    // Cloud workspaces with no local workspace of the same identifier are skipped
                    // here. Earlier, any new workspace was added to localWorkspaces directly.
                    WorkSpaceModel localWorkspace = localWorkspaces.FirstOrDefault(p => p.identifier.Equals(cloudWorkspace.identifier));
                    if (localWorkspace != null)
                    {
                        MapModel cloudRootMap = cloudWorkspace.rootFileModel;
                        MapModel localRootMap = localWorkspace.rootFileModel;
                        // The check is by reference. When local and cloud already share the same
                        // root instance, that tree needs no merge.
                        if (cloudRootMap != localRootMap)
                        {
                            List<MapModel> sub = new List<MapModel>();
                            // 此时的key一定是rootMap的id
                            MapModel mapModel = compareResultModel.NeedSaveMaps.Find(s => s.Identifier.Equals(cloudRootMap.Identifier));
                            if (mapModel != null)
                            {
                                sub.AddRange(mapModel.ChildFileModels.ToList());
                            }
                            else
                            {
                                sub.AddRange(cloudRootMap.ChildFileModels.ToList());
                            }
                            ReplaceLocalMapWithCloudMap(localWorkspace, localRootMap, cloudRootMap, compareResultModel, sub);
                        }
                    }
                }

                //这边是由于子map变成孤立子文件的情况并没有改变，为了能正确更新操作面板，需要对这些map进行特殊处理
                RebuildConflictRelationShip(localWorkspaces);
            }
        }

        /// <summary>
        /// 用云端map 替换本地 map
        /// 就是递归找子文件内容
        /// </summary>
        /// <param name="localWorkspace"></param>
        /// <param name="localMap"></param>
        /// <param name="cloudMap"></param>
        /// <param name="compareResultModel"></param>
        private static void ReplaceLocalMapWithCloudMap(WorkSpaceModel localWorkspace, MapModel localMap, MapModel cloudMap, SyncCompareResultModel compareResultModel, List<MapModel> cloudChildMaps)
        {
            // 根据子云map 更新当前本地map
            List<MapModel> handle = new List<MapModel>();
            // Recursion into children is turned off in two cases: the map was grafted whole into a
            // local parent, or local and cloud are the same instance.
            bool needRecursive = true;
            MapModel OldSubMapModel = null;
            // The cloud map has no local counterpart. It is attached by object and by id to the
            // local map named in its ParentIdentifier and given the parent's workspace, and the
            // parent is added to NeedSaveMaps if it is not there already. If no such parent exists
            // locally, nothing is attached.
            if (localMap == null)
            {
                List<MapModel> localMaps = localWorkspace.GetAllMaps();
                MapModel localParentMap = localMaps.FirstOrDefault(p => p.Identifier.Equals(cloudMap.ParentIdentifier));
                if (localParentMap != null)
                {
                    localParentMap.ChildFileModels.Add(cloudMap);
                    localParentMap.ChildsIdentifiers.Add(cloudMap.Identifier);
                    cloudMap.ParentFileModel = localParentMap;
                    cloudMap.ParentIdentifier = localParentMap.Identifier;
                    FileSyncHelper.UpdateWorkspacePropertyForMap(cloudMap, localParentMap.WorkSpaceModel, true);
                    MapModel parentTopic = compareResultModel.NeedSaveMaps.FirstOrDefault(p => p.Identifier.Equals(localParentMap.Identifier));
                    if (parentTopic == null)
                    {
                        compareResultModel.NeedSaveMaps.Add(localParentMap);
                    }
                }
                needRecursive = false;
            }
            else if (localMap != cloudMap)
            {
                // A differing local map is replaced only when NeedSaveMaps holds an entry with the
                // cloud map's identifier. Otherwise, the local children are merged as they are.
                MapModel subMap = compareResultModel.NeedSaveMaps.FirstOrDefault(p => p.Identifier.Equals(cloudMap.Identifier));
                if (subMap != null)
                {
                    OldSubMapModel = subMap;
                    // This snapshot is taken before ReplaceMapWithNewMap, so the pruning loop can
                    // still recognise children that subMap had before the replacement.
                    List<MapModel> SubFormerSubMapModels = new List<MapModel>();
                    SubFormerSubMapModels.AddRange(subMap.ChildFileModels);

                    FileSyncHelper.ReplaceMapWithNewMap(localMap, subMap, true);

                    // 检查删除 老的子map 中 新的没有的
                    for (int i = 0; i < subMap.ChildFileModels.Count; i++)
                    {
                        MapModel oldSubMap = subMap.ChildFileModels[i];
                        MapModel newSubMap = cloudChildMaps.FirstOrDefault(p => p.Identifier.Equals(oldSubMap.Identifier));
                        if (null == newSubMap)
                        {
                            newSubMap = SubFormerSubMapModels.FirstOrDefault(p => p.Identifier.Equals(oldSubMap.Identifier));
                        }

                        if (null == newSubMap)
                        {
                            subMap.ChildFileModels.Remove(oldSubMap);
                            subMap.ChildsIdentifiers.Remove(oldSubMap.Identifier);
                            i--;
                        }
                    }

                    // The pruned children become the local candidates that cloud children are
                    // matched against below.
                    handle.AddRange(subMap.ChildFileModels);
                }
                else
                {
                    handle.AddRange(localMap.ChildFileModels);
                }
            }
            else
            {
                needRecursive = false;
            }
            // 这里处理 parent map 和当前map一样
            if (needRecursive)
            {
                // For each cloud child, the local counterpart is found by identifier.
                // Grandchildren come from NeedSaveMaps when the child is listed there, and
                // otherwise from the cloud child, but only if a local counterpart exists. A cloud
                // child that is in neither place is skipped. If it is only in NeedSaveMaps, the
                // recursion runs with a null local map and grafts it.
                foreach (MapModel cloudSubMap in cloudChildMaps)
                {
                    MapModel subLocalMap = handle.FirstOrDefault(p => p.Identifier.Equals(cloudSubMap.Identifier));

                    List<MapModel> sub = new List<MapModel>();
                    // 此时的key一定是localMap的id
                    MapModel mapModel = compareResultModel.NeedSaveMaps.Find(s => s.Identifier.Equals(cloudSubMap.Identifier));
                    if (mapModel != null)
                    {
                        sub.AddRange(mapModel.ChildFileModels.ToList());
                    }
                    else
                    {
                        if (subLocalMap != null)
                        {
                            sub.AddRange(cloudSubMap.ChildFileModels.ToList());
                        }
                        else { continue; }
                    }
                    ReplaceLocalMapWithCloudMap(localWorkspace, subLocalMap, cloudSubMap, compareResultModel, sub);
                }
            }
            // Runs after all children are merged, passing the replaced map and the cloud child
            // list to ReorderReplacedFiles.
            if (OldSubMapModel != null)
            {
                FileSyncHelper.ReorderReplacedFiles(OldSubMapModel, cloudChildMaps);
            }
        }

        /// <summary>
        /// 重构工作空间 Map 节点之间的相关关系及workspace和maps之间的相关关系
        /// </summary>
        /// <param name="projects"></param>
        /// <param name="maps"></param>
        /// <param name="nodes"></param>
        /// <returns></returns>
        public static List<WorkSpaceModel> RebuildRelationship(List<WorkSpaceModel> projects, List<MapModel> maps, List<NodeModel> nodes)
        {
            // A null project or map list gives null. A null node list only skips node linking and
            // root-node assignment.
            if (projects == null)
            {
                return null;
            }
            if (maps == null)
            {
                return null;
            }
            // 设置Node 相关关系
            if (nodes != null)
            {
                foreach (NodeModel node in nodes)
                {
                    if (node?.SubNodeIdentifiers != null)
                    {
                        foreach (string subID in node.SubNodeIdentifiers)
                        {
                            // Each id is resolved with a linear Find, and ids with no match are
                            // skipped. Links are appended to the existing SubNodeModels and
                            // ContentMapModels in both directions, so the method expects models
                            // that are not linked yet.
                            NodeModel subNode = nodes.Find(s => s.Identifier.Equals(subID));
                            if (subNode != null)
                            {
                                node.SubNodeModels.Add(subNode);
                                subNode.ParentNodeModel = node;
                            }
                        }
                    }
                    if (node.ContentMapIdentifiers != null)
                    {
                        foreach (string contentID in node.ContentMapIdentifiers)
                        {
                            MapModel contentMap = maps.Find(s => s.Identifier.Equals(contentID));
                            if (contentMap != null)
                            {
                                node.ContentMapModels.Add(contentMap);
                                contentMap.SourceNodeModel = node;
                            }
                        }
                    }
                }
            }
            // 设置Map 相关关系
            foreach (MapModel map in maps)
            {
                if (map?.ChildsIdentifiers != null)
                {
                    foreach (string childID in map.ChildsIdentifiers)
                    {
                        // Child maps are linked in ChildsIdentifiers order, setting both
                        // ChildFileModels and ParentFileModel.
                        MapModel childMap = maps.Find(s => s.Identifier.Equals(childID));
                        if (childMap != null)
                        {
                            map.ChildFileModels.Add(childMap);
                            childMap.ParentFileModel = map;
                        }
                    }
                }
                // A map with a root id always gets a root node when nodes are supplied. If the id
                // is not found, a new Root node is created with the map name as its text, or a
                // fixed fallback title when the name is null.
                if (!string.IsNullOrEmpty(map.RootNodeIdentifier) && nodes != null)
                {
                    NodeModel rootNode = nodes.Find(s => s.Identifier.Equals(map.RootNodeIdentifier));
                    if (rootNode == null)
                    {
                        rootNode = new NodeModel
                        {
                            NodeString = map.Name != null ? map.Name : "中心节点",
                            NodeType = MMNodeType.Root
                        };
                    }
                    rootNode.MapModel = map;
                    map.RootNodeModel = rootNode;
                }
            }

            // 设置 Workspace 相关联系
            foreach (WorkSpaceModel project in projects)
            {
                if (project != null && !string.IsNullOrEmpty(project.rootFileIdentifier))
                {
                    // A workspace whose root id matches no map keeps its rootFileModel unset.
                    MapModel rootMap = maps.Find(s => s.Identifier.Equals(project.rootFileIdentifier));
                    if (rootMap != null)
                    {
                        rootMap.WorkSpaceModel = project;
                        project.rootFileModel = rootMap;
                    }
                }
            }

            // Conflict pairing runs last, once all maps are present in the list it searches.
            RebuildConflictRelationShip(maps);

            return projects;
        }

        /// <summary>
        /// 重建maps 信息
        /// </summary>
        /// <param name="maps"></param>
        public static void RebuildConflictRelationShip(List<MapModel> maps)
        {
            if (maps == null || maps.Count <= 0)
            {
                return;
            }

            // Only maps with a non-empty ConflictFileId take part in pairing.
            List<MapModel> conflictMaps = maps.FindAll(p => !string.IsNullOrEmpty(p.ConflictFileId));

            foreach (MapModel conflictMap in conflictMaps)
            {
                string conflictId = conflictMap.ConflictFileId;
                MapModel conflictTargetFile =
                    maps.FirstOrDefault(m => m.Identifier.Equals(conflictId));
                // Links both ways. Example: if X.ConflictFileId equals Y.Identifier, then
                // X.ConflictFile = Y and Y.ConflictOriginalFile = X. An id with no match leaves
                // X's existing ConflictFile untouched.
                if (conflictTargetFile != null)
                {
                    conflictMap.ConflictFile = conflictTargetFile;
                    conflictTargetFile.ConflictOriginalFile = conflictMap;
                }
            }
        }

        /// <summary>
        /// 重建maps 信息
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public static void RebuildConflictRelationShip(List<WorkSpaceModel> workSpaceModels)
        {
            if (workSpaceModels == null || workSpaceModels.Count <= 0)
            {
                return;
            }

            List<MapModel> allMaps = new List<MapModel>();
            // Gathers maps from all workspaces into one list, so a conflict pair can resolve
            // across workspaces. Workspaces without a root map contribute nothing.
            foreach (WorkSpaceModel workSpaceModel in workSpaceModels)
            {
                MapModel rootMap = workSpaceModel.rootFileModel;
                if (rootMap != null)
                {
                    allMaps.AddRange(rootMap.GetAllMapModel());
                }
            }

            RebuildConflictRelationShip(allMaps);
        }

        /// <param name="workSpaceModels"></param>
        /// <param name="compareResultModel"></param>
        /// <returns></returns>
        public static List<WorkSpaceModel> GetWorkSpaceModelsWithoutConflict(List<WorkSpaceModel> workSpaceModels, SyncCompareResultModel compareResultModel)
        {
            // Returns a new list holding the same workspace objects. An empty or null input gives
            // an empty list without reading compareResultModel.
            List<WorkSpaceModel> copyedWorkspaceModels = new List<WorkSpaceModel>();
            if (workSpaceModels != null && workSpaceModels.Count > 0)
            {
                copyedWorkspaceModels.AddRange(workSpaceModels);
                foreach (WorkSpaceModel space in compareResultModel.ConflictWorkspaces)
                {
                    // List.Remove drops the first entry equal to each conflict workspace.
                    copyedWorkspaceModels.Remove(space);
                }
            }
            return copyedWorkspaceModels;
        }

        /// <summary>
        /// 将冲突文件工作空间替换掉本地
        /// </summary>
        /// <param name="localWorkSpaceModels"></param>
        /// <param name="renderingSpaceModels"></param>
        /// <param name="compareResultModel"></param>
        public static void ReplaceConflictWorkspaceWithRenderingSpace(List<WorkSpaceModel> localWorkSpaceModels, List<WorkSpaceModel> renderingSpaceModels, SyncCompareResultModel compareResultModel)
        {
            //这边会导致两个按照workspace为组织形式的两个list对相应的workspace不一致。所以这边作判空，以免出现syncDataManager.cs的2064行神秘的异常
            if (compareResultModel.ConflictWorkspaces.Count > 0)
            {
                // A conflict workspace is swapped only when both lists hold a workspace with its
                // identifier.
                foreach (WorkSpaceModel space in compareResultModel.ConflictWorkspaces)
                {
                    WorkSpaceModel renderingSpace = renderingSpaceModels.Find(s => s.identifier.Equals(space.identifier));
                    WorkSpaceModel localSpace = localWorkSpaceModels.Find(s => s.identifier.Equals(space.identifier));
                    if (renderingSpace != null && localSpace != null)
                    {
                        // The rendering workspace is inserted at the local entry's old index, so
                        // list order is kept. Example: [A,B,C] with B in conflict becomes
                        // [A,B',C].
                        int localIndex = localWorkSpaceModels.IndexOf(localSpace);
                        localWorkSpaceModels.Remove(localSpace);
                        localWorkSpaceModels.Insert(localIndex, renderingSpace);
                    }
                }
            }
        }

        /// <summary>
        /// 修改渲染空间里冲突文件的状态
        /// </summary>
        /// <param name="renderingSpaceModels"></param>
        /// <param name="compareResultModel"></param>
        public static void SetConflictFileState(List<WorkSpaceModel> renderingSpaceModels, SyncCompareResultModel compareResultModel)
        {
            if (compareResultModel.ConflictWorkspaces.Count > 0)
            {
                // Disctinct is called before ConflictWorkspaces and ConflictMaps are read.
                compareResultModel.Disctinct();
                foreach (WorkSpaceModel space in compareResultModel.ConflictWorkspaces)
                {
                    WorkSpaceModel renderingSpace = renderingSpaceModels.Find(s => s.identifier.Equals(space.identifier));
                    if (renderingSpace != null)
                    {
                        List<MapModel> maps = renderingSpace.MapModels;
                        List<MapModel> conflictMaps = compareResultModel.ConflictMaps.Values.ToList();
                        if (maps != null && maps.Count > 0 && conflictMaps.Count > 0)
                        {
                            // Every map in the rendering workspace's MapModels gets the flag set
                            // to true or false, so maps absent from ConflictMaps are reset. Maps
                            // are compared by the identifier field of MMMapBase.
                            foreach (MapModel map in maps)
                            {
                                map.IsConflictFile = conflictMaps.Any(mapModel => ((MMMapBase)map).identifier.Equals(((MMMapBase)mapModel).identifier));
                            }
                        }
                    }
                }
            }
        }
    }
}
