using System.Windows.Controls;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// FileListHeader.xaml 的交互逻辑
    /// 当前学生的文件列表标题，继承窗口的DataContext(TeacherData)
    /// </summary>
    public partial class FileListHeader : UserControl
    {
        public FileListHeader()
        {
            InitializeComponent();
        }
    }
}
