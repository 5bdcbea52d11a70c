/*
 * Displays the progress of image uploads, driven by three aggregator events: the uploading and
 * success events carry a dictionary of counts, and the error event carries a bool. Each handler
 * queues UpdateUploadingState on the UI thread with InvokeAsync. UpdateUploadingState shows one of
 * three images and a label. For the uploading and success states, it reads the waiting and failed
 * counts from the dictionary when one is given. Success, failure and any other state collapse the
 * panel after three seconds, while the uploading state leaves it visible.
 */
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Enum;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Cloud
{
    public partial class ImageUploadStatusPanel : UserControl
    {
        public ImageUploadStatusPanel()
        {
            InitializeComponent();
            SubscribeEvent();
        }

        private void SubscribeEvent()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadingStatusEvent>().Subscribe(ImageUploadingEevent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadSuccessStatusEvent>().Subscribe(ImageUploadSuccessEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadErrorStatusEvent>().Subscribe(ImageUploadErrorEvent);
        }
        private void ImageUploadingEevent(Dictionary<string, int> uploadInfo)
        {
            // Marshalled to the UI thread, because the labels and images can only be changed
            // there; queued without waiting, because ImageUploader publishes while it holds its lock.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateUploadingState(UploadState.Uploading, uploadInfo);
            });
        }

        private void ImageUploadSuccessEvent(Dictionary<string, int> uploadInfo)
        {
            // The dictionary reference is captured by the lambda, so its counts are read when the
            // queued call runs on the UI thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateUploadingState(UploadState.Success, uploadInfo);
            });
        }

        private void ImageUploadErrorEvent(bool state)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateUploadingState(UploadState.Failed);
            });
        }

        #region 更新图片上传状态的UI
        /// <summary>
        /// 更新图片上传状态的UI
        /// </summary>
        /// <param name="uploadState"></param>
        /// <param name="uploadInfo">uploadInfo比如 key 为waiting和failed</param>
        public void UpdateUploadingState(UploadState uploadState, Dictionary<string, int> uploadInfo=null)
        {

            // Shown before the branch, so each update reappears even if an earlier timer had
            // collapsed the panel.
            Visibility = Visibility.Visible;
            if (uploadState == UploadState.Uploading)
            {
                uploadingImage.Visibility = Visibility.Visible;
                uploadDoneImage.Visibility = Visibility.Collapsed;
                uploadErrorImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Visible;
                if (uploadInfo != null)
                {
                    // TryGetValue leaves the out value at 0 when a key is absent, so a dictionary
                    // holding only waiting=4 shows remaining (4) and failed (0).
                    uploadInfo.TryGetValue("waiting", out int waitingUploadNum);
                    uploadInfo.TryGetValue("failed", out int failedUploadNum);
                    statesLabel.Content = string.Format("图片上传中...剩余({0})，失败({1})", waitingUploadNum, failedUploadNum);
                    
                }
                else
                {
                    // Without a dictionary the label shows only the plain uploading text, with no
                    // counts.
                    statesLabel.Content = "图片上传中...";
                }
            }
            else if (uploadState == UploadState.Success)
            {
                uploadingImage.Visibility = Visibility.Collapsed;
                uploadDoneImage.Visibility = Visibility.Visible;
                uploadErrorImage.Visibility = Visibility.Collapsed;
                statesLabel.Visibility = Visibility.Visible;
                if (uploadInfo != null)
                {
                    // Only the failed count is shown once uploading is done; a missing key again
                    // yields 0.
                    uploadInfo.TryGetValue("failed", out int failedUploadNum);
                    statesLabel.Content = string.Format("图片上传完成！ 其中失败({0})", failedUploadNum);
                }
                else
                {
                    statesLabel.Content = "图片上传完成";
                }
                // The continuation may run off the UI thread, so hiding the panel goes back
                // through the dispatcher about three seconds after completion.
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
                statesLabel.Content = "图片上传失败";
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
