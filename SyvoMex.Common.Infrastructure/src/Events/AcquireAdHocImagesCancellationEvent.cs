/*
 * Cancels the running ad hoc acquisition.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquireAdHocImagesCancellationEvent : PubSubEvent<bool>
    {
    }
}
