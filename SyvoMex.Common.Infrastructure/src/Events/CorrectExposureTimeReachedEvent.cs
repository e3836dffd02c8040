/*
 * The exposure time in seconds that gave the target brightness.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CorrectExposureTimeReachedEvent : PubSubEvent<double>
    {
    }
}
