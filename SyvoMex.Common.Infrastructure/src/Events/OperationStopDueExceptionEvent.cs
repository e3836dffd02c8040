/*
 * Acquisition stopped because of this exception.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class OperationStopDueExceptionEvent : PubSubEvent<Exception>
    {
    }
}
