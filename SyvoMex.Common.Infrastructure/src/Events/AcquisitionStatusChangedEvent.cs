/*
 * The new acquisition state and, for the waiting states, the seconds until the next step (0 otherwise).
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquisitionStatusChangedEvent : PubSubEvent<Tuple<AcquisitionStatus, double>>
    {
    }
}
