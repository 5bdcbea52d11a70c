using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.View.TeacherView
{
    /// <summary>
    /// TopManu.xaml 的交互逻辑
    /// </summary>
    public partial class TopManu : UserControl
    {
        public delegate void DragMoveEvent();

        public event DragMoveEvent OnDragMoveEvent;
        public TopManu()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every mouse button is marked handled and the left button starts a window drag, so child elements of this
        /// menu do not receive mouse-down.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (OnDragMoveEvent != null && e.ChangedButton == MouseButton.Left)
            {
                this.OnDragMoveEvent();
            }
        }
    }
}
