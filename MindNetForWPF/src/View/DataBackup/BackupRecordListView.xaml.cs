/*
 * A WPF user control that lists the cloud backup records fetched from the server and shows
 * loading, error and empty states for that list. It lets the user start a new backup and offers a
 * right-click menu to restore one record. Fetching runs on a thread-pool task, and every UI change
 * goes through Application.Current.Dispatcher.Invoke inside UpdateLoadingState and
 * UpdateCloudBackupList. A host window takes part through three delegate fields: SelectionChanged
 * receives the selected record, DataRefreshInvoked fires before a reload, and DataRestore receives
 * a record's lineId once the user confirms a restore. RightClickCloudBackup carries the record
 * under the pointer from the right-click to the menu click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using Business.ICloud;
using File = System.IO.File;

namespace MindNetForWPF.View.DataBackup
{
    /// <summary>
    /// BackupRecordListView.xaml 的交互逻辑
    /// </summary>
    public partial class BackupRecordListView : UserControl
    {
        #region Event

        /// <summary>
        /// Signature for the host callback that receives the newly selected backup record.
        /// </summary>
        public delegate void SelectionChangedEvent(CloudBackup cloudBackup);

        /// <summary>
        /// Plain delegate field rather than an event; BackupHistoryListBox_SelectionChanged invokes
        /// it with each non-null selected CloudBackup.
        /// </summary>
        public SelectionChangedEvent SelectionChanged;
        public delegate void DataRefreshInvokeEvent();

        /// <summary>
        /// Raised by RefreshBtn_Click before the list reload starts, so the host can drop anything
        /// tied to the old list.
        /// </summary>
        public DataRefreshInvokeEvent DataRefreshInvoked;

        public delegate void DataRestoreEvent(string lineId);

        /// <summary>
        /// Receives the lineId of the record the user confirmed in the restore dialog; the host
        /// performs the actual restore.
        /// </summary>
        public DataRestoreEvent DataRestore;
        #endregion

        /// <summary>
        /// Set on each right-click to the CloudBackup under the pointer, or null when the click
        /// missed an item; item_RestoreBackup_Click reads it.
        /// </summary>
        private CloudBackup RightClickCloudBackup;
        /// <summary>
        /// Only wires handlers; loading does not start here, because the host calls
        /// LoadCloudDatabackupHistoryList when the list should appear.
        /// </summary>
        public BackupRecordListView()
        {
            InitializeComponent();
            backupBtn.Click += BackupBtn_Click;
            refreshBtn.Click += RefreshBtn_Click;
            errorRetryPanel.RetryHandler += LoadCloudDatabackupHistoryList;
            backupHistoryListBox.SelectionChanged += BackupHistoryListBox_SelectionChanged;
            backupHistoryListBox.PreviewMouseRightButtonDown += BackupHistoryListBox_PreviewMouseRightButtonDown;
        }

        /// <summary>
        /// Hit-tests the point, then walks up the visual tree until an element is an item container
        /// of itemsControl, and returns that container's data item. ItemFromContainer returns
        /// DependencyProperty.UnsetValue for elements that are not containers, which is what the
        /// loop tests. Reaching the ItemsControl itself, or a parent that is not a UIElement, ends
        /// the walk with null, so clicks on empty space yield no item.
        /// </summary>
        private object GetElementFromPoint(ItemsControl itemsControl, Point point)
        {
            for (UIElement element = itemsControl.InputHitTest(point) as UIElement; element != null;
                element = VisualTreeHelper.GetParent(element) as UIElement)
            {
                // Stops at the control boundary so that ancestors outside the list are never tried
                // as containers.
                if (element == itemsControl)
                {
                    return null;
                }

                object item = itemsControl.ItemContainerGenerator.ItemFromContainer(element);
                if (!item.Equals(DependencyProperty.UnsetValue))
                {
                    return item;
                }
            }

            return null;
        }

        private void BackupHistoryListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-button press as handled so that it is not processed further by the
            // list box and its items.
            e.Handled = true;
            ItemsControl ic = e.Source as ItemsControl;
            Point p = e.GetPosition(ic);
            var item = GetElementFromPoint(ic, p);
            // Each hit on a record rebuilds a one-item menu bound to item_RestoreBackup_Click and
            // installs it as this control's ContextMenu.
            if (item != null && item is CloudBackup cloudBackup)
            {
                RightClickCloudBackup = cloudBackup;
                ContextMenu contextMenu = new ContextMenu();
                System.Windows.Controls.MenuItem restorBackup =
                    Data.MindNetUtil.CreateMenuItem("恢复当前备份", item_RestoreBackup_Click);
                contextMenu.Items.Add(restorBackup);
              
                Style s = this.FindResource(typeof(ContextMenu)) as Style;
                contextMenu.Style = null;
                this.ContextMenu = contextMenu;
            }
            else
            {
                // Clearing both means a right-click on empty space shows no menu and leaves no
                // stale record to restore.
                RightClickCloudBackup = null;
                this.ContextMenu = null;
            }
        }
        
        /// <summary>
        /// Switches the UI to Loading, then requests the backup info on a worker task. A state of
        /// "200" sets Done and fills the list. Any other state, or an exception, sets Error and
        /// resets the title count to 0. errorRetryPanel also uses this method as its retry handler.
        /// The outer catch only covers failure to start the task, because errors in the request are
        /// caught inside it.
        /// </summary>
        public void LoadCloudDatabackupHistoryList()
        {
            UpdateLoadingState(Enum.LoadState.Loading);
            try
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                    CloudBackupInfo cloudBackupInfo =
                        MindNetCommon.ServerSessionUtil.RequestCloudBackupInfo(Business.User.Instance);
                    // A null or empty state counts as failure, just like any value other than
                    // "200".
                    if (!string.IsNullOrEmpty(cloudBackupInfo.state) && cloudBackupInfo.state.Equals("200"))
                    {
                        UpdateLoadingState(Enum.LoadState.Done);
                        List<CloudBackup> cloudBackups = cloudBackupInfo.userDataBackups;
                        UpdateCloudBackupList(cloudBackups);
                    }
                    else
                    {
                        UpdateLoadingState(Enum.LoadState.Error);
                        UpdateCloudBackupList(null);
                    }
                    }
                    catch (Exception ex)
                    {
                        Infrastucture.Logger.LogException("加载云端备份记录列表时出错！", ex);
                        UpdateLoadingState(Enum.LoadState.Error);
                        UpdateCloudBackupList(null);
                    }
                });
            }
            catch (Exception e)
            {
                Infrastucture.Logger.LogException("加载云端备份记录列表时出错！", e);
                UpdateLoadingState(Enum.LoadState.Error);
                UpdateCloudBackupList(null);
            }
        }

        /// <summary>
        /// Runs the backup request on a worker task. state is passed by ref and stays empty if the
        /// call throws, so an exception is reported as a failure message. The result box is shown
        /// on the UI thread, and the record list is not reloaded afterwards.
        /// </summary>
        private void BackupCloudData()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                string state = string.Empty;
                try
                {
                    MindNetCommon.ServerSessionUtil.BackupCloudData(Business.User.Instance, ref state);
                }
                catch (Exception ex)
                {
                    Infrastucture.Logger.LogException("备份云端数据时出错！", ex);
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                    {
                        MindNetCommon.FormAndCtrls.MMMessageBox.Show("备份成功！");
                    }
                    else
                    {
                        MindNetCommon.FormAndCtrls.MMMessageBox.Show("备份失败！");
                    }
                });
            });
        }

        /// <summary>
        /// Always runs on the UI thread. A null list, which comes from the error paths, only sets
        /// the title to 0 and returns, leaving ItemsSource as it was. An empty list shows
        /// noContentTips and hides the list box. Example: with 3 records the title shows (3), the
        /// list becomes visible and the first record is selected.
        /// </summary>
        private void UpdateCloudBackupList(List<CloudBackup> cloudBackups)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (cloudBackups == null)
                {
                    titleLabel.Content = $"备份记录(0)";
                    return;
                }

                titleLabel.Content = $"备份记录({cloudBackups.Count})";
                if (cloudBackups.Count <= 0)
                {
                    noContentTips.Visibility = Visibility.Visible;
                    backupHistoryListBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    noContentTips.Visibility = Visibility.Collapsed;
                    backupHistoryListBox.Visibility = Visibility.Visible;
                }

                if (cloudBackups != null)
                {
                    backupHistoryListBox.ItemsSource = cloudBackups;
                    // Selecting index 0 raises SelectionChanged, so the host loads the first
                    // record's files without a click.
                    backupHistoryListBox.SelectedIndex = 0;
                }
            });
        }

        /// <summary>
        /// Each call first hides noContentTips, which UpdateCloudBackupList shows again for an
        /// empty list. It then toggles the loading and retry panels. The refresh button is disabled
        /// only while Loading, which stops that button from starting overlapping reloads.
        /// </summary>
        private void UpdateLoadingState(Enum.LoadState loadState)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                noContentTips.Visibility = Visibility.Hidden;
                switch (loadState)
                {
                    case Enum.LoadState.Loading:
                        loadingPanel.Visibility = Visibility.Visible;
                        errorRetryPanel.Visibility = Visibility.Hidden;
                        refreshBtn.IsEnabled = false;
                        break;
                    case Enum.LoadState.Done:
                        loadingPanel.Visibility = Visibility.Hidden;
                        errorRetryPanel.Visibility = Visibility.Hidden;
                        refreshBtn.IsEnabled = true;
                        break;
                    case Enum.LoadState.Error:
                        loadingPanel.Visibility = Visibility.Hidden;
                        errorRetryPanel.Visibility = Visibility.Visible;
                        refreshBtn.IsEnabled = true;
                        break;
                }
            });
        }

        private void BackupHistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection becomes null when it is cleared or ItemsSource is replaced; the host
            // is only notified of real records.
            var cloud = backupHistoryListBox.SelectedItem as CloudBackup;
            if (cloud != null)
            {
                SelectionChanged(cloud);
            }
        }

        private void BackupBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupCloudData();
        }
        
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Notifies the host first, so it can cancel and clear its preview before the list
            // reloads.
            DataRefreshInvoked?.Invoke();
            LoadCloudDatabackupHistoryList();
        }
        
        /// <summary>
        /// Removes the menu so it is not reused, and publishes a tracking message. Only then does
        /// it check for a captured record, so the message is published even when none was captured.
        /// Only an OK answer in the confirmation dialog raises DataRestore.
        /// </summary>
        private void item_RestoreBackup_Click(object sender, EventArgs e)
        {
            this.ContextMenu = null;
            Infrastucture.EventNames.TrackedMessage message =
                new Infrastucture.EventNames.TrackedMessage("用户事件-数据备份-恢复备份",
                    Infrastucture.EventNames.MessageType.BLL);
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator
                .GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
            if (RightClickCloudBackup == null) return;
            
            
            MessageBoxResult result = TipWindow.MessageBoxUtil.ShowQuestion("您确定要恢复当前选择的备份数据吗？",
                "恢复后，将会以恢复前云端数据为基础生成新的备份，且云端数据会被当前备份数据覆盖！");
            if (result == MessageBoxResult.OK)
            {
                DataRestore?.Invoke(RightClickCloudBackup.lineId);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
