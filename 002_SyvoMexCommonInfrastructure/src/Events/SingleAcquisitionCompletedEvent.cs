/*
 * A single acquisition finished; true when it produced an image.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class SingleAcquisitionCompletedEvent : PubSubEvent<bool>
    {
    }
}
