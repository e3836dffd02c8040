/*
 * The exposure time in seconds now in use.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ExposureTimeChangedEvent : PubSubEvent<double>
    {
    }
}
