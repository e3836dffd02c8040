/*
 * The application will restart; the payload gives the reason.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ApplicationRestartingEvent : PubSubEvent<string>
    {
    }
}
