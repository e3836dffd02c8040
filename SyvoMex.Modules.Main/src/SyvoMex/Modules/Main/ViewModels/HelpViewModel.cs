using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Microsoft.Practices.ObjectBuilder2;
using Ookii.Dialogs.Wpf;
using Prism;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Modules.Main.ViewModels
{
    /// <summary>
    /// This view model provides the logic of the help view.
    /// </summary>
    public class HelpViewModel : BindableBase
    {
        /// <summary>
        /// Use this service to launch authoritative processes and to access already launched processes.
        /// </summary>
        private readonly IExternalProcessService externalProcessService;

        /// <summary>
        /// Use this service to handle exceptions.
        /// </summary>
        private readonly IExceptionHandlingService exceptionHandlingService;

        /// <summary>
        /// Use this service to get the current settings.
        /// </summary>
        private readonly ISettingsService settingsService;

        /// <summary>
        /// This backing field stores the version of the application.
        /// </summary>
        private string applicationVersion;

        /// <summary>
        /// This backing field stores the unique identifier of the external help file process.
        /// </summary>
        private Guid helpFileExternalProcessGuid;

        /// <summary>
        /// This backing field stores the unique identifier of the external browser process for the support group.
        /// </summary>
        private Guid supportGroupBrowserExternalProcessGuid;

        /// <summary>
        /// This backing field stores the unique identifier of the external browser process for the pro license.
        /// </summary>
        private Guid proLicenseBrowserExternalProcessGuid;

        /// <summary>
        /// This backing field stores the flag that determines if the application is the pro version.
        /// </summary>
        private bool isProVersion;

        /// <summary>
        /// This backing field stores the flag that determines if the app is an evaluation (trial).
        /// </summary>
        private bool isEvaluation;

        /// <summary>
        /// This backing field stores the flag that determines if the application is a valid pro license.
        /// </summary>
        private bool isProVersionButNotEvaluation;

        /// <summary>
        /// This backing field stores if the exported files should be sanitized.
        /// </summary>
        private bool sanitizeExportedFiles;

        /// <summary>
        /// This constructor initializes a new instance of the <see cref="HelpViewModel"/> class.
        /// </summary>
        /// <param name="externalProcessService">This service is used to launch authoritative processes and to access already launched processes.</param>
        /// <param name="exceptionHandlingService">This service is used to handle exceptions.</param>
        /// <param name="settingsService">This service is used to get the current settings.</param>
        public HelpViewModel(IExternalProcessService externalProcessService, IExceptionHandlingService exceptionHandlingService, ISettingsService settingsService)
        {
            this.externalProcessService = externalProcessService;
            this.exceptionHandlingService = exceptionHandlingService;
            this.settingsService = settingsService;
            OpenHelpFileCommand = new DelegateCommand(OnOpenHelpFile);
            BuyLicenseKeyCommand = new DelegateCommand(OnBuyLicenseKey, () => IsProVersion); // only available if we have Pro
            OpenSupportGroupCommand = new DelegateCommand(OnOpenSupportGroup);
            ExportSettingsAndLogsCommand = new DelegateCommand(() => ExportSettingsAndLogs(this.SanitizeExportedFiles));
            UpgradeToProCommand = new DelegateCommand(OnUpgradeToPro, () => !IsProVersion); // only available if we have Standard
            DowngradeToStandardCommand = new DelegateCommand(OnDowngradeToStandard, () => IsProVersion); // only available if we have Pro
            ShowLicenseValidationCommand = new DelegateCommand(OnShowLicenseValidation, () => IsProVersion); // only available if we have Pro
            OpenLicenseFileLocationCommand = new DelegateCommand(OnOpenLicenseFileLocation, () => IsProVersionButNotEvaluation); // only available if we have valid Pro license
            IsProVersion = this.settingsService.HasValidLicense;
            IsEvaluation = this.settingsService.IsEvaluation;
            IsProVersionButNotEvaluation = IsProVersion && !IsEvaluation;
            SanitizeExportedFiles = true; // default to sanitize
            string textAppend = IsProVersion ? "Pro" : "Standard";
            if (IsEvaluation)
            {
                textAppend += ", evaluation";
            }

            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + ", " + textAppend + ", " + (Environment.Is64BitProcess ? "64bit" : "32bit") + ", " + GlobalConstants.InUseSettingsFileName;
        }

        /// <summary>
        /// This method opens the directory that the license file is in.
        /// </summary>
        private void OnOpenLicenseFileLocation()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = new FileInfo(GlobalConstants.LicenseFileFullPath).Directory.FullName,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception e)
            {
                exceptionHandlingService.HandleException(new ApplicationException("Cannot open the license file location", e), ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
            }
        }

        /// <summary>
        /// Gets the help file open command.
        /// </summary>
        public ICommand OpenHelpFileCommand { get; }

        /// <summary>
        /// Gets the open support group command.
        /// </summary>
        public ICommand OpenSupportGroupCommand { get; }

        /// <summary>
        /// Gets the command to upgrade to pro version.
        /// </summary>
        public ICommand UpgradeToProCommand { get; }

        /// <summary>
        /// Gets the command to buy a license key.
        /// </summary>
        public ICommand BuyLicenseKeyCommand { get; }

        /// <summary>
        /// Gets the command to downgrade to standard version.
        /// </summary>
        public ICommand DowngradeToStandardCommand { get; }

        /// <summary>
        /// Gets the command to show the license installation form.
        /// </summary>
        public ICommand ShowLicenseValidationCommand { get; }

        /// <summary>
        /// Gets the command to open the license file location.
        /// </summary>
        public ICommand OpenLicenseFileLocationCommand { get; }

        /// <summary>
        /// Gets the export settings and logs command.
        /// </summary>
        public ICommand ExportSettingsAndLogsCommand { get; private set; }

        /// <summary>
        /// Gets or sets the flag that determines if the exported files should be sanitized.
        /// </summary>
        public bool SanitizeExportedFiles
        {
            get { return sanitizeExportedFiles; }
            set { SetProperty(ref sanitizeExportedFiles, value); }
        }
        
        /// <summary>
        /// Gets or sets the flag that determines if the application is the pro version.
        /// </summary>
        public bool IsProVersion
        {
            get { return isProVersion; }
            set { SetProperty(ref isProVersion, value); }
        }

        /// <summary>
        /// Gets or sets the flag that determines if the application is a valid pro license.
        /// </summary>
        public bool IsProVersionButNotEvaluation
        {
            get { return isProVersionButNotEvaluation; }
            set { SetProperty(ref isProVersionButNotEvaluation, value); }
        }

        /// <summary>
        /// Gets or sets the flag that determines if the app is an evaluation (trial).
        /// </summary>
        public bool IsEvaluation
        {
            get { return isEvaluation; }
            set { SetProperty(ref isEvaluation, value); }
        }

        /// <summary>
        /// Gets or sets the version of the application.
        /// </summary>
        public string ApplicationVersion
        {
            get { return applicationVersion; }
            set { SetProperty(ref applicationVersion, value); }
        }

        /// <summary>
        /// This method launches the support group link in the default browser.
        /// </summary>
        private void OnOpenSupportGroup()
        {
            // if the support group file url guid has not been initialized, then initialize the value
            if (supportGroupBrowserExternalProcessGuid == Guid.Empty)
            {
                supportGroupBrowserExternalProcessGuid = externalProcessService.RegisterExternalProcess(new ProcessStartInfo(GlobalConstants.SupportGroupLink));
            }

            // launch or show the support group guid
            LaunchOrShowProcess(supportGroupBrowserExternalProcessGuid);
        }

        /// <summary>
        /// This method launches the license key link in the default browser.
        /// </summary>
        private void OnBuyLicenseKey()
        {
            // if the license key file url guid has not been initialized, then initialize the value
            if (proLicenseBrowserExternalProcessGuid == Guid.Empty)
            {
                proLicenseBrowserExternalProcessGuid = externalProcessService.RegisterExternalProcess(new ProcessStartInfo(GlobalConstants.ProLicenseLink));
            }

            // launch or show the license key guid
            LaunchOrShowProcess(proLicenseBrowserExternalProcessGuid);
        }

        /// <summary>
        /// This method launches the help file in the browser.
        /// </summary>
        private void OnOpenHelpFile()
        {
            // if the help file guid has not been initialized, then initialize the value
            if (helpFileExternalProcessGuid == Guid.Empty)
            {
                var helpFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\Help\SyvoMex Help File.htm"));
                if (helpFile.Exists)
                {
                    helpFileExternalProcessGuid = externalProcessService.RegisterExternalProcess(new ProcessStartInfo(helpFile.FullName));
                }
                else
                {
                    MessageBox.Show("The help file cannot be found!", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // launch or show the help guid
            LaunchOrShowProcess(helpFileExternalProcessGuid);
        }

        /// <summary>
        /// This method launches or shows the guid to be launched or shown respectively. It handles any errors and displays them in an error dialog.
        /// </summary>
        /// <param name="guidToLaunchOrShow">This is the guid of the process to launch or show.</param>
        private void LaunchOrShowProcess(Guid guidToLaunchOrShow)
        {
            try
            {
                // attempt to launch or show the guid
                externalProcessService.LaunchOrShowProcess(guidToLaunchOrShow);
            }
            catch (Exception ex)
            {
                // handle any errors
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
            }
        }
        
        /// <summary>
        /// This method saves the configuration and log files in a folder chosen by the user.
        /// </summary>
        /// <param name="santitize">This flag determines if the exported files should have sensitive data.</param>
        private async void ExportSettingsAndLogs(bool santitize)
        {
            var folderDialog = new VistaFolderBrowserDialog();
            folderDialog.ShowDialog();
            if (string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
            {
                return;
            }

            try
            {
                var files = new List<String>();
                var destination = new DirectoryInfo(folderDialog.SelectedPath);
                if (destination.Exists)
                {
                    var settings = await settingsService.LoadSettingsAsync();
                    if (santitize)
                    {
                        settings.SanitiseSettings();
                    }
                    await settingsService.SaveSettingsAsync(settings, false, false, destination.FullName);
                    files.Add(GlobalConstants.InUseSettingsFileName);
                    var exceptionLogFile = new FileInfo(Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.InUseExceptionLogFileName));
                    if (exceptionLogFile.Exists)
                    {
                        exceptionLogFile.CopyTo(Path.Combine(destination.FullName, exceptionLogFile.Name), true);
                        files.Add(exceptionLogFile.Name);
                    }
                    var ftpLogFile = new FileInfo(Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.InUseFtpLogFileName));
                    if (ftpLogFile.Exists)
                    {
                        ftpLogFile.CopyTo(Path.Combine(destination.FullName, ftpLogFile.Name), true);
                        files.Add(ftpLogFile.Name);
                    }

                    // LoggingService writes to the settings folder when no logging directory is set.
                    var loggingDirectory = string.IsNullOrWhiteSpace(settingsService.CurrentSettings.LoggingDirectory) ? GlobalConstants.SettingsFileDirectoryFullPath : settingsService.CurrentSettings.LoggingDirectory;
                    foreach (var messageOrigin in Enum.GetValues(typeof(MessageOrigin)))
                    {
                        var logFile = new FileInfo(Path.Combine(loggingDirectory, "Log" + messageOrigin.ToString() + ".txt"));
                        if (logFile.Exists)
                        {
                            logFile.CopyTo(Path.Combine(destination.FullName, logFile.Name), true);
                            files.Add(logFile.Name);
                        }
                    }

                    MessageBox.Show("The configuration and log files were successfully exported to " + destination.FullName + " and include the following files: " + files.Aggregate((i, j) => i + Environment.NewLine + j), "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("There was a problem exporting the settings and log files. Please check the export directory and try again.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was an exception exporting the settings and log files. Here is the exception: " + ex.Message);
            }
        }

        /// <summary>
        /// This task upgrades the user to the pro version.
        /// </summary>
        private async void OnUpgradeToPro()
        {
            if (MessageBox.Show("Before you upgrade to Pro, you should first double-check that it's the correct selection for your usage. Do you want to proceed?", "Before Changing To Pro", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                settingsService.CurrentSettings.IsProVersion = true;
                try
                {
                    await settingsService.SaveSettingsAsync(settingsService.CurrentSettings, true);
                    Process.Start(Environment.ProcessPath);
                    Environment.Exit(0);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Unable to automatically save settings: " + e.Message, "Unable To Save Automatically", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// This method shows the license install form and exits the application if the license is still invalid.
        /// </summary>
        private void OnShowLicenseValidation()
        {
            settingsService.ShowLicenseInstallForm();
            if (!settingsService.HasValidLicense)
            {
                MessageBox.Show("The current license is invalid. The Pro version of SyvoMex will not be available. Restart to enter a valid license.", "Pro Version Unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// This task downgrades the user to the standard version.
        /// </summary>
        private async void OnDowngradeToStandard()
        {
            if (MessageBox.Show("Before you downgrade to Standard, you should first double-check that it's the correct selection for your usage. Do you want to proceed?", "Before Changing To Standard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                settingsService.CurrentSettings.IsProVersion = false;
                try
                {
                    await settingsService.SaveSettingsAsync(settingsService.CurrentSettings, true);
                    Process.Start(Environment.ProcessPath);
                    Environment.Exit(0);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Unable to automatically save settings: " + e.Message, "Unable To Save Automatically", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
