/*
 * Builds and drives the recycle-bin tree view: LoadRecycleTreeView turns recycle records into a
 * forest of RecycleTreeNode objects, one top-level node per record, by reading projects or maps
 * from the Recycle database and recursing through their ChildFileModels. The finished list is
 * bound to the view's treeView on its Dispatcher, and most lookups (GetTreeNode, GetAllMapModels,
 * SetSelectNode) then walk treeView.Items rather than Nodes. Selection goes through SetSelectFile,
 * then SetSelectNode, which recolors the nodes and expands ancestors. ChangeCurrentMapModel
 * updates the current map and space and raises CurrentMapChanged. RecycleTreeNode carries the
 * bindable display state for each row.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism;
using MindNetForWPF.View.LeftListView;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// Keeps the recycle tree's node list, lookup tables and current selection, bound to a single
    /// RecycleListView passed in at construction.
    /// </summary>
    public class RecycleTreeNodeMgr
    {
        //  回收站树状管理器记录的文件夹
        public List<RecycleTreeNode> Nodes
        {
            get; set;
        }
        
        // 当前选中的文件节点
        public MapModel CurrentMapModel
        {
            get;set;
        }

        //  当前选中的工作区节点
        public WorkSpaceModel CurrentSpaceModel
        {
            get; set;
        }

        //树状列表
        public RecycleListView TargetListView { get; private set; }

        //保存treenode
        private Dictionary<string, RecycleTreeNode> _nodesTable;

        /// <summary>
        /// 保存map
        /// </summary>
        private Dictionary<string, MapModel> _mapTable;

        /// <summary>
        /// 保存project
        /// </summary>
        private Dictionary<string, WorkSpaceModel> _projectTable;

        /// <summary>
        /// 当前回收站文件记录
        /// </summary>
        private List<RecycleRecord> _recycleRecord;

        /// <summary>
        /// 当前MindMap改变时
        /// </summary>
        public event NoArgusHandle CurrentMapChanged;

        /// <summary>
        /// 清理Map
        /// </summary>
        public event NoArgusHandle MapClear;

        public RecycleTreeNodeMgr(RecycleListView listView)
        {
            this.TargetListView = listView;
            this.Nodes = new List<RecycleTreeNode>();
            this._nodesTable = new Dictionary<string, RecycleTreeNode>();
            this._mapTable = new Dictionary<string, MapModel>();
            this._projectTable = new Dictionary<string, WorkSpaceModel>();
            _recycleRecord = new List<RecycleRecord>();
        }

        /// <summary>
        /// 加载回收站树状列表
        /// </summary>
        /// <param name="records"></param>
        /// <param name="ignoreNodes"></param>
        public void LoadRecycleTreeView(List<RecycleRecord> records, bool ignoreNodes = false)
        {
            // Any exception while loading is published as a TrackedMessage on SendMessageEvent
            // instead of being rethrown, so callers never see a failure directly.
            try
            {
                //检查缓存，如果缓存检查通过不用再整个列表重新加载
                if (RecycleRecord.CompairRecordList(_recycleRecord, records)
                    && TargetListView.treeView.Items != null && TargetListView.treeView.Items.Count == records.Count)
                {
                    return;
                }

                // A new list is created rather than clearing the old one. The tree stays bound to
                // the previous list until the queued ItemsSource assignment below runs.
                this.Nodes = new List<RecycleTreeNode>();

                // The records are cached before loading, so the next call compares against this
                // list even if a node fails to load.
                _recycleRecord = records;

                var dbType = DatabaseType.Recycle;
                if (records != null && records.Count > 0)
                {
                    foreach (var item in records)
                    {
                        //如果是项目，需要递归加载
                        if (item.type == RecycleRecordType.Project)
                        {
                            var repository = new WorkSpaceRepository(dbType);
                            //获取项目
                            var workSpaceModel = repository.GetWorkSpaceModel(item.identifier, ignoreNodes);
                            LoadRecycleTreeViewNode(workSpaceModel, true);
                        }
                        else
                        {
                            var repository = new MapRepository(dbType);
                            //获取当前要加载的map
                            List<MapModel> children = new List<MapModel>();
                            var map = repository.GetMapModel(item.identifier, children);
                            //清理掉异常数据
                            if (map == null)
                            {
                                var recycleRepository = new RecycleRepository(DatabaseType.Recycle);
                                recycleRepository.DeleteByRecursion(item);
                                break;
                            }
                            // The map is appended to the children list returned by GetMapModel, so
                            // the node query below covers the map and its descendants.
                            children.Add(map);

                            //ignoreNodes参数决定是否需要链接所有节点，这个挺耗时的
                            var nodeRepository = new NodeRepository(dbType);
                            foreach (var node in children)
                            {
                                if (!ignoreNodes)
                                {
                                    var nodeList = nodeRepository.GetNodeModelsByMap(node);
                                }
                            }
                            LoadRecycleTreeViewNode(map);
                        }
                    }
                }

                //比较产品要求，需要将时间信息放到toolTip
                foreach (var item in Nodes)
                {
                    if (item.MapModel?.ModifyTime != null)
                    {
                        item.TipContent = string.Format("修改时间：{0}", item.MapModel.ModifyTime);
                    }
                    else
                    {
                        item.TipContent = null;
                    }
                }

                //如果没有BeginInvoke，会报错 “此类型的CollectionView不支持从不是创建它的Dispatcher线程进行的更改。”
                TargetListView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TargetListView.treeView.ItemsSource = Nodes;
                }));
            }
            catch (Exception ex)
            {
                var message = new TrackedMessage(GetType().FullName, MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Adds one top-level node, with its whole subtree, for a map record. Failures are reported
        /// as exception messages.
        /// </summary>
        private void LoadRecycleTreeViewNode(MapModel mapModel)
        {
            try
            {
                Nodes.Add(CreateNewNode(mapModel));
            }
            catch (Exception ex)
            {
                var message = new TrackedMessage(GetType().FullName, MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// 加载WorkSpaceNode,如果needCreateMenu为true，那么加载节点时需要加载菜单
        /// </summary>
        /// <param name="spaceModel"></param>
        /// <param name="needCreateMenu"></param>
        private void LoadRecycleTreeViewNode(WorkSpaceModel spaceModel, bool needCreateMenu)
        {
            try
            {
                // A missing project or root folder adds nothing. Errors here are published as a
                // warning without the exception.
                if (spaceModel != null && spaceModel.rootFileModel != null) 
                {
                    Nodes.Add(CreateNewNode(spaceModel.rootFileModel));
                }
            }
            catch (Exception)
            {
                var message = new TrackedMessage("Try to Load RecycleTreeView failed!", MessageType.Warning);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Builds the node and its subtree depth-first and registers every model in _nodesTable and
        /// _mapTable by Identifier. The root's Parent stays null, which ends the upward walk in
        /// ExpandParent.
        /// </summary>
        private RecycleTreeNode CreateNewNode(MapModel mapModel)
        {
            RecycleTreeNode node = new RecycleTreeNode(mapModel, null);

            AddNodeToTable(mapModel.Identifier, node);
            AddMap(mapModel);

            foreach (MapModel item in mapModel.ChildFileModels)
            {
                RecycleTreeNode childNode = CreateNewNode(item);
                node.Children.Add(childNode);
                childNode.Parent = node;
            }
            return node;
        }

        public RecycleTreeNode LoadTreeNode(MapModel mapModel)
        {
            RecycleTreeNode node = null;
            return node;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="node"></param>
        public void DeleteNode(RecycleTreeNode node)
        {
            // List<T> raises no change notifications, so the node is removed from a copy and the
            // copy is rebound to make the tree refresh. Only top-level nodes are removed; a node
            // not in Nodes is ignored.
            if (Nodes.Contains(node))
            {
                List<RecycleTreeNode> nodes = new List<RecycleTreeNode>();
                nodes.AddRange(Nodes);
                nodes.Remove(node);
                Nodes = nodes; 
                TargetListView.treeView.ItemsSource = Nodes;
            }
        }

        /// <summary>
        /// 将menuItem或者mapWorkItem设置为选中节点
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="loadFile"></param>
        public void SetSelectFile(MapModel mapModel, bool loadFile = true)
        {
            MapModel lastModel = null;

            // A file is selected directly. For a folder, the last non-folder descendant with a
            // RootNodeModel wins. For example, children A (file), B (folder) and C (file) select
            // C.
            if (mapModel.FileType == MMMapType.File)
            {
                lastModel = mapModel;
            }
            else
            {
                List<MapModel> children = mapModel.GetAllMapModel();
                //获取最后一个map
                foreach (MapModel child in children)
                {
                    if (child != null)
                    {
                        if (child.FileType != MMMapType.Folder && child.RootNodeModel != null)
                        {
                            lastModel = child;
                        }
                    }
                }
            }

            // When a file is found, its node is selected. loadFile chooses between
            // ChangeCurrentMapModel, which may raise CurrentMapChanged, and setting the current
            // map and space silently.
            if (lastModel != null)
            {
                SetSelectNode(lastModel.Identifier);
                if (loadFile)
                {
                    ChangeCurrentMapModel(lastModel);
                }
                else
                {
                    CurrentMapModel = lastModel;
                    CurrentSpaceModel = lastModel.WorkSpaceModel;
                }
            }
            else
            {
                // A folder with no usable map is only highlighted in the tree; CurrentMapModel is
                // left unchanged.
                SetSelectNode(mapModel.Identifier);
            }
        }

        public void SetSelectNode(string mapId)
        {
            // Null or empty ids are ignored. Other ids are resolved through GetTreeNode, which
            // searches the tree's current Items.
            if (string.IsNullOrEmpty(mapId))
            {
                return;
            }

            RecycleTreeNode node = GetTreeNode(mapId);

            List<RecycleTreeNode> selectedItems = new List<RecycleTreeNode>();
            selectedItems.Add(node);

            TreeViewEx treeView = TargetListView.treeView;
            treeView.SelectItems(selectedItems);
            // 设置为选中状态
            ObservableCollection<RecycleTreeNode> firstChildrenItems = new ObservableCollection<RecycleTreeNode>();
            ItemCollection items = treeView.Items;
            foreach (var item in items)
            {
                firstChildrenItems.Add(item as RecycleTreeNode);
            }

            // Every row is first reset to black, then each selected row is painted white. The
            // selection color therefore depends on this order.
            SetTreeViewColor(firstChildrenItems, Colors.Black);
            IList iList = treeView.SelectedItems;
            foreach (var item in iList)
            {
                if (item is RecycleTreeNode)
                {
                    RecycleTreeNode selectedNode = item as RecycleTreeNode;
                    selectedNode.FontColor = Colors.White.ToString();
                }
            }

            // Ancestor expansion runs inside a transaction on the Recycle database.
            TransactionManager.ExecuteTransaction(() =>
            {
                ExpandParent(node);
            }, DatabaseType.Recycle);
        }

        /// <summary>
        /// Recurses through each level's Children and sets every non-null node's FontColor to
        /// black.
        /// </summary>
        public void SetTreeViewColor(ObservableCollection<RecycleTreeNode> items, Color color)
        {
            foreach (var item in items)
            {
                if (item != null)
                {
                    RecycleTreeNode treeViewItem = item;
                    treeViewItem.FontColor = Colors.Black.ToString();
                    ObservableCollection<RecycleTreeNode> nextItems = treeViewItem.Children;
                    SetTreeViewColor(nextItems, color);
                }
            }
        }

        /// <summary>
        /// 展开父节点
        /// </summary>
        /// <param name="node"></param>
        public void ExpandParent(RecycleTreeNode node)
        {
            // Walks upward until a top-level node, whose Parent is null, is reached. Both the
            // bound node's IsExpanded and its realized container are set; the container is null
            // when it has not been generated.
            if (node?.Parent != null)
            {
                TreeViewEx treeView = this.TargetListView.treeView;
                RecycleTreeNode parentNode = node.Parent;
                TreeViewExItem parentTreeViewItem = treeView.GetTreeViewItemFor(parentNode);

                if (!parentNode.MapModel.Expanded)
                {
                    parentNode.IsExpanded = true;
                }
                else
                {
                    parentNode.IsExpanded = true;
                }

                //代替展开操作
                if (parentTreeViewItem != null)
                {
                    parentTreeViewItem.IsExpanded = true;
                }
                ExpandParent(parentNode);
            }
        }

        /// <summary>
        /// Returns null when no node in the tree has this identifier.
        /// </summary>
        public MapModel GetMapModel(string id)
        {
            RecycleTreeNode node = GetTreeNode(id);
            if (node != null)
            {
                return node.MapModel;
            }
            return null;
        }

        public MapModel GetMapModel(RecycleTreeNode node)
        {
            if (node == null)
            {
                return null;
            }
            if (node.MapModel != null)
            {
                return node.MapModel;
            }
            return null;
        }

        /// <summary>
        /// 根据id查找treenode
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public RecycleTreeNode GetTreeNode(string id)
        {
            TreeViewEx treeView = TargetListView.treeView;
            foreach (object node in treeView.Items)
            {
                RecycleTreeNode resultNode = GetTreeNode(node as RecycleTreeNode, id);
                if (resultNode != null)
                {
                    return resultNode;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取下一个要渲染的map，用于删除和移动操作，如果没有返回Null
        /// </summary>
        /// <returns></returns>
        public MapModel GetNextRenderMap()
        {
            // Reads Nodes, not treeView.Items. MapClear is raised whenever null is returned,
            // whether the list is empty or holds no file.
            if (Nodes == null || Nodes.Count == 0)
            {
                MapClear?.Invoke();

                return null;
            }
            foreach (var item in Nodes)
            {
                var map = item.MapModel;

                // Each top-level node is reduced to its first item via GetFirstItemMapModel, and
                // the first such item that is a File is returned.
                map = map.GetFirstItemMapModel();
                if (map.FileType == MMMapType.File)
                {
                    return map;
                }
            }
            MapClear?.Invoke();
            return null;
        }

        /// <summary>
        /// Collects the view's SelectedItems, dropping any entry that is not a RecycleTreeNode.
        /// </summary>
        public List<RecycleTreeNode> GetCurrSelectNode()
        {
            TreeViewEx treeview = TargetListView.treeView;
            List<RecycleTreeNode> nodes = new List<RecycleTreeNode>();
            IList iList = treeview.SelectedItems;
            foreach (var item in iList)
            {
                if (item is RecycleTreeNode)
                {
                    RecycleTreeNode node = item as RecycleTreeNode;
                    nodes.Add(node);
                }
            }
            return nodes;
        }

        /// <summary>
        /// Flattens the whole displayed tree in pre-order, giving each parent before its children
        /// and top-level items in order.
        /// </summary>
        public List<MapModel> GetAllMapModels()
        {
            TreeViewEx treeView = TargetListView.treeView;
            List<MapModel> maps = new List<MapModel>();
            foreach (object node in treeView.Items)
            {
                maps.AddRange(GetAllMapModels(node as RecycleTreeNode));
            }

            return maps;
        }

        /// <summary>
        /// Assumes node and node.MapModel are non-null. The identifier comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        private RecycleTreeNode GetTreeNode(RecycleTreeNode node, string id)
        {
            if (node.MapModel.Identifier.Equals(id))
            {
                return node;
            }

            foreach (RecycleTreeNode child in node.Children)
            {
                RecycleTreeNode resultNode = GetTreeNode(child, id);
                if (resultNode != null)
                {
                    return resultNode;
                }
            }
            return null;
        }

        private List<MapModel> GetAllMapModels(RecycleTreeNode node)
        {
            List<MapModel> result = new List<MapModel>();
            result.Add(node.MapModel);
            foreach (RecycleTreeNode child in node.Children)
            {
                result.AddRange(GetAllMapModels(child));
            }

            return result;
        }

        /// <summary>
        /// Returns false when the node or its MapModel is null.
        /// </summary>
        public bool IsFolderNode(RecycleTreeNode node)
        {
            MapModel map = GetMapModel(node);
            if (map == null)
            {
                return false;
            }
            if (map.FileType == MMMapType.Folder)
            {
                return true;
            };

            return false;
        }

        /// <summary>
        /// 改变当前查看的mindmap
        /// </summary>
        /// <param name="mapModel">选中的mapModel</param>
        public void ChangeCurrentMapModel(MapModel mapModel)
        {
            if (CurrentMapModel != mapModel)
            {
                CurrentMapModel = mapModel;
                CurrentSpaceModel = mapModel.WorkSpaceModel;
                CurrentMapChanged?.Invoke();
            }
        }

        public void RefreshData()
        {

        }

        /// <summary>
        /// Upserts by map id; a later node with the same id replaces the earlier one. A null node
        /// is ignored.
        /// </summary>
        public void AddNodeToTable(string mapId, RecycleTreeNode node)
        {
            if (node == null)
            {
                return;
            }
            if (!_nodesTable.ContainsKey(mapId))
            {
                _nodesTable.Add(mapId, node);
            }
            else
            {
                _nodesTable[mapId] = node;
            }
        }

        /// <summary>
        /// Upserts by Identifier, so a duplicate identifier keeps the last model added. A null map
        /// is ignored.
        /// </summary>
        protected void AddMap(MapModel map)
        {
            if (map == null)
            {
                return;
            }

            if (!_mapTable.ContainsKey(map.Identifier))
            {
                _mapTable.Add(map.Identifier, map);
            }
            else
            {
                _mapTable[map.Identifier] = map;
            }
        }

        public delegate void NoArgusHandle();
    }

    /// <summary>
    /// A bindable row of the recycle tree. Children and Parent link the tree, and the Is*
    /// properties are Visibility flags for the row's template.
    /// </summary>
    public class RecycleTreeNode : TreeNodeBase, System.ComponentModel.INotifyPropertyChanged
    {
        public ObservableCollection<RecycleTreeNode> Children { get; set; }

        public RecycleTreeNode Parent { get; set; }

        public Business.BusinessModel.MapModel MapModel { get; set; }

        // 声明事件
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // 创建OnPropertyChanged方法
        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private string fontColor = "Black";
        /// <summary>
        /// isMap, isNormal and isFlowChart start at the Visibility default, Visible, while isGroup
        /// starts Collapsed.
        /// </summary>
        private Visibility isGroup = System.Windows.Visibility.Collapsed;
        private Visibility isMap;
        private Visibility isNormal;
        private Visibility isFlowChart;
        private string tipContent;

        /// <summary>
        /// Recycle rows start collapsed, and neither drag nor insert is allowed. Only folders
        /// accept drops. Every row gets the folder icon path. A model that is neither Folder nor
        /// File keeps the field defaults.
        /// </summary>
        public RecycleTreeNode(MapModel mapModel, RecycleTreeNode parentNode)
        {
            Children = new ObservableCollection<RecycleTreeNode>();
            Parent = parentNode;
            MapModel = mapModel;
            IsExpanded = false;
            AllowDrag = false;
            AllowInsert = false;
            AllowDrop = false;
            IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
            if (mapModel.FileType == MMMapType.Folder)
            {
                AllowDrop = true;
                IsMap = Visibility.Collapsed;
                IsNormal = Visibility.Collapsed;
                IsFlowChart = Visibility.Collapsed;
                IsGroup = Visibility.Visible;
            }
            else if (mapModel.FileType == MMMapType.File)
            {
                IsMap = Visibility.Visible;
                IsGroup = Visibility.Collapsed;
                if (mapModel.ItemType == MMItemType.FlowChart)
                {
                    IsNormal = Visibility.Collapsed;
                    IsFlowChart = Visibility.Visible;
                }
                else
                {
                    IsNormal = Visibility.Visible;
                    IsFlowChart = Visibility.Collapsed;
                }
            }

            Name = mapModel.Name;
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public string FontColor
        {
            get { return fontColor; }
            set
            {
                fontColor = value;
                OnPropertyChanged("FontColor");
            }
        }

        /// <summary>
        /// This setter and the three that follow raise PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public Visibility IsGroup
        {
            get
            {
                return isGroup;
            }

            set
            {
                if (isGroup != value)
                {
                    isGroup = value;
                    OnPropertyChanged("IsGroup");
                }
            }
        }

        public Visibility IsMap
        {
            get
            {
                return isMap;
            }

            set
            {
                if (isMap != value)
                {
                    isMap = value;
                    OnPropertyChanged("IsMap");
                }
            }
        }

        public Visibility IsNormal
        {
            get
            {
                return isNormal;
            }

            set
            {
                if (isNormal != value)
                {
                    isNormal = value;
                    OnPropertyChanged("IsNormal");
                }
            }
        }

        public Visibility IsFlowChart
        {
            get
            {
                return isFlowChart;
            }

            set
            {
                if (isFlowChart != value)
                {
                    isFlowChart = value;
                    OnPropertyChanged("IsFlowChart");
                }
            }
        }

        /// <summary>
        /// A null value is ignored, so the tooltip can be replaced but never cleared through this
        /// setter.
        /// </summary>
        public string TipContent 
        {
            get { return tipContent; }
            set { 
                if (value != null)
                {
                    if (tipContent != value)
                    {
                        tipContent = value;
                        OnPropertyChanged("TipContent");
                    }
                }
            }
        }

    }
}
