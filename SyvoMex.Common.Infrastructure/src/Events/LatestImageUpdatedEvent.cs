/*
 * A latest image was written or failed: time, whether it failed (shown in red with the message as
 * tool tip) and the error message or the file written.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class LatestImageUpdatedEvent : PubSubEvent<Tuple<DateTime, bool, string>>
    {
    }
}
