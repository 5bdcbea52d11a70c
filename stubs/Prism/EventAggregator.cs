// Stand-in for Prism 4's event aggregator (Microsoft.Practices.Prism.Events): the members the program calls.
// Handlers run on the publisher's thread, as with Prism's default ThreadOption.PublisherThread.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Prism.Events
{
    /// <summary>
    /// GetEvent creates each event type once and gives every caller that same instance; Publish
    /// calls a snapshot of the subscribers in the order they subscribed.
    /// </summary>
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : class, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> events = new Dictionary<Type, object>();

        public TEventType GetEvent<TEventType>() where TEventType : class, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out object e))
                {
                    e = new TEventType();
                    events[typeof(TEventType)] = e;
                }
                return (TEventType)e;
            }
        }
    }

    public class CompositePresentationEvent<TPayload>
    {
        private readonly List<Action<TPayload>> subscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            lock (subscribers) subscribers.Add(action);
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] list;
            lock (subscribers) list = subscribers.ToArray();
            foreach (var action in list)
            {
                action(payload);
            }
        }
    }
}
