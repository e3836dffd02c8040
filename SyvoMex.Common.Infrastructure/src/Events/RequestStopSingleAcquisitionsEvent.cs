/*
 * Asks to stop the looped single acquisitions.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class RequestStopSingleAcquisitionsEvent : PubSubEvent<bool>
    {
    }
}
