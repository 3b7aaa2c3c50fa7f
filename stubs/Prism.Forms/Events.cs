// Stand-in for Prism.Core's Prism.Events (IEventAggregator, EventAggregator, EventBase, PubSubEvent, PubSubEvent<T>).
// Subscribers run synchronously on the publisher's thread, newest first, on a snapshot of the list;
// subscriptions keep only a weak reference to the delegate's target (static methods are kept as is).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>One lazily created, cached event instance per event type.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    /// <summary>Keeps the subscriptions of one event.</summary>
    public abstract class EventBase
    {
        private readonly List<WeakSubscription> subscriptions = new List<WeakSubscription>();

        protected void InternalSubscribe(Delegate subscriber)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            lock (subscriptions) subscriptions.Add(new WeakSubscription(subscriber));
        }

        /// <summary>Removes the first (oldest) live subscription whose delegate equals <paramref name="subscriber"/>.</summary>
        protected void InternalUnsubscribe(Delegate subscriber)
        {
            lock (subscriptions)
            {
                for (int i = 0; i < subscriptions.Count; i++)
                {
                    var d = subscriptions[i].GetDelegate();
                    if (d != null && d.Equals(subscriber))
                    {
                        subscriptions.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>The live subscribers, newest first; dead ones are pruned.</summary>
        protected List<Delegate> Snapshot()
        {
            var result = new List<Delegate>();
            lock (subscriptions)
            {
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    var d = subscriptions[i].GetDelegate();
                    if (d == null) subscriptions.RemoveAt(i);
                    else result.Add(d);
                }
            }
            return result;
        }

        private sealed class WeakSubscription
        {
            private readonly WeakReference target;
            private readonly MethodInfo method;
            private readonly Type delegateType;

            public WeakSubscription(Delegate d)
            {
                method = d.GetMethodInfo();
                delegateType = d.GetType();
                if (!method.IsStatic) target = new WeakReference(d.Target);
            }

            public Delegate GetDelegate()
            {
                if (method.IsStatic) return method.CreateDelegate(delegateType);
                var t = target.Target;
                return t == null ? null : method.CreateDelegate(delegateType, t);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Returns nothing, whereas Prism returns a SubscriptionToken and offers overloads taking a
        /// ThreadOption, a keep-alive flag and a filter. Here every subscription is weak and runs
        /// on the publisher's thread.
        /// </summary>
        public void Subscribe(Action action) => InternalSubscribe(action);

        public void Unsubscribe(Action subscriber) => InternalUnsubscribe(subscriber);

        public void Publish()
        {
            foreach (var d in Snapshot()) ((Action)d)();
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action) => InternalSubscribe(action);

        public void Unsubscribe(Action<TPayload> subscriber) => InternalUnsubscribe(subscriber);

        public void Publish(TPayload payload)
        {
            foreach (var d in Snapshot()) ((Action<TPayload>)d)(payload);
        }
    }
}
