/*
 * Implements the change-password panel, which has three password boxes and a confirm button. The
 * button is enabled only while the old password and both new-password entries are non-empty. On
 * confirm, the two new entries must match. The passwords are then placed on the shared
 * User.Instance, and ServerHelp.ChangePassword is called. Its status code is mapped to a tip
 * message. Status "200" marks the user online and raises OnModifyPwdEvent so the host can react.
 * Any other result restores the previous passwords on User.Instance.
 */
using Business;
using Business.ICloud;
using MindNetCommon.FormAndCtrls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// HomeModifyPwdPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HomeModifyPwdPanel : UserControl
    {
        /// <summary>
        /// Raised only after the server answers "200" and User.Instance.isOnline has been set to
        /// true.
        /// </summary>
        public event ModifyPwdEvent OnModifyPwdEvent;

        public delegate void ModifyPwdEvent();

        public HomeModifyPwdPanel()
        {
            InitializeComponent();

            InitConfiguration();
        }

        private void InitConfiguration()
        {
            // Starts hidden and disabled, which is the state the three PasswordChanged handlers
            // would produce for three empty boxes.
            tipsTextBlock.Visibility = Visibility.Hidden;
            confirmBtn.IsEnabled = false;

            // Each of the three handlers recomputes the button state from all three boxes, so the
            // order in which the user fills them does not matter.
            oldPwdBox.PasswordChanged += OldPwdBox_PasswordChanged;
            newPwdBox1.PasswordChanged += NewPwdBox1_PasswordChanged;
            newPwdBox2.PasswordChanged += NewPwdBox2_PasswordChanged;
        }

        /// <summary>
        /// Any edit hides the previous tip. The button is enabled only when all three boxes are
        /// non-empty, with no border while enabled and a 1-pixel border while disabled. For
        /// example, old "a", new "b" and an empty confirmation keep it disabled.
        /// </summary>
        private void OldPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = oldPwdBox.Password;
            string newPwd1 = newPwdBox1.Password;
            string newPwd2 = newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd)  && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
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

        /// <summary>
        /// Uses the same enabling rule as the old-password handler, re-evaluated from the current
        /// content of every box.
        /// </summary>
        private void NewPwdBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = oldPwdBox.Password;
            string newPwd1 = newPwdBox1.Password;
            string newPwd2 = newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd) && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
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

        /// <summary>
        /// Uses the same enabling rule again, so clearing the confirmation box disables the button
        /// at once.
        /// </summary>
        private void NewPwdBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            tipsTextBlock.Visibility = Visibility.Hidden;

            string oldPwd = oldPwdBox.Password;
            string newPwd1 = newPwdBox1.Password;
            string newPwd2 = newPwdBox2.Password;

            if (!string.IsNullOrEmpty(oldPwd) && !string.IsNullOrEmpty(newPwd1) && !string.IsNullOrEmpty(newPwd2))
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
            string oldPwd = oldPwdBox.Password;
            string newPwd1 = newPwdBox1.Password;
            string newPwd2 = newPwdBox2.Password;

            // Uses an ordinal, case-sensitive comparison, so "abc" and "ABC" are rejected here
            // before User.Instance is touched or any server call is made.
            if (!newPwd1.Equals(newPwd2))
            {
                ShowMessage("两次密码输入不一致，请重新输入!", 0);
                return;
            }

            // ChangePassword takes no arguments and reads the passwords from the shared
            // User.Instance, so they must be set before the call; the previous values are put
            // back when the change does not succeed.
            User user = User.Instance;
            // The current values are kept so the finally block can put them back when the status
            // is anything other than "200".
            string prevOldPassword = user.oldPassword;
            string prevPassword = user.Password;
            user.oldPassword = oldPwd;
            user.Password = newPwd1;

            ServerHelp serverHelp = new ServerHelp();
            string statusCode = string.Empty;
            // The finally block also runs if ChangePassword throws, so User.Instance is restored.
            // In that case statusCode may still be empty, and the exception continues past this
            // method.
            try
            {
                serverHelp.ChangePassword(ref statusCode);
            }
            finally
            {
                if (statusCode != "200")
                {
                    user.oldPassword = prevOldPassword;
                    user.Password = prevPassword;
                }
            }
            // An empty status code means the server gave no usable answer, so it gets the same
            // generic failure tip as an unknown code.
            if (!string.IsNullOrEmpty(statusCode))
            {
                switch (statusCode)
                {
                    case "200":
                        MMMessageBox.Show("密码修改成功!");
                        User.Instance.isOnline = true;
                        OnModifyPwdEvent?.Invoke();
                        break;
                    case "201":
                        ShowMessage("邮箱格式不正确，请重新输入!", 0);
                        break;
                    case "202":
                        ShowMessage("原密码输入错误!", 0);
                        break;
                    case "203":
                        ShowMessage("该邮箱未注册!", 0);
                        break;
                    default:
                        ShowMessage("密码修改失败，请稍后重试!", 0);
                        break;
                }
            }
            else
            {
                ShowMessage("密码修改失败，请稍后重试!", 0);
            }
        }

        /// <summary>
        /// A messageType of 0 shows the tip in red and any other value shows it in green. This
        /// panel only ever passes 0.
        /// </summary>
        private void ShowMessage(string message, int messageType)
        {
            tipsTextBlock.Visibility = Visibility.Visible;
            tipsTextBlock.Text = message;
            
            if(messageType == 0)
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
