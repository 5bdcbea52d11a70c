using System;
using System.IO;
using Infrastucture;
using Infrastucture.EventNames;
using Xunit;

namespace Tests
{
    public class EventBusTests
    {
        [Fact]
        public void SendMessageEventIsWrittenToTheDatedLogFile()
        {
            Logger.LogFolder = Path.Combine(Path.GetTempPath(), "MindNetLogs_" + Guid.NewGuid().ToString("N"));
            var message = new TrackedMessage("用户事件-帮助-打开应用日志", MessageType.userEvent);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            string text = File.ReadAllText(Path.Combine(Logger.LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("[userEvent] 用户事件-帮助-打开应用日志", text);
        }
    }
}
