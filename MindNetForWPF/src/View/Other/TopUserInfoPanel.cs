using Business;
using Infrastucture;
using MindNetCommon;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MindNetForWPF.View.Other
{
    /// <summary>
    /// 顶部栏右侧的账号信息：登录后显示账号，未登录显示“未登录”
    /// </summary>
    public class TopUserInfoPanel : UserControl
    {
        private readonly TextBlock userTb = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40))
        };

        public TopUserInfoPanel()
        {
            Content = userTb;
            UpdateUserInfo(!string.IsNullOrEmpty(User.Instance.token));
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(OnLoginNotify);
        }

        private void OnLoginNotify(bool state)
        {
            // 登录事件可能在后台线程发出
            Application.Current.Dispatcher.Invoke(() => UpdateUserInfo(state));
        }

        private void UpdateUserInfo(bool state)
        {
            if (state && !string.IsNullOrEmpty(User.Instance.token))
            {
                userTb.Text = User.Instance.Email;
            }
            else
            {
                userTb.Text = "未登录";
            }
        }
    }
}
