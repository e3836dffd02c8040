// Stands in for Prism (Prism.Events): an event with a payload of type TPayload that subscribers receive
// on the publisher's thread, the WPF UI thread or a pool thread, optionally filtered, held weakly unless
// the subscriber asks to be kept alive.
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Prism.Events
{
    public class PubSubEvent<TPayload> : EventBase
    {
        private sealed class Subscription : ISubscription
        {
            private readonly Action<TPayload> strongAction;
            private readonly WeakReference weakTarget;
            private readonly MethodInfo method;
            private readonly Predicate<TPayload> filter;
            private readonly ThreadOption threadOption;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
            {
                if (keepSubscriberReferenceAlive || action.Target == null)
                    strongAction = action;
                else
                {
                    weakTarget = new WeakReference(action.Target);
                    method = action.Method;
                }
                this.filter = filter;
                this.threadOption = threadOption;
                Token = new SubscriptionToken();
            }

            public SubscriptionToken Token { get; private set; }

            public Action<TPayload> Action
            {
                get
                {
                    if (strongAction != null)
                        return strongAction;
                    object target = weakTarget.Target;
                    if (target == null)
                        return null;
                    return (Action<TPayload>)method.CreateDelegate(typeof(Action<TPayload>), target);
                }
            }

            public Action<object> GetExecutionStrategy()
            {
                Action<TPayload> action = Action;
                if (action == null)
                    return null;
                return payload =>
                {
                    TPayload typed = (TPayload)payload;
                    if (filter != null && !filter(typed))
                        return;
                    switch (threadOption)
                    {
                        case ThreadOption.UIThread:
                            UIThreadDispatcher.BeginInvoke(() => action(typed));
                            break;
                        case ThreadOption.BackgroundThread:
                            Task.Run(() => action(typed));
                            break;
                        default:
                            action(typed);
                            break;
                    }
                };
            }
        }

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            return InternalSubscribe(new Subscription(action, threadOption, keepSubscriberReferenceAlive, filter));
        }

        public virtual void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }

        /// <summary>
        /// Prism's PubSubEvent also offers Contains(Action&lt;TPayload&gt;), which this stub lacks.
        /// Here the only way to remove a subscription by its delegate is to unsubscribe it.
        /// </summary>
        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            InternalUnsubscribe(s => Equals(((Subscription)s).Action, subscriber));
        }
    }
}
