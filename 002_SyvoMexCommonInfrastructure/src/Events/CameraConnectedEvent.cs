/*
 * The camera type searched or connected and whether a camera was connected.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CameraConnectedEvent : PubSubEvent<Tuple<CameraType, bool>>
    {
    }
}
