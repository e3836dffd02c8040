/*
 * The sensor temperature in degrees Celsius, null when the camera reports none.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class CameraTemperatureUpdateEvent : PubSubEvent<double?>
    {
    }
}
