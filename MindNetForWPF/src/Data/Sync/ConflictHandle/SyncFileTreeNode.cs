/*
 * Wraps a SyncMapModel as a WPF tree node for the sync conflict view. The constructor links the
 * node to its parent, starts it expanded with drag, insert and drop turned off, and picks an icon
 * and IsMap/IsGroup visibility from the model's FileType. The setters raise PropertyChanged only
 * when a value really changes, so bound views are not refreshed needlessly. DefaultFontColor is
 * worked out again on each read from whether the model carries a ConflictFileId.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace MindNetForWPF.Data.Sync.ConflictHandle
{
    public class SyncFileTreeNode : TreeNodeBase, INotifyPropertyChanged
    {
        #region 成员字段
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With the empty default name, WPF bindings treat the event as a change to every property
        /// of the node.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Children starts empty, and the constructor only stores the parent without adding this
        /// node to the parent's Children, so callers must do that themselves.
        /// </summary>
        public ObservableCollection<SyncFileTreeNode> Children { get; set; }
        public SyncFileTreeNode Parent { get; set; }
        public SyncMapModel SyncMapModel { get; set; }

        /// <summary>
        /// Has no initializer, so it holds Visibility.Visible, the enum's default, until the
        /// constructor or the setter changes it.
        /// </summary>
        Visibility isMap;
        Visibility isGroup = Visibility.Collapsed;

        /// <summary>
        /// While this is false, the FontColor setter drops every assignment without raising a
        /// notification.
        /// </summary>
        public bool canChangeFontColor = true;
        String fontColor = "#FF000000";
        string defaultFontColor = "#FF000000";
        #endregion

        #region 构造方法
        public SyncFileTreeNode(SyncMapModel syncMapModel, SyncFileTreeNode parentNode)
        {
            this.Children = new ObservableCollection<SyncFileTreeNode>();
            this.Parent = parentNode;
            this.SyncMapModel = syncMapModel;
            this.IsExpanded = true;
            this.AllowDrag = false;
            this.AllowInsert = false;
            this.AllowDrop = false;
            // FileType values other than Folder and File set no icon and leave IsMap at its default
            // of Visible and IsGroup at Collapsed.
            if (syncMapModel.FileType == MMMapType.Folder)
            {
                this.IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
                this.IsMap = Visibility.Collapsed;
                this.IsGroup = Visibility.Visible;
            }
            else if (syncMapModel.FileType == MMMapType.File)
            {
                this.IconPath = "/MindNetForWPF;component/Resource/Img/list_map_icon@2x.png";
                this.IsMap = Visibility.Visible;
                this.IsGroup = Visibility.Collapsed;
            }
            this.Name = syncMapModel.Name;    
        }
        #endregion

        #region GetSet方法
        public Visibility IsMap
        {
            get { return isMap; }

            set
            {
                if (isMap != value)
                {
                    isMap = value;
                    OnPropertyChanged("IsMap");
                }
            }
        }
        public Visibility IsGroup
        {
            get { return isGroup; }

            set
            {
                if (isGroup != value)
                {
                    isGroup = value;
                    OnPropertyChanged("IsGroup");
                }
            }
        }
        public String FontColor
        {
            get { return fontColor; }

            set
            {
                if (!canChangeFontColor)
                {
                    return;
                }
                // A null or empty current color takes any new value; otherwise only a different
                // string is stored, so setting "#FF000000" on a fresh node does nothing.
                if (String.IsNullOrEmpty(fontColor) || !fontColor.Equals(value))
                {
                    fontColor = value;
                    OnPropertyChanged("FontColor");
                }
            }
        }
        public String DefaultFontColor
        {
            get
            {
                // A non-empty ConflictFileId gives grey "#FFA0A0A0", and a null model or empty id
                // gives black. No PropertyChanged is raised here, so bindings miss a later
                // ConflictFileId change.
                if (!string.IsNullOrEmpty(this.SyncMapModel?.ConflictFileId))
                {
                    defaultFontColor = "#FFA0A0A0";
                }
                else
                {
                    defaultFontColor = "#FF000000";
                }
                return defaultFontColor;
            }
        }
        #endregion
    }
}
