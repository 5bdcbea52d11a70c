/*
 * Represents one entry of the teacher-side file tree. Each entry holds the MapModel it shows, its
 * parent, and an observable collection of child entries. The constructor starts the entry
 * collapsed, with dragging, inserting and dropping disabled, picks a folder or map icon by file
 * type, and copies the model's name. The inherited Name setter turns CR and LF in that name into
 * spaces. Only FontColor notifies bindings when it changes.
 */
using Business.BusinessModel;
using Business.Enum;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 教师端文件树视图节点
    /// </summary>
    public class TeacherFileTreeNode : TreeNodeBase, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 子节点集合
        /// </summary>
        public ObservableCollection<TeacherFileTreeNode> Children { get; set; }

        /// <summary>
        /// 父节点
        /// </summary>
        public TeacherFileTreeNode Parent { get; set; }

        /// <summary>
        /// 节点对应的思维导图数据
        /// </summary>
        public MapModel MapModel
        {
            get;
            set;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// mapModel must not be null. A FileType other than Folder or File leaves IconPath unset.
        /// </summary>
        public TeacherFileTreeNode(MapModel mapModel, TeacherFileTreeNode parentNode)
        {
            Children = new ObservableCollection<TeacherFileTreeNode>();
            Parent = parentNode;
            MapModel = mapModel;

            IsExpanded = false;
            AllowDrag = false;
            AllowInsert = false;
            AllowDrop = false;

            //设置图标
            if (mapModel.FileType == MMMapType.Folder)
            {
                IconPath = "/MindNetForWPF;component/Resource/Img/list_folder_icon@2x.png";
            }
            else if (mapModel.FileType == MMMapType.File)
            {
                IconPath = "/MindNetForWPF;component/Resource/Img/list_map_icon@2x.png";
            }

            Name = mapModel.Name;
        }

        private string fontColor = "Black";
        public string FontColor
        {
            // Raises PropertyChanged on every assignment, even when the colour is the same.
            set
            {
                fontColor = value;
                OnPropertyChanged("FontColor");
            }
            get
            {
                return fontColor;
            }
        }
    }
}
