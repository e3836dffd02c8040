// Stands in for Prism (Prism.Events): base of every aggregated event; keeps the subscriptions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Events
{
    /// <summary>
    /// Unlike Prism's EventBase, this stub has no public Unsubscribe(SubscriptionToken) or
    /// Contains(SubscriptionToken). A subscription is removed only when a predicate matches it or
    /// when its subscriber has been collected.
    /// </summary>
    public abstract class EventBase
    {
        internal interface ISubscription
        {
            SubscriptionToken Token { get; }

            // Returns the action to run for this payload, or null when the subscriber is gone.
            Action<object> GetExecutionStrategy();
        }

        private readonly List<ISubscription> subscriptions = new List<ISubscription>();

        internal SubscriptionToken InternalSubscribe(ISubscription subscription)
        {
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        internal void InternalPublish(object payload)
        {
            List<Action<object>> strategies = new List<Action<object>>();
            lock (subscriptions)
            {
                for (int i = subscriptions.Count - 1; i >= 0; i--)
                {
                    Action<object> strategy = subscriptions[i].GetExecutionStrategy();
                    if (strategy == null)
                        subscriptions.RemoveAt(i);   // subscriber was collected
                    else
                        strategies.Insert(0, strategy);
                }
            }
            foreach (Action<object> strategy in strategies)
                strategy(payload);
        }

        internal void InternalUnsubscribe(Func<ISubscription, bool> match)
        {
            lock (subscriptions)
            {
                ISubscription found = subscriptions.FirstOrDefault(match);
                if (found != null)
                    subscriptions.Remove(found);
            }
        }
    }
}
