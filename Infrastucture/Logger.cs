/*
 * Writes log entries in two steps. Log and its four level-named shortcuts wrap the text, level and
 * optional exception in a TrackedMessage and publish it on SendMessageEvent. Write, which the
 * event aggregator's constructor subscribes, then appends the message to a per-day file under
 * LogFolder. Because a log call goes through the aggregator, it also reaches any other
 * SendMessageEvent subscriber.
 */
using System;
using System.IO;
using System.Text;
using Infrastucture.EventNames;

namespace Infrastucture
{
    /// <summary>
    /// 应用日志：每天一个文件（yyyy-MM-dd.log），放在 LogFolder（帮助菜单“打开应用日志”打开的文件夹）。
    /// </summary>
    public static class Logger
    {
        public static string LogFolder { get; set; } = "C:\\MindNetLogs";

        /// <summary>
        /// Shared by all writers in the process, so appends from different threads never
        /// interleave.
        /// </summary>
        private static readonly object fileLock = new object();

        public static void Log(string message, MessageType type, Exception ex)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(new TrackedMessage(message, type, ex));
        }

        public static void LogException(string message, Exception ex) => Log(message, MessageType.Exception, ex);

        public static void LogError(string message, Exception ex) => Log(message, MessageType.Error, ex);

        public static void LogWarn(string message, Exception ex = null) => Log(message, MessageType.Warning, ex);

        public static void LogInfo(string message, Exception ex = null) => Log(message, MessageType.Info, ex);

        /// <summary>
        /// SendMessageEvent 的订阅者：把消息、类型和异常追加到当天的日志文件。
        /// </summary>
        internal static void Write(TrackedMessage message)
        {
            // An entry is the local time to the millisecond, the MessageType name in brackets and
            // the text; an exception adds its ToString() output on the following lines.
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{message.Type}] {message.Message}{Environment.NewLine}";
            if (message.Exception != null)
            {
                text += message.Exception + Environment.NewLine;
            }
            // Write runs on the publisher's thread, so concurrent log calls meet here.
            // CreateDirectory does nothing when the folder already exists.
            lock (fileLock)
            {
                Directory.CreateDirectory(LogFolder);
                // The file name reads the clock separately from the timestamp taken above.
                File.AppendAllText(Path.Combine(LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), text, Encoding.UTF8);
            }
        }
    }
}
