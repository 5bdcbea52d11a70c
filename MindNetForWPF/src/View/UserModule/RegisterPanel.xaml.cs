/*
 * Runs the first step of registration: entering an email, requesting a verification code and
 * checking it. Email edits gate the get-code button, while both text boxes gate the next-step
 * button. A successful code request starts a one-second countdown that keeps the get-code button
 * disabled through a shared flag. A successful check stores the email and returned temporary token
 * on the shared user object and raises the set-password callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// RegisterPanel.xaml 的交互逻辑
    /// </summary>
    public partial class RegisterPanel : UserControl
    {
        /// <summary>
        /// Callback raised when the server accepts the verification code, so the host can move on
        /// to setting a password.
        /// </summary>
        public delegate void SetPwdHandler();
        public SetPwdHandler OnSetPwdHandler;

        /// <summary>
        /// Cleared while the resend countdown runs, so email edits cannot re-enable the get-code
        /// button mid-countdown.
        /// </summary>
        private bool canGetVerifyCode = true;

        public RegisterPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        private void InitConfiguration()
        {
            this.getVerifyCodeBtn.IsEnabled = false;
            this.nextStepBtn.IsEnabled = false;
            this.emailBox.TextChanged += new TextChangedEventHandler(EmailBox_TextChanged);
            this.verifyBox.TextChanged += new TextChangedEventHandler(VerifyBox_TextChanged);
        }

        /// <summary>
        /// Each edit puts back the grey privacy hint (type 2). Next step is enabled only while both
        /// email and code are non-empty.
        /// </summary>
        private void VerifyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);

            string email = this.emailBox.Text;
            string verifyCode = this.verifyBox.Text;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verifyCode))
            {
                this.nextStepBtn.IsEnabled = true;
                this.nextStepBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.nextStepBtn.IsEnabled = false;
                this.nextStepBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Besides the next-step rule, the get-code button is enabled only for a non-empty email
        /// while no countdown is running.
        /// </summary>
        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);

            string email = this.emailBox.Text;
            string verifyCode = this.verifyBox.Text;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verifyCode))
            {
                this.nextStepBtn.IsEnabled = true;
                this.nextStepBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.nextStepBtn.IsEnabled = false;
                this.nextStepBtn.BorderThickness = new Thickness(1);
            }

            if (!string.IsNullOrEmpty(email) && canGetVerifyCode)
            {
                this.getVerifyCodeBtn.IsEnabled = true;
            }
            else
            {
                this.getVerifyCodeBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// The email format is checked locally first; the second argument to GetVerifyCode is
        /// passed as the constant 1.
        /// </summary>
        private void GetVerifyCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = this.emailBox.Text;
            if (!Utils.IsMailFormat(email))
            {
                ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }
            Business.ICloud.ServerHelp serverHelp = new Business.ICloud.ServerHelp();
            string state = serverHelp.GetVerifyCode(email, 1);
            if (string.IsNullOrEmpty(state))
            {
                ShowMessage("验证码获取失败，请重试!", 0);
                return;
            }

            // Only "200" starts the countdown; "202" says the email is already registered and
            // every other value asks for a retry.
            switch (state)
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
        /// Countdown from 60 with one tick per second: ticks 1 to 60 show "59s" down to "0s", and
        /// tick 61 takes the count to -1, stops the timer and restores the label. The button
        /// therefore stays disabled for about 61 seconds.
        /// </summary>
        private void StartTimer()
        {
            this.getVerifyCodeBtn.IsEnabled = false;
            canGetVerifyCode = false;
            double timeCount = 60;

            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new System.TimeSpan(0, 0, 1);
            timer.Tick += new System.EventHandler((object sender, System.EventArgs e) =>
            {
                var action = new System.Action(() =>
                {
                    timeCount--;

                    if (timeCount >= 0)
                    {
                        getVerifyCodeBtn.Content = string.Format("{0}s", timeCount);
                    }
                    else
                    {
                        timer.Stop();
                        getVerifyCodeBtn.Content = "获取验证码";
                        string email = emailBox.Text;
                        // The flag is always reset, but the button is re-enabled only if the email
                        // box still has text; otherwise the next email edit enables it.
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
                Application.Current.Dispatcher.Invoke(action);
            });
            timer.Start();
        }


        private void NextStepBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = this.emailBox.Text;
            string verifyCode = this.verifyBox.Text;
            if (!Utils.IsMailFormat(email))
            {
                this.ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }
            // Cleared before the check so that any non-200 result leaves no token from an earlier
            // attempt.
            Business.User.Instance.tempToken = "";
            Business.ICloud.ServerHelp serverHelp = new Business.ICloud.ServerHelp();
            string state = string.Empty;
            // The token is the return value and the status comes back through ref state; the token
            // is kept only on "200".
            string token = serverHelp.CheckVerifyCode(email, verifyCode, ref state);
            if (!string.IsNullOrEmpty(state))
            {
                switch (state)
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
                        // The email is saved only after the code is accepted, so the set-password
                        // step works with the verified address.
                        Business.User.Instance.Email = email;
                        Business.User.Instance.tempToken = token;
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

        /// <summary>
        /// Unlike the other panels this never changes visibility. Type 0 is red, type 1 is green
        /// and any other value uses the grey hint colour.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
            this.tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                this.tipsTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else if (messageType == 1)
            {
                this.tipsTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            else
            {
                this.tipsTextBlock.Foreground = Utils.ConvertBrushFromRGBHexString("#8E8E8E");
            }
        }
    }
}
