/*
 * Gathers application-wide names: file names, default folder names, settings category labels and
 * command-line switches. It also offers static properties that build paths from the local
 * application data folder and the entry assembly's version. The settings file name in use is the
 * main piece of shared mutable state. Setting it also derives the application name and the two log
 * file names. Each of these getters falls back to its constant default while its field is null or
 * whitespace, and because the state is static it is shared across the whole process.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SyvoMex.Common.Infrastructure
{
    public static class GlobalConstants
    {
        public const string ApplicationName = "SyvoMex";
        public const string HelpFileName = "SyvoMexHelp.chm";

        public const string SupportGroupLink = "https://www.vendor.example/community/support-forum/";
        public const string ProLicenseLink = "https://www.vendor.example/pro-edition/";

        public const string AcquisitionsFolderDefaultName = "Acquisitions";
        public const string LatestImageFolderDefaultName = "LatestImage";
        public const string ImageConversionFolderDefaultName = "ImageConversions";
        public const string LoggingFolderDefaultName = "Logging";
        public const string DetectionFolderDefaultName = "MeteorDetection";
        public const string OriginalsArchiveFolderDefaultName = "OriginalsArchive";

        public const string DefaultStarCatalogFileName = "Stars.csv";
        public const string DefaultHtmlTemplateFileName = "syvomexstatus.html";

        public const string SettingsFileName = "SyvoMexSettings.xml";
        /// <summary>
        /// Both defaults are the same constant as SettingsFileName, so changing that one value
        /// changes all three.
        /// </summary>
        public const string DefaultSettingsFileName = SettingsFileName;
        public const string DefaultInitialSettingsFileName = SettingsFileName;
        public const string BackUpFileSuffix = ".bak";
        public const string LnkExtension = ".lnk";
        public const string AutostartDescription = "Auto start: ";

        public const string ExceptionLogFileName = "Exceptions.txt";
        public const string FtpLogFileName = "FtpLog.txt";

        public const string DefaultString = "SyvoMexDefault";
        public const string LicenseFileName = "SyvoMex.lic";

        public const string AutoStartAcquisitionCommandLineParameter = "autostartacquisition";
        public const string CommandLineSplitParamater = " ";
        /// <summary>
        /// Evaluates to "/autostartacquisition" by putting a slash in front of the parameter above.
        /// </summary>
        public const string CommandLineStartAquisitionSplitParamater = "/" + AutoStartAcquisitionCommandLineParameter;
        public const string KeogramRecoveryFileName = "KeogramRecovery.xml";

        /// <summary>
        /// Display labels for the settings categories; several read differently from their constant
        /// names, e.g. GeneralSettingsCategoryName is "Acquisition Settings - Additional".
        /// </summary>
        public const string FoldersCategoryName = "Folders";
        public const string CameraCategoryName = "Camera";
        public const string ImageAcquisitionSettingsCategoryName = "Acquisition Settings - Main";
        public const string AutoExposureSettingsCategoryName = "Exposure Time: Fixed / Auto";
        public const string CoolingSettingsCategoryName = "Cooling";
        public const string WebServerCategoryName = "Web Server";
        public const string AppAppearanceSettingsCategoryName = "Application Appearance";
        public const string GeneralSettingsCategoryName = "Acquisition Settings - Additional";
        public const string PreviewImageSettingsCategoryName = "Preview Image";
        public const string LatestImageSettingsCategoryName = "Latest Image";
        public const string FITSHeaderSettingsCategoryName = "FITS Header Keywords";
        public const string ImageProcessingGeneralSettingsCategoryName = "Output Image Appearance";
        public const string FtpSettingsCategoryName = "FTP Settings";
        public const string ImageConversionsSettingsCategoryName = "Image Conversions";
        public const string DetectionSettingsCategoryName = "Detection";
        public const string OriginalImageArchivingSettingsCategoryName = "Original Image Archiving";
        public const string AutoVideoSettingsCategoryName = "Auto Content Creation";
        public const string FolderManagementSettingsCategoryName = "Folder Management";
        public const string StarOverlaySettingsCategoryName = "Star Overlay";
        public const string ActionTriggersSettingsCategoryName = "Action Triggers";
        public const string WeatherInformationSettingsCategoryName = "Weather Information";
        public const string EmailNotificationSettingsCategoryName = "Email Notifications";
        public const string LoggingSettingsCategoryName = "Logging";
        public const string RecoverySettingsCategoryName = "Recovery / Auto Start";
        public const string AdvancedSettingsCategoryName = "Advanced Settings";
        public const string PerformanceCategoryName = "Performance";

        /// <summary>
        /// GetEntryAssembly() is dereferenced without a null check, so this needs an entry
        /// assembly; a null version leaves the middle empty, giving "SyvoMex__x64" or
        /// "SyvoMex__x32".
        /// </summary>
        public static string SettingsFileDirectoryName =>
            $"SyvoMex_{Assembly.GetEntryAssembly().GetName().Version?.ToString()}_{(Environment.Is64BitProcess ? "x64" : "x32")}";

        /// <summary>
        /// Returns a leading space followed by the version, or just a single space when the entry
        /// assembly or its version is null.
        /// </summary>
        public static string InUseVersion => " " + Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        /// <summary>
        /// Settings go in a folder named per version and bitness under local application data, so
        /// each build keeps separate settings.
        /// </summary>
        public static string SettingsFileDirectoryFullPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SettingsFileDirectoryName);

        /// <summary>
        /// Unlike the settings folder, this path uses the fixed ApplicationName, so one license
        /// file is shared by every version and bitness.
        /// </summary>
        public static string LicenseFileFullPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationName,
            LicenseFileName);

        public static string InUseSettingsFileName
        {
            get => string.IsNullOrWhiteSpace(inUseSettingsFileName) ? SettingsFileName : inUseSettingsFileName;
            set
            {
                // The field is stored before the derived names are computed, so a null value is
                // kept here even though the next line then throws ArgumentNullException.
                inUseSettingsFileName = value;

                // Removes every case-insensitive "settings.xml" (the dot matches any character),
                // e.g. "ObservatorySettings.xml" gives "Observatory" and
                // "ObservatoryExceptions.txt", while "custom.xml" stays whole and gives
                // "custom.xmlExceptions.txt"; "Settings.xml" gives an empty name, which the
                // getters below turn back into the defaults.
                var appName = Regex.Replace(value, @"settings.xml", "", RegexOptions.IgnoreCase);
                InUseApplicationName = appName;
                InUseExceptionLogFileName = appName + ExceptionLogFileName;
                InUseFtpLogFileName = appName + FtpLogFileName;
            }
        }

        // file names
        private static string inUseSettingsFileName;
        private static string inUseExceptionLogFileName;
        private static string inUseFtpLogFileName;
        private static string inUseApplicationName;

        /// <summary>
        /// Stays at ApplicationName until set, either directly or through InUseSettingsFileName.
        /// </summary>
        public static string InUseApplicationName
        {
            get => string.IsNullOrWhiteSpace(inUseApplicationName) ? ApplicationName : inUseApplicationName;
            set => inUseApplicationName = value;
        }

        public static string InUseExceptionLogFileName
        {
            get => string.IsNullOrWhiteSpace(inUseExceptionLogFileName) ? ExceptionLogFileName : inUseExceptionLogFileName;
            set => inUseExceptionLogFileName = value;
        }

        public static string InUseFtpLogFileName
        {
            get => string.IsNullOrWhiteSpace(inUseFtpLogFileName) ? FtpLogFileName : inUseFtpLogFileName;
            set => inUseFtpLogFileName = value;
        }

        /// <summary>
        /// Has no initializer, so it reads DateTime.MinValue until something assigns it.
        /// </summary>
        public static DateTime UtcSessionStart { get; set; }

        /// <summary>
        /// Both are signed steps of the same size, +2 and -2.
        /// </summary>
        public static double FontSizeIncrease { get; set; } = 2;
        public static double FontSizeDecrease { get; set; } = -2;

        /// <summary>
        /// The T is copied literally and no zone specifier is included, so the formatted text
        /// carries no time zone.
        /// </summary>
        public static string FitsDateTimeFormat { get; set; } = "yyyy-MM-ddTHH:mm:ss.fff";
    }
}
