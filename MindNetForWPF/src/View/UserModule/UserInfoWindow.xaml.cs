/*
 * Shows the logged-in user's profile and offers logout and password change. On construction it
 * fetches school information on a worker thread, stores it on the shared User instance and fills
 * the text blocks, or shows a message box for the known failure codes. Logout tells the server and
 * the teacher side, but whatever happens there, it always clears the token, persists the user,
 * publishes LoginNotify(false) and closes. Changing the password closes this window and opens the
 * login window on its modify-password panel.
 */
using Business.JsonData;
using Infrastucture;
using Microsoft.Practices.Prism.Events;
using MindNetCommon;
using MindNetForWPF.Sessions;
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MindNetForWPF.View.UserModule
{
    /// <summary>
    /// UserInfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        public UserInfoWindow()
        {
            InitializeComponent();

            LoadUserInfo();
        }

        /// <summary>
        /// Started from the constructor and not awaited. Because it is async void, the catch below
        /// is the only handler for its failures, which are published as error messages rather than
        /// shown here. The UI updates after the await run back on the window's thread.
        /// </summary>
        private async void LoadUserInfo()
        {
            try
            {
                SchoolInfoModel schoolInfo = new SchoolInfoModel();


                var user = Business.User.Instance;
                // Without a token no request is made, and any earlier schoolInfo on the shared
                // user is cleared.
                if ((user != null) && (!string.IsNullOrEmpty(user.token)))
                {
                    string state = "";
                    // The list holds the info at index 0 and the state string at index 1. The
                    // local state passed in is not changed by the call, so it is read back from
                    // the list. A null list from a failed call makes this indexing throw, which
                    // the catch below reports.
                    ArrayList result = await GetSchoolInfoAsync(user, state);
                    schoolInfo = result[0] as SchoolInfoModel;
                    state = result[1].ToString();

                    // Only "200" fills the window. 204, 205 and 206 all report an expired login,
                    // 500 reports a network problem and any other code a generic system error; in
                    // none of these cases is anything stored on the user.
                    if (state.Equals("200"))
                    {
                        if (schoolInfo != null)
                        {
                            Business.User.Instance.schoolInfo = schoolInfo;

                            //设置UI

                            nameTb.Text = schoolInfo.name;
                            schoolNameTb.Text = schoolInfo.school;
                            // Identity 2 shows the class field and every other identity shows the
                            // entrance year; the field not chosen keeps whatever text it already
                            // had.
                            if (schoolInfo.identity == 2)
                            {
                                classNameTb.Text = schoolInfo.classes;
                            }
                            else
                            {
                                yearTb.Text = schoolInfo.entranceYear;
                            }
                            accountTb.Text = schoolInfo.email;
                        }
                        else
                        {
                            // A "200" with no data fills the fields with the unknown placeholder
                            // and uses the locally known email as the account.
                            nameTb.Text = "未知";
                            schoolNameTb.Text = "未知";
                            classNameTb.Text = "未知";
                            yearTb.Text = "未知";
                            accountTb.Text = user.Email;
                        }
                        
                    }
                    else if (state.Equals("204"))
                    {
                        MessageBox.Show("登录信息已过期，请重新登录后在试");
                    }
                    else if (state.Equals("205"))
                    {
                        MessageBox.Show("登录信息已过期，请重新登录后在试");
                    }
                    else if (state.Equals("206"))
                    {
                        MessageBox.Show("登录信息已过期，请重新登录后在试");
                    }
                    else if (state.Equals("500"))
                    {
                        MessageBox.Show("网络异常，请检查网络");
                    }
                    else
                    {
                        MessageBox.Show("系统异常");
                    }
                }
                else
                {
                    Business.User.Instance.schoolInfo = null;
                }
            }
            catch(Exception ex)
            {
                Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("获取用户/学生信息时出错！", Infrastucture.EventNames.MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// 获取学生信息，做异步处理
        /// </summary>
        /// <param name="user"></param>
        private async Task<ArrayList> GetSchoolInfoAsync(Business.User user, string state)
        {
            try
            {
                // Runs the blocking GetSchoolInfo on the thread pool. state is a by-value
                // parameter captured by the lambda, so the ref call updates only that captured
                // copy. That is why it is returned in the list as [info, state].
                ArrayList result = await Task.Run(() =>
                {
                    ArrayList arrayList = new ArrayList();
                    var schoolInfo = ServerSessionUtil.GetSchoolInfo(ref state);
                    arrayList.Add(schoolInfo);
                    arrayList.Add(state);
                    return arrayList;
                });
                return result;
            }
            catch (Exception ex)
            {
                Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("获取用户/学生信息时出错！", Infrastucture.EventNames.MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
                // Failures are published and null is returned instead of rethrowing, leaving the
                // caller to deal with the missing list.
                return null;
            }
        }

        /// <summary>
        /// Server and teacher logout failures are only logged; the finally block makes the local
        /// logout happen in every case.
        /// </summary>
        private void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //通知服务器退出
                ServerSessionUtil.UserLogOut();
                //用户退出的时候、告知老师
                TeacherMgr.TeacherLogout();
            }
            catch (Exception ex)
            {
                //此处报错，不影响用户正常退出，暂且只做记录、不给用户报错
                Infrastucture.EventNames.TrackedMessage message = new Infrastucture.EventNames.TrackedMessage("退出登录时出错！", Infrastucture.EventNames.MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<Infrastucture.EventNames.SendMessageEvent>().Publish(message);
            }
            finally
            {
                // Clearing and saving the token means a later LoadUserInfo finds no session and
                // makes no request. LoginNotify(false) tells listeners the user is logged out.
                Business.User.Instance.token = null;
                Business.ConfigHelper.UpdateUserLog();
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
                Close();
            }
        }

        private void ModifyPwdBtn_Click(object sender, RoutedEventArgs e)
        {
            // The login window is created before this one closes. ShowModifyPwdPanel then blocks
            // in ShowDialog until that new window is closed.
            UserLoginWindow userLoginWindow = new UserLoginWindow();
            Close();
            userLoginWindow.ShowModifyPwdPanel();
        }
    }
}
