/*
 * The acquisition start/end and pause start/end times now in force.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquisitionStopStartTimeChangedEvent : PubSubEvent<AcquisitionStopStartTimes>
    {
    }
}
