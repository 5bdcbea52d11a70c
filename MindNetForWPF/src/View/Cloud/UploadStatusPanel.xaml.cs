/*
 * Shows the state of file uploads with one of three images and a label, driven by three bool
 * events from the shared event aggregator. Each handler blocks its publishing thread with
 * Dispatcher.Invoke and calls UpdateUploadingState with a fixed UploadState. The uploading state
 * keeps the panel visible. Success, failure and any other value make the panel visible, set the
 * matching image and text, then collapse it after three seconds.
 */
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Enum;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Cloud
{
    public partial class UploadStatusPanel : UserControl
    {
        public UploadStatusPanel()
        {
            InitializeComponent();
            // InitializeComponent must come first so the images and label exist before any event
            // handler can run.
            SubscribeEvent();
        }

        private void SubscribeEvent()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadingFileStatusEvent>().Subscribe(UploadingFileEevent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileSuccessStatusEvent>().Subscribe(UploadFileSuccessEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileErrorStatusEvent>().Subscribe(UploadFileErrorEvent);
        }
        private void UploadingFileEevent(bool state)
        {
            // Invoke waits for the UI thread, because the images and label can only be changed
            // there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(UploadState.Uploading);
            });
        }

        private void UploadFileSuccessEvent(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(UploadState.Success);
            });
        }

        private void UploadFileErrorEvent(bool state)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateUploadingState(UploadState.Failed);
            });
        }


        #region 更新文件上传状态的UI
        /// <summary>
        /// 更新文件上传状态的UI
        /// </summary>
        /// <param name="uploadState"></param>
        public void UpdateUploadingState(UploadState uploadState)
        {

            // Made visible before the branch, so every state shows the panel again, including one
            // an earlier timer had collapsed.
            Visibility = Visibility.Visible;
            if (uploadState == UploadState.Uploading)
            {
                uploadingImage.Visibility = Visibility.Visible;
                uploadDoneImage.Visibility = Visibility.Collapsed;
                uploadErrorImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "文件上传中...";
            }
            else if (uploadState == UploadState.Success)
            {
                uploadingImage.Visibility = Visibility.Collapsed;
                uploadDoneImage.Visibility = Visibility.Visible;
                uploadErrorImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "文件上传完成";
                // The delay continuation runs off the UI thread and dispatches back to collapse
                // the panel about three seconds after success.
                Task.Delay(3000).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Visibility = Visibility.Collapsed;
                    });
                });
            }
            else if (uploadState == UploadState.Failed)
            {
                uploadingImage.Visibility = Visibility.Collapsed;
                uploadDoneImage.Visibility = Visibility.Collapsed;
                uploadErrorImage.Visibility = Visibility.Visible;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "文件上传失败";

                // Same three-second hide as the success branch: the failure text stays on screen
                // briefly before the panel collapses.
                Task.Delay(3000).ContinueWith(_ =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Visibility = Visibility.Collapsed;
                    });
                });
            }
            else
            {
                // Any other UploadState clears the label and all images, then hides the panel
                // after the same delay.
                uploadingImage.Visibility = Visibility.Collapsed;
                uploadDoneImage.Visibility = Visibility.Collapsed;
                uploadErrorImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Collapsed;
                statesLabel.Content = "";
                Task.Delay(3000).ContinueWith(_ =>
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
