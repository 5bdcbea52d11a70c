/*
 * Connects the main window body: the left file and recycle lists, the center mind-map panel with
 * its tab strip, and the right style, skin, search and cloud panels. The constructor subscribes a
 * handler to each child-control event, and each handler carries the change across. A list
 * selection loads a map into centerPanel.mindMap, tagged with the database it came from. When the
 * map changes, MindMap_MapChanged clears the other lists' selections and refreshes the style and
 * skin panels. Style-panel edits are applied to the map's selected nodes or lines inside
 * RunUndoTransection calls. Search runs on its own thread, and for the Knowledge app type a
 * one-second timer drives periodic cloud sync through FileSyncManager, sharing the counter and
 * autoSyncInterval fields with UpdateAutoSyncHandler.
 */
using FormulaCommons;
using FormulaTextEditor.Visuals;
using MindNetForWPF.Data;
using static MindNetForWPF.Data.KnowledgeUploadTool;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.CenterPanel;
using MindNetForWPF.View.Control;
using MindNetForWPF.View.LeftListView;
using MindNetForWPF.View.Other;
using MindNetForWPF.View.RightView;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFMindControls;
using WPFMindControls.Data;
using WPFMindControls.Line;
using WPFMindControls.Map;
using WPFMindControls.Node;
using static Business.BusinessModel.DataInstanceManager;
using static MindNetForWPF.Data.SkinManager;
using static MindNetForWPF.View.RightView.FontStylePage;
using static MindNetForWPF.View.RightView.NodeSettingPage;
using MessageBox = HandyControl.Controls.MessageBox;

namespace MindNetForWPF.View
{
    /// <summary>
    /// MainContent.xaml 的交互逻辑
    /// </summary>
    public partial class MainContentView : Border
    {
        /// <summary>
        /// Progress window for a recycle restore. It is reused while still open, recreated once it
        /// has closed, and closed only through CloseLoadingWindow on the UI thread.
        /// </summary>
        private ImportLoadingWindow loadingWindow;
        /// <summary>
        /// Periodic sync timer, created at most once by LoadData. Its callback runs on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        private Timer threadTimer;

        /// <summary>
        /// Builds a fresh list on every read by taking the workspace of each top-level file-tree
        /// node, so callers may change the result without touching the tree. It reads UI tree
        /// state, so startSearch calls it through the dispatcher.
        /// </summary>
        public List<Business.BusinessModel.WorkSpaceModel> WorkSpaceModels
        {
            get
            {
                List<FileTreeNode> treeList = this.leftSplitView.fileListView.FileMG.Nodes;
                List<Business.BusinessModel.WorkSpaceModel> tmpList = new List<Business.BusinessModel.WorkSpaceModel>();
                foreach (FileTreeNode item in treeList)
                {
                    tmpList.Add(item.MapModel.WorkSpaceModel);
                }
                return tmpList;
            }
        }

        /// <summary>
        /// Attaches a handler to each child-control and singleton event before any data is loaded.
        /// The cloud list handlers are attached only for the External app type, so those handlers
        /// never run in other app types. The recycle header count is read straight from the recycle
        /// repository here, so it shows the stored records before the recycle list itself has
        /// loaded.
        /// </summary>
        public MainContentView()
        {
            InitializeComponent();
            this.leftSplitView.DisplayMapChanged += LeftSplitView_DisplayMapChanged;
            this.leftSplitView.fileListView.NewFileCreated += FileListView_NewFileCreated;
            this.leftSplitView.fileListView.RerenderMap += FileListView_RerenderMap;
            this.leftSplitView.recycleListView.RestoreFileEvent += RecycleListView_RestoreFileEvent;
            this.leftSplitView.recycleListView.SelectionChanged += RecycleListView_SelectionChanged;
            this.centerPanel.mindMap.NodeSelectedChanged += MindMap_NodeSelectedChanged;
            this.centerPanel.mindMap.MapChanged += MindMap_MapChanged;
            this.centerPanel.mindMap.SkinChanged += MindMap_SkinChanged;
            this.centerPanel.mindMap.TableActiveChanged += MindMap_TableActiveChanged;
            this.centerPanel.mindMap.MapMouseDownEvent += MindMap_MapMouseDownEvent;
            this.centerPanel.mindMap.MoveFileNodeInto += MindMap_MoveFileNodeInto;
            this.centerPanel.mindMap.GotoMainMapEvent += MindMap_GotoMainMapEvent;
            this.centerPanel.mindMap.GotoMap += MindMap_GotoMap;
            this.centerPanel.mindMap.NewSubmapEvent += MindMap_NewSubmapEvent;
            this.centerPanel.mindMap.MoveChildIntoSubmapEvent += MindMap_MoveChildIntoSubmapEvent;
            this.centerPanel.mindMap.NodeLinkGotoEvent += MindMap_NodeLinkGotoEvent;
            this.centerPanel.mindMap.UploadImageEvent += MindMap_UploadImageEvent;
            this.centerPanel.mindMap.ReFetchImageEvent += MindMap_ReFetchImageEvent;
            this.centerPanel.FoldLeftView += CenterPanel_FoldLeftView;
            this.centerPanel.FoldRightView += CenterPanel_FoldRightView;
            this.centerPanel.PreFileEvent += CenterPanel_PreFileEvent;
            this.centerPanel.NextFileEvent += CenterPanel_NextFileEvent;
            this.centerPanel.FreeLayoutChanged += FontStylePage_FreeLayoutChanged;
            this.RightContentView.FontStylePage.BackColorChanged += FontStylePage_BackColorChanged;
            this.RightContentView.FontStylePage.BorderColorChanged += FontStylePage_BorderColorChanged;
            this.RightContentView.FontStylePage.TextColorChanged += FontStylePage_TextColorChanged;
            this.RightContentView.FontStylePage.globalSetting.LineCapChanged += FontStylePage_LineCapChanged;
            this.RightContentView.FontStylePage.nodeSetting.lineSetting.LineColorChanged += NodeLine_LineColorChanged;
            this.RightContentView.FontStylePage.nodeSetting.lineSetting.LineThicknessChanged += NodeLine_LineThicknessChanged;
            this.RightContentView.FontStylePage.nodeSetting.lineSetting.LineCapChanged += NodeLine_LineCapChanged;
            this.RightContentView.FontStylePage.nodeSetting.BorderTypeChanged += FontStylePage_BorderTypeChanged;
            this.RightContentView.FontStylePage.globalSetting.LineTypeChanged += FontStylePage_LineTypeChanged;
            this.RightContentView.FontStylePage.globalSetting.LineThicknessChanged += FontStylePage_LineThicknessChanged;
            this.RightContentView.FontStylePage.LineColorChanged += FontStylePage_LineColorChanged;
            this.RightContentView.FontStylePage.MapBackColorChanged += FontStylePage_MapBackColorChanged;
            this.centerPanel.mindMap.FreeLayoutStateChangedEvent += FreeLayoutState_ChangedEvent;
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            {
                this.RightContentView.CloudSplitView.recycleListView.SelectionChanged += CloudRecycleListView_SelectionChanged;
                this.RightContentView.CloudSplitView.cloudFileListView.SelectionChanged += CloudFileListView_SelectionChanged;
                this.RightContentView.CloudSplitView.recycleListView.FileMG.CurrentMapChanged += CloudRecycleFileMG_CurrentMapChanged;
                this.RightContentView.CloudSplitView.cloudFileListView.FileMG.CurrentMapChanged += FileMG_CurrentMapChanged;
            }
            this.RightContentView.SkinPickPage.SkinChanged += SkinPickPage_SkinChanged;
            this.leftSplitView.fileListView.FileMG.TabNodesChanged += FileMG_TabNodesChanged;
            this.leftSplitView.fileListView.FileMG.TabIndexChanged += FileMG_TabIndexChanged;
            this.leftSplitView.fileListView.FileMG.PreOrNextFilesChanged += FileMG_PreOrNextFilesChanged;
            this.leftSplitView.fileListView.FileMG.SubmapRemoved += FileMG_SubmapRemoved;
            this.leftSplitView.recycleListView.RecycleMG.CurrentMapChanged += RecycleMG_CurrentMapChanged;
            this.centerPanel.tabControl.SelectionChanged += TabControl_SelectionChanged;
            this.centerPanel.tabControl.ItemChanged += TabControl_ItemChanged;
            // The tab strip starts with an empty item list; FileMG_TabNodesChanged replaces it
            // whenever the tree's tab nodes change.
            this.centerPanel.tabControl.SetTabItems(new List<MindTabItem>());
            this.RightContentView.SearchContentPage.StartSearch += SearchContentPage_StartSearch;
            this.RightContentView.SearchContentPage.SearchItemSelected += SearchContentPage_SearchItemSelected;
            this.Loaded += MainContentView_Loaded;

            Business.BusinessModel.Repository.RecycleRepository recycleRepo = new Business.BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.Recycle);
            List<Business.BusinessModel.RecycleRecord> recycleRecordList = recycleRepo.GetAll();
            this.leftSplitView.recycleListView.headView.SetRecycleItemCount(recycleRecordList.Count);

            this.leftSplitView.recycleListView.RecycleMG.MapClear += FileMG_MapClear;
            this.leftSplitView.fileListView.FileMG.MapClear += FileMG_MapClear;
            // Lets the sync manager ask whether the map is being edited, through
            // MainContentView_CheckEditStateEvent. Lets the cloud manager change the sync
            // interval, through UpdateAutoSyncHandler.
            MindNetForWPF.Data.Sync.FileSyncManager.GetInstance().CheckEditStateEvent += MainContentView_CheckEditStateEvent;
            MindNetForWPF.Sessions.CloudMgr.ShareInstance().UpdateAutoSyncEvent += UpdateAutoSyncHandler;
        }

        /// <summary>
        /// Switches the style panel between two page indices, depending on whether a table inside a
        /// node became active or inactive. It passes along whether the current map is a flow chart.
        /// </summary>
        private void MindMap_TableActiveChanged(bool value)
        {
            if (value)
            {
                this.RightContentView.FontStylePage.SetCurrentTabPage(8, centerPanel.mindMap.IsFlowChart());
            }
            else
            {
                this.RightContentView.FontStylePage.SetCurrentTabPage(1, centerPanel.mindMap.IsFlowChart());
            }
        }

        private void FontStylePage_LineCapChanged(LineSettingPage stylePage)
        {
            centerPanel.mindMap.LineCapChanged(stylePage.LineCapTypes);
        }

        private void FontStylePage_MapBackColorChanged(SolidColorBrush color)
        {
            centerPanel.mindMap.SetMapBack(color);
        }

        private void FontStylePage_FreeLayoutChanged(bool bEnable)
        {
            centerPanel.mindMap.UpdateFreeLayoutMode(bEnable);
        }

        public void FreeLayoutState_ChangedEvent(bool isChecked)
        {
            this.centerPanel.FreeLayoutEnable = isChecked;
            this.centerPanel.UpdateFreeLayoutBorderVisiable();
        }

        /// <summary>
        /// Reloads the map already on screen from the local SQLite store with its current skin.
        /// Only after that reload has finished does it show the passed text in a message box.
        /// </summary>
        private async void FileListView_RerenderMap(string keyword)
        {
            await centerPanel.mindMap.LoadData(centerPanel.mindMap.MapModel, centerPanel.mindMap.Skin, DAL.DatabaseType.SQLite);
            MindNetCommon.FormAndCtrls.MMMessageBox.Show(keyword);
        }

        private void MindMap_ReFetchImageEvent()
        {
            ImageURIFetcher.GetInstance().ForceToFetchImageURI();
        }

        /// <summary>
        /// Wraps the single node in a one-element list for UploadImages2Cloud. It clears the node's
        /// NodeImageUploaded flag before the hand-over. A null node is ignored.
        /// </summary>
        private void MindMap_UploadImageEvent(Business.BusinessModel.NodeModel node)
        {
            if (node != null)
            {
                var list = new List<Business.BusinessModel.NodeModel>();
                list.Add(node);
                node.NodeImageUploaded = false;
                ImageUploader.GetInstance().UploadImages2Cloud(list, true);
            }
        }

        /// <summary>
        /// Follows a node link. The lookup by node id runs on a worker thread through Task.Run, and
        /// only the UI updates go back to the mind map's dispatcher. When the id resolves, the map
        /// holding the node is selected in the file tree and the node is set as focus
        /// synchronously. After a short pause, SelectNode and the lost-link reset are queued with
        /// BeginInvoke rather than run inside that first call. When the id does not resolve, the
        /// map is told its current link is lost.
        /// </summary>
        private async void MindMap_NodeLinkGotoEvent(string linkID)
        {
            Business.BusinessModel.MapModel mapModel = null;
            Business.BusinessModel.NodeModel nodeModel = null;
            await Task.Run(() =>
            {
                // The out values land in locals captured by the lambda, so both models stay
                // readable inside the dispatcher actions below.
                this.leftSplitView.fileListView.FileMG.FindMapAndNodeModelByNodeId(linkID, out mapModel, out nodeModel);
                if (nodeModel != null)
                {
                    this.centerPanel.mindMap.Dispatcher.Invoke(new Action(() =>
                    {
                        this.leftSplitView.fileListView.FileMG.SetSelectFile(nodeModel.MapModel);
                        this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                    }));
                    Thread.Sleep(10);
                    this.centerPanel.mindMap.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.centerPanel.mindMap.SelectNode(nodeModel);
                        this.centerPanel.mindMap.IsLostCurrentLink(false);
                    }));
                }
                else
                {
                    this.centerPanel.mindMap.Dispatcher.Invoke(new Action(() =>
                    {
                        this.centerPanel.mindMap.IsLostCurrentLink(true);
                    }));
                }
            });
        }

        /// <summary>
        /// Takes an interval in seconds from the cloud manager. The strict upper bound keeps time *
        /// 1000 inside int range: the largest accepted value, 2147482 seconds, gives 2147482000 ms,
        /// below int.MaxValue 2147483647. Resetting counter to 0 restarts the countdown, so the
        /// next timer-driven sync comes one full new interval later. Zero, negative or out-of-range
        /// values leave both the interval and the countdown as they were.
        /// </summary>
        private void UpdateAutoSyncHandler(int time)
        {
            if (time>0&& time < 2147483)
            {
                counter = 0;
                autoSyncInterval = time * 1000;
            }
        }


        /// <summary>
        /// Loads the map picked in the cloud recycle list with the CloudRecycle source. Entries
        /// whose FileType is not File are ignored. The LoadData task is not awaited, so the handler
        /// returns before the map finishes loading.
        /// </summary>
        private void CloudRecycleFileMG_CurrentMapChanged()
        {
            Business.BusinessModel.MapModel mapModel = this.RightContentView.CloudSplitView.recycleListView.FileMG.CurrentMapModel;
            if (mapModel.FileType == Business.Enum.MMMapType.File)
            {
                var skinInfo = SkinManager.GetSkinInfo(mapModel);
                this.centerPanel.mindMap.LoadData(mapModel, skinInfo, DAL.DatabaseType.CloudRecycle);
            }
        }

        /// <summary>
        /// Same as the cloud recycle handler above, but for the cloud file list, so the map is
        /// loaded with the Cloud source.
        /// </summary>
        private void FileMG_CurrentMapChanged()
        {
            Business.BusinessModel.MapModel mapModel = this.RightContentView.CloudSplitView.cloudFileListView.FileMG.CurrentMapModel;
            if (mapModel.FileType == Business.Enum.MMMapType.File)
            {
                var skinInfo = SkinManager.GetSkinInfo(mapModel);
                this.centerPanel.mindMap.LoadData(mapModel, skinInfo, DAL.DatabaseType.Cloud);
            }
        }


        /// <summary>
        /// Same pattern for the local recycle list: the map is loaded with the Recycle source, and
        /// entries that are not files are ignored.
        /// </summary>
        private void RecycleMG_CurrentMapChanged()
        {
            Business.BusinessModel.MapModel mapModel = this.leftSplitView.recycleListView.RecycleMG.CurrentMapModel;
            if (mapModel.FileType == Business.Enum.MMMapType.File)
            {
                var skinInfo = SkinManager.GetSkinInfo(mapModel);
                this.centerPanel.mindMap.LoadData(mapModel, skinInfo, DAL.DatabaseType.Recycle);
            }
        }

        /// <summary>
        /// Runs on the application dispatcher because it touches visual nodes. It does two
        /// independent refreshes. If the map holding the source node is on screen, that node
        /// rechecks whether it still has a submap and re-renders. If the removed submap itself is
        /// on screen, its root rechecks whether it can go to the main map and re-renders. The
        /// RootNode null checks cover an empty map view.
        /// </summary>
        private void FileMG_SubmapRemoved(Business.BusinessModel.NodeModel sourceNodeModel, Business.BusinessModel.MapModel submap)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (this.centerPanel.mindMap.RootNode != null && this.centerPanel.mindMap.MapModel == sourceNodeModel.MapModel)
                {
                    var node = this.centerPanel.mindMap.RootNode.GetNodeByModel(sourceNodeModel);
                    if (node != null)
                    {
                        node.CheckHasSubmap();
                        node.Render();
                    }
                }
                if (this.centerPanel.mindMap.MapModel == submap && this.centerPanel.mindMap.RootNode != null)
                {
                    var node = this.centerPanel.mindMap.RootNode;
                    {
                        node.CheckCanGotoMainMap();
                        node.Render();
                    }
                }
            }));
        }

        /// <summary>
        /// Creates a tree node for a new submap under the tree node of the map now shown, then
        /// moves the submap's child maps beneath it. Each child either gets a new tree node under
        /// the submap, when the tree has none for its identifier, or has its existing tree node
        /// detached from its old parent and attached to the submap. The submap is selected last,
        /// which loads it.
        /// </summary>
        private void MindMap_MoveChildIntoSubmapEvent(Business.BusinessModel.MapModel mapModel)
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            // The child maps are copied out and the list is replaced with an empty one. AddNewNode
            // therefore receives a submap with no children, and the saved list is put back on the
            // model straight after that call.
            var tempChildMapmodels = new System.Collections.ObjectModel.ObservableCollection<Business.BusinessModel.MapModel>();
            foreach (var childModel in mapModel.ChildFileModels)
            {
                tempChildMapmodels.Add(childModel);
            }
            mapModel.ChildFileModels = new System.Collections.ObjectModel.ObservableCollection<Business.BusinessModel.MapModel>();
            FileTreeNode parentNode = FileMG.GetTreeNode(this.centerPanel.mindMap.MapModel.Identifier);
            var finalParentNode = parentNode;
            DataTransactionChangeAction(new Action(() =>
            {
                FileTreeNode submapNode = this.leftSplitView.fileListView.AddNewNode(mapModel, finalParentNode);
                mapModel.ChildFileModels = tempChildMapmodels;
                foreach (var childMap in tempChildMapmodels)
                {
                    FileTreeNode childTreeNode = FileMG.GetTreeNode(childMap.Identifier);
                    if (childTreeNode == null)
                    {
                        this.leftSplitView.fileListView.AddNewNode(childMap, submapNode);
                        continue;
                    }
                    // Detaching first keeps each tree node in exactly one parent's Children list.
                    // Parent is then repointed so the node and its new parent agree.
                    if (childTreeNode.Parent != null)
                    {
                        childTreeNode.Parent.Children.Remove(childTreeNode);
                    }
                    submapNode.Children.Add(childTreeNode);
                    childTreeNode.Parent = submapNode;
                }
                FileMG.SetSelectFile(submapNode.MapModel);
            }));
        }

        private void MindMap_NewSubmapEvent(Business.BusinessModel.NodeModel node)
        {
            this.leftSplitView.fileListView.NewSubmap(node);
        }

        /// <summary>
        /// Opens a map reached from the current map, in the list that matches the data source of
        /// the map now shown, so each source stays in its own list. A null map is ignored, and a
        /// DatabaseType outside the four cases does nothing. Cloud and cloud-recycle maps that have
        /// no RootNodeModel yet are requested from the cloud first, with the loading indicator
        /// shown. The file is selected only after a successful request; a failed request just hides
        /// the indicator.
        /// </summary>
        private void MindMap_GotoMap(Business.BusinessModel.MapModel mapModel)
        {
            if (mapModel != null)
            {
                if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.SQLite)
                {
                    FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
                    FileMG.SetSelectFile(mapModel);
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.Recycle)
                {
                    RecycleTreeNodeMgr FileMG = this.leftSplitView.recycleListView.RecycleMG;
                    if (mapModel.RootNodeModel == null)
                    {
                        var repo = new Business.BusinessModel.Repository.NodeRepository(DAL.DatabaseType.Recycle);
                        var childNodeModels = repo.GetNodeModelsByMap(mapModel);
                    }
                    FileMG.SetSelectFile(mapModel);
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.Cloud)
                {
                    if (mapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        // The request callback's body is marshalled to the UI thread with
                        // Dispatcher.Invoke before it touches the cloud list manager.
                        CloudDataTransMg.GetInstance()
                        .RequestCloudMapData(mapModel,
                        (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (success)
                                {
                                    CloudFileTreeNodeMgr FileMG = RightContentView.CloudSplitView.cloudFileListView.FileMG;
                                    FileMG.SetSelectFile(mapModel);
                                }
                                else
                                {
                                    this.centerPanel.mindMap.ShowLoadingHud(false);
                                }
                            });
                        });
                    }
                    else
                    {
                        // A map that already has its root node model is still selected through the
                        // application dispatcher, so both branches select on the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CloudFileTreeNodeMgr FileMG = RightContentView.CloudSplitView.cloudFileListView.FileMG;
                            FileMG.SetSelectFile(mapModel);
                        });
                    }
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.CloudRecycle)
                {
                    if (mapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance()
                        .RequestCloudRecycleMapData(mapModel,
                        (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (success)
                                {
                                    CloudRecycleTreeNodeMgr FileMG = RightContentView.CloudSplitView.recycleListView.FileMG;
                                    FileMG.SetSelectFile(mapModel);
                                }
                                else
                                {
                                    this.centerPanel.mindMap.ShowLoadingHud(false);
                                }
                            });
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CloudRecycleTreeNodeMgr FileMG = RightContentView.CloudSplitView.recycleListView.FileMG;
                            FileMG.SetSelectFile(mapModel);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Routes the same way as MindMap_GotoMap, but returns to the map that holds the given
        /// node. FocusNodeModel is set in every branch before the file is selected or fetched, so
        /// the target node is already recorded when the shown map changes. A null node, or a node
        /// without a MapModel, is ignored.
        /// </summary>
        private void MindMap_GotoMainMapEvent(Business.BusinessModel.NodeModel nodeModel)
        {
            if (nodeModel != null && nodeModel.MapModel != null)
            {
                if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.SQLite)
                {
                    this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                    FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
                    FileMG.SetSelectFile(nodeModel.MapModel);
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.Recycle)
                {
                    this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                    RecycleTreeNodeMgr FileMG = this.leftSplitView.recycleListView.RecycleMG;
                    Business.BusinessModel.MapModel mapModel = nodeModel.MapModel;
                    if (mapModel.RootNodeModel == null)
                    {
                        var repo = new Business.BusinessModel.Repository.NodeRepository(DAL.DatabaseType.Recycle);
                        var childNodeModels = repo.GetNodeModelsByMap(mapModel);

                    }
                    FileMG.SetSelectFile(mapModel);
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.Cloud)
                {
                    this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                    if (nodeModel.MapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance()
                            .RequestCloudMapData(nodeModel.MapModel,
                            (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (success)
                                    {
                                        CloudFileTreeNodeMgr FileMG = RightContentView.CloudSplitView.cloudFileListView.FileMG;
                                        FileMG.SetSelectFile(nodeModel.MapModel);
                                    }
                                    else
                                    {
                                        this.centerPanel.mindMap.ShowLoadingHud(false);
                                    }
                                });
                            });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CloudFileTreeNodeMgr FileMG = RightContentView.CloudSplitView.cloudFileListView.FileMG;
                            FileMG.SetSelectFile(nodeModel.MapModel);
                        });
                    }
                }
                else if (this.centerPanel.mindMap.DatabaseType == DAL.DatabaseType.CloudRecycle)
                {
                    this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                    if (nodeModel.MapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance()
                            .RequestCloudRecycleMapData(nodeModel.MapModel,
                            (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (success)
                                    {
                                        CloudRecycleTreeNodeMgr FileMG = RightContentView.CloudSplitView.recycleListView.FileMG;
                                        FileMG.SetSelectFile(nodeModel.MapModel);
                                    }
                                    else
                                    {
                                        this.centerPanel.mindMap.ShowLoadingHud(false);
                                    }
                                });
                            });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CloudRecycleTreeNodeMgr FileMG = RightContentView.CloudSplitView.recycleListView.FileMG;
                            FileMG.SetSelectFile(nodeModel.MapModel);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reparents the tree node of a dropped map under the tree node of the map currently shown.
        /// If either tree node cannot be found by identifier, the tree is left unchanged. Only tree
        /// nodes move here; no repository is called.
        /// </summary>
        private void MindMap_MoveFileNodeInto(Business.BusinessModel.MapModel mapModel)
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            FileTreeNode moveFileNode = FileMG.GetTreeNode(mapModel.Identifier);
            FileTreeNode newParentNode = FileMG.GetTreeNode(this.centerPanel.mindMap.MapModel.Identifier);
            if (moveFileNode != null && newParentNode != null)
            {
                if (moveFileNode.Parent != null)
                {
                    moveFileNode.Parent.Children.Remove(moveFileNode);
                }
                newParentNode.Children.Add(moveFileNode);
                moveFileNode.Parent = newParentNode;
            }
        }

        /// <summary>
        /// Opens a single selected cloud file in the map with the Cloud source. Multiple selection,
        /// empty selection and non-file entries do nothing. When the map has no root node model,
        /// its data is requested first and a loading indicator is shown; a failed request only
        /// hides the indicator. After LoadData finishes, the local, recycle and cloud recycle lists
        /// are unselected, so only the cloud list keeps a selection.
        /// </summary>
        private void CloudFileListView_SelectionChanged(List<FileTreeNode> selectNodes)
        {
            if (selectNodes.Count == 1)
            {
                FileTreeNode treeNode = selectNodes[0];
                if (treeNode.MapModel.FileType == Business.Enum.MMMapType.File)
                {
                    var tempMapModel = treeNode.MapModel;
                    var tempSkin = SkinManager.GetSkinInfo(tempMapModel);
                    if (tempMapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance().RequestCloudMapData(tempMapModel,
                            (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                            {
                                // Dispatcher.Invoke returns as soon as the async lambda reaches
                                // its first unfinished await. The Unselect calls therefore run
                                // after LoadData completes, not within this callback's call.
                                Application.Current.Dispatcher.Invoke(async () =>
                                {
                                    if (success)
                                    {
                                        await this.centerPanel.mindMap.LoadData(tempMapModel, tempSkin, DAL.DatabaseType.Cloud);
                                        this.leftSplitView.fileListView.Unselect();
                                        this.leftSplitView.recycleListView.Unselect();
                                        this.RightContentView.CloudSplitView.recycleListView.Unselect();
                                    }
                                    else
                                    {
                                        this.centerPanel.mindMap.ShowLoadingHud(false);
                                    }
                                });
                            });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await this.centerPanel.mindMap.LoadData(tempMapModel, tempSkin, DAL.DatabaseType.Cloud);
                            this.leftSplitView.fileListView.Unselect();
                            this.leftSplitView.recycleListView.Unselect();
                            this.RightContentView.CloudSplitView.recycleListView.Unselect();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the cloud file handler for the cloud recycle list. It loads with the
        /// CloudRecycle source and afterwards unselects the local lists and the cloud file list.
        /// </summary>
        private void CloudRecycleListView_SelectionChanged(List<FileTreeNode> selectNodes)
        {
            if (selectNodes.Count == 1)
            {
                FileTreeNode treeNode = selectNodes[0];
                if (treeNode.MapModel.FileType == Business.Enum.MMMapType.File)
                {
                    var tempMapModel = treeNode.MapModel;
                    var tempSkin = SkinManager.GetSkinInfo(tempMapModel);
                    if (tempMapModel.RootNodeModel == null)
                    {
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                        CloudDataTransMg.GetInstance().RequestCloudRecycleMapData(tempMapModel,
                            (bool success, Business.BusinessModel.Model.DataRequestResult dataRequestResult) =>
                            {
                                Application.Current.Dispatcher.Invoke(async () =>
                                {
                                    if (success)
                                    {
                                        await this.centerPanel.mindMap.LoadData(tempMapModel, tempSkin, DAL.DatabaseType.CloudRecycle);
                                        this.leftSplitView.fileListView.Unselect();
                                        this.leftSplitView.recycleListView.Unselect();
                                        this.RightContentView.CloudSplitView.cloudFileListView.Unselect();
                                    }
                                    else
                                    {
                                        this.centerPanel.mindMap.ShowLoadingHud(false);
                                    }
                                });
                            });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await this.centerPanel.mindMap.LoadData(tempMapModel, tempSkin, DAL.DatabaseType.CloudRecycle);
                            this.leftSplitView.fileListView.Unselect();
                            this.leftSplitView.recycleListView.Unselect();
                            this.RightContentView.CloudSplitView.cloudFileListView.Unselect();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// A mouse press on the map ends any rename still in progress in the file tree.
        /// </summary>
        private void MindMap_MapMouseDownEvent()
        {
            this.leftSplitView.fileListView.treeView.EndEdting();
        }

        /// <summary>
        /// Both the file manager and the recycle manager clear the shown map through this single
        /// handler.
        /// </summary>
        private void FileMG_MapClear()
        {
            this.centerPanel.mindMap.Clear();
        }

        /// <summary>
        /// Reapplies the fold states that the fold methods saved through ConfigHelper. This runs
        /// once the view has loaded and its grid columns exist.
        /// </summary>
        private void MainContentView_Loaded(object sender, RoutedEventArgs e)
        {
            bool state = Business.ConfigHelper.GetIsFoldedLeftView();
            bool rState= Business.ConfigHelper.GetIsFoldedRightView();
            if (state)
            {
                CenterPanel_FoldLeftView(true);
            }
            if(rState)
            {
                CenterPanel_FoldRightView(true);
            }
        }

        /// <summary>
        /// Moves forward through the file manager's history. Whether the button is enabled comes
        /// from FileMG_PreOrNextFilesChanged.
        /// </summary>
        private void CenterPanel_NextFileEvent()
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            FileMG.NextFile();
        }

        /// <summary>
        /// Moves back through the file manager's history, the counterpart of
        /// CenterPanel_NextFileEvent.
        /// </summary>
        private void CenterPanel_PreFileEvent()
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            FileMG.PreFile();
        }

        /// <summary>
        /// Enables each navigation button from CanPreFile and CanNextFile whenever the manager
        /// reports that its history changed.
        /// </summary>
        private void FileMG_PreOrNextFilesChanged()
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            var PreFileBtn = this.centerPanel.PreFileBtn;
            var NextFileBtn = this.centerPanel.NextFileBtn;
            PreFileBtn.IsEnabled = FileMG.CanPreFile();
            NextFileBtn.IsEnabled = FileMG.CanNextFile();
        }
        /// <summary>
        /// Both events share this signature. MapChanged is raised with true from
        /// MindMap_MapChanged. RightViewFolded carries the new fold state of the right panel.
        /// </summary>
        public delegate void DeleWork(bool folded);
        public event DeleWork MapChanged;
        public event DeleWork RightViewFolded;
        private void CenterPanel_FoldRightView(bool folded)
        {
            RightView_FoldedStateChanged(folded);
        }

        private void CenterPanel_FoldLeftView(bool folded)
        {
            LeftView_FoldedStateChanged(folded);
        }

        /// <summary>
        /// Public so other views can fold the right panel too. It flags the center panel, notifies
        /// subscribers, persists the state, then resizes column 1 of center_rightGrid. The column
        /// opens only when it is at zero width and folded is false. Opening pins Width, MinWidth
        /// and MaxWidth to 210, so the column cannot be resized; folding pins all three to 0.
        /// Unfolding a column that is already open leaves it as it is.
        /// </summary>
        public void RightView_FoldedStateChanged(bool folded)
        {
            this.centerPanel.RightViewFolded = folded;
            this.RightViewFolded?.Invoke(folded);
            Business.ConfigHelper.UpdateRightViewFoldedState(folded);
            GridLength rightGridCurrentWidth = this.center_rightGrid.ColumnDefinitions[1].Width;
            GridLength zeroWidth = new GridLength(0);
            if (rightGridCurrentWidth.Equals(zeroWidth) && !folded)
            {
                this.center_rightGrid.ColumnDefinitions[1].Width = new GridLength(210);
                this.center_rightGrid.ColumnDefinitions[1].MinWidth = 210;
                this.center_rightGrid.ColumnDefinitions[1].MaxWidth = 210;
                return;
            }
            else if (folded)
            {
                this.center_rightGrid.ColumnDefinitions[1].Width = new GridLength(0);
                this.center_rightGrid.ColumnDefinitions[1].MinWidth = 0;
                this.center_rightGrid.ColumnDefinitions[1].MaxWidth = 0;
            }
        }

        /// <summary>
        /// Width of the left column just before its last collapse, restored when it reopens. It
        /// starts at 205, the column's open minimum.
        /// </summary>
        private GridLength cacheWidth = new GridLength(205);
        /// <summary>
        /// Column 0 of MainGrid reopens only when it is at zero width and folded is false.
        /// Reopening restores cacheWidth, re-enables the splitter and sets the 205 minimum. Every
        /// other call takes the else branch, which saves the current width, collapses the column
        /// and disables the splitter. MinWidth drops to 0 there because WPF would otherwise hold
        /// the column at its 205 minimum instead of the zero width.
        /// </summary>
        private void LeftView_FoldedStateChanged(bool folded)
        {
            this.centerPanel.LeftViewFolded = folded;
            Business.ConfigHelper.UpdateLeftListFoldedState(folded);
            GridLength leftGridCurrentWidth = MainGrid.ColumnDefinitions[0].Width;
            GridLength zeroWidth = new GridLength(0);
            if (leftGridCurrentWidth.Equals(zeroWidth) && !folded)
            {
                MainGrid.ColumnDefinitions[0].Width = cacheWidth;
                this.leftSplitter.IsEnabled = true;
                MainGrid.ColumnDefinitions[0].MinWidth = 205;
                return;
            }
            else
            {
                cacheWidth = MainGrid.ColumnDefinitions[0].Width;
                MainGrid.ColumnDefinitions[0].Width = new GridLength(0);
                this.leftSplitter.IsEnabled = false;
                MainGrid.ColumnDefinitions[0].MinWidth = 0;
            }
        }

        /// <summary>
        /// Opens one selected recycle file with the Recycle source. It awaits the load before
        /// clearing the selections of the local list and both cloud lists. Multiple selection and
        /// non-file entries do nothing.
        /// </summary>
        private async void RecycleListView_SelectionChanged(List<RecycleTreeNode> selectNodes)
        {
            if (selectNodes.Count == 1)
            {
                RecycleTreeNode treeNode = selectNodes[0];
                if (treeNode.MapModel.FileType == Business.Enum.MMMapType.File)
                {
                    var tempMapModel = treeNode.MapModel;
                    var tempSkin = SkinManager.GetSkinInfo(tempMapModel);
                    if (tempMapModel.RootNodeModel == null)
                    {
                        var repo = new Business.BusinessModel.Repository.NodeRepository(DAL.DatabaseType.Recycle);
                        var childNodeModels = repo.GetNodeModelsByMap(tempMapModel);
                    }
                    await this.centerPanel.mindMap.LoadData(tempMapModel, tempSkin, DAL.DatabaseType.Recycle);
                    this.leftSplitView.fileListView.Unselect();
                    this.RightContentView.CloudSplitView.cloudFileListView.Unselect();
                    this.RightContentView.CloudSplitView.recycleListView.Unselect();
                }
            }
        }

        /// <summary>
        /// Restores a recycled map into local storage while a progress window is shown. A map that
        /// is its workspace's root file brings back the whole workspace. Any other map is attached
        /// under a parent in an open workspace, or gets a new workspace when none is open. After
        /// each success the tree and recycle list are reloaded on the UI thread. Failures close the
        /// window and show a message.
        /// </summary>
        private void RecycleListView_RestoreFileEvent(RecycleTreeNode treeNode)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (loadingWindow == null || loadingWindow.IsClosed)
                {
                    loadingWindow = new ImportLoadingWindow();
                    loadingWindow.ShowAsynchronously();
                }
                loadingWindow.SetTitle("正在恢复，请稍后...");

            }));
            try
            {
                //mapmodel所在的工作空间，找不到就要创建工作空间
                Business.BusinessModel.MapModel mMMap = treeNode.MapModel;
                var fileListView = leftSplitView.fileListView;
                var recycleListView = leftSplitView.recycleListView;
                // The whole restore runs as a single action passed to DataTransactionChangeAction.
                DataTransactionChangeAction(() =>
                {
                    // 恢复工作空间
                    if (mMMap.WorkSpaceModel != null && mMMap.WorkSpaceModel.rootFileModel == mMMap)
                    {
                        Business.BusinessModel.WorkSpaceModel spaceModel = mMMap.WorkSpaceModel;
                        // Loads the complete workspace from the Recycle database. On success the
                        // recycle record is deleted, the workspace is saved to SQLite, and only
                        // then is its copy removed from the recycle store.
                        LocalDataLoader.LoadWorkspaceAsync(spaceModel, DAL.DatabaseType.Recycle, (workspace, success) =>
                        {
                            if (success && workspace != null)
                            {
                                spaceModel = workspace;
                                // 删除仓库残留的工作空间和地图
                                Business.BusinessModel.Repository.RecycleRepository recycleRepo =
                                new Business.BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.Recycle);
                                recycleRepo.DeleteByRecursion(recycleRepo.GetModel(spaceModel.identifier));
                                Business.BusinessModel.Repository.WorkSpaceRepository m =
                                new Business.BusinessModel.Repository.WorkSpaceRepository(DAL.DatabaseType.SQLite);
                                m.SaveData(spaceModel);
                                Business.BusinessModel.Repository.WorkSpaceRepository md =
                                new Business.BusinessModel.Repository.WorkSpaceRepository(DAL.DatabaseType.Recycle);
                                md.DeleteByRecursion(spaceModel);
                                Thread.Sleep(50);
                                CloseLoadingWindow();
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    fileListView.LoadProjectNode(spaceModel);
                                    recycleListView.UpdateRecycleList();
                                }));
                            }
                            else
                            {
                                CloseLoadingWindow();
                                MessageBox.Show("恢复数据失败");
                            }
                        });
                    }
                    else
                    {
                        Business.BusinessModel.MapModel parentMapModel = null;
                        if (mMMap == null)
                        {
                            return;
                        }
                        LocalDataLoader.LoadMapAsync(mMMap, DAL.DatabaseType.Recycle, (mapModel, success) =>
                        {
                            if (success && mapModel != null)
                            {
                                mMMap = mapModel;
                                // Looks for an open workspace with the map's workspace identifier.
                                // WorkSpaceModels builds this list fresh from the top-level tree
                                // nodes.
                                var spaceModel = WorkSpaceModels.Find(w => w.identifier == mMMap.WorkSpaceIdentifier);
                                Business.BusinessModel.Repository.MapRepository mapRepo = new Business.BusinessModel.Repository.MapRepository(DAL.DatabaseType.SQLite);

                                // 当没有找到对应的工作空间时，新建一个工作空间
                                if (spaceModel == null)
                                {
                                    // 恢复文件
                                    // 删除仓库残留的工作空间和地图
                                    Business.BusinessModel.Repository.RecycleRepository recycleRepo =
                                    new Business.BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.Recycle);
                                    recycleRepo.DeleteByRecursion(recycleRepo.GetModel(mMMap.Identifier));
                                    Business.BusinessModel.Repository.MapRepository mapRepoMD =
                                    new Business.BusinessModel.Repository.MapRepository(DAL.DatabaseType.Recycle);
                                    mapRepoMD.DeleteByRecursion(mMMap);

                                    Business.BusinessModel.Repository.WorkSpaceRepository rep = new Business.BusinessModel.Repository.WorkSpaceRepository(DAL.DatabaseType.SQLite);
                                    Business.BusinessModel.WorkSpaceModel work = rep.CreateNewByMap(mMMap);
                                    rep.SaveData(work);

                                    Thread.Sleep(50);
                                    CloseLoadingWindow();
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        fileListView.LoadProjectNode(work);
                                        recycleListView.UpdateRecycleList();
                                    }));
                                    return;
                                }
                                // The parent is chosen by ParentIdentifier among the workspace's
                                // maps. When that parent is gone too, the map falls back to the
                                // workspace root file, loaded from SQLite if it is not in memory.
                                // For example, a map whose parent map was also deleted comes back
                                // directly under the workspace root.
                                Business.BusinessModel.MapModel parent = spaceModel.MapModels.Find(s => s.Identifier == mMMap.ParentIdentifier);
                                if (parent != null)
                                {
                                    parentMapModel = parent;
                                }
                                if (parentMapModel == null)
                                {
                                    if (spaceModel.rootFileModel == null)
                                    {
                                        spaceModel.rootFileModel = mapRepo.GetModel(spaceModel.rootFileIdentifier);
                                    }
                                    parentMapModel = spaceModel.rootFileModel;
                                }

                                // 恢复文件
                                // 删除仓库残留的工作空间和地图
                                Business.BusinessModel.Repository.RecycleRepository recycleRepository =
                                new Business.BusinessModel.Repository.RecycleRepository(DAL.DatabaseType.Recycle);
                                recycleRepository.DeleteByRecursion(recycleRepository.GetModel(mMMap.Identifier));
                                Business.BusinessModel.Repository.MapRepository trashMapRepo =
                                new Business.BusinessModel.Repository.MapRepository(DAL.DatabaseType.Recycle);
                                trashMapRepo.DeleteByRecursion(mMMap);

                                //添加地图到地图树
                                mapRepo.AddSubModel(mMMap, true, parentMapModel);
                                mapRepo.SaveData(mMMap);

                                spaceModel.lastOpenFileID = mMMap.Identifier;
                                Business.BusinessModel.Repository.WorkSpaceRepository m =
                                new Business.BusinessModel.Repository.WorkSpaceRepository(DAL.DatabaseType.SQLite);
                                m.SaveToDatabase(spaceModel, null);
                                Thread.Sleep(50);
                                CloseLoadingWindow();
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    fileListView.LoadFileNode(null, mMMap, false, -1);
                                    recycleListView.UpdateRecycleList();
                                }));
                                return;
                            }
                            CloseLoadingWindow();
                            MessageBox.Show("恢复数据失败");
                        });
                    }
                });
            }
            catch
            {
                CloseLoadingWindow();
                MessageBox.Show("恢复数据失败");
            }
        }

        /// <summary>
        /// Can be called from worker callbacks because the close goes through the application
        /// dispatcher. It does nothing when no window exists or the window is already closed.
        /// </summary>
        private void CloseLoadingWindow()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (loadingWindow != null && !loadingWindow.IsClosed)
                {
                    loadingWindow.Close();
                }
            }));
        }

        /// <summary>
        /// A search result carries either a map or a node in its Tag. A map result just selects
        /// that file. A node result selects its map, sets focus, and queues SelectNode with
        /// BeginInvoke so it runs after this handler returns. Other Tag types are ignored.
        /// </summary>
        private void SearchContentPage_SearchItemSelected(SearchNode searchNode)
        {
            if (searchNode.Tag is Business.BusinessModel.MapModel)
            {
                Business.BusinessModel.MapModel mapModel = searchNode.Tag as Business.BusinessModel.MapModel;
                this.leftSplitView.fileListView.FileMG.SetSelectFile(mapModel);
            }
            else if (searchNode.Tag is Business.BusinessModel.NodeModel)
            {
                var nodeModel = searchNode.Tag as Business.BusinessModel.NodeModel;
                this.leftSplitView.fileListView.FileMG.SetSelectFile(nodeModel.MapModel);
                this.centerPanel.mindMap.FocusNodeModel = nodeModel;
                this.centerPanel.mindMap.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.centerPanel.mindMap.SelectNode(nodeModel);
                }));
            }
        }

        /// <summary>
        /// Runs the search on a new named thread so the UI stays responsive. startSearch sends the
        /// results back through the dispatcher.
        /// </summary>
        private void SearchContentPage_StartSearch()
        {
            Thread bg = new Thread(startSearch);
            bg.Name = "load data bg thread";
            bg.Start();
        }

        /// <summary>
        /// Collects node models on the UI thread through Dispatcher.Invoke, because WorkSpaceModels
        /// walks the file tree, then filters them on this background thread. The Where predicate
        /// fills searchItems as it runs, and ToList is what forces the predicate over every node.
        /// An empty keyword skips the scan, so an empty list is posted and the previous results are
        /// cleared.
        /// </summary>
        private void startSearch()
        {
            List<SearchNode> searchItems = new List<SearchNode>();
            string keyword = this.RightContentView.SearchContentPage.CurrentKeyword;
            if (!string.IsNullOrEmpty(keyword))
            {
                //过滤掉文本内容为空的节点
                List<Business.BusinessModel.NodeModel> nodeModels =
                    this.Dispatcher.Invoke(new Func<List<Business.BusinessModel.NodeModel>>(() =>
                        GetAllMapModels().SelectMany(m => m.GetNodeModels()).ToList())).Where(c =>
                    {
                        if (!string.IsNullOrEmpty(c.NodeString))
                        {
                            // Root nodes of MindMap items never count as hits. Other nodes qualify
                            // only when their text is non-empty.
                            if (c.MapModel?.ItemType == Business.Enum.MMItemType.MindMap && c.NodeType == Business.Enum.MMNodeType.Root)
                            {
                                return false;
                            }
                            return NodeContainsKeyword(searchItems, c, keyword);
                        }
                        return false;
                    }).ToList();
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.RightContentView.SearchContentPage.SetSearchItem(searchItems);
            }));
        }

        /// <summary>
        /// Matches the trimmed keyword against the node text first. Only when that fails are the
        /// node's table infos asked, and the first non-empty string one returns becomes the shown
        /// message. Each hit is filed under one SearchNode per map, found by reference comparison
        /// of its Tag and created on the first hit. For example, hits in maps A, A and B give two
        /// map entries, with two children and one child. The method returns whether the node
        /// matched.
        /// </summary>
        private bool NodeContainsKeyword(List<SearchNode> searchItems, Business.BusinessModel.NodeModel node, string keyword)
        {
            bool containKeyword = node.NodeString.Contains(keyword.Trim());
            var showmsg = "";
            var map = node.MapModel;
            if (containKeyword)
            {
                showmsg = node.NodeString;
            }
            if (!containKeyword && node.TableInfos != null && node.TableInfos.Count > 0)
            {
                foreach (var item in node.TableInfos)
                {
                    var value = item.ContainKeyword(keyword);
                    if (!string.IsNullOrEmpty(value))
                    {
                        showmsg = value;
                        containKeyword = true;
                        break;
                    }
                }
            }
            if (containKeyword)
            {
                SearchNode mapSearchNode = searchItems.Find(p =>
                {
                    if (p.Tag is Business.BusinessModel.MapModel)
                    {
                        Business.BusinessModel.MapModel mm = p.Tag as Business.BusinessModel.MapModel;
                        if (mm == map)
                            return true;
                    }
                    return false;
                });
                if (mapSearchNode == null)
                {
                    mapSearchNode = new SearchNode(map);
                    searchItems.Add(mapSearchNode);
                }
                SearchNode searchNode = new SearchNode(node, showmsg, keyword);
                mapSearchNode.AddChild(searchNode);
            }
            return containKeyword;
        }

        /// <summary>
        /// Flattens the maps of every open workspace into one new list. It reads the tree, so it
        /// needs the UI thread; startSearch calls it through the dispatcher.
        /// </summary>
        private List<Business.BusinessModel.MapModel> GetAllMapModels()
        {
            List<Business.BusinessModel.MapModel> maps = new List<Business.BusinessModel.MapModel>();
            foreach (var w1 in WorkSpaceModels)
            {
                maps.AddRange(w1.MapModels);
            }
            return maps;
        }

        /// <summary>
        /// Rebuilds FileMG.TabNodes from the tab strip after tabs change. It takes the FileTreeNode
        /// from each MindTabItem's Tag in display order and skips items without one. When the
        /// rebuilt list is empty, the tab control is hidden.
        /// </summary>
        private void TabControl_ItemChanged()
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            MindTabControl tabControl = this.centerPanel.tabControl;
            var treeNodes = new List<FileTreeNode>();
            if (tabControl.Items.Count > 0)
            {
                int n = 0;
                foreach (var item in tabControl.Items)
                {
                    if (item is MindTabItem)
                    {
                        var tabItem = item as MindTabItem;
                        if (tabItem.Tag is FileTreeNode)
                        {
                            var treeNode = tabItem.Tag as FileTreeNode;
                            treeNodes.Add(treeNode);
                        }
                    }
                    n++;
                }
                if (n >= tabControl.Items.Count)
                {
                    tabControl.SelectedIndex = -1;
                }
            }
            FileMG.TabNodes = treeNodes;
            if (treeNodes.Count <= 0)
            {
                tabControl.Hide();
            }
        }

        /// <summary>
        /// Selecting a tab selects its file in the tree. An index of -1, or any index outside
        /// Items, is ignored.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            MindTabControl tabControl = this.centerPanel.tabControl;
            int index = tabControl.SelectedIndex;
            if (index >= 0 && tabControl.Items.Count > index)
            {
                var item = tabControl.Items[index];
                if (item is MindTabItem)
                {
                    var tabItem = item as MindTabItem;
                    if (tabItem.Tag is FileTreeNode)
                    {
                        var treeNode = tabItem.Tag as FileTreeNode;
                        FileMG.SetSelectFile(treeNode.MapModel);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the tab items from FileMG.TabNodes. Visibility follows whether any tabs exist,
        /// and each item shows its map name and keeps its tree node in Tag. The selected index
        /// becomes the position of the map on screen, or -1 when that map has no tab; for example,
        /// tabs A, B, C with B shown give index 1. The new items are also cached in tabItems for
        /// FileMG_TabIndexChanged.
        /// </summary>
        private void FileMG_TabNodesChanged()
        {
            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            var tabControl = this.centerPanel.tabControl;
            if (FileMG.TabNodes.Count > 0)
            {
                tabControl.Visibility = Visibility.Visible;
            }
            else
            {
                tabControl.Visibility = Visibility.Collapsed;
            }
            int i = 0;
            var tabItems=new List<MindTabItem>();
            int targetIndex = -1;
            foreach (var tabNode in FileMG.TabNodes)
            {
                MindTabItem tabItem = new MindTabItem();
                tabItem.Header = tabNode.MapModel.Name;
                tabItem.Tag = tabNode;
                if(tabNode.MapModel == centerPanel.mindMap.MapModel)
                {
                    targetIndex = i;
                }
                tabItems.Add(tabItem);
                i++;
            }
            this.tabItems.Clear();
            this.tabItems.AddRange(tabItems);
            tabControl.SetTabItems(tabItems);
            tabControl.SelectedIndex = targetIndex;
        }

        /// <summary>
        /// Copy of the last item list built by FileMG_TabNodesChanged. FileMG_TabIndexChanged
        /// searches it by Tag reference.
        /// </summary>
        private List<MindTabItem> tabItems = new List<MindTabItem>();
        /// <summary>
        /// Moves the tab whose Tag is the given tree node to the front of the strip. Nothing
        /// happens when no cached tab matches.
        /// </summary>
        private void FileMG_TabIndexChanged(FileTreeNode treeNode)
        {
            this.tabItems.ForEach(tabItem =>
            {
                if (tabItem.Tag == treeNode)
                {
                    MindTabControl tabControl = this.centerPanel.tabControl;
                    tabControl.MoveItemToFirst(tabItem);

                }
            });
        }

        /// <summary>
        /// Public pass-through so the window can zoom the center panel.
        /// </summary>
        public void ZoomIn()
        {
            this.centerPanel.ZoomIn();
        }

        /// <summary>
        /// Public pass-through for zooming out, the counterpart of ZoomIn.
        /// </summary>
        public void ZoomOut()
        {
            this.centerPanel.ZoomOut();
        }

        /// <summary>
        /// A newly created file is shown with LoadNewData rather than LoadData. Entries that are
        /// not files are ignored.
        /// </summary>
        private void FileListView_NewFileCreated(FileTreeNode node)
        {
            Business.BusinessModel.MapModel tempMapModel = node.MapModel;
            if (tempMapModel.FileType == Business.Enum.MMMapType.File)
            {
                var tempSkin = SkinManager.GetSkinInfo(tempMapModel);
                this.centerPanel.mindMap.LoadNewData(tempMapModel, tempSkin);
            }
        }

        /// <summary>
        /// Runs after a map is shown. It raises MapChanged, copies the map's line thickness, type,
        /// color, caps and background into the global settings page, and clears other lists'
        /// selections by data source. It then allows style editing only for SQLite maps, resets
        /// zoom, selects the matching tab and updates the skin page. It reads
        /// mapModel.RootNodeModel directly, so the map must have its root node model by this point.
        /// </summary>
        private void MindMap_MapChanged(Business.BusinessModel.MapModel mapModel)
        {
            this.MapChanged?.Invoke(true);
            this.RightContentView.FontStylePage.globalSetting.LineThickness = mapModel.RootNodeModel.LineThickness;
            var map = this.centerPanel.mindMap;
            this.RightContentView.FontStylePage.globalSetting.LineType
                = map.GetLineType(null);
            this.RightContentView.FontStylePage.globalSetting.LineColor = map.GetLineColor(null);
            this.RightContentView.FontStylePage.globalSetting.LineCapTypes = map.GetLineCaps(null);
            var tempSkin = this.centerPanel.mindMap.Skin;
            this.RightContentView.FontStylePage.globalSetting.MapBackColor = new SolidColorBrush(map.GetMapBack());

            //清空文件树中当前渲染的子节点
            leftSplitView.fileListView.FileMG.RenderingMap = null;
            //取消其它列表的选中
            switch (map.DatabaseType)
            {
                // Only local SQLite maps become the tree's RenderingMap; every other source leaves
                // it null. The cloud lists are touched only for the External app type, the same
                // check the constructor uses before wiring their handlers.
                case DAL.DatabaseType.SQLite:
                    leftSplitView.recycleListView.Unselect();
                    leftSplitView.fileListView.FileMG.RenderingMap = mapModel;
                    if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
                    {
                        RightContentView.CloudSplitView.cloudFileListView.Unselect();
                        RightContentView.CloudSplitView.recycleListView.Unselect();
                    }
                    break;
                case DAL.DatabaseType.Recycle:
                    leftSplitView.fileListView.Unselect();
                    if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
                    {
                        RightContentView.CloudSplitView.cloudFileListView.Unselect();
                        RightContentView.CloudSplitView.recycleListView.Unselect();
                    }
                    break;
                case DAL.DatabaseType.Cloud:
                    leftSplitView.fileListView.Unselect();
                    leftSplitView.recycleListView.Unselect();
                    if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
                    {
                        RightContentView.CloudSplitView.recycleListView.Unselect();
                    }
                    break;
                case DAL.DatabaseType.CloudRecycle:
                    leftSplitView.fileListView.Unselect();
                    leftSplitView.recycleListView.Unselect();
                    if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
                    {
                        RightContentView.CloudSplitView.cloudFileListView.Unselect();
                    }
                    break;
            }

            // Recycle and cloud maps get style-panel events disabled. MindMap_NodeSelectedChanged
            // repeats the same switch on every selection.
            if (map.DatabaseType != DAL.DatabaseType.SQLite)
            {
                RightContentView.SetEventEnable(false);
            }
            else
            {
                RightContentView.SetEventEnable(true);
            }

            // Each newly shown map starts unzoomed, with both zoom buttons enabled.
            centerPanel.UnZoom();
            centerPanel.ZoomInBtn.IsEnabled = true;
            centerPanel.ZoomOutBtn.IsEnabled = true;

            FileTreeNodeMgr FileMG = this.leftSplitView.fileListView.FileMG;
            MindTabControl tabControl = this.centerPanel.tabControl;
            // Selects the tab of the shown map by identifier. The break leaves n at that tab's
            // position, so the check after the loop keeps the selection. With no match, n runs up
            // to Items.Count and the selection is cleared. For example, tabs A and B with map B
            // shown give index 1; map C gives -1.
            if (tabControl.Items.Count > 0)
            {
                int n = 0;
                foreach (var item in tabControl.Items)
                {
                    if (item is MindTabItem)
                    {
                        var tabItem = item as MindTabItem;
                        if (tabItem.Tag is FileTreeNode)
                        {
                            var treeNode = tabItem.Tag as FileTreeNode;
                            if (treeNode.MapModel.Identifier == mapModel.Identifier)
                            {
                                tabControl.SelectedIndex = n;
                                break;
                            }
                        }
                    }
                    n++;
                }
                if (n >= tabControl.Items.Count)
                {
                    tabControl.SelectedIndex = -1;
                }
            }

            // Passes the map's layout type and the current skin's ListIndex to the skin page so
            // its selection matches the shown map.
            MapLayoutType layoutType = SkinManager.GetInstance().GetMapLayoutType(mapModel);
            this.RightContentView.SkinPickPage.SetCurrentSkinLayout(map, layoutType, tempSkin.ListIndex, false);
        }

        /// <summary>
        /// Marshals to this view's dispatcher before reading the map's background brush. The same
        /// brush then paints the scroll viewer behind the map and the background swatch in the
        /// global settings.
        /// </summary>
        private void MindMap_SkinChanged()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                var bacolorolor = this.centerPanel.mindMap.GetMapBackBrush();
                this.centerPanel.scroll.Background = bacolorolor;
                this.RightContentView.FontStylePage.globalSetting.MapBackColor = bacolorolor;
            })); 
        }

        

        /// <summary>
        /// Applies the skin selected in the list only when the page's layout index or the chosen
        /// skin's index differs from the map's, so choosing the current combination again does
        /// nothing. After a skin is applied, the global line settings are read back from the map so
        /// the panel shows the new skin's values. A selection that is not a SkinInfo is ignored.
        /// </summary>
        private void SkinPickPage_SkinChanged(SkinPickPage skinPage, SkinChangeMode skinChange)
        {
            var selectedItem = skinPage.SkinsListBox.SelectedItem;
            var map = this.centerPanel.mindMap;
            if (selectedItem is SkinInfo)
            {
                var selectedSkinInfo = selectedItem as SkinInfo;

                int mapLayoutIndex = map.GetLayoutIndex();
                if (skinPage.CurrentMapLayoutIndex != mapLayoutIndex ||
                    selectedSkinInfo.SkinIndex != map.MapModel.SkinIndex)
                {
                    map.ConfigSkinInfo(selectedSkinInfo, skinPage.SkinsListBox.SelectedIndex, skinPage.CurrentTabIndex, skinChange);

                    this.RightContentView.FontStylePage.globalSetting.LineType = map.GetLineType(null);
                    string backColor = map.GetLineColor(null);
                    this.RightContentView.FontStylePage.globalSetting.LineColor = backColor;
                    this.RightContentView.FontStylePage.globalSetting.LineThickness = map.GetLineThickness(null);
                    this.RightContentView.FontStylePage.globalSetting.LineCapTypes = map.GetLineCaps(null);
                    
                   
                }
            }
        }

        /// <summary>
        /// Enables style-panel events by data source, pushes any selected lines to the line page,
        /// and syncs node styles unless a node is being text-edited. It then picks the style tab
        /// from a sum: lines add 4, nodes add 1, and an empty selection becomes 2. For example, one
        /// line plus two nodes gives 5, and nodes alone give 1.
        /// </summary>
        private void MindMap_NodeSelectedChanged(List<MindBaseNode> nodes)
        {
            var map = this.centerPanel.mindMap;
            if (map.DatabaseType != DAL.DatabaseType.SQLite)
            {
                RightContentView.SetEventEnable(false);
            }
            else
            {
                RightContentView.SetEventEnable(true);
            }

            int selectType = 0;
            if (map.CurrentSelectedLines.Count > 0)//线选中
            {
                this.RightContentView.FontStylePage.nodeSetting.lineSetting.SyncLines(map.CurrentSelectedLines, map);
                selectType += 4;
            }
            if (nodes != null && nodes.Count > 0) //节点选中
            {
                // Node styles are not synced while the edit node is text-editing, but the node
                // part of selectType is still added.
                if (map.CurrentEditNode == null || !map.CurrentEditNode.IsEditing)
                {
                    SyncNodes(nodes);
                }
                selectType += 1;
            }
            if (selectType == 0)
            {
                selectType = 2;
            }
            this.RightContentView.FontStylePage.SetCurrentTabPage(selectType, map.IsFlowChart());

        }

        /// <summary>
        /// Fills the node style page and the shared CustomAttributeManager from the selected nodes;
        /// only MindNormalNode entries count. The first normal node supplies border color, back
        /// color and border type. A later node with a different color sets that value to null, and
        /// once null it stays null. For example, back colors red, red, blue give null, while the
        /// border type always comes from the first node. The manager's handler is replaced on each
        /// call, so panel edits route through GetAttributeChangedEvent.
        /// </summary>
        public void SyncNodes(List<MindBaseNode> nodes)
        {
            SolidColorBrush borderColor = null;
            SolidColorBrush backColor = null;
            Business.Enum.MMBorderType borderType = Business.Enum.MMBorderType.None;
            int i = 0;
            List<CustomAttribute> list = new List<CustomAttribute>();
            foreach (var node in nodes)
            {
                if(node is MindNormalNode)
                {
                    var normalNode = node as MindNormalNode;
                    list.Add(normalNode.GetCustomAttribute());
                    if(i==0)
                    {
                        borderColor = normalNode.BorderColor;
                        backColor = normalNode.BackColor;
                        borderType = normalNode.NodeModel.BorderType;
                    }
                    if(borderColor!=null&&
                        !normalNode.BorderColor.Color.Equals(borderColor.Color))
                    {
                        borderColor = null;
                    }
                    if (backColor != null &&
                        !normalNode.BackColor.Color.Equals(backColor.Color))
                    {
                        backColor = null;
                    }
                    i++;
                }
            }
            // With no normal nodes selected, a fresh CustomAttribute is used instead of combining
            // an empty list.
            CustomAttribute customAttribute = new CustomAttribute();
            if(list.Count>0)
            {
                customAttribute = CustomAttribute.CombineAttributes(list);
            }
           
            FontInfo fontInfo = new FontInfo();

            var nodeStylePage = this.RightContentView.FontStylePage.nodeSetting;
            CustomAttributeManager.ShareInstance().CustomAttribute = customAttribute;
            CustomAttributeManager.ShareInstance().AttributeChanged = GetAttributeChangedEvent();
            nodeStylePage.BorderType = borderType;
            nodeStylePage.BackColor = backColor;
        }

        /// <summary>
        /// Builds the callback the attribute manager calls when the panel edits an attribute, and
        /// dispatches on the change type. Underline and strikethrough share one handler. Border and
        /// background color strings are parsed into brushes; an empty string or a parse failure
        /// passes a null brush on. Change types not listed are ignored.
        /// </summary>
        private CustomAttribute.AttributeChangedEventHandler GetAttributeChangedEvent()
        {
            CustomAttribute.AttributeChangedEventHandler handle = new CustomAttribute.AttributeChangedEventHandler((attribute, changeType) =>
            {
                switch (changeType)
                {
                    case AttributeChangeType.TextFontName:
                        {
                            this.FontStylePage_FontNameChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextFontSize:
                        {
                            this.FontStylePage_FontSizeChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextBold:
                        {
                            this.FontStylePage_BoldChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextItalic:
                        {
                            this.FontStylePage_ItalicChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextUnderline:
                        {
                            this.NodeSetting_MarklineChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextStrikeThrough:
                        {
                            this.NodeSetting_MarklineChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextAligment:
                        {
                            this.FontStylePage_AligmentChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextForeground:
                        {
                            this.NodeSetting_ForegroundChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.TextBackground:
                        {
                            this.NodeSetting_BackgroundChanged(attribute, changeType);
                            break;
                        }
                    case AttributeChangeType.NODE_BORDER_COLOR:
                        {
                            SolidColorBrush brushColor = null;
                            if (!string.IsNullOrEmpty(attribute.BorderColor))
                            {
                                try
                                {
                                    brushColor = Common.Utils.ColorBrushFromARGBString(attribute.BorderColor);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            this.FontStylePage_BorderColorChanged(brushColor);
                            break;
                        }
                    case AttributeChangeType.NODE_BACKGROUND_COLOR:
                        {
                            SolidColorBrush bkColor = null;
                            if (!string.IsNullOrEmpty(attribute.ContentColor))
                            {
                                try
                                {
                                    bkColor = Common.Utils.ColorBrushFromARGBString(attribute.ContentColor);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            this.FontStylePage_BackColorChanged(bkColor);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            });
            return handle;
        }

        /// <summary>
        /// Casts the stored alignment to TextAlignment and applies it to each normal node in one
        /// undo transaction. Unlike the other text handlers, it does not call SetWholeAttribute.
        /// </summary>
        private void FontStylePage_AligmentChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            var selectedNodes = this.centerPanel.mindMap.CurrentSelectedNodes;
            this.centerPanel.mindMap.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetAlignmentWithUndo((TextAlignment)attribute.Alignment);
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// A size of zero or less falls back to FontUtil.DefaultFontSize.
        /// NodesAttributeSettingAction applies the whole attribute before the size is set on each
        /// node.
        /// </summary>
        private void FontStylePage_FontSizeChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            var map = this.centerPanel.mindMap;
            double size = attribute.FontSize;
            if (size <= 0)
            {
                size = FormulaTextEditor.Data.FontUtil.DefaultFontSize;
            }
            NodesAttributeSettingAction(attribute, changeType, (normalNode) =>
            {
                normalNode.SetFontSizeWithUndo(size, false);
            });
        }

        /// <summary>
        /// Each node keeps its own style value when the font name changes. A stored style outside 0
        /// to 3 is treated as 0 before the typeface is built.
        /// </summary>
        private void FontStylePage_FontNameChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            var fontName = attribute.FontName;

            NodesAttributeSettingAction(attribute, changeType, (normalNode) =>
            {
                int fontStyle = normalNode.NodeModel.FontStyle;                
                if (fontStyle < 0 || fontStyle >= 4)
                {
                    fontStyle = 0;
                }
                Typeface typeface = FormulaTextEditor.Data.FontUtil.CreateTypeface(fontName, fontStyle);
                normalNode.SetFontWithUndo(typeface, fontStyle, false);
            });
        }

        /// <summary>
        /// The style value is kept in 0 to 3. This code adds or removes 2 for bold, and the italic
        /// handler adds or removes 1, so the other part is preserved. For example, 1 with bold on
        /// becomes 3, 3 with bold off becomes 1, and 2 with bold on stays 2. Each node's own font
        /// name is reused for the new typeface.
        /// </summary>
        private void FontStylePage_BoldChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            var isBold = attribute.IsBold;
            NodesAttributeSettingAction(attribute, changeType, (normalNode) =>
            {
                int fontStyle = normalNode.NodeModel.FontStyle;
                if (fontStyle < 0 || fontStyle >= 4)
                {
                    fontStyle = 0;
                }
                if (isBold)
                {
                    if (fontStyle < 2)
                    {
                        fontStyle += 2;
                    }
                }
                else
                {
                    if (fontStyle >= 2)
                    {
                        fontStyle -= 2;
                    }
                }

                var fontName = normalNode.NodeModel.FontName;
                Typeface typeface = FormulaTextEditor.Data.FontUtil.CreateTypeface(fontName, fontStyle);
                normalNode.SetFontWithUndo(typeface, fontStyle, false);
            });
        }

        /// <summary>
        /// Italic changes only the low part of the style value: turning it on gives 0 to 1 and 2 to
        /// 3, turning it off gives 1 to 0 and 3 to 2. Values that already match are left alone.
        /// </summary>
        private void FontStylePage_ItalicChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            var isItalic = attribute.IsItalic;
            NodesAttributeSettingAction(attribute, changeType, (normalNode) =>
            {
                int fontStyle = normalNode.NodeModel.FontStyle;
                if (fontStyle < 0 || fontStyle >= 4)
                {
                    fontStyle = 0;
                }
                if (isItalic)
                {
                    if (fontStyle % 2 == 0)
                    {
                        fontStyle++;
                    }
                }
                else
                {
                    if (fontStyle % 2 != 0)
                    {
                        fontStyle--;
                    }
                }

                var fontName = normalNode.NodeModel.FontName;
                Typeface typeface = FormulaTextEditor.Data.FontUtil.CreateTypeface(fontName, fontStyle);
                normalNode.SetFontWithUndo(typeface, fontStyle, false);
            });
        }

        /// <summary>
        /// Underline and strikethrough need no extra per-node step beyond SetWholeAttribute.
        /// </summary>
        private void NodeSetting_MarklineChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            NodesAttributeSettingAction(attribute, changeType);
        }

        /// <summary>
        /// Parses the foreground string into a brush; an empty or unparsable string gives null.
        /// Each normal node gets SetWholeAttribute first and then SetTextColorWithUndo with that
        /// brush.
        /// </summary>
        private void NodeSetting_ForegroundChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            SolidColorBrush brushColor = null;
            if (!string.IsNullOrEmpty(attribute.ForegroundColor))
            {
                try
                {
                    brushColor = Common.Utils.ColorBrushFromARGBString(attribute.ForegroundColor);
                }
                catch (Exception)
                {

                }
            }
            NodesAttributeSettingAction(attribute, changeType, (normalNode) =>
            {
                int fontStyle = normalNode.NodeModel.FontStyle;
                if (fontStyle < 0 || fontStyle >= 4)
                {
                    fontStyle = 0;
                }

                normalNode.SetTextColorWithUndo(brushColor);
            });
        }

        /// <summary>
        /// The background text color is carried entirely by SetWholeAttribute, with no extra
        /// per-node action.
        /// </summary>
        private void NodeSetting_BackgroundChanged(CustomAttribute attribute, AttributeChangeType changeType)
        {
            NodesAttributeSettingAction(attribute, changeType);
        }

        private delegate void NodesEnumeratorAction(MindNormalNode node);
        /// <summary>
        /// Shared path for attribute edits. It reads the selected nodes once, then in a single undo
        /// transaction applies the whole attribute to each normal node, followed by the optional
        /// per-node action. needSave is passed through to SetWholeAttribute, and action may be
        /// null.
        /// </summary>
        private void NodesAttributeSettingAction(CustomAttribute attribute, AttributeChangeType changeType,
            NodesEnumeratorAction action = null, bool needSave = true)
        {
            var selectedNodes = this.centerPanel.mindMap.CurrentSelectedNodes;
            this.centerPanel.mindMap.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetWholeAttribute(attribute, changeType, needSave);
                        action?.Invoke(normalNode);
                    }
                }
            }, true, true);
        }

        private void FontStylePage_CellFontChanged(CellSettingPage stylePage)
        {
            var node = this.centerPanel.mindMap.CurrentEditNode;
            if (node.TextEditor.ActiveVisual is VisualTable)
            {
                VisualTable table = node.TextEditor.ActiveVisual as VisualTable;
                VisualTableCell cell = table.ActiveCell;
                if (cell == null)
                {
                    return;
                }
                var editor = cell.Editor;
            }
        }

        /// <summary>
        /// Applies the page's border type to every selected normal node inside one undo
        /// transaction.
        /// </summary>
        private void FontStylePage_BorderTypeChanged(NodeSettingPage stylePage)
        {
            var selectedNodes = this.centerPanel.mindMap.CurrentSelectedNodes;
            this.centerPanel.mindMap.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetBorderTypeWithUndo(stylePage.BorderType);
                    }
                }
            }, true, true);
        }

        /// <summary>
        /// Applies one text brush to every selected normal node in one undo transaction. The brush
        /// is passed through as given, including null.
        /// </summary>
        private void FontStylePage_TextColorChanged(System.Windows.Media.SolidColorBrush color)
        {
            var map = this.centerPanel.mindMap;
            var selectedNodes = map.CurrentSelectedNodes;
            map.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetTextColorWithUndo(color);
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// Applies one border brush to the selected normal nodes in one undo transaction.
        /// GetAttributeChangedEvent also calls this with a possibly null brush.
        /// </summary>
        private void FontStylePage_BorderColorChanged(System.Windows.Media.SolidColorBrush color)
        {
            var map = this.centerPanel.mindMap;
            var selectedNodes = map.CurrentSelectedNodes;
            map.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetBorderColorWithUndo(color);
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// Global line type, thickness and color go to the map as a whole, not through the selected
        /// nodes.
        /// </summary>
        private void FontStylePage_LineTypeChanged(LineSettingPage stylePage)
        {
            var map = this.centerPanel.mindMap;
            Business.Enum.MMLineType type = stylePage.LineType;
            map.LineTypeChange(type);
        }

        private void FontStylePage_LineThicknessChanged(LineSettingPage stylePage)
        {
            var map = this.centerPanel.mindMap;
            Business.Enum.MMLineThickness thickness = stylePage.LineThickness;
            map.LineThicknessChanged(thickness);
        }

        /// <summary>
        /// The map takes line colors as text, so the brush is converted with ColorBrushToRGBAString
        /// first.
        /// </summary>
        private void FontStylePage_LineColorChanged(SolidColorBrush color)
        {
            var map = this.centerPanel.mindMap;
            string colorStr = Common.Utils.ColorBrushToRGBAString(color);
            map.LineColorChanged(colorStr);
        }

        /// <summary>
        /// Back-color counterpart of the border-color handler, also reached from
        /// GetAttributeChangedEvent with a possibly null brush.
        /// </summary>
        private void FontStylePage_BackColorChanged(System.Windows.Media.SolidColorBrush color)
        {
            var map = this.centerPanel.mindMap;
            var selectedNodes = map.CurrentSelectedNodes;
            map.RunUndoTransection(() =>
            {
                foreach (var node in selectedNodes)
                {
                    if (node is MindNormalNode)
                    {
                        MindNormalNode normalNode = node as MindNormalNode;
                        normalNode.SetBackColorWithUndo(color);
                    }
                }
            }, true, false);
        }

        /// <summary>
        /// Per-line edits: each selected line asks its AttachedNode to change that line, all inside
        /// one undo transaction. The thickness and cap handlers below follow the same pattern.
        /// </summary>
        private void NodeLine_LineColorChanged(NodeLinePage linePage)
        {
            var lineColor = linePage.LineColor;
            var map = this.centerPanel.mindMap;
            var selectedLines = map.CurrentSelectedLines;
            map.RunUndoTransection(() =>
            {
                foreach (var line in selectedLines)
                {
                    line.AttachedNode.SetLineColorUndo(line, lineColor);
                }
            }, true, false);
        }

        private void NodeLine_LineThicknessChanged(NodeLinePage linePage)
        {
            var thickness = linePage.LineThickness;
            var map = this.centerPanel.mindMap;
            var selectedLines = map.CurrentSelectedLines;
            map.RunUndoTransection(() =>
            {
                foreach (var line in selectedLines)
                {
                    line.AttachedNode.SetLineThicknessUndo(line, thickness);
                }
            }, true, false);
        }

        private void NodeLine_LineCapChanged(NodeLinePage linePage)
        {
            var lineCaps = linePage.LineCapTypes;
            var map = this.centerPanel.mindMap;
            var selectedLines = map.CurrentSelectedLines;
            map.RunUndoTransection(() =>
            {
                foreach (var line in selectedLines)
                {
                    line.AttachedNode.SetLineCapsWithUndo(line, lineCaps);
                }
            }, true, false);
        }

        /// <summary>
        /// Reloads everything after an account switch. The local tree and the recycle list load on
        /// the UI thread, and the cloud lists refresh through published events. With needAutoSync,
        /// local data is marked as loaded. The Knowledge app type always syncs; other types sync
        /// only when the list is non-null and empty. For example, an empty list starts a sync,
        /// while three workspaces or null do not.
        /// </summary>
        public void ReloadFileListsForAccountSwitch(List<Business.BusinessModel.WorkSpaceModel> workSpaceModels, bool needAutoSync = false)
        {
            if (workSpaceModels != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.leftSplitView.LoadData(workSpaceModels, false);
                }));
            }

            // 从业务线程转到UI线程执行
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.leftSplitView.recycleListView.LoadRecycleData();
            }));
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.RefreshCloudFileList>().Publish(true);
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.RefreshCloudRecycleList>().Publish(true);
            if (needAutoSync)
            {
                FileSyncManager.GetInstance().LocalDataLoaded = true;
                if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Knowledge)
                {
                    this.AutoSyncTask();
                }
                else
                {
                    if (workSpaceModels != null && !workSpaceModels.Any())
                    {
                        this.AutoSyncTask();
                    }
                }
            }
        }

        /// <summary>
        /// Starts a sync only when a token exists and no auto sync is running. It clears the
        /// conflict flag, publishes the loading status and sets IsHandSyncing. On success it
        /// reloads the tree when workspaces came back and a reload is asked for, refreshes the
        /// recycle list on request, and publishes the maps to upload. On failure it clears both
        /// syncing flags and publishes the status code.
        /// </summary>
        public void AutoSyncTask()
        {
            if (!string.IsNullOrEmpty(Business.User.Instance.token))
            {
                if (FileSyncManager.GetInstance().IsAutoSyncing)
                {
                    return;
                }
                FileSyncManager.GetInstance().IsConflictExist = false;
                //开始自动同步
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.DataSyncingFileStatusEvent>().Publish((int)MindNetCommon.SyncingFileStatus.AutoSyncLoading);
                FileSyncManager.GetInstance().IsHandSyncing = true;
                FileSyncManager.GetInstance().AutoSyncFileList(new FileSyncManager.SyncSucceedCallback((succeedResult) =>
                {
                    this.Dispatcher.Invoke(new Action(()=>
                    {
                        if (succeedResult.WorkSpaceModels.Count > 0 
                            && succeedResult.NeedReloadLocalFileList)
                        {
                            leftSplitView.LoadData(succeedResult.WorkSpaceModels, succeedResult.NeedReRenderMap);
                        }
                        if (succeedResult.NeedReloadLocalRecycleFileList)
                        {
                            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.RefreshLocalRecycleList>().Publish(true);
                        }
                        // The upload list is mapped through GetRenderingMaps, and maps whose
                        // knowledge upload failed earlier are added by identifier. Duplicates are
                        // then removed with MapComparer, so a map found in both sources is
                        // published once.
                        succeedResult.NeedUploadKnowledgeLibMaps = FileSyncManager.GetInstance().GetRenderingMaps(succeedResult.NeedUploadKnowledgeLibMaps);
                        List<KnowledgeUpdateModel> failedKnowledgeModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                        if (failedKnowledgeModels != null && failedKnowledgeModels.Any())
                        {
                            List<string> faildKnowledgeIds = new List<string>();
                            failedKnowledgeModels.ForEach(model =>
                            {
                                if (model != null)
                                {
                                    faildKnowledgeIds.Add(model.Identifier);
                                }
                            });
                            succeedResult.NeedUploadKnowledgeLibMaps.AddRange(FileSyncManager.GetInstance().GetRenderingMaps(faildKnowledgeIds));
                            succeedResult.NeedUploadKnowledgeLibMaps = succeedResult.NeedUploadKnowledgeLibMaps.Distinct(new Business.BusinessModel.MapComparer()).ToList();
                        }
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.DataSyncStatusEvent>().Publish(succeedResult.NeedUploadKnowledgeLibMaps);
                    }));
                }), new FileSyncManager.SyncFailedCallback((failedResult) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        FileSyncManager.GetInstance().IsHandSyncing = false;
                        FileSyncManager.GetInstance().IsAutoSyncing = false;
                        FileSyncManager.GetInstance().PublishSyncState(failedResult.TaskStatusCode);
                    }));

                }), new FileSyncInfo());

            }
        }
        /// <summary>
        /// Timer-driven sync step. It returns without action when there is no user, no token, no
        /// connection, a sync already running, or an unresolved conflict. IsHandSyncing is cleared
        /// before the sync starts. Success handling runs on the application dispatcher, and any
        /// exception there resets IsAutoSyncing. The failure callback resets IsAutoSyncing
        /// directly.
        /// </summary>
        private void LoopAutoSyncExe()
        {
            if (Business.User.Instance == null || string.IsNullOrEmpty(Business.User.Instance.token) || !Business.User.Instance.isOnline)
            {
                return;
            }
            else
            {
                if (FileSyncManager.GetInstance().IsAutoSyncing)
                {
                    return;
                }
                else
                {
                    if (FileSyncManager.GetInstance().IsConflictExist)
                    {
                        return;
                    }
                    else
                    {

                        FileSyncManager.GetInstance().IsHandSyncing = false;
                        FileSyncManager.GetInstance().AutoSyncFileList(new FileSyncManager.SyncSucceedCallback((succeedResult) =>
                         {
                             Application.Current.Dispatcher.Invoke(new Action(() =>
                             {
                                 try
                                 {
                                     if (succeedResult.WorkSpaceModels != null
                                     && succeedResult.NeedReloadLocalFileList)
                                     {
                                         leftSplitView.LoadData(succeedResult.WorkSpaceModels, !succeedResult.NeedReRenderMap);
                                     }
                                         
                                     if (succeedResult.NeedReloadLocalRecycleFileList)
                                     {
                                         Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.RefreshLocalRecycleList>().Publish(true);
                                     }
                                     succeedResult.NeedUploadKnowledgeLibMaps = FileSyncManager.GetInstance().GetRenderingMaps(succeedResult.NeedUploadKnowledgeLibMaps);
                                     List<KnowledgeUpdateModel> failedKnowledgeModels = KnowledgeUploadTool.ShareTool().GetFailedKnowledgeModels();
                                     if (failedKnowledgeModels != null && failedKnowledgeModels.Any())
                                     {
                                         List<string> faildKnowledgeIds = new List<string>();
                                         failedKnowledgeModels.ForEach(model =>
                                         {
                                             if (model != null)
                                             {
                                                 faildKnowledgeIds.Add(model.Identifier);
                                             }
                                         });
                                         succeedResult.NeedUploadKnowledgeLibMaps.AddRange(FileSyncManager.GetInstance().GetRenderingMaps(faildKnowledgeIds));
                                         succeedResult.NeedUploadKnowledgeLibMaps = succeedResult.NeedUploadKnowledgeLibMaps.Distinct(new Business.BusinessModel.MapComparer()).ToList();
                                     }
                                     Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.DataSyncStatusEvent>().Publish(succeedResult.NeedUploadKnowledgeLibMaps);
                                 }
                                 catch (Exception)
                                 {
                                     FileSyncManager.GetInstance().IsAutoSyncing = false;
                                 }
                             }));

                         }), new FileSyncManager.SyncFailedCallback((failedResult) =>
                         {
                             FileSyncManager.GetInstance().IsAutoSyncing = false;
                         }), new FileSyncInfo());
                    }
                }
            }
        }
        /// <summary>
        /// Answers FileSyncManager's edit-state query from the mind map.
        /// </summary>
        private bool MainContentView_CheckEditStateEvent()
        {
            return this.centerPanel.mindMap.EditingState();
        }

        /// <summary>
        /// Sync interval in milliseconds; the default 300000 is five minutes. LoadData replaces it
        /// with the cloud setting, and UpdateAutoSyncHandler can change it later.
        /// </summary>
        private int autoSyncInterval = 300000;
        /// <summary>
        /// Milliseconds counted since the last timer-driven sync. The timer advances it only while
        /// no sync is running.
        /// </summary>
        private int counter;
        /// <summary>
        /// Loads the local tree on the UI thread. For the Knowledge app type only, it reads the
        /// cloud interval and starts the timer. counter starts at the full interval, so the first
        /// tick already reaches the threshold: with 300000, the first tick makes it 301000, resets
        /// it to 0 and syncs, and the next sync comes about 300 ticks later. The timer is created
        /// once; later calls only refresh the interval and counter.
        /// </summary>
        public void LoadData(List<Business.BusinessModel.WorkSpaceModel> workSpaceModels)
        {
            // 从业务线程转到UI线程执行
            Application.Current.Dispatcher.Invoke(new Action(() =>
             {
                 leftSplitView.LoadData(workSpaceModels);
             }));

            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.Knowledge)
            {
                CloudData cloudData = CloudData.ShareInstance();
                cloudData.CloudSyncTimeInitial();
                autoSyncInterval = cloudData.CloudTimeInterval * 1000;
                
                // AutoSyncDelay is the initial timer delay in milliseconds. A missing key becomes
                // 0 through System.Convert.ToInt32(null), which starts ticking immediately; text that is
                // not a number throws here.
                int delay = System.Convert.ToInt32(ConfigurationManager.AppSettings["AutoSyncDelay"]);
                counter = autoSyncInterval;
                if (threadTimer == null)
                {
                    // Ticks every 1000 ms after the configured delay. counter does not advance
                    // during a sync, so a long sync pushes the next one later.
                    threadTimer = new Timer((state) =>
                    {
                        if (!FileSyncManager.GetInstance().IsAutoSyncing)
                        {
                            counter += 1000;
                        }
                        if (counter >= autoSyncInterval && !FileSyncManager.GetInstance().IsAutoSyncing)
                        {
                            counter = 0;
                            LoopAutoSyncExe();
                        }

                    }, null, delay, 1000);
                }
            }
        }

        /// <summary>
        /// Ignores the change when the map is both FileSyncManager's RenderingMap and already shown
        /// in the mind map. Otherwise it records the map as the rendering map and loads it from
        /// SQLite. Entries that are not files are ignored.
        /// </summary>
        private void LeftSplitView_DisplayMapChanged(Business.BusinessModel.MapModel mapModel)
        {
            if(mapModel==FileSyncManager.GetInstance().RenderingMap
                && centerPanel.mindMap.MapModel==mapModel)
            {
                return;
            }
            if(mapModel.FileType == Business.Enum.MMMapType.File)
            {
                FileSyncManager.GetInstance().RenderingMap = mapModel;
                var tempSkin = SkinManager.GetSkinInfo(mapModel);
                this.centerPanel.mindMap.LoadData(mapModel, tempSkin, DAL.DatabaseType.SQLite);
            }
        }
    }
}
