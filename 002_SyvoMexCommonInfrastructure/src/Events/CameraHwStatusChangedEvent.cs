/*
 * A camera hardware error seen during acquisition.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CameraHwStatusChangedEvent : PubSubEvent<CameraHwStatusEventArgs>
    {
    }
}
