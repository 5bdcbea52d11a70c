/*
 * Checks that workspaces, their map trees and each map's nodes point at one another consistently,
 * both by object reference and by identifier string. CheckSyncedFiles walks each workspace's root
 * map, then every map that GetAllMapModel returns, then every node under each map's root node. It
 * records each mismatch in a fresh SyncedResultCheckModel, and Valiate turns that model into a
 * pass or fail answer. The checker keeps nothing between calls, so the instance from GetInstance
 * can be reused, and callers read the detailed findings through the out parameter whatever the
 * result.
 */
using Business.BusinessModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.Data.Sync
{
    public class FileSyncResultChecker
    {
        /// <summary>
        /// Created on the first GetInstance call and reused after that; no call changes any field
        /// of the checker.
        /// </summary>
        private static FileSyncResultChecker _instance;

        private static object locker = new object();

        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private FileSyncResultChecker()
        {


        }

        public static FileSyncResultChecker GetInstance()
        {
            if (_instance == null)
            {
                _instance = new FileSyncResultChecker();
            }
            return _instance;
        }

        /// <summary>
        /// Returns true when no tracked inconsistency is found, and always hands back the filled
        /// result model through checkModel. A null or empty list adds nothing, and so do workspaces
        /// that are null or have no root map; in that case the result is true with every collection
        /// empty.
        /// </summary>
        public bool CheckSyncedFiles(List<WorkSpaceModel> workSpaceModels, out SyncedResultCheckModel checkModel)
        {
            SyncedResultCheckModel syncedResultCheckModel = new SyncedResultCheckModel();

            if (workSpaceModels != null && workSpaceModels.Count > 0)
            {
                workSpaceModels.ForEach(workSpace =>
                {
                    // Workspaces without a root map are skipped entirely, so none of their maps or
                    // nodes are checked.
                    if (workSpace != null && workSpace.rootFileModel != null)
                    {
                        MapModel rootMapModel = workSpace.rootFileModel;

                        #region 工作空间与rootMap的一致性检测
                        // An empty root file id is only listed here; the id comparison runs only
                        // when there is an id to compare.
                        if (string.IsNullOrEmpty(workSpace.rootFileIdentifier))
                        {
                            syncedResultCheckModel.WorkspacesForRootFileIdEmptyOrNull.Add(workSpace);
                        }
                        else
                        {
                            if (!workSpace.rootFileIdentifier.Equals(rootMapModel.identifier))
                            {
                                // Dictionary.Add throws on a duplicate key. When several
                                // workspaces share one root map, only the first mismatching
                                // workspace is kept as the value.
                                if (!syncedResultCheckModel.RootMapsForRootFileIdDiff.ContainsKey(rootMapModel))
                                {
                                    syncedResultCheckModel.RootMapsForRootFileIdDiff.Add(rootMapModel, workSpace);
                                }
                            }
                        }

                        // Object check: the root map's WorkSpaceModel must refer back to this
                        // workspace.
                        if (workSpace != rootMapModel.WorkSpaceModel)
                        {
                            if (!syncedResultCheckModel.RootMapsForWorkspaceDiff.ContainsKey(rootMapModel))
                            {
                                syncedResultCheckModel.RootMapsForWorkspaceDiff.Add(rootMapModel, workSpace);
                            }
                        }

                        // Assumes workSpace.identifier is set, since it is dereferenced here.
                        if (!workSpace.identifier.Equals(rootMapModel.WorkSpaceIdentifier))
                        {
                            if (!syncedResultCheckModel.RootMapsForWorkspaceIdDiff.ContainsKey(rootMapModel))
                            {
                                syncedResultCheckModel.RootMapsForWorkspaceIdDiff.Add(rootMapModel, workSpace);
                            }
                        }

                        #endregion

                        #region 地图和工作空间的一致性检测
                        // If this list includes the root map, the parent checks below skip it
                        // through the map != rootMapModel test.
                        List<MapModel> mapModels = rootMapModel.GetAllMapModel();

                        mapModels.ForEach(map =>
                        {
                            // A null workspace and a wrong workspace go to separate collections; a
                            // wrong one is keyed by the map, with the workspace being walked as
                            // the value.
                            if (map.WorkSpaceModel == null)
                            {
                                syncedResultCheckModel.MapsForWorkspaceNull.Add(map);
                            }
                            else
                            {
                                if (workSpace != map.WorkSpaceModel)
                                {
                                    if (!syncedResultCheckModel.MapsForWorkspaceDiff.ContainsKey(map))
                                    {
                                        syncedResultCheckModel.MapsForWorkspaceDiff.Add(map, workSpace);
                                    }
                                }
                            }

                            // An empty id is only listed; a non-empty id must equal the identifier
                            // of the workspace being walked.
                            if (string.IsNullOrEmpty(map.WorkSpaceIdentifier))
                            {
                                syncedResultCheckModel.MapsForWorkspaceIdEmptyOrNull.Add(map);
                            }
                            else
                            {
                                if (!workSpace.identifier.Equals(map.WorkSpaceIdentifier))
                                {
                                    if (!syncedResultCheckModel.MapsForWorkspaceIdDiff.ContainsKey(map))
                                    {
                                        syncedResultCheckModel.MapsForWorkspaceIdDiff.Add(map, workSpace);
                                    }
                                }
                            }
                            #endregion

                            #region 地图和父地图的一致性检测
                            // The root map has no parent, so only non-root maps are held to the
                            // parent rules.
                            if (map != rootMapModel)
                            {
                                // Independent of the parent object check: a map with an empty
                                // ParentIdentifier whose parent has a non-empty identifier is
                                // recorded both here and in MapsForParentIdDiff.
                                if (string.IsNullOrEmpty(map.ParentIdentifier))
                                {
                                    syncedResultCheckModel.MapsForParentIdEmptyOrNull.Add(map);
                                }

                                if (map.ParentFileModel == null)
                                {
                                    syncedResultCheckModel.MapsForParentNull.Add(map);
                                }
                                else
                                {
                                    MapModel parentMapModel = map.ParentFileModel;
                                    if (!parentMapModel.identifier.Equals(map.ParentIdentifier))
                                    {
                                        if (!syncedResultCheckModel.MapsForParentIdDiff.ContainsKey(map))
                                        {
                                            syncedResultCheckModel.MapsForParentIdDiff.Add(map, parentMapModel);
                                        }
                                    }

                                    // The link must hold both ways: the parent has to hold the map
                                    // in ChildFileModels and its identifier in ChildsIdentifiers.
                                    // A map missing from either list is recorded with its parent.
                                    if (!(parentMapModel.ChildFileModels.Contains(map) && parentMapModel.ChildsIdentifiers.Contains(map.identifier)))
                                    {
                                        if (!syncedResultCheckModel.MapsForParentDiff.ContainsKey(map))
                                        {
                                            syncedResultCheckModel.MapsForParentDiff.Add(map, parentMapModel);
                                        }
                                    }
                                }
                            }
                            #endregion

                            #region 节点和地图的一致性
                            // Maps without a root node contribute no node checks.
                            NodeModel rootNodeModel = map.RootNodeModel;

                            if (rootNodeModel != null)
                            {
                                // Each node is compared with the map being walked and also with
                                // the map its root node claims, so one node can appear in both
                                // NodeMapsForMapDiff and NodesForMapDiff.
                                List<NodeModel> nodeModels = rootNodeModel.GetAllNodes().ToList();

                                nodeModels.ForEach(nodeModel =>
                                {
                                    if (nodeModel.MapModel == null)
                                    {
                                        syncedResultCheckModel.NodesForMapNull.Add(nodeModel);
                                    }
                                    else
                                    {
                                        if (nodeModel.MapModel != map)
                                        {
                                            if (!syncedResultCheckModel.NodeMapsForMapDiff.ContainsKey(nodeModel))
                                            {
                                                syncedResultCheckModel.NodeMapsForMapDiff.Add(nodeModel, map);
                                            }
                                        }

                                        // If the root node's own MapModel is null, every node that
                                        // has a map lands here, because any non-null map differs
                                        // from null.
                                        if (nodeModel.MapModel != rootNodeModel.MapModel)
                                        {
                                            if (!syncedResultCheckModel.NodesForMapDiff.ContainsKey(nodeModel))
                                            {
                                                syncedResultCheckModel.NodesForMapDiff.Add(nodeModel, rootNodeModel);
                                            }
                                        }
                                    }

                                    /*检查地图id与标识*/
                                    if (string.IsNullOrEmpty(nodeModel.MapIdentifier))
                                    {
                                        syncedResultCheckModel.NodesForMapIdEmptyOrNull.Add(nodeModel);
                                    }
                                    else
                                    {
                                        // Reached only for a non-empty MapIdentifier, which must
                                        // match both the walked map's identifier and the root
                                        // node's MapIdentifier; a node with an empty id appears
                                        // only in NodesForMapIdEmptyOrNull.
                                        if (!nodeModel.MapIdentifier.Equals(map.identifier))
                                        {
                                            if (!syncedResultCheckModel.NodeMapsForMapIdDiff.ContainsKey(nodeModel))
                                            {
                                                syncedResultCheckModel.NodeMapsForMapIdDiff.Add(nodeModel, map);
                                            }
                                        }

                                        if (!nodeModel.MapIdentifier.Equals(rootNodeModel.MapIdentifier))
                                        {
                                            if (!syncedResultCheckModel.NodesForMapIdDiff.ContainsKey(nodeModel))
                                            {
                                                syncedResultCheckModel.NodesForMapIdDiff.Add(nodeModel, rootNodeModel);
                                            }
                                        }
                                    }
                                });
                            }
                            #endregion
                        });
                    }
                });
            }

            // Set before validation so callers get the findings whether or not the check passes.
            checkModel = syncedResultCheckModel;

            bool result = Valiate(syncedResultCheckModel);

            return result;
        }

        /// <summary>
        /// Returns false as soon as any group of findings is non-empty, checking the root-map,
        /// map-workspace, map-parent and node-map collections in that order.
        /// WorkspacesForRootFileIdEmptyOrNull is not consulted, so a workspace whose only finding
        /// is an empty root file id still yields true.
        /// </summary>
        private bool Valiate(SyncedResultCheckModel checkModel)
        {
            if (checkModel.RootMapsForRootFileIdDiff.Any() ||
                checkModel.RootMapsForWorkspaceDiff.Any() ||
                checkModel.RootMapsForWorkspaceIdDiff.Any())
            {
                return false;
            }

            if (checkModel.MapsForWorkspaceDiff.Any() ||
                checkModel.MapsForWorkspaceIdDiff.Any())
            {
                return false;
            }

            if (checkModel.MapsForWorkspaceNull.Any() ||
                checkModel.MapsForWorkspaceIdEmptyOrNull.Any())
            {
                return false;
            }

            if (checkModel.MapsForParentDiff.Any() ||
                checkModel.MapsForParentIdDiff.Any())
            {
                return false;
            }

            if (checkModel.MapsForParentNull.Any() ||
                checkModel.MapsForParentIdEmptyOrNull.Any())
            {
                return false;
            }

            if (checkModel.NodeMapsForMapDiff.Any() ||
                checkModel.NodeMapsForMapIdDiff.Any()
                )
            {
                return false;
            }

            if (checkModel.NodesForMapNull.Any() ||
                checkModel.NodesForMapIdEmptyOrNull.Any())
            {
                return false;
            }

            if (checkModel.NodesForMapDiff.Any() ||
                checkModel.NodesForMapIdDiff.Any())
            {
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// 同步结果检测结果
    /// </summary>
    public class SyncedResultCheckModel
    {
        #region WorkSpace与Map检测

        /// <summary>
        /// 工作空间与根地图检测
        /// </summary>
        public List<WorkSpaceModel> WorkspacesForRootFileIdEmptyOrNull { get; private set; }//根地图标识为空的工作空间

        /// <summary>
        /// Filled when the workspace's rootFileIdentifier is set and differs from the root map's
        /// identifier.
        /// </summary>
        public Dictionary<MapModel, WorkSpaceModel> RootMapsForRootFileIdDiff { get; private set; }//key根地图,value对应的错误工作空间

        /// <summary>
        /// Filled when the root map's WorkSpaceModel is not the workspace being walked.
        /// </summary>
        public Dictionary<MapModel, WorkSpaceModel> RootMapsForWorkspaceDiff { get; private set; }//key根地图,value对应的错误工作空间

        /// <summary>
        /// Filled when the root map's WorkSpaceIdentifier differs from the workspace's identifier.
        /// </summary>
        public Dictionary<MapModel, WorkSpaceModel> RootMapsForWorkspaceIdDiff { get; private set; }//key根地图,value对应的错误工作空间


        /****************************************************************/

        /// <summary>
        /// 地图与工作空间检测
        /// </summary>
        public Dictionary<MapModel, WorkSpaceModel> MapsForWorkspaceDiff { get; private set; }//key地图,value对应的错误工作空间

        /// <summary>
        /// Filled when a map's non-empty WorkSpaceIdentifier differs from the identifier of the
        /// workspace whose tree holds it.
        /// </summary>
        public Dictionary<MapModel, WorkSpaceModel> MapsForWorkspaceIdDiff { get; private set; }//key地图,value对应的错误工作空间

        public List<MapModel> MapsForWorkspaceNull { get; private set; }//存在工作空间模型为空的地图

        public List<MapModel> MapsForWorkspaceIdEmptyOrNull { get; private set; }//存在工作空间标识为空的地图

        #endregion

        #region Map与父Map检测

        /// <summary>
        /// Filled when the parent map lacks this map in ChildFileModels or lacks its identifier in
        /// ChildsIdentifiers; the value is that parent.
        /// </summary>
        public Dictionary<MapModel, MapModel> MapsForParentDiff { get; private set; }//key地图,value对应的错误Map
        /// <summary>
        /// Filled when the parent map's identifier differs from this map's ParentIdentifier.
        /// </summary>
        public Dictionary<MapModel, MapModel> MapsForParentIdDiff { get; private set; }//key地图,value对应的错误Map
        public List<MapModel> MapsForParentNull { get; private set; }//存在父地图地图为空的地图
        public List<MapModel> MapsForParentIdEmptyOrNull { get; private set; }//存在父地图标识为空的地图
        #endregion

        #region 节点与地图检测

        public Dictionary<NodeModel, MapModel> NodeMapsForMapDiff { get; private set; }//key节点,value对应的错误地图
        public Dictionary<NodeModel, MapModel> NodeMapsForMapIdDiff { get; private set; }//key节点,value对应的错误地图
        public List<NodeModel> NodesForMapNull { get; private set; }//存在地图模型为空的节点
        public List<NodeModel> NodesForMapIdEmptyOrNull { get; private set; }//存在对应地图标识为空的节点
        /// <summary>
        /// Filled when a node's MapModel differs from its root node's MapModel; the value is that
        /// root node, not a map.
        /// </summary>
        public Dictionary<NodeModel, NodeModel> NodesForMapDiff { get; private set; }//key节点,value对应的根节点
        /// <summary>
        /// Filled when a node's non-empty MapIdentifier differs from its root node's MapIdentifier;
        /// the value is that root node.
        /// </summary>
        public Dictionary<NodeModel, NodeModel> NodesForMapIdDiff { get; private set; }//key节点,value对应的根节点

        #endregion

        /// <summary>
        /// Every collection is created here, so CheckSyncedFiles can add to any of them.
        /// </summary>
        public SyncedResultCheckModel()
        {
            #region 工作空间与根地图检测
            this.WorkspacesForRootFileIdEmptyOrNull = new List<WorkSpaceModel>();
            this.RootMapsForRootFileIdDiff = new Dictionary<MapModel, WorkSpaceModel>();
            this.RootMapsForWorkspaceDiff = new Dictionary<MapModel, WorkSpaceModel>();
            this.RootMapsForWorkspaceIdDiff = new Dictionary<MapModel, WorkSpaceModel>();
            #endregion
            #region 地图与工作空间检测
            this.MapsForWorkspaceDiff = new Dictionary<MapModel, WorkSpaceModel>();
            this.MapsForWorkspaceIdDiff = new Dictionary<MapModel, WorkSpaceModel>();
            this.MapsForWorkspaceNull = new List<MapModel>();
            this.MapsForWorkspaceIdEmptyOrNull = new List<MapModel>();
            #endregion
            #region Map与父Map检测
            this.MapsForParentDiff = new Dictionary<MapModel, MapModel>();
            this.MapsForParentIdDiff = new Dictionary<MapModel, MapModel>();
            this.MapsForParentNull = new List<MapModel>();
            this.MapsForParentIdEmptyOrNull = new List<MapModel>();
            #endregion
            #region 节点与地图检测
            this.NodeMapsForMapDiff = new Dictionary<NodeModel, MapModel>();
            this.NodeMapsForMapIdDiff = new Dictionary<NodeModel, MapModel>();
            this.NodesForMapNull = new List<NodeModel>();
            this.NodesForMapIdEmptyOrNull = new List<NodeModel>();
            this.NodesForMapDiff = new Dictionary<NodeModel, NodeModel>();
            this.NodesForMapIdDiff = new Dictionary<NodeModel, NodeModel>();
            #endregion
        }
    }
}
