/*
 * Window header strip that turns a left mouse-button press into an OnDragMoveEvent notification,
 * which the hosting window can use to start moving itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// MainWindowHeader.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowHeader : Grid
    {
        public delegate void DragMoveEvent();
        public event DragMoveEvent OnDragMoveEvent;
        public MainWindowHeader()
        {
            InitializeComponent();
        }



        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Every mouse-down is marked handled, including right and middle clicks, so none of
            // them bubble past the header.
            e.Handled = true;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (OnDragMoveEvent != null)
                {
                    OnDragMoveEvent(); 
                }
            }
        }
    }
}
