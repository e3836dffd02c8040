/*
 * Sets up the process before the shell exists and winds it down when Windows ends the session.
 * OnStartup fixes the culture to invariant, may force software rendering, and records the session
 * start time. It then takes an alternative settings file name from the command line first or the
 * configuration file second, and SetSettingsFileNameIfValid checks it; an invalid one ends the start.
 * The event aggregator and logging service can only be resolved after base startup and
 * Bootstrapper.Run, so both are kept in fields for ApplicationSessionEnding and MainWindowClosing,
 * which winds the program down in the same way when the main window is closed. Two subscriptions
 * keep flags showing whether acquisition or image processing is active.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Practices.ServiceLocation;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Prism.Events;
using System.Linq;
using System.IO;
using System.Windows.Interop;
using BitFactory.Logging;
using Syncfusion.Licensing;

namespace SyvoMex
{
    public partial class App : Application
    {
        IEventAggregator eventAggregator;
        bool acquisitionInProgress = false;
        bool processingInProgress = false;
        ILoggingService loggingService;

        public App()
        {
            // Hooked in the constructor so that dispatcher exceptions raised during OnStartup and
            // the bootstrapper run are also routed.
            this.DispatcherUnhandledException += HandleDispatcherUnhandledException;

            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set the application culture to always be InvariantCulture. This avoid specific problems occurring if regional /culture settings are different (US, GBR, DEU, FR) for date and floating values (127.1234 vs 127,1234)

            var culture = CultureInfo.InvariantCulture;
            // Thread cultures cover the UI thread, and the Default properties cover threads
            // created later, such as the thread-pool thread that runs the acquisition handler
            // below.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // WPF bindings format with the element's Language rather than the thread culture, so
            // overriding it makes "127.1234" display and parse the same everywhere.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                   typeof(FrameworkElement),
                   new FrameworkPropertyMetadata(
                           XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // ProcessRenderMode is process-wide and is set before the bootstrapper creates any
            // window.
            if (SyvoMex.Properties.Settings.Default.DisableHardwareRendering)
            {
                // Workaround to avoid WPF crashes on certain computers using Citrix or Remote Desktop
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            
            GlobalConstants.UtcSessionStart = DateTime.UtcNow;

            // Check and use a passed settings filename (from command line or from config file)

            string commandLineSettingsFileName = Environment.GetCommandLineArgs().FirstOrDefault(x => x.Length >= 12 && x.ToLower().Substring(x.Length - 12, 12) == "settings.xml");
            // The configuration value is used only when no command-line argument ends in
            // "settings.xml" (case-insensitive); for example, "MySettings.xml" matches, and the
            // first match wins.
            string substitutedSettingsFileName = SyvoMex.Properties.Settings.Default.AlternativeSettingsFileName;

            if (!string.IsNullOrWhiteSpace(commandLineSettingsFileName))
            {
                if (!SetSettingsFileNameIfValid(commandLineSettingsFileName, "a command line parameter"))
                    return;
            }
            else if (!string.IsNullOrWhiteSpace(substitutedSettingsFileName))
            {
                if (!SetSettingsFileNameIfValid(substitutedSettingsFileName, "the applications configuration file (SyvoMex.exe.config)"))
                    return;
            }

            // On with the show

            base.OnStartup(e);  // Always call the base!

            // SyvoMex startup

            new Bootstrapper().Run();

            // Resolvable only after Bootstrapper.Run has populated the service locator.
            eventAggregator = ServiceLocator.Current.TryResolve<IEventAggregator>();
            loggingService = ServiceLocator.Current.TryResolve<ILoggingService>();

            MainWindow.Closing += MainWindowClosing;

            // Subscribe for events to avoid updating/ saving changed user settings during sequences

            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe(x =>
            {
                // Any status other than Idle (the status an ended acquisition sends), for example a
                // running or paused state, counts as in progress.
                acquisitionInProgress = (x.Item1 != AcquisitionStatus.Idle);
            }, ThreadOption.BackgroundThread);

            eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Subscribe(x =>
            {
                // Runs synchronously on the publisher's thread, unlike the acquisition handler,
                // which runs on a background thread.
                processingInProgress = (x.Item1 != ImageProcessingStatus.Stopped);
            }, ThreadOption.PublisherThread);
        }

        /// <summary>
        /// Handles all exceptions not handled elsewhere on the dispatcher.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Before the bootstrapper has run there is no service locator, so the exception stays
            // unhandled and ends the program with its own message.
            if (loggingService == null) return;

            // Every later unhandled UI-thread exception is passed to the resolved service with the
            // NotifyRecover policy and tagged as General origin, and the program goes on.
            ServiceLocator.Current.TryResolve<IExceptionHandlingService>().HandleException(e.Exception,
            ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General, null);
            e.Handled = true;
        }

        private bool SetSettingsFileNameIfValid(string fileNameToCheck, string origin)
        {
            // Check if settings filename is valid

            string issueText = string.Empty;
            bool filenameIsValid = true;
            // Applies to the configuration value too, since only command-line arguments were
            // filtered by this suffix.
            if (fileNameToCheck.Length < 12 || fileNameToCheck.ToLower().Substring(fileNameToCheck.Length - 12, 12) != "settings.xml")
            {
                issueText = "The alternative settings file name must end in 'Settings.xml'. ";
                filenameIsValid = false;
            }

            // The invalid file-name characters include path separators and ':', so
            // "C:\Data\MySettings.xml" is rejected; only a bare file name passes. Both messages
            // can accumulate, for example for "a/b.txt".
            if (fileNameToCheck.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                issueText += "The alternative settings file contains invalid characters. ";
                filenameIsValid = false;
            }

            // Act based on validity of filename

            if (filenameIsValid)
            {
                // Set before base.OnStartup and Bootstrapper.Run are called.
                GlobalConstants.InUseSettingsFileName = fileNameToCheck;
            }
            else
            {
                MessageBox.Show("An alternative settings file name was provided through " + origin + ". However the provided settings filename is invalid." +
                    "\n\n" + issueText +
                    "\n\nPlease amend or delete the provided settings file name. The application will now close.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);

                // MessageBox.Show blocks, so shutdown is requested only after the user dismisses
                // the error.
                App.Current.Shutdown();
            }

            return filenameIsValid;
        }

        void ApplicationSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // The log records the reason, such as Logoff or Shutdown.
            loggingService.LogEvent("Application is shutting down: " + e.ReasonSessionEnding, MessageOrigin.General, LogSeverity.Status);
            eventAggregator.GetEvent<SystemShutdownEvent>().Publish("System Shutdown: " + e.ReasonSessionEnding);

            // Quick, get those change settings saved!

            for (int loopCount = 0; loopCount < 50; loopCount++)
            {
                // 50 × 100 ms blocks the UI thread for about 5 seconds, giving shutdown-event
                // handlers on other threads time to finish before the exit.
                Thread.Sleep(100);
            }

            Shutdown(9);  // 9 == user defined exit code
        }

        void MainWindowClosing(object sender, CancelEventArgs e)
        {
            // As at the end of the session: the acquisition is aborted, processing stops and the
            // external preview window closes, so that no window keeps the program running.
            loggingService.LogEvent("Application is shutting down: main window closed", MessageOrigin.General, LogSeverity.Status);
            eventAggregator.GetEvent<SystemShutdownEvent>().Publish("System Shutdown: main window closed");
        }
    }
}
