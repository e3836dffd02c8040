/*
 * The new state of the folder image processing and the file it concerns (may be empty).
 */
using System;
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ImageProcessingStatusChangedEvent : PubSubEvent<Tuple<ImageProcessingStatus, string>>
    {
    }
}
