/*
 * Holds the state a conflict-handling window binds to. Three Visibility properties start collapsed
 * and raise PropertyChanged on every set, so the view shows or hides its waiting, choice and list
 * areas. The view model also holds the conflicting files, the chosen handling type and the result.
 */
using Business.BusinessModel;
using MindNetForWPF.Data.Sync;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace MindNetForWPF.Data.Conflict
{
    /// <summary>
    /// 冲突处理窗口(ConflictSyncWindow)的数据上下文
    /// </summary>
    public class ConflictHandleViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters below raise PropertyChanged even when the new value equals the old one.
        /// </summary>
        private Visibility showWaitingCancel = Visibility.Collapsed;
        private Visibility showChoiceGrid = Visibility.Collapsed;
        private Visibility showConflictList = Visibility.Collapsed;

        /// <summary>
        /// 等待自动同步结束时的等待/取消区域
        /// </summary>
        public Visibility ShowWaitingCancel
        {
            get { return showWaitingCancel; }
            set { showWaitingCancel = value; OnPropertyChanged(nameof(ShowWaitingCancel)); }
        }

        /// <summary>
        /// 确认/取消按钮区域
        /// </summary>
        public Visibility ShowChoiceGrid
        {
            get { return showChoiceGrid; }
            set { showChoiceGrid = value; OnPropertyChanged(nameof(ShowChoiceGrid)); }
        }

        /// <summary>
        /// 冲突文件列表
        /// </summary>
        public Visibility ShowConflictList
        {
            get { return showConflictList; }
            set { showConflictList = value; OnPropertyChanged(nameof(ShowConflictList)); }
        }

        /// <summary>
        /// 检索到的冲突文件
        /// </summary>
        public List<MapModel> ConflictFileModels { get; } = new List<MapModel>();

        /// <summary>
        /// 上传本地或下载云端
        /// </summary>
        public FileSyncConflictHandleType ConflictHandleType { get; set; }

        /// <summary>
        /// Starts as Cancel, so a window closed without a choice reports Cancel unless code sets
        /// another result.
        /// </summary>
        public ConflictHandleResult HandleResult { get; set; } = ConflictHandleResult.Cancel;

        private void OnPropertyChanged(string propertyName)
        {
            // The null check skips the event while no binding has subscribed yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
