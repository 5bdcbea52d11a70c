/*
 * Checks that the sorted project ID list is saved to config.json in the current account's folder
 * below the root folder and read back in order, and that another account sees an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Business;
using Common;
using Infrastucture;
using Xunit;

namespace Tests
{
    // 根目录（环境变量）与当前账号是进程级的：与 StoreTests 同组，不并行
    [Collection("Store")]
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root folder.
        /// </summary>
        public SettingsTests()
        {
            // Mono 的 ApplicationData 取自 XDG_CONFIG_HOME：根目录改到临时目录
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "SettingsTests" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void SortedProjectIdsComeBackFromTheAccountFile()
        {
            UserAccount.Account = "a@b.c";
            ConfigHelper.UpdateSortedProjectIdList(new List<string> { "p3", "p1", "p2" });
            Assert.True(File.Exists(Path.Combine(Utils.GetRootFolder(), "a@b.c", "config.json")));
            Assert.Equal(new[] { "p3", "p1", "p2" }, ConfigHelper.GetSortedProjectIdList());
            UserAccount.Account = "guest";
            Assert.Empty(ConfigHelper.GetSortedProjectIdList());
        }
    }
}
