/*
 * Lets the user type a password twice and submits it either as a new registration or as a password
 * reset. The hosting login window picks which one through UpdateUserInfo before the panel is
 * shown. The confirm button is enabled only while both password boxes are non-empty. On click, the
 * two entries must match; the password is then put on the shared User instance, ServerHelp is
 * called, and its state code is mapped to an inline tip. Only state "200" marks the shared user as
 * logged in, persists it, fires OnSetPwdComplete and publishes the account and login events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Infrastucture;
using Business;
using Business.ICloud;
using MindNetCommon;
using Microsoft.Practices.Prism.Events;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Sessions;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// SetPwdPanel.xaml 的交互逻辑
    /// </summary>
    public partial class SetPwdPanel : UserControl
    {
        public delegate void SetPwdComplete();
        /// <summary>
        /// Invoked only after a successful submission, once the shared user has been updated and
        /// saved; the login window subscribes to it to close itself.
        /// </summary>
        public SetPwdComplete OnSetPwdComplete;


        /// <summary>
        /// Submission mode: 0 calls UserRegister and any other value calls ResetPassword. It stays
        /// 0 until UpdateUserInfo is called.
        /// </summary>
        int PasswordSetType = 0;
        public SetPwdPanel()
        {
            InitializeComponent();

            InitConfiguration();
        }


        /// <summary>
        /// Starts with the tip hidden and the confirm button disabled, so nothing can be submitted
        /// until both boxes have been typed into.
        /// </summary>
        private void InitConfiguration()
        {
            tipsTextBlock.Visibility = System.Windows.Visibility.Hidden;
            confirmBtn.IsEnabled = false;
            pwdBox1.PasswordChanged += PwdBox1_PasswordChanged;
            pwdBox2.PasswordChanged += PwdBox2_PasswordChanged;
        }

        /// <summary>
        /// 0代表注册、1代表重置密码
        /// </summary>
        /// <param name="passwordSetType"></param>
        public void UpdateUserInfo(int passwordSetType)
        {
            PasswordSetType = passwordSetType;
        }
        
        /// <summary>
        /// Any edit hides the previous tip and re-evaluates the button. Both boxes non-empty
        /// enables it with no border; otherwise it is disabled with a 1-pixel border.
        /// PwdBox2_PasswordChanged applies the same rule, so the order the boxes are filled in does
        /// not matter.
        /// </summary>
        private void PwdBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = System.Windows.Visibility.Hidden;

            var pwd1 = pwdBox1.Password;
            var pwd2 = pwdBox2.Password;
            if (!String.IsNullOrEmpty(pwd1) && !String.IsNullOrEmpty(pwd2))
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
            tipsTextBlock.Visibility = System.Windows.Visibility.Hidden;

            var pwd1 = pwdBox1.Password;
            var pwd2 = pwdBox2.Password;
            if (!String.IsNullOrEmpty(pwd1) && !String.IsNullOrEmpty(pwd2))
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
            var pwd1 = pwdBox1.Password;
            var pwd2 = pwdBox2.Password;
            // String.Equals is ordinal, so entries differing only in case or a trailing space
            // count as a mismatch and nothing is sent to the server.
            if (!pwd1.Equals(pwd2))
            {
                ShowMessage("两次密码不一致，请重新输入!",0);
                return;
            }
            
            // Stored on the shared user before the request and left there even if the server then
            // rejects it.
            User.Instance.Password = pwd1;

            string state = string.Empty;
            ServerHelp serverHelp = new ServerHelp();
            string token = string.Empty;
            if (PasswordSetType == 0)
            {
                // The server's result code comes back through state; the returned token is only
                // kept when state is "200".
                token = serverHelp.UserRegister(ref state);
            }
            else
            {
                token = serverHelp.ResetPassword(ref state);
            }
            
            // An empty state is treated as a failed call. Known codes each map to their own tip:
            // 201 invalid email, 204 email already registered, 301 expired code, 302 and 303 wrong
            // code. "200" shows a success box and falls through to the login steps below; any
            // other code shows the generic error.
            if (string.IsNullOrEmpty(state))
            {
                ShowMessage("系统出错，请稍后重试!", 0);
                return;
            }
            else
            {
                if (state.Equals("201"))
                {
                    ShowMessage("邮箱不合法，请重新输入!", 0);
                    return;
                }
                if (state.Equals("204"))
                {
                    ShowMessage("该邮箱已注册!", 0);
                    return;
                }
                if (state.Equals("301"))
                {
                    ShowMessage("验证码已失效，请重新获取!", 0);
                    return;
                }
                if (state.Equals("302"))
                {
                    ShowMessage("验证码错误!", 0);
                    return;
                }
                if (state.Equals("303"))
                {
                    ShowMessage("验证码错误!", 0);
                    return;
                }
                if(state.Equals("200"))
                {
                    if (PasswordSetType == 0)
                    {
                        MMMessageBox.Show("注册成功!");
                    }
                    else
                    {
                        MMMessageBox.Show("密码重置成功!");
                    }
                }
                else
                {
                    ShowMessage("系统出错，请稍后重试!", 0);
                    return;
                }

            }

            // Reached only on "200". The user becomes online with the new token and the temporary
            // token is cleared. This state is persisted before the callback closes the host window
            // and before the account and login events are published.
            User.Instance.isOnline = true;
            User.Instance.token = token;
            User.Instance.tempToken = "";
            ConfigHelper.UpdateUserLog();
            OnSetPwdComplete?.Invoke();
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AccountSwitchedNotify>().Publish(false);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
        }

        /// <summary>
        /// messageType 0 paints the tip red and any other value paints it green; every call in this
        /// panel passes 0.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
            tipsTextBlock.Visibility = System.Windows.Visibility.Visible;
            tipsTextBlock.Text = message;
            if (messageType == 0)
            {
                tipsTextBlock.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else
            {
                tipsTextBlock.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Green);
            }
        }
    }
}
