/*
 * Collects feedback text and a contact email, and prefills the email from the signed-in user. The
 * submit button is enabled only while both boxes have text, and any edit hides the last tip. On
 * submit, the input is checked in order: non-blank feedback, non-blank contact, then email format.
 * A failure shows a red inline tip. The feedback is then sent to the server. Only a "200" reply
 * counts as success and closes the window. An exception is reported as a debug TrackedMessage
 * through the event aggregator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.View.UserModule;

namespace MindNetForWPF.View.Help
{
    /// <summary>
    /// FeedbackWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        public FeedbackWindow()
        {
            InitializeComponent();
            // The button starts disabled because both boxes start empty unless an email is
            // prefilled.
            commitBtn.IsEnabled = false;
            tipsTextBlock.Visibility = Visibility.Hidden;
            string email = Business.User.Instance.Email;
            if (!string.IsNullOrEmpty(email))
            {
                contactBox.Text = email;
            }
        }

        /// <summary>
        /// 闪屏提示
        /// </summary>
        /// <param name="message"></param>
        /// <param name="messageType"></param>
        private void ShowMessage(string message, int messageType)
        {
            // Type 0 shows the message in red as an error, and any other value shows it in green.
            tipsTextBlock.Visibility = Visibility.Visible;
            tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                tipsTextBlock.Foreground = new SolidColorBrush(Colors.Red);
            }
            else
            {
                tipsTextBlock.Foreground = new SolidColorBrush(Colors.Green);
            }
        }

        private void CommitBtn_Click(object sender, RoutedEventArgs e)
        {
            string feedbackMsg = feedbackBox.Text;
            string contactMsg = contactBox.Text;
            // The button state only checks for empty text, so whitespace-only input gets this far
            // and is rejected here.
            if (string.IsNullOrEmpty(feedbackMsg) || string.IsNullOrWhiteSpace(feedbackMsg))
            {
                ShowMessage("反馈信息不能为空噢！", 0);
                return;
            }

            if (string.IsNullOrEmpty(contactMsg) || string.IsNullOrWhiteSpace(contactMsg))
            {
                ShowMessage("联系方式不能为空噢！", 0);
                return;
            }

            if (!Utils.IsMailFormat(contactMsg))
            {
                ShowMessage("邮箱格式错误，请重新输入噢！", 0);
                return;
            }

            try
            {
                string soft_name = Utils.GetApplicationName();
                string edition = Utils.GetEdition();

                // The server result is compared as a string, so any reply other than exactly
                // "200", including null, is reported as a failure.
                string result = ServerSessionUtil.SendFeedBack2Server(feedbackMsg, contactMsg, soft_name, edition);
                if (!string.IsNullOrEmpty(result) && result.Equals("200"))
                {
                    MMMessageBox.Show("反馈提交成功!");
                    this.Close();
                }
                else
                {
                    MMMessageBox.Show("提交失败，请稍后重试！");
                }
            }
            catch (Exception ex)
            {
                MMMessageBox.Show("提交失败，请稍后重试！");
                // The user sees a generic failure, and the exception details go only to the
                // published debug message.
                var message = new TrackedMessage("提交意见反馈时出错！", MessageType.Debug, ex);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator
                    .GetEvent<Infrastucture.EventNames.SendMessageEvent>()
                    .Publish(message);
            }
        }

        private string GetEdition()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var edition = version.ToString();
            return edition;
        }

        private void OfficialWebsiteLinkBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://mindmap.example/MindNet/index.html";
            // Process.Start on a URL opens it with the system's default handler.
            System.Diagnostics.Process.Start(url);
        }

        /// <summary>
        /// 更新提交按钮的可用状态
        /// </summary>
        private void UpdateCommitBtnState()
        {
            //提示信息置空
            tipsTextBlock.Visibility = Visibility.Hidden;
            string feedbackMsg = feedbackBox.Text;
            string contactMsg = contactBox.Text;
            // Whitespace counts as text here; blank input is caught only when the button is
            // clicked.
            if (!string.IsNullOrEmpty(feedbackMsg) && !string.IsNullOrEmpty(contactMsg))
            {
                commitBtn.IsEnabled = true;
                return;
            }

            commitBtn.IsEnabled = false;
        }

        private void ContactBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            //更新提交按钮的可用状态
            UpdateCommitBtnState();
        }

        private void FeedbackBox_TextChanged(object sender, RoutedEventArgs e)
        {
            //更新提交按钮的可用状态
            UpdateCommitBtnState();
        }
    }
}
