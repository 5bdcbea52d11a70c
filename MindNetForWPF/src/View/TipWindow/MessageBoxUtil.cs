using System.Windows;

namespace MindNetForWPF.View.TipWindow
{
    /// <summary>
    /// 询问、出错、多选提示框，结果用 MessageBoxResult 表示
    /// </summary>
    public static class MessageBoxUtil
    {
        /// <summary>
        /// “取消”/“确定”两个按钮，确定返回 OK，其它返回 Cancel
        /// </summary>
        public static MessageBoxResult ShowQuestion(string message, string detail)
        {
            return ShowQuestion(message, detail, "取消", "确定");
        }

        /// <summary>
        /// okText 按钮返回 OK，cancelText 按钮或关闭窗口返回 Cancel
        /// </summary>
        public static MessageBoxResult ShowQuestion(string message, string detail, string cancelText, string okText)
        {
            int index = MindMessageBox.Show(null, message, detail, false, new[] { cancelText, okText });
            return index == 1 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        public static void ShowError(string message, string detail = null)
        {
            MindMessageBox.Show(null, message, detail, true, new[] { "确定" });
        }

        /// <summary>
        /// 三个按钮：cancelText 返回 Cancel，noText 返回 No，yesText 返回 Yes；关闭窗口返回 Cancel
        /// </summary>
        public static MessageBoxResult ShowMutiChoose(string message, string detail, string cancelText, string noText, string yesText)
        {
            int index = MindMessageBox.Show(null, message, detail, false, new[] { cancelText, noText, yesText });
            switch (index)
            {
                case 1:
                    return MessageBoxResult.No;
                case 2:
                    return MessageBoxResult.Yes;
                default:
                    return MessageBoxResult.Cancel;
            }
        }
    }
}
