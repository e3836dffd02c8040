/*
 * The user cancelled the pending restart.
 */
using Prism.Events;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class ApplicationRestartingCancelledEvent : PubSubEvent<string>
    {
    }
}
