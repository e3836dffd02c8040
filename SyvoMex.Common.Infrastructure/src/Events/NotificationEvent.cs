/*
 * A notification for the user: message and additional text.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class NotificationEvent : PubSubEvent<Tuple<string, string>>
    {
    }
}
