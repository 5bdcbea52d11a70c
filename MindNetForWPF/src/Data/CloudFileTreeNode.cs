/*
 * Tree item for a cloud file list, wrapping a MapModel. The constructor sets the item collapsed,
 * disables drag, insert and drop, picks the icon from FileType and copies the name from the model.
 * FontColor raises PropertyChanged so that bound text repaints when the colour changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Business.BusinessModel;
using Business.Enum;

namespace MindNetForWPF.Data
{
    public class CloudFileTreeNode : TreeNodeBase, INotifyPropertyChanged
    {
        #region 属性

        /// <summary>
        /// Starts empty. Adding a child here does not set that child's Parent, which comes only
        /// from the constructor argument.
        /// </summary>
        public ObservableCollection<CloudFileTreeNode> Children { get; set; }

        public CloudFileTreeNode Parent { get; set; }

        public MapModel MapModel { get; set; }

        #endregion

        #region 构造函数

        public CloudFileTreeNode(MapModel mapModel, CloudFileTreeNode parentNode)
        {
            Children = new ObservableCollection<CloudFileTreeNode>();
            Parent = parentNode;
            MapModel = mapModel;
            IsExpanded = false;

            AllowDrag = false;
            AllowInsert = false;
            AllowDrop = false;

            // mapModel must not be null. A FileType other than Folder or File leaves IconPath
            // unset by this constructor.
            if (mapModel.FileType == MMMapType.Folder)
                IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
            else if (mapModel.FileType == MMMapType.File)
                IconPath = "/MindNetForWPF;component/Resource/Img/list_map_icon@2x.png";

            Name = mapModel.Name;
        }

        #endregion

        /// <summary>
        /// Stored as colour text. The setter notifies even when the value does not change.
        /// </summary>
        private string fontColor = "Black";

        public string FontColor
        {
            get { return fontColor; }
            set
            {
                fontColor = value;
                OnPropertyChanged("FontColor");
            }
        }
        /// <summary>
        /// Property PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default empty name tells WPF bindings that every property of the object has changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
