/*
 * Manages the teacher-side session. It decides which teacher, settings and shared-account controls
 * the UI shows, switches the signed-in identity between a personal account and a shared account,
 * and loads the student roster and a chosen student's map files. Results go into the TeacherData
 * object returned by TeacherDataMgr.DefaultTeacherData(), while identity lives in the
 * Business.User and Business.Teacher singletons. LoginShareAccount and LogoutShareAccount both
 * work the same way: they snapshot the current credentials, log out, run a login off the UI thread
 * through GetLoginStateAsync, and then either commit the new token and publish events or put the
 * old identity back. Student files arrive as flat lists, and the RebuildRelationship overloads
 * link them into trees by identifier.
 */
using Infrastucture;
using Infrastucture.EventNames;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.View.Other;
using Business.BusinessModel.Extension;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Process = System.Diagnostics.Process;
namespace MindNetForWPF.Sessions
{
    /// <summary>
    /// 切换为教师之后的会话管理类
    /// </summary>
    public class TeacherMgr
    {
        #region Fields
        /// <summary>
        /// Holds the school list from the last LoadStudentData fetch. It stays null until a fetch
        /// returns a list.
        /// </summary>
        static List<Business.JsonData.SchoolInfo> schoolInfos = null;

        /// <summary>
        /// Holds the full roster across all classes of the chosen school, and StartSearch filters
        /// it. LoadStudentData assigns a new list here rather than clearing this one, so a list
        /// already handed to the grid is not changed in place.
        /// </summary>
        static List<StudentInfo> students = new List<StudentInfo>();
        #endregion

        #region Properties
        /// <summary>
        /// Only LoadFileDataByStudentId sets this, and only after that student's files loaded and
        /// linked successfully.
        /// </summary>
        public static string CurrentStudentId { get; set; }
        /// <summary>
        /// Set to true whenever a shared-account login or logout actually changes the email.
        /// Nothing in this class sets it back to false.
        /// </summary>
        public static bool IsSwitchingAccount { get; set; }
        /// <summary>
        /// Created on first use and reused for every later switch.
        /// </summary>
        public static SwitchAccountLoadingWindow SwitchWindow { get; set; }
        #endregion

        /// <summary>
        /// 切换账号开始时显示等待窗口，MainWindow重新加载完账号数据后将其隐藏(Collapsed)
        /// </summary>
        private static void ShowSwitchWindow()
        {
            // The window is built once, so its title and description text are set only on that
            // first creation.
            if (SwitchWindow == null)
            {
                SwitchWindow = new SwitchAccountLoadingWindow();
                SwitchWindow.titleTb.Text = "切换账号";
                SwitchWindow.descTb.Text = "正在切换账号，请稍候...";
            }
            SwitchWindow.Show();
        }
        /// <summary>
        /// 教师端打开时的方法
        /// </summary>
        public static async void InitalTeacherEntry(bool forceNoCheck = false)
        {
            // This is the shared TeacherData instance, so the visibility values written here are
            // the ones the bound UI shows.
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            bool isTeacherAccount = false;
            // When forceNoCheck is true the server is not asked, isTeacherAccount stays false, and
            // only the shared-account branch below can reveal settings.
            if (!forceNoCheck)
            {
                // Besides returning the result, GetTeacherInfo stores the teacher token and online
                // flag on Business.Teacher.Instance.
                var teacherIsOk = await GetTeacherInfo();
                isTeacherAccount = teacherIsOk;
            }
            // System.Convert.ToInt32 returns 0 for a missing AppType key, and 0 is the value that shows
            // teacher settings. A non-numeric value throws here, and because the method is async
            // void, that exception goes unobserved by callers.
            int app = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AppType"]);
            if (isTeacherAccount)
            {
                teacherData.TeacherEntryVisibility = Visibility.Visible;
                // Example: a teacher with AppType 0 sees settings and shared-account controls.
                // With AppType 1 both are collapsed, but the teacher entry stays visible.
                if (app == 0)
                {
                    teacherData.SettingVisiblity = Visibility.Visible;
                    teacherData.ShareAccountVisibility = Visibility.Visible;
                }
                else
                {
                    teacherData.SettingVisiblity = Visibility.Collapsed;
                    teacherData.ShareAccountVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                teacherData.TeacherEntryVisibility = Visibility.Collapsed;
                // A non-teacher sees settings only while signed in as the shared account with a
                // non-empty token.
                if (Business.User.Instance.Email == Business.User.ShareEmail && !string.IsNullOrEmpty(Business.User.Instance.token))
                {
                    teacherData.SettingVisiblity = Visibility.Visible;
                    // The shared-account toggle appears only when a personal login was remembered,
                    // because LogoutShareAccount uses LastEmail and LastPassword to return to it.
                    if (!string.IsNullOrEmpty(Business.User.Instance.LastEmail) && !string.IsNullOrEmpty(Business.User.Instance.LastPassword))
                    {
                        teacherData.ShareAccountVisibility = Visibility.Visible;
                    }
                    else
                    {
                        teacherData.ShareAccountVisibility = Visibility.Collapsed;
                    }

                }
                else
                {
                    teacherData.SettingVisiblity = Visibility.Collapsed;
                    teacherData.ShareAccountVisibility = Visibility.Collapsed;
                }
            }
            // This call is not awaited, so KnowledgeSyncEnable may be updated after this method
            // has already returned.
            GetKnowledgeSnycRight();
        }

        /// <summary>
        /// Switches the session to the shared account. Every failure inside the login call, and any
        /// non-success status, puts back the previous email, password, token and online flag.
        /// </summary>
        public static async void LoginShareAccount()
        {
            try
            {
                // Cleared before the switch starts. It is set back to true here only on the branch
                // where the email did not actually change.
                FileSyncManager.GetInstance().LocalDataLoaded = false;
                if (!string.IsNullOrEmpty(Business.User.Instance.Email))
                {
                    // Skipping the shared email keeps LastEmail pointing at the personal account,
                    // even if this is called while already on the shared account. That lets
                    // LogoutShareAccount still return to it.
                    if (Business.User.Instance.Email != Business.User.ShareEmail)
                    {
                        Business.User.Instance.LastEmail = Business.User.Instance.Email;
                        Business.User.Instance.LastPassword = Business.User.Instance.Password;
                    }
                }
                // This snapshot is taken before LogOut so the previous identity can be restored on
                // the failure paths below.
                string oldAccount = Business.User.Instance.Email;
                string oldPassword = Business.User.Instance.Password;
                string oldToken = Business.User.Instance.token;
                var oldOnline = Business.User.Instance.isOnline;
                Business.User.Instance.LogOut();
                Business.User.Instance.Email = Business.User.ShareEmail;
                Business.User.Instance.Password = Business.User.SharePassWord;

                // state is passed by value, so GetLoginStateAsync cannot change this variable. The
                // status code is read from the returned list instead.
                string state = "";
                List<string> loginResult = new List<string>();
                try
                {
                    // Returns a two-item list: the status code first and the token second.
                    loginResult = await GetLoginStateAsync(state, true);
                }
                catch (Exception ex)
                {
                    TrackedMessage trackedMessage = new TrackedMessage("用户登录时出错！", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                    MessageBox.Show(ex.Message);
                    Business.User.Instance.Email = oldAccount;
                    Business.User.Instance.Password = oldPassword;
                    Business.User.Instance.token = oldToken;
                    Business.User.Instance.isOnline = oldOnline;
                    return;
                }
                // If the inner call threw, the previous identity was restored and the method
                // returned above.
                state = loginResult.FirstOrDefault();
                var token = loginResult.LastOrDefault();
                // "200" is the only success code. Any other value, including an unexpected one,
                // takes the rollback branch.
                if (state.Equals("200"))
                {
                    // A 200 response without a token is treated as bad server data, and the old
                    // identity is restored.
                    if (string.IsNullOrEmpty(token))
                    {
                        Business.User.Instance.Email = oldAccount;
                        Business.User.Instance.Password = oldPassword;
                        Business.User.Instance.token = oldToken;
                        Business.User.Instance.isOnline = oldOnline;
                        MessageBox.Show("服务器数据异常");
                    }
                    else
                    {
                        Business.User.Instance.token = token;
                        Business.User.Instance.isOnline = true;
                        string[] result = Regex.Split(Business.User.Instance.Email, "@");
                        Business.User.Instance.Name = result.Length > 0 ? result[0] : Business.User.Instance.Email;
                        Business.ConfigHelper.UpdateUserLog();
                        // Refreshes the visibilities and sync right for the new identity. Those
                        // requests are not awaited, so their results arrive later.
                        InitalTeacherEntry(false);
                        MMMessageBox.Show("登录到公共账号！");
                        CloudData cloudata = CloudData.ShareInstance();
                        //更新自动保存间隔
                        cloudata.CloudSyncTimeInitial();
                        // Read after CloudSyncTimeInitial, so the auto-sync interval passed on is
                        // the freshly initialised value.
                        int interval = cloudata.CloudTimeInterval;
                        CloudMgr.ShareInstance().UpdateAutoSyncInterval(interval);

                        // A real change of account shows the wait window and publishes
                        // AccountSwitchedNotify. If the user was already on the shared account,
                        // local data is marked loaded and auto sync resumes straight away.
                        if (oldAccount != Business.User.ShareEmail)
                        {
                            IsSwitchingAccount = true;
                            ShowSwitchWindow();
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AccountSwitchedNotify>().Publish(false);
                        }
                        else
                        {
                            FileSyncManager.GetInstance().LocalDataLoaded = true;
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AutoSyncNotify>().Publish(true);
                        }
                        // Published on both branches, so listeners learn the login succeeded
                        // whether or not the account changed.
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
                    }
                }
                else
                {
                    // On failure, this restores the previous identity, including token and online
                    // flag.
                    Business.User.Instance.Email = oldAccount;
                    Business.User.Instance.Password = oldPassword;
                    Business.User.Instance.token = oldToken;
                    Business.User.Instance.isOnline = oldOnline;
                    // Status codes map to messages: 201 means the user does not exist, 202 a wrong
                    // password, 500 a network problem, and anything else a generic server data
                    // error.
                    if (state.Equals("201"))
                    {
                        MessageBox.Show("用户不存在!");
                    }
                    else if (state.Equals("202"))
                    {
                        MessageBox.Show("密码错误!");
                    }
                    else if (state.Equals("500"))
                    {
                        MessageBox.Show("网络异常，请检查网络");
                    }
                    else
                    {
                        MessageBox.Show("服务器数据异常");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner login call. It reports the error and shows a
                // message but does not restore the snapshot.
                TrackedMessage trackedMessage = new TrackedMessage("用户登录时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns from the shared account to the remembered personal account, using the same
        /// login, commit and notify steps as LoginShareAccount.
        /// </summary>
        public static async void LogoutShareAccount()
        {
            try
            {
                FileSyncManager.GetInstance().LocalDataLoaded = false;
                var oldAccount = Business.User.Instance.Email;
                var oldPassword = Business.User.Instance.Password;
                var oldToken = Business.User.Instance.token;
                var oldOnline = Business.User.Instance.isOnline;
                Business.User.Instance.LogOut();
                // If no personal account is remembered, or it equals the shared email, no
                // credentials are set here and the login below uses whatever LogOut left in place.
                if (!string.IsNullOrEmpty(Business.User.Instance.LastEmail))
                {
                    if (Business.User.Instance.LastEmail != Business.User.ShareEmail)
                    {
                        Business.User.Instance.Email = Business.User.Instance.LastEmail;
                        Business.User.Instance.Password = Business.User.Instance.LastPassword;
                    }
                }

                string state = "";
                List<string> loginResult = new List<string>();
                try
                {
                    loginResult = await GetLoginStateAsync(state, true);
                }
                catch (Exception ex)
                {
                    TrackedMessage trackedMessage = new TrackedMessage("用户登录时出错！", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                    MessageBox.Show(ex.Message);
                    Business.User.Instance.Email = oldAccount;
                    Business.User.Instance.Password = oldPassword;
                    Business.User.Instance.token = oldToken;
                    Business.User.Instance.isOnline = oldOnline;
                    return;
                }

                state = loginResult.FirstOrDefault();
                var token = loginResult.LastOrDefault();
                if (state.Equals("200"))
                {
                    // For an empty token, the old email is put back, but the password is set to
                    // empty and the token is not restored. InitalTeacherEntry(true) then skips the
                    // teacher check, hiding the teacher entry, and LoginNotify is published with
                    // false.
                    if (string.IsNullOrEmpty(token))
                    {
                        Business.User.Instance.Email = oldAccount;
                        Business.User.Instance.Password = "";
                        InitalTeacherEntry(true);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(false);
                        MessageBox.Show("服务器数据异常");
                    }
                    else
                    {

                        Business.User.Instance.token = token;
                        Business.User.Instance.isOnline = true;
                        string[] result = Regex.Split(Business.User.Instance.Email, "@");
                        Business.User.Instance.Name = result.Length > 0 ? result[0] : Business.User.Instance.Email;
                        Business.ConfigHelper.UpdateUserLog();
                        InitalTeacherEntry(false);

                        MMMessageBox.Show("登录成功！");
                        //更新自动保存间隔
                        CloudData cloudata = CloudData.ShareInstance();
                        cloudata.CloudSyncTimeInitial();
                        int interval = cloudata.CloudTimeInterval;
                        CloudMgr.ShareInstance().UpdateAutoSyncInterval(interval);

                        // A switch is detected by comparing the new email with the snapshot.
                        // Returning to the same address skips the wait window and resumes auto
                        // sync directly.
                        if (Business.User.Instance.Email != oldAccount)
                        {
                            IsSwitchingAccount = true;
                            ShowSwitchWindow();
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AccountSwitchedNotify>().Publish(false);
                        }
                        else
                        {
                            FileSyncManager.GetInstance().LocalDataLoaded = true;
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AutoSyncNotify>().Publish(true);
                        }
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Publish(true);
                    }
                }
                else
                {
                    // Unlike LoginShareAccount, failure codes here only show a message. The
                    // identity stays as set before the login attempt.
                    if (state.Equals("201"))
                    {
                        MessageBox.Show("用户不存在!");
                    }
                    else if (state.Equals("202"))
                    {
                        MessageBox.Show("密码错误!");
                    }
                    else if (state.Equals("500"))
                    {
                        MessageBox.Show("网络异常，请检查网络");
                    }
                    else
                    {
                        MessageBox.Show("服务器数据异常");
                    }
                }
            }
            catch (Exception ex)
            {
                TrackedMessage trackedMessage = new TrackedMessage("用户登录时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 登录认证服务器，返回错误码与token
        /// </summary>
        /// <param name="state">错误码</param>
        /// <returns></returns>
        private static async System.Threading.Tasks.Task<List<string>> GetLoginStateAsync(string state, bool shareSwitch)
        {
            // Runs the blocking ServerSessionUtil.UserLogIn on a thread-pool thread. UserLogIn
            // fills the parameter state, which the lambda captures, through ref, and that value is
            // returned with the token as [state, token].
            try
            {
                string token = await System.Threading.Tasks.Task.Run(() =>
                {
                    return ServerSessionUtil.UserLogIn(ref state, shareSwitch);
                });
                List<string> list = new List<string>();
                list.Add(state);
                list.Add(token);
                return list;
            }
            catch (Exception ex)
            {
                // The error is published and then rethrown, so the caller's catch can restore the
                // previous identity.
                TrackedMessage trackedMessage = new TrackedMessage("教师端切换账号出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
                throw ex;
            }
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public static void TeacherLogout()
        {
            // Hides all three teacher-related controls. Tokens and the knowledge sync flag are not
            // touched.
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            teacherData.TeacherEntryVisibility = Visibility.Collapsed;
            teacherData.SettingVisiblity = Visibility.Collapsed;
            teacherData.ShareAccountVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Asks the server whether the current user is a teacher. Status "200" stores the token
        /// from the last list entry and marks Business.Teacher online. Any other code sets the
        /// token to null, the online flag to false, and returns false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> GetTeacherInfo()
        {
            Business.User currentUser = Business.User.Instance;
            var list = await ServerSessionUtil.GetTeacherLogStateAsync(currentUser);
            string stateCode = list.FirstOrDefault();
            string token = list.LastOrDefault();
            if (stateCode == "200")
            {
                Business.Teacher.Instance.token = token;
                Business.Teacher.Instance.isOnline = true;
                return true;
            }
            else
            {
                Business.Teacher.Instance.token = null;
                Business.Teacher.Instance.isOnline = false;
                return false;
            }
        }



        /// <summary>
        /// 查询知识库同步权限
        /// </summary>
        private static async void GetKnowledgeSnycRight()
        {
            // The user instance is read once, and its email and token are checked again after the
            // server replies.
            Business.User user = Business.User.Instance;
            var knowledgeRight = await ServerSessionUtil.GetKnowledgeSnycRightAsync(user);
            bool enableSync = knowledgeRight;
            // The shared account with a token always gets sync enabled, whatever the server
            // answered.
            if (user.Email == Business.User.ShareEmail && !string.IsNullOrEmpty(user.token))
            {
                enableSync = true;
            }
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            teacherData.KnowledgeSyncEnable = enableSync;
        }

        /// <summary>
        /// 加载学生数据
        /// </summary>
        public static async void LoadStudentData()
        {
            // Needs the teacher token set by GetTeacherInfo. Without it nothing is fetched and the
            // previous roster stays.
            if (!string.IsNullOrEmpty(Business.Teacher.Instance.token))
            {
                var schoolInfo = await ServerSessionUtil.GetSchoolInfoAsync();
                schoolInfos = schoolInfo;
                if (schoolInfos != null)
                {
                    Business.JsonData.SchoolInfo defaultInfo = null;
                    // With several schools, the one whose name equals this literal is chosen, and
                    // if more than one matches, the last match wins. If none matches, nothing is
                    // loaded. A single school is taken whatever its name.
                    if (schoolInfos.Count > 1)
                    {
                        foreach (var item in schoolInfos)
                        {
                            if (item.schoolName == "示例中学")
                            {
                                defaultInfo = item;
                            }
                        }

                    }
                    else if (schoolInfos.Count > 0)
                    {
                        defaultInfo = schoolInfos[0];
                    }

                    // A school without classes leaves the roster and the grid unchanged.
                    if (defaultInfo != null && defaultInfo.classInfo.Any())
                    {
                        List<Business.JsonData.ClassInfo> studentInfos = defaultInfo.classInfo;
                        students = new List<StudentInfo>();
                        foreach (var student in studentInfos)
                        {
                            // Flattens every class's students into one list. A student listed in
                            // two classes appears twice.
                            students.AddRange(student.students.Select(
                                s => new StudentInfo()
                                {
                                    Id = s.userId,
                                    Name = s.name,
                                }).ToList());
                        }
                        List<StudentInfo> firstModels = new List<StudentInfo>();
                        // firstModels ends up pointing at the same list as students, so the grid
                        // and StartSearch share one instance.
                        firstModels = students;
                        FillStudentDataGrid(firstModels);
                    }
                }
            }
        }

        /// <summary>
        /// 填充学员区
        /// </summary>
        /// <param name="selectedStudents"></param>
        private static void FillStudentDataGrid(List<StudentInfo> selectedStudents)
        {
            // Writes to the shared TeacherData. StudentCount is stored as text.
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            teacherData.StudentItemSource = selectedStudents;
            // An empty list gives a count of "0".
            int studentCount = selectedStudents.Count;
            teacherData.StudentCount = studentCount.ToString();
        }

        /// <summary>
        /// The callback receives a success flag, the linked workspaces (null on failure) and the
        /// requested student id, so the caller can tell which request a reply belongs to.
        /// </summary>
        public delegate void LoadingFileCallBack(bool success, List<Business.BusinessModel.WorkSpaceModel> workSpaceModels, string backId);

        /// <summary>
        /// 根据学生Id加载学生建图文件信息
        /// </summary>
        /// <param name="Id"></param>
        public static async void LoadFileDataByStudentId(string Id, LoadingFileCallBack callBack)
        {
            // Returns null if the request fails. The failure is then reported through the
            // callback on the UI thread, and CurrentStudentId is left unchanged.
            var serverMap = await GetAllFiles(Id);
            if (serverMap != null)
            {
                var maps = serverMap.tfiles;
                var workspaces = serverMap.tworkspaces;
                // A response missing either the file list or the workspace list counts as a
                // failure.
                if (maps == null || workspaces == null)
                {
                    // Moves to a pool thread, installs a dispatcher synchronization context there,
                    // and posts through it, so the callback runs on the UI thread.
                    ThreadPool.QueueUserWorkItem(
                    new WaitCallback((m) =>
                    {
                        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Application.Current.Dispatcher));
                        SynchronizationContext.Current.Post(
                        new SendOrPostCallback((n) =>
                        {
                            callBack(false, null, Id);
                        }),
                        null
                        );
                    })
                    );
                    return;
                }
                // Converts the server JSON lists into business models before they are linked.
                List<Business.BusinessModel.MapModel> mapModels = maps.ToModelList();
                List<Business.BusinessModel.WorkSpaceModel> workspaceModels = workspaces.ToModelList();
                // Links child maps to their parents and each workspace to its root map, so the
                // models handed to the callback already carry their relationships.
                RebuildRelationship(workspaceModels, mapModels);
            ThreadPool.QueueUserWorkItem(
            new WaitCallback((m) =>
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Application.Current.Dispatcher));
                SynchronizationContext.Current.Post(
                new SendOrPostCallback((n) =>
                {
                    callBack(true, workspaceModels, Id);
                }),
                null
                );
            })
            );
                // Recorded only on the success path, after the callback has been queued.
                CurrentStudentId = Id;
        }
            else
            {
                // The failure path posts the callback directly through the application dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    callBack(false, null, Id);
                }));
            }
        }

        public static async System.Threading.Tasks.Task<Business.JsonData.DownloadModel> GetAllFiles(string studentid)
        {
            // Runs the blocking server request on a thread-pool thread, using the current user's
            // token and the given student id.
            var temp = await System.Threading.Tasks.Task.Run(
                () =>
                {
                    string errorInfo = "";
                    Business.ICloud.ServerHelp serverHelp = new Business.ICloud.ServerHelp();
                    var result = serverHelp.GetStudentTfileList(Business.User.Instance.token, studentid, ref errorInfo);
                    return result;
                }
            );
            return temp;
        }

        /// <summary>
        /// Links flat lists by identifier. The first pass resolves each map's child identifiers
        /// within the same list, sets the parent links both ways, and skips unknown ids. The second
        /// pass matches each workspace's root identifier to a map and links the two. Lookups are
        /// linear, so the work grows with the number of maps squared.
        /// </summary>
        public static void RebuildRelationship(List<Business.BusinessModel.WorkSpaceModel> projects, List<Business.BusinessModel.MapModel> maps)
        {
            if (maps != null)
            {
                foreach (Business.BusinessModel.MapModel map in maps)
                {
                    if (map != null && map.ChildsIdentifiers != null)
                    {
                        foreach (string childID in map.ChildsIdentifiers)
                        {
                            // Find returns the first map with that identifier, so when identifiers
                            // are duplicated only the first match is linked.
                            Business.BusinessModel.MapModel childMapModel = maps.Find(s => s.Identifier.Equals(childID));
                            if (childMapModel != null)
                            {
                                map.ChildFileModels.Add(childMapModel);
                                childMapModel.ParentFileModel = map;
                            }
                        }
                    }
                }
            }
            if (projects != null)
            {
                foreach (Business.BusinessModel.WorkSpaceModel project in projects)
                {
                    if (project != null && !string.IsNullOrEmpty(project.rootFileIdentifier))
                    {
                        Business.BusinessModel.MapModel map = maps.Find(s => s.Identifier.Equals(project.rootFileIdentifier));
                        if (map != null)
                        {
                            map.WorkSpaceModel = project;
                            project.rootFileModel = map;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 重建地图与节点的脉络关系
        /// </summary>
        public static void RebuildRelationship(List<Business.BusinessModel.MapModel> maps, List<Business.BusinessModel.NodeModel> nodes)
        {
            // Links nodes to their sub-nodes and to the maps they contain, then gives every map a
            // root node. The map-to-map links from the other overload should already exist,
            // because parent links decide which maps start the walk.
            if (nodes != null)
            {
                List<Business.BusinessModel.MapModel> allMapModels = new List<Business.BusinessModel.MapModel>();
                //递归得到所有的地图
                List<Business.BusinessModel.MapModel> parentMaps = maps.FindAll(p => p.ParentFileModel == null);
                if (parentMaps != null)
                {
                    parentMaps.ForEach(new Action<Business.BusinessModel.MapModel>((obj) =>
                    {
                        List<Business.BusinessModel.MapModel> subMaps = obj.GetAllMapModel();
                        allMapModels.AddRange(subMaps);

                    }));
                }
                foreach (Business.BusinessModel.NodeModel node in nodes)
                {
                    if (node != null && node.SubNodeIdentifiers != null)
                    {
                        foreach (string subID in node.SubNodeIdentifiers)
                        {
                            // Sub-node ids with no matching node are skipped. With duplicate
                            // identifiers, the first match is used.
                            Business.BusinessModel.NodeModel subNodeModel = nodes.Find(s => s.Identifier.Equals(subID));
                            if (subNodeModel != null)
                            {
                                node.SubNodeModels.Add(subNodeModel);
                                subNodeModel.ParentNodeModel = node;
                            }
                        }
                    }
                    if (node.ContentMapIdentifiers != null)
                    {
                        foreach (string contentID in node.ContentMapIdentifiers)
                        {
                            // Content links are searched among the maps collected above, not the
                            // passed list. A map that is not reachable from a top-level map cannot
                            // be a content target.
                            Business.BusinessModel.MapModel mapModel = allMapModels.Find(s => s.Identifier.Equals(contentID));
                            if (mapModel != null)
                            {
                                node.ContentMapModels.Add(mapModel);
                                mapModel.SourceNodeModel = node;
                            }
                        }
                    }
                }
            }
            if (maps != null)
            {
                foreach (Business.BusinessModel.MapModel map in maps)
                {
                    if (!string.IsNullOrEmpty(map.RootNodeIdentifier))
                    {
                        Business.BusinessModel.NodeModel nodeModel = nodes.Find(s => s.Identifier.Equals(map.RootNodeIdentifier));
                        // If no node matches the root identifier, a placeholder root node is
                        // created. It is named after the map, or "中心节点" when the map has no name,
                        // and it is linked to the map but not added to nodes.
                        if (nodeModel == null)
                        {
                            nodeModel = new Business.BusinessModel.NodeModel();
                            nodeModel.NodeString = map.Name != null ? map.Name : "中心节点";
                            nodeModel.NodeType = Business.Enum.MMNodeType.Root;
                        }
                        nodeModel.MapModel = map;
                        map.RootNodeModel = nodeModel;
                    }
                }
            }
        }

        public static void StartSearch(string text)
        {
            // Filters the roster shown in the student grid by name.
            TeacherData teacherData = TeacherDataMgr.DefaultTeacherData();
            // Empty or null text restores the full roster. Whitespace-only text is not empty;
            // trimmed, it becomes "", which every name contains, so all students still show.
            if (string.IsNullOrEmpty(text))
            {
                teacherData.StudentItemSource = students;
                return;
            }
            // The match is an ordinal, case-sensitive substring test on the trimmed text. For
            // example, " Li " matches "Lin" but not "lin".
            teacherData.StudentItemSource = students.FindAll(p => p.Name.Contains(text.Trim()));
        }
    }

    /// <summary>
    /// Represents one row of the student grid, built from server data in LoadStudentData with only
    /// an id and a name.
    /// </summary>
    public class StudentInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }



}
