/*
 * The cooler state (null when unknown) and a cooling message.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CameraCoolingUpdateEvent : PubSubEvent<Tuple<CoolerState, string>>
    {
    }
}
