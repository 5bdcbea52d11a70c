/*
 * Implements the last step of either registration or password reset. The step is chosen by
 * PasswordSetType, which the host sets through UpdateUserInfo. Two password boxes enable the
 * confirm button when both are non-empty. Confirm requires the entries to match, writes the
 * password to User.Instance, and calls UserRegister for type 0 or ResetPassword for any other
 * value. Either call returns a token, with its status code coming back through a ref argument. On
 * "200" the session is marked online with the new token and persisted, OnSetPwdComplete is raised,
 * and LoginNotify(true) is published through the Prism event aggregator.
 */
using Business;
using Business.ICloud;
using Infrastucture;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using Microsoft.Practices.Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// HomeSetPwdPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HomeSetPwdPanel : UserControl
    {
        /// <summary>
        /// Raised on success before LoginNotify is published, after the token and online flag are
        /// already stored.
        /// </summary>
        public event SetPwdComplete OnSetPwdComplete;

        public delegate void SetPwdComplete();

        /// <summary>
        /// 密码设置类型: 注册、重置密码
        /// </summary>
        private int PasswordSetType;

        public HomeSetPwdPanel()
        {
            InitializeComponent();

            InitConfiguration();
        }

        private void InitConfiguration()
        {
            tipsTextBlock.Visibility = Visibility.Hidden;
            confirmBtn.IsEnabled = false;

            pwdBox1.PasswordChanged += PwdBox1_PasswordChanged;
            pwdBox2.PasswordChanged += PwdBox2_PasswordChanged;
        }

        /// <summary>
        /// 更新用户信息
        /// </summary>
        /// <param name="passwordSetType">密码设置类型</param>
        public void UpdateUserInfo(int passwordSetType)
        {
            // This only records the mode. A value of 0 selects registration and any other value
            // selects reset; if this method is never called, the field's default of 0 means
            // registration.
            PasswordSetType = passwordSetType;
        }

        /// <summary>
        /// Any edit hides the tip. The button is enabled with no border only when both boxes are
        /// non-empty, and otherwise disabled with a 1-pixel border.
        /// </summary>
        private void PwdBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = Visibility.Hidden;

            string newPwd1 = pwdBox1.Password;
            string newPwd2 = pwdBox2.Password;

            if (!string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
            {
                confirmBtn.IsEnabled = true;
                confirmBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                confirmBtn.IsEnabled = false;
                confirmBtn.BorderThickness = new Thickness(1);
            }
        }

        private void PwdBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = Visibility.Hidden;

            string newPwd1 = pwdBox1.Password;
            string newPwd2 = pwdBox2.Password;

            if (!string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
            {
                confirmBtn.IsEnabled = true;
                confirmBtn.BorderThickness = new Thickness(0);
            }
            else
            {
                confirmBtn.IsEnabled = false;
                confirmBtn.BorderThickness = new Thickness(1);
            }
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            string newPwd1 = pwdBox1.Password;
            string newPwd2 = pwdBox2.Password;

            // The comparison is ordinal and case-sensitive, and it runs before anything is written
            // to User.Instance or sent to the server.
            if (!newPwd1.Equals(newPwd2))
            {
                ShowMessage("两次密码不一致，请重新输入!", 0);
                return;
            }

            User user = User.Instance;
            // The password must be on the shared user before the call, because neither server call
            // takes it as an argument. It stays set whatever status comes back.
            user.Password = newPwd1;

            string statusCode=string.Empty;
            ServerHelp serverHelp = new ServerHelp();
            string token =string.Empty;
            // Only the exact value 0 registers; 1, 2 or -1 all take the reset path.
            if (PasswordSetType==0)
            {
                token = serverHelp.UserRegister(ref statusCode);
            }
            else
            { 
                token = serverHelp.ResetPassword(ref statusCode);
            }


            if (!string.IsNullOrEmpty(statusCode))
            {
                switch (statusCode)
                {
                    // Both "302" and "303" show the same wrong-code tip; "204" means the email is
                    // already registered.
                    case "201":
                        ShowMessage("邮箱不合法，请重新输入!", 0);
                        break;
                    case "204":
                        ShowMessage("该邮箱已注册!", 0);
                        break;
                    case "301":
                        ShowMessage("验证码已失效，请重新获取!", 0);
                        break;
                    case "302":
                        ShowMessage("验证码错误!", 0);
                        break;
                    case "303":
                        ShowMessage("验证码错误!", 0);
                        break;
                    case "200":
                        if (PasswordSetType == 0)
                        {
                            MMMessageBox.Show("注册成功!");
                        }
                        else
                        {
                            MMMessageBox.Show("密码重置成功!");
                        }
                        // The session fields are set and saved by ConfigHelper.UpdateUserLog
                        // before any listener is told, so handlers of OnSetPwdComplete and
                        // LoginNotify see the logged-in state.
                        User.Instance.isOnline = true;
                        User.Instance.token = token;
                        // The temporary token from the verification step is spent once
                        // registration or reset succeeds.
                        User.Instance.tempToken = "";

                        ConfigHelper.UpdateUserLog();

                        OnSetPwdComplete?.Invoke();

                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
                        break;
                    default:
                        ShowMessage("系统出错，请稍后重试!", 0);
                        break;
                }
            }
            else
            {
                ShowMessage("系统出错，请稍后重试!", 0);
            }
        }

        /// <summary>
        /// Makes the tip visible, red for type 0 and green for any other value.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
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
    }
}
