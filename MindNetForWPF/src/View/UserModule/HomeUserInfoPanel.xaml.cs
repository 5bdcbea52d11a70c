/*
 * Implements the panel that shows the current account: its email and a progress bar with a
 * description. The three Update methods wrap their work in Application.Current.Dispatcher.Invoke,
 * which runs it on the UI thread and blocks the caller until it finishes. The modify-password and
 * retry buttons only raise events for the host. The switch-account and logout buttons run the same
 * sequence. They publish a tracked info message, log out of the server session and the teacher
 * session, and report any exception as an error message. In every case they then clear the token,
 * mark the user offline, persist the state, and publish LoginNotify(false).
 */
using Business;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetForWPF.Sessions;
using Microsoft.Practices.Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// HomeUserInfoPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HomeUserInfoPanel : UserControl
    {
        public event ModifyPwdEvent OnModifyPwdEvent;
        public event RetryDownloadEvent OnRetryDownloadEvent;

        public delegate void ModifyPwdEvent();
        public delegate void RetryDownloadEvent();

        public HomeUserInfoPanel()
        {
            InitializeComponent();
        }

        public void UpdateUserInfo()
        {
            Application.Current.Dispatcher.Invoke(new Action(() => 
            {
                // A logged-in user is recognised by a non-empty token, not by isOnline. A null or
                // empty token shows "未登录" and hides the progress bar and description.
                if (!string.IsNullOrEmpty(User.Instance.token))
                {
                    userNameTb.Text = User.Instance.Email;
                    progressBar.Visibility = Visibility.Visible;
                    descriptionTb.Visibility = Visibility.Visible;
                }
                else
                {
                    userNameTb.Text = "未登录";
                    progressBar.Visibility = Visibility.Hidden;
                    descriptionTb.Visibility = Visibility.Hidden;
                }
            }));
        }

        /// <summary>
        /// 更新描述
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="descColor"></param>
        public void UpdateDescription(string desc, Color descColor)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                descriptionTb.Text = desc;
                descriptionTb.Foreground = new SolidColorBrush(descColor);
            }));
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateProgress(double progress, bool showProgress)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Rounds to two decimals, so 45.678 becomes 45.68. When showProgress is false the
                // bar is Collapsed and takes no space, unlike the Hidden used in UpdateUserInfo.
                progress = Math.Round(progress, 2);
                progressBar.Value = progress;
                progressBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        private void ModifyPassBtn_Click(object sender, RoutedEventArgs e)
        {
            OnModifyPwdEvent?.Invoke();
        }

        private void SwitchAccountBtn_Click(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-引导页-退出登录", MessageType.Info, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // If UserLogOut throws, TeacherLogout is skipped. The catch publishes the error with
            // the exception attached instead of letting it escape the click handler.
            try
            {
                ServerSessionUtil.UserLogOut();
                MindNetForWPF.Sessions.TeacherMgr.TeacherLogout();
            }
            catch (Exception ex)
            {
                message = new TrackedMessage("退出登录时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
            finally
            {
                User.Instance.token = null;
                User.Instance.isOnline = false;
                ConfigHelper.UpdateUserLog();

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
            }
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            OnRetryDownloadEvent?.Invoke();
        }

        /// <summary>
        /// Follows exactly the same steps as the switch-account handler.
        /// </summary>
        private void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            TrackedMessage message = new TrackedMessage("用户事件-引导页-退出登录", MessageType.Info, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            try
            {
                ServerSessionUtil.UserLogOut();
                MindNetForWPF.Sessions.TeacherMgr.TeacherLogout();
            }
            catch (Exception ex)
            {
                message = new TrackedMessage("退出登录时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
            finally
            {
                User.Instance.token = null;
                User.Instance.isOnline = false;
                ConfigHelper.UpdateUserLog();

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
            }
        }
    }
}
