/*
 * Contract that receives new settings for the trigger service.
 */
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface ITriggerService
    {
        void UpdateSettings(SettingsEntity newSettings);
    }
}
