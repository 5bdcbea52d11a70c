/*
 * Drives the left-hand local file tree: a TreeViewEx bound to nodes held by a FileTreeNodeMgr,
 * whose gestures and context-menu choices become creates, renames, copies, pastes, deletes,
 * imports, exports, sorts and sync actions. Edits change MapModel and WorkSpaceModel objects,
 * attach them to the manager's nodes and save them through SQLite repositories inside
 * DataInstanceManager.DataTransactionChangeAction. A right click stores its target in
 * _rightClickNode for the menu handlers, and edits call ExitSearchState first so they act on the
 * full tree. Sync, conflict handling and knowledge uploads run on worker threads through the
 * FileSyncManager singletons and report back through the dispatcher and DataSyncStatusEvent.
 * FileMG must be assigned before the view is used.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.Export;
using Business.ICloud;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.Cloud;
using MindNetForWPF.View.Other;
using MindNetForWPF.View.Sync.ConflictHandle;
using MindNetForWPF.View.Sync.ConflictPreview;
using MindNetForWPF.View.TipWindow;
using MindNetForWPF.View.UserModule;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// 左侧本地文件列表
    /// </summary>
    public partial class FileListView : Border
    {
        /// <summary>
        /// Backing field for FileMG; the setter moves the conflict-mark subscription and hands the
        /// same manager to both sync singletons.
        /// </summary>
        private FileTreeNodeMgr fileMG;

        /// <summary>
        /// Public and one-shot: TreeView_ItemChanged runs it once through the dispatcher and then
        /// sets it to null. Each assignment replaces any action still pending, so only the latest
        /// queued action runs. LoadAllFiles uses it to restore the selection once the tree has
        /// rebuilt its item containers.
        /// </summary>
        public Action TreeViewUpdateAction;

        /// <summary>
        /// A folder created by AddNewPageWithSpace, AddNewPage or NewSubmap is parked here because
        /// its tree container does not exist yet. TreeView_ItemChanged selects the node, opens
        /// inline edit on it, and then clears the field once the container can be found.
        /// </summary>
        private FileTreeNode _needRenameNode;

        /// <summary>
        /// Normal while the full tree is bound and Search while search results are bound.
        /// ExitSearchState, CollapseOrExpendAllNode and LoadSearchFile read or switch it to decide
        /// whether to act on FileMG.Nodes or on searchedTreeNodes.
        /// </summary>
        private FileDisplayMode fileDisplayMode;

        /// <summary>
        /// Holds the last conflict window opened from this view. handleConflictWithUpload and
        /// handleConflictWithDownload create a new one only when this is null or reports IsClose,
        /// so at most one window is open at a time.
        /// </summary>
        private ConflictSyncWindow ConflictSyncWindow;

        /// <summary>
        /// Target of the current context menu. It is reset on every right click and stays null for
        /// a click on blank space. Menu handlers read it after the menu closes.
        /// ItemDeleteAndResolveConflict and the knowledge-upload login retry also assign it, and
        /// ExitSearchState can swap it for the matching node in the full tree.
        /// </summary>
        private FileTreeNode _rightClickNode;

        private double indentTemp;

        /// <summary>
        /// Last keyword applied by LoadSearchFile. It starts as null, so the first call goes ahead
        /// even with an empty keyword. ExitSearchState sets it to an empty string, so clearing the
        /// search box after leaving search raises FileSearchEvent("") but does not reload the list
        /// a second time.
        /// </summary>
        private string currKeyword;

        /// <summary>
        /// Set again in each createMenu call from the paste board count. It controls whether the
        /// paste entry is enabled.
        /// </summary>
        private bool _isCopyProject;

        /// <summary>
        /// Result nodes shown while searching. LoadSearchFile refills this list on each search
        /// result, and CollapseOrExpendAllNode acts on it when nothing was right-clicked in search
        /// mode.
        /// </summary>
        private List<FileTreeNode> searchedTreeNodes = new List<FileTreeNode>();

        public delegate void FileEventArgs(FileTreeNode node);

        /// <summary>
        /// Signature of FileLoadEvent. needReRenderMap tells the handler whether the map currently
        /// open has to be drawn again with the new data.
        /// </summary>
        public delegate void FileLoadDelegate(List<WorkSpaceModel> workSpaceModels, bool needReRenderMap);

        public delegate void ItemDeleteCallBack(bool success);

        public delegate void SelectionChange(List<FileTreeNode> selectNodes);

        public delegate void StringArgsDelegate(string keyword);

        /// <summary>
        /// Result of GetExportModelFromFile. success is false and exportModel is null when
        /// unzipping or parsing fails. An empty path gives success true with a null model.
        /// </summary>
        public delegate void UnzipMindNetFileCallback(bool success, MMMapExportModel exportModel);

        public delegate void UploadCallbackAction(bool success, string message);

        /// <summary>
        /// Raised from TreeView_OnSelecting with only the items that this selection change newly
        /// selects. Items being unselected are not in the list.
        /// </summary>
        public event SelectionChange SelectionChanged;

        /// <summary>
        /// Raised for new File maps, whether mind maps or flow charts. Folder creation does not
        /// raise it; folders go to inline rename through _needRenameNode instead.
        /// </summary>
        public event FileEventArgs NewFileCreated;

        /// <summary>
        /// Raised with a null argument after a successful delete. A handler learns only that
        /// something was removed, not which node.
        /// </summary>
        public event FileEventArgs FileDeleted;

        /// <summary>
        /// Raised with the typed keyword when a search starts, and with an empty string when the
        /// box is cleared. The view does not call LoadSearchFile itself; whatever handles this
        /// event decides that.
        /// </summary>
        public event StringArgsDelegate FileSearchEvent;

        /// <summary>
        /// Raised after label conversion or rollback changed the map being rendered. The string is
        /// the completion message to show once that map is redrawn.
        /// </summary>
        public event StringArgsDelegate RerenderMap;

        /// <summary>
        /// Raised with reordered or freshly synced workspaces after sorting, a manual or knowledge
        /// sync, or a single-workspace upload. The view does not reload its own list from these
        /// calls; the event handler does.
        /// </summary>
        public event FileLoadDelegate FileLoadEvent;

        public FileTreeNodeMgr FileMG
        {
            get { return fileMG; }
            set
            {
                // Unsubscribe from the previous manager first so a replaced manager no longer
                // raises conflict updates into this view.
                if (fileMG != null)
                {
                    fileMG.ConflictMarkShouldUpdateEvent -= FileMG_ConflictMarkShouldUpdateEvent;
                }
                fileMG = value;
                // The setter dereferences the new value, so assigning null throws here after the
                // old handler is already removed.
                fileMG.ConflictMarkShouldUpdateEvent += FileMG_ConflictMarkShouldUpdateEvent;
                // Both sync managers must see the same tree manager as this view, or sync results
                // would be applied to a different tree.
                FileSyncManager.GetInstance().FileMgr = fileMG;
                FileHandSyncManager.GetInstance().FileMgr = FileMG;
            }
        }

        /// <summary>
        /// Wires tree, search bar and aggregator events once; handlers are never detached, so each
        /// instance stays subscribed to the shared aggregator for its lifetime.
        /// </summary>
        public FileListView()
        {
            // Must run before the subscriptions below, because treeView and FileSearchBar are
            // fields created from the XAML and are null until then.
            InitializeComponent();
            treeView.OnSelecting += TreeView_OnSelecting;
            treeView.MouseRightButtonDown += TreeView_MouseRightButtonDown;
            treeView.ItemEndEdting += TreeView_ItemEndEdting;
            treeView.ItemChanged += TreeView_ItemChanged;
            treeView.ItemExpandChanged += TreeView_ItemExpandChanged;
            treeView.MouseDoubleClick += TreeView_MouseDoubleClick;
            treeView.ItemEnter += TreeView_ItemEnter;
            treeView.ItemLeave += TreeView_ItemLeave;
            // The aggregator handlers dereference FileMG, so FileMG has to be assigned before a
            // rename or sync status event can arrive.
            SubscribeEvent();
            FileSearchBar.TextChanged += FileSearchBar_TextChanged;
            treeView.ScrollChangedEvent += ScrollChangedHandler;
        }

        private void FileMG_NotifyCloudToDeleteEvent(MapModel needDeleteNode)
        {
            if (needDeleteNode != null)
            {
                FileSyncManager.GetInstance().DeleteWorkSpaceFromCloud(needDeleteNode.WorkSpaceIdentifier, true);
            }
        }

        /// <summary>
        /// Only an emptied box triggers a search, which reloads the full list; typed text waits for
        /// SearchStarted.
        /// </summary>
        private void FileSearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Nothing is sent while text is being typed; the keyword is only raised through
            // SearchBarStyle_SearchStarted.
            if (string.IsNullOrEmpty(FileSearchBar.Text))
            {
                FileSearchEvent?.Invoke("");
            }
        }

        private void SubscribeEvent()
        {
            // MapNameChanged receives the renamed MapModel and updates both the tree node and any
            // open tabs that show it.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MapNameChangedEvent>().Subscribe(new Action<MapModel>(MapNameChanged));
            // ConflictSyncWindow_SyncSucceed publishes this event with the maps that need a
            // knowledge upload, and OnDataSyncSuccessStatusEvent handles it here.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncStatusEvent>().Subscribe(new Action<List<MapModel>>(OnDataSyncSuccessStatusEvent));
        }

        /// <summary>
        /// Aggregator callback for a renamed map: refresh the tree node name first, then the open
        /// tabs that show that map.
        /// </summary>
        private void MapNameChanged(MapModel map)
        {
            RefreshTreeNodeName(map, null);
            NameChangeToRefreshTabNodes(map);
        }

        /// <summary>
        /// Calls RefreshTabNode once per matching tab, so a map open in two tabs refreshes twice.
        /// </summary>
        private void NameChangeToRefreshTabNodes(MapModel map)
        {
            // Only TabNodes is checked for null. FileMG itself is used without a check, so this
            // needs an assigned manager.
            if (FileMG.TabNodes != null)
            {
                foreach (FileTreeNode tabNode in FileMG.TabNodes)
                {
                    // Tabs are matched by Identifier rather than by reference, so a tab holding a
                    // different MapModel instance of the same map still counts.
                    if (tabNode.MapModel.Identifier.Equals(map.Identifier))
                    {
                        FileMG.RefreshTabNode();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors an external rename into the tree and database; the second argument is unused,
        /// the node is always looked up by identifier.
        /// </summary>
        private void RefreshTreeNodeName(MapModel mapModel, FileTreeNode treeNode = null)
        {
            if (treeView == null || mapModel == null)
            {
                return;
            }
            // The node is found by identifier in the manager, so the MapModel passed in does not
            // have to be the same instance the tree holds.
            FileTreeNode node = FileMG.GetTreeNode(mapModel.Identifier);
            string newName = mapModel.Name;
            // An empty name skips the database update but the node name is still overwritten
            // below.
            if (!string.IsNullOrEmpty(newName))
            {
                // All workspace and map writes caused by this rename happen inside one
                // DataTransactionChangeAction call, and the repositories are created inside the
                // lambda that runs there.
                DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                {
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                    MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                    try
                    {
                        // A root node names its workspace, so the workspace row is renamed instead
                        // of a parent chain.
                        if (node.Parent == null)
                        {
                            // Renaming a root also sets its WorkSpaceModel name; only the
                            // workspace row is saved in this branch, not the map.
                            node.MapModel.WorkSpaceModel.name = newName;
                            workSpaceRepository.SaveToDatabase(node.MapModel.WorkSpaceModel, null);
                        }
                        else
                        {
                            FileTreeNode parent = node.Parent;
                            // Walks up through parents still carrying a default name and holding a
                            // single child, renaming each to the new name. Example: file "A"
                            // inside "新建文件夹" inside "新建文件" renames both ancestors to "A", stopping
                            // at the first ancestor with a real name or two or more children.
                            for (; parent != null && !string.IsNullOrEmpty(parent.Name) && ((parent.Name == "新建文件夹" || parent.Name == "新建文件" || parent.Name == "中心节点") && parent.Children.Count == 1); parent = parent.Parent)
                            {
                                parent.Name = newName;
                                parent.MapModel.Name = newName;
                                mapRepository.SaveToDatabase(parent.MapModel, null);
                            }
                            // Reaching past the top means the root was renamed by the walk, so the
                            // workspace name is resynced from the root file's name.
                            if (parent == null && !node.MapModel.WorkSpaceModel.name.Equals(node.MapModel.WorkSpaceModel.rootFileModel.Name))
                            {
                                node.MapModel.WorkSpaceModel.name = node.MapModel.WorkSpaceModel.rootFileModel.Name;
                                workSpaceRepository.SaveToDatabase(node.MapModel.WorkSpaceModel, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are published as a tracked message and not thrown again, so the
                        // in-memory node rename and RefreshTreeView below still run.
                        TrackedMessage message = new TrackedMessage("刷新本地文件列表时出错！", MessageType.Error, ex);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }), null, false);
            }
            // The node can be null when the map is not in the loaded tree; only the database path
            // above needs it.
            if (node != null)
            {
                // The node's display name changes after the database work; the ancestor walk above
                // already set the in-memory names of the ancestors it renamed.
                node.Name = mapModel.Name;
            }
            // Runs even when the node was not found or the name was empty, so the bound list is
            // rebuilt on every call.
            RefreshTreeView();
        }

        /// <summary>
        /// Rebuilds the list instance so ItemsSource sees a different reference and re-renders;
        /// reassigning the same list would not refresh the view.
        /// </summary>
        public void RefreshTreeView()
        {
            List<FileTreeNode> nodes = new List<FileTreeNode>();
            nodes.AddRange(FileMG.Nodes);
            FileMG.Nodes = nodes;
            // ItemsSource is set to the full node list whatever fileDisplayMode is, so a rename
            // notification during a search shows the full tree in place of the results.
            treeView.ItemsSource = FileMG.Nodes;
        }

        private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The tracked user action is published before the hit test, so a double click on blank
            // space is also recorded.
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件列表双击打开选中文件", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Hit-tests the click point. The result is null when the click lands outside any item,
            // and then nothing opens.
            TreeViewExItem item = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (item != null)
            {
                object dataContext = item.DataContext;
                if (dataContext is FileTreeNode)
                {
                    FileTreeNode node = dataContext as FileTreeNode;
                    // Any FileTreeNode reaches AddTabNodes, folder or file; how folders are
                    // handled is left to the manager.
                    FileMG.AddTabNodes(node);
                }
            }
        }

        /// <summary>
        /// Persists a user expand/collapse into MapModel.Expanded.
        /// </summary>
        private void TreeView_ItemExpandChanged(TreeViewExItem item)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-本地文件收起展开子文件", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Items whose DataContext is not a FileTreeNode are ignored, so no expand state is
            // saved for them.
            if (item.DataContext is FileTreeNode)
            {
                FileTreeNode node = item.DataContext as FileTreeNode;
                // Ignores items whose node has been detached from its parent, so a stale container
                // cannot write expand state.
                if (node.Parent != null && !node.Parent.Children.Contains(node))
                {
                    return;
                }
                MapModel mapModel = node?.MapModel;
                // Skip when the state already matches, which also prevents a database write when
                // expansion was set programmatically.
                if (item.IsExpanded == mapModel.Expanded)
                {
                    return;
                }
                MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                // The node is updated before the save. The write uses a fresh repository and runs
                // outside DataTransactionChangeAction, unlike the rename paths.
                node.SetExpand(item.IsExpanded);
                mapRepository.SaveToDatabase(mapModel, null);
            }
        }

        /// <summary>
        /// Runs after the tree's items change, the first point where a newly added node has a
        /// container that can enter edit mode.
        /// </summary>
        private void TreeView_ItemChanged(TreeViewExItem item)
        {
            if (_needRenameNode != null)
            {
                // The container is looked up again on every ItemChanged until it exists, because
                // virtualised or not-yet-generated items have none.
                TreeViewExItem renameItem = treeView.GetTreeViewItemFor(_needRenameNode);
                // If the container is not generated yet, _needRenameNode stays set and the next
                // ItemChanged retries.
                if (renameItem != null)
                {
                    // Selecting before EditItem puts the edit box on the highlighted row. The true
                    // flag is passed straight to the manager.
                    FileMG.SetSelectFile(_needRenameNode.MapModel, true);
                    treeView.EditItem(renameItem);
                    _needRenameNode = null;
                }
            }
            // TreeViewUpdateAction is one-shot: run it after layout, then clear it so it does not
            // repeat on later changes.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TreeViewUpdateAction != null)
                {
                    TreeViewUpdateAction.Invoke();
                    TreeViewUpdateAction = null;
                }
            }));
        }

        /// <summary>
        /// Restores default font colors before clearing, because selection only turns text white
        /// and never resets it on its own.
        /// </summary>
        public void Unselect()
        {
            // CurrentMapModel is cleared before the selection, so code reacting to the selection
            // change already sees no current map.
            FileMG.CurrentMapModel = null;
            foreach (object selectedItem in treeView.SelectedItems)
            {
                if (selectedItem is FileTreeNode)
                {
                    FileTreeNode node = selectedItem as FileTreeNode;
                    node.FontColor = node.DefaultFontColor;
                }
            }
            // Passing an empty list clears the selection through the tree's own API, rather than
            // clearing SelectedItems directly.
            treeView.SelectItems(new List<FileTreeNode>());
        }

        /// <summary>
        /// Commits an inline rename from the tree editor to the map, its default-named ancestors
        /// and the workspace.
        /// </summary>
        private void TreeView_ItemEndEdting(TreeViewExItem item)
        {
            if (item.DataContext is FileTreeNode)
            {
                FileTreeNode node = item.DataContext as FileTreeNode;
                // The edit box writes the typed text into Header, so Header holds the new name
                // while the node and map still have the old one.
                string newName = item.Header.ToString();
                // No change means no timestamp bump, so a cancelled edit does not mark the map
                // modified for sync.
                if (node.MapModel.Name.Equals(newName))
                {
                    return;
                }
                DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                {
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                    MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                    List<MapModel> changedMaps = new List<MapModel>();
                    // One timestamp is shared by the edited map and every renamed ancestor, so
                    // they all carry the same ModifyTime.
                    string timeStamp = Common.Utils.GetCurrentTimeStamp();
                    MapModel map = node.MapModel;
                    if (map != null)
                    {
                        map.Name = newName;
                        // Raises priority to at least Middle but never lowers a higher priority
                        // already set.
                        if (map.ModifyPriority < ModifyPriority.Middle)
                        {
                            map.ModifyPriority = ModifyPriority.Middle;
                        }
                        map.ModifyTime = timeStamp;
                        changedMaps.Add(map);
                    }
                    // Saved here before the root check, because the root branch below returns
                    // early and would skip the batch save at the end of the lambda.
                    mapRepository.SaveToDatabase(node.MapModel, null);
                    // Root nodes rename their workspace and stop; no ancestor walk applies.
                    if (node.Parent == null)
                    {
                        node.MapModel.WorkSpaceModel.name = newName;
                        workSpaceRepository.SaveToDatabase(node.MapModel.WorkSpaceModel, null);
                        // This return only leaves the transaction lambda;
                        // NameChangeToRefreshTabNodes after the call still runs for root renames.
                        return;
                    }
                    bool parentRenamed = false;
                    FileTreeNode parent = node.Parent;
                    // Same ancestor walk as RefreshTreeNodeName: ancestors named "新建文件夹", "新建文件"
                    // or "中心节点" with exactly one child take the new name.
                    while (parent != null && ((parent.Name == "新建文件夹" || parent.Name == "新建文件" || parent.Name == "中心节点") && parent.Children.Count == 1))
                    {
                        parent.Name = newName;
                        MapModel parentMap = parent.MapModel;
                        if (parentMap != null)
                        {
                            parentMap.Name = newName;
                            if (parentMap.ModifyPriority < ModifyPriority.Middle)
                            {
                                parentMap.ModifyPriority = ModifyPriority.Middle;
                            }
                            parentMap.ModifyTime = timeStamp;
                            changedMaps.Add(parentMap);
                        }
                        parentRenamed = true;
                        parent = parent.Parent;
                    }
                    // When the walk stopped at an ancestor with a real name or several children,
                    // parent is not null and the workspace name is left alone.
                    if (parent == null && !node.MapModel.WorkSpaceModel.name.Equals(node.MapModel.WorkSpaceModel.rootFileModel.Name))
                    {
                        node.MapModel.WorkSpaceModel.name = node.MapModel.WorkSpaceModel.rootFileModel.Name;
                        workSpaceRepository.SaveToDatabase(node.MapModel.WorkSpaceModel, null);
                    }
                    // The renamed map may also appear in the parent list; distinct by MapComparer
                    // avoids saving it twice.
                    changedMaps = changedMaps.Distinct(new MapComparer()).ToList();
                    if (changedMaps != null && changedMaps.Count > 0)
                    {
                        mapRepository.SaveToDatabase(changedMaps, null);
                    }
                    // Only a renamed ancestor needs a full refresh; the edited node already shows
                    // its new name.
                    if (parentRenamed)
                    {
                        RefreshTreeView();
                    }
                }), null, false);
                // Runs after DataTransactionChangeAction returns, so tabs refresh once the map and
                // ancestor names have been set.
                NameChangeToRefreshTabNodes(node.MapModel);
            }
        }

        /// <summary>
        /// Records the clicked node for the menu handlers; clicking blank space leaves it null so
        /// handlers fall back to workspace-level actions.
        /// </summary>
        private void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cleared first so a handler never sees the node from an earlier click when this click
            // lands on blank space.
            _rightClickNode = null;
            TreeViewExItem item = treeView.GetTreeViewExItem(e.GetPosition(treeView));
            if (item != null)
            {
                object dataContext = item.DataContext;
                if (dataContext is FileTreeNode)
                {
                    FileTreeNode node = dataContext as FileTreeNode;
                    // IsRightClick marks the clicked container. The blank-space branch below calls
                    // clearRightItem instead.
                    item.IsRightClick = true;
                    _rightClickNode = node;
                    // A new menu is built and assigned on each right-button-down, before WPF opens
                    // treeView.ContextMenu, so every entry reflects the state at click time.
                    treeView.ContextMenu = createMenu(node);
                    return;
                }
            }
            else
            {
                treeView.clearRightItem();
                treeView.ContextMenu = createMenu(null);
            }
        }

        /// <summary>
        /// On hover, shows the conflict buttons for a conflicting copy or for a file that has a
        /// conflict origin, hiding the sync mark that shares the space.
        /// </summary>
        private void TreeView_ItemEnter(TreeViewExItem item)
        {
            object dataContext = item.DataContext;
            if (dataContext is FileTreeNode)
            {
                FileTreeNode node = dataContext as FileTreeNode;
                // Narrows the name column so the inline buttons fit within the visible width of
                // the tree.
                double textWidth = GetConflictBtnPosition(item);
                // The Conflict state is tested first; the branch after it covers a node whose map
                // still points to a conflict original even when its mark state differs.
                if (node.FileState == FileTreeNode.FileMarkState.Conflict)
                {
                    if (node.SyncMarkVisible == Visibility.Visible)
                    {
                        node.SyncMarkVisible = Visibility.Collapsed;
                    }
                    // TextWidth shrinks the name area to the width computed above, so the two
                    // buttons appear inside the row instead of past its edge.
                    node.TextWidth = textWidth;
                    node.ShowConflictEdit = Visibility.Visible;
                    node.ShowConflictDel = Visibility.Visible;
                    return;
                }
                if (node.MapModel.ConflictOriginalFile != null)
                {
                    if (node.SyncMarkVisible == Visibility.Visible)
                    {
                        node.SyncMarkVisible = Visibility.Collapsed;
                    }
                    node.TextWidth = textWidth;
                    node.ShowConflictEdit = Visibility.Visible;
                    node.ShowConflictDel = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Text width that leaves room for the conflict buttons: visible width plus horizontal
        /// scroll, minus the item indent and 120 for the buttons. Example: width 300, scroll 0,
        /// indent 40 gives 140.
        /// </summary>
        public double GetConflictBtnPosition(TreeViewExItem item)
        {
            double offset = item.Offset;
            double width = item.ParentTreeView.ActualWidth;
            double scrollX = item.ParentTreeView.ScrollPositionX;
            double position = width + scrollX - offset - 120d;
            return position;
        }

        /// <summary>
        /// Restores auto width (NaN) and hides the buttons; the check on ShowConflictDel keeps
        /// non-conflict nodes untouched.
        /// </summary>
        private void TreeView_ItemLeave(TreeViewExItem item)
        {
            object dataContext = item.DataContext;
            if (dataContext is FileTreeNode)
            {
                FileTreeNode node = dataContext as FileTreeNode;
                if (node.ShowConflictDel == Visibility.Visible)
                {
                    // In WPF, NaN as a width means automatic sizing, so the name takes its natural
                    // width again.
                    node.TextWidth = double.NaN;
                    node.ShowConflictEdit = Visibility.Collapsed;
                    node.ShowConflictDel = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Builds a fresh context menu per right click; items needing a target node are disabled
        /// when node is null.
        /// </summary>
        private ContextMenu createMenu(FileTreeNode node)
        {
            // With no target node, actions that need a map (export, copy, rename, delete, sort)
            // are disabled or left out.
            bool isBlank = node == null;
            // Paste is enabled only while the paste board holds copied maps.
            _isCopyProject = PasteBoard.DefaultPasteBoard().pasteMapModels.Count > 0;
            ContextMenu menu = new ContextMenu();
            // Caps the menu height at 600 device-independent units, because the number of entries
            // changes with app type, conflict state and knowledge settings.
            menu.MaxHeight = 600d;

            // The first entry calls item_AddVertiMindNet_Click, so its request is for a vertical
            // mind map, although createNewMap can replace the layout with the current file's
            // layout.
            MenuItem addMindNetItem = MindNetUtil.CreateMenuItem("新建幂宝图", new RoutedEventHandler(item_AddVertiMindNet_Click));
            menu.Items.Add(addMindNetItem);
            MenuItem addFlowChartItem = MindNetUtil.CreateMenuItem("新建流程图", new RoutedEventHandler(item_AddFlowChart_Click));
            menu.Items.Add(addFlowChartItem);
            MenuItem addFolderItem = MindNetUtil.CreateMenuItem("新建文件夹", new RoutedEventHandler(item_AddFolder_Click));
            menu.Items.Add(addFolderItem);
            menu.Items.Add(new Separator());

            // Conflict resolution items appear only for a node in the Conflict state.
            MapModel rightClickMap = _rightClickNode?.MapModel;
            if (rightClickMap != null && _rightClickNode.FileState == FileTreeNode.FileMarkState.Conflict)
            {
                // No click handler: this entry only holds the upload, download and preview
                // sub-items.
                MenuItem conflictItem = MindNetUtil.CreateMenuItem("解决冲突", null);
                menu.Items.Add(conflictItem);
                MenuItem uploadItem = MindNetUtil.CreateMenuItem("上传本地文件", new RoutedEventHandler(item_HandleConflict_Upload_Click));
                MenuItem downloadItem = MindNetUtil.CreateMenuItem("下载云端文件", new RoutedEventHandler(item_HandleConflict_Download_Click));
                MenuItem previewItem = MindNetUtil.CreateMenuItem("预览冲突文件", new RoutedEventHandler(item_HandleConflict_Preview_Click));
                conflictItem.Items.Add(uploadItem);
                conflictItem.Items.Add(downloadItem);
                conflictItem.Items.Add(previewItem);
                menu.Items.Add(new Separator());
            }

            MenuItem importItem = MindNetUtil.CreateMenuItem("导入文件", new RoutedEventHandler(item_ImportFile_Click));
            menu.Items.Add(importItem);
            MenuItem exportItem = MindNetUtil.CreateMenuItem("导出文件", new RoutedEventHandler(item_ExportFile_Click));
            // Export needs a target map; on blank space the entry is shown but disabled.
            exportItem.IsEnabled = !isBlank;
            menu.Items.Add(exportItem);
            menu.Items.Add(new Separator());

            // Each app-type branch below sets this to true, so the separator after the sync and
            // knowledge group is added in every case.
            bool needSeparator = false;
            // External builds upload a single workspace; other builds run a full sync, disabled
            // while an auto sync is running.
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            {
                MenuItem uploadCloudItem = MindNetUtil.CreateMenuItem("上传到云端", new RoutedEventHandler(item_UploadFile_Click));
                // A single-workspace upload needs a target node, so on blank space the entry is
                // disabled.
                if (_rightClickNode == null)
                {
                    uploadCloudItem.IsEnabled = false;
                }
                needSeparator = true;
                menu.Items.Add(uploadCloudItem);
            }
            else
            {
                MenuItem syncItem = MindNetUtil.CreateMenuItem("同步到云端", new RoutedEventHandler(item_AutoSync_Click));
                // IsAutoSyncing is read once when the menu is built. A sync that starts or ends
                // while the menu is open does not change the entry.
                if (FileSyncManager.GetInstance().IsAutoSyncing)
                {
                    syncItem.IsEnabled = false;
                }
                needSeparator = true;
                menu.Items.Add(syncItem);
            }

            // Knowledge entries depend on the teacher data setting, read at menu-build time.
            if (TeacherDataMgr.DefaultTeacherData().KnowledgeSyncEnable)
            {
                MenuItem knowledgeItem = MindNetUtil.CreateMenuItem("上传到知识库", new RoutedEventHandler(item_UploadFileToKnowledgeLib_Click));
                if (_rightClickNode == null)
                {
                    knowledgeItem.IsEnabled = false;
                }
                needSeparator = true;
                menu.Items.Add(knowledgeItem);
                // The cancel entry appears only when the node currently shows the knowledge mark.
                if (_rightClickNode != null && _rightClickNode.IsKnowledge == Visibility.Visible)
                {
                    MenuItem cancelKnowledgeItem = MindNetUtil.CreateMenuItem("取消知识库同步", new RoutedEventHandler(item_CancelSyncToKnowledge));
                    needSeparator = true;
                    menu.Items.Add(cancelKnowledgeItem);
                }
            }

            // Sorting applies to whole workspaces, so it is offered only on root maps; the active
            // sort is checked and disabled.
            if (!isBlank && node.MapModel.IsRootMap)
            {
                MenuItem sortItem = MindNetUtil.CreateMenuItem("排序", null);
                MenuItem sortCreateTimeItem = MindNetUtil.CreateMenuItem("按创建时间排序", new RoutedEventHandler(item_Sort_CreateTime_Click));
                MenuItem sortModifyTimeItem = MindNetUtil.CreateMenuItem("按修改时间排序", new RoutedEventHandler(item_Sort_ModifyTime_Click));
                MenuItem sortNameItem = MindNetUtil.CreateMenuItem("按名称排序", new RoutedEventHandler(item_Sort_Name_Click));
                sortItem.Items.Add(sortCreateTimeItem);
                sortItem.Items.Add(sortModifyTimeItem);
                sortItem.Items.Add(sortNameItem);
                // Any stored sort type other than CreateTime or ModifyTime falls through to Name,
                // so the Name entry is checked in that case.
                FileSortType sortType = ConfigHelper.GetFileSortType();
                if (sortType == FileSortType.CreateTime)
                {
                    sortCreateTimeItem.IsEnabled = false;
                    sortCreateTimeItem.IsChecked = true;
                }
                else if (sortType == FileSortType.ModifyTime)
                {
                    sortModifyTimeItem.IsEnabled = false;
                    sortModifyTimeItem.IsChecked = true;
                }
                else
                {
                    sortNameItem.IsEnabled = false;
                    sortNameItem.IsChecked = true;
                }
                menu.Items.Add(sortItem);
                needSeparator = true;
            }
            if (needSeparator)
            {
                menu.Items.Add(new Separator());
            }

            MenuItem copyItem = MindNetUtil.CreateMenuItem("复制", new RoutedEventHandler(item_Copy_Click));
            copyItem.IsEnabled = !isBlank;
            menu.Items.Add(copyItem);
            MenuItem pasteItem = MindNetUtil.CreateMenuItem("粘贴", new RoutedEventHandler(item_Paste_Click));
            if (_isCopyProject)
            {
                pasteItem.IsEnabled = true;
            }
            else
            {
                pasteItem.IsEnabled = false;
            }
            menu.Items.Add(pasteItem);
            menu.Items.Add(new Separator());

            MenuItem renameItem = MindNetUtil.CreateMenuItem("重命名", new RoutedEventHandler(item_ReName_Click));
            renameItem.IsEnabled = !isBlank;
            menu.Items.Add(renameItem);
            menu.Items.Add(new Separator());

            MenuItem deleteItem = MindNetUtil.CreateMenuItem("删除", new RoutedEventHandler(item_Delete_Click));
            deleteItem.IsEnabled = !isBlank;
            menu.Items.Add(deleteItem);
            menu.Items.Add(new Separator());

            MenuItem expandAllItem = MindNetUtil.CreateMenuItem("全部展开", new RoutedEventHandler(item_ExpandAllNode_Click));
            menu.Items.Add(expandAllItem);
            MenuItem collapseAllItem = MindNetUtil.CreateMenuItem("全部收起", new RoutedEventHandler(item_CollapseAllNode_Click));
            menu.Items.Add(collapseAllItem);

            // Label conversion items exist only in non-External builds.
            if (MindNetUtil.CurrentAppType() != MindNetUtil.AppType.External)
            {
                menu.Items.Add(new Separator());
                MenuItem convertItem = MindNetUtil.CreateMenuItem("将所有标注节点转换成普通节点", new RoutedEventHandler(Item_ConvertLabelToNormalNode_Click));
                menu.Items.Add(convertItem);
                MenuItem reconvertItem = MindNetUtil.CreateMenuItem("恢复转成普通节点的标注节点", new RoutedEventHandler(Item_ReConvertNormalNodeToLabel_Click));
                menu.Items.Add(reconvertItem);
            }
            return menu;
        }

        /// <summary>
        /// Manual full sync; IsConflictExist is reset before starting so a new run recomputes it.
        /// </summary>
        private void item_AutoSync_Click(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-右键-自动同步", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // A second click while a sync runs only shows a message. The flag is checked on the UI
            // thread before the worker starts.
            if (FileSyncManager.GetInstance().IsAutoSyncing)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MMMessageBox.Show("正在同步中!");
                }));
                return;
            }
            // Cleared before the worker starts; the sync sets it again if it finds conflicts, and
            // the knowledge upload waits on it.
            FileSyncManager.GetInstance().IsConflictExist = false;
            // Sync runs off the UI thread; results return through
            // ConflictSyncWindow_SyncSucceed/Failed, which marshal back themselves.
            Task.Run(() =>
            {
                // The syncing status is published from the worker before the sync call, so status
                // displays switch state before any work is done.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncingFileStatusEvent>().Publish(200);
                // Marks this as a manual sync. OnDataSyncSuccessStatusEvent and UploadToKnowledge
                // read it to decide whether to publish a final success or failure state.
                FileSyncManager.GetInstance().IsHandSyncing = true;
                FileSyncManager.GetInstance().AutoSyncFileList(
                    new FileSyncManager.SyncSucceedCallback(ConflictSyncWindow_SyncSucceed),
                    new FileSyncManager.SyncFailedCallback(ConflictSyncWindow_SyncFailed),
                    new FileSyncInfo());
            });
        }

        /// <summary>
        /// Collects the workspace of every root node currently in FileMG.Nodes, in display order.
        /// </summary>
        private List<WorkSpaceModel> GetAllWorkspaceModelsInTreeView()
        {
            // One workspace per top-level node, in display order. Every root node must have a
            // MapModel and a WorkSpaceModel, since neither is checked for null.
            List<WorkSpaceModel> workSpaces = new List<WorkSpaceModel>();
            foreach (FileTreeNode node in FileMG.Nodes)
            {
                MapModel mapModel = node.MapModel;
                WorkSpaceModel workSpace = mapModel.WorkSpaceModel;
                workSpaces.Add(workSpace);
            }
            return workSpaces;
        }

        private List<WorkSpaceModel> GetWorkSpaceModelsFromDataBase()
        {
            WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
            List<WorkSpaceModel> workSpaces = workSpaceRepository.GetAll();
            return workSpaces;
        }

        /// <summary>
        /// Switches between the full tree (empty keyword) and search results; repeating the same
        /// keyword does nothing.
        /// </summary>
        public void LoadSearchFile(string keyword)
        {
            // keyword must not be null; Equals is called on it.
            if (keyword.Equals(currKeyword))
            {
                return;
            }
            currKeyword = keyword;
            // An empty keyword means the search was cleared: the normal mode is restored and the
            // full tree reloaded from the workspaces already held.
            if (string.IsNullOrEmpty(keyword))
            {
                fileDisplayMode = FileDisplayMode.Normal;
                noContentTips.Visibility = Visibility.Hidden;
                loading.Visibility = Visibility.Visible;
                // LoadAllFiles also hides the loading indicator, so the Hidden assignment after it
                // repeats the same state.
                LoadAllFiles();
                loading.Visibility = Visibility.Hidden;
                return;
            }
            fileDisplayMode = FileDisplayMode.Search;
            loading.Visibility = Visibility.Visible;
            // This view only swaps ItemsSource for results and leaves FileMG.Nodes as it was, so a
            // new keyword searches all loaded workspaces and not the previous results.
            List<WorkSpaceModel> workSpaces = GetAllWorkspaceModelsInTreeView();
            // The search runs against the workspaces loaded in the tree, and the callback may
            // arrive off the UI thread, hence the Invoke.
            FileMG.LoadSearchedNodes(workSpaces, keyword, new FileTreeNodeMgr.SearchFileCallback((success, nodes) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    loading.Visibility = Visibility.Hidden;
                    // The results are bound even when empty or when the search failed, so the
                    // previous tree disappears and the no-content tip shows in its place.
                    treeView.ItemsSource = nodes;
                    // searchedTreeNodes backs Expand/Collapse All while in search mode, so it must
                    // track exactly what is displayed.
                    searchedTreeNodes.Clear();
                    if (!success || nodes.Count == 0)
                    {
                        noContentTips.Visibility = Visibility.Visible;
                        return;
                    }
                    noContentTips.Visibility = Visibility.Hidden;
                    searchedTreeNodes.AddRange(nodes);
                }));
            }));
        }

        /// <summary>
        /// Reloads the tree from the workspaces already in FileMG.Nodes rather than from the
        /// database.
        /// </summary>
        public void LoadAllFiles()
        {
            List<WorkSpaceModel> workSpaces = new List<WorkSpaceModel>();
            workSpaces = GetAllWorkspaceModelsInTreeView();
            // The tree is rebuilt from the current workspace models, so unsaved in-memory changes
            // on them survive the reload.
            FileMG.LoadData(workSpaces);
            treeView.ItemsSource = FileMG.Nodes;
            // Cleared here as well so callers that do not manage the indicator, such as
            // ExitSearchState, still end with it hidden.
            loading.Visibility = Visibility.Hidden;
            // Selection is restored only after the tree regenerates containers, via the one-shot
            // action run in TreeView_ItemChanged.
            if (this.IsLoaded)
            {
                TreeViewUpdateAction = new Action(() =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FileMG.InitSelectedNode(null);
                    }));
                });
            }
        }

        /// <summary>
        /// Loads a workspace's root as a new top-level node and selects it inside a data
        /// transaction.
        /// </summary>
        public FileTreeNode LoadProjectNode(WorkSpaceModel workspace)
        {
            // The dictionary maps a map identifier to its knowledge directory, as written by
            // AddknowledgeMapID2Local. It is handed to LoadTreeNode together with the root map.
            Dictionary<string, string> knowledgeMapIds = KnowledgeUploadTool.ShareTool().GetKnowledgeMapIDList();
            FileTreeNode treeNode = FileMG.LoadTreeNode(null, workspace.rootFileModel, knowledgeMapIds, -1);
            DataInstanceManager.DataTransactionChangeAction(new Action(() =>
            {
                // Inserting and selecting happen in one transaction call, so the new project
                // appears already selected.
                FileMG.Node_InsertProject(treeNode, null);
                FileMG.SetSelectFile(treeNode.MapModel, true);
            }), null, false);
            return treeNode;
        }

        /// <summary>
        /// Attaches a map under parentNode, falling back to its ParentIdentifier; shows an error
        /// and returns null when no parent can be found.
        /// </summary>
        public FileTreeNode LoadFileNode(FileTreeNode parentNode, MapModel mapModel, bool insert, int index, bool forbidCopy = false)
        {
            if (parentNode == null)
            {
                // Falls back to the map's own ParentIdentifier; the parent must already be in the
                // manager's tree to be found.
                if (!string.IsNullOrEmpty(mapModel.ParentIdentifier))
                {
                    parentNode = FileMG.GetTreeNode(mapModel.ParentIdentifier);
                }
                if (parentNode == null)
                {
                    // A message box is shown and null returned. Callers that use the result
                    // straight away (AddNewNode's callers) expect a parent to exist.
                    HandyControl.Controls.MessageBox.Show("加载文件失败，缺少位置信息", null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return null;
                }
            }
            // The node is built before it is attached; the branch below decides between insertion
            // at an index and appending.
            FileTreeNode node = FileMG.LoadTreeNode(parentNode, mapModel, null, -1);
            // An index past the end appends instead of inserting.
            if (insert && index < parentNode.Children.Count)
            {
                // forbidCopy is passed on unchanged. AddNewNode passes true; direct callers use
                // the default false.
                node.InsertTo(parentNode, index, forbidCopy);
            }
            else
            {
                node.AddTo(parentNode, forbidCopy);
            }
            return node;
        }

        /// <summary>
        /// Clears the conflict link between a map and its counterpart after one side changed,
        /// unless both still sit together.
        /// </summary>
        private void FileMG_ConflictMarkShouldUpdateEvent(MapModel mapModel)
        {
            try
            {
                // A null map ends the handler without touching the database.
                if (mapModel == null)
                {
                    return;
                }
                MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                // The flat node list is taken once and used for both lookups, so nodes in any
                // workspace can be matched.
                List<FileTreeNode> allTreeNodes = FileMG.GetAllNodes();
                // treeNode may be null when the changed map is not in the loaded tree; the steps
                // below check it before each use.
                FileTreeNode treeNode = allTreeNodes.FirstOrDefault(p => p.MapModel.Identifier.Equals(mapModel.Identifier));
                FileTreeNode relatedTreeNode = null;
                DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                {
                    if (mapModel.ConflictOriginalFile != null)
                    {
                        MapModel originalFile = mapModel.ConflictOriginalFile;
                        relatedTreeNode = allTreeNodes.FirstOrDefault(p => p.MapModel.Identifier.Equals(originalFile.Identifier));
                        // This condition can never be true, since relatedTreeNode is tested both
                        // non-null and null.
                        if (treeNode != null && treeNode.Parent == null && relatedTreeNode != null && relatedTreeNode == null)
                        {
                            return;
                        }
                        // Both copies under the same parent means the conflict is still displayed
                        // as a pair, so the link is kept.
                        if (treeNode != null && relatedTreeNode != null && treeNode.Parent != null && relatedTreeNode.Parent != null && treeNode.Parent == relatedTreeNode.Parent)
                        {
                            return;
                        }
                        // Breaks the link on both sides and raises the original to High so the
                        // next sync uploads it.
                        originalFile.ConflictFile = null;
                        originalFile.ConflictFileId = null;
                        mapModel.ConflictOriginalFile = null;
                        originalFile.ModifyPriority = ModifyPriority.High;
                        originalFile.FileModifyPriority = ModifyPriority.High;
                        originalFile.ModifyTime = SyncUtils.GetCurrentTimeStamp();
                        mapRepository.SaveToDatabase(originalFile, null);
                        if (relatedTreeNode != null)
                        {
                            // SetFileTip runs on the original once its conflict link is gone, so
                            // its tip follows the new state.
                            relatedTreeNode.SetFileTip();
                        }
                        if (treeNode != null)
                        {
                            treeNode.FontColor = treeNode.DefaultFontColor;
                            treeNode.RemoveConflictMark();
                        }
                    }
                    else if (mapModel.ConflictFile != null)
                    {
                        // Mirror of the branch above: here mapModel is the original and
                        // conflictFile the copy, so the copy gets the High priority and the roles
                        // of the two nodes are swapped.
                        MapModel conflictFile = mapModel.ConflictFile;
                        relatedTreeNode = allTreeNodes.FirstOrDefault(p => p.MapModel.Identifier.Equals(conflictFile.Identifier));
                        if (treeNode != null && treeNode.Parent == null && relatedTreeNode != null && relatedTreeNode == null)
                        {
                            return;
                        }
                        if (treeNode != null && relatedTreeNode != null && treeNode.Parent != null && relatedTreeNode.Parent != null && treeNode.Parent == relatedTreeNode.Parent)
                        {
                            return;
                        }
                        conflictFile.ConflictOriginalFile = null;
                        mapModel.ConflictFile = null;
                        mapModel.ConflictFileId = null;
                        conflictFile.ModifyPriority = ModifyPriority.High;
                        conflictFile.FileModifyPriority = ModifyPriority.High;
                        conflictFile.ModifyTime = SyncUtils.GetCurrentTimeStamp();
                        mapRepository.SaveToDatabase(conflictFile, null);
                        // Only this branch also updates the workspace modify time of the conflict
                        // copy, through the repository.
                        mapRepository.UpdateMapsWorkspaceModifyTime(conflictFile, true);
                        if (relatedTreeNode != null)
                        {
                            relatedTreeNode.FontColor = relatedTreeNode.DefaultFontColor;
                            relatedTreeNode.RemoveConflictMark();
                        }
                        if (treeNode != null)
                        {
                            treeNode.SetFileTip();
                        }
                    }
                }), null, false);
                // Parent conflict marks are recomputed outside the transaction, after the child
                // marks changed.
                if (relatedTreeNode != null && relatedTreeNode.Parent != null)
                {
                    // Parent marks are updated from the related node's side; when the related node
                    // is top-level there is no parent chain to update.
                    relatedTreeNode.SolveParentMark(FileTreeNode.FileMarkState.Conflict);
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged, so a failed update leaves the marks as they were
                // without telling the user.
                Logger.LogException("更新文件列表冲突标记状态时出错！", ex);
            }
        }

        private void item_Delete_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件删除", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode != null)
            {
                // No callback is passed; ItemDelete checks _rightClickNode and its map again
                // before doing anything.
                ItemDelete(null);
            }
        }

        /// <summary>
        /// Deletes the selected topmost maps after confirmation; root workspaces are queued for
        /// cloud deletion in Internal builds and un-queued if the local delete fails.
        /// </summary>
        public void ItemDelete(ItemDeleteCallBack itemDeleteCallBack)
        {
            if (_rightClickNode == null || _rightClickNode.MapModel == null)
            {
                return;
            }
            // The topmost selected maps, or just the right-clicked map when it is not part of the
            // selection.
            List<MapModel> selectedMaps = GetSelectedMapsWhileRightClick();
            if (selectedMaps.Count <= 0)
            {
                return;
            }
            // Decided before deleting, while the current map's parent chain still exists.
            bool needSetDefaultFile = needSetDefaultFileAfterDelete(selectedMaps);
            List<FileTreeNode> deleteNodes = new List<FileTreeNode>();
            // Only the wording changes between one map and several; the detail text in the dialog
            // is the same.
            string question = "";
            if (selectedMaps.Count > 1)
            {
                question = "确定要删除所选的文件吗";
            }
            else
            {
                question = "确定要删除该文件吗?";
            }
            MessageBoxResult result = MessageBoxUtil.ShowQuestion(question, "删除的文件可以从回收站中恢复");
            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                // Leaving search reloads the tree and re-resolves _rightClickNode to the node in
                // the full tree.
                ExitSearchState(ref _rightClickNode);
                foreach (MapModel map in selectedMaps)
                {
                    // Looked up after ExitSearchState, so nodes come from the full tree. Maps
                    // missing from it are dropped from deleteNodes without a message.
                    FileTreeNode node = fileMG.GetTreeNode(map.identifier);
                    if (node != null)
                    {
                        deleteNodes.Add(node);
                    }
                }
                bool needShowLoadingHud = true;
                // Created before DeleteNodes so the callback can close it whichever way the
                // callback timing turns out.
                ImportLoadingWindow loadingWindow = new ImportLoadingWindow();
                loadingWindow.SetTitle("正在删除，请稍候...");
                if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Internal)
                {
                    foreach (MapModel map in selectedMaps)
                    {
                        if (map.IsRootMap)
                        {
                            // Queued before the delete so a sync starting meanwhile sees the
                            // pending cloud deletion.
                            FileSyncManager.GetInstance().AddDeleteWorkspace(map.WorkSpaceModel);
                        }
                    }
                }
                bool hasConflict = _rightClickNode.MapModel.ConflictOriginalFile != null || _rightClickNode.MapModel.ConflictFile != null;
                // The callback may fire before or after ShowDialog; needShowLoadingHud stops the
                // dialog from opening if the work already finished.
                FileMG.DeleteNodes(deleteNodes, new FileTreeNodeMgr.DeleteCallback(success =>
                {
                    // Invoke is synchronous: UI updates and the caller's callback finish before
                    // the cloud deletion below runs on the callback's thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (success)
                        {
                            FileDeleted?.Invoke(null);
                            treeView.SelectedItems.Clear();
                            if (needSetDefaultFile)
                            {
                                // SetDefaultFile is given the node that was deleted, from which
                                // the manager picks another file.
                                FileMG.SetDefaultFile(_rightClickNode);
                            }
                            else
                            {
                                // Otherwise the current map survived, and it is selected again by
                                // identifier after the tree changed.
                                FileMG.SetSelectNode(FileMG.CurrentMapModel.Identifier, null);
                            }
                            itemDeleteCallBack?.Invoke(true);
                        }
                        else
                        {
                            itemDeleteCallBack?.Invoke(false);
                            MessageBoxUtil.ShowError("删除失败!", null);
                        }
                        needShowLoadingHud = false;
                        if (loadingWindow != null && loadingWindow.IsVisible)
                        {
                            loadingWindow.Close();
                        }
                    }));
                    // Runs after the dispatcher block returns. Cloud deletion is requested only
                    // when the right-clicked map is a root, and then for each selected root map.
                    if (success)
                    {
                        if (_rightClickNode.MapModel != null && _rightClickNode.MapModel.IsRootMap && MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Internal)
                        {
                            foreach (MapModel map in selectedMaps)
                            {
                                if (map.IsRootMap)
                                {
                                    FileSyncManager.GetInstance().DeleteWorkSpaceFromCloud(map.WorkSpaceIdentifier, true);
                                }
                            }
                        }
                    }
                    else if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Internal)
                    {
                        foreach (MapModel map in selectedMaps)
                        {
                            if (map.IsRootMap)
                            {
                                // A failed local delete takes the root workspaces back off the
                                // pending cloud-delete list that was filled before DeleteNodes.
                                FileSyncManager.GetInstance().RemoveDeletWorkspace(map.WorkSpaceModel);
                            }
                        }
                    }
                }));
                // ShowDialog blocks here until the callback closes the window.
                if (needShowLoadingHud)
                {
                    loadingWindow.ShowDialog();
                }
            }
        }

        /// <summary>
        /// True when the current map, or any of its ancestors, is being deleted, or when nothing is
        /// current, so another file must be selected afterwards.
        /// </summary>
        private bool needSetDefaultFileAfterDelete(List<MapModel> selectedMaps)
        {
            // Example: current map C lives in folder F, and F is selected. The walk checks C (not
            // selected), then F (selected), and returns true.
            bool needSetDefault = false;
            if (FileMG.CurrentMapModel != null)
            {
                MapModel parentModel = FileMG.CurrentMapModel;
                while (parentModel != null)
                {
                    MapModel deletedMap = selectedMaps.Find(m => m.identifier.Equals(parentModel.identifier));
                    if (deletedMap != null)
                    {
                        needSetDefault = true;
                        break;
                    }
                    parentModel = parentModel.ParentFileModel;
                }
            }
            else
            {
                needSetDefault = true;
            }
            return needSetDefault;
        }

        private void item_ReName_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件重命名", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode == null)
            {
                return;
            }
            // Opens the edit box on the right-clicked row; committing it leads to
            // TreeView_ItemEndEdting, which saves the new name.
            TreeViewExItem item = treeView.GetTreeViewItemFor(_rightClickNode);
            treeView.EditItem(item);
        }

        private void item_HandleConflict_Upload_Click(object sender, EventArgs e)
        {
            handleConflictWithUpload();
        }

        private void item_HandleConflict_Download_Click(object sender, EventArgs e)
        {
            handleConflictWithDownload();
        }

        private void item_HandleConflict_Preview_Click(object sender, EventArgs e)
        {
            // Previewing uses the map of the right-clicked node; with a blank right click nothing
            // happens.
            FileTreeNode node = _rightClickNode;
            if (node != null && node.MapModel != null)
            {
                MapModel mapModel = node.MapModel;
                if (mapModel != null)
                {
                    previewConflict(mapModel);
                }
            }
        }

        private void item_AddFolder_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-新建文件夹", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // With a null target, CreateFolderInTreeView creates a new top-level workspace for the
            // folder.
            CreateFolderInTreeView(_rightClickNode);
        }

        private void item_AddHoriMindNet_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-新建横向导图", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            CreateFileInTreeView(PageLayoutType.Horizontal, _rightClickNode, MMItemType.MindMap);
        }

        private void item_AddVertiMindNet_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-新建纵向导图", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            CreateFileInTreeView(PageLayoutType.Vertical, _rightClickNode, MMItemType.MindMap);
        }

        private void item_AddFlowChart_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-新建流程图", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            CreateFlowChartInTreeView(_rightClickNode);
        }

        /// <summary>
        /// Inside a target node the chart is added next to or within it; with no target a new
        /// workspace is created.
        /// </summary>
        private void CreateFlowChartInTreeView(FileTreeNode node)
        {
            // The target is re-resolved in the full tree first. If it cannot be found it becomes
            // null and a new workspace is created instead.
            ExitSearchState(ref node);
            if (node != null)
            {
                AddNewChartFlowMap(node);
                return;
            }
            // No target means the flow chart gets its own workspace, named through the FlowChart
            // case in AddNewPageWithSpace.
            AddNewPageWithSpace(PageLayoutType.Vertical, MMMapType.File, MMItemType.FlowChart);
        }

        /// <summary>
        /// A flow chart is a File map, so the node is selected and announced with NewFileCreated
        /// instead of opening rename.
        /// </summary>
        private void AddNewChartFlowMap(FileTreeNode targetNode)
        {
            DataInstanceManager.DataTransactionChangeAction(new Action(() =>
            {
                // Flow charts use direct lines (LT_Direct) while other new maps use
                // MMLineType.Default.
                MapModel newMap = createNewMap(PageLayoutType.Vertical, MMMapType.File, MMLineType.LT_Direct, MMItemType.FlowChart);
                FileTreeNode newNode = AddNewNode(newMap, targetNode, false);
                FileMG.SetSelectFile(newNode.MapModel, true);
                NewFileCreated?.Invoke(newNode);
            }), null, false);
        }

        /// <summary>
        /// Creates a vertical flow chart with skin 0 and fixed layout, ignoring the current map's
        /// settings.
        /// </summary>
        private MapModel createNewChartMap()
        {
            int skinIndex = 0;
            bool isFreeLayout = false;
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            MapModel newMap = mapRepository.CreateNewMapModel(skinIndex, PageLayoutType.Vertical, MMLineType.LT_Direct, MMMapType.File, isFreeLayout, MMItemType.FlowChart);
            return newMap;
        }

        private void CreateFolderInTreeView(FileTreeNode node)
        {
            ExitSearchState(ref node);
            if (node != null)
            {
                AddNewPage(node, PageLayoutType.Vertical, MMMapType.Folder, MMItemType.MindMap);
                return;
            }
            AddNewPageWithSpace(PageLayoutType.Vertical, MMMapType.Folder, MMItemType.MindMap);
        }

        private void HandleConflict(FileTreeNode node)
        {
            SyncFileSelectWindow.ShowTest();
        }

        /// <summary>
        /// Leaving search mode rebuilds the nodes, so node is re-resolved by identifier; a
        /// reference from the search tree would point at a detached node.
        /// </summary>
        private void ExitSearchState(ref FileTreeNode node)
        {
            if (fileDisplayMode == FileDisplayMode.Search)
            {
                fileDisplayMode = FileDisplayMode.Normal;
                MapModel mapModel = node?.MapModel;
                // An empty string, not null, so a later cleared search box (keyword "") matches it
                // and LoadSearchFile returns early.
                currKeyword = string.Empty;
                LoadAllFiles();
                if (node != null && mapModel != null)
                {
                    // May become null if the map is not in the full tree; the callers then treat
                    // the request as one on blank space.
                    node = FileMG.GetTreeNode(mapModel.Identifier);
                }
            }
        }

        private void CreateFileInTreeView(PageLayoutType pageLayoutType, FileTreeNode node, MMItemType itemType = MMItemType.MindMap)
        {
            ExitSearchState(ref node);
            if (node != null)
            {
                AddNewPage(node, pageLayoutType, MMMapType.File, itemType);
                return;
            }
            AddNewPageWithSpace(pageLayoutType, MMMapType.File, itemType);
        }

        /// <summary>
        /// Creates a new top-level workspace containing one map; files open immediately, folders
        /// are queued for inline rename.
        /// </summary>
        private void AddNewPageWithSpace(PageLayoutType layoutType, MMMapType mapType, MMItemType itemType = MMItemType.MindMap)
        {
            DataInstanceManager.DataTransactionChangeAction(new Action(() =>
            {
                WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                // Skin, layout and free-layout mode may come from the current file through
                // createNewMap, not from the arguments.
                MapModel newMap = createNewMap(layoutType, mapType, MMLineType.Default, itemType);
                // Only folders and file maps of the MindMap and FlowChart types get a default name
                // here; other cases keep what CreateNewMapModel set.
                switch (mapType)
                {
                    case MMMapType.Folder:
                        newMap.Name = "新建文件夹";
                        break;
                    case MMMapType.File:
                        switch (itemType)
                        {
                            case MMItemType.MindMap:
                                newMap.Name = "新建文件";
                                break;
                            case MMItemType.FlowChart:
                                newMap.Name = "新建流程图";
                                break;
                        }
                        break;
                }
                // The workspace is created around the map and saved before LoadProjectNode, so the
                // tree node is built from persisted data.
                WorkSpaceModel workSpace = workSpaceRepository.CreateNewByMap(newMap);
                workSpaceRepository.SaveData(workSpace);
                FileTreeNode projectNode = LoadProjectNode(workSpace);
                if (newMap.FileType == MMMapType.File)
                {
                    // A file workspace shows its file as the first child of the project node, so
                    // that child is announced.
                    NewFileCreated?.Invoke(projectNode.Children[0]);
                    return;
                }
                // Rename starts from TreeView_ItemChanged once the node's container exists.
                _needRenameNode = projectNode;
            }), null, false);
        }

        /// <summary>
        /// Inherits skin, layout and free-layout mode from the current file; flow charts never pass
        /// on free layout.
        /// </summary>
        private MapModel createNewMap(PageLayoutType layoutType, MMMapType mapType, MMLineType lineType = MMLineType.Default, MMItemType itemType = MMItemType.MindMap)
        {
            MapModel currentMap = fileMG.CurrentMapModel;
            int skinIndex = 0;
            bool isFreeLayout = false;
            // Only a current File map passes on its settings. A current folder or no current map
            // keeps skin 0, fixed layout and the layout that was passed in.
            if (currentMap != null && currentMap.FileType == MMMapType.File)
            {
                if (currentMap.ItemType != MMItemType.FlowChart)
                {
                    isFreeLayout = currentMap.isFreelayout;
                }
                skinIndex = currentMap.SkinIndex;
                // The passed layout is replaced, so a Horizontal request turns Vertical when the
                // current file is vertical, and the other way round.
                layoutType = currentMap.LayoutType;
            }
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            MapModel newMap = mapRepository.CreateNewMapModel(skinIndex, layoutType, lineType, mapType, isFreeLayout, itemType);
            return newMap;
        }

        private void AddNewPage(FileTreeNode targetNode, PageLayoutType layoutType, MMMapType mapType, MMItemType itemType = MMItemType.MindMap)
        {
            DataInstanceManager.DataTransactionChangeAction(new Action(() =>
            {
                // Same naming scheme as AddNewPageWithSpace, but the map joins the target node's
                // tree instead of getting a workspace.
                MapModel newMap = createNewMap(layoutType, mapType, MMLineType.Default, itemType);
                switch (mapType)
                {
                    case MMMapType.Folder:
                        newMap.Name = "新建文件夹";
                        break;
                    case MMMapType.File:
                        switch (itemType)
                        {
                            case MMItemType.MindMap:
                                newMap.Name = "新建文件";
                                break;
                            case MMItemType.FlowChart:
                                newMap.Name = "新建流程图";
                                break;
                        }
                        break;
                }
                // AddNewNode decides whether the new map becomes a child of the target or a
                // sibling just after it.
                FileTreeNode newNode = AddNewNode(newMap, targetNode, false);
                FileMG.SetSelectFile(newNode.MapModel, true);
                if (newMap.FileType == MMMapType.File)
                {
                    NewFileCreated?.Invoke(newNode);
                    return;
                }
                _needRenameNode = newNode;
            }), null, false);
        }

        /// <summary>
        /// Creates a child map from a node's text; names are cut to 80 characters, image nodes get
        /// a default name, and summary nodes are ignored.
        /// </summary>
        public void NewSubmap(NodeModel sourceNodeModel)
        {
            // Summary nodes produce no submap at all; the call returns with no message.
            if (sourceNodeModel.NodeType != MMNodeType.Summary)
            {
                DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                {
                    MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                    NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                    // Settings come from the source node's map, not from the current file, so the
                    // submap looks like the map it was made from.
                    MapModel newMap = mapRepository.CreateNewMapModel(sourceNodeModel.MapModel.SkinIndex, sourceNodeModel.MapModel.LayoutType, sourceNodeModel.MapModel.LineType, MMMapType.File, sourceNodeModel.MapModel.isFreelayout, MMItemType.MindMap);
                    if (sourceNodeModel.NodeType == MMNodeType.ImageNode)
                    {
                        newMap.Name = "新建文件";
                    }
                    else
                    {
                        // Example: a 100-character node text becomes a map named after its first
                        // 80 characters. Substring counts UTF-16 code units.
                        if (sourceNodeModel.NodeString.Length > 80)
                        {
                            newMap.Name = sourceNodeModel.NodeString.Substring(0, 80);
                        }
                        else
                        {
                            newMap.Name = sourceNodeModel.NodeString;
                        }
                        // Only text-based sources set the root node text; an image source keeps
                        // the default name and the root text chosen by the repository.
                        newMap.RootNodeModel.NodeString = newMap.Name;
                    }
                    // AddContentMapModel ties the new map to its source node before the map enters
                    // the tree.
                    nodeRepository.AddContentMapModel(newMap, sourceNodeModel);
                    FileTreeNode sourceTreeNode = FileMG.GetTreeNode(sourceNodeModel.MapIdentifier);
                    // forceToChild is true, so the submap nests under the source map's node even
                    // when that node is a file.
                    FileTreeNode newNode = AddNewNode(newMap, sourceTreeNode, true);
                    FileMG.SetSelectFile(newNode.MapModel, true);
                    if (newMap.FileType == MMMapType.File)
                    {
                        NewFileCreated?.Invoke(newNode);
                        return;
                    }
                    _needRenameNode = newNode;
                }), null, false);
            }
        }

        /// <summary>
        /// A folder target (or forceToChild) receives the new node as its last child; any other
        /// target gets it inserted just after itself under the same parent.
        /// </summary>
        public FileTreeNode AddNewNode(MapModel newModel, FileTreeNode targetNode, bool forceToChild = false)
        {
            FileTreeNode parentNode = null;
            bool insert = false;
            int index = 0;
            // Non-short-circuit OR; both operands are boolean, so the result is the same as ||.
            if (targetNode.MapModel.FileType == MMMapType.Folder | forceToChild)
            {
                parentNode = targetNode;
            }
            else
            {
                // Sibling insertion needs the target's parent; the new map lands under that
                // parent.
                parentNode = targetNode.Parent;
                insert = true;
                // Example: target at index 2 inserts the new node at index 3.
                index = parentNode.Children.IndexOf(targetNode) + 1;
            }
            // The parent identifier is stored on the model before the node is built, so it agrees
            // with the node's position.
            newModel.ParentIdentifier = parentNode.MapModel.Identifier;
            // forbidCopy is true for every node created through this method.
            FileTreeNode newNode = LoadFileNode(parentNode, newModel, insert, index, true);
            return newNode;
        }

        /// <summary>
        /// Reorders by creation time; the list is reloaded only when the sync code is unchanged
        /// across the reorder, so results are not applied if a sync started meanwhile.
        /// </summary>
        private void item_Sort_CreateTime_Click(object sender, EventArgs e)
        {
            string syncCodeBefore = FileSyncManager.GetInstance().AutoSyncCode;
            // The workspaces come from the sync manager's rendering list, not from this tree.
            List<WorkSpaceModel> workSpaces = FileSyncManager.GetInstance().GetRenderingWorkspaces();
            // The reordered list is built first; whether to publish it is decided by the sync
            // codes read before and after.
            List<WorkSpaceModel> sortedWorkSpaces = LocalDataLoader.ReorderWorkspacesByCreateTime(workSpaces);
            string syncCodeAfter = FileSyncManager.GetInstance().AutoSyncCode;
            bool needReload = false;
            // Both empty, or both set and equal, counts as unchanged.
            if (string.IsNullOrEmpty(syncCodeBefore) && string.IsNullOrEmpty(syncCodeAfter))
            {
                needReload = true;
            }
            else if (!string.IsNullOrEmpty(syncCodeBefore) && !string.IsNullOrEmpty(syncCodeAfter) && syncCodeBefore.Equals(syncCodeAfter))
            {
                needReload = true;
            }
            if (needReload)
            {
                // false: the open map is not redrawn, because sorting changes only workspace
                // order.
                FileLoadEvent?.Invoke(sortedWorkSpaces, false);
            }
            // The sort type is saved even when the reload was skipped, so the next load uses the
            // chosen order.
            ConfigHelper.UpdateFileListSortType(FileSortType.CreateTime);
        }

        private void item_Sort_ModifyTime_Click(object sender, EventArgs e)
        {
            string syncCodeBefore = FileSyncManager.GetInstance().AutoSyncCode;
            List<WorkSpaceModel> workSpaces = FileSyncManager.GetInstance().GetRenderingWorkspaces();
            // Same flow as the create-time sort, with the modify-time order.
            List<WorkSpaceModel> sortedWorkSpaces = LocalDataLoader.ReorderWorkspaceListByModifyTime(workSpaces);
            string syncCodeAfter = FileSyncManager.GetInstance().AutoSyncCode;
            bool needReload = false;
            if (string.IsNullOrEmpty(syncCodeBefore) && string.IsNullOrEmpty(syncCodeAfter))
            {
                needReload = true;
            }
            else if (!string.IsNullOrEmpty(syncCodeBefore) && !string.IsNullOrEmpty(syncCodeAfter) && syncCodeBefore.Equals(syncCodeAfter))
            {
                needReload = true;
            }
            if (needReload)
            {
                FileLoadEvent?.Invoke(sortedWorkSpaces, false);
            }
            ConfigHelper.UpdateFileListSortType(FileSortType.ModifyTime);
        }

        private void item_Sort_Name_Click(object sender, EventArgs e)
        {
            string syncCodeBefore = FileSyncManager.GetInstance().AutoSyncCode;
            List<WorkSpaceModel> workSpaces = FileSyncManager.GetInstance().GetRenderingWorkspaces();
            // Same flow as the create-time sort, with name order.
            List<WorkSpaceModel> sortedWorkSpaces = LocalDataLoader.ReorderWorkspacesByName(workSpaces);
            string syncCodeAfter = FileSyncManager.GetInstance().AutoSyncCode;
            bool needReload = false;
            if (string.IsNullOrEmpty(syncCodeBefore) && string.IsNullOrEmpty(syncCodeAfter))
            {
                needReload = true;
            }
            else if (!string.IsNullOrEmpty(syncCodeBefore) && !string.IsNullOrEmpty(syncCodeAfter) && syncCodeBefore.Equals(syncCodeAfter))
            {
                needReload = true;
            }
            if (needReload)
            {
                FileLoadEvent?.Invoke(sortedWorkSpaces, false);
            }
            ConfigHelper.UpdateFileListSortType(FileSortType.Name);
        }

        /// <summary>
        /// Copies deep clones with workspace and parent links removed, so pasting can place them
        /// anywhere.
        /// </summary>
        private void item_Copy_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件复制", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode == null)
            {
                return;
            }
            List<MapModel> selectedMaps = GetSelectedMapsWhileRightClick();
            List<MapModel> copyMaps = new List<MapModel>();
            foreach (MapModel map in selectedMaps)
            {
                MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                // Each selected topmost map is copied through the repository before it goes onto
                // the paste board.
                MapModel copyMap = mapRepository.CopyMapModel(map, false);
                // Hyperlinks are rebuilt on the copy; paste does the same again on its own copy of
                // each paste-board map.
                mapRepository.RebuildHyperlinksInMap(copyMap, false);
                copyMap.WorkSpaceIdentifier = null;
                copyMap.WorkSpaceModel = null;
                copyMap.ParentIdentifier = null;
                copyMaps.Add(copyMap);
            }
            if (copyMaps.Any())
            {
                // Nothing is added when no copies were made, so the paste board keeps its earlier
                // contents.
                PasteBoard.DefaultPasteBoard().AddMapModels(copyMaps);
            }
        }

        /// <summary>
        /// Keeps only maps with no ancestor also in the list, so copying or deleting a folder and
        /// its child does not act on the child twice.
        /// </summary>
        private List<MapModel> GetTopmostMaps(List<MapModel> maps)
        {
            List<MapModel> topmostMaps = new List<MapModel>();
            foreach (MapModel map in maps)
            {
                // Example: maps [F, C] where C sits inside F. For F the walk reaches null, so F is
                // kept; for C it meets F in the list and breaks, so C is dropped.
                MapModel parent = map.ParentFileModel;
                for (; parent != null; parent = parent.ParentFileModel)
                {
                    if (maps.Contains(parent))
                    {
                        break;
                    }
                }
                if (parent == null)
                {
                    topmostMaps.Add(map);
                }
            }
            return topmostMaps;
        }

        /// <summary>
        /// Uses the multi-selection only if it contains the right-clicked map; otherwise acts on
        /// that map alone.
        /// </summary>
        private List<MapModel> GetSelectedMapsWhileRightClick()
        {
            List<MapModel> selectedMaps = new List<MapModel>();
            if (_rightClickNode == null)
            {
                return selectedMaps;
            }
            // The manager's current selection is taken as the starting point.
            List<FileTreeNode> selectedNodes = FileMG.GetCurrSelectNode();
            if (selectedNodes != null && selectedNodes.Count > 0)
            {
                selectedMaps = selectedNodes.Select(s => s.MapModel).ToList();
            }
            MapModel rightClickMap = _rightClickNode.MapModel;
            // Example: nodes A and B are selected and C is right-clicked; the list becomes [C]
            // alone.
            if (!selectedMaps.Contains(rightClickMap))
            {
                selectedMaps.Clear();
                selectedMaps.Add(rightClickMap);
            }
            if (selectedMaps.Count > 1)
            {
                selectedMaps = GetTopmostMaps(selectedMaps);
            }
            return selectedMaps;
        }

        /// <summary>
        /// Pastes fresh copies each time, so one paste board can be pasted repeatedly without
        /// duplicate identifiers.
        /// </summary>
        private void item_Paste_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件粘贴", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Run before the transaction so _rightClickNode refers to a node in the full tree, or
            // becomes null when it cannot be found.
            ExitSearchState(ref _rightClickNode);
            DataInstanceManager.DataTransactionChangeAction(new Action(() =>
            {
                MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                // An empty paste board ends the lambda; nothing is selected or saved.
                if (PasteBoard.DefaultPasteBoard().pasteMapModels.Count <= 0)
                {
                    return;
                }
                List<MapModel> pasteMaps = PasteBoard.DefaultPasteBoard().pasteMapModels;
                List<MapModel> newMaps = new List<MapModel>();
                if (_rightClickNode != null)
                {
                    // Each pasted map goes one slot further after the target, keeping the paste
                    // order. Example: target at index 4 gives copies at 5, 6, 7.
                    int offset = 1;
                    foreach (MapModel pasteMap in pasteMaps)
                    {
                        MapModel copyMap = mapRepository.CopyMapModel(pasteMap, false);
                        mapRepository.RebuildHyperlinksInMap(copyMap, false);
                        // The node is built without a parent and attached below, either inside a
                        // folder or next to a file.
                        FileTreeNode newNode = FileMG.LoadTreeNode(null, copyMap, null, -1);
                        // A folder target receives every pasted map as a last child, so paste
                        // order is kept by appending.
                        if (_rightClickNode.MapModel.FileType == MMMapType.Folder)
                        {
                            newNode.AddTo(_rightClickNode, false);
                        }
                        else
                        {
                            FileTreeNode parentNode = _rightClickNode.Parent;
                            // The index is taken from the parent map's ChildFileModels, not from
                            // the tree children.
                            int index = parentNode.MapModel.ChildFileModels.IndexOf(_rightClickNode.MapModel);
                            newNode.InsertTo(parentNode, index + offset, false);
                            offset++;
                        }
                        newMaps.Add(newNode.MapModel);
                    }
                }
                else
                {
                    WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                    // Pasting on blank space makes the first map a new workspace root and nests
                    // the others under it.
                    MapModel firstMap = pasteMaps[0];
                    // Only the copy joins the workspace; the paste-board map itself stays
                    // unchanged for later pastes.
                    firstMap = mapRepository.CopyMapModel(firstMap, false);
                    newMaps.Add(firstMap);
                    WorkSpaceModel workSpace = workSpaceRepository.CreateNewByMap(firstMap);
                    if (pasteMaps.Count > 1)
                    {
                        for (int i = 1; i < pasteMaps.Count; i++)
                        {
                            MapModel subMap = pasteMaps[i];
                            subMap = mapRepository.CopyMapModel(subMap, false);
                            // Each further map is copied and nested under the new workspace root.
                            mapRepository.AddSubModel(subMap, false, workSpace.rootFileModel);
                        }
                    }
                    // The root is expanded so the pasted children are visible at once.
                    workSpace.rootFileModel.Expanded = true;
                    FileTreeNode projectNode = FileMG.LoadTreeNode(null, workSpace.rootFileModel, null, -1);
                    List<FileTreeNode> allNodes = projectNode.GetAllTreeNodes();
                    // Tree nodes are matched by the identifiers of the paste-board maps
                    // themselves, not those of the copies; matched maps are added to newMaps for
                    // selection.
                    foreach (FileTreeNode treeNode in allNodes)
                    {
                        foreach (MapModel pasteMap in pasteMaps)
                        {
                            if (pasteMap.identifier.Equals(treeNode.MapModel.identifier))
                            {
                                newMaps.Add(treeNode.MapModel);
                                break;
                            }
                        }
                    }
                    // Inserted into the tree before the workspace is saved. ScrollToBottom then
                    // brings the new project into view.
                    FileMG.Node_InsertProject(projectNode, null);
                    workSpaceRepository.SaveData(workSpace);
                    treeView.ScrollToBottom();
                }
                if (newMaps.Count > 0)
                {
                    // Selection is delayed briefly and posted back so the tree has generated the
                    // new containers first.
                    Task.Run(() =>
                    {
                        Thread.Sleep(50);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (newMaps.Count > 1)
                            {
                                // Several maps are selected together; a single map goes through
                                // SetSelectFile.
                                FileMG.SetSelectFiles(newMaps, true);
                                return;
                            }
                            FileMG.SetSelectFile(newMaps[0], true);
                        }));
                    });
                }
            }), null, false);
        }

        /// <summary>
        /// Applies to the right-clicked subtree, else to the whole tree or to the search results,
        /// then refreshes the matching view.
        /// </summary>
        private void item_ExpandAllNode_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件全部展开", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            CollapseOrExpendAllNode(true);
        }

        private void item_CollapseAllNode_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件全部收起", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            CollapseOrExpendAllNode(false);
        }

        private void CollapseOrExpendAllNode(bool expend)
        {
            // A right-clicked node limits the action to its own subtree.
            if (_rightClickNode != null)
            {
                _rightClickNode.ExpandAllNode(expend);
            }
            else if (fileDisplayMode == FileDisplayMode.Normal)
            {
                FileMG.ExpandAllNode(expend);
            }
            else
            {
                FileMG.ExpandAllNode(searchedTreeNodes, expend);
            }
            // Refreshes the view that matches the mode: the full data, or only the search results.
            if (fileDisplayMode == FileDisplayMode.Normal)
            {
                FileMG.RefreshData();
                return;
            }
            FileMG.RefreshData(searchedTreeNodes);
        }

        /// <summary>
        /// Timestamps are set before saving so the changed maps are picked up by the next sync.
        /// </summary>
        private void Item_ConvertLabelToNormalNode_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-将所有标注节点转换成普通节点", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode != null)
            {
                List<MapModel> changedMapModels;
                // The node converts labels in its subtree and reports the changed nodes, with the
                // maps that own them through the out parameter.
                List<NodeModel> changedNodeModels = _rightClickNode.ConvertAllLabelToNormalNode(out changedMapModels);
                if (changedNodeModels.Count > 0)
                {
                    // Changed nodes without any owning map count as a data error; nothing is
                    // saved.
                    if (changedMapModels == null || changedMapModels.Count == 0)
                    {
                        MessageBoxUtil.ShowError("转换出错，数据异常", null);
                        return;
                    }
                    foreach (MapModel map in changedMapModels)
                    {
                        // Each map gets its own timestamp from SetHighModifyPriority, which marks
                        // it for the next sync.
                        string timeStamp = Common.Utils.GetCurrentTimeStamp();
                        map.SetHighModifyPriority(timeStamp);
                    }
                    // Nodes and maps are written together in one transaction call.
                    DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                    {
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                        nodeRepository.SaveToDatabase(changedNodeModels, null);
                        MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                        mapRepository.SaveToDatabase(changedMapModels, null);
                    }), null, false);
                    // The open map is re-rendered to show the change; otherwise just a message is
                    // shown.
                    if (FileMG.RenderingMap != null && changedMapModels.Contains(FileMG.RenderingMap))
                    {
                        RerenderMap?.Invoke("转换完成");
                        return;
                    }
                    MMMessageBox.Show("转换完成");
                }
            }
        }

        private void Item_ReConvertNormalNodeToLabel_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-恢复转换成普通节点的标注节点", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode != null)
            {
                List<MapModel> changedMapModels;
                // Same flow as the label conversion, with the rollback of an earlier conversion.
                List<NodeModel> changedNodeModels = _rightClickNode.RollBackLabelToNormalNodeConvert(out changedMapModels);
                if (changedNodeModels.Count > 0)
                {
                    if (changedMapModels == null || changedMapModels.Count == 0)
                    {
                        MessageBoxUtil.ShowError("恢复出错，数据异常", null);
                        return;
                    }
                    foreach (MapModel map in changedMapModels)
                    {
                        string timeStamp = Common.Utils.GetCurrentTimeStamp();
                        map.SetHighModifyPriority(timeStamp);
                    }
                    DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                    {
                        NodeRepository nodeRepository = new NodeRepository(DatabaseType.SQLite);
                        nodeRepository.SaveToDatabase(changedNodeModels, null);
                        MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                        mapRepository.SaveToDatabase(changedMapModels, null);
                    }), null, false);
                    // The open map is redrawn when affected; otherwise only a message appears.
                    if (FileMG.RenderingMap != null && changedMapModels.Contains(FileMG.RenderingMap))
                    {
                        RerenderMap?.Invoke("恢复完成");
                        return;
                    }
                    MMMessageBox.Show("恢复完成");
                }
            }
        }

        private void item_ImportFile_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-导入文件", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // The WinForms dialog is disposed when the block ends; only .mindnet files are
            // offered.
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "幂宝文件(*.mindnet)|*.mindnet";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // ImportFile does the unzip, the duplicate check and the save.
                    ImportFile(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Unzips and imports a .mindnet file beside the right-clicked node or as a new workspace;
        /// the same id already present asks whether to import again or open it.
        /// </summary>
        public void ImportFile(string filePath)
        {
            // An empty path imports nothing and shows no window.
            if (filePath.Length > 0)
            {
                bool isImport = false;
                // Shared between this thread and the callbacks. It stops a loading dialog from
                // opening once the work it covers has finished.
                bool needShowLoadingHud = true;
                ImportLoadingWindow loadingWindow = new ImportLoadingWindow();
                // The callback arrives on a worker thread from GetExportModelFromFile; every UI
                // step is marshalled through the dispatcher.
                GetExportModelFromFile(filePath, new UnzipMindNetFileCallback((success, mapExModel) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (!success)
                        {
                            if (loadingWindow != null)
                            {
                                loadingWindow.Close();
                            }
                            MessageBoxUtil.ShowError("文件导入失败", null);
                            return;
                        }
                        if (mapExModel != null)
                        {
                            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
                            // The duplicate check uses the identifier stored in the exported file.
                            FileTreeNode existNode = FileMG.GetTreeNode(mapExModel.identifier);
                            if (existNode != null)
                            {
                                if (loadingWindow != null)
                                {
                                    loadingWindow.Close();
                                }
                                // OK/Yes means continue importing; anything else opens the
                                // existing file.
                                MessageBoxResult result = MessageBoxUtil.ShowQuestion("检测到本地已有相同文件，是否继续导入？", null, "打开已有文件", "继续导入");
                                if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                                {
                                    isImport = true;
                                    needShowLoadingHud = true;
                                }
                            }
                            else
                            {
                                isImport = true;
                            }
                            // Visible only while the unzip dialog is still open, in which case its
                            // title changes to the saving message.
                            if (loadingWindow.IsVisible)
                            {
                                loadingWindow.SetTitle("正在保存，请稍候...");
                            }
                            if (isImport)
                            {
                                // The target must be resolved in the full tree before the import
                                // is attached to it.
                                ExitSearchState(ref _rightClickNode);
                                // Building and saving the import runs off the UI thread; tree
                                // changes are marshalled back.
                                Task.Run(() =>
                                {
                                    DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                                    {
                                        // ToModel converts the export model, and images are read
                                        // from the temp unzip folder, so this must finish before
                                        // another import clears that folder.
                                        MapModel newMap = BusinessToExportExtension.ToModel(mapExModel);
                                        mapRepository.LoadAllImageForContentImageNode(newMap, ZipPath.tempFilePath);
                                        // A repository copy of the imported map is what gets saved
                                        // and shown.
                                        newMap = mapRepository.CopyMapModel(newMap, false);
                                        mapRepository.RebuildHyperlinksInMap(newMap, false);
                                        // Re-checks the node is still in the tree, since it may
                                        // have been removed while unzipping.
                                        if (_rightClickNode != null && FileMG.ContainedNode(_rightClickNode))
                                        {
                                            newMap.SaveImage();
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                // AddNewNode places the map beside or inside the
                                                // target, and the save happens on the UI thread
                                                // after the node exists.
                                                FileTreeNode newNode = AddNewNode(newMap, _rightClickNode, false);
                                                mapRepository.SaveData(newMap);
                                                if (loadingWindow != null)
                                                {
                                                    loadingWindow.Close();
                                                }
                                                FileMG.SetSelectFile(newNode.MapModel, true);
                                            }));
                                        }
                                        else
                                        {
                                            WorkSpaceRepository workSpaceRepository = new WorkSpaceRepository(DatabaseType.SQLite);
                                            // With no usable target, the import becomes a new
                                            // workspace that is saved on the worker thread before
                                            // its node is built on the UI thread.
                                            WorkSpaceModel workspace = workSpaceRepository.CreateNewByMap(newMap);
                                            workSpaceRepository.SaveData(workspace);
                                            workspace.SaveImage();
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                FileTreeNode projectNode = FileMG.LoadTreeNode(null, workspace.rootFileModel, null, -1);
                                                FileMG.Node_InsertProject(projectNode, null);
                                                if (loadingWindow != null)
                                                {
                                                    loadingWindow.Close();
                                                }
                                                FileMG.SetSelectFile(projectNode.MapModel, true);
                                            }));
                                        }
                                        // Set after the marshalled UI work has returned, so a
                                        // dialog opened later is skipped.
                                        needShowLoadingHud = false;
                                    }), null, false);
                                });
                                // A second loading dialog covers the saving step when the worker
                                // has not finished yet.
                                if (needShowLoadingHud)
                                {
                                    needShowLoadingHud = false;
                                    loadingWindow = new ImportLoadingWindow();
                                    loadingWindow.SetTitle("正在保存，请稍候...");
                                    loadingWindow.ShowDialog();
                                    return;
                                }
                            }
                            else
                            {
                                // Reached when the user chose to open the existing file: it is
                                // selected instead of imported.
                                if (existNode != null)
                                {
                                    if (loadingWindow != null)
                                    {
                                        loadingWindow.Close();
                                    }
                                    FileMG.SetSelectFile(existNode.MapModel, true);
                                    return;
                                }
                                if (loadingWindow != null)
                                {
                                    loadingWindow.Close();
                                }
                                // No existing node and no import: the user is told the import
                                // failed.
                                MessageBoxUtil.ShowError("导入文件失败", null);
                            }
                        }
                    }));
                }));
                // Shown only if the unzip callback has not already run; it blocks until a callback
                // closes it.
                if (needShowLoadingHud)
                {
                    // Set to false before ShowDialog, so a callback that arrives during the dialog
                    // does not try to open another one.
                    needShowLoadingHud = false;
                    loadingWindow.SetTitle("正在解压文件，请稍候...");
                    loadingWindow.ShowDialog();
                }
            }
        }

        private void item_ExportFile_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-导出文件", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode == null)
            {
                return;
            }
            MapModel mapModel = _rightClickNode.MapModel;
            // Export is handed to WPFMindControls.Map.MindMapUtils with the right-clicked map.
            WPFMindControls.Map.MindMapUtils.ExportFile(mapModel, null, true);
        }

        /// <summary>
        /// Unzips into the shared temp folder, cleared first so leftover files from an earlier
        /// import are not read.
        /// </summary>
        private void GetExportModelFromFile(string path, UnzipMindNetFileCallback callback)
        {
            Task.Run(() =>
            {
                // Runs on a worker thread; the callback is invoked from there.
                if (string.IsNullOrEmpty(path))
                {
                    // An empty path reports success with no model, which the caller treats as
                    // nothing to import.
                    callback?.Invoke(true, null);
                    return;
                }
                try
                {
                    string tempPath = ZipPath.tempFilePath;
                    if (Directory.Exists(tempPath))
                    {
                        // The folder is deleted with all its contents before unzipping, so only
                        // this archive's files are read.
                        Directory.Delete(tempPath, true);
                    }
                    // The list of extracted files decides which ones are parsed.
                    List<string> files = ZipHelper.GetInstance().UnZip(path, tempPath);
                    // Example: "Plan.mindnet" gives "Plan", which becomes the imported map's name.
                    string fileName = Path.GetFileNameWithoutExtension(path);
                    bool called = false;
                    foreach (string file in files)
                    {
                        // Every unzipped file whose path contains "json" is parsed; each parsed
                        // one fires the callback, so archives with several matches import several
                        // times.
                        if (file.Contains("json"))
                        {
                            StreamReader reader = new StreamReader(file, Encoding.UTF8);
                            string json = reader.ReadToEnd();
                            // An empty file is skipped and leaves called unset, so the fallback
                            // below reports failure if nothing else matched.
                            if (json.Length > 0)
                            {
                                try
                                {
                                    MMMapExportModel exportModel = JsonConvert.DeserializeObject<MMMapExportModel>(json);
                                    if (exportModel != null)
                                    {
                                        // The imported map takes the archive file name as its
                                        // name.
                                        if (!string.IsNullOrEmpty(fileName))
                                        {
                                            exportModel.name = fileName;
                                        }
                                        reader.Dispose();
                                        called = true;
                                        callback?.Invoke(true, exportModel);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Error, ex);
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                                    // A parse error still counts as a call, so the failure
                                    // fallback after the loop does not fire a second time.
                                    called = true;
                                    callback?.Invoke(false, null);
                                }
                                finally
                                {
                                    reader.Dispose();
                                }
                            }
                        }
                    }
                    // Reports failure when no candidate file produced a callback.
                    if (!called)
                    {
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception ex)
                {
                    TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    // Failures in unzipping or reading are published and reported as failure with
                    // no model.
                    callback?.Invoke(false, null);
                }
            });
        }

        private void item_UploadFile_Click(object sender, EventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-上传到云端", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            if (_rightClickNode == null)
            {
                return;
            }
            // Upload needs a map with a workspace; it acts on the whole workspace of the clicked
            // map.
            MapModel mapModel = _rightClickNode.MapModel;
            if (mapModel == null || mapModel.WorkSpaceModel == null)
            {
                return;
            }
            User user = User.Instance;
            // With a token the upload starts at once; otherwise the login panel opens and retries
            // after a successful login.
            if (user != null && !string.IsNullOrEmpty(User.Instance.token))
            {
                UploadSelectedWorkspaces(mapModel.WorkSpaceModel, new List<MapModel>() { mapModel }, null);
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UserLoginWindow loginWindow = new UserLoginWindow();
                loginWindow.ShowLoginPanel(new Action(() =>
                {
                    User loginUser = User.Instance;
                    if (loginUser != null && !string.IsNullOrEmpty(loginUser.token))
                    {
                        UploadSelectedWorkspaces(mapModel.WorkSpaceModel, new List<MapModel>() { mapModel }, null);
                    }
                }));
            }));
        }

        /// <summary>
        /// Runs a full sync first, then uploads the node and its descendants to the chosen
        /// knowledge directory, waiting for any running sync or unresolved conflict.
        /// </summary>
        private void item_UploadFileToKnowledgeLib_Click(object sender, EventArgs e)
        {
            TrackedMessage trackedMessage = new TrackedMessage("用户事件-左侧列表-上传到知识库", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            // Captured by the lambdas below and set later by the picker's callback.
            string directoryName = "";
            if (_rightClickNode == null)
            {
                return;
            }
            MapModel mapModel = _rightClickNode.MapModel;
            // Kept in a local, because _rightClickNode can change before the upload finishes.
            FileTreeNode treeNode = _rightClickNode;
            if (mapModel == null || mapModel.WorkSpaceModel == null)
            {
                return;
            }
            List<MapModel> mapModels = null;
            User user = User.Instance;
            // Created before the directory request so the background task can fill it or close it.
            KnowledgeLibDirectoryPickWindow knowledgeLibDirectoryPickWindow = new KnowledgeLibDirectoryPickWindow();

            Action syncAndUpload = () =>
            {
                List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();
                try
                {
                    // The node's map together with all its descendants.
                    mapModels = mapModel.GetAllMapModel();
                    // Sync marks show on the tree nodes of those maps until a callback hides them.
                    needSyncTreeNodes = loadSyncMark(mapModels);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncingFileStatusEvent>().Publish(200);
                    // Unlike item_AutoSync_Click, this sync is not flagged as a hand sync; the
                    // knowledge upload reports through directoryName instead.
                    FileSyncManager.GetInstance().IsHandSyncing = false;
                    FileSyncManager.GetInstance().AutoSyncFileList(new FileSyncManager.SyncSucceedCallback(succeedResult =>
                    {
                        try
                        {
                            SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // Reload only when the sync returned workspaces and asked for a
                                // list reload.
                                if (succeedResult.WorkSpaceModels.Count > 0 && succeedResult.NeedReloadLocalFileList)
                                {
                                    FileLoadEvent.Invoke(succeedResult.WorkSpaceModels, succeedResult.NeedReRenderMap);
                                }
                                if (succeedResult.NeedReloadLocalRecycleFileList)
                                {
                                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Publish(true);
                                }
                            }));
                            // Prefers the freshly synced copy of the map from the sync result so
                            // uploaded content matches the cloud.
                            bool found = false;
                            if (succeedResult.NeedUploadKnowledgeLibMaps != null && succeedResult.NeedUploadKnowledgeLibMaps.Count > 0)
                            {
                                foreach (MapModel map in succeedResult.NeedUploadKnowledgeLibMaps)
                                {
                                    if (map.Identifier.Equals(mapModel.Identifier))
                                    {
                                        found = true;
                                        // The synced copy replaces the earlier list with that map
                                        // and its descendants.
                                        mapModels = map.GetAllMapModel();
                                    }
                                }
                            }
                            if (!found)
                            {
                                mapModels = mapModel.GetAllMapModel();
                            }
                            // Retries earlier failed knowledge uploads in the same pass,
                            // deduplicated by identifier.
                            List<KnowledgeUploadTool.KnowledgeUpdateModel> failedModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                            if (failedModels != null && failedModels.Any())
                            {
                                List<string> faildKnowledgeIds = new List<string>();
                                failedModels.ForEach(model =>
                                {
                                    if (model != null)
                                    {
                                        faildKnowledgeIds.Add(model.Identifier);
                                    }
                                });
                                mapModels.AddRange(FileSyncManager.GetInstance().GetRenderingMaps(faildKnowledgeIds));
                                mapModels = mapModels.Distinct(new MapComparer()).ToList();
                            }
                            // A non-empty directoryName makes UploadToKnowledge treat the upload
                            // as a hand sync and show result messages.
                            UploadToKnowledge(mapModels, treeNode, directoryName, false);
                        }
                        catch (Exception ex)
                        {
                            trackedMessage = new TrackedMessage("上传失败", MessageType.Error, ex, false);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                            // On failure the auto-sync flag is cleared and a failed state
                            // published, so later syncs and the waiting loop can go on.
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                            FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.DataSyncFail);
                            SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                            SendSyncStatus("上传失败!", TaskStatusCode.Exception, true);
                        }
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            if (succeedResult.NeedReloadLocalRecycleFileList)
                            {
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Publish(true);
                            }
                        }));
                    }), new FileSyncManager.SyncFailedCallback(failedResult =>
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Sync failure hides the marks and reports the sync status code.
                            SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                            SendSyncStatus("上传失败!", failedResult.TaskStatusCode, true);
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                            FileSyncManager.GetInstance().PublishSyncState(failedResult.TaskStatusCode);
                        }));
                    }), new FileSyncInfo());
                }
                catch (Exception ex)
                {
                    trackedMessage = new TrackedMessage("上传失败", MessageType.Error, ex, false);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                    FileSyncManager.GetInstance().IsAutoSyncing = false;
                    FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Exception);
                    SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                    SendSyncStatus("上传失败!", TaskStatusCode.Exception, true);
                }
            };

            // Polls every 60 ms on a worker thread until auto sync ends and conflicts are
            // resolved; the notice is shown at most once.
            Action waitAndUpload = () =>
            {
                // Each notice is shown at most once in total, because both loops share this flag.
                bool waiting = false;
                while (FileSyncManager.GetInstance().IsAutoSyncing)
                {
                    if (!waiting)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            MMMessageBox.Show("当前正在自动同步，将在同步完成后自动上传知识库");
                        }));
                        waiting = true;
                    }
                    Thread.Sleep(60);
                }
                while (FileSyncManager.GetInstance().IsConflictExist)
                {
                    if (!waiting)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            MMMessageBox.Show("当前存在未解决的文件冲突，将在冲突解决后自动上传知识库");
                        }));
                        waiting = true;
                    }
                    Thread.Sleep(60);
                }
                // Invoke blocks until the start notice has been shown, before the upload begins.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (waiting)
                    {
                        MMMessageBox.Show("开始知识库上传");
                    }
                }));
                // Runs on this same worker thread after both waits have ended.
                syncAndUpload();
            };

            try
            {
                // Checks the token through User.Instance; user is the same instance read earlier.
                if (user != null && !string.IsNullOrEmpty(User.Instance.token))
                {
                    // Picking a directory starts the wait-and-upload on a worker thread.
                    knowledgeLibDirectoryPickWindow.OnUploadDirectory = new KnowledgeLibDirectoryPickWindow.UploadDirectory(name =>
                    {
                        // The directory name is stored before the wait starts; the wait and the
                        // upload run on a worker.
                        directoryName = name;
                        Task.Run(waitAndUpload);
                    });
                    // Directories are requested in the background while the picker is shown as a
                    // modal dialog below.
                    Task.Run(() =>
                    {
                        try
                        {
                            string state = "";
                            // state comes back through ref: "200" with a list is needed to fill
                            // the picker, and GetKnowledgeLibDirectory sets "500" when the request
                            // throws.
                            List<string> directory = GetKnowledgeLibDirectory(user, ref state);
                            // The directory list is shown only if the picker is still open; a
                            // failed request closes it.
                            if (state == "200" && directory != null && directory.Count > 0)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (knowledgeLibDirectoryPickWindow.Visibility == Visibility.Visible)
                                    {
                                        knowledgeLibDirectoryPickWindow.ShowDirectory(directory);
                                    }
                                }));
                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    knowledgeLibDirectoryPickWindow.CloseAsync();
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                knowledgeLibDirectoryPickWindow.CloseAsync();
                            }));
                            trackedMessage = new TrackedMessage("上传知识库出错！", MessageType.Error, ex);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                        }
                    });
                    // Blocks until the picker closes, either by the user or through CloseAsync
                    // from the background task.
                    knowledgeLibDirectoryPickWindow.ShowDialog();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        UserLoginWindow loginWindow = new UserLoginWindow();
                        loginWindow.ShowLoginPanel(new Action(() =>
                        {
                            User loginUser = User.Instance;
                            if (loginUser != null && !string.IsNullOrEmpty(loginUser.token))
                            {
                                // The captured node is restored first, so the retry acts on the
                                // node that was originally right-clicked.
                                _rightClickNode = treeNode;
                                item_UploadFileToKnowledgeLib_Click(sender, e);
                            }
                        }));
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any exception closes the picker and shows a generic error.
                knowledgeLibDirectoryPickWindow.CloseAsync();
                HandyControl.Controls.MessageBox.Show("发生未知错误", null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                trackedMessage = new TrackedMessage("上传知识库错误！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            }
        }

        /// <summary>
        /// Sets the knowledge mark on the node and, recursively, on every non-null child.
        /// </summary>
        private void SetNodeKnowledgeMark(FileTreeNode knowledgeNode, Visibility visibility)
        {
            if (knowledgeNode != null)
            {
                knowledgeNode.IsKnowledge = visibility;
                if (knowledgeNode.Children.Count != 0)
                {
                    foreach (FileTreeNode child in knowledgeNode.Children)
                    {
                        if (child != null)
                        {
                            SetNodeKnowledgeMark(child, visibility);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads the File maps among knowledgeMapModels. Default account uses the default
        /// directory, null directoryName reuses each map's recorded directory, otherwise the picked
        /// directory is used. Always clears IsAutoSyncing when done.
        /// </summary>
        private void UploadToKnowledge(List<MapModel> knowledgeMapModels, FileTreeNode treeNode, string directoryName = null, bool syncByHand = false)
        {
            // With knowledge sync disabled, the sync is ended; success is published only for a
            // hand sync.
            if (!TeacherDataMgr.DefaultTeacherData().KnowledgeSyncEnable)
            {
                FileSyncManager.GetInstance().IsAutoSyncing = false;
                if (FileSyncManager.GetInstance().IsHandSyncing | syncByHand)
                {
                    FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Success);
                }
                return;
            }
            // Only File maps are uploaded; folders in the input are left out.
            List<MapModel> needUploadKnowledges = knowledgeMapModels.FindAll(p => p.FileType == MMMapType.File);
            // A picked directory or a manual sync means the user waits for result messages.
            bool handSync = !string.IsNullOrEmpty(directoryName);
            handSync = handSync | syncByHand;
            // Nothing to upload: result messages are shown only for a hand sync.
            if (needUploadKnowledges.Count <= 0)
            {
                if (handSync)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        string result = "知识库上传成功！";
                        // The message tells apart an empty input from one holding only folders.
                        if (knowledgeMapModels.Count <= 0)
                        {
                            result = "无任何需要上传到知识库的内容!";
                        }
                        SendSyncStatus(result, TaskStatusCode.Success, handSync);
                    }));
                }
                FileSyncManager.GetInstance().IsAutoSyncing = false;
                return;
            }
            // Filled by the chosen branch below and read later by the callbacks that capture it.
            List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();

            // Callback for the shared default account.
            Action<bool, List<KnowledgeUploadModel>> onDefaultDirectoryUploaded = (success, uploadModels) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                }));
                if (success)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                        {
                            FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Success);
                        }
                        // Clears failed records for the reported uploads, whether the upload
                        // succeeded or failed.
                        clearFailedMapRecord(uploadModels);
                    }));
                    return;
                }
                this.Dispatcher.Invoke(new Action(() =>
                {
                    SendSyncStatus("知识库同步失败!", TaskStatusCode.DataSyncFail, handSync);
                    if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                    {
                        FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.DataSyncFail);
                    }
                    clearFailedMapRecord(uploadModels);
                }));
            };

            // Callback for automatic uploads grouped by recorded directory.
            Action<bool, List<KnowledgeUploadModel>> onRecordedDirectoryUploaded = (success, uploadModels) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    clearFailedMapRecord(uploadModels);
                }));
                if (success)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                        {
                            FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Success);
                        }
                    }));
                    return;
                }
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                    {
                        FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.DataSyncFail);
                    }
                    // Failure here is only published and logged; no message box is shown, since
                    // showMessage is false.
                    SendSyncStatus("知识库同步失败!", TaskStatusCode.DataSyncFail, false);
                    Logger.LogWarn("同步到知识库发生错误", null);
                }));
                if (uploadModels != null && uploadModels.Count > 0)
                {
                    uploadModels.ForEach(model =>
                    {
                        // Maps whose upload reported back are dropped; the rest are raised to High
                        // so a later sync retries them.
                        knowledgeMapModels.RemoveAll(p => p.Identifier.Equals(model.Identifier));
                    });
                }
                if (knowledgeMapModels != null && knowledgeMapModels.Count > 0)
                {
                    foreach (MapModel map in knowledgeMapModels)
                    {
                        if (map != null)
                        {
                            map.ModifyPriority = ModifyPriority.High;
                            map.FileModifyPriority = ModifyPriority.High;
                            map.ModifyTime = SyncUtils.GetCurrentTimeStamp();
                        }
                    }
                }
            };

            // Callback for an upload to a directory picked by the user.
            Action<bool, List<KnowledgeUploadModel>> onPickedDirectoryUploaded = (success, uploadModels) =>
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    clearFailedMapRecord(uploadModels);
                }));
                if (success)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        SendSyncStatus("知识库同步完成!", TaskStatusCode.Success, true);
                    }));
                    // Records map identifier to directory pairs for the maps just uploaded.
                    Dictionary<string, string> knowledgeMapIds = new Dictionary<string, string>();
                    if (knowledgeMapModels.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            foreach (MapModel map in knowledgeMapModels)
                            {
                                knowledgeMapIds.Add(map.Identifier, directoryName);
                            }
                        }
                        else
                        {
                            // Reached when an empty but non-null directory name got into the
                            // picked-directory branch.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                HandyControl.Controls.MessageBox.Show("知识库目录不合法！", null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                            }));
                        }
                        List<MapModel> allKnowledgeMaps = new List<MapModel>();
                        // Merges the uploaded maps into the manager's knowledge list.
                        allKnowledgeMaps.AddRange(FileMG.KnowledgeMapModels);
                        allKnowledgeMaps.AddRange(knowledgeMapModels);
                        // Distinct here uses reference equality, unlike the MapComparer used
                        // elsewhere.
                        FileMG.KnowledgeMapModels = allKnowledgeMaps.Distinct().ToList();
                        // Stores the pairs so later automatic uploads find each map's directory.
                        KnowledgeUploadTool.ShareTool().AddknowledgeMapID2Local(knowledgeMapIds);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (treeNode != null)
                            {
                                // Shows the knowledge mark on the uploaded subtree, if a node was
                                // given.
                                SetNodeKnowledgeMark(treeNode, Visibility.Visible);
                            }
                        }));
                        return;
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        SendSyncStatus("知识库同步失败!", TaskStatusCode.DataSyncFail, true);
                    }));
                }
            };

            // The whole upload runs on a worker thread, and every callback marshals its UI work
            // back.
            Task.Run(() =>
            {
                try
                {
                    // The shared account always uses the default directory, replacing any
                    // directory that was picked.
                    if (User.Instance.Email == User.ShareEmail)
                    {
                        directoryName = KnowledgeUploadTool.DefultKnowledgeDirectory;
                        needSyncTreeNodes = loadSyncMark(knowledgeMapModels);
                        KnowledgeUploadMg.GetInstance().UploadMapModels2CloudKnowledgeLib(directoryName, "", needUploadKnowledges, new KnowledgeUploadMg.KnowledgeUploadEvent((success, results) =>
                        {
                            onDefaultDirectoryUploaded(success, results);
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                        }));
                        return;
                    }
                    // No directory means an automatic upload: maps are grouped by the directory
                    // recorded when first uploaded, and unrecorded maps are skipped.
                    if (directoryName == null)
                    {
                        List<KnowledgeUploadModel> uploadModels = new List<KnowledgeUploadModel>();
                        Dictionary<string, string> knowledgeMapIds = KnowledgeUploadTool.ShareTool().GetKnowledgeMapIDList();
                        if (knowledgeMapIds.Count > 0)
                        {
                            // Groups the recorded maps by directory so each upload model carries
                            // its own directory.
                            IEnumerable<IGrouping<string, KeyValuePair<string, string>>> directoryGroups = knowledgeMapIds.GroupBy(p => p.Value);
                            foreach (IGrouping<string, KeyValuePair<string, string>> group in directoryGroups)
                            {
                                // directoryName is overwritten for each group; after the loop it
                                // holds the last group's directory.
                                directoryName = group.Key;
                                List<KeyValuePair<string, string>> items = group.ToList();
                                if (items.Count > 0)
                                {
                                    foreach (KeyValuePair<string, string> item in items)
                                    {
                                        // Only File maps from the input list that have a recorded
                                        // directory join the upload.
                                        MapModel map = knowledgeMapModels.Find(p => p.Identifier.Equals(item.Key) && p.FileType == MMMapType.File);
                                        if (map != null)
                                        {
                                            KnowledgeUploadModel uploadModel = new KnowledgeUploadModel(map, directoryName, "");
                                            uploadModels.Add(uploadModel);
                                        }
                                    }
                                }
                            }
                            // No matches: the sync is ended, and success is published for a hand
                            // sync.
                            if (uploadModels.Count <= 0)
                            {
                                if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                                {
                                    FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Success);
                                }
                                FileSyncManager.GetInstance().IsAutoSyncing = false;
                                return;
                            }
                            needSyncTreeNodes = loadSyncMark(knowledgeMapModels);
                            // The list overload uploads each model to its own directory.
                            KnowledgeUploadMg.GetInstance().UploadMapModels2CloudKnowledgeLib(uploadModels, new KnowledgeUploadMg.KnowledgeUploadEvent((success, results) =>
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                                }));
                                onRecordedDirectoryUploaded(success, results);
                                FileSyncManager.GetInstance().IsAutoSyncing = false;
                            }));
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // With no recorded ids this branch publishes success with no
                                // message box and logs a warning.
                                SendSyncStatus("知识库同步成功!", TaskStatusCode.Success, false);
                            }));
                            Logger.Log("知识库同步失败！-- 失败原因：当前账户允许同步，但非幂宝默认账户，且未指定同步目录，未从本地找到知识库id列表。", MessageType.Warning, null);
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                            return;
                        }
                    }
                    else
                    {
                        // A picked directory: all File maps go to that one directory.
                        needSyncTreeNodes = loadSyncMark(knowledgeMapModels);
                        KnowledgeUploadMg.GetInstance().UploadMapModels2CloudKnowledgeLib(directoryName, "", needUploadKnowledges, new KnowledgeUploadMg.KnowledgeUploadEvent((success, results) =>
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                            }));
                            onPickedDirectoryUploaded(success, results);
                            FileSyncManager.GetInstance().IsAutoSyncing = false;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    TrackedMessage message = new TrackedMessage("同步到知识库发生错误", MessageType.Error, ex, false);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    // Exception details are shown to the user only for a hand sync; the auto-sync
                    // flag is cleared in either case.
                    if (FileSyncManager.GetInstance().IsHandSyncing | handSync)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            SendSyncStatus("同步到知识库发生错误!", TaskStatusCode.Exception, true);
                            SetSyncMark(needSyncTreeNodes, Visibility.Collapsed);
                        }));
                    }
                    FileSyncManager.GetInstance().IsAutoSyncing = false;
                }
            });
        }

        public void HandleConflictFile(FileSyncConflictHandleType conflictHandleType)
        {
            switch (conflictHandleType)
            {
                case FileSyncConflictHandleType.None:
                    break;
                case FileSyncConflictHandleType.UseLocal:
                    break;
                case FileSyncConflictHandleType.UseCloud:
                    break;
            }
        }

        /// <summary>
        /// Removes successfully uploaded maps from the failed-upload record and clears their modify
        /// state.
        /// </summary>
        private void clearFailedMapRecord(List<MapModel> uploadedMaps)
        {
            // Nothing to clear when no upload was reported.
            if (uploadedMaps == null || uploadedMaps.Count == 0)
            {
                return;
            }
            try
            {
                // Reads the stored list of failed knowledge uploads.
                List<KnowledgeUploadTool.KnowledgeUpdateModel> failedModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                if (failedModels != null && failedModels.Any())
                {
                    List<MapModel> needClearModifyMaps = new List<MapModel>();
                    // Example: failed records [A, B] with uploaded maps [B, C] mark only B for
                    // clearing.
                    failedModels.ForEach(model =>
                    {
                        foreach (MapModel uploadedMap in uploadedMaps)
                        {
                            if (model != null && !string.IsNullOrEmpty(model.Identifier) && model.Identifier.Equals(uploadedMap.Identifier))
                            {
                                needClearModifyMaps.Add(uploadedMap);
                            }
                        }
                    });
                    if (needClearModifyMaps != null && needClearModifyMaps.Any())
                    {
                        needClearModifyMaps.ForEach(map =>
                        {
                            if (map != null)
                            {
                                // Clearing the modify state keeps the map from being treated as
                                // changed again by the next sync.
                                map.ModifyTime = null;
                                map.ModifyPriority = ModifyPriority.None;
                                map.FileModifyPriority = ModifyPriority.None;
                            }
                        });
                    }
                    foreach (MapModel map in needClearModifyMaps)
                    {
                        failedModels.RemoveAll(p => p.Identifier.Equals(map.Identifier));
                    }
                }
                // The record is written back whether or not anything was removed.
                KnowledgeUploadTool.ShareTool().UpdateFailedKnowledgeRecord(failedModels, User.ShareEmail);
            }
            catch (Exception ex)
            {
                Logger.LogException("清除知识库同步失败文件记录失败", ex);
            }
        }

        /// <summary>
        /// Same as the overload above but only prunes the failed record; map modify state is left
        /// alone.
        /// </summary>
        private void clearFailedMapRecord(List<KnowledgeUploadModel> uploadedMaps)
        {
            if (uploadedMaps == null || uploadedMaps.Count == 0)
            {
                return;
            }
            try
            {
                // Same matching as the overload above, on KnowledgeUploadModel entries.
                List<KnowledgeUploadTool.KnowledgeUpdateModel> failedModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                if (failedModels != null && failedModels.Any())
                {
                    List<KnowledgeUploadModel> needClearModifyMaps = new List<KnowledgeUploadModel>();
                    failedModels.ForEach(model =>
                    {
                        foreach (KnowledgeUploadModel uploadedMap in uploadedMaps)
                        {
                            if (model != null && !string.IsNullOrEmpty(model.Identifier) && model.Identifier.Equals(uploadedMap.Identifier))
                            {
                                needClearModifyMaps.Add(uploadedMap);
                            }
                        }
                    });
                    foreach (KnowledgeUploadModel map in needClearModifyMaps)
                    {
                        failedModels.RemoveAll(p => p.Identifier.Equals(map.Identifier));
                    }
                }
                // Written back here as in the overload above.
                KnowledgeUploadTool.ShareTool().UpdateFailedKnowledgeRecord(failedModels, User.ShareEmail);
            }
            catch (Exception ex)
            {
                Logger.LogException("清除知识库同步失败文件记录失败", ex);
            }
        }

        /// <summary>
        /// Shows the sync mark on each map's tree node and returns those nodes so the caller can
        /// hide the marks later; maps not in the tree are skipped.
        /// </summary>
        private List<FileTreeNode> loadSyncMark(List<MapModel> needSyncModels)
        {
            List<FileTreeNode> needSyncTreeNodes = new List<FileTreeNode>();
            // An empty list returns an empty result without touching any marks.
            if (needSyncModels.Any())
            {
                needSyncModels.ForEach(mapmodel =>
                {
                    if (mapmodel != null)
                    {
                        // Maps without a node in the loaded tree are skipped.
                        FileTreeNode node = FileMG.GetTreeNode(mapmodel.Identifier);
                        if (node != null)
                        {
                            needSyncTreeNodes.Add(node);
                        }
                    }
                });
                // Marks are shown only on the nodes that were found.
                SetSyncMark(needSyncTreeNodes, Visibility.Visible);
            }
            return needSyncTreeNodes;
        }

        /// <summary>
        /// Sets SyncMarkVisible on each given node; a null or empty list does nothing.
        /// </summary>
        public void SetSyncMark(List<FileTreeNode> targetTreeNode, Visibility visible)
        {
            if (targetTreeNode != null && targetTreeNode.Any())
            {
                targetTreeNode.ForEach(node =>
                {
                    node.SyncMarkVisible = visible;
                });
            }
        }

        /// <summary>
        /// Clears the knowledge mark on the node and its whole subtree, locally and in the stored
        /// id list.
        /// </summary>
        private void item_CancelSyncToKnowledge(object sender, EventArgs e)
        {
            // Uses the node that was right-clicked when the menu was built.
            MapModel mapModel = _rightClickNode.MapModel;
            if (mapModel == null || mapModel.WorkSpaceModel == null)
            {
                return;
            }
            SetNodeKnowledgeMark(_rightClickNode, Visibility.Collapsed);
            // The node's map together with every descendant, so the whole subtree loses its
            // knowledge status.
            List<MapModel> allMaps = mapModel.GetAllMapModel();
            List<string> mapIDs = new List<string>();
            if (allMaps.Count > 0)
            {
                foreach (MapModel map in allMaps)
                {
                    mapIDs.Add(map.Identifier);
                }
            }
            // The in-memory knowledge list drops those maps by identifier.
            fileMG.KnowledgeMapModels.RemoveAll(p => mapIDs.Contains(p.Identifier));
            if (mapIDs.Count > 0)
            {
                // The stored identifier list drops those maps as well.
                KnowledgeUploadTool.ShareTool().CancelKnowledgeMarkForMapIDs(mapIDs);
            }
        }

        /// <summary>
        /// After a sync, uploads pending knowledge maps; otherwise ends the sync state here.
        /// </summary>
        private void OnDataSyncSuccessStatusEvent(List<MapModel> needUploadKnowledgeLibMaps)
        {
            if (needUploadKnowledgeLibMaps != null && needUploadKnowledgeLibMaps.Count > 0)
            {
                // A null directory and a null node select the recorded-directory path in
                // UploadToKnowledge.
                UploadToKnowledge(needUploadKnowledgeLibMaps, null, null, FileSyncManager.GetInstance().IsHandSyncing);
                return;
            }
            // Nothing to upload: the sync ends here, and success is published for a hand sync.
            FileSyncManager.GetInstance().IsAutoSyncing = false;
            if (FileSyncManager.GetInstance().IsHandSyncing)
            {
                FileSyncManager.GetInstance().PublishSyncState(TaskStatusCode.Success);
            }
        }

        /// <summary>
        /// Selected items show white text; unselected items get their default color back.
        /// </summary>
        private void TreeView_OnSelecting(object sender, SelectionChangedCancelEventArgs e)
        {
            // Published for every selection change, whether it comes from a click or from code.
            TrackedMessage message = new TrackedMessage("用户事件-左侧列表-文件列表单击打开指定文件", MessageType.UserAction, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            List<FileTreeNode> selectNodes = new List<FileTreeNode>();
            if (e.ItemsToUnSelect != null)
            {
                foreach (object item in e.ItemsToUnSelect)
                {
                    if (item is FileTreeNode)
                    {
                        FileTreeNode node = item as FileTreeNode;
                        // Unselected items get their DefaultFontColor back.
                        node.FontColor = node.DefaultFontColor;
                    }
                }
            }
            if (e.ItemsToSelect != null)
            {
                foreach (object item in e.ItemsToSelect)
                {
                    if (item is FileTreeNode)
                    {
                        FileTreeNode node = item as FileTreeNode;
                        // Colors.White.ToString() gives the string "#FFFFFFFF", which is what
                        // FontColor holds.
                        node.FontColor = Colors.White.ToString();
                        selectNodes.Add(node);
                    }
                }
            }
            // Only the items newly selected in this change are reported.
            SelectionChanged?.Invoke(selectNodes);
        }

        /// <summary>
        /// Uploads one workspace; without a token the login window is shown and the upload retried
        /// after login.
        /// </summary>
        private void UploadSelectedWorkspaces(WorkSpaceModel uploadWorkSpaceModel, List<MapModel> uploadMapModels, UploadCallbackAction callback = null)
        {
            // A null workspace ends the call with no message.
            if (uploadWorkSpaceModel == null)
            {
                return;
            }
            // Shared by the no-token path and by the needLogin reply from the server.
            Action showLogin = () =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UserLoginWindow loginWindow = new UserLoginWindow();
                    loginWindow.ShowLoginPanel(new Action(() =>
                    {
                        User loginUser = User.Instance;
                        if (loginUser != null && !string.IsNullOrEmpty(loginUser.token))
                        {
                            UploadSelectedWorkspaces(uploadWorkSpaceModel, uploadMapModels, callback);
                        }
                    }));
                }));
            };
            // User.Instance is dereferenced without a null check here.
            if (string.IsNullOrEmpty(User.Instance.token))
            {
                showLogin();
                return;
            }
            // Announces that an upload has started before the worker begins.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadingFileStatusEvent>().Publish(true);
            ImportLoadingWindow loadingWindow = new ImportLoadingWindow();
            loadingWindow.SetTitle("正在处理，请稍候...");
            // Shared with the callback so a dialog is not opened once the upload has already
            // called back.
            bool needShowLoadingWindow = true;
            Task.Run(() =>
            {
                try
                {
                    // The callback reports the status code, the updated workspaces, the changed
                    // maps, a needLogin flag and a message.
                    FileHandSyncManager.GetInstance().UploadWorkSpace(new SyncBaseManager.FileSyncCallback((statusCode, tempSpaces, changedMaps, needLogin, errorMessage) =>
                    {
                        needShowLoadingWindow = false;
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (loadingWindow != null && loadingWindow.IsVisible)
                            {
                                loadingWindow.Close();
                            }
                        }));
                        if (statusCode == TaskStatusCode.Success)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (tempSpaces != null && tempSpaces.Count > 0)
                                {
                                    bool needReRenderMap = false;
                                    // The open map is redrawn only when it is among the changed
                                    // maps.
                                    if (changedMaps != null && changedMaps.Count > 0 && FileMG.CurrentMapModel != null)
                                    {
                                        MapModel currentMap = changedMaps.Find(s => s.Identifier.Equals(FileMG.CurrentMapModel.Identifier));
                                        if (currentMap != null)
                                        {
                                            needReRenderMap = true;
                                        }
                                    }
                                    FileLoadEvent.Invoke(tempSpaces, needReRenderMap);
                                }
                                MMMessageBox.Show(errorMessage);
                            }));
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileSuccessStatusEvent>().Publish(true);
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                MMMessageBox.Show(errorMessage);
                            }));
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileErrorStatusEvent>().Publish(true);
                        }
                        // needLogin opens the login panel, which retries the same upload with the
                        // same callback after a successful login.
                        if (needLogin)
                        {
                            showLogin();
                        }
                    }), uploadWorkSpaceModel);
                }
                catch (Exception ex)
                {
                    needShowLoadingWindow = false;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (loadingWindow != null && loadingWindow.IsVisible)
                        {
                            loadingWindow.Close();
                        }
                    }));
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileErrorStatusEvent>().Publish(true);
                    TrackedMessage message = new TrackedMessage("文件上传失败", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            });
            // needShowLoadingWindow keeps the dialog from opening if the upload already called
            // back.
            if (needShowLoadingWindow)
            {
                needShowLoadingWindow = false;
                loadingWindow.ShowDialog();
            }
        }

        public void SendUploadStatus(string result, bool isSuccess, bool showMessage)
        {
            if (isSuccess)
            {
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileSuccessStatusEvent>().Publish(isSuccess);
            }
            else
            {
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileErrorStatusEvent>().Publish(isSuccess);
            }
            if (showMessage)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MMMessageBox.Show(result);
                }));
            }
        }

        /// <summary>
        /// Success publishes a fixed value; failure publishes the status code cast to int.
        /// </summary>
        public void SendSyncStatus(string result, TaskStatusCode statusCode, bool showMessage)
        {
            if (statusCode == TaskStatusCode.Success)
            {
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncSuccessStatusEvent>().Publish(200);
            }
            else
            {
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncFailedStatusEvent>().Publish((int)statusCode);
            }
            if (showMessage)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MMMessageBox.Show(result);
                }));
            }
        }

        /// <summary>
        /// Any exception is turned into state "500" and a null list.
        /// </summary>
        public List<string> GetKnowledgeLibDirectory(User user, ref string state)
        {
            try
            {
                ServerHelp serverHelp = new ServerHelp();
                return serverHelp.RequestKnowledgeLibDirectory(user, ref state);
            }
            catch (Exception)
            {
                state = "500";
                return null;
            }
        }

        /// <summary>
        /// Public entry point: the target comes from the current selection through DefaultNode.
        /// </summary>
        public void NewFile(PageLayoutType filetype = PageLayoutType.Vertical, MMItemType itemType = MMItemType.MindMap)
        {
            FileTreeNode node = DefaultNode();
            CreateFileInTreeView(filetype, node, itemType);
        }

        /// <summary>
        /// Public entry point for a new folder, with the same target rule as NewFile.
        /// </summary>
        public void NewFolder()
        {
            FileTreeNode node = DefaultNode();
            CreateFolderInTreeView(node);
        }

        /// <summary>
        /// With multiple selection the current map is the target; with one, the selected node; with
        /// none, null, which makes a new workspace.
        /// </summary>
        private FileTreeNode DefaultNode()
        {
            // Reads the manager's selection.
            List<FileTreeNode> selectedNodes = FileMG.GetCurrSelectNode();
            FileTreeNode node = null;
            // With several nodes selected, the current map is the target.
            if (selectedNodes.Count > 1 && FileMG.CurrentMapModel != null)
            {
                node = FileMG.GetTreeNode(FileMG.CurrentMapModel.Identifier);
            }
            else if (selectedNodes.Count > 0)
            {
                node = selectedNodes[0];
            }
            else
            {
                return null;
            }
            return node;
        }

        private void SearchBarStyle_SearchStarted(object sender, HandyControl.Data.FunctionEventArgs<string> e)
        {
            // The keyword is passed on through FileSearchEvent; this handler does not search.
            string keyword = e.Info;
            FileSearchEvent?.Invoke(keyword);
        }

        private void ConflictDelBtn_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The button's DataContext is the row's node.
            FileTreeNode node = button.DataContext as FileTreeNode;
            ItemDeleteAndResolveConflict(node);
        }

        /// <summary>
        /// Deletes one side of a conflict pair, then releases the link on the surviving side.
        /// </summary>
        private void ItemDeleteAndResolveConflict(FileTreeNode treeNode)
        {
            MapModel mapModel = treeNode?.MapModel;
            if (mapModel == null)
            {
                return;
            }
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            // Set so ItemDelete acts on this node; its selection rule still applies, so a
            // selection that contains the node deletes the whole selection.
            _rightClickNode = treeNode;
            ItemDelete(new ItemDeleteCallBack(suceess =>
            {
                if (suceess)
                {
                    // This callback runs on the UI thread, inside ItemDelete's dispatcher block.
                    DataInstanceManager.DataTransactionChangeAction(new Action(() =>
                    {
                        if (mapModel.ConflictOriginalFile != null)
                        {
                            MapModel originalFile = mapModel.ConflictOriginalFile;
                            originalFile.ConflictFile = null;
                            originalFile.ConflictFileId = null;
                            mapModel.ConflictOriginalFile = null;
                            originalFile.ModifyPriority = ModifyPriority.High;
                            originalFile.FileModifyPriority = ModifyPriority.High;
                            originalFile.ModifyTime = SyncUtils.GetCurrentTimeStamp();
                            mapRepository.SaveToDatabase(originalFile, null);
                            // A top-level deleted node has its counterpart in FileMG.Nodes;
                            // otherwise the counterpart is looked up among its siblings.
                            if (treeNode.Parent == null)
                            {
                                FileTreeNode originalNode = FileMG.Nodes.Find(p => p.MapModel.Identifier == originalFile.Identifier);
                                originalNode.SetFileTip();
                            }
                            else
                            {
                                FileTreeNode originalNode = treeNode.Parent.Children.FirstOrDefault(p => p.MapModel.Identifier == originalFile.Identifier);
                                originalNode.SetFileTip();
                            }
                        }
                        else if (mapModel.ConflictFile != null)
                        {
                            MapModel conflictFile = mapModel.ConflictFile;
                            conflictFile.ConflictOriginalFile = null;
                            mapModel.ConflictFile = null;
                            mapModel.ConflictFileId = null;
                            conflictFile.ModifyPriority = ModifyPriority.High;
                            conflictFile.FileModifyPriority = ModifyPriority.High;
                            conflictFile.ModifyTime = SyncUtils.GetCurrentTimeStamp();
                            mapRepository.SaveToDatabase(conflictFile, null);
                            mapRepository.UpdateMapsWorkspaceModifyTime(conflictFile, true);
                            // A top-level copy is looked up among the root nodes; otherwise among
                            // the siblings.
                            if (treeNode.Parent == null)
                            {
                                if (FileMG.Nodes != null)
                                {
                                    FileTreeNode conflictNode = FileMG.Nodes.Find(p => p.MapModel.Identifier == conflictFile.Identifier);
                                    if (conflictNode != null)
                                    {
                                        conflictNode.FontColor = conflictNode.DefaultFontColor;
                                        conflictNode.RemoveConflictMark();
                                    }
                                }
                            }
                            else
                            {
                                FileTreeNode conflictNode = treeNode.Parent.Children.FirstOrDefault(p => p.MapModel.Identifier == conflictFile.Identifier);
                                if (conflictNode != null)
                                {
                                    conflictNode.FontColor = conflictNode.DefaultFontColor;
                                    conflictNode.RemoveConflictMark();
                                }
                            }
                        }
                        treeNode.ShowConflictDel = Visibility.Collapsed;
                        treeNode.ShowConflictEdit = Visibility.Collapsed;
                    }), null, false);
                    // Parent marks are updated after the transaction call returns.
                    if (treeNode.Parent != null)
                    {
                        treeNode.SolveParentMark(FileTreeNode.FileMarkState.Conflict);
                    }
                }
            }));
        }

        /// <summary>
        /// Keeps the conflicting copy as a separate file: unlinks it from the original, appends
        /// "(1)" to its name and opens inline rename.
        /// </summary>
        private void ConflictEditBtn_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            FileTreeNode node = button.DataContext as FileTreeNode;
            MapModel mapModel = node.MapModel;
            MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
            // Only a conflict copy, which points to an original, can be kept; otherwise the click
            // does nothing.
            MapModel originalFile = mapModel.ConflictOriginalFile;
            if (originalFile == null)
            {
                return;
            }
            // The link is removed on both sides, and the original is raised to High so the next
            // sync uploads it.
            originalFile.ConflictFile = null;
            originalFile.ConflictFileId = null;
            mapModel.ConflictOriginalFile = null;
            originalFile.FileModifyPriority = ModifyPriority.High;
            originalFile.ModifyPriority = ModifyPriority.High;
            originalFile.ModifyTime = Common.Utils.GetCurrentTimeStamp();
            mapRepository.SaveToDatabase(originalFile, null);
            TreeViewExItem item = treeView.GetTreeViewItemFor(node);
            // Example: "Plan" becomes "Plan(1)" in the editor. If the user confirms it, the header
            // differs from MapModel.Name and ItemEndEdting saves the new name.
            node.Name = item.Header.ToString() + "(1)";
            treeView.EditItem(item);
            node.RemoveConflictMark();
            node.ShowConflictDel = Visibility.Collapsed;
            node.ShowConflictEdit = Visibility.Collapsed;
            node.FontColor = node.DefaultFontColor;
            // The tip text is fixed and the tip disabled.
            node.TipContent = "本地文件";
            node.TipEnable = false;
            FileTreeNode originalNode = null;
            // The original is looked up the same way as in ItemDeleteAndResolveConflict.
            if (node.Parent == null)
            {
                originalNode = FileMG.Nodes.Find(p => p.MapModel.Identifier == originalFile.Identifier);
            }
            else
            {
                originalNode = node.Parent.Children.FirstOrDefault(p => p.MapModel.Identifier == originalFile.Identifier);
            }
            // The original's tip is refreshed and its buttons hidden.
            if (originalNode != null)
            {
                originalNode.SetFileTip();
                originalNode.ShowConflictDel = Visibility.Collapsed;
                originalNode.ShowConflictEdit = Visibility.Collapsed;
            }
            if (node.Parent != null)
            {
                node.SolveParentMark(FileTreeNode.FileMarkState.Conflict);
            }
        }

        private void Border_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Like GetConflictBtnPosition with 79 reserved for groups and 75 for files.
        /// </summary>
        public double GetSyncMarkPosition(TreeViewExItem item)
        {
            // Example: width 300, scroll 0, offset 40 gives 181 for a group and 185 for a file.
            double offset = item.Offset;
            FileTreeNode node = item.DataContext as FileTreeNode;
            double width = item.ParentTreeView.ActualWidth;
            double scrollX = item.ParentTreeView.ScrollPositionX;
            double position = 0d;
            if (node.IsGroup == Visibility.Visible)
            {
                position = width + scrollX - offset - 79d;
            }
            else
            {
                position = width + scrollX - offset - 75d;
            }
            return position;
        }

        private void ScrollChangedHandler(object sender, ScrollChangedEventArgs e)
        {
        }

        private void ConflictSyncWindow_SyncFailed(SyncFailedResult failedResult)
        {
            // Marshalled to the UI thread, with a fallback error message when none was given.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (string.IsNullOrEmpty(failedResult.ErrorMessage))
                {
                    failedResult.ErrorMessage = "未知错误！";
                }
                TrackedMessage message = new TrackedMessage(failedResult.ErrorMessage, MessageType.Info, null, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncFailedStatusEvent>().Publish((int)failedResult.TaskStatusCode);
                // Both sync flags are cleared so new syncs can start.
                FileSyncManager.GetInstance().IsHandSyncing = false;
                FileSyncManager.GetInstance().IsAutoSyncing = false;
            }));
        }

        /// <summary>
        /// Marshals sync results to the UI thread and publishes the maps to upload, including
        /// earlier failed uploads, for OnDataSyncSuccessStatusEvent.
        /// </summary>
        private void ConflictSyncWindow_SyncSucceed(SyncSucceedResult succeedResult)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (succeedResult.WorkSpaceModels != null && succeedResult.NeedReloadLocalFileList)
                {
                    FileLoadEvent?.Invoke(succeedResult.WorkSpaceModels, succeedResult.NeedReRenderMap);
                }
                if (succeedResult.NeedReloadLocalRecycleFileList)
                {
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<RefreshLocalRecycleList>().Publish(true);
                }
                // The maps are swapped for the rendering instances held by the sync manager.
                succeedResult.NeedUploadKnowledgeLibMaps = FileSyncManager.GetInstance().GetRenderingMaps(succeedResult.NeedUploadKnowledgeLibMaps);
                List<KnowledgeUploadTool.KnowledgeUpdateModel> failedModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                if (failedModels != null && failedModels.Any())
                {
                    List<string> faildKnowledgeIds = new List<string>();
                    failedModels.ForEach(model =>
                    {
                        if (model != null)
                        {
                            faildKnowledgeIds.Add(model.Identifier);
                        }
                    });
                    succeedResult.NeedUploadKnowledgeLibMaps.AddRange(FileSyncManager.GetInstance().GetRenderingMaps(faildKnowledgeIds));
                    succeedResult.NeedUploadKnowledgeLibMaps = succeedResult.NeedUploadKnowledgeLibMaps.Distinct(new MapComparer()).ToList();
                }
                // Published to the aggregator; OnDataSyncSuccessStatusEvent picks it up.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncStatusEvent>().Publish(succeedResult.NeedUploadKnowledgeLibMaps);
            }));
        }

        private void conflictUploadBtn_Click(object sender, RoutedEventArgs e)
        {
            handleConflictWithUpload();
        }

        private void conflictDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            handleConflictWithDownload();
        }

        private void conflictPreviewBtn_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            FileTreeNode node = button.DataContext as FileTreeNode;
            MapModel mapModel = node.MapModel;
            if (mapModel != null)
            {
                previewConflict(mapModel);
            }
        }

        /// <summary>
        /// Opens at most one conflict window; a second click while it is open is ignored.
        /// </summary>
        private void handleConflictWithUpload()
        {
            // A window already open blocks a new one.
            if (ConflictSyncWindow == null || ConflictSyncWindow.IsClose)
            {
                ConflictSyncWindow = new ConflictSyncWindow();
                ConflictSyncWindow.SyncSucceed += ConflictSyncWindow_SyncSucceed;
                ConflictSyncWindow.SyncFailed += ConflictSyncWindow_SyncFailed;
                // UseLocal tells the window to keep the local version.
                ConflictSyncWindow.ViewModel.ConflictHandleType = FileSyncConflictHandleType.UseLocal;
                ConflictSyncWindow.ShowDialog();
            }
        }

        private void handleConflictWithDownload()
        {
            if (ConflictSyncWindow == null || ConflictSyncWindow.IsClose)
            {
                ConflictSyncWindow = new ConflictSyncWindow();
                ConflictSyncWindow.SyncSucceed += ConflictSyncWindow_SyncSucceed;
                ConflictSyncWindow.SyncFailed += ConflictSyncWindow_SyncFailed;
                // UseCloud tells the window to take the cloud version.
                ConflictSyncWindow.ViewModel.ConflictHandleType = FileSyncConflictHandleType.UseCloud;
                ConflictSyncWindow.ShowDialog();
            }
        }

        private void previewConflict(MapModel mapModel)
        {
            // Opens the preview window for the given map.
            ConflictFilePreviweWindow.Show(mapModel);
        }
    }
}
