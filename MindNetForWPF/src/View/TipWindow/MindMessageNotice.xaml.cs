/*
 * Creates and opens a non-modal notice window that displays a message supplied by the caller.
 */
namespace MindNetForWPF.View.TipWindow
{
    /// <summary>
    /// MindMessageNotice.xaml 的交互逻辑
    /// </summary>
    public partial class MindMessageNotice
    {
        public MindMessageNotice()
        {
            InitializeComponent();
        }

        public static System.Windows.Window ShowInfo(string info, string message)
        {
            MindMessageNotice notice = new MindMessageNotice();
            notice.Des.Text = message;
            // Show does not block, unlike ShowDialog, so the returned window stays open for the
            // caller to close.
            notice.Show();
            return notice;
        }
    }
}
