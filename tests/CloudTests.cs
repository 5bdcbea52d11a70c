using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.ICloud;
using CloudServer;
using Infrastucture;
using MindNetCommon;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 云端替身在 127.0.0.1 的空闲端口上运行，数据目录为临时目录；teacher.json 给出老师和学生账号
    /// </summary>
    public class CloudFixture : IDisposable
    {
        /// <summary>
        /// The test class shares one server, which xUnit creates through the fixture. Its Port and
        /// DataDir are read after Start.
        /// </summary>
        public readonly CloudService Server = new CloudService();

        public CloudFixture()
        {
            // A GUID suffix keeps each run's server data apart from earlier runs and from the
            // other fixtures.
            string dir = Path.Combine(Path.GetTempPath(), "CloudTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Six students are created, s1 to s6, all with password "pw". That password matches
            // LogIn's default, so tests can sign them in without passing one.
            var students = Enumerable.Range(1, 6).Select(i => new { email = "s" + i + "@school.cn", password = "pw", name = "学生" + i });
            // teacher.json is written into the directory before Start is given that directory.
            File.WriteAllText(Path.Combine(dir, "teacher.json"), JsonConvert.SerializeObject(new
            {
                email = "t@school.cn", password = "pw", name = "老师", school = "示例中学", knowledgeRight = true,
                classes = new[] { new { name = "一班", entranceYear = "2020", students } },
            }));
            // Port 0 is passed, so the real port is read back from Server.Port afterwards instead
            // of being fixed.
            Server.Start(0, dir);
            // ServerUrl is static, so every client call in the process goes to this server until
            // something swaps the URL.
            ServerHelp.ServerUrl = "http://127.0.0.1:" + Server.Port + "/";
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// 经 ServerSessionUtil 调用云端替身。User.Instance、当前账号和本地库是进程级的，所以与本地库的测试同组、不并行
    /// </summary>
    [Collection("Store")]
    public class CloudTests : IClassFixture<CloudFixture>
    {
        /// <summary>
        /// xUnit builds a new instance for each test. Each test therefore gets its own config
        /// directory and its own empty local store.
        /// </summary>
        public CloudTests()
        {
            // Mono 的 ApplicationData 取自 XDG_CONFIG_HOME：本地库放到临时目录
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "CloudTests" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Returns the state that UserLogIn fills in through its ref argument. The tests assert
        /// "200" on success, "202" for a wrong password and "500" when the server is down. The
        /// returned token is stored even when the login fails.
        /// </summary>
        internal static string LogIn(string email, string password = "pw")
        {
            User.Instance.Email = email;
            User.Instance.Password = password;
            string state = "";
            User.Instance.token = ServerSessionUtil.UserLogIn(ref state);
            return state;
        }

        /// <summary>
        /// 上传一个项目：根文件 id-m1（根节点 id-n1）和它的子图 id-m2（节点 id-n2），子图不带项目编号
        /// </summary>
        private static void Upload(string id, string name = "项目")
        {
            // Project gives root map id-m1 with root node id-n1. The name is then overwritten, so
            // a later upload under the same id can rename the project.
            var workspace = DataTests.Project(id);
            workspace.name = name;
            // The child map points to the root map through ParentIdentifier. The test below checks
            // that the download still places it in workspace id.
            var sub = new MapModel { Identifier = id + "-m2", Name = "子图", ParentIdentifier = id + "-m1", RootNodeIdentifier = id + "-n2" };
            sub.RootNodeModel = new NodeModel { Identifier = id + "-n2", MapIdentifier = sub.Identifier, NodeString = "子主题" };
            workspace.rootFileModel.ChildsIdentifiers.Add(sub.Identifier);
            workspace.rootFileModel.ChildFileModels.Add(sub);
            // The workspace, its maps and their nodes go up in one request, which must report
            // success.
            DataTests.UploadToCloud(workspace);
        }

        private static CloudDataInfo DataInfo()
        {
            // The second argument is passed as null. The state is asserted here so callers can use
            // the returned info directly.
            var info = ServerSessionUtil.RequestDataInfoList(User.Instance, null, out DataRequestResult result);
            Assert.Equal("200", result.State);
            return info;
        }

        [Fact]
        public void RegisterWithTheIssuedCodeThenLogIn()
        {
            const string email = "new@school.cn";
            // The verification code is read from console output, so Console.Out is captured around
            // the request. The Regex takes the first six-digit run in that output.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal("200", ServerSessionUtil.GetVerifyCode(email, 1));
            }
            finally
            {
                // Restoring in finally means a failing request doesn't leave the console
                // redirected for later tests.
                Console.SetOut(console);
            }
            string state = "";
            // The temporary token from checking the code is stored before UserRegister runs.
            // UserRegister is then called with only the state argument.
            User.Instance.tempToken = ServerSessionUtil.CheckVerifyCode(email, Regex.Match(output.ToString(), @"\d{6}").Value, ref state);
            Assert.Equal("200", state);
            User.Instance.Email = email;
            User.Instance.Password = "secret";
            Assert.False(string.IsNullOrEmpty(ServerSessionUtil.UserRegister(ref state)));
            Assert.Equal("200", state);

            // Signs in with the new password, then with a wrong one, to check both the accepted
            // and the rejected answer.
            Assert.Equal("200", LogIn(email, "secret"));
            Assert.False(string.IsNullOrEmpty(User.Instance.token));
            Assert.Equal("202", LogIn(email, "wrong"));
        }

        [Fact]
        public void AutoConnectKeepsTheSignedInUser()
        {
            LogIn("s5@school.cn");
            // The signed-in user is saved to the user log first. The password change on the next
            // line therefore exists only in memory.
            ConfigHelper.UpdateUserLog();
            // 改密码只改内存中的用户，不保存日志
            User.Instance.Password = "changed";
            // Util.UserLog must neither put the saved password back over the in-memory one nor
            // leave the user offline.
            Util.UserLog();
            Assert.Equal("changed", User.Instance.Password);
            Assert.True(User.Instance.isOnline);
        }

        [Fact]
        public void UploadedWorkspaceComesBackIntoTheLocalStore()
        {
            // The local store used by the project download below depends on this account.
            UserAccount.Account = "s1@school.cn";
            LogIn("s1@school.cn");
            // The weights value is read before the upload so the test can show that uploading
            // changes it.
            string weights = DataInfo().weights;
            Upload("w1");
            var info = DataInfo();
            // The identifiers are sorted before comparing because the server's order isn't
            // asserted.
            Assert.Equal(new[] { "w1-m1", "w1-m2" }, info.tfiles.Select(m => m.identifier).OrderBy(s => s));
            Assert.NotEqual(weights, info.weights);
            string state = "";
            // The project list names workspaces only, so just "w1" comes back, not its maps.
            var items = ServerSessionUtil.RequestProjectList(ref state);
            Assert.Equal("200", state);
            Assert.Equal(new[] { "w1" }, items.Select(p => p.identifier));

            // Downloads the listed projects into the local SQLite store, which the repositories
            // below then read.
            var result = ServerSessionUtil.RequestProjectData(items, ClientType.Pc).Result;
            Assert.Equal("200", result.Item2);
            Assert.Equal(new[] { "w1" }, result.Item1.Select(w => w.identifier));
            Assert.Contains(new WorkSpaceRepository(DAL.DatabaseType.SQLite).GetAll(), w => w.identifier == "w1" && w.name == "项目");
            var maps = new MapRepository(DAL.DatabaseType.SQLite).GetAll();
            // The child map was uploaded without a workspace id, yet it comes back tied to "w1".
            Assert.Equal("w1", maps.Single(m => m.Identifier == "w1-m2").WorkSpaceIdentifier);
            Assert.Contains(new NodeRepository(DAL.DatabaseType.SQLite).GetAll(), n => n.Identifier == "w1-n2" && n.NodeString == "子主题");
        }

        [Fact]
        public void FileGoesToTheCloudRecycleBinAndBack()
        {
            LogIn("s3@school.cn");
            Upload("w3");
            var ids = new List<string> { "w3-m2" };
            // An empty first list and the child map's id move only that map into the cloud recycle
            // bin. The root map stays, as the next line checks.
            Assert.True(new ServerHelp().RequestRecycleData(new List<string>(), ids));
            Assert.Equal(new[] { "w3-m1" }, DataInfo().tfiles.Select(m => m.identifier));
            string state = "";
            var recycled = ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state);
            // The recycled map appears as an entry of type 2.
            Assert.Equal("w3-m2", recycled.Single(r => r.type == 2).identifier);

            // Restoring the same id brings back both maps and leaves the recycle bin empty.
            Assert.True(new ServerHelp().RestoreDataRecycle(new List<string>(), ids));
            Assert.Equal(2, DataInfo().tfiles.Count);
            Assert.Empty(ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state));
        }

        [Fact]
        public void BackupIsRestoredAfterAChange()
        {
            LogIn("s4@school.cn");
            Upload("w4");
            string state = "";
            // The backup holds only "w4" under its first name. The rename and "w5" come after it.
            ServerSessionUtil.BackupCloudData(User.Instance, ref state);
            Assert.Equal("200", state);
            Upload("w4", "改名");
            Upload("w5");

            // Exactly one backup line is expected. Restoring it must drop "w5" and undo the
            // rename.
            string lineId = ServerSessionUtil.RequestCloudBackupInfo(User.Instance).userDataBackups.Single().lineId;
            ServerSessionUtil.RestoreCloudHistoryData(User.Instance, new CloudDataRestoreInfo { lineId = lineId }, ref state, out string uploadTime);
            Assert.Equal("200", state);
            Assert.Equal(new[] { "w4 项目" }, DataInfo().tworkspaces.Select(w => w.identifier + " " + w.name));
        }

        [Fact]
        public void TeacherLoginListsItsStudents()
        {
            LogIn("t@school.cn");
            // The first element of the returned array is the state.
            Assert.Equal("200", ServerSessionUtil.GetTeacherLogStateAsync(User.Instance).Result[0]);
            var schools = ServerSessionUtil.GetSchoolInfoAsync().Result;
            Assert.Equal("示例中学", schools.Single().schoolName);
            // The students must come back in the order teacher.json lists them, s1 to s6.
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "s" + i + "@school.cn"), schools[0].classInfo.Single().students.Select(s => s.userId));
        }

        /// <summary>
        /// 云端地址指向一个已停止的替身（连接被拒绝）时运行 action，之后换回原地址
        /// </summary>
        internal static void WithServerDown(Action action)
        {
            // Starting and then stopping a second server yields a port that was just valid but now
            // refuses connections.
            var stopped = new CloudService();
            stopped.Start(0, Path.Combine(Path.GetTempPath(), "CloudTests" + Guid.NewGuid().ToString("N")));
            stopped.Stop();
            string server = ServerHelp.ServerUrl;
            ServerHelp.ServerUrl = "http://127.0.0.1:" + stopped.Port + "/";
            try
            {
                action();
            }
            finally
            {
                // The original URL is put back in finally, so later tests don't stay pointed at
                // the closed port.
                ServerHelp.ServerUrl = server;
            }
        }

        [Fact]
        public void CallGives500WhenTheServerIsDown()
        {
            WithServerDown(() =>
            {
                Assert.Equal("500", LogIn("s6@school.cn"));
                // With no connection the recycle request reports false, while the other calls
                // report "500" as their state.
                Assert.False(new ServerHelp().RequestRecycleData(new List<string>(), new List<string> { "m" }));
                string state = "";
                Assert.Null(new ServerHelp().GetStudentTfileList(null, "s1@school.cn", ref state));
                Assert.Equal("500", state);
            });
        }
    }
}
