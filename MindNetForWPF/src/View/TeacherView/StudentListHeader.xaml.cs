using System.Windows.Controls;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// StudentListHeader.xaml 的交互逻辑
    /// 学生列表标题：我的学生(n)，DataContext为TeacherData
    /// </summary>
    public partial class StudentListHeader : UserControl
    {
        public StudentListHeader()
        {
            InitializeComponent();
        }
    }
}
