/*
 * Checks that a failing cloud request ends up as an error line in the log file named after the
 * current date, with the log folder pointed at a fresh temp directory.
 */
using System;
using System.IO;
using Business;
using Infrastucture;
using MindNetCommon;
using Xunit;

namespace Tests
{
    // 云端地址与日志目录是进程级的：与 StoreTests、CloudTests 同组，不并行
    [Collection("Store")]
    public class EventBusTests
    {
        /// <summary>
        /// ServerSessionUtil 出错时发布 SendMessageEvent，Logger 把它写进当天的日志文件
        /// </summary>
        [Fact]
        public void FailedCloudCallIsWrittenToTheDatedLogFile()
        {
            // A unique folder means the dated file holds only this run's lines.
            Logger.LogFolder = Path.Combine(Path.GetTempPath(), "MindNetLogs_" + Guid.NewGuid().ToString("N"));
            CloudTests.WithServerDown(() =>
            {
                string state = "";
                ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state);
            });

            string text = File.ReadAllText(Path.Combine(Logger.LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("[Error] 加载云端回收站文件列表时出错！", text);
        }
    }
}
