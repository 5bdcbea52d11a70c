using System;
using System.IO;
using System.Threading;
using Business;
using MindNetForWPF.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 更新检查（MindNetUtil.cs 的 VersionUpdateTool）
    /// </summary>
    [Collection("Store")]
    public class UpdateCheckTests : IClassFixture<CloudFixture>
    {
        private readonly CloudFixture fixture;

        public UpdateCheckTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "UpdateCheckTests" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// VersionUpdateTool 是程序集内部类。学生版从 App.config 的 UpdateConfigUrl 读云端替身的 /config.txt，
        /// 其他版本经云端接口 GetUpdateInformation 读，两者都是替身的 version.json。Mono 对一个进程只读一次
        /// App.config，测试不能把 UpdateConfigUrl 指向本进程里替身的端口：检查走云端接口
        /// </summary>
        [Fact]
        public void UpdateCheckReportsTheNewerVersion()
        {
            File.WriteAllText(Path.Combine(fixture.Server.DataDir, "version.json"),
                "{\"edition\": \"1.2.0\", \"url\": \"{base}/update/MindNet_1.2.0.zip\", \"force\": \"0\", \"content\": \"公式键盘^同步记录\"}");
            string server = "http://127.0.0.1:" + fixture.Server.Port;
            Type tool = typeof(MindNetUtil).Assembly.GetType("MindNetForWPF.Data.VersionUpdateTool");
            tool.GetMethod("CheckVersion", new[] { typeof(Action), typeof(bool) }).Invoke(null, new object[] { null, false });
            for (int i = 0; i < 100 && ConfigHelper.GetNewVersion() != "1.2.0"; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("1.2.0", ConfigHelper.GetNewVersion());
            Assert.Equal(server + "/update/MindNet_1.2.0.zip", ConfigHelper.GetAddress());
            Assert.Equal("公式键盘^同步记录", ConfigHelper.GetContent());
        }
    }
}
