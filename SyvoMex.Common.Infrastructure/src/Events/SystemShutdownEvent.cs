/*
 * The system or application is shutting down; the payload gives the reason.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class SystemShutdownEvent : PubSubEvent<string>
    {
    }
}
