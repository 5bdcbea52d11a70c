/*
 * Holds the teacher-side UI state that WPF controls bind to: visibility flags for the teacher
 * entry, settings, shared-account and file-title areas, the student list source, a student-count
 * label and the current student's name. Each bound property's setter stores a value only when it
 * differs from the stored one, then raises PropertyChanged with the property's name, so bindings
 * refresh only on real changes. KnowledgeSyncEnable, CurrentStudentId and CurrentTreeNode raise no
 * notification, so bindings to them will not update when they change.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 教师端数据类
    /// </summary>
    public class TeacherData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name passed in must match the property's name exactly, or bound controls will not
        /// re-read that property.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //授课端是否可以进行知识库同步
        public bool KnowledgeSyncEnable = false;

        //教师首页入口是否显示
        private System.Windows.Visibility _TeacherEntryVisibility = System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Starts as Collapsed, so the teacher entry stays hidden until something sets it to
        /// Visible.
        /// </summary>
        public System.Windows.Visibility TeacherEntryVisibility
        {
            set
            {
                if (_TeacherEntryVisibility != value)
                {
                    _TeacherEntryVisibility = value;
                    OnPropertyChanged("TeacherEntryVisibility");
                }
            }
            get
            {
                return _TeacherEntryVisibility;
            }
        }

        //设置入口是否显示
        private System.Windows.Visibility _SettingVisiblity = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility SettingVisiblity
        {
            set
            {
                if (_SettingVisiblity != value)
                {
                    _SettingVisiblity = value;
                    OnPropertyChanged("SettingVisiblity");
                }
            }
            get
            {
                return _SettingVisiblity;
            }
        }

        //共享授课账号是否显示
        public System.Windows.Visibility _ShareAccountVisibility = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility ShareAccountVisibility
        {
            set
            {
                if (_ShareAccountVisibility != value)
                {
                    _ShareAccountVisibility = value;
                    OnPropertyChanged("ShareAccountVisibility");
                }
            }
            get
            {
                return _ShareAccountVisibility;
            }
        }

        //我的学生列表项
        private object _StudentItemSource;
        /// <summary>
        /// The change check compares references, so filling or emptying the same collection in
        /// place raises nothing. Assign a different object for the binding to refresh.
        /// </summary>
        public object StudentItemSource
        {
            set
            {
                if (_StudentItemSource != value)
                {
                    _StudentItemSource = value;
                    OnPropertyChanged("StudentItemSource");
                }
            }
            get
            {
                return _StudentItemSource;
            }
        }

        //我的学生人数
        private string _StudentCount = "我的学生(0)";
        public string StudentCount
        {
            set
            {
                // The setter wraps the bare count into the label, so assigning "5" stores
                // "我的学生(5)". Writing back the value from the getter wraps it again, giving
                // "我的学生(我的学生(5))". value must not be null, because ToString is called on it.
                string newVal = "我的学生(" + value.ToString() + ")";
                if (_StudentCount != newVal)
                {
                    _StudentCount = newVal;
                    OnPropertyChanged("StudentCount");
                }
            }
            get
            {
                return _StudentCount;
            }
        }

        //正在学习的学生名字
        private string _StudentName = "";
        public string StudentName
        {
            set
            {
                // String inequality compares contents, so assigning an equal name raises no
                // notification.
                if (_StudentName != value)
                {
                    _StudentName = value;
                    OnPropertyChanged("StudentName");
                }
            }
            get
            {
                return _StudentName;
            }
        }

        //教师端文件列表目录名
        private System.Windows.Visibility _FileTitleVisible = System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Collapsed by default, like the other visibility flags.
        /// </summary>
        public System.Windows.Visibility FileTitleVisible
        {
            set
            {
                if (_FileTitleVisible != value)
                {
                    _FileTitleVisible = value;
                    OnPropertyChanged("FileTitleVisible");
                }
            }
            get
            {
                return _FileTitleVisible;
            }
        }

        //当前的学生Id
        public string CurrentStudentId { get; set; }

        //当前树形节点
        public FileTreeNode CurrentTreeNode { get; set; }
    }
}
