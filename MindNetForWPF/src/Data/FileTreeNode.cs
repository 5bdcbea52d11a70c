/*
 * Wraps one MapModel, either a folder or a map file, as an item in a WPF drag-and-drop tree. It
 * exposes Visibility, icon and tooltip properties that raise PropertyChanged only when their
 * values change. It also keeps a sync mark, ranked None < Upload < Modified < Conflict, which is
 * driven by the MapModel's modify-time and conflict events and pushed up or cleared along the
 * Parent chain. Drag inserts and drops move the underlying MapModels through the SQLite
 * repositories inside DataInstanceManager transactions, then fix the Children collections. Moves
 * across workspaces copy the map and leave building the new tree node to subscribers of
 * BuildNewNode or BuildNodeWithInsert. Recursive helpers walk Children to collect nodes, expand
 * folders, convert labels and search by node id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.DragNDrop;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using MindNetForWPF.Data.Behaviors;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 展示结构的Node类
    /// </summary>
    public class FileTreeNode : TreeNodeBase, INotifyPropertyChanged
    {
        private bool _isExpanded;
        private MapModel _mapModel;
        public string StudentName;
        /// <summary>
        /// Written only by UpdateSelectedRange and read through Range.
        /// </summary>
        private ISelectionRange _Range;
        private Visibility showConflictEdit = Visibility.Collapsed;
        private Visibility showConflictDel = Visibility.Collapsed;
        private Visibility isGroup = Visibility.Collapsed;
        private Visibility _SyncMarkVisible = Visibility.Collapsed;
        private string _imagePath = "";
        /// <summary>
        /// Unlike its neighbours, the knowledge marker starts Hidden rather than Collapsed, so it
        /// keeps its layout space while invisible.
        /// </summary>
        private Visibility isKnowledge = Visibility.Hidden;
        /// <summary>
        /// Has no initializer, so it starts as default(Visibility), which is Visible. The
        /// constructor collapses it for folders.
        /// </summary>
        private Visibility isMap;
        private Visibility isNormal = Visibility.Collapsed;
        private Visibility isFlowChart = Visibility.Collapsed;
        private bool tipEnable = false;
        private string tipContent = "本地文件";
        /// <summary>
        /// Starts at None. Only SetFileState writes it, which keeps the state, icon and tooltip in
        /// step.
        /// </summary>
        private FileMarkState _FileState;
        private string markIconPath = "";

        /// <summary>
        /// 文本宽度，若为NaN表示文本宽度未变动过
        /// </summary>
        public double _TextWidth = double.NaN;

        /// <summary>
        /// The delegates and events below carry work the node does not do itself: building copied
        /// nodes, creating or removing projects, notifying the cloud and refreshing conflict marks.
        /// Each is raised with a null-conditional call, so having no subscriber is allowed.
        /// </summary>
        public delegate void NodeInsertEvent(FileTreeNode node, FileTreeNode sourceNode);

        public delegate void NodeRemoveEvent(FileTreeNode node);

        public delegate void SubmapDeleteHandle(NodeModel sourceNodeModel, MapModel submap);

        public delegate void TreeNodeFileEvent(List<FileTreeNode> dragNodes);

        public delegate void BuildNewNodeHandle(FileTreeNode parentNode, MapModel mapModel);

        public delegate void BuildNodeWidthInsertHandle(FileTreeNode parentNode, MapModel mapModel, int index);

        // 通知云端删除地图(准备删除只有本端请求过的地图)
        public delegate void NotifyCloudToDelete(MapModel needDeleteNode);

        public delegate void ConflictMarkShouldUpdate(MapModel mapModel);

        public event NodeInsertEvent InsertProject;

        public event NodeRemoveEvent ProjectRemove;

        public event SubmapDeleteHandle SubmapRemoved;

        public event TreeNodeFileEvent DragNodes;

        public event BuildNewNodeHandle BuildNewNode;

        public event BuildNodeWidthInsertHandle BuildNodeWithInsert;

        public event NotifyCloudToDelete NotifyCloudToDeleteEvent;

        public event ConflictMarkShouldUpdate ConflictMarkShouldUpdateEvent;

        /// <summary>
        /// The integer order matters because the code compares states with &gt;, &lt;= and &gt;=.
        /// Conflict outranks Modified, which outranks Upload, which outranks None.
        /// </summary>
        public enum FileMarkState : int
        {
            None = 0,
            Upload = 1,
            Modified = 2,
            Conflict = 3,
        }

        public MapModel MapModel
        {
            get
            {
                return _mapModel;
            }
            set
            {
                // Assigning the same instance again does nothing, so its handlers are never
                // attached twice.
                if (_mapModel != value)
                {
                    // Detaching the old model's handlers stops a model that has been swapped out,
                    // such as the source of a cross-workspace copy, from still changing this
                    // node's marks.
                    if (_mapModel != null)
                    {
                        // 解除前一MapModel的绑定（如果之前有绑定过）
                        _mapModel.treeNodeMap = false;
                        _mapModel.ModifyTimeChanged -= MapModel_ModifyTimeChanged;
                        _mapModel.ConflictStateChanged -= MapModel_ConflictStateChanged;
                    }

                    _mapModel = value;

                    if (_mapModel != null)
                    {
                        // 为新设置的MapModel绑定并更新相关状态
                        _mapModel.treeNodeMap = true;
                        _mapModel.ModifyTimeChanged += MapModel_ModifyTimeChanged;
                        _mapModel.ConflictStateChanged += MapModel_ConflictStateChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Post-order collection: each child's subtree comes before the node itself. For root → A →
        /// B it returns [B, A, root].
        /// </summary>
        public List<FileTreeNode> GetAllTreeNodes()
        {
            List<FileTreeNode> AllTreeNodes = new List<FileTreeNode>();
            foreach (var treeNode in Children)
            {
                AllTreeNodes.AddRange(treeNode.GetAllTreeNodes());
            }
            AllTreeNodes.Add(this);
            return AllTreeNodes;
        }

        public ISelectionRange Range => _Range;
        /// <summary>
        /// This and the other Visibility, tip and icon properties share one pattern: the field
        /// changes and PropertyChanged fires only when the new value differs, so setting the same
        /// value again is silent.
        /// </summary>
        public Visibility ShowConflictEdit
        {
            get
            {
                return showConflictEdit;
            }

            set
            {
                if (showConflictEdit != value)
                {
                    showConflictEdit = value;
                    OnPropertyChanged("ShowConflictEdit");
                }
            }
        }

        public Visibility ShowConflictDel
        {
            get
            {
                return showConflictDel;
            }

            set
            {
                if (showConflictDel != value)
                {
                    showConflictDel = value;
                    OnPropertyChanged("ShowConflictDel");
                }
            }
        }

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

        /// <summary>
        /// Turning the sync mark Visible loads the animated sync image. Any other value clears
        /// ImagePath. ImagePath's own notification fires before SyncMarkVisible's.
        /// </summary>
        public Visibility SyncMarkVisible
        {
            get
            {
                return _SyncMarkVisible;
            }
            set
            {
                if (_SyncMarkVisible != value)
                {
                    _SyncMarkVisible = value;
                    // 如果更改到Visible，那么就加载
                    if (_SyncMarkVisible == Visibility.Visible)
                    {
                        ImagePath = "/MindNetForWPF;component/Resource/Img/Other/autoSync.gif";
                    }
                    else
                    {
                        ImagePath = "";
                    }
                    OnPropertyChanged("SyncMarkVisible");
                }
            }
        }

        public string ImagePath
        {
            get
            {
                return _imagePath;
            }
            set
            {
                if (_imagePath != value)
                {
                    _imagePath = value;
                    OnPropertyChanged("ImagePath");
                }
            }
        }

        public Visibility IsKnowledge
        {
            get
            {
                return isKnowledge;
            }

            set
            {
                if (isKnowledge != value)
                {
                    isKnowledge = value;
                    OnPropertyChanged("IsKnowledge");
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

        public string TipContent
        {
            get
            {
                return tipContent;
            }
            set
            {
                if (tipContent != value)
                {
                    tipContent = value;
                    OnPropertyChanged("TipContent");
                }
            }
        }

        public bool TipEnable
        {
            get
            {
                return tipEnable;
            }
            set
            {
                if (tipEnable != value)
                {
                    tipEnable = value;
                    OnPropertyChanged("TipEnable");
                }
            }
        }

        /// <summary>
        /// Read-only on purpose. Callers change the state through SetFileState so the icon and
        /// tooltip follow.
        /// </summary>
        public FileMarkState FileState
        {
            get
            {
                return _FileState;
            }
        }

        public string MarkIconPath
        {
            get
            {
                return markIconPath;
            }

            set
            {
                if (markIconPath != value)
                {
                    markIconPath = value;
                    OnPropertyChanged("MarkIconPath");
                }
            }
        }

        /// <summary>
        /// Maps a state to its icon and tooltip. Upload and Modified enable the tooltip only when
        /// the matching timestamp exists, and otherwise fall back to the local-file text. Conflict
        /// changes only the icon and leaves the current tooltip untouched. The Upload and Modified
        /// branches dereference MapModel, so it must be set.
        /// </summary>
        public void SetFileState(FileMarkState fileState)
        {
            if (fileState == FileMarkState.None)
            {
                MarkIconPath = "";
                TipContent = "本地文件";
                TipEnable = false;
            }
            else if (fileState == FileMarkState.Upload)
            {
                MarkIconPath = "/MindNetForWPF;component/Resource/Img/Other/normal@2x.png";

                if (MapModel.UploadTime != null)
                {
                    TipContent = "上传时间：" + MapModel.UploadTime;
                    TipEnable = true;
                }
                else
                {
                    TipContent = "本地文件";
                    TipEnable = false;
                }
            }
            else if (fileState == FileMarkState.Modified)
            {
                MarkIconPath = "/MindNetForWPF;component/Resource/Img/Other/modified@2x.png";
                if (MapModel.ModifyTime != null)
                {
                    TipContent = "修改时间：" + MapModel.ModifyTime;
                    TipEnable = true;
                }
                else
                {
                    TipContent = "本地文件";
                    TipEnable = false;
                }
            }
            else if (fileState == FileMarkState.Conflict)
            {
                MarkIconPath = "/MindNetForWPF;component/Resource/Img/Other/conflict@2x.png";
            }
            // The state is recorded after the visual properties, whichever branch ran.
            _FileState = fileState;
        }

        /// <summary>
        /// SetFileState： 设置树节点文件状态，执行时先调用此方法，再根据是否具有父节点再判断是变更父节点文件状态
        /// SetParentFileState： 设置父节点文件状态
        /// ResolveParentFileState： 恢复父节点文件状态
        /// </summary>
        /// <param name="fileState">树节点文件状态：本地、上传、已修改、冲突</param>
        public void SetParentFileState(FileMarkState fileState)
        {
            // Climbs only while the new state outranks the parent's current one. A Modified child
            // turns an Upload parent (1 < 2) Modified. If the parent is already Conflict (3), the
            // walk stops there, and so do any higher ancestors.
            if (this.Parent != null && fileState > this.Parent.FileState)
            {
                // For Modified, the parent's icon changes only if the parent still carries a
                // modify priority. The parent's priority and time are copied from this node in
                // either case.
                if (fileState == FileMarkState.Modified)
                {
                    // 如果父节点已经是清除状态（没有挂载云端更新时间，只有MapModel中的修改时间，说明已经清除云端优先级了）
                    if (this.Parent.MapModel.ModifyPriority > ModifyPriority.None)
                    {
                        Parent.SetFileState(fileState);
                    }

                    // 每次都要更新父目录的修改时间以及更新者
                    Parent.MapModel.ModifyPriority = MapModel.ModifyPriority;
                    Parent.MapModel.ModifyTime = MapModel.ModifyTime;
                }
                else
                {
                    Parent.SetFileState(fileState);
                }
                // The recursion continues from the parent with the same state, so every ancestor
                // below the first one already at or above that rank is updated.
                Parent.SetParentFileState(fileState);
            }
        }

        public double TextWidth
        {
            get
            {
                return _TextWidth;
            }

            set
            {
                if (_TextWidth != value)
                {
                    _TextWidth = value;
                    OnPropertyChanged("TextWidth");
                }
            }
        }

        public string ConflictDownloadIconPath { get; set; }

        public string ConflictUploadIconPath { get; set; }

        public string ConflictPreviewIconPath { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only if someone is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// mapModel must not be null: the setter accepts null, but the lines after it read its
        /// properties. Assigning through the setter first attaches the change handlers before any
        /// state is set up.
        /// </summary>
        public FileTreeNode(MapModel mapModel, FileTreeNode parentNode)
        {
            Children = new ObservableCollection<FileTreeNode>();
            Parent = parentNode;
            MapModel = mapModel; // 从这个生命周期节点就开始监视MapModel的Setter
            MapModel.treeNodeMap = true;
            IsExpanded = mapModel.Expanded;
            AllowDrag = true;
            AllowInsert = true;
            AllowDrop = false;
            IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
            // Folders accept drops and show the group icon. Files show the map icon, and the
            // flowchart or normal variant depends on ItemType. Any other FileType keeps the field
            // defaults.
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
                IsGroup = Visibility.Collapsed;
            }

            // Name is copied once here. Later renames of the model are not pushed to it by this
            // class.
            Name = mapModel.Name; // 虽然有些多余，但也是重要的
            ConflictDownloadIconPath = "/MindNetForWPF;component/Resource/Img/pop_tag_download_nor@2x.png";
            ConflictUploadIconPath = "/MindNetForWPF;component/Resource/Img/pop_tag_upload_nor@2x.png";
            ConflictPreviewIconPath = "/MindNetForWPF;component/Resource/Img/pop_tag_view_nor@2x.png";
        }

        // 当地图发生冲突变更时，产生的处理冲突方法
        private void MapModel_ConflictStateChanged(object sender, PropertyChangedEventArgs e)
        {
            // 如果当前MapModel是冲突地图
            if (MapModel.IsConflictFile)
            {
                SetFileState(FileMarkState.Conflict);
                SetParentFileState(FileMarkState.Conflict);
            }
            else
            {
                // e.PropertyName != null时表示修改清空的MapModel时间
                if (e.PropertyName != null)
                {
                    // FileState <= Modified excludes Conflict, so a conflict mark is never
                    // downgraded to Modified here. A zero priority leaves the current mark as it
                    // is.
                    if (FileState <= FileMarkState.Modified && MapModel.ModifyPriority > ModifyPriority.None)
                    {
                        SetFileState(FileMarkState.Modified);
                        SetParentFileState(FileMarkState.Modified);
                    }
                }
                else
                {
                    // 清除修改优先级
                    MapModel.ModifyPriority = ModifyPriority.None;

                    // 文件优先级同理
                    MapModel.FileModifyPriority = ModifyPriority.None;

                    // 有上传时间则置为上传状态
                    if (MapModel.UploadTime != null)
                    {
                        SetFileState(FileMarkState.Upload);
                    }
                    // 否则置为无文件状态（灰色）
                    else
                    {
                        SetFileState(FileMarkState.None);
                    }
                    // Runs after this node has been reset, so the parent's recheck sees this
                    // node's new state.
                    ResolveParentFileState(FileMarkState.Modified);
                }
            }
        }

        // 当地图发生修改时间的变更时，产生的处理修改时间方法
        private void MapModel_ModifyTimeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MapModel.ConflictOriginalFile != null)
            {
                SetFileState(FileMarkState.Conflict);
            }
            else
            {
                // e.PropertyName != null时表示修改清空的MapModel时间
                if (e.PropertyName != null)
                {
                    if (FileState <= FileMarkState.Modified && MapModel.ModifyPriority > ModifyPriority.None)
                    {
                        SetFileState(FileMarkState.Modified);
                        SetParentFileState(FileMarkState.Modified);
                    }
                }
                else
                {
                    MapModel.ModifyPriority = ModifyPriority.None;
                    MapModel.FileModifyPriority = ModifyPriority.None;
                    if (MapModel.UploadTime != null)
                    {
                        SetFileState(FileMarkState.Upload);
                    }
                    else
                    {
                        SetFileState(FileMarkState.None);
                    }
                    ResolveParentFileState(FileMarkState.Modified);
                }
            }
        }

        /// <summary>
        /// 解析父节点状态，如果适用，就通过SetFileState修改
        /// </summary>
        /// <param name="fileState"></param>
        public void ResolveParentFileState(FileMarkState fileState)
        {
            if (Parent != null)
            {
                if (fileState == Parent.FileState)
                {
                    bool hasModify = false;

                    if (Parent.Children.Count != 0)
                    {
                        foreach (FileTreeNode node in Parent.Children)
                        {
                            // 有其他子节点仍有修改时间，那么恢复被修改状态
                            if (node.MapModel.ModifyTime != null)
                            {
                                hasModify = true;
                            }
                        }
                    }
                    // 如果还具有被修改的子节点，那么不恢复Modified状态
                    if (hasModify)
                    {
                        return;
                    }
                    // A file-level priority on the parent itself keeps it Modified even when no
                    // child is modified.
                    if (Parent.MapModel.FileModifyPriority <= ModifyPriority.None)
                    {
                        Parent.MapModel.ModifyTime = null;
                        Parent.MapModel.ModifyPriority = ModifyPriority.None;
                        Parent.MapModel.FileModifyPriority = ModifyPriority.None;
                        if (Parent.MapModel.UploadTime != null)
                        {
                            Parent.SetFileState(FileMarkState.Upload);
                        }
                        else
                        {
                            Parent.SetFileState(FileMarkState.None);
                        }
                        Parent.ResolveParentFileState(FileMarkState.Modified);
                    }
                }
            }
        }

        /// <summary>
        /// 更新选中的文本范围
        /// </summary>
        /// <param name="keyword"></param>
        public void UpdateSelectedRange(string keyword)
        {
            var text = MapModel?.Name;
            var startIndex = text.IndexOf(keyword);
            var endIndex = startIndex + keyword.Length;
            _Range = new SelectionRange(startIndex, endIndex);
        }

        /// <summary>
        /// Handles a drop between items. A non-negative index moves the dragged nodes under this
        /// node at that position. A negative index turns them into a project. The filtering loop
        /// runs before any change: finding this node or one of its ancestors among the items aborts
        /// the whole insert.
        /// </summary>
        public override void OnInsert(int index, object obj)
        {
            if (obj is DragContent)
            {
                DragContent content = obj as DragContent;

                // Items are processed last-to-first. Because each is inserted at the same index,
                // this keeps their original order: dragging [A, B] to index 2 puts B at 2, then A
                // at 2, giving A, B.
                List<object> replasable = Enumerable.Reverse(content.Items).ToList();
                List<FileTreeNode> validNodes = new List<FileTreeNode>();
                List<FileTreeNode> SelectedNodes = new List<FileTreeNode>();
                foreach (object node in replasable)
                {
                    if (node is FileTreeNode)
                    {
                        FileTreeNode validNode = (FileTreeNode)node;
                        if (node.Equals(this))
                        {
                            return;
                        }
                        // Moving a node into its own descendant would create a cycle in the tree,
                        // so the insert is abandoned.
                        for (FileTreeNode parent = Parent; parent != null; parent = parent.Parent)
                        {
                            if (parent == node)
                            {
                                return;
                            }
                        }
                        // 将要处理的节点都添加到列表之中

                        SelectedNodes.Add(validNode);

                        // 祖先节点已在拖动列表中的节点不入列表
                        FileTreeNode FirstParent = validNode.Parent;
                        // A node whose ancestor is also being dragged is left out of validNodes,
                        // because moving the ancestor already carries it. It is still reported in
                        // SelectedNodes.
                        bool isAncesterNodeAlreadyInIt = false;
                        while (FirstParent != null)
                        {
                            if (replasable.Contains(FirstParent))
                            {
                                isAncesterNodeAlreadyInIt = true;
                                break;
                            }
                            FirstParent = FirstParent.Parent;
                        }
                        if (!isAncesterNodeAlreadyInIt)
                        {
                            validNodes.Add(validNode);
                        }
                    }
                }

                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    // Non-negative index: positional insert under this node.
                    if (index >= 0)
                    {
                        foreach (var insertNode in validNodes)
                        {
                            if (insertNode != null)
                            {
                                FileTreeNode node = insertNode;
                                if (node.Parent == this)
                                {
                                    // Within the same parent, a target after the old slot shifts
                                    // down by one, because removing the node first closes the gap.
                                    // For [A, B, C], moving A to index 2 gives oldIndex 0 < 2, so
                                    // index becomes 1 and the result is [B, A, C]. The decremented
                                    // index carries over to later items.
                                    int oldIndex = Children.IndexOf(node);
                                    if (oldIndex == index)
                                    {
                                        continue;
                                    }
                                    else if (oldIndex < index)
                                    {
                                        index--;
                                    }
                                }
                                else
                                {
                                    // from other project or submap
                                    node.ClearSubmap();
                                }
                                node.InsertTo(this, index);

                            }
                        }
                    }
                    else
                    {
                        // Negative index: the first valid node decides the target project, and
                        // later nodes are appended under it.
                        int count = 0;
                        WorkSpaceModel newWorkspace = null;
                        FileTreeNode newParentNode = null;
                        foreach (var insertNode in validNodes)
                        {
                            if (insertNode != null)
                            {
                                var node = insertNode;
                                if (count == 0)
                                {
                                    node.ClearSubmap();
                                    // A map inside a folder, or a multi-item drag, gets a new
                                    // workspace named after the first map, with that map inserted
                                    // under its root. A single project root is reused as the
                                    // target as it stands.
                                    if (node.MapModel.ParentFileModel != null || validNodes.Count > 1)
                                    {
                                        var workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                                        newWorkspace = workspaceRepository.CreateNewByName(node.MapModel.Name);
                                        workspaceRepository.SaveData(newWorkspace);
                                        newParentNode = new FileTreeNode(newWorkspace.rootFileModel, null);
                                        node.InsertTo(newParentNode, newParentNode.Children.Count);
                                    }
                                    else
                                    {
                                        newWorkspace = node.MapModel.WorkSpaceModel;
                                        newParentNode = node;
                                    }
                                }
                                else if (newWorkspace != null && newParentNode != null)
                                {
                                    node.InsertTo(newParentNode, newParentNode.Children.Count);
                                }
                                else
                                {
                                    // Reached only when no target was set up from the first node.
                                    // A warning is published through the event aggregator instead
                                    // of throwing.
                                    TrackedMessage message = new TrackedMessage("拖动时无目标项目，请检查相关逻辑！", MessageType.Warning);
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                                }
                                count++;
                            }
                        }
                        // The new or reused project node is announced along with the root of this
                        // node's tree, found by climbing Parent to the top.
                        if (newParentNode != null)
                        {
                            FileTreeNode rootNode = this;
                            while (rootNode.Parent != null)
                            {
                                rootNode = rootNode.Parent;
                            }
                            InsertProject?.Invoke(newParentNode, rootNode);
                        }
                    }
                }, null, true);
                // Raised after the transaction, with every dragged FileTreeNode, including those
                // skipped because an ancestor was also dragged.
                DragNodes?.Invoke(SelectedNodes);
            }
        }

        /// <summary>
        /// 判断指定节点是否在**该**节点下（包含其自身）
        /// </summary>
        /// <param name="node">需要判断节点</param>
        /// <returns></returns>
        public bool ContainNode(FileTreeNode node)
        {
            if (Equals(node))
            {
                return true;
            }
            if (Children != null && Children.Count > 0)
            {
                foreach (var item in Children)
                {
                    if (item.ContainNode(node))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies only to a map linked to a source node. It removes that link in the database,
        /// clears SourceNodeModel, and then reports the old node and map through SubmapRemoved. An
        /// unlinked map is left alone.
        /// </summary>
        private void ClearSubmap()
        {
            if (MapModel.SourceNodeModel != null)
            {
                NodeModel nodeModel = MapModel.SourceNodeModel;
                NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                nodeRepository.RemoveContentMapModel(MapModel, nodeModel);
                MapModel.SourceNodeModel = null;
                SubmapRemoved?.Invoke(nodeModel, MapModel);
            }
        }

        /// <summary>
        /// Updates both the model flag and the tree's expansion. It does not save.
        /// </summary>
        public void SetExpand(bool expand)
        {
            MapModel.Expanded = expand;
            IsExpanded = expand;
        }

        /// <summary>
        /// Saves this map only when the model's Expanded flag actually changes, so nodes already in
        /// the wanted state cost no write. It then recurses, and each child runs in its own nested
        /// transaction call.
        /// </summary>
        public void ExpandAllNode(bool expand)
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (expand != MapModel.Expanded)
                {
                    this.SetExpand(expand);
                    var mapRepository = new MapRepository(DatabaseType.SQLite);
                    mapRepository.SaveToDatabase(this.MapModel);
                }
                else
                {
                    this.SetExpand(expand);
                }
                foreach (FileTreeNode node in Children)
                {
                    node.ExpandAllNode(expand);
                }
            }, null, true);
        }

        //将所有MapModel中NodeModel中的所有内容为标记内容的转换为正常的
        public List<NodeModel> ConvertAllLabelToNormalNode(out List<MapModel> changedMapModels)
        {
            List<NodeModel> changedNodeModels = new List<NodeModel>();
            changedMapModels = new List<MapModel>();
            if (this.MapModel != null)
            {
                if (this.MapModel.RootNodeModel != null)
                {
                    List<NodeModel> nodeModels = this.MapModel.RootNodeModel.ConvertAllLabelToNormalNode();
                    if (nodeModels != null && nodeModels.Count > 0)
                    {
                        changedNodeModels.AddRange(nodeModels);
                        changedMapModels.Add(this.MapModel);
                    }
                }
                if (this.Children != null && this.Children.Count > 0)
                {
                    foreach (var item in this.Children)
                    {
                        var changes = item.ConvertAllLabelToNormalNode(out List<MapModel> allChangedMapModels);
                        if (changes != null && changes.Count > 0)
                        {
                            changedNodeModels.AddRange(changes);
                            changedMapModels.AddRange(allChangedMapModels);
                        }
                    }
                }
            }
            return changedNodeModels;
        }

        /// <summary>
        /// Mirror of the conversion walk above: gathers the reverted node models and the maps that
        /// held them, over this node and all descendants.
        /// </summary>
        public List<NodeModel> RollBackLabelToNormalNodeConvert(out List<MapModel> changedMapModels)
        {
            List<NodeModel> changedNodeModels = new List<NodeModel>();
            changedMapModels = new List<MapModel>();
            if (this.MapModel != null)
            {
                if (this.MapModel.RootNodeModel != null)
                {
                    List<NodeModel> nodeModels = this.MapModel.RootNodeModel.RollBackLabelToNormalNodeConvert();
                    if (nodeModels != null && nodeModels.Count > 0)
                    {
                        changedNodeModels.AddRange(nodeModels);
                        changedMapModels.Add(this.MapModel);
                    }
                }
                if (this.Children != null && this.Children.Count > 0)
                {
                    foreach (var item in this.Children)
                    {
                        var changes = item.RollBackLabelToNormalNodeConvert(out List<MapModel> allChangedMapModels);
                        if (changes != null && changes.Count > 0)
                        {
                            changedNodeModels.AddRange(changes);
                            changedMapModels.AddRange(allChangedMapModels);
                        }
                    }
                }
            }
            return changedNodeModels;
        }

        /// <summary>
        /// Runs in a transaction that passes false as the last argument, unlike the drag handlers.
        /// A map with a parent file is unlinked from it. A project root instead detaches and
        /// recursively deletes its workspace, then raises ProjectRemove. The node then leaves its
        /// parent's Children.
        /// </summary>
        private void RemoveFromParent()
        {
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                var workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                var mapRepository = new MapRepository(DatabaseType.SQLite);
                if (MapModel.ParentFileModel != null)
                {
                    mapRepository.RemoveModel(MapModel, true, MapModel.ParentFileModel);
                }
                else
                {
                    var workspaceModel = MapModel.WorkSpaceModel;
                    if (workspaceModel != null)
                    {
                        workspaceModel.rootFileIdentifier = null;
                        workspaceModel.rootFileModel = null;
                        workspaceRepository.DeleteByRecursion(workspaceModel);
                        ProjectRemove?.Invoke(this);
                    }
                }
                if (Parent != null)
                {
                    Parent.Children.Remove(this);
                }
            }, null, false);
        }

        /// <summary>
        /// A move into another workspace, unless forbidCopy is set, copies the map, deletes the
        /// original (a sub-map, or the whole workspace after notifying the cloud), and rebinds this
        /// node to the copy. Any other move just detaches. The model is then inserted under the
        /// target at index and saved before the tree collections change.
        /// </summary>
        public void InsertTo(FileTreeNode parentNode, int index, bool forbidCopy = false)
        {
            bool isCopy = false;
            var mapRepository = new MapRepository(DatabaseType.SQLite);
            // Captured before MapModel may be replaced by the copy, so the conflict-mark update
            // below refers to the map that was moved.
            var map = this.MapModel;
            var workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (parentNode.MapModel.WorkSpaceIdentifier != MapModel.WorkSpaceIdentifier && !forbidCopy)
                {
                    //不同项目之间做拖动，使用复制-删除的方法处理
                    MapModel copyMap = mapRepository.CopyMapModel(MapModel);
                    isCopy = true;

                    if (MapModel.ParentFileModel != null)
                    {
                        mapRepository.DeleteSubModel(MapModel, true, true, MapModel.ParentFileModel);
                    }
                    else
                    {
                        NotifyCloudToDeleteEvent?.Invoke(MapModel);
                        workspaceRepository.DeleteByRecursion(MapModel.WorkSpaceModel);
                    }
                    MapModel = copyMap;
                }
                else
                {
                    // 无需复制，也没有存在的节点
                    RemoveFromParent();
                }
                mapRepository.InsertSubModel(MapModel, index, true, parentNode.MapModel);
                mapRepository.SaveData(MapModel);
            }, null, false);
            // A node without a parent is a project root, so its removal is announced instead of
            // taken out of a collection.
            if (Parent != null)
            {
                Parent.Children.Remove(this);
            }
            else
            {
                ProjectRemove?.Invoke(this);
            }

            // An index past the last child appends. With 3 children, index 3 gives 2 < 3 and
            // appends, while index 1 inserts. For a copy, a subscriber builds the new node from
            // the copied model, and this instance is not added.
            if (parentNode.Children.Count - 1 < index)
            {
                if (isCopy)
                {
                    BuildNewNode?.Invoke(parentNode, MapModel);
                }
                else
                {
                    parentNode.Children.Add(this);
                }
            }
            else
            {
                if (isCopy)
                {
                    BuildNodeWithInsert?.Invoke(parentNode, MapModel, index);
                }
                else
                {
                    parentNode.Children.Insert(index, this);
                }
            }

            // Parent is reassigned in both the copy and the move case.
            Parent = parentNode;

            // 进行热力图开关的文件地图状态修改（因为可能移动地图文件夹，浏览状态高亮地图转移）
            ConflictMarkShouldUpdateEvent?.Invoke(map);
        }

        /// <summary>
        /// Same sequence as InsertTo, but the model and node are appended at the end. In the copy
        /// path, the original is deleted only when it has a parent file or is a root map.
        /// </summary>
        public void AddTo(FileTreeNode parentNode, bool forbidCopy = false)
        {
            bool isCopy = false;
            var mapRepository = new MapRepository(DatabaseType.SQLite);
            var map = this.MapModel;
            var workspaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (parentNode.MapModel.WorkSpaceIdentifier != MapModel.WorkSpaceIdentifier && !forbidCopy)
                {
                    //不同项目之间做拖动，使用复制-删除的方法处理
                    MapModel copyMap = mapRepository.CopyMapModel(MapModel);
                    isCopy = true;

                    //从不同项目拖过来，删除被拖动地图原本的map关系
                    if (MapModel.ParentFileModel != null)
                    {
                        mapRepository.DeleteSubModel(MapModel, true, true, MapModel.ParentFileModel);
                    }
                    else if (MapModel.IsRootMap)
                    {
                        NotifyCloudToDeleteEvent?.Invoke(MapModel);
                        workspaceRepository.DeleteByRecursion(MapModel.WorkSpaceModel);
                    }
                    MapModel = copyMap;
                }
                else
                {
                    // 无需复制，也没有存在的节点
                    RemoveFromParent();
                }
                mapRepository.AddSubModel(MapModel, true, parentNode.MapModel);
                mapRepository.SaveData(MapModel);
            }, null, false);
            if (Parent != null)
            {
                Parent.Children.Remove(this);
            }
            else
            {
                ProjectRemove?.Invoke(this);
            }
            if (isCopy)
            {
                BuildNewNode?.Invoke(parentNode, MapModel);
            }
            else
            {
                parentNode.Children.Add(this);
            }

            Parent = parentNode;

            // 进行热力图开关的文件地图状态修改（因为可能移动地图文件夹，浏览状态高亮地图转移）
            ConflictMarkShouldUpdateEvent?.Invoke(map);
        }

        /// <summary>
        /// Handles a drop onto this node: each dragged node is appended as a child, last item
        /// first. Meeting this node or one of its ancestors records that item and returns from the
        /// transaction lambda, so later items are not moved, while items already moved stay moved.
        /// </summary>
        public override void OnDrop(object obj)
        {
            if (obj is DragContent)
            {
                DragContent content = obj as DragContent;

                List<FileTreeNode> SelectedNodes = new List<FileTreeNode>();

                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    foreach (object item in Enumerable.Reverse(content.Items))
                    {
                        if (item is FileTreeNode)
                        {
                            if (item.Equals(this))
                            {
                                SelectedNodes.Add((FileTreeNode)item);
                                return;
                            }
                            for (FileTreeNode parent = Parent; parent != null; parent = parent.Parent)
                            {
                                if (parent == item)
                                {
                                    SelectedNodes.Add((FileTreeNode)item);
                                    return;
                                }
                            }
                            FileTreeNode node = (FileTreeNode)item;
                            node.AddTo(this);
                            SelectedNodes.Add(node);
                        }
                    }
                }, null, true);
                // Raised after the transaction with the nodes handled so far.
                DragNodes?.Invoke(SelectedNodes);
            }
        }

        /// <summary>
        /// Set in the constructor. The recursive walks rely on it being non-null.
        /// </summary>
        public ObservableCollection<FileTreeNode> Children { get; set; }

        public FileTreeNode Parent { get; set; }

        /// <summary>
        /// When false, writes to FontColor are ignored, which pins the current color.
        /// </summary>
        public bool canChangeFontColor = true;

        private string fontColor = "#FF000000";
        public string FontColor
        {
            get
            {
                return fontColor;
            }
            set
            {
                if (!canChangeFontColor)
                {
                    return;
                }
                // Notifies only on a real change of color.
                if (string.IsNullOrEmpty(fontColor) || !fontColor.Equals(value))
                {
                    fontColor = value;
                    OnPropertyChanged("FontColor");
                }
            }
        }

        private string defaultFontColor = "#FF000000";


        /// <summary>
        /// Searches this node's map first, then the children depth-first, stopping at the first
        /// hit. Each recursive call resets both outputs to null, so a miss leaves both null.
        /// </summary>
        public void FindMapAndNodeModelByNodeId(string nodeID, out MapModel mapModel, out NodeModel nodeModel)
        {
            mapModel = null;
            nodeModel = null;
            if (this.MapModel != null)
            {
                ObservableCollection<NodeModel> nodeModels = this.MapModel.NodeModels;
                if (nodeModels != null && nodeModels.Count > 0)
                {
                    foreach (var node in nodeModels)
                    {
                        if (node.Identifier.Equals(nodeID))
                        {
                            nodeModel = node;
                            mapModel = this.MapModel;
                            return;
                        }
                    }
                }
            }
            foreach (var item in this.Children)
            {
                item.FindMapAndNodeModelByNodeId(nodeID, out mapModel, out nodeModel);
                if (nodeModel != null)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Recomputed on every read: grey while the map has a conflict original, black otherwise.
        /// No PropertyChanged is raised when this changes.
        /// </summary>
        public string DefaultFontColor
        {
            get
            {
                if (MapModel?.ConflictOriginalFile != null)
                {
                    defaultFontColor = "#FFA0A0A0";//color.A0
                }
                else
                {
                    defaultFontColor = "#FF000000";
                }
                return defaultFontColor;
            }
        }

        /// <summary>
        /// The tree shows the node by its Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// 设置tooltip
        /// </summary>
        public void SetFileTip()
        {
            if (MapModel?.ModifyTime != null)
            {
                TipContent = "修改时间：" + MapModel.ModifyTime;
                TipEnable = true;
            }
            else if (MapModel?.UploadTime != null)
            {
                TipContent = "上传时间：" + MapModel.UploadTime;
                TipEnable = true;
            }
            else
            {
                TipContent = "本地文件";
                TipEnable = false;
            }
        }

        /// <summary>
        /// 清除节点冲突图标
        /// </summary>
        public void RemoveConflictMark()
        {
            MapModel mapModel = MapModel;
            // 如果没有任何时间，那么设置为本地状态
            if (mapModel != null)
            {
                if (mapModel.ModifyTime != null)
                {
                    SetFileState(FileMarkState.Modified);
                }
                else if (mapModel.UploadTime != null)
                {
                    SetFileState(FileMarkState.Upload);
                }
                else
                {
                    SetFileState(FileMarkState.None);
                }
            }
        }

        /// <summary>
        /// 父结点“上级源”冲突结点的清除”方法
        /// </summary>
        /// <param name="fileMarkState"></param>
        public void SolveParentMark(FileMarkState fileMarkState)
        {
            if (fileMarkState == FileMarkState.Conflict)
            {
                // Set when this node itself ends up Modified, so the parent keeps Modified even if
                // no sibling is.
                bool flag = false;//查看是父结点是否标记为Modified
                if (MapModel.ModifyTime != null)
                {
                    SetFileState(FileMarkState.Modified);
                }
                if (FileState == FileMarkState.Modified)
                {
                    flag = true;
                }
                if (Parent != null)
                {
                    //查看兄弟节点，如果存在conflict优先显示conflict图标,如果存在modify，将父结点图标更改为modify
                    FileTreeNode fileTree = Parent;
                    ObservableCollection<FileTreeNode> childNodes = fileTree.Children;
                    foreach (var item in childNodes)
                    {
                        if (item.FileState == FileMarkState.Conflict)
                        {
                            return;
                        }
                        else if (item.FileState == FileMarkState.Modified)
                        {
                            flag= true;
                        }
                    }
                    if(flag)
                    {
                        Parent.SetFileState(FileMarkState.Modified);
                    }else if (Parent.MapModel?.UploadTime != null)
                    {
                        Parent.SetFileState(FileMarkState.Upload);
                    }
                    else
                    {
                        Parent.SetFileState(FileMarkState.None);
                    }
                    Parent.SolveParentMark(fileMarkState);
                }
            }
            else if (fileMarkState == FileMarkState.Modified)
            {
                if (Parent != null)
                {
                    FileTreeNode fileTree = Parent;
                    if (fileTree.Parent != null)
                    {
                        // The check covers Parent's children, this node included. Any of them at
                        // Modified or above stops the walk. A parent that has no parent of its own
                        // is never reset by this branch.
                        ObservableCollection<FileTreeNode> childNodes = fileTree.Children;
                        foreach (var item in childNodes)
                        {
                            if (item.FileState >= FileMarkState.Modified)
                            {
                                return;
                            }
                        }
                        // Reached only if no child is Modified or Conflict. The parent then falls
                        // back to Upload or None and the check repeats one level up.
                        if (Parent.MapModel?.UploadTime != null)
                        {
                            Parent.SetFileState(FileMarkState.Upload);
                        }
                        else
                        {
                            Parent.SetFileState(FileMarkState.None);
                        }
                        Parent.SolveParentMark(fileMarkState);
                    }
                }
            }
        }

    }
}
