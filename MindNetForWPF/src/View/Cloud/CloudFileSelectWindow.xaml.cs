/*
 * Lets the user pick which items to transfer from a modal list: local workspaces to upload, or
 * cloud projects to download. Each Show method sets the mode, fills one shared observable
 * collection with wrapper models and blocks in ShowDialog. Confirming filters the checked wrappers
 * and passes their underlying objects to the matching public delegate before the window closes.
 * Every selection change, whether from the select-all box, a row click or a row checkbox, ends in
 * UpdateState. UpdateState keeps the confirm button and the select-all box in step with the items,
 * and uses a one-shot flag so that its own checkbox changes do not re-apply selection to every
 * item.
 */
using Business.BusinessModel;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudFileSelectWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CloudFileSelectWindow : Window
    {

        public delegate void SelectDownloadModels(List<ProjectListItem> downloadItems);
        public delegate void SelectUploadModels(List<WorkSpaceModel> uploadItems);

        /// <summary>
        /// Set by the caller before a Show method. Only the delegate matching the current mode is
        /// invoked, and a null delegate is skipped.
        /// </summary>
        public SelectUploadModels OnSelectUploadModels;
        public SelectDownloadModels OnSelectDownloadModels;

        enum BackupType
        {
            Upload,
            Download
        }

        /// <summary>
        /// Set by the last Show call; it decides which delegate ConfirmBtn_Click fires and which
        /// wrapper property it reads.
        /// </summary>
        BackupType backupType = BackupType.Download;
        ObservableCollection<CloudFileSelectModel> cloudFileSelectModels = new ObservableCollection<CloudFileSelectModel>();
        /// <summary>
        /// One-shot guard. UpdateState sets it to false just before changing
        /// selectAllCheckbox.IsChecked, so the resulting Checked or Unchecked event only resets it
        /// and returns instead of changing every item. Example: with 3 items all selected,
        /// unchecking one leaves 2 of 3. UpdateState sees the box checked, clears the flag and
        /// unchecks the box, and the Unchecked handler consumes the flag so the other 2 stay
        /// selected.
        /// </summary>
        bool canSelectAll = true;

        public CloudFileSelectWindow()
        {
            InitializeComponent();
        }

        public void ShowUploadAsync(List<WorkSpaceModel> workSpaceModels)
        {
            backupType = BackupType.Upload;
            titleTb.Text = "请选择需要上传的文件";
            subTitleTb.Text = "注意，上传会覆盖云端相同的文件";
            mListbox.ItemsSource = cloudFileSelectModels;
            // The collection is cleared rather than replaced, so the ItemsSource set above keeps
            // pointing at the same instance across calls.
            cloudFileSelectModels.Clear();
            foreach (var item in workSpaceModels)
            {
                CloudFileSelectModel cloudFileSelectModel = new CloudFileSelectModel();
                cloudFileSelectModel.Name = item.name;
                cloudFileSelectModel.WorkSpaceModel = item;
                cloudFileSelectModels.Add(cloudFileSelectModel);
            }
            // Modal: this returns only after the window closes, by which time any callback from
            // ConfirmBtn_Click has already run.
            ShowDialog();
        }

        public void ShowDownloadAsync(List<ProjectListItem> projects)
        {
            backupType = BackupType.Download;
            titleTb.Text = "请选择需要下载的文件";
            subTitleTb.Text = "注意，下载会覆盖本地相同的文件";
            mListbox.ItemsSource = cloudFileSelectModels;
            cloudFileSelectModels.Clear();
            foreach (var item in projects)
            {
                CloudFileSelectModel cloudFileSelectModel = new CloudFileSelectModel();
                cloudFileSelectModel.Name = item.name;
                cloudFileSelectModel.Project = item;
                cloudFileSelectModels.Add(cloudFileSelectModel);
            }
            ShowDialog();
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            List<CloudFileSelectModel> selectSources = new List<CloudFileSelectModel>();
            selectSources.AddRange(this.cloudFileSelectModels);
            selectSources = selectSources.FindAll(p => p.Selected);
            if (backupType == BackupType.Upload)
            {
                List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();

                foreach (var item in selectSources)
                {
                    // Download-mode wrappers carry only a Project, so this check keeps them out of
                    // the upload list; the download branch below does the reverse.
                    if (item.WorkSpaceModel != null)
                    {
                        workSpaceModels.Add(item.WorkSpaceModel);
                    }
                }
                //回调
                OnSelectUploadModels?.Invoke(workSpaceModels);
            }
            else
            {
                List<ProjectListItem> projects = new List<ProjectListItem>();

                foreach (var item in selectSources)
                {
                    if (item.Project != null)
                    {
                        projects.Add(item.Project);
                    }
                }
                //回调
                OnSelectDownloadModels?.Invoke(projects);
            }
            Close();
        }

        private void SelectAllCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (canSelectAll == false)
            {
                canSelectAll = true;
                return;
            }
            selectAllCheckbox.Content = "全不选";
            foreach (var item in cloudFileSelectModels)
            {
                item.Selected = true;
            }
            // Selected is a plain property with no change notification, so the list must be
            // refreshed for the row checkboxes to show the new values.
            mListbox.Items.Refresh();
            UpdateState();
        }

        private void SelectAllCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (canSelectAll == false)
            {
                canSelectAll = true;
                return;
            }
            selectAllCheckbox.Content = "全选";
            foreach (var item in cloudFileSelectModels)
            {
                item.Selected = false;
            }
            mListbox.Items.Refresh();
            UpdateState();
        }

        private void ListBoxItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem listBoxItem = sender as ListBoxItem;
            CloudFileSelectModel cloudFileSelectModel = listBoxItem.DataContext as CloudFileSelectModel;
            cloudFileSelectModel.Selected = !cloudFileSelectModel.Selected;
            // The checkbox handlers below skip this refresh because the checkbox already shows its
            // own new state; here only the model changed, so the list is redrawn.
            mListbox.Items.Refresh();
            UpdateState();
        }

        private void ItemCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            CloudFileSelectModel cloudFileSelectModel = checkBox.DataContext as CloudFileSelectModel;
            cloudFileSelectModel.Selected = true;
            UpdateState();
        }

        private void ItemCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            CloudFileSelectModel cloudFileSelectModel = checkBox.DataContext as CloudFileSelectModel;
            cloudFileSelectModel.Selected = false;
            UpdateState();
        }

        /// <summary>
        /// Confirm is enabled only when at least one item is selected, and the select-all box is
        /// checked only when every item is. Each branch clears canSelectAll only if IsChecked is
        /// really about to change. Assigning the current value raises no event, so without that
        /// check the flag would stay false and swallow the user's next select-all click.
        /// </summary>
        void UpdateState()
        {
            List<CloudFileSelectModel> selectSources = new List<CloudFileSelectModel>();
            selectSources.AddRange(this.cloudFileSelectModels);
            selectSources = selectSources.FindAll(p => p.Selected);
            if (selectSources.Any())
            {
                confirmBtn.IsEnabled = true;
                if (selectSources.Count == cloudFileSelectModels.Count)
                {
                    if (selectAllCheckbox.IsChecked == false)
                    {
                        canSelectAll = false;
                    }
                    selectAllCheckbox.IsChecked = true;
                    selectAllCheckbox.Content = "全不选";
                }
                else
                {
                    if (selectAllCheckbox.IsChecked == true)
                    {
                        canSelectAll = false;
                    }
                    selectAllCheckbox.IsChecked = false;
                    selectAllCheckbox.Content = "全选";
                }
            }
            else
            {
                if (selectAllCheckbox.IsChecked == true)
                {
                    canSelectAll = false;
                }
                confirmBtn.IsEnabled = false;
                selectAllCheckbox.IsChecked = false;
                selectAllCheckbox.Content = "全选";
            }
        }
    }

    /// <summary>
    /// Wraps one list row. A Show method sets either WorkSpaceModel or Project depending on the
    /// mode, and Selected starts false so nothing is chosen until the user acts.
    /// </summary>
    public class CloudFileSelectModel
    {
        public string Name { get; set; }
        public bool Selected { get; set; } = false;

        //本地
        public WorkSpaceModel WorkSpaceModel { get; set; }

        //云端
        public ProjectListItem Project { get; set; }

    }
}
