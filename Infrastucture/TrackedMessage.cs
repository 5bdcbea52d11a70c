using System;

namespace Infrastucture.EventNames
{
    /// <summary>
    /// SendMessageEvent 的消息：文字、类型和异常。
    /// </summary>
    public class TrackedMessage
    {
        public string Message { get; }

        public MessageType Type { get; }

        public Exception Exception { get; }

        /// <summary>
        /// 是否交给统计服务
        /// </summary>
        public bool NeedTrack { get; }

        public TrackedMessage(string message, MessageType type = MessageType.Info, Exception exception = null, bool needTrack = true)
        {
            Message = message;
            Type = type;
            Exception = exception;
            NeedTrack = needTrack;
        }
    }

    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MessageType
    {
        Info,
        Debug,
        Tip,
        Normal,
        Normalerr,
        Warning,
        Error,
        Exception,
        Fatal,
        trackFatal,
        userEvent,
        UserAction,
        UserOp,
        OPERATE,
        RECORD,
        PLACE_STATISTICS,
        Sync,
        System,
        BLL
    }
}
