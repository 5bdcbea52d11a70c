/*
 * Hosts five account panels (login, register, set password, forget password and modify password)
 * in one window and switches between them like a stack held in their Panel z-indices. Push raises
 * a panel one above the current top and hides the rest. Pop sinks the top panel below the lowest
 * one and reveals the next highest. After each switch, the header buttons, the title and the
 * UpdateUserInfo calls follow the panel now on top. Push also tells the set-password panel whether
 * it follows registration or password recovery. Panel callbacks drive the transitions and close
 * the window when a flow finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Business.ICloud;
using MindNetCommon;
using Business;
using Microsoft.Practices.Prism.Events;
using Infrastucture;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// UserLoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserLoginWindow : Window
    {
        public delegate void UserLoginWindowDismissed();
        /// <summary>
        /// Invoked when login completes or the close button is pressed. Finishing the set-password
        /// or modify-password flow closes the window without invoking it.
        /// </summary>
        public UserLoginWindowDismissed OnUserPanelDismissed;

        /// <summary>
        /// Every panel that takes part in the z-index stack. List order matters: both z-index
        /// searches keep the earlier entry on a tie, so loginPanel wins ties at an equal index.
        /// </summary>
        private List<UserControl> userControls = new List<UserControl> { };
        public UserLoginWindow()
        {
            InitializeComponent();
            InitCallbackEvents();

            userControls.Add(loginPanel);
            userControls.Add(registerPanel);
            userControls.Add(setPwdPanel);
            userControls.Add(forgetPwdPanel);
            userControls.Add(modifyPwdPanel);
        }

        private void InitCallbackEvents()
        {
            loginPanel.OnLoginComplete += OnLoginComplete;
            loginPanel.OnForgetPwdHandler += OnForgetPwdHandler;

            // Register and forget-password both lead to the same set-password panel; Push works
            // out which mode it should use from the panel that was on top.
            registerPanel.OnSetPwdHandler += OnSetPwdHandler;
            setPwdPanel.OnSetPwdComplete += OnSetPwdComplete;

            modifyPwdPanel.OnModifyPwdHandler += OnModifyPwdHandler;

            forgetPwdPanel.OnSetPwdHandler += OnSetPwdHandler;
        }

        private void OnLoginComplete()
        {
            OnUserPanelDismissed?.Invoke();
            Close();
        }

        private void OnSetPwdHandler()
        {
            Push(setPwdPanel);
        }

        private void OnSetPwdComplete()
        {
            Close();
        }

        private void OnModifyPwdHandler() {
            Close();
        }

        private void OnForgetPwdHandler()
        {
            Push(forgetPwdPanel);
        }

        /// <summary>
        /// 展示登录页面
        /// </summary>
        public void ShowLoginPanel(Action completeAction)
        {
            // ShowDialog blocks until the window closes, so completeAction runs afterwards,
            // however the window was closed.
            Push(loginPanel);
            this.ShowDialog();

            if (completeAction != null)
            {
                completeAction();
            }
        }

        public void ShowRegisterPanel()
        {
            Push(registerPanel);
            this.ShowDialog();
        }

        public void ShowModifyPwdPanel()
        {
            Push(modifyPwdPanel);
            this.ShowDialog();
        }


        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            OnUserPanelDismissed?.Invoke();
            Close();
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            Push(registerPanel);
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            Push(loginPanel);
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Pop();
        }

        /// <summary>
        /// Linear scan for the highest z-index. With the strict comparison, the first panel in
        /// userControls wins ties. It returns null only for an empty list, which the constructor
        /// rules out.
        /// </summary>
        private UserControl FindMostTopControl()
        {
            UserControl res = null;
            foreach (UserControl userControl in userControls)
            {
                if (res == null)
                {
                    res = userControl;
                }
                else
                {
                    var tempZIndex = Panel.GetZIndex(res);
                    var index = Panel.GetZIndex(userControl);
                    if (tempZIndex < index)
                    {
                        res = userControl;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Mirror of FindMostTopControl for the lowest z-index, with the same first-in-list rule on
        /// ties.
        /// </summary>
        private UserControl FindMostBottomControl()
        {
            UserControl res = null;
            foreach (UserControl userControl in userControls)
            {
                if (res == null)
                {
                    res = userControl;
                }
                else
                {
                    var tempZIndex = Panel.GetZIndex(res);
                    var index = Panel.GetZIndex(userControl);
                    if (tempZIndex > index)
                    {
                        res = userControl;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Sinks the top panel to one below the current lowest index, clamped at 0. Example: with
        /// login 0, register 1 and set-password 2, the bottom index 0 gives max(0 - 1, 0) = 0.
        /// Set-password drops to 0 and is hidden, and register at 1 becomes the visible top with
        /// the login button shown.
        /// </summary>
        private void Pop()
        {
            var topControl = FindMostTopControl();
            var bottomControl = FindMostBottomControl();
            var index = Panel.GetZIndex(bottomControl);
            index = index - 1 > 0 ? index - 1 : 0;
            Panel.SetZIndex(topControl, index);
            topControl.Visibility = Visibility.Hidden;

            backBtn.Visibility = Visibility.Hidden;
            loginBtn.Visibility = Visibility.Hidden;
            registerBtn.Visibility = Visibility.Hidden;
            var mostTopControl = FindMostTopControl();
            mostTopControl.Visibility = Visibility.Visible;
            // Unlike Push, any panel other than login and register gets the back button here.
            if (mostTopControl is LoginPanel)
            {
                registerBtn.Visibility = Visibility.Visible;
            }
            else if (mostTopControl is RegisterPanel)
            {
                loginBtn.Visibility = Visibility.Visible;
            }
            else
            {
                backBtn.Visibility = Visibility.Visible;
            }

            if (mostTopControl is LoginPanel)
            {
                loginPanel.UpdateUserInfo();
            }
            else if (mostTopControl is ForgetPwdPanel)
            {
                forgetPwdPanel.UpdateUserInfo();
            }

            UpdateTitle();
        }

        /// <summary>
        /// Hides every panel, then places the target one above the current top. Example: if
        /// register is on top at 1, pushing set-password gives it 2. Pushing a panel that is
        /// already on top still raises it by one.
        /// </summary>
        private void Push(UserControl userControl)
        {
            forgetPwdPanel.Visibility = Visibility.Hidden;
            loginPanel.Visibility = Visibility.Hidden;
            modifyPwdPanel.Visibility = Visibility.Hidden;
            registerPanel.Visibility = Visibility.Hidden;
            setPwdPanel.Visibility = Visibility.Hidden;

            var topControl = FindMostTopControl();
            var index = Panel.GetZIndex(topControl);
            Panel.SetZIndex(userControl, index + 1);
            topControl.Visibility = Visibility.Hidden;
            userControl.Visibility = Visibility.Visible;

            backBtn.Visibility = Visibility.Hidden;
            loginBtn.Visibility = Visibility.Hidden;
            registerBtn.Visibility = Visibility.Hidden;
            // Login shows the register button, register shows the login button and forget-password
            // shows the back button; set-password and modify-password show none of the three.
            if (userControl is LoginPanel)
            {
                registerBtn.Visibility = Visibility.Visible;
            }
            else if (userControl is RegisterPanel)
            {
                loginBtn.Visibility = Visibility.Visible;
            }
            else if (userControl is ForgetPwdPanel)
            {
                backBtn.Visibility = Visibility.Visible;
            }

            if (userControl is LoginPanel)
            {
                loginPanel.UpdateUserInfo();
            }
            else if (userControl is ForgetPwdPanel)
            {
                forgetPwdPanel.UpdateUserInfo();
            }

            //设置注册、修改密码页面的类型：
            if (topControl is RegisterPanel)
            {
                // The mode comes from the panel that was on top before this push: leaving register
                // gives 0 and leaving forget-password gives 1. From any other panel, the
                // previously set mode is kept.
                setPwdPanel.UpdateUserInfo(0);
            }
            else if (topControl is ForgetPwdPanel)
            {
                setPwdPanel.UpdateUserInfo(1);
            }

            UpdateTitle();
        }

        /// <summary>
        /// The title follows whichever panel is highest, so it is refreshed after every Push and
        /// Pop; a panel type not listed clears it.
        /// </summary>
        private void UpdateTitle()
        {
            var topControl = FindMostTopControl();
            if (topControl is LoginPanel)
            {
                titleTextBlock.Content = "登录";
            }
            else if (topControl is RegisterPanel)
            {
                titleTextBlock.Content = "注册";
            }
            else if (topControl is SetPwdPanel)
            {
                titleTextBlock.Content = "设置密码";
            }
            else if (topControl is ModifyPwdPanel)
            {
                titleTextBlock.Content = "修改密码";
            }
            else if (topControl is ForgetPwdPanel)
            {
                titleTextBlock.Content = "找回密码";
            }
            else
            {
                titleTextBlock.Content = "";
            }
        }
    }
}
