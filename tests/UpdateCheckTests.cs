/*
 * Invokes the internal static update check by reflection against the fixture's server, feeding it
 * a version.json. It then counts download-start lines in the dated log to see whether a download
 * began, and reads back the version, address and content stored through ConfigHelper.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Business;
using Infrastucture;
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
        /// App.config，测试不能把 UpdateConfigUrl 指向本进程里替身的端口：检查走云端接口。
        /// 公开的 CheckVersion(Action, bool) 只把这一检查交给 Task.Run（检查失败时那个线程等两分钟再查）；这里直接调用检查，
        /// 测试结束时不留线程。测试的配置（Tests.dll.config）没有 Version 键，StartDownload 找不到更新信息文件，不开始下载
        /// </summary>
        [Fact]
        public void UpdateCheckStartsTheDownloadOnlyForANewerVersion()
        {
            Logger.LogFolder = Path.Combine(Path.GetTempPath(), "UpdateCheckTests" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(Logger.LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Invoke(null, null) below works because the method is static and takes no parameters.
            MethodInfo check = typeof(MindNetUtil).Assembly.GetType("MindNetForWPF.Data.VersionUpdateTool").GetMethod("CheckVersion", BindingFlags.NonPublic | BindingFlags.Static);
            int Downloads(string edition)
            {
                File.WriteAllText(Path.Combine(fixture.Server.DataDir, "version.json"),
                    "{\"edition\": \"" + edition + "\", \"url\": \"{base}/update/MindNet_" + edition + ".zip\", \"force\": \"0\", \"content\": \"公式键盘^同步记录\"}");
                check.Invoke(null, null);
                // The count covers the whole log file, so it adds up across calls: a second result
                // of 1 means the newer edition started exactly one download in total.
                return File.Exists(log) ? Regex.Matches(File.ReadAllText(log), "准备开始下载更新包！").Count : 0;
            }

            // ToString(3) gives major.minor.build, matching the edition format, so an edition
            // equal to the assembly's own version starts no download.
            Assert.Equal(0, Downloads(typeof(MindNetUtil).Assembly.GetName().Version.ToString(3)));
            Assert.Equal(1, Downloads("1.2.0"));
            Assert.Equal("1.2.0", ConfigHelper.GetNewVersion());
            Assert.Equal("http://127.0.0.1:" + fixture.Server.Port + "/update/MindNet_1.2.0.zip", ConfigHelper.GetAddress());
            Assert.Equal("公式键盘^同步记录", ConfigHelper.GetContent());
        }
    }
}
