/*
 * Drives the sign-in form: two input handlers enable the login button only while both email and
 * password are filled in, and the click handler runs the server login off the UI thread. Before
 * the request it records the previously logged-in account, logs out and writes the new credentials
 * to the shared user object. On status "200" with a token it fills in the session and cloud-sync
 * settings. It then publishes an account-switched, auto-sync or login notification according to
 * how the old account compares with the new one. Other status codes map to inline red tips or
 * message boxes.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// LoginPanel.xaml 的交互逻辑
    /// </summary>
    public partial class LoginPanel : UserControl
    {
        /// <summary>
        /// Callback raised once a login succeeds, just before the login notification is published.
        /// </summary>
        public delegate void LoginHandler();
        public LoginHandler OnLoginComplete;

        /// <summary>
        /// Callback raised by the forgot-password button; the panel does nothing else for that
        /// button.
        /// </summary>
        public delegate void ForgetPwdHandler();
        public ForgetPwdHandler OnForgetPwdHandler;


        public LoginPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        private void InitConfiguration()
        {
            // The tip stays hidden until a check or a server reply writes a message into it.
            this.tipsTextBlock.Visibility = Visibility.Hidden;
            // Prefills the email box from the shared user object so a returning user only has to
            // type the password.
            string loginEmail = Business.User.Instance.Email;
            if (!string.IsNullOrEmpty(loginEmail))
            {
                this.emailBox.Text = loginEmail;
            }

            // Starts disabled because the password box is empty at this point; the two change
            // handlers below are the only place it is turned on.
            this.loginBtn.IsEnabled = false;
            this.emailBox.TextChanged += new TextChangedEventHandler(EmailBox_TextChanged);
            this.pwdBox.PasswordChanged += new RoutedEventHandler(PwdBox_PasswordChanged);
        }

        /// <summary>
        /// Re-reads the shared user's email; an empty email leaves whatever is already typed in the
        /// box.
        /// </summary>
        public void UpdateUserInfo()
        {
            var userInfo = Business.User.Instance;
            if (!string.IsNullOrEmpty(userInfo.Email))
            {
                emailBox.Text = userInfo.Email;
            }
        }

        /// <summary>
        /// Any edit clears the previous error tip. The button is enabled with no border only when
        /// both fields are non-empty, and disabled with a 1-pixel border otherwise.
        /// </summary>
        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;

            string email = this.emailBox.Text;
            string pwd = this.pwdBox.Password;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pwd))
            {
                this.loginBtn.IsEnabled = true;
                this.loginBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.loginBtn.IsEnabled = false;
                this.loginBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Same rule as the password handler, so editing either field re-evaluates the button
        /// against both values.
        /// </summary>
        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;

            string email = this.emailBox.Text;
            string pwd = this.pwdBox.Password;

            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pwd))
            {
                this.loginBtn.IsEnabled = true;
                this.loginBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.loginBtn.IsEnabled = false;
                this.loginBtn.BorderThickness = new Thickness(1);
            }
        }

        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Marked as not loaded before anything else; only the same-account branch below
                // sets it back to true.
                Data.Sync.FileSyncManager.GetInstance().LocalDataLoaded = false;
                string email = this.emailBox.Text;
                string pwd = this.pwdBox.Password;
                if (!Utils.IsMailFormat(email))
                {
                    ShowMessage("邮箱格式错误，请重新输入!", 0);
                    return;
                }
                // Read before LogOut so the comparison after a successful login still sees the
                // account that was active before.
                string oldAccount =Business.BusinessModel.ORMDataManager.GetInstance().UserAccount;
                // The new email and password go onto the shared user object before the request;
                // the request call itself is given only the status variable.
                Business.User.Instance.LogOut();
                Business.User.Instance.Email = email;
                Business.User.Instance.Password = pwd;

                string state = "";
                List<string> results = new List<string>();
                try
                {
                    results = await GetLoginStateAsync(state);
                }
                catch (System.Exception respEx)
                {
                    Infrastucture.EventNames.TrackedMessage msg =
                       new Infrastucture.EventNames.TrackedMessage("用户登录时出错！",
                       Infrastucture.EventNames.MessageType.Error,
                       respEx);
                    Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(msg);
                    MessageBox.Show(respEx.Message);
                }
                // The helper returns the status first and the token last, so a two-item list
                // yields both.
                state = results.FirstOrDefault();
                string token = results.LastOrDefault();
                // "200" means the server accepted the credentials; a 200 reply without a token is
                // still treated as a server data error.
                if (state.Equals("200"))
                {
                    if (string.IsNullOrEmpty(token))
                    {
                        MessageBox.Show("服务器数据异常");
                    }
                    else
                    {
                        Business.User.Instance.token = token;
                        Business.User.Instance.isOnline = true;
                        var sArray = System.Text.RegularExpressions.Regex.Split(Business.User.Instance.Email, "@");
                        Business.User.Instance.Name = sArray.Length > 0 ? sArray[0] : Business.User.Instance.Email;
                        // When the shared account logs in, the remembered last email and password
                        // are cleared.
                        if (Business.User.Instance.Email == Business.User.ShareEmail)
                        {
                            Business.User.Instance.LastEmail = null;
                            Business.User.Instance.LastPassword = null;
                        }
                        Business.ConfigHelper.UpdateUserLog();
                        Sessions.TeacherMgr.InitalTeacherEntry();

                        // 加载云同步信息
                        Data.CloudData cloudData = Data.CloudData.ShareInstance();
                        cloudData.CloudSyncTimeInitial();

                        int timerInterval = cloudData.CloudTimeInterval;
                        Sessions.CloudMgr.ShareInstance().UpdateAutoSyncInterval(timerInterval);

                        MindNetCommon.FormAndCtrls.MMMessageBox.Show("登录成功！");
                        // No previous account, or "guest", publishes an account switch with true
                        // when the email differs. A different real account publishes it with
                        // false.
                        if (string.IsNullOrEmpty(oldAccount) || oldAccount == "guest")
                        {
                            // 切换
                            if (oldAccount != Business.User.Instance.Email)
                            {
                                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.AccountSwitchedNotify>().Publish(true);
                            }
                        }
                        else if (oldAccount != Business.User.Instance.Email)
                        {
                            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.AccountSwitchedNotify>().Publish(false);
                        }
                        else
                        {
                            // Same account as before: local data counts as loaded, and an
                            // auto-sync is requested only when no workspaces are being rendered.
                            Data.Sync.FileSyncManager.GetInstance().LocalDataLoaded = true;
                            if (Data.Sync.FileSyncManager.GetInstance().GetRenderingWorkspaces().Count == 0)
                            {
                                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.AutoSyncNotify>().Publish(true);
                            }
                        }

                        // Raised after the account notifications, so a listener of the callback
                        // sees the session already set up.
                        OnLoginComplete?.Invoke();
                        Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.LoginNotify>().Publish(true);
                    }
                }
                else if (state.Equals("201")) // 用户不存在
                {
                    ShowMessage("用户不存在!", 0);
                }
                else if (state.Equals("202")) // 密码错误
                {
                    ShowMessage("密码错误!", 0);
                }
                else if (state.Equals("500")) // 网络异常
                {
                    MessageBox.Show("网络异常，请检查网络");
                }
                else
                {
                    MessageBox.Show("服务器数据异常");
                }
                // Re-enabled on every handled status so the user can retry after a failed attempt.
                loginBtn.IsEnabled = true;
            }
            catch(System.Exception exp)
            {
                Infrastucture.EventNames.TrackedMessage msg =
                   new Infrastucture.EventNames.TrackedMessage("用户登录时出错！",
                   Infrastucture.EventNames.MessageType.Error,
                   exp);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(msg);
                MessageBox.Show(exp.Message);
            }

        }

        public void ReloadData()
        {
        }

        /// <summary>
        /// Disables the button for the length of the request and re-enables it in finally, whether
        /// the call returns or throws. The blocking login call runs on a thread-pool thread. The
        /// lambda captures the state parameter, which the call updates by ref, so the value read
        /// after the await is the server's status. The returned list is [status, token]. Errors are
        /// published with this type's full name and rethrown to the caller.
        /// </summary>
        private async Task<List<string>> GetLoginStateAsync(string state)
        {
            try
            {
                this.loginBtn.IsEnabled = false;
                var token = await Task.Run(() =>
                {
                    var result = MindNetCommon.ServerSessionUtil.UserLogIn(ref state);
                    return result;
                });
                List<string> results = new List<string>();
                results.Add(state);
                results.Add(token);
                return results;
            }
            catch (System.Exception exp)
            {
                Infrastucture.EventNames.TrackedMessage msg =
                   new Infrastucture.EventNames.TrackedMessage(GetType().FullName, Infrastucture.EventNames.MessageType.Error, exp);
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(msg);
                throw exp;
            }
            finally
            {
                this.loginBtn.IsEnabled = true;
            }
        }

        private void ForgetPwdBtn_Click(object sender, RoutedEventArgs e)
        {
            OnForgetPwdHandler?.Invoke();
        }

        /// <summary>
        /// messageType 0 shows the text in red; any other value shows it in green.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
            this.tipsTextBlock.Visibility = Visibility.Visible;
            this.tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                this.tipsTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else
            {
                this.tipsTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
        }
    }
}
