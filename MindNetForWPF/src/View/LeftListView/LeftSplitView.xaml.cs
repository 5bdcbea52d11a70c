/*
 * Hosts the left sidebar: a file tree above a foldable local recycle list, separated by a
 * splitter. Selecting a single file goes through FileMgr, and its CurrentMapChanged is passed on
 * as DisplayMapChanged for rendering on the right. LoadData fills FileMgr from workspace models,
 * binds its Nodes to the tree and queues the initial selection. Deletions in the tree refresh the
 * recycle list, and cloud deletion requests reach the sync manager only for the Internal app type.
 * Folding the recycle header resizes grid row 2 and turns the splitter on or off.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.Other;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// LeftSplitView.xaml 的交互逻辑
    /// </summary>
    public partial class LeftSplitView : Border
    {
        /// <summary>
        /// Height that row 2 returns to when the recycle list is unfolded; the fold handler raises
        /// it to at least 140 before use.
        /// </summary>
        private GridLength m_HeightCache = new GridLength(250);

        public FileTreeNodeMgr FileMgr { get; set; }

        public delegate void DisplayMapChange(MapModel mapModel);

        public event DisplayMapChange DisplayMapChanged;

        public LeftSplitView()
        {
            this.InitializeComponent();
            // The splitter starts disabled, matching the recycle header, whose Folded state starts
            // true; it is enabled only while the list is expanded.
            splitter.IsEnabled = false;
            splitter.PreviewDragOver += Splitter_PreviewDragOver;
            splitter.DragCompleted += Splitter_DragCompleted;
            recycleListView.headView.FoldedStateChanged += HeadView_FoldedStateChanged;
            fileListView.FileSearchEvent += FileListView_FileSearchEvent;
            fileListView.FileLoadEvent += FileListView_FileLoadEvent;
            this.Loaded += LeftSplitView_Loaded;
            // FileMgr needs the tree view created by InitializeComponent, and it is handed to
            // fileListView before any file event can reach it.
            FileMgr = new FileTreeNodeMgr(fileListView.treeView);
            FileMgr.CurrentMapChanged += FileMgr_CurrentMapChanged;
            fileListView.FileMG = FileMgr;
            fileListView.SelectionChanged += FileListView_SelectionChanged;
            fileListView.FileDeleted += FileListView_FileDeleted;
            FileMgr.NotifyCloudToDeleteEvent += FileMG_NotifyCloudToDeleteEvent;
        }

        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
           
        }

        /// <summary>
        /// 要求云端删除的事件
        /// </summary>
        /// <param name="needDeleteNode"></param>
        private void FileMG_NotifyCloudToDeleteEvent(MapModel needDeleteNode)
        {
            var app = MindNetUtil.CurrentAppType();
            if (app == MindNetUtil.AppType.Internal && needDeleteNode != null)//智图模式才会去同步操作
            {
                // The whole workspace is removed from the cloud, by WorkSpaceIdentifier; a null
                // map or any other app type does nothing.
                FileSyncManager.GetInstance().DeleteWorkSpaceFromCloud(needDeleteNode.WorkSpaceIdentifier, true);
            }
        }

        /// <summary>
        /// 打开文件通知
        /// </summary>
        /// <param name="workSpaceModels"></param>
        /// <param name="needReRenderMap"></param>
        private void FileListView_FileLoadEvent(List<WorkSpaceModel> workSpaceModels, bool needReRenderMap)
        {
            LoadData(workSpaceModels, needReRenderMap);
        }

        /// <summary>
        /// 本地搜索文件名
        /// </summary>
        /// <param name="keyword"></param>
        private void FileListView_FileSearchEvent(string keyword)
        {
            fileListView.LoadSearchFile(keyword);
        }

        /// <summary>
        /// 文件被删除之后的通知时间
        /// </summary>
        /// <param name="node"></param>
        private void FileListView_FileDeleted(FileTreeNode node)
        {
            // The record count is read on the raising thread, and Dispatcher.Invoke moves the UI
            // work to the UI thread whichever thread raises the event. LoadRecycleData later sets
            // the count again from its own nodes.
            RecycleRepository recycleRepository = new RecycleRepository(DatabaseType.Recycle);
            List<RecycleRecord> recycleRecords = recycleRepository.GetAll();
            Application.Current.Dispatcher.Invoke(() =>
            {
                recycleListView.headView.SetRecycleItemCount(recycleRecords.Count);
                recycleListView.LoadRecycleData();
            });
        }

        //左侧文件列表选中的图数据发生变化
        private void FileListView_SelectionChanged(List<FileTreeNode> selectNodes)
        {
            // Only a single selection changes the current map; empty and multiple selections leave
            // it as it is, and a null single entry throws.
            if(selectNodes.Count==1)
            {
                FileTreeNode fileTreeNode = selectNodes[0];
                if (fileTreeNode != null)
                {
                    FileMgr.ChangeCurrentMapModel(fileTreeNode.MapModel);
                }
                else
                {
                    throw new Exception("列表选中项数据类型异常");
                }
            }
        }

        private void LeftSplitView_Loaded(object sender, RoutedEventArgs e)
        {
            FileMgr.InitSelectedNode(null);//渲染最近一次关闭的图
        }

        public void LoadData(List<WorkSpaceModel> workSpaceModels,bool needKeepRenderingMap =false)
        {
            FileMgr.LoadData(workSpaceModels);
            #region 隐藏动态图并绑定文件列表数据
            fileListView.loading.Visibility = Visibility.Collapsed;
            fileListView.treeView.ItemsSource = FileMgr.Nodes;
            // The selection callback is installed only when the file list is already loaded, and
            // BeginInvoke queues it behind the tree update in progress. With needKeepRenderingMap
            // true the map the sync manager is rendering is reselected; otherwise null is passed,
            // as at load time.
            if (fileListView.IsLoaded == true)
            {
                fileListView.TreeViewUpdateAction = () => {
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        FileMgr.InitSelectedNode(needKeepRenderingMap? FileSyncManager.GetInstance().RenderingMap:null);
                    }));
                };
            }
            #endregion
        }

        /// <summary>
        /// 显示图，右侧的渲染
        /// </summary>
        private void FileMgr_CurrentMapChanged()
        {
            DisplayMapChanged?.Invoke(FileMgr.CurrentMapModel);
        }

        private void Splitter_PreviewDragOver(object sender, DragEventArgs e)
        {

        }

        private void HeadView_FoldedStateChanged(bool folded)
        {
            // The folded flag only chooses the tracking message text; the resize below is decided
            // by the row's current height.
            string message = string.Format("用户事件-左侧列表-本地回收站列表{0}", folded == true ? "隐藏" : "显示");
            TrackedMessage trackedMessage = new TrackedMessage(message, MessageType.userEvent, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            var cacheHeight = gridWorkBench.RowDefinitions[2].Height;
            var minHeight = new GridLength(30);
            // The clamp keeps a restored row from opening below the 140 minimum set while
            // expanded; the first unfold uses the initial 250.
            if (m_HeightCache.Value < 140)
            {
                m_HeightCache = new GridLength(140);
            }
            // GridLength.Equals compares both value and unit, so only a pixel row of exactly 30
            // counts as collapsed. Example: expanded at 320, folding stores 320 and sets 30;
            // unfolding then restores 320.
            if (cacheHeight.Equals(minHeight))//文件列表展开
            {
                gridWorkBench.RowDefinitions[2].Height = m_HeightCache;
                splitter.IsEnabled = true;
                gridWorkBench.RowDefinitions[2].MinHeight = 140;
                recycleListView.LoadRecycleData();//加载数据时放在任务队列中执行
            }
            else
            {
                m_HeightCache = gridWorkBench.RowDefinitions[2].Height;
                gridWorkBench.RowDefinitions[2].Height = minHeight;
                splitter.IsEnabled = false;
                gridWorkBench.RowDefinitions[2].MinHeight = 30;
            }
        }
    }
}
