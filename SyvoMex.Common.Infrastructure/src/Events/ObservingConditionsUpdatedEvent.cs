/*
 * The latest observing conditions (null when the update failed) and a status message.
 */
using System;
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ObservingConditionsUpdatedEvent : PubSubEvent<Tuple<ObservingConditionsEntity, string>>
    {
    }
}
