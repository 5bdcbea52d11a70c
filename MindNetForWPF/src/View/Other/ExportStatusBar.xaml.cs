/*
 * Shows the progress of a file export as an icon and a label. The constructor subscribes three
 * handlers to export events on the shared event aggregator. Each handler ignores its bool payload,
 * moves onto the UI thread with Dispatcher.Invoke and calls UpdateUploadingState with Exporting,
 * Done or Error. Done and Error stay on screen for three seconds before the control hides itself.
 */
using Infrastucture;
using Microsoft.Practices.Prism.Events;
using MindNetCommon;
using MindNetForWPF.Enum;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// Interaction logic for ExportStatusBar.xaml
    /// </summary>
    public partial class ExportStatusBar : UserControl
    {
        public ExportStatusBar()
        {
            InitializeComponent();
            SubscribeEvent();
        }

        private void SubscribeEvent()
        {
            // Every instance adds its own subscriptions when it is constructed, so each live
            // status bar reacts to the same export events.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportingFileEvent>().Subscribe(ExportingFileEevent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportFileSuccessEvent>().Subscribe(ExportFileSuccessEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportFileErrorEvent>().Subscribe(ExportFileErrorEvent);
        }

        private void ExportingFileEevent(bool state)
        {
            // Dispatcher.Invoke lets these handlers run on any publishing thread, because the
            // controls may only be changed on their own UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UpdateUploadingState(ExportState.Exporting);
            }));
        }

        private void ExportFileSuccessEvent(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UpdateUploadingState(ExportState.Done);
            }));
        }

        private void ExportFileErrorEvent(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UpdateUploadingState(ExportState.Error);
            }));
        }

        /// <summary>
        /// Makes the bar visible first, then shows one of the three icons for each known state. For
        /// example, Error shows exportErrorImage with the failure text and hides the other two
        /// images.
        /// </summary>
        public void UpdateUploadingState(ExportState exportState)
        {
            this.Visibility = Visibility.Visible;
            if (exportState == ExportState.Exporting)
            {
                uploadingImage.Visibility = Visibility.Visible;
                exportDoneImage.Visibility = Visibility.Hidden;
                exportErrorImage.Visibility = Visibility.Hidden;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "导出中...";
            }
            else if (exportState == ExportState.Done)
            {
                uploadingImage.Visibility = Visibility.Hidden;
                exportDoneImage.Visibility = Visibility.Visible;
                exportErrorImage.Visibility = Visibility.Hidden;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "导出完成";
                // The continuation of Task.Delay runs on a pool thread, so the hide is marshalled
                // back through the dispatcher.
                Task.Delay(3000).ContinueWith((Task) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Visibility = Visibility.Hidden;
                    }));
                });
            }
            else if (exportState == ExportState.Error)
            {
                uploadingImage.Visibility = Visibility.Hidden;
                exportDoneImage.Visibility = Visibility.Hidden;
                exportErrorImage.Visibility = Visibility.Visible;
                statesLabel.Visibility = Visibility.Visible;
                statesLabel.Content = "导出失败";
                Task.Delay(3000).ContinueWith((Task) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Visibility = Visibility.Hidden;
                    }));
                });
            }
            else
            {
                // Any other state blanks the icons and the label but leaves the bar visible and
                // empty until the three-second delay hides it.
                uploadingImage.Visibility = Visibility.Hidden;
                exportDoneImage.Visibility = Visibility.Hidden;
                exportErrorImage.Visibility = Visibility.Hidden;
                statesLabel.Visibility = Visibility.Hidden;
                statesLabel.Content = "";
                Task.Delay(3000).ContinueWith((Task) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.Visibility = Visibility.Hidden;
                    }));
                });
            }
        }
    }
}
