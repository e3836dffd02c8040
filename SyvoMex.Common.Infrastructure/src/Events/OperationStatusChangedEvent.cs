/*
 * The new overall run state and the reason for the change.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class OperationStatusChangedEvent : PubSubEvent<Tuple<OperationStatus, string>>
    {
    }
}
