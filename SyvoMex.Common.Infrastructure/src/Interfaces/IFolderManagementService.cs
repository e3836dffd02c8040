/*
 * Contract that receives new settings for folder management.
 */
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface IFolderManagementService
    {
        void UpdateSettings(SettingsEntity newSettings);
    }
}
