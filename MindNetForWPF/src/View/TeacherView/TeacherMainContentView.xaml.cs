/*
 * Runs the teacher's main content area, linking the file list, the student list, the central mind
 * map and its tab strip with TeacherDataMgr.MainFileTreeMgr. Control flows both ways: UI events
 * such as a file chosen, a tab chosen, a change in tab count or the previous and next buttons call
 * into the manager, and the manager's events for current map, tab nodes, tab index and
 * previous/next availability refresh the UI. Each tab carries its FileTreeNode in Tag, so the
 * manager's TabNodes and the tab items are rebuilt from one another. A chosen file with no
 * RootNodeModel is first fetched for the current student on a background task and then loaded into
 * the map from the Cloud database type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using WPFMindControls.Node;
using WPFMindControls.Map;
using Business.BusinessModel;
using Common;
using WPFMindControls.Data;
using Business.Enum;
using MindNetForWPF.Data;
using WPFMindControls.Layout;
using DAL;
using MindNetForWPF.Sessions;
using MindNetCommon;
using MindNetForWPF.View.Control;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// TeacherMainContentView.xaml 的交互逻辑
    /// </summary>
    public partial class TeacherMainContentView : UserControl
    {
        public TeacherMainContentView()
        {
            // All handlers are attached after InitializeComponent because they reach the named
            // child controls fileList, studentList and centerPanel.
            InitializeComponent();

            //设置文件面板的回调方法
            this.fileList.CurrentMapModelChanged += new FileListPanel.CurrentMapModelChange(this.LeftSplitView_DisplayMapChanged);//设置左侧文件列表选中文件事件

            //监听学生列表的加载状态
            this.studentList.ChangeLoadingState += ChangeLoadingHandler;
           
           

            #region 设置中间思维导图面板的回调方法
            // Marks the central mind map as used in teacher mode before any map is loaded into it.
            this.centerPanel.mindMap.IsTeacher = true;
            // Fires when the map shown in the center changes; the handler resets zoom and selects
            // the matching tab.
            this.centerPanel.mindMap.MapChanged += new MindMap.MapModelArgEventHandle(MindMap_MapChanged);//设置选中思维导图事件
            this.centerPanel.tabControl.SelectionChanged += new SelectionChangedEventHandler(TabControl_SelectionChanged);//设置选中tab页（从思维导图标签页选择）
            this.centerPanel.tabControl.ItemChanged += new MindTabControl.DeleWork(TabControl_ItemChanged);//监听tab页数量的变化
            #endregion

            // The tab strip starts collapsed; FileMG_TabNodesChanged makes it visible once the
            // manager holds tab nodes.
            this.centerPanel.tabControl.Visibility = Visibility.Collapsed; //隐藏标签页面
            this.centerPanel.fileListFoldBtn.Visibility = Visibility.Collapsed; //隐藏左侧文件列表的缩进按钮
            this.centerPanel.rightViewFoldBtn.Visibility = Visibility.Collapsed; //隐藏右侧样式面板的缩进按钮
            // Previous and next buttons only forward to the manager, which decides which file
            // comes next.
            this.centerPanel.PreFileEvent += new CenterPanel.CenterPanel.DeleWork(this.CenterPanel_PreFileEvent); //播放上一个文件的事件
            this.centerPanel.NextFileEvent += new CenterPanel.CenterPanel.DeleWork(this.CenterPanel_NextFileEvent); //播放下一个文件的事件


            //初始化左侧文件列表中的文件选中回调方法
            TeacherDataMgr.MainFileTreeMgr.CurrentMapChanged += FileMG_CurrentMapChanged;

            //初始化标签页的回调方法
            TeacherDataMgr.MainFileTreeMgr.TabNodesChanged += FileMG_TabNodesChanged;

            //选中标签页中的其它标签思维导图
            TeacherDataMgr.MainFileTreeMgr.TabIndexChanged += FileMG_TabIndexChanged;

            //初始化上一个或下一个文件改变的回调方法
            TeacherDataMgr.MainFileTreeMgr.PreOrNextFilesChanged += FileMG_PreOrNextFilesChanged;
        }

        /// <summary>
        /// Asks the manager to step forward to the next file.
        /// </summary>
        private void CenterPanel_NextFileEvent()
        {
            TeacherDataMgr.MainFileTreeMgr.NextFile();
        }

        private void CenterPanel_PreFileEvent()
        {
            // Asks the manager to step back to the previous file.
            TeacherDataMgr.MainFileTreeMgr.PreFile();
        }

        /// <summary>
        /// Enables each button from the manager's CanPreFile and CanNextFile, so neither can be
        /// pressed at the start or end of the sequence.
        /// </summary>
        private void FileMG_PreOrNextFilesChanged()
        {
            TeacherFileTreeNodeMgr MG = TeacherDataMgr.MainFileTreeMgr;
            //更新上一个下一个播放文件的按钮状态
            Button preBtn = this.centerPanel.PreFileBtn;
            Button nextBtn = this.centerPanel.NextFileBtn;
            preBtn.IsEnabled = MG.CanPreFile();
            nextBtn.IsEnabled = MG.CanNextFile();
        }

        /// <summary>
        /// Loads the manager's current map only when its FileType is File; any other type leaves
        /// the center view unchanged.
        /// </summary>
        private void FileMG_CurrentMapChanged()
        {
            TeacherFileTreeNodeMgr MG = TeacherDataMgr.MainFileTreeMgr;
            MapModel currentMapModel = MG.CurrentMapModel;
            //加载中心视窗的数据
            if (currentMapModel.FileType == MMMapType.File)
            {
                SkinInfo skinInfo = SkinManager.GetSkinInfo(currentMapModel);
                // This path passes true as the last LoadData argument, unlike the file list and
                // tab paths.
                this.centerPanel.mindMap.LoadData(currentMapModel, skinInfo, DatabaseType.Cloud, true);
            }
        }

        /// <summary>
        /// 标签页数量发生变化时的处理函数
        /// </summary>
        private void TabControl_ItemChanged()
        {
            // Rebuilds the manager's TabNodes from the tabs' Tag values, skipping items that are
            // not MindTabItem or whose Tag is not a FileTreeNode.
            TeacherFileTreeNodeMgr MG = TeacherDataMgr.MainFileTreeMgr;
            MindTabControl mindTabControl = this.centerPanel.tabControl;
            List<FileTreeNode> noteTreeNodes = new List<FileTreeNode>();
            if (mindTabControl.Items.Count > 0)
            {
                var i = 0;
                foreach (var item in mindTabControl.Items)
                {
                    if (item is MindTabItem)
                    {
                        MindTabItem tabItem = item as MindTabItem;
                        if (tabItem.Tag is FileTreeNode)
                        {
                            FileTreeNode treeNote = tabItem.Tag as FileTreeNode;
                            noteTreeNodes.Add(treeNote);
                        }
                        ;
                    }
                    ;
                    i++;
                }
                ;
                // The loop has no break, so with any items the counter ends equal to Items.Count
                // and the selection is set to -1 every time.
                if (i >= mindTabControl.Items.Count)
                {
                    mindTabControl.SelectedIndex = -1;
                }
                ;
            }
            ;
            // The list is assigned even when empty; with no nodes left the tab control is hidden.
            MG.TabNodes = noteTreeNodes;
            //更新标签面板的显示状态
            if (noteTreeNodes.Count <= 0)
            {
                mindTabControl.Hide();
            }
            ;
        }

        /// <summary>
        /// 选中标签页的回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Turns a tab click into a file selection in the manager, passing true as the second
            // argument.
            TeacherFileTreeNodeMgr MG = TeacherDataMgr.MainFileTreeMgr;
            MindTabControl mindTabControl = this.centerPanel.tabControl;
            var index = mindTabControl.SelectedIndex;
            // The index is checked because other handlers set SelectedIndex to -1, which also
            // raises this event.
            if (index >= 0 && mindTabControl.Items.Count > index)
            {
                var item = mindTabControl.Items[index];
                if (item is MindTabItem)
                {
                    MindTabItem tabItem = item as MindTabItem;
                    if (tabItem.Tag is FileTreeNode)
                    {
                        FileTreeNode treeNote = tabItem.Tag as FileTreeNode;
                        MG.SetSelectFile(treeNote.MapModel, true);
                    }
                    ;
                }
                ;
            }
            ;
        }

        /// <summary>
        /// 思维导图视窗切换思维导图的回调方法
        /// </summary>
        /// <param name="mapModel"></param>
        private void MindMap_MapChanged(MapModel mapModel)
        {
            //取消缩放
            this.centerPanel.UnZoom();
            this.centerPanel.ZoomInBtn.IsEnabled = true;
            this.centerPanel.ZoomOutBtn.IsEnabled = true;

            //选择标签页中的标签
            MindTabControl mindTabControl = this.centerPanel.tabControl;
            // Resets zoom, re-enables both zoom buttons and then selects the tab whose map
            // Identifier equals the new map's.
            if (mindTabControl.Items.Count > 0)
            {
                var i = 0;
                foreach (var item in mindTabControl.Items)
                {
                    if (item is MindTabItem)
                    {
                        MindTabItem tabItem = item as MindTabItem;
                        if (tabItem.Tag is FileTreeNode)
                        {
                            FileTreeNode treeItem = tabItem.Tag as FileTreeNode;
                            if (treeItem.MapModel.Identifier == mapModel.Identifier)
                            {
                                mindTabControl.SelectedIndex = i;
                                break;
                            }
                            ;
                        }
                        ;
                    }
                    ;
                    i++;
                }
                ;
                // The counter reaches Items.Count only when no tab matched: with three tabs and a
                // match on the second, i stops at 1 and tab 1 is selected; with no match, i
                // becomes 3 and the selection is cleared to -1.
                if (i >= mindTabControl.Items.Count)
                {
                    mindTabControl.SelectedIndex = -1;
                }
                ;
            }
            ;
        }

        /// <summary>
        /// 选中文件列表中的文件执行的回调函数
        /// </summary>
        /// <param name="mapModel"></param>
        private void LeftSplitView_DisplayMapChanged(MapModel mapModel)
        {
            // Only maps of type File are loaded; other types are ignored here.
            if (mapModel.FileType == MMMapType.File)
            {
                SkinInfo skinInfo = SkinManager.GetSkinInfo(mapModel);

                //当前所选文件尚未加载数据，则独立加载
                if (mapModel.RootNodeModel == null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // The loading indicator is shown on the UI thread before the background
                        // request starts.
                        this.centerPanel.mindMap.ShowLoadingHud(true);
                    }));

                    Task.Run(() =>
                    {
                        // The request runs on a thread-pool task for the student held in
                        // TeacherMgr.CurrentStudentId; its callback gets the returned list and a
                        // status string.
                        ServerSessionUtil.RequestStudentMapData(TeacherMgr.CurrentStudentId, mapModel, (list, state) =>
                        {
                            //第一步重构rootModel
                            if (list != null && list.Any() && mapModel != null)
                            {
                                var mapList = new List<MapModel>();
                                mapList.Add(mapModel);
                                TeacherMgr.RebuildRelationship(mapList, list);
                            }

                            // The map is loaded only for status "200"; any other status leaves the
                            // center view as it was.
                            if (state == "200")
                            {
                                // The async lambda is passed as an Action, so Invoke returns at
                                // its first await and the rest runs later on the dispatcher.
                                Application.Current.Dispatcher.Invoke(new Action(async () =>
                                    {
                                        await this.centerPanel.mindMap.LoadData(mapModel, skinInfo, DatabaseType.Cloud);
                                        // Selects the file in the manager with false, unlike the
                                        // tab path, which passes true.
                                        TeacherDataMgr.MainFileTreeMgr.SetSelectFile(mapModel, false);
                                        // Scrolls the root node into view only if the map has a
                                        // root model after loading.
                                        if (mapModel.RootNodeModel != null)
                                        {
                                            MindBaseNode rootNode = this.centerPanel.mindMap.RootNode;
                                            this.centerPanel.mindMap.ScrollNodeToVisibleRect(rootNode);
                                        }
                                    }));
                            }
                            ;
                        });
                        // The indicator is hidden once RequestStudentMapData returns on the
                        // background task, not inside its callback.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.centerPanel.mindMap.ShowLoadingHud(false);
                        }));
                    });
                }
                else
                {
                    // The map already has its content, so it is loaded straight away on the
                    // dispatcher with no server request.
                    Application.Current.Dispatcher.Invoke(new Action(async () =>
                    {
                        await this.centerPanel.mindMap.LoadData(mapModel, skinInfo, DatabaseType.Cloud);
                        TeacherDataMgr.MainFileTreeMgr.SetSelectFile(mapModel,false);
                        if (mapModel.RootNodeModel != null)
                        {
                            MindBaseNode rootNode = this.centerPanel.mindMap.RootNode;
                            this.centerPanel.mindMap.ScrollNodeToVisibleRect(rootNode);
                        }
                    }));
                }

               
            }
            ;
        }

        /// <summary>
        /// Invoking through the application dispatcher lets callers on any thread toggle the file
        /// list's loading indicator.
        /// </summary>
        public void ChangeLoadingHandler(bool state)
        {
            if (state)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    fileList.loading.Visibility = Visibility.Visible;
                }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    fileList.loading.Visibility = Visibility.Collapsed;
                }));

            }
        }

        /// <summary>
        /// Rebuilds the tab strip from the manager's TabNodes and reselects the tab for the current
        /// tree node.
        /// </summary>
        private void FileMG_TabNodesChanged()
        {
            TeacherFileTreeNodeMgr MG = TeacherDataMgr.MainFileTreeMgr;
            MindTabControl mindTabControl = this.centerPanel.tabControl;
            //更新标签面板的显示状态
            if (MG.TabNodes.Count > 0)
            {
                mindTabControl.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the strip's layout space, unlike Collapsed used at start-up and in
                // other paths.
                mindTabControl.Visibility = Visibility.Hidden;
            }
            ;
            //更新标签面板中的列表数据
            var i = 0;
            List<MindTabItem> tabItems = new List<MindTabItem>();
            int currentIndex = -1;
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            foreach (FileTreeNode theNote in MG.TabNodes)
            {
                MindTabItem tabItem = new MindTabItem();
                if (!string.IsNullOrEmpty(theNote.StudentName))
                {
                    // With a student name the header is the student name, a full-width colon and
                    // the map name; otherwise it is the map name alone.
                    tabItem.Header = theNote.StudentName + "：" + theNote.MapModel.Name;
                }
                else
                {
                    tabItem.Header = theNote.MapModel.Name;
                }
                tabItem.Tag = theNote;
                // The current tab is found by comparing MapModel with ==; if no tab matches or
                // there is no current tree node, currentIndex stays -1 and nothing is selected.
                if (theNote.MapModel == teacherData.CurrentTreeNode?.MapModel) {
                    currentIndex = i;
                }
                tabItems.Add(tabItem);
                i++;
            }

           // 记录tabItems,为了实现菜单项的 MoveToFirstTabItem，不然当前tab重复，MoveItemToFirst运行崩溃
            this.tabItems.Clear();
            this.tabItems.AddRange(tabItems);

            // Items are set before the index so the index refers to the new tabs.
            mindTabControl.SetTabItems(tabItems);
            mindTabControl.SelectedIndex = currentIndex;
            
        }

        //为了实现菜单项的 MoveToFirstTabItem，不然当前tab重复，MoveItemToFirst运行崩溃
        private List<MindTabItem> tabItems = new List<MindTabItem>();

        /// <summary>
        /// 选中标签思维导图时执行的回调方法
        /// </summary>
        private void FileMG_TabIndexChanged(FileTreeNode treeNode)
        {

            // Moves to the front every cached tab whose map Identifier matches the given node's; a
            // null node is ignored.
            if (treeNode == null) { return; }
            tabItems.ForEach((tabItem) =>
            {
                if (tabItem?.Tag is FileTreeNode fileTreeNode)
                {
                    if (fileTreeNode.MapModel?.Identifier == treeNode.MapModel?.Identifier)
                    {
                        MindTabControl tabControl = this.centerPanel.tabControl;
                        tabControl.MoveItemToFirst(tabItem);
                    }
                }
            });
        }
    }
}
