/*
 * Builds and manages a WPF file tree of workspaces and their maps. LoadData links conflict pairs,
 * builds FileTreeNode hierarchies with state marks, orders conflict nodes and picks a current
 * workspace and map. The CurrentMapModel setter records back/forward history in two identifier
 * stacks; PreFile, NextFile and SetDefaultFile read and pop those stacks. Each node's events are
 * wired here and either forwarded as this manager's events or handled by rebuilding the root list
 * through updateNodes, which also stores the root order in configuration. Search and deletion run
 * on background tasks: deletion recycles data first, then deletes from SQLite inside a data
 * transaction, then removes nodes on the UI dispatcher.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// Members such as TargetTreeView, Clear, CreateNewNode, AddNodeToNodeTree, SetSelectNode,
    /// GetTreeNode and GetMapModel are inherited from BaseTreeNodeMgr.
    /// </summary>
    public class FileTreeNodeMgr : BaseTreeNodeMgr
    {
        public delegate void DeleteCallback(bool success);

        public delegate void NoArgsHandle();

        /// <summary>
        /// On failure the callback receives false and a null list; on success it receives the root
        /// search nodes, possibly none.
        /// </summary>
        public delegate void SearchFileCallback(bool success, List<FileTreeNode> nodes);

        /// <summary>
        /// Carries the node model that held the submap, together with the removed submap.
        /// </summary>
        public delegate void SubmapDeleteHandle(NodeModel sourceNodeModel, MapModel subMap);

        public delegate void TabIndexChangedHandle(FileTreeNode treeNode);

        /// <summary>
        /// Backing field for CurrentMapModel; PreFile and NextFile assign it directly so that
        /// history navigation does not run the setter's push and reset.
        /// </summary>
        private MapModel _curMap;

        private MapModel _renderingMap;

        /// <summary>
        /// Collects the map of each node loaded with a knowledge flag in LoadTreeNode; this class
        /// only adds to it.
        /// </summary>
        public List<MapModel> KnowledgeMapModels = new List<MapModel>();


        public FileTreeNodeMgr(TreeViewEx treeView)
            : base(treeView)
        {
            Nodes = new List<FileTreeNode>();
            TabNodes = new List<FileTreeNode>();
            PreFileIDs = new Stack<string>();
            NextFileIDs = new Stack<string>();
            // Lets other components publish CheckAndClearCurrentSpace with a workspace so
            // CurrentSpaceModel is dropped when it refers to that workspace.
            EventAggregatorRepository.GetInstance()
                .eventAggregator.GetEvent<CheckAndClearCurrentSpace>()
                .Subscribe(CheckAndClearCurrentSpaceModel);


        }

        public WorkSpaceModel CurrentSpaceModel { get; set; }


        public MapModel CurrentMapModel
        {
            get => _curMap;
            // Assigning the same instance does nothing. On a real change the previous map's
            // identifier goes onto the back stack and the forward stack is replaced. Example:
            // current A, assign B, so PreFileIDs has A on top and NextFileIDs is empty. The setter
            // does not raise CurrentMapChanged; ChangeCurrentMapModel does that.
            set
            {
                if (_curMap != value)
                {
                    if (_curMap != null)
                    {
                        PreFileIDs.Push(_curMap.Identifier);
                    }

                    _curMap = value;
                    // A new stack is created rather than cleared, so code still holding the old
                    // stack keeps its entries.
                    NextFileIDs = new Stack<string>();
                    if (PreOrNextFilesChanged != null)
                    {
                        PreOrNextFilesChanged();
                    }

                    // Null-conditional because null may be assigned; the workspace then remembers
                    // which file was last open.
                    if (_curMap?.WorkSpaceModel != null)
                    {
                        _curMap.WorkSpaceModel.lastOpenFileID = _curMap.Identifier;
                    }
                }
            }
        }

        public MapModel RenderingMap
        {
            get => _renderingMap;
            set
            {
                _renderingMap = value;
            }
        }

        public List<FileTreeNode> Nodes { get; set; }

        public List<FileTreeNode> TabNodes { get; set; }

        /// <summary>
        /// Back history of map identifiers; the top is the map most recently left.
        /// </summary>
        public Stack<string> PreFileIDs { get; set; }

        /// <summary>
        /// Forward history filled only by PreFile and emptied whenever the CurrentMapModel setter
        /// changes the map.
        /// </summary>
        public Stack<string> NextFileIDs { get; set; }

        /// <summary>
        /// Raised by ChangeCurrentMapModel, InitSelectedNode, PreFile and NextFile, not by the
        /// CurrentMapModel setter.
        /// </summary>
        public event NoArgsHandle CurrentMapChanged;

        public event NoArgsHandle TabNodesChanged;

        public event NoArgsHandle PreOrNextFilesChanged;

        /// <summary>
        /// Raised by SetDefaultFile when the tree has no items or no file could be selected.
        /// </summary>
        public event NoArgsHandle MapClear;

        /// <summary>
        /// Raised instead of TabNodesChanged when a tab that is already open is added again.
        /// </summary>
        public event TabIndexChangedHandle TabIndexChanged;

        public event SubmapDeleteHandle SubmapRemoved;

        public event FileTreeNode.NotifyCloudToDelete NotifyCloudToDeleteEvent;

        public event FileTreeNode.ConflictMarkShouldUpdate ConflictMarkShouldUpdateEvent;

        /// <summary>
        /// Rebuilds the whole tree. The first pass links conflict pairs, the second builds one root
        /// node per workspace, and then conflict nodes are reordered and a current workspace and
        /// map are chosen.
        /// </summary>
        public void LoadData(List<WorkSpaceModel> workSpaceModels)
        {
            // Nodes is replaced after Clear so the build starts from an empty root list even when
            // the argument is null.
            Clear();
            Nodes = new List<FileTreeNode>();
            if (workSpaceModels == null)
            {
                return;
            }

            // The stored workspace identifier is compared against each workspace in the second
            // loop to restore the last session.
            string lastOpenFileID = ConfigHelper.GetLastMindNetId();
            WorkSpaceModel lastWorkSpaceModel = null;
            foreach (WorkSpaceModel workSpaceModel in workSpaceModels)
            {
                var rootModel = workSpaceModel.rootFileModel;
                // A root naming another workspace's root in ConflictFileId gets that root as
                // ConflictFile, and that root gets this one back as ConflictOriginalFile. These
                // links must exist before SortConflictNodes reads ConflictOriginalFile.
                if (!string.IsNullOrEmpty(rootModel?.ConflictFileId))
                {
                    WorkSpaceModel fileMgr = workSpaceModels.FirstOrDefault(m =>
                        m.rootFileIdentifier.Equals(rootModel.ConflictFileId));
                    var workspaceRootModel = fileMgr?.rootFileModel;
                    if (workspaceRootModel != null)
                    {
                        rootModel.ConflictFile = workspaceRootModel;
                        workspaceRootModel.ConflictOriginalFile = rootModel;
                    }
                }
            }


            foreach (WorkSpaceModel workSpaceModel in workSpaceModels)
            {
                // Each workspace adds at most one root to Nodes; a null or already contained root
                // adds nothing.
                LoadData(workSpaceModel);
                if (lastOpenFileID.Equals(workSpaceModel.identifier)) lastWorkSpaceModel = workSpaceModel;
            }


            // Runs after all roots exist so conflict nodes can be placed next to their originals
            // across workspaces.
            Nodes = SortConflictNodes(Nodes);

            var currentSpaceModel = lastWorkSpaceModel;


            if (currentSpaceModel == null)
            {
                // Fallback when no workspace matches the stored identifier: the first workspace
                // whose root has at least one child file. Example: W0 with no children, W1 with
                // two, so W1 is chosen.
                for (int i = 0; currentSpaceModel == null && i < workSpaceModels.Count; i++)
                {
                    WorkSpaceModel fileMgr = workSpaceModels[i];
                    if (fileMgr.rootFileModel.ChildFileModels.Count > 0)
                    {
                        currentSpaceModel = fileMgr;
                    }
                }
            }

            CurrentSpaceModel = currentSpaceModel;

            MapModel mapModel = CurrentSpaceModel?.GetLastShowMapModel();
            // With no workspace, CurrentMapModel keeps its earlier value; the last shown map is
            // looked up only through the null-conditional above.
            if (currentSpaceModel == null)
            {
                return;
            }

            // Goes through the setter, so any earlier current map is pushed onto the back stack.
            CurrentMapModel = mapModel;
        }

        /// <summary>
        /// Scans one sibling list for nodes whose map has a ConflictOriginalFile but whose next
        /// sibling is not that original. A node with an original in the last position is always
        /// reported. Example: [C, X, O] where C's original is O reports C; [C, O] reports nothing.
        /// </summary>
        private List<FileTreeNode> CheckDisorderNodesInlayer(List<FileTreeNode> nodes)
        {
            List<FileTreeNode> disorderNodes = new List<FileTreeNode>();
            if (nodes != null && nodes.Count != 0)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    MapModel orignalMap = nodes[i].MapModel?.ConflictOriginalFile;
                    if (orignalMap != null)
                    {
                        if (i < nodes.Count - 1)
                        {
                            if (nodes[i + 1].MapModel != orignalMap)
                            {
                                disorderNodes.Add(nodes[i]);
                            }
                        }
                        else
                        {
                            disorderNodes.Add(nodes[i]);
                        }
                    }
                }
            }

            return disorderNodes;
        }

        /// <summary>
        /// For each reported node, moves the sibling holding its original to the slot directly
        /// after it, working on a copy. Example: [C, X, O] becomes [C, X] after removing O; C is at
        /// index 0, so O is inserted at 1, giving [C, O, X]. When the original is not among the
        /// siblings, nothing moves.
        /// </summary>
        public List<FileTreeNode> SortDisorder(List<FileTreeNode> allNodes, List<FileTreeNode> disorderMaps)
        {
            if (allNodes?.Count != 0)
            {
                if (disorderMaps?.Count != 0)
                {
                    List<FileTreeNode> sortedNodes = new List<FileTreeNode>();
                    sortedNodes.AddRange(allNodes);
                    foreach (FileTreeNode disorderNode in disorderMaps)
                    {
                        MapModel orignalMap = disorderNode.MapModel.ConflictOriginalFile;
                        FileTreeNode rightItem = sortedNodes.Find(p => p.MapModel == orignalMap);
                        if (rightItem != null)
                        {
                            sortedNodes.Remove(rightItem);
                            int currentIndex = sortedNodes.IndexOf(disorderNode);
                            sortedNodes.Insert(currentIndex + 1, rightItem);
                        }
                    }

                    allNodes = sortedNodes;
                }
            }

            return allNodes;
        }

        /// <summary>
        /// Orders this level, then recurses into each node's children. An empty list returns a new
        /// empty list.
        /// </summary>
        public List<FileTreeNode> SortConflictNodes(List<FileTreeNode> allNodes)
        {
            List<FileTreeNode> conflicts = new List<FileTreeNode>();
            if (allNodes?.Count != 0)
            {
                List<FileTreeNode> oldNodes = new List<FileTreeNode>();
                oldNodes.AddRange(allNodes);
                var disorderNodes = CheckDisorderNodesInlayer(allNodes);
                conflicts = SortDisorder(allNodes, disorderNodes);
                // Iterates the pre-sort list, which holds the same node objects, so every node's
                // children are visited.
                foreach (var node in allNodes)
                {
                    if (node.Children != null && node.Children.Count != 0)
                    {
                        List<FileTreeNode> children = new List<FileTreeNode>();
                        children.AddRange(node.Children);
                        children = SortConflictNodes(children);
                        // The children collection is cleared and refilled rather than replaced, so
                        // the node keeps the same collection instance.
                        node.Children.Clear();
                        foreach (var child in children)
                        {
                            node.Children.Add(child);
                        }
                    }
                }
            }


            return conflicts;
        }

        public void LoadData(WorkSpaceModel workSpaceModel)
        {
            if (workSpaceModel == null)
            {
                return;
            }

            // The knowledge identifiers are fetched once per workspace and passed down the
            // recursive build.
            var rootMapModel = workSpaceModel.rootFileModel;
            var knowledgeMapIDs = KnowledgeUploadTool.ShareTool().GetKnowledgeMapIDList();
            FileTreeNode node = LoadTreeNode(null, rootMapModel, knowledgeMapIDs);
            if (node != null)
            {
                Nodes.Add(node);
            }
        }

        /// <summary>
        /// Builds a node and, recursively, its whole subtree. Null is returned for a null map or a
        /// map already in the tree, and in that case none of its children are loaded either. A
        /// non-negative index places only this node; its children are appended in ChildFileModels
        /// order.
        /// </summary>
        public FileTreeNode LoadTreeNode(FileTreeNode parentNode, MapModel mapModel,
            Dictionary<string, string> knowledgeMapIDs = null, int index = -1)
        {
            if (mapModel == null)
            {
                return null;
            }

            if (IsContainMapModel(mapModel))
            {
                return null;
            }

            FileTreeNode node = CreateNewNode(mapModel);
            // Only maps whose identifier is a key of the dictionary get the knowledge marker; null
            // or empty dictionaries skip the check.
            if (knowledgeMapIDs != null && knowledgeMapIDs.Count > 0 &&
                knowledgeMapIDs.Keys.Contains(mapModel.Identifier))
            {
                node.IsKnowledge = Visibility.Visible;
                KnowledgeMapModels.Add(node.MapModel);
            }

            // Every node built here routes its events back to this manager; search nodes get only
            // the first four of these handlers.
            node.InsertProject += Node_InsertProject;
            node.DragNodes += Node_DragNodes;
            node.ProjectRemove += Node_ProjectRemove;
            node.SubmapRemoved += Node_SubmapRemoved;
            node.NotifyCloudToDeleteEvent += Node_NotifyCloudToDeleteEvent;
            node.ConflictMarkShouldUpdateEvent += Node_ConflictMarkShouldUpdateEvent;
            node.BuildNewNode += Node_BuildNewNode;
            node.BuildNodeWithInsert += Node_BuildNodeWithInsert;
            if (index < 0)
            {
                AddNodeToNodeTree(parentNode, mapModel, node);
            }
            else
            {
                AddNodeToNodeTree(parentNode, mapModel, node, index);
            }



            // Mark precedence is conflict, then modified, then uploaded, then none; conflict and
            // modified marks are also applied to the parents.
            if (node.MapModel.IsConflictFile)
            {
                node.SetFileState(FileTreeNode.FileMarkState.Conflict);
                node.SetParentFileState(FileTreeNode.FileMarkState.Conflict);
                node.TipContent = "与云端文件存在冲突";
                node.TipEnable = true;
                node.SetExpand(false);
            }
            else if (node.MapModel.ModifyTime != null)
            {
                //fix bug 50138 本地修改的导图文件上传后也会变黄
                if (node.MapModel.ModifyPriority > ModifyPriority.MinorChange)
                {
                    // Only a modify priority above MinorChange counts as modified; a minor change
                    // shows the upload mark and is not applied to the parents.
                    node.SetFileState(FileTreeNode.FileMarkState.Modified);
                    node.SetParentFileState(FileTreeNode.FileMarkState.Modified);
                }
                else
                {
                    node.SetFileState(FileTreeNode.FileMarkState.Upload);
                }
            }
            else if (node.MapModel.UploadTime != null)
            {
                node.SetFileState(FileTreeNode.FileMarkState.Upload);
            }
            else
            {
                node.SetFileState(FileTreeNode.FileMarkState.None);
            }

            // The knowledge dictionary is passed on, but not the index, so every child is
            // appended.
            foreach (MapModel childModel in mapModel.ChildFileModels)
            {
                LoadTreeNode(node, childModel, knowledgeMapIDs);
            }

            return node;
        }

        /// <summary>
        /// Flattens the tree by asking each root for all of its tree nodes, root by root.
        /// </summary>
        public List<FileTreeNode> GetAllNodes()
        {
            List<FileTreeNode> nodes = new List<FileTreeNode>();
            foreach (FileTreeNode node in Nodes)
            {
                nodes.AddRange(node.GetAllTreeNodes());
            }

            return nodes;
        }

        /// <summary>
        /// Handles a node's request to build a map at a position: the node is inserted at index
        /// under parentnode, then each child model is handed to Node_BuildNewNode with that node as
        /// parent.
        /// </summary>
        private void Node_BuildNodeWithInsert(FileTreeNode parentnode, MapModel mapModel, int index)
        {
            FileTreeNode node = LoadTreeNode(parentnode, mapModel, null, index);
            var childrens = mapModel.ChildFileModels;
            if (childrens.Any())
            {
                foreach (var child in childrens)
                {
                    Node_BuildNewNode(node, child);
                }
            }
        }

        private void Node_BuildNewNode(FileTreeNode patentnode, MapModel mapModel)
        {
            // Appends a node for mapModel under patentnode; the returned node is not used.
            FileTreeNode node = LoadTreeNode(patentnode, mapModel, null);
        }


        private void Node_NotifyCloudToDeleteEvent(MapModel needDeleteNode)
        {
            NotifyCloudToDeleteEvent?.Invoke(needDeleteNode);
        }

        private void Node_ConflictMarkShouldUpdateEvent(MapModel mapModel)
        {
            ConflictMarkShouldUpdateEvent?.Invoke(mapModel);
        }

        /// <summary>
        /// Runs on a thread-pool task, so the callback is invoked on that thread. A null or empty
        /// keyword yields true with an empty list; null workspaces or roots are skipped.
        /// </summary>
        public void LoadSearchedNodes(List<WorkSpaceModel> workSpaceModels, string keyword, SearchFileCallback callback)
        {
            List<FileTreeNode> SearchedTreeNodes = new List<FileTreeNode>();
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    SearchedTreeNodes.Clear();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        foreach (var workSpaceModel in workSpaceModels)
                        {
                            if (workSpaceModel != null)
                            {
                                var rootMapModel = workSpaceModel.rootFileModel;
                                if (rootMapModel != null)
                                {
                                    var node = LoadSearchedMaps(null, rootMapModel, keyword);
                                    if (node != null)
                                    {
                                        SearchedTreeNodes.Add(node);
                                    }
                                }
                            }
                        }
                    }

                    callback?.Invoke(true, SearchedTreeNodes);
                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("搜索文件时出错！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(message);
                    callback?.Invoke(false, null);
                }
            });
        }

        /// <summary>
        /// Searches roots in order; each root's call overwrites both out values, and the loop stops
        /// at the first root that yields a node model.
        /// </summary>
        public void FindMapAndNodeModelByNodeId(string nodeID, out MapModel mapModel, out NodeModel nodeModel)
        {
            mapModel = null;
            nodeModel = null;
            foreach (FileTreeNode node in Nodes)
            {
                node.FindMapAndNodeModelByNodeId(nodeID, out mapModel, out nodeModel);
                if (nodeModel != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A map is kept when any map returned by its GetAllMapModel has a name containing the
        /// keyword, which is a case-sensitive match. Non-matching branches return null and are
        /// never attached, so the result holds only matches and their ancestors.
        /// </summary>
        private FileTreeNode LoadSearchedMaps(FileTreeNode parentNode, MapModel mapModel, string keyword)
        {
            var result = mapModel.GetAllMapModel().Find(p => p != null && p.Name.Contains(keyword));
            if (result != null)
            {
                FileTreeNode node = CreateNewNode(mapModel);

                node.IsExpanded = true;
                // Expanded is set on the model as well as the node, so the search also changes the
                // map's stored expanded state.
                mapModel.Expanded = true;
                // Search results cannot be dragged, inserted into, dropped on or recolored.
                node.AllowDrag = false;
                node.AllowInsert = false;
                node.AllowDrop = false;
                node.canChangeFontColor = false;
                node.InsertProject += Node_InsertProject;
                node.DragNodes += Node_DragNodes;
                node.ProjectRemove += Node_ProjectRemove;
                node.SubmapRemoved += Node_SubmapRemoved;
                AddNodeToNodeTree(parentNode, mapModel, node);

                // Only a node whose own name contains the keyword gets the highlighted range;
                // ancestors kept for context are not highlighted.
                if (mapModel.Name.Contains(keyword))
                {
                    node.UpdateSelectedRange(keyword);
                }


                foreach (MapModel childModel in mapModel.ChildFileModels)
                {
                    LoadSearchedMaps(node, childModel, keyword);
                }

                return node;
            }

            return null;
        }

        private void Node_SubmapRemoved(NodeModel sourceNodeModel, MapModel subMap)
        {
            SubmapRemoved?.Invoke(sourceNodeModel, subMap);
        }


        public void UpdateTabNodes(List<FileTreeNode> nodes)
        {
            // Replaces the tab list wholesale rather than merging.
            TabNodes = nodes;
            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }

        public void AddTabNodes(FileTreeNode node)
        {

            // Folders never become tabs. An open tab is not duplicated: TabIndexChanged is raised
            // so the existing tab can be focused.
            if (node.MapModel.FileType == MMMapType.Folder) return;
            if (TabNodes.Contains(node))
            {
                TabIndexChanged?.Invoke(node);
                return;
            }
            // New tabs go to the front of the list.
            TabNodes.Insert(0, node);
            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }

        public void RemoveTabNodes(FileTreeNode node)
        {
            // TabNodesChanged is raised even when the node was not in the list.
            TabNodes.Remove(node);
            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }

        /// <summary>
        /// Removes only root-level nodes; a node that is not in Nodes is ignored.
        /// </summary>
        public void RemoveNode(FileTreeNode node)
        {
            if (node == null || !Nodes.Contains(node))
            {
                return;
            }

            //刷新列表
            var newNodes = new List<FileTreeNode>();
            // A new list is built so updateNodes receives a fresh instance to assign as
            // ItemsSource.
            newNodes.AddRange(Nodes);
            newNodes.Remove(node);
            updateNodes(newNodes);
        }

        private void Node_ProjectRemove(FileTreeNode node)
        {
            RemoveNode(node);
        }

        /// <summary>
        /// Selects the dragged nodes in the tree view.
        /// </summary>
        private void Node_DragNodes(List<FileTreeNode> dragNodes)
        {
            TargetTreeView.SelectItems(dragNodes);
        }

        /// <summary>
        /// Moves or inserts a root node just after sourceNode, or at the end when sourceNode is
        /// null. Example: [A, B, C], moving A after C: removing A gives [B, C], C is at 1, so the
        /// index becomes 2, which equals Count, so A is appended to give [B, C, A]. If sourceNode
        /// is not found, IndexOf gives -1 and the node goes to the front.
        /// </summary>
        public void Node_InsertProject(FileTreeNode node, FileTreeNode sourceNode)
        {
            int insertIndex = 0;
            //刷新列表
            List<FileTreeNode> newNodes = new List<FileTreeNode>();
            newNodes.AddRange(Nodes);
            if (newNodes.Contains(node))
            {
                newNodes.Remove(node);
            }

            if (sourceNode != null)
            {
                insertIndex = newNodes.IndexOf(sourceNode);
                insertIndex++;
                if (insertIndex >= newNodes.Count)
                {
                    newNodes.Add(node);
                }
                else
                {
                    newNodes.Insert(insertIndex, node);
                }
            }
            else
            {
                newNodes.Add(node);
            }

            updateNodes(newNodes);
            // The moved or inserted node becomes the selected tree node.
            SetSelectNode(node.MapModel.Identifier);
        }

        public void RefreshTabNode()
        {
            if (TabNodesChanged != null)
            {
                TabNodesChanged();
            }
        }

        /// <summary>
        /// Stores the roots' workspace identifiers in list order, so every root's map must have a
        /// WorkSpaceModel, then rebinds the tree.
        /// </summary>
        private void updateNodes(List<FileTreeNode> nodes)
        {
            Nodes = nodes;

            List<string> newIdList = new List<string>();
            foreach (FileTreeNode node in nodes)
            {
                newIdList.Add(node.MapModel.WorkSpaceModel.identifier);
            }

            ConfigHelper.UpdateSortedProjectIdList(newIdList);
            TargetTreeView.ItemsSource = Nodes;
        }

        public void ExpandAllNode(bool expand)
        {
           
            // Runs the recursive expand or collapse inside
            // DataInstanceManager.DataTransactionChangeAction.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                foreach (FileTreeNode node in Nodes)
                {
                    node.ExpandAllNode(expand);
                }
            });
        }

        /// <summary>
        /// Same as the other overload, but for the given nodes instead of all roots.
        /// </summary>
        public void ExpandAllNode(List<FileTreeNode> treeNodes, bool expand)
        {
           
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                foreach (FileTreeNode node in treeNodes)
                {
                    node.ExpandAllNode(expand);
                }
            });
        }

        /// <summary>
        /// Runs on a background task in three stages: recycle copies into the recycle database,
        /// delete from SQLite inside a data transaction, then remove nodes on the UI thread. If
        /// recycling fails, nothing is deleted and the callback gets false.
        /// </summary>
        public void DeleteNodes(List<FileTreeNode> nodes, DeleteCallback deleteCallback)
        {
            // Created on first use and reused if the completion callback runs again.
            Action _postActions = null;

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    bool success = false;
                    MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);

                    List<object> deleteDatas = new List<object>();
                    foreach (FileTreeNode node in nodes)
                    {
                        // Roots are recycled as their whole workspace; other nodes as their single
                        // map.
                        if (node.MapModel.IsRootMap)
                        {
                            deleteDatas.Add(node.MapModel.WorkSpaceModel);
                        }
                        else
                        {
                            deleteDatas.Add(node.MapModel);
                        }
                    }

                    success = RecycleDatas(deleteDatas);

                    if (!success)
                    {
                        deleteCallback?.Invoke(false);
                        return;
                    }

                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        foreach (FileTreeNode node in nodes)
                        {
                            // Deleting a root deletes its workspace recursively and clears
                            // CurrentSpaceModel if it was that workspace; CurrentMapModel is not
                            // changed here.
                            if (node.MapModel.IsRootMap)
                            {
                                WorkSpaceModel workSpaceModel = node.MapModel.WorkSpaceModel;
                                WorkSpaceRepository repository = new WorkSpaceRepository(DatabaseType.SQLite);
                                repository.DeleteByRecursion(workSpaceModel);

                                CheckAndClearCurrentSpaceModel(workSpaceModel);
                            }
                            else
                            {
                                MapModel map = node.MapModel;
                                mapRepository.DeleteByRecursion(map);
                                // A submap is also detached from the node that held it, and
                                // SubmapRemoved tells listeners which node lost which map.
                                if (map.SourceNodeModel != null)
                                {
                                    NodeModel sourceNodeModel = map.SourceNodeModel;
                                    NodeRepository repository = new NodeRepository(DatabaseType.SQLite);
                                    repository.RemoveContentMapModel(map, map.SourceNodeModel);
                                    SubmapRemoved?.Invoke(sourceNodeModel, map);
                                }
                            }
                        }
                    }, success1 =>
                    {
                        // Dispatcher.Invoke is synchronous, so the tree is updated before
                        // deleteCallback runs; deleteCallback gets the transaction result either
                        // way.
                        if (success1)
                            Application.Current.Dispatcher.Invoke(_postActions ?? (_postActions = () =>
                            {
                                foreach (FileTreeNode node in nodes)
                                {
                                    if (node.MapModel.IsRootMap)
                                    {
                                        Node_ProjectRemove(node);
                                    }
                                    else
                                    {
                                        // Non-root nodes are assumed to have a Parent whose
                                        // Children holds them.
                                        node.Parent.Children.Remove(node);
                                        MapModel parentModel = node.Parent.MapModel;
                                        if (parentModel != null)
                                        {
                                            // The parent map gets a high modify priority stamped
                                            // with the current time, so it counts as changed by
                                            // the removal.
                                            parentModel.SetHighModifyPriority(Common.Utils.GetCurrentTimeStamp());
                                        }
                                    }
                                }
                            }));

                        deleteCallback?.Invoke(success1);
                    });

                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("删除本地文件时出错！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(message);
                    deleteCallback?.Invoke(false);
                }
            });
        }

        private void CheckAndClearCurrentSpaceModel(WorkSpaceModel workSpaceModel)
        {
            // Compares by identifier, so a different instance of the same workspace also clears
            // the current space.
            if (CurrentSpaceModel != null && CurrentSpaceModel.identifier.Equals(workSpaceModel.identifier))
            {
                CurrentSpaceModel = null;
            }
        }

        /// <summary>
        /// Returns false for null or empty input; otherwise writes all items in one transaction on
        /// the recycle database and returns that transaction's result. Items that are neither
        /// workspaces nor maps are skipped.
        /// </summary>
        private bool RecycleDatas(List<object> datas)
        {
            bool ret = false;
            if (datas != null && datas.Count > 0)
            {
                RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
                TransactionManager transactionManager = new TransactionManager(DatabaseType.Recycle);
                ret = transactionManager.ExecuteTransaction(() =>
                {
                    foreach (object data in datas)
                    {
                        if (data is WorkSpaceModel)
                        {
                            recycleRepository.RecycleData(data as WorkSpaceModel);
                        }
                        else if (data is MapModel)
                        {
                            recycleRepository.RecycleData(data as MapModel);
                        }
                    }
                });
            }

            return ret;
        }

        public bool SetSelectFiles(List<MapModel> maps, bool loadDefaultFile = true)
        {
            // Returns false for a null or empty list. Otherwise, when loadDefaultFile is set, it
            // opens the file resolved from the first map and then selects every given map in the
            // tree.
            if (maps == null || maps.Count <= 0)
            {
                return false;
            }

            if (loadDefaultFile)
            {
                MapModel mapModel = maps[0];
                MapModel theMap = GetOpenFile(mapModel);
                if (theMap != null)
                {
                    ChangeCurrentMapModel(theMap);
                }
            }

            SetSelectNodes(maps);

            return true;
        }

        /// <summary>
        /// 设置选中文件
        /// </summary>
        /// <param name="mapModel">树节点mapmodel</param>
        /// <param name="loadFile">是否需要openfiles,false:不会触发currentmapmodel的更新</param>
        /// <returns></returns>
        public bool SetSelectFile(MapModel mapModel, bool loadFile = true)
        {
            // A folder resolves to a contained file. With loadFile false the setter still runs, so
            // history is updated, but CurrentMapChanged is not raised and nothing is saved. When
            // nothing resolves, the given map's node is still selected and false is returned.
            MapModel thisMap = GetOpenFile(mapModel);
            if (thisMap != null)
            {
                SetSelectNode(thisMap.Identifier);
                if (loadFile)
                {
                    // False here also means the map was already current.
                    bool bRes = ChangeCurrentMapModel(thisMap);
                    return bRes;
                }
                else
                {
                    CurrentMapModel = thisMap;
                    CurrentSpaceModel = thisMap.WorkSpaceModel;
                    return true;
                }
            }

            SetSelectNode(mapModel.Identifier);
            return false;
        }

        /// <summary>
        /// A File map is returned as is. For anything else, all maps from GetAllMapModel are
        /// scanned and the last non-folder with a root node is kept, because the loop does not stop
        /// early. Example: [folder F, M1, M2] with roots on both gives M2. Null means no openable
        /// file.
        /// </summary>
        private MapModel GetOpenFile(MapModel mapModel)
        {
            MapModel theMap = null;
            if (mapModel.FileType == MMMapType.File)
            {
                theMap = mapModel;
            }
            else
            {
                List<MapModel> submaps = mapModel.GetAllMapModel();
                foreach (MapModel map in submaps)
                {
                    if (map != null && map.FileType != MMMapType.Folder && map.RootNodeModel != null)
                    {
                        theMap = map;
                    }
                }
            }

            return theMap;
        }

        public void InitSelectedNode(MapModel mapModel = null)
        {
            // Selects mapModel's node and makes its map current if it differs, then reselects the
            // current map. CurrentMapChanged can be raised several times in one call. Exceptions
            // are logged, not rethrown.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                try
                {
                    if (mapModel != null)
                    {
                        TreeNodeBase targetNode = SetSelectNode(mapModel.Identifier);
                        if (targetNode is FileTreeNode treeNode)
                        {
                            if (CurrentMapModel != treeNode.MapModel)
                            {
                                ChangeCurrentMapModel(treeNode.MapModel);
                            }
                        }

                        CurrentMapChanged?.Invoke();
                    }

                    if (CurrentMapModel != null)
                    {
                        SetSelectNode(CurrentMapModel.Identifier);
                        CurrentMapChanged?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException("选中默认文件时出错！", e);
                }
            });
        }

        public bool ChangeCurrentMapModel(MapModel mapModel)
        {
            // Does nothing and returns false for the map that is already current. Otherwise it
            // updates history through the setter, switches the workspace, raises
            // CurrentMapChanged, and then saves lastOpenFileID to SQLite and the workspace
            // identifier to configuration.
            if (CurrentMapModel != mapModel)
            {
                CurrentMapModel = mapModel;
                CurrentSpaceModel = mapModel.WorkSpaceModel;
                if (CurrentMapChanged != null)
                {
                    CurrentMapChanged();
                }
                if (mapModel != null && mapModel.WorkSpaceModel != null)
                {
                    mapModel.WorkSpaceModel.lastOpenFileID = mapModel.Identifier;
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                    workSpaceRepository.SaveToDatabase(mapModel.WorkSpaceModel);
                }

                if (mapModel.WorkSpaceIdentifier != null)
                {
                    ConfigHelper.UpdateLastMindNetId(mapModel.WorkSpaceIdentifier);
                }

                return true;
            }

            return false;
        }

        #region 数据操作

        public void RefreshData()
        {
            // Copies Nodes into a new list and uses it as the tree's DataContext; updateNodes uses
            // ItemsSource instead.
            List<FileTreeNode> nodes = new List<FileTreeNode>();
            nodes.AddRange(Nodes);
            Nodes = nodes;
            TargetTreeView.DataContext = nodes;
            TargetTreeView.Items.Refresh();
        }

        /// <summary>
        /// Shows the given nodes without changing Nodes.
        /// </summary>
        public void RefreshData(List<FileTreeNode> treeNodes)
        {
            List<FileTreeNode> nodes = new List<FileTreeNode>();
            nodes.AddRange(treeNodes);
            TargetTreeView.DataContext = nodes;

            TargetTreeView.Items.Refresh();
        }

        #endregion

        #region 默认文件设置

        /// <summary>
        /// Picks another file after one is removed. The fallbacks, in order, are a back-history
        /// entry, a forward-history entry, a sibling file of lastNode, any file in the current
        /// workspace, and any file in all maps. Candidates equal to the current map or lastNode are
        /// skipped; if none is selected, MapClear is raised. It returns at once when there is no
        /// current map.
        /// </summary>
        public void SetDefaultFile(FileTreeNode lastNode)
        {
            var newNodes = TargetTreeView.GetTreeViewAllItems();
            if (_curMap == null)
            {
                return;
            }

            // MapClear is raised when the tree has no items, yet the search for a file still
            // continues.
            if (newNodes == null)
            {
                if (MapClear != null)
                {
                    MapClear();
                }
            }


            MapModel lastNodeMap = lastNode?.MapModel;
            string lastNodeMapId = lastNode?.MapModel.Identifier;
            string currMapId = _curMap?.Identifier;
            bool handled = false;
            if (!handled && PreFileIDs.Count > 0)
            {
                // ToList enumerates from the top of the stack, so First is the most recently left
                // eligible map.
                List<string> PreIDs = PreFileIDs.ToList().FindAll(p =>
                    !p.Equals(currMapId) &&
                    !p.Equals(lastNodeMapId));
                if (PreIDs.Any())
                {
                    string preID = PreIDs.First();
                    MapModel temp = GetMapModel(preID);
                    if (temp != null)
                    {
                        if (_curMap == null || !temp.Identifier.Equals(_curMap.Identifier))
                        {
                            if (temp != CurrentMapModel)
                            {
                                handled = SetSelectFile(temp);
                            }
                        }
                    }

                    try
                    {
                        // When the selection changed the current map, the setter has just pushed
                        // the previous map's identifier, so this pop removes that entry. A failure
                        // is logged instead of thrown.
                        PreFileIDs.Pop();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("删除文件，设置默认选中文件时出现堆栈为空! ", e);
                    }
                }
            }

            if (!handled && NextFileIDs.Count > 0)
            {
                List<string> NextIDs = NextFileIDs.ToList().FindAll(p =>
                    !p.Equals(currMapId) &&
                    !p.Equals(lastNodeMapId));
                if (NextIDs.Any())
                {
                    string nextID = NextIDs.First();
                    MapModel temp = GetMapModel(nextID);
                    if (temp != null)
                    {
                        if (_curMap == null || !temp.Identifier.Equals(_curMap.Identifier))
                        {
                            if (temp != CurrentMapModel)
                            {
                                handled = SetSelectFile(temp);
                            }
                        }
                    }

                    // A selection that changed the map replaced NextFileIDs with an empty stack
                    // through the setter, so the pop is guarded by Count.
                    if (NextFileIDs.Count > 0)
                    {
                        NextFileIDs.Pop();
                    }
                }
            }

            if (!handled && lastNode != null && lastNode.MapModel.ParentFileModel != null)
            {
                // 当传入的lastNode的父节点不为空时，从父节点的子树种抽取文件
                List<MapModel> childrenMaps = lastNode.MapModel.ParentFileModel.ChildFileModels.ToList();
                // Siblings must be files with a root node and be neither the removed map nor the
                // current one.
                List<MapModel> noteNodes = childrenMaps.FindAll(p =>
                    p.FileType == MMMapType.File && p.RootNodeModel != null &&
                    p != lastNodeMap && p != _curMap);
                if (noteNodes.Any())
                {
                    handled = SetSelectFile(noteNodes.First());
                }
                else
                {
                    // 改为从本地库获取
                    List<MapModel> tmaps = _curMap.WorkSpaceModel.GetAllMaps().FindAll(p =>
                        p.FileType == MMMapType.File && p.RootNodeModel != null &&
                        p != lastNodeMap && p != _curMap);
                    // Fallback within the current workspace, using the same filter.
                    if (tmaps.Any())
                    {
                        MapModel tmap = tmaps.First();
                        handled = SetSelectFile(tmap);
                    }
                }
            }

            if (!handled)
            {
                // Last fallback: the first non-folder map with a root node among all maps.
                List<MapModel> maps = GetAllMapModels();

                bool isHasMap = false;
                foreach (MapModel map in maps)
                {
                    if (map != null && map.FileType != MMMapType.Folder && map.RootNodeModel != null)
                    {
                        handled = SetSelectFile(map);
                        isHasMap = true;
                        break;
                    }
                }
            }

            if (!handled)
            {
                if (MapClear != null)
                {
                    MapClear();
                }
            }

            // Raised in every case after a current map exists, so history controls can refresh.
            if (PreOrNextFilesChanged != null)
            {
                PreOrNextFilesChanged();
            }
        }

        public bool ContainedNode(FileTreeNode node)
        {
            // True when any root's subtree contains the node; false for an empty tree.
            if (Nodes != null && Nodes.Count > 0)
            {
                foreach (FileTreeNode item in Nodes)
                {
                    if (item.ContainNode(node))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        public void PreFile()
        {
            // Steps back to the top back-history entry. The current map is pushed onto the forward
            // stack and _curMap is set directly, so for a File map SetSelectFile only selects the
            // node. Entries that no longer resolve, or that equal the current map, are popped and
            // the method recurses until one works or the stack is empty.
            if (PreFileIDs.Count > 0)
            {
                string key = PreFileIDs.First();
                MapModel map = GetMapModel(key);
                if (map != null && (_curMap == null || !map.Identifier.Equals(_curMap.Identifier)))
                {
                    if (_curMap != null)
                    {
                        NextFileIDs.Push(_curMap.Identifier);
                    }

                    _curMap = map;
                    SetSelectFile(map);
                    if (CurrentMapChanged != null)
                    {
                        CurrentMapChanged();
                    }

                    // The entry is popped only after use; the current map's identifier is now on
                    // the forward stack.
                    PreFileIDs.Pop();
                }
                else
                {
                    PreFileIDs.Pop();
                    PreFile();
                }
            }

            if (PreOrNextFilesChanged != null)
            {
                PreOrNextFilesChanged();
            }
        }

        public void NextFile()
        {
            // Mirror of PreFile: takes the top forward entry, pushes the current map onto the back
            // stack and drops stale forward entries recursively.
            if (NextFileIDs.Count > 0)
            {
                string key = NextFileIDs.First();
                MapModel map = GetMapModel(key);
                if (map != null && (_curMap == null || !map.Identifier.Equals(_curMap.Identifier)))
                {
                    if (_curMap != null)
                    {
                        PreFileIDs.Push(_curMap.Identifier);
                    }

                    _curMap = map;
                    SetSelectFile(map);
                    if (CurrentMapChanged != null)
                    {
                        CurrentMapChanged();
                    }

                    NextFileIDs.Pop();
                }
                else
                {
                    NextFileIDs.Pop();
                    NextFile();
                }
            }

            if (PreOrNextFilesChanged != null)
            {
                PreOrNextFilesChanged();
            }
        }

        public bool CanPreFile()
        {
            // Discards from the top any identifiers whose tree node no longer exists, so checking
            // also mutates the stack. True at the first one that resolves.
            while (PreFileIDs.Count > 0)
            {
                string key = PreFileIDs.Peek();
                FileTreeNode node = GetTreeNode(key);
                if (node != null)
                {
                    return true;
                }

                PreFileIDs.Pop();
            }

            return false;
        }

        public bool CanNextFile()
        {
            // Same pruning check as CanPreFile, applied to the forward stack.
            while (NextFileIDs.Count > 0)
            {
                string key = NextFileIDs.Peek();
                FileTreeNode node = GetTreeNode(key);
                if (node != null)
                {
                    return true;
                }

                NextFileIDs.Pop();
            }

            return false;
        }

        /// <summary>
        /// 根据MapModel数据恢复FileTreeNode ExpandState
        /// </summary>
        /// <param name="node"></param>
        private void configNodeExpandState(FileTreeNode node)
        {
            // Applies the model's Expanded flag to the tree item of every folder or map with
            // children, recursively. An exception at one node is swallowed and skips that node's
            // subtree; its parent's loop continues with the next sibling.
            try
            {
                MapModel map = node.MapModel;
                if (map.FileType == MMMapType.Folder || map.ChildFileModels.Count > 0)
                {
                    FileTreeNode targetNode = GetTreeNode(map.Identifier);
                    TreeViewExItem targetItem = TargetTreeView.GetTreeViewItemFor(targetNode);
                    targetItem.IsExpanded = map.Expanded;
                }

                if (node.Children != null && node.Children.Count > 0)
                {
                    foreach (FileTreeNode item in node.Children)
                    {
                        configNodeExpandState(item);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 业务

        /// <summary>
        /// Returns an empty list for an empty tree; otherwise the modified nodes in pre-order.
        /// </summary>
        public List<FileTreeNode> GetAllModifyStateNode()
        {
            List<FileTreeNode> result = new List<FileTreeNode>();
            if (Nodes != null && Nodes.Count > 0)
            {
                List<FileTreeNode> recursionResult = GetModifyStateNodes(Nodes);
                result.AddRange(recursionResult);
            }

            return result;
        }

        /// <summary>
        /// Descends only through modified nodes, so children of an unmodified node are never
        /// examined. Example: modified root, unmodified child, modified grandchild gives only the
        /// root.
        /// </summary>
        private List<FileTreeNode> GetModifyStateNodes(List<FileTreeNode> nodes)
        {
            List<FileTreeNode> result = new List<FileTreeNode>();

            foreach (var node in nodes)
            {
                if (node != null)
                {
                    if (node.MapModel?.ModifyTime != null)
                    {
                        result.Add(node);
                        if (node.Children.Any())
                        {
                            result.AddRange(GetModifyStateNodes(node.Children.ToList()));
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        public void ReSetAllNodesMark()
        {
            // Recomputes the marks of the whole tree from the current map data.
            SetNodesMark(Nodes);
        }

        /// <summary>
        /// Differs from LoadTreeNode. Conflict is decided by ConflictOriginalFile, and any
        /// ModifyTime gives the modified mark regardless of priority.
        /// </summary>
        public void SetNodesMark(List<FileTreeNode> treeNodes)
        {
            foreach (var node in treeNodes)
            {
                // The local side of a conflict pair gets a tooltip that is not enabled and is
                // collapsed, then still goes through the state chain below.
                if (node.MapModel.ConflictFile != null)
                {
                    node.TipContent = "本地文件";
                    node.TipEnable = false;
                    node.SetExpand(false);
                }

                if (node.MapModel.ConflictOriginalFile != null)
                {
                    node.SetFileState(FileTreeNode.FileMarkState.Conflict);
                    node.SetParentFileState(FileTreeNode.FileMarkState.Conflict);
                    node.TipContent = "冲突文件，此文件来自云端";
                    node.TipEnable = true;
                    node.SetExpand(false);
                }
                else if (node.MapModel.ModifyTime != null)
                {
                    node.SetFileState(FileTreeNode.FileMarkState.Modified);
                    node.SetParentFileState(FileTreeNode.FileMarkState.Modified);
                }
                else if (node.MapModel.UploadTime != null)
                {
                    node.SetFileState(FileTreeNode.FileMarkState.Upload);
                }
                else
                {
                    node.SetFileState(FileTreeNode.FileMarkState.None);
                }

                // Recurses on a copied list of the children.
                if (node.Children.Count != 0)
                {
                    SetNodesMark(node.Children.ToList());
                }
            }
        }
    }
}
