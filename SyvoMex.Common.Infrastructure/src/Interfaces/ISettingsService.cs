/*
 * Contract for the application's settings. It holds the current settings and session state, loads
 * and saves settings files, validates them and builds defaults. SaveSettingsAsync flags decide
 * whether the saved entity also becomes CurrentSettings, whether app resources are updated,
 * whether a backup file is written and whether a change notification is raised. License state, the
 * license form and start-shortcut creation are also reached through this contract.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface ISettingsService
    {
        /// <summary>
        /// The interface offers no setter; SaveSettingsAsync with updateCurrentSettings set to true
        /// is the contract's way to replace these settings.
        /// </summary>
        SettingsEntity CurrentSettings { get; }
        SessionStateEntity SessionState { get; }

        /// <summary>
        /// Indicates whether the license is valid for the current settings
        /// </summary>
        bool HasValidLicense { get; }

        /// <summary>
        /// Indicates whether the install is for an evaluation version
        /// </summary>
        bool IsEvaluation { get; }

        /// <summary>
        /// Loads Settings from the default settings file
        /// Returns null if no settings file was found.
        /// </summary>
        Task<SettingsEntity> LoadSettingsAsync();

        /// <summary>
        /// Loads Settings from a specified settings file
        /// Returns null if no settings file was found.
        /// </summary>
        Task<SettingsEntity> LoadSettingsAsync(string fullSettingsFileName);

        /// <summary>
        /// Saves all setting to the specified settings entity...
        /// The settings will be saved to the default SyvoMexSettings.xml file OR to the 
        /// location specified by the StartSaveSystemArgument... see main window codebehind
        /// NOTE: The settings are always saved to the "current" target directory
        /// </summary>
        /// <param name="settingsEntity"></param>
        /// <param name="updateCurrentSettings"></param>
        /// <param name="updateAppResources"></param>
        /// <param name="targetDirectory"></param>
        /// <param name="createBackupFile"></param>
        /// <param name="raiseSettingsChanged"></param>
        Task SaveSettingsAsync(SettingsEntity settingsEntity, bool updateCurrentSettings, bool updateAppResources = false, string targetDirectory = null,
            bool createBackupFile = false, bool raiseSettingsChanged = false);

        /// <summary>
        /// Checks that the settings passed form a valid settings collection
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="validationViolations"></param>
        /// <param name="showWarningMessages"></param>
        /// <returns></returns>
        bool CheckSettingsValid(SettingsEntity settings, out List<string> validationViolations, bool showWarningMessages);

        
        /// <summary>
        /// isProVersion defaults to false, so the non-pro default set is built unless the pro set
        /// is requested.
        /// </summary>
        SettingsEntity CreateDefaultSettings(bool isProVersion = false);
        void ShowLicenseInstallForm();

        /// <summary>
        /// Asks the user to pick a settings file from an older install and returns it as a
        /// FileInfo.
        /// </summary>
        FileInfo GetOlderVersionSettingsFileInfoFromUser();

        /// <summary>
        /// Reports the outcome through the bool result and passes any exception out. The shortcut
        /// names a settings file and can request that acquisition start automatically.
        /// </summary>
        bool CreateStartShortcut(string linkFileName, string folderPath, string settingsFileName, bool autoStartAcquisition,
            string shortcutDescription, out System.Exception exception);
    }
}
