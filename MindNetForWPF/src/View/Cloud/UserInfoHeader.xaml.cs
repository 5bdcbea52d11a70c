/*
 * Shows the logged-in user's email and offers a right-click menu to change the password or log
 * out. It subscribes to LoginNotify when constructed. A true notification with a non-empty token
 * shows User.Instance.Email, and anything else clears the label. Logout calls the server, then in
 * every case clears the token and online flag, updates the stored user record and publishes
 * LoginNotify(false), which in turn blanks this header.
 */
using Business;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.View.UserModule;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// UserInfoHeader.xaml 的交互逻辑
    /// </summary>
    public partial class UserInfoHeader : UserControl
    {
        public UserInfoHeader()
        {
            InitializeComponent();
            // The menu is rebuilt and assigned on each right-button release.
            this.MouseRightButtonUp += CloudUserLoginView_MouseRightButtonUp;
            // Subscribed at construction, so the label follows every login and logout notification
            // published after this control exists.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);
        }

        private void CloudUserLoginView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ContextMenu = createMenu();
        }

        private void GetUserInformation(bool state)
        {
            try
            {
                if (state)
                {
                    // Both a true state and a non-empty token are needed, so a true notification
                    // without a token still leaves the label empty.
                    if(User.Instance != null && !string.IsNullOrEmpty(User.Instance.token))
                    {
                        titleLabel.Content = User.Instance.Email;
                    }
                    else
                    {
                        titleLabel.Content = "";
                    }
                }
                else
                {
                    titleLabel.Content = "";
                }
            }
            catch(Exception ex)
            {
                // A failure while reading the user is reported as an Exception message, and the
                // label is cleared so it shows no stale email.
                var errMsg = new TrackedMessage("获取用户信息时出错！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(errMsg);
                titleLabel.Content = "";
            }
        }

        
        /// <summary>
        /// 右击菜单栏
        /// </summary>
        /// <returns></returns>
        private ContextMenu createMenu()
        {
            ContextMenu cm = new ContextMenu();
            cm.MaxHeight = 600;

            MenuItem item_ModifyPwd = MindNetUtil.CreateMenuItem("修改密码", item_ModifyPwd_Click);
            cm.Items.Add(item_ModifyPwd);

            MenuItem item_Logout = MindNetUtil.CreateMenuItem("退出登录", item_Logout_Click);
            cm.Items.Add(item_Logout);

            return cm;
        }

        private void item_ModifyPwd_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-修改密码", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            // A new login window is created on each click, and ShowModifyPwdPanel is the only call
            // made on it here.
            UserLoginWindow win = new UserLoginWindow();
            win.ShowModifyPwdPanel();
        }

        private void item_Logout_Click(object sender, EventArgs e)
        {
            var placeMsg = new TrackedMessage("用户事件-右侧列表-退出登录", MessageType.PLACE_STATISTICS);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(placeMsg);
            // The server logout may throw. The error is reported, and the finally block still
            // resets local state, so the client ends up logged out even when the server call
            // fails.
            try
            {
                ServerSessionUtil.UserLogOut();
            }
            catch(Exception ex)
            {
                var errMsg = new TrackedMessage("退出登录时出错！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(errMsg);
            }
            finally
            {
                // Token and online flag are cleared before the notification, so subscribers,
                // including GetUserInformation here, find no token.
                User.Instance.token = null;
                User.Instance.isOnline = false;
                ConfigHelper.UpdateUserLog();
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
            }
        }
    }
}
