/*
 * Drives a two-step email check for a password reset: the user enters an email, asks the server
 * for a verification code, then submits the email with the code. The TextChanged handlers keep the
 * next-step button enabled only while both boxes have text, and the get-code button only while the
 * email box has text and no countdown is running. StartTimer runs a 60-second lockout after a
 * successful code request. A successful check stores the email and the returned temporary token on
 * User.Instance and calls OnSetPwdHandler so the host can move on to setting the new password.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Business;
using Business.ICloud;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// 忘记密码 主界面
    /// </summary>
    public partial class ForgetPwdPanel : UserControl
    {
        /// <summary>
        /// OnSetPwdHandler is a public delegate field rather than an event, so a host can assign it
        /// outright as well as add handlers to it; it is only called after a "200" result from the
        /// code check.
        /// </summary>
        public delegate void SetPwdHandler();
        /// <summary>
        /// 下一步按钮事件
        /// </summary>
        public SetPwdHandler OnSetPwdHandler;

        /// <summary>
        /// False from a successful code request until the countdown ends; EmailBox_TextChanged
        /// reads it so editing the email cannot re-enable the get-code button early.
        /// </summary>
        bool canGetVerifyCode = true;

        public ForgetPwdPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        private void InitConfiguration()
        {
            // Both buttons start disabled; filling emailBox later, for example through
            // UpdateUserInfo, raises EmailBox_TextChanged, which can enable the get-code button.
            getVerifyCodeBtn.IsEnabled = false;
            nextStepBtn.IsEnabled = false;
            emailBox.TextChanged += EmailBox_TextChanged;
            verifyBox.TextChanged += VerifyBox_TextChanged;
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        public void UpdateUserInfo()
        {
            User user = User.Instance;
            if (!string.IsNullOrEmpty(user.Email))
            {
                emailBox.Text = user.Email;
            }
        }

        #region Events
        private void VerifyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every edit resets the tip to the neutral privacy note, clearing any earlier error or
            // success text.
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);
            string email = emailBox.Text;
            string verify = verifyBox.Text;
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verify))
            {
                nextStepBtn.IsEnabled = true;
                // The border mirrors the enabled state: no border while clickable, a 1-unit border
                // while disabled.
                nextStepBtn.BorderThickness = new System.Windows.Thickness(0);
            }
            else
            {
                nextStepBtn.IsEnabled = false;
                nextStepBtn.BorderThickness = new System.Windows.Thickness(1);
            }
        }

        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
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

            // Only a non-empty email is needed here; its format is checked when the button is
            // clicked.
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
            // The call is synchronous on the UI thread. Its status string selects the message:
            // "200" starts the countdown, "202" reports the email as already registered, and an
            // empty result, "201" or any other value is shown as a generic failure.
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

            // Counts down from 60. Each tick decrements first, so the first tick shows 59s and the
            // sixtieth shows 0s. On the sixty-first tick the value becomes -1, the timer stops and
            // the label returns, so the button stays locked about 61 seconds.
            double timeCount = 60;

            DispatcherTimer timer = new()
            {
                Interval = new System.TimeSpan(0, 0, 1)
            };
            timer.Tick += (object sender, EventArgs e) => {
                System.Action action = new(() =>
                {
                    if (--timeCount >= 0)
                    {
                        getVerifyCodeBtn.Content = $"{timeCount}s";
                    }
                    else
                    {
                        timer.Stop();
                        getVerifyCodeBtn.Content = "获取验证码";
                        // When the countdown ends the flag is always released, but the button is
                        // enabled only if the email box still has text, matching the rule in
                        // EmailBox_TextChanged.
                        string email = emailBox.Text;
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
                // The update goes through the application dispatcher; a DispatcherTimer created
                // here ticks on this same UI thread, so the action runs at once.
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

            // The old temporary token is cleared before the check, so any result other than "200"
            // leaves no token behind.
            User.Instance.tempToken ="";
            ServerHelp help = new ServerHelp();
            string result = string.Empty;
            // CheckVerifyCode writes the server status into result through ref, and the returned
            // token is stored only when that status is "200".
            string token = help.CheckVerifyCode(email, verify, ref result);

            // An empty status means no usable reply came back and is shown as a system error, the
            // same as unknown codes.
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
                        User.Instance.Email = email;
                        User.Instance.tempToken = token;
                        OnSetPwdHandler?.Invoke();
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
            // messageType 0 paints the tip red, 1 green, and any other value uses the fixed hex
            // colour through Utils.
            this.tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                this.tipsTextBlock.Foreground = new SolidColorBrush(Colors.Red);
            }
            else if (messageType == 1)
            {
                this.tipsTextBlock.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                this.tipsTextBlock.Foreground = Utils.ConvertBrushFromRGBHexString("#8E8E8E");
            }
        }

    }
}
