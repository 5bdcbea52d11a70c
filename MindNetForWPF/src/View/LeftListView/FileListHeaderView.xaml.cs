/*
 * Builds the header bar of the file list, showing or hiding its buttons by app type and forwarding
 * button clicks. Upload publishes an aggregator event and sync raises AutosyncCommand for
 * whichever object subscribed. A conflict marker follows the conflict status published through the
 * shared event aggregator.
 */
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Data;
using Microsoft.Practices.Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.LeftListView
{
    /// <summary>
    /// FileListHeaderView.xaml 的交互逻辑
    /// </summary>
    public partial class FileListHeaderView : Border
    {
        public delegate void DeleWork();
        public event DeleWork AutosyncCommand;
        public FileListHeaderView()
        {
            InitializeComponent();
            // Subscribing at construction means every later status change toggles conflictMark.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SyncConflictExistStatusChanged>().Subscribe(FileSyncConflictExistStatusChanged);
            // uploadBtn is collapsed in both branches, so only syncBtn depends on the app type.
            if (MindNetUtil.CurrentAppType() == MindNetUtil.AppType.External)
            {
                this.uploadBtn.Visibility = Visibility.Collapsed;
                this.syncBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.uploadBtn.Visibility = Visibility.Collapsed;
                this.syncBtn.Visibility = Visibility.Visible;
            }
        }

        private void FileSyncConflictExistStatusChanged(bool conflictExist)
        {
            // Invoke runs the change on the UI thread and blocks the caller until it is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (conflictExist)
                {
                    conflictMark.Visibility = Visibility.Visible;
                }
                else
                {
                    // Hidden keeps the marker's layout space, unlike Collapsed.
                    conflictMark.Visibility = Visibility.Hidden;
                }
            });
        }

        private void UploadBtn_Click(object sender, RoutedEventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<UploadFileEvent>().Publish(true);
        }

        private void SyncBtn_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the event is null, so the click does nothing.
            if(AutosyncCommand != null)
            {
                AutosyncCommand();
            }
        }
    }
}
