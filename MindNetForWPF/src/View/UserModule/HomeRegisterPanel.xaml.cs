/*
 * Implements the first registration step, which verifies an email address with a code. The
 * next-step button needs both the email and the code to be non-empty. The get-code button needs a
 * non-empty email and the canGetVerifyCode flag, which a 60-step countdown clears while it runs.
 * Requesting a code and checking it both test the mail format first, then call ServerHelp and map
 * the returned status code to a tip. A successful check stores the email and the temporary token
 * on User.Instance before OnSetPwdEvent is raised. The login button only raises OnLoginEvent.
 */
using Business;
using Business.ICloud;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// HomeRegisterPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HomeRegisterPanel : UserControl
    {
        /// <summary>
        /// Raised only after CheckVerifyCode returns "200", at which point User.Instance.Email and
        /// User.Instance.tempToken already hold the verified values.
        /// </summary>
        public event SetPwdEvent OnSetPwdEvent;
        public event LoginEvent OnLoginEvent;

        public delegate void SetPwdEvent();

        public delegate void LoginEvent();

        /// <summary>
        /// 获取验证码标志
        /// </summary>
        private bool canGetVerifyCode = true;

        public HomeRegisterPanel()
        {
            InitializeComponent();

            InitConfiguration();
        }

        private void InitConfiguration()
        {
            // Both buttons start disabled; they are only re-evaluated when the email or code text
            // changes.
            getVerifyCodeBtn.IsEnabled = false;
            nextStepBtn.IsEnabled = false;

            emailBox.TextChanged += EmailBox_TextChanged;
            verifyBox.TextChanged += VerifyBox_TextChanged;
        }

        /// <summary>
        /// Each edit resets the tip to the neutral guidance text (type 2). Next step needs both
        /// fields non-empty, and the email format is not checked here, only on click.
        /// </summary>
        private void VerifyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);

            string email = emailBox.Text;
            string verifyCode = verifyBox.Text;
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verifyCode))
            {
                nextStepBtn.IsEnabled = true;
                nextStepBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                nextStepBtn.IsEnabled = false;
                nextStepBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Beyond the next-step rule, this also controls the get-code button. While a countdown
        /// runs, canGetVerifyCode is false, so typing in the email box cannot re-enable it.
        /// </summary>
        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowMessage("为了隐私安全，我们需要验证该邮箱是否由你本人使用", 2);

            string email = emailBox.Text;
            string verifyCode = verifyBox.Text;
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(verifyCode))
            {
                nextStepBtn.IsEnabled = true;
                nextStepBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                nextStepBtn.IsEnabled = false;
                nextStepBtn.BorderThickness = new Thickness(1);
            }

            if (!string.IsNullOrEmpty(email) && canGetVerifyCode)
            {
                getVerifyCodeBtn.IsEnabled = true;
            }
            else
            {
                getVerifyCodeBtn.IsEnabled = false;
            }
        }

        private void GetVerifyCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = emailBox.Text;

            // The format check happens only when the button is clicked, so a non-empty but
            // malformed address can still enable the button.
            if(!Utils.IsMailFormat(email))
            {
                ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }

            ServerHelp serverHelp = new ServerHelp();
            // The second argument 1 is passed to the server as given. A status of "202" from this
            // call means the address is already registered.
            string statusCode = serverHelp.GetVerifyCode(email, 1);
            if (string.IsNullOrEmpty(statusCode))
            {
                ShowMessage("验证码获取失败，请重试!", 0);
            }
            else
            {
                switch (statusCode)
                {
                    case "200":
                        ShowMessage("验证码获取成功!", 1);
                        // The countdown starts only on "200". Every other status leaves the button
                        // enabled so the user can ask again.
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
        }

        /// <summary>
        /// The button is disabled and canGetVerifyCode cleared first, so EmailBox_TextChanged
        /// cannot re-enable the button during the countdown.
        /// </summary>
        private void StartTimer()
        {
            getVerifyCodeBtn.IsEnabled = false;
            canGetVerifyCode = false;

            // The counter is captured by the Tick closure and shared across ticks. It is
            // decremented before it is shown, so the ticks display "59s" down to "0s", and the
            // 61st tick reaches -1 and ends the countdown.
            double timeCount = 60;

            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 1);
            // Ticks come once per second through the interval set above.
            timer.Tick += new EventHandler((s, e) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    timeCount -= 1;

                    if (timeCount >= 0)
                    {
                        getVerifyCodeBtn.Content = string.Format("{0}s", timeCount);
                    }
                    else
                    {
                        // The timer is stopped before the button text is reset, so no further tick
                        // can overwrite the restored caption.
                        timer.Stop();
                        getVerifyCodeBtn.Content = "获取验证码";

                        string email = emailBox.Text;
                        // The flag is set back in both branches. The button is re-enabled only if
                        // an email is still present, which matches the rule in
                        // EmailBox_TextChanged.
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
                }));
            });

            timer.Start();
        }

        private void NextStepBtn_Click(object sender, RoutedEventArgs e)
        {
            string email = emailBox.Text;
            string verifyCode = verifyBox.Text;
            if (!Utils.IsMailFormat(email))
            {
                ShowMessage("邮箱格式输入错误，请重新输入!", 0);
                return;
            }

            // The old temporary token is cleared before checking, so a failed check leaves no
            // token from an earlier attempt on the shared user.
            User.Instance.tempToken = "";

            ServerHelp serverHelp = new ServerHelp();
            string statusCode = string.Empty;
            // The status arrives through the ref argument, and the returned token is only stored
            // when that status is "200".
            string tempToken = serverHelp.CheckVerifyCode(email, verifyCode, ref statusCode);
            if (!string.IsNullOrEmpty(statusCode))
            {
                switch (statusCode)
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
                        User.Instance.tempToken = tempToken;
                        OnSetPwdEvent?.Invoke();
                        break;
                    default:
                        ShowMessage("系统出错 ，请稍后重试!", 0);
                        break;
                }
            }
            else
            {
                // The empty-status case gets the same system-error tip as an unknown status code.
                ShowMessage("系统出错 ，请稍后重试!", 0);
            }
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            OnLoginEvent?.Invoke();
        }

        /// <summary>
        /// A type of 0 shows the tip in red and 1 in green; any other value, such as the 2 used for
        /// guidance, gets a fixed hex color converted by Utils. Unlike the other panels, this one
        /// never changes the tip's visibility.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
            tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                tipsTextBlock.Foreground = new SolidColorBrush(Colors.Red);
            }
            else if(messageType == 1)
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
