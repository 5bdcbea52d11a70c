/*
 * Logs a user in with email and password from the home screen. The text and password handlers
 * enable the login button only while both fields have text. LoginBtn_Click checks the email
 * format, logs out User.Instance, stores the entered credentials on it, and awaits
 * GetLoginStateAsync, which runs ServerSessionUtil.UserLogIn on a worker thread and returns its
 * status code and result string. On "200" with a non-empty result the user is marked online,
 * LoginNotify is published and OnLoginCompleteEvent fires; other codes show a tip or a message
 * box. The forgot-password and register buttons only raise their events.
 */
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using Microsoft.Practices.Prism.Events;
using Business;
using Infrastucture;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MindNetForWPF.Sessions;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// 首页-登录
    /// </summary>
    public partial class HomeLoginPanel : UserControl
    {
        public delegate void LoginCompleteEvent();
        public event LoginCompleteEvent OnLoginCompleteEvent;

        public delegate void ForgetPwdEvent();
        public event ForgetPwdEvent OnForgetPwdEvent;

        public delegate void RegisterEvent();
        public event RegisterEvent OnRegisterEvent;

        public HomeLoginPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        private void InitConfiguration()
        {
            // The tip stays hidden until ShowMessage reveals it, and every later edit hides it
            // again.
            loginTips.Visibility = Visibility.Collapsed;
            //获取用户名
            var email = User.Instance.Email;
            if (!string.IsNullOrEmpty(email))
            {
                // The text is set before the TextChanged handler is attached below, so prefilling
                // does not run EmailBox_TextChanged.
                emailBox.Text = email;
            }

            // Disabled even when an email is prefilled, because the password box starts empty.
            loginBtn.IsEnabled = false;
            emailBox.TextChanged += EmailBox_TextChanged;
            pwdBox.PasswordChanged += PwdBox_PasswordChanged;
        }

        /// <summary>
        /// 更新首页的用户邮箱信息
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
        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Editing either field hides the previous result tip and re-checks that both fields
            // are non-empty.
            loginTips.Visibility = Visibility.Collapsed;
            string email = emailBox.Text;
            string pwd = pwdBox.Password;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pwd))
            {
                loginBtn.IsEnabled = true;
                loginBtn.BorderThickness = new System.Windows.Thickness(0);
            }
            else
            {
                loginBtn.IsEnabled = false;
                loginBtn.BorderThickness = new System.Windows.Thickness(1);
            }
        }

        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            loginTips.Visibility = Visibility.Collapsed;

            string email = emailBox.Text;
            string pwd = pwdBox.Password;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pwd))
            {
                loginBtn.IsEnabled = true;
                loginBtn.BorderThickness = new System.Windows.Thickness(0);
            }
            else
            {
                loginBtn.IsEnabled = false;
                loginBtn.BorderThickness = new System.Windows.Thickness(1);
            }
        }

        /// <summary>
        /// 登录按钮事件
        /// </summary>
        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string email = emailBox.Text;
                string pwd = pwdBox.Password;

                if (!Utils.IsMailFormat(email))
                {
                    ShowMessage("邮箱格式错误，请重新输入!", 0);
                    return;
                }
                // Logging out comes first, then the entered email and password are stored on
                // User.Instance; the login call is given no credentials as arguments.
                User.Instance.LogOut();

                User.Instance.Email = email;
                User.Instance.Password = pwd;

                // state is passed by value, so it stays "" here; the real status returns as the
                // first item of the list.
                string state = "";
                List<string> loginInfo = new List<string>();
                try
                {
                    // If this throws, the error is logged through SendMessageEvent, shown in a
                    // message box, and loginInfo stays the empty list created above.
                    loginInfo = await GetLoginStateAsync(state);

                }
                catch (System.Exception ex)
                {
                    TrackedMessage message = new TrackedMessage("用户登录时出错！", MessageType.Exception, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

                    MessageBox.Show(ex.Message);
                }


                // The list holds the status first and the server's result string last; on "200"
                // that string is kept as the login token.
                state = loginInfo.FirstOrDefault();
                string result = loginInfo.LastOrDefault();

                if (state.Equals("200"))
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        MessageBox.Show("服务器数据异常");
                    }
                    else
                    {
                        //获取登录token
                        User.Instance.token = result;

                        //用户已登录
                        User.Instance.isOnline = true;
                        // Regex.Split splits at every "@", so the display name is the text before
                        // the first "@".
                        var emailName = Regex.Split(User.Instance.Email, "@");
                        User.Instance.Name = emailName.Length > 0 ? emailName[0] : User.Instance.Email;
                        // Logging in with the shared account clears the stored last email and
                        // password.
                        if(User.Instance.Email == User.ShareEmail)
                        {
                            User.Instance.LastEmail = null;
                            User.Instance.LastPassword = null;
                        }
                        //2022-09-01 日志信息添加
                        ConfigHelper.UpdateUserLog();
                        TeacherMgr.InitalTeacherEntry(false);

                        MMMessageBox.Show("登录成功！");
                        // Publishing true on LoginNotify lets other subscribers react to the login
                        // before the host is told to close the login view.
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
                        //退出登录窗口
                        OnLoginCompleteEvent?.Invoke();
                    }
                }
                else if (state.Equals("201"))
                {
                    // "201" and "202" are shown inline as user-not-found and wrong-password tips;
                    // "500" and unknown codes use message boxes instead.
                    ShowMessage("用户不存在!", 0);
                }
                else if (state.Equals("202"))
                {
                    ShowMessage("密码错误!", 0);
                }
                else if (state.Equals("500"))
                {
                    MessageBox.Show("网络异常，请检查网络");
                }
                else
                {
                    MessageBox.Show("服务器数据异常");
                }
                // The button is re-enabled after any status, on top of the finally block in
                // GetLoginStateAsync.
                loginBtn.IsEnabled = true;

            }
            catch (System.Exception ex)
            {
                // Catches anything else thrown during the flow, logs it as an exception through
                // SendMessageEvent and shows its message.
                TrackedMessage message = new TrackedMessage("用户登录时出错！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="state">200 登录成功;201 用户不存在;202 密码错误</param>
        /// <returns></returns>
        private async Task<List<string>> GetLoginStateAsync(string state)
        {
            // The button is disabled for the whole request; the finally block turns it back on
            // whether the call succeeds or throws.
            try
            {
                //点击登录按钮无效，进行标志
                this.loginBtn.IsEnabled = false;
                // UserLogIn runs on a thread-pool thread so the window stays responsive. It writes
                // the status into the captured parameter through ref, and that updated value is
                // read after the await, which is why the status travels back inside the list.
                var resultString = await Task.Run(() => { return ServerSessionUtil.UserLogIn(ref state); });
                List<string> ret = new List<string>();
                ret.Add(state);
                ret.Add(resultString);
                return ret;
            }

            catch (System.Exception ex)
            {
                // Logs under this type's full name and then rethrows, so LoginBtn_Click also
                // reports the error.
                TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

                throw ex;
            } 
            finally
            {
                //恢复登录按钮有效
                this.loginBtn.IsEnabled = true;
            }
        }

        private void ForgetPwdBtn_Click(object sender, RoutedEventArgs e)
        {
            OnForgetPwdEvent?.Invoke();
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            OnRegisterEvent?.Invoke();
        }
        #endregion

        /// <summary>
        /// 显示信息
        /// </summary>
        /// <param name="message">信息内容</param>
        /// <param name="messageType">0 错误 1 成功</param>
        private void ShowMessage(string message, int messageType)
        {
            // Only messageType 0 shows red; any other value shows green, and the tip stays visible
            // until the next edit hides it.
            loginTips.Visibility = Visibility.Visible;
            loginTips.Text = message;
            if (messageType == 0)
            {
                loginTips.Foreground = new SolidColorBrush(Colors.Red);
            }
            else
            {
                loginTips.Foreground = new SolidColorBrush(Colors.Green);
            }
        }
    }
}
