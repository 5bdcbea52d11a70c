/*
 * Holds the single Prism event aggregator, created once in a static field. Its private constructor
 * subscribes Logger.Write to SendMessageEvent, so messages published on that event, such as those
 * from Logger.Log, are appended to the log file.
 */
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;

namespace Infrastucture
{
    /// <summary>
    /// 全程序唯一的事件聚合器。创建时 Logger 订阅 SendMessageEvent，发布的每条消息都写入日志文件。
    /// </summary>
    public class EventAggregatorRepository
    {
        private static readonly EventAggregatorRepository instance = new EventAggregatorRepository();

        public readonly IEventAggregator eventAggregator = new EventAggregator();

        private EventAggregatorRepository()
        {
            eventAggregator.GetEvent<SendMessageEvent>().Subscribe(Logger.Write);
        }

        public static EventAggregatorRepository GetInstance()
        {
            return instance;
        }
    }
}
