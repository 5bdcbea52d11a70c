/*
 * Starts login or registration from the cloud panel: each button first publishes a tracked
 * user-operation message through the shared event aggregator, then opens a new UserLoginWindow on
 * the matching panel.
 */
using MindNetForWPF.View.UserModule;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.View.Cloud
{
    /// <summary>
    /// CloudUserLoginView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudUserLoginView : UserControl
    {
        public CloudUserLoginView()
        {
            InitializeComponent();
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            //Publish事件消息
            var message = new Infrastucture.EventNames.TrackedMessage("用户事件-右侧列表-用户登录", Infrastucture.EventNames.MessageType.UserOp);
            // The message is published before the window is created, so the tracking event is sent
            // even if the user then abandons the login.
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator
                .GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);

            UserLoginWindow UserLoginWindow = new UserLoginWindow();
            UserLoginWindow.ShowLoginPanel(null);
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            //Publish事件消息
            var message = new Infrastucture.EventNames.TrackedMessage("用户事件-右侧列表-用户注册", Infrastucture.EventNames.MessageType.UserOp);
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator
                .GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);

            UserLoginWindow UserLoginWindow = new UserLoginWindow();
            UserLoginWindow.ShowRegisterPanel();
        }
    }
}
