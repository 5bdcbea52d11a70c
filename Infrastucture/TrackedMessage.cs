/*
 * Defines the SendMessageEvent payload, a record of text, level and optional exception, and the
 * MessageType levels whose names Logger.Write prints in brackets.
 */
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
        /// needTrack：是否交给统计服务（统计替身不发送，故不保存）
        /// </summary>
        public TrackedMessage(string message, MessageType type = MessageType.Info, Exception exception = null, bool needTrack = true)
        {
            // The properties are get-only, so a message cannot change while the aggregator hands
            // it to its subscribers.
            Message = message;
            Type = type;
            Exception = exception;
        }
    }

    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Info is the level used when the constructor gets only a message.
        /// </summary>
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
