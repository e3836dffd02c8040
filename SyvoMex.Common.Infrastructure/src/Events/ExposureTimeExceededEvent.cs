/*
 * An exposure took far longer than asked for (watchdog).
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ExposureTimeExceededEvent : PubSubEvent<int>
    {
    }
}
