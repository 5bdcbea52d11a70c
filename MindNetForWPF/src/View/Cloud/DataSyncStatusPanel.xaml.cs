/*
 * Shows the progress of data synchronisation in a small panel that reacts to three events from the
 * shared event aggregator: syncing, success and failure. Each handler receives an int from the
 * publisher, moves to the UI thread with a blocking Dispatcher.Invoke, and passes a DataSyncState
 * together with that int to UpdateUploadingState. That method makes the panel visible and shows
 * one of the three images with a matching label text and colour. For every state other than
 * syncing, it starts a three-second timer that collapses the whole panel again.
 */
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Enum;
using MindNetForWPF.View.UserModule;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.Cloud
{
    public partial class DataSyncStatusPanel : UserControl
    {
        public DataSyncStatusPanel()
        {
            InitializeComponent();
            // Subscribing after InitializeComponent means the named images and label exist before
            // any handler can touch them.
            SubscribeEvent();
        }

        private void SubscribeEvent()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncingFileStatusEvent>().Subscribe(DataSyncingFileEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncSuccessStatusEvent>().Subscribe(DataSyncSuccessEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<DataSyncFailedStatusEvent>().Subscribe(DataSyncFailedEvent);
        }
        
        private void DataSyncingFileEvent(int state)
        {
            // Invoke blocks the publishing thread until the update has run on the UI thread,
            // because the images and label can only be changed there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(DataSyncState.Syncing, state);
            });
        }

        private void DataSyncSuccessEvent(int state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(DataSyncState.Success, state);
            });
        }

        private void DataSyncFailedEvent(int state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(DataSyncState.Failed, state);
            });
        }

        #region 更新数据同步状态的UI
        /// <summary>
        /// 更新数据同步状态的UI
        /// </summary>
        public void UpdateUploadingState(DataSyncState dataSyncState, int state)
        {
            // The panel is shown first for every state, so even the fallback branch makes it
            // visible until its timer hides it.
            Visibility = Visibility.Visible;
            if (dataSyncState == DataSyncState.Syncing)
            {
                syncingImage.Visibility = Visibility.Visible;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "数据同步中...";
                // Grey text for the in-progress state; the shared helper turns the hex string into
                // a Color.
                Color color = Utils.ConvertColorFromRGBHexString("#777777");
                statesLabel.Foreground = new SolidColorBrush(color);

                syncSuccessImage.Visibility = Visibility.Collapsed;
                syncFailedImage.Visibility = Visibility.Collapsed;
            }
            else if (dataSyncState == DataSyncState.Success)
            {
                syncSuccessImage.Visibility = Visibility.Visible;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "数据同步完成";
                Color color = Utils.ConvertColorFromRGBHexString("#77C179");
                statesLabel.Foreground = new SolidColorBrush(color);

                syncingImage.Visibility = Visibility.Collapsed;
                syncFailedImage.Visibility = Visibility.Collapsed;
                // The delay runs off the UI thread, so its continuation has to dispatch back
                // before changing Visibility; the panel stays visible for about three seconds
                // after success.
                System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Visibility = Visibility.Collapsed;
                    });
                });
            }
            else if (dataSyncState == DataSyncState.Failed)
            {
                syncFailedImage.Visibility = Visibility.Visible;
                statesLabel.Visibility = Visibility.Visible;
                // The int carried by the failed event is appended in brackets, so a value of 5
                // shows the failure text followed by (5).
                statesLabel.Content = "数据同步失败("+ state+ ")";
                Color color = Utils.ConvertColorFromRGBHexString("#FE6756");
                statesLabel.Foreground = new SolidColorBrush(color);

                syncingImage.Visibility = Visibility.Collapsed;
                syncSuccessImage.Visibility = Visibility.Collapsed;
                System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Visibility = Visibility.Collapsed;
                    });
                });
            }
            else 
            {
                // Any DataSyncState other than the three handled ones clears the label and all
                // images, then hides the panel after the same three-second delay.
                statesLabel.Content = "";
                syncingImage.Visibility = Visibility.Collapsed;
                syncSuccessImage.Visibility = Visibility.Collapsed;
                syncFailedImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Collapsed;
                System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Visibility = Visibility.Collapsed;
                    });
                });
            }
        }
        #endregion

    }
}
