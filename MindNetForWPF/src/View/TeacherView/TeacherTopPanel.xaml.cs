using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// TeacherTopPanel.xaml 的交互逻辑
    /// </summary>
    public partial class TeacherTopPanel : UserControl
    {
        private TeacherMainWindow window;

        public TeacherTopPanel()
        {
            InitializeComponent();
        }

        private void TeacherButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window only hides it, so one window is made and shown again on later
            // clicks, bound to the shared default teacher data.
            Data.TeacherData teacherData = Data.TeacherDataMgr.DefaultTeacherData();

            if (window == null)
            {
                window = new TeacherMainWindow();
            }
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
