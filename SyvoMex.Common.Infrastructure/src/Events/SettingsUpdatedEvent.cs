/*
 * The settings now in force, published after they were saved with change notification.
 */
using Prism.Events;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class SettingsUpdatedEvent : PubSubEvent<SettingsEntity>
    {
    }
}
