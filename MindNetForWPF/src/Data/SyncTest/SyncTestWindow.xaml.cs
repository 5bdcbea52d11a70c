/*
 * Test window that runs sync cases through FileSyncManager.SyncTest. A button loads the cases from
 * SyncTestUtil into the list box. Selecting a case shows its local and cloud copies, then syncs it
 * with no conflict handling and shows the result in the compared pane. A use-local or use-cloud
 * choice from that pane syncs new copies with that choice and shows the result in the synced pane.
 * Each sync runs on a background task, and its result is posted back to the UI thread with
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Business.BusinessModel;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.Data.SyncVisualization;

namespace MindNetForWPF.Data.SyncTest
{
    /// <summary>
    /// SyncTestWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SyncTestWindow : Window
    {
        /// <summary>
        /// Static, so all instances of the window share it; OnClosed sets it to true.
        /// </summary>
        protected static bool isClosed = true;
        /// <summary>
        /// 窗口是否已经关闭
        /// </summary>
        public bool IsClosed
        {
            get { return isClosed; }
        }

        /// <summary>
        /// 测试数据
        /// </summary>
        private List<SyncTestDataInfo> testDatas = new List<SyncTestDataInfo>();

        /// <summary>
        /// The test case whose preview is shown in the compared pane; null until a case is selected.
        /// </summary>
        private SyncTestDataInfo _currentTestData;

        /// <summary>
        /// 构造
        /// </summary>
        public SyncTestWindow()
        {
            InitializeComponent();

            syncTestListBox.SelectionChanged += SyncTestListBox_SelectionChanged;
            // The list box holds this list instance, so replacing testDatas also requires
            // resetting ItemsSource, as Button_Click does.
            syncTestListBox.ItemsSource = testDatas;
            localComparedListView.ConflictHandleEvent += LocalComparedListView_ConflictHandleEvent;
        }

        /// <summary>
        /// 处理单个冲突
        /// </summary>
        /// <param name="listView"></param>
        /// <param name="useLocal"></param>
        void LocalComparedListView_ConflictHandleEvent(MindNetForWPF.View.Cloud.SyncFilelistView listView, bool useLocal)
        {
            FileSyncConflictHandleType handleType = FileSyncConflictHandleType.None;
            // The pane's boolean choice becomes the handle type passed to SyncTest.
            if (useLocal)
            {
                handleType = FileSyncConflictHandleType.UseLocal;
            }
            else
            {
                handleType = FileSyncConflictHandleType.UseCloud;
            }
            // The case shown in the compared pane; it stays the same when the list is reloaded.
            SyncTestDataInfo dataInfo = _currentTestData;
            // A case must have been selected first, because dataInfo is dereferenced here. New
            // copies are built so this run does not reuse the objects shown in the local and cloud
            // panes.
            dataInfo.GenerateCopyData();
            // SyncTest runs off the UI thread; the list view may only be updated on the UI thread,
            // hence Dispatcher.Invoke.
            Task.Run(() =>
            {
                List<WorkSpaceModel> syncRst = FileSyncManager.GetInstance().SyncTest(dataInfo.LocalWorkSpaceCopy, dataInfo.CloudWorkSpaceCopy, handleType);
                Dispatcher.Invoke(() => 
                {
                    // A null result leaves the synced pane showing its previous content.
                    if (syncRst != null)
                    {
                        syncedListView.LoadWithWorkSpaceModels(syncRst, WorkspaceListRecordType.Synced);
                    }
                });
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            isClosed = true;
        }

        /// <summary>
        /// 测试用例选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SyncTestListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = syncTestListBox.SelectedIndex;
            // SelectedIndex is -1 when the selection is cleared, for example after ItemsSource is
            // reset; that case is ignored.
            if (index < 0 || index >= testDatas.Count)
            {
                return;
            }
            SyncTestDataInfo dataInfo = testDatas[index];
            _currentTestData = dataInfo;
            if (dataInfo != null)
            {
                ProgressTestData(dataInfo);
            }
        }

        /// <summary>
        /// The local and cloud panes show the Copy lists, while the sync below runs on
        /// LocalWorkSpace and CloudWorkSpace, so the displayed objects are not the ones passed to
        /// SyncTest.
        /// </summary>
        public void ProgressTestData(SyncTestDataInfo dataInfo)
        {
            //先生成副本数据
            dataInfo.GenerateCopyData();
            localListView.LoadWithWorkSpaceModels(dataInfo.LocalWorkSpaceCopy, WorkspaceListRecordType.Local);
            cloudListView.LoadWithWorkSpaceModels(dataInfo.CloudWorkSpaceCopy, WorkspaceListRecordType.Cloud);


            Task.Run(() =>
            {
                List<WorkSpaceModel> result = FileSyncManager.GetInstance().SyncTest(dataInfo.LocalWorkSpace, dataInfo.CloudWorkSpace, FileSyncConflictHandleType.None);
                Dispatcher.Invoke(() => 
                {
                    if (result != null)
                    {
                        localComparedListView.LoadWithWorkSpaceModels(result, WorkspaceListRecordType.Synced);
                    }
                });
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // LoadAllTestItem returns a new list, so ItemsSource is cleared and set again to make
            // the list box show it.
            testDatas = SyncTestUtil.LoadAllTestItem();
            syncTestListBox.ItemsSource = null;
            syncTestListBox.ItemsSource = testDatas;
        }

        private void RecordSwitchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Flips the recording flag on SyncTestUtil and sets the button label according to the
            // new state.
            SyncTestUtil.RecordEnable = !SyncTestUtil.RecordEnable;

            if (SyncTestUtil.RecordEnable)
            {
                RecordSwitchBtn.Content = "开始测试数据记录";
            }
            else
            {
                RecordSwitchBtn.Content = "停止测试数据记录";
            }
        }
    }
}
