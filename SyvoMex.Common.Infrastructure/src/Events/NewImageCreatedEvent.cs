/*
 * An acquired image after calibration (dark frame, bad-pixel map, colour balance, downscale).
 */
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class NewImageCreatedEvent : PubSubEvent<ImageEntity>
    {
    }
}
