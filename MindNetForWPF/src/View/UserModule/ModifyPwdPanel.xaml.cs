/*
 * Handles the change-password form: three password-box handlers enable the confirm button only
 * while the old password and both new entries are non-empty. On confirm, mismatched new entries
 * are rejected locally. Otherwise the old and new passwords are put on the shared user object and
 * a synchronous server call returns a status code. Codes map to a success box plus callback, or to
 * red inline tips.
 */
using System.Windows.Controls;
using System.Windows;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// ModifyPwdPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ModifyPwdPanel : UserControl
    {
        /// <summary>
        /// Callback raised after the server confirms the password change.
        /// </summary>
        public delegate void ModifyPwdHandler();
        public ModifyPwdHandler OnModifyPwdHandler;


        public ModifyPwdPanel()
        {
            InitializeComponent();
            InitConfiguration();
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        private void InitConfiguration()
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;
            // Disabled until all three boxes hold text; the change handlers are the only code that
            // enables it.
            this.confirmBtn.IsEnabled = false;

            this.oldPwdBox.PasswordChanged += new RoutedEventHandler(OldPwdBox_PasswordChanged);
            this.newPwdBox1.PasswordChanged += new RoutedEventHandler(NewPwdBox1_PasswordChanged);
            this.newPwdBox2.PasswordChanged += new RoutedEventHandler(NewPwdBox2_PasswordChanged);
        }

        /// <summary>
        /// Each edit hides the last tip and re-checks all three boxes, enabling the button with no
        /// border or disabling it with a 1-pixel border.
        /// </summary>
        private void OldPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = this.oldPwdBox.Password;
            string newPwd1 = this.newPwdBox1.Password;
            string newPwd2 = this.newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd) && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
            {
                this.confirmBtn.IsEnabled = true;
                this.confirmBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.confirmBtn.IsEnabled = false;
                this.confirmBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Identical check to the old-password handler, so the order in which the boxes are filled
        /// does not matter.
        /// </summary>
        private void NewPwdBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = this.oldPwdBox.Password;
            string newPwd1 = this.newPwdBox1.Password;
            string newPwd2 = this.newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd) && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
            {
                this.confirmBtn.IsEnabled = true;
                this.confirmBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.confirmBtn.IsEnabled = false;
                this.confirmBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Third copy of the same check.
        /// </summary>
        private void NewPwdBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = this.oldPwdBox.Password;
            string newPwd1 = this.newPwdBox1.Password;
            string newPwd2 = this.newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd) && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
            {
                this.confirmBtn.IsEnabled = true;
                this.confirmBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                this.confirmBtn.IsEnabled = false;
                this.confirmBtn.BorderThickness = new Thickness(1);
            }
        }


        /// <summary>
        /// The new-password entries are compared with ordinal string equality before anything is
        /// sent, so "Abc" and "abc" count as different.
        /// </summary>
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            string oldPwd = this.oldPwdBox.Password;
            string newPwd1 = this.newPwdBox1.Password;
            string newPwd2 = this.newPwdBox2.Password;
            if (!newPwd1.Equals(newPwd2))
            {
                ShowMessage("两次密码输入不一致，请重新输入!", 0);
                return;
            }
            // The old and new passwords are written to the shared user object before the request,
            // and the previous values are put back when the change does not succeed.
            var prevOldPassword = Business.User.Instance.oldPassword;
            var prevPassword = Business.User.Instance.Password;
            Business.User.Instance.oldPassword = oldPwd;
            Business.User.Instance.Password = newPwd1;
            Business.ICloud.ServerHelp serverHelp = new Business.ICloud.ServerHelp();
            string state = string.Empty;
            try
            {
                // Runs on the UI thread and writes the server's status into state by ref.
                serverHelp.ChangePassword(ref state);
            }
            finally
            {
                // Runs even when the call throws, so an exception still leaves the user object
                // with its previous passwords before it propagates out of the handler.
                if (!"200".Equals(state))
                {
                    Business.User.Instance.oldPassword = prevOldPassword;
                    Business.User.Instance.Password = prevPassword;
                }
            }
            // An empty or null status, like any unlisted code, ends in the generic retry message.
            if (!string.IsNullOrEmpty(state))
            {
                if (state.Equals("200")) // 修改成功
                {
                    MindNetCommon.FormAndCtrls.MMMessageBox.Show("密码修改成功!");
                    // After a successful change the user is marked online before the callback
                    // runs.
                    Business.User.Instance.isOnline = true;
                    OnModifyPwdHandler?.Invoke();
                }
                else if (state.Equals("201")) // 邮箱不存在
                {
                    ShowMessage("邮箱格式不正确，请重新输入!", 0);
                }
                else if (state.Equals("202")) // 原密码错误
                {
                    ShowMessage("原密码输入错误!", 0);
                }
                else if (state.Equals("203")) // 邮箱未注册
                {
                    ShowMessage("该邮箱未注册!", 0);
                }
                else
                {
                    ShowMessage("密码修改失败，请稍后重试!", 0);
                }
            }
            else
            {
                ShowMessage("密码修改失败，请稍后重试!", 0);
            }
        }

        /// <summary>
        /// messageType 0 is red; any other value is green.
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
