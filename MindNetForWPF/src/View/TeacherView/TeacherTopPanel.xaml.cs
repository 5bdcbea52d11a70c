using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// TeacherTopPanel.xaml 的交互逻辑
    /// </summary>
    public partial class TeacherTopPanel : UserControl
    {
        public TeacherTopPanel()
        {
            InitializeComponent();
        }

        private void TeacherButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new window on every click, each bound to the shared default teacher data.
            Data.TeacherData teacherData = Data.TeacherDataMgr.DefaultTeacherData();

            TeacherMainWindow window = new TeacherMainWindow();
            window.DataContext = teacherData;
            Sessions.TeacherMgr.LoadStudentData();
            window.Show();

            // Setting Topmost on and then off brings the new window to the front without keeping
            // it pinned there.
            window.Topmost = true;
            window.Topmost = false;
        }
    }
}
