/*
 * A request for ad hoc images: request id, number of images, exposure time in seconds and gain.
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class AcquireAdHocImagesEvent : PubSubEvent<Tuple<Guid, int, int, int>>
    {
    }
}
