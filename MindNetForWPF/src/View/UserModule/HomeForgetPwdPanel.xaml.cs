/*
 * Offers the same forgot-password email check as ForgetPwdPanel for the home screen: enter an
 * email, request a verification code, then submit email and code to get a temporary token. The
 * text handlers gate the next-step and get-code buttons, and canGetVerifyCode together with
 * StartTimer holds the get-code button disabled for the countdown after a successful request. On
 * success the email and token go to Business.User.Instance and OnSetPwdEvent is raised. Completion
 * here is a real event, so hosts can only subscribe or unsubscribe.
 */
using Business.ICloud;
using System;
using System.Windows.Media;
using System.Windows.Threading;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// 首页-忘记密码
    /// </summary>
    public partial class HomeForgetPwdPanel : System.Windows.Controls.UserControl
    {
        public delegate void SetPwdEvent();
        /// <summary>
        /// Raised only after the server accepts the code; by then User.Instance holds the email and
        /// temporary token the next step needs.
        /// </summary>
        public event SetPwdEvent OnSetPwdEvent;

        /// <summary>
        /// Cleared when a code is sent and set again only when the countdown finishes, which stops
        /// email edits from re-enabling the get-code button during the wait.
        /// </summary>
        bool canGetVerifyCode = true;

        public HomeForgetPwdPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        private void InitConfiguration()
        {
            // Neither button works until the TextChanged handlers run; setting emailBox.Text in
            // UpdateUserInfo raises EmailBox_TextChanged and can enable get-code.
            getVerifyCodeBtn.IsEnabled = false;
            nextStepBtn.IsEnabled = false;
            emailBox.TextChanged += EmailBox_TextChanged;
            verifyBox.TextChanged += VerifyBox_TextChanged;
        }

        /// <summary>
        /// 更新首页的用户邮箱信息
        /// </summary>
        public void UpdateUserInfo()
        {
            Business.User user = Business.User.Instance;
            // An empty stored email leaves whatever the user already typed untouched.
            if (!string.IsNullOrEmpty(user.Email))
            {
                emailBox.Text = user.Email;
            }
        }

        #region Events
        private void VerifyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any change in the code box replaces the previous error or success tip with the
            // neutral privacy note.
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);
            string email = emailBox.Text;
            string verify = verifyBox.Text;
            // Next step needs both an email and a code; either one being empty disables it and
            // gives it a 1-unit border.
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verify))
            {
                nextStepBtn.IsEnabled = true;
                nextStepBtn.BorderThickness = new System.Windows.Thickness(0);
            }
            else
            {
                nextStepBtn.IsEnabled = false;
                nextStepBtn.BorderThickness = new System.Windows.Thickness(1);
            }
        }

        private void EmailBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);
            string email = emailBox.Text;
            string verify = verifyBox.Text;
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verify))
            {
                nextStepBtn.IsEnabled = true;
                nextStepBtn.BorderThickness = new System.Windows.Thickness(0);
            }
            else
            {
                nextStepBtn.IsEnabled = false;
                nextStepBtn.BorderThickness = new System.Windows.Thickness(1);
            }

            // The email's format is not checked here, only that it is non-empty;
            // Utils.IsMailFormat runs on click.
            if (!string.IsNullOrEmpty(email) && canGetVerifyCode)
            {
                getVerifyCodeBtn.IsEnabled = true;
            }
            else
            {
                getVerifyCodeBtn.IsEnabled = false;
            }

        }

        private void GetVerifyCodeBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string email = emailBox.Text;
            if (!Utils.IsMailFormat(email))
            {
                ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }

            ServerHelp help = new ServerHelp();
            // This is a blocking server call. "200" means the code was sent and starts the
            // lockout; "202" is shown as the email already being registered; an empty result,
            // "201" or anything else shows a retry message.
            string result = help.GetVerifyCode(email, 2);
            if (string.IsNullOrEmpty(result))
            {
                ShowMessage("验证码获取失败，请重试!", 0);
                return;
            }
            switch (result)
            {
                case "200":
                    ShowMessage("验证码获取成功!", 1);
                    StartTimer();
                    break;
                case "201":
                    ShowMessage("验证码获取失败，请重试!", 0);
                    break;
                case "202":
                    ShowMessage("该邮箱已注册!", 0);
                    break;
                default:
                    ShowMessage("验证码获取失败，请重试!", 0);
                    break;
            }
        }

        /// <summary>
        /// 60s倒计时
        /// </summary>
        private void StartTimer()
        {
            getVerifyCodeBtn.IsEnabled = false;
            canGetVerifyCode = false;

            // Worked example: the value is decremented before display, so the label reads 59s
            // after one second and 0s after sixty. One more tick takes it to -1, which stops the
            // timer and restores the label.
            double timeCount = 60;

            DispatcherTimer timer = new()
            {
                Interval = new System.TimeSpan(0, 0, 1)
            };
            timer.Tick += (sender, e) =>
            {
                System.Action action = new(() =>
                {
                    // The lambda captures timeCount and timer, so each StartTimer call keeps its
                    // own countdown state.
                    if (--timeCount >= 0)
                    {
                        getVerifyCodeBtn.Content = $"{timeCount}s";
                    }
                    else
                    {
                        timer.Stop();
                        getVerifyCodeBtn.Content = "获取验证码";
                        string email = emailBox.Text;
                        // Whatever the email box holds when time runs out, the flag is released;
                        // the button itself is enabled only for a non-empty email.
                        if (!string.IsNullOrEmpty(email))
                        {
                            canGetVerifyCode = true;
                            getVerifyCodeBtn.IsEnabled = true;
                        }
                        else
                        {
                            canGetVerifyCode = true;
                            getVerifyCodeBtn.IsEnabled = false;
                        }
                    }
                });
                // DispatcherTimer ticks already arrive on the UI thread, so this Invoke runs the
                // action synchronously there.
                System.Windows.Application.Current.Dispatcher.Invoke(action);
            };

            timer.Start();
        }

        private void NextStepBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string email = emailBox.Text;
            string verify = verifyBox.Text;

            if (!Utils.IsMailFormat(email))
            {
                ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }

            // Reset first so a rejected or failed check cannot leave an older token on the user.
            Business.User.Instance.tempToken = "";
            ServerHelp help = new ServerHelp();
            string result = string.Empty;
            // The status code comes back through the ref argument; the return value is the
            // temporary token and is kept only on "200".
            string token = help.CheckVerifyCode(email, verify, ref result);

            // No status at all is reported as a system error, the same as any unlisted code.
            if (!string.IsNullOrEmpty(result))
            {
                switch (result)
                {
                    case "201":
                        ShowMessage("邮箱不合法! 请重新输入!", 0);
                        break;
                    case "202":
                        ShowMessage("验证码不存在!", 0);
                        break;
                    case "203":
                        ShowMessage("验证码已过期,请重新获取!", 0);
                        break;
                    case "205":
                        ShowMessage("验证码错误，请重新输入!", 0);
                        break;
                    case "200":
                        Business.User.Instance.Email = email;
                        Business.User.Instance.tempToken = token;
                        OnSetPwdEvent?.Invoke();
                        break;
                    default:
                        ShowMessage("系统出错 ，请稍后重试!", 0);
                        break;
                }
            }
            else
            {
                ShowMessage("系统出错 ，请稍后重试!", 0);
            }
        }
        #endregion

        /// <summary>
        /// 显示信息
        /// </summary>
        /// <param name="message">信息内容</param>
        /// <param name="messageType">0 错误 1 成功 2 信息</param>
        private void ShowMessage(string message, int messageType)
        {
            // 0 marks an error in red, 1 a success in green, and other values use the neutral hex
            // colour from Utils.
            tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                tipsTextBlock.Foreground = new SolidColorBrush(Colors.Red);
            }
            else if (messageType == 1)
            {
                tipsTextBlock.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                tipsTextBlock.Foreground = Utils.ConvertBrushFromRGBHexString("#8E8E8E");
            }
        }
    }
}
