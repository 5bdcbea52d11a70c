/*
 * Serves as the teacher's main window: its header and top menu drag the window, a double-click on
 * the header toggles between normal and maximized, and closing only hides it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MindNetForWPF.Sessions;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// 主窗口（思维导图文件导航栏、显示部分、文件树以及标签栏）
    /// </summary>
    public partial class TeacherMainWindow : HandyControl.Controls.Window
    {
        //构造函数初始化
        public TeacherMainWindow()
        {
            InitializeComponent();
            // DragMove works only while the left mouse button is down.
            this.mainWindowHeader.OnDragMoveEvent += TopMenu_OnDragMoveEvent;
            this.topManu.OnDragMoveEvent += TopMenu_OnDragMoveEvent;
        }

        //窗口拖拽
        private void TopMenu_OnDragMoveEvent()
        {
            this.DragMove();
        }

        //头部双击事件
        private void mainWindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click toggles the state; a minimized window is left as it is.
            int clickCount = e.ClickCount;
            if (clickCount == 2)
            {
                if (WindowState == WindowState.Normal)
                {
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
                else if (WindowState == WindowState.Maximized)
                {
                    this.WindowState = System.Windows.WindowState.Normal;
                }
            }
        }

        //关闭操作 重写窗体关闭事件，取消真正的关闭窗体，只是隐藏窗口
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance alive so it can be shown again
            // later.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }
    }
}
