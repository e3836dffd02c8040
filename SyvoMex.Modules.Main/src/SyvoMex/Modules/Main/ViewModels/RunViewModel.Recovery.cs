/*
 * Recovers the run view model after failures by counting down and starting a new copy of the
 * process, and connects the IndiGo camera. AttemptRecoveryFromSystemFailure runs the restart
 * action and then polls CanStartAcquisition for a set time. If acquisition becomes possible it
 * resumes through StartApplicationAutostart; if not, it may hand over to RestartApplication.
 * RestartApplication refuses a repeat restart inside the guard window. Otherwise it counts down,
 * saves the restart time, starts the executable again and exits. Both methods share
 * restartApplicationCancellationTokenSource, and cancelling it clears the restart state and
 * disarms restartApplicationAfterSystemFailureTimer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ASCOM.DriverAccess;
using BitFactory.Logging;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using ZenraRio;
using Xceed.Wpf.Toolkit;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using static System.String;
using WinForms = System.Windows.Forms;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace SyvoMex.Modules.Main.ViewModels
{
    public partial class RunViewModel : BindableBase
    {
        /// <summary>
        /// Each call replaces the shared token source, so only the newest attempt can be cancelled
        /// through it. Only OperationCanceledException is caught here; any other exception faults
        /// the returned task.
        /// </summary>
        public async Task AttemptRecoveryFromSystemFailure()
        {
            try
            {
                restartApplicationCancellationTokenSource = new CancellationTokenSource();

                await ExecuteRestartAction(restartApplicationCancellationTokenSource.Token);

                Stopwatch restartApplicationAfterSystemFailsStopwatch = Stopwatch.StartNew();

                // Converts seconds to milliseconds for the stopwatch. For example, 60 seconds
                // gives 60000 ms, which is about 600 polls of 100 ms. A value of zero or less
                // gives up after the first poll that still finds acquisition unavailable.
                int millisecondsToWaitBeforeRestartAppplicationAfterSystemReboot = settings.RestartApplicationAfterRestartSystemFailsSeconds * 1000;
                while (!CanStartAcquisition())
                {
                    await Task.Delay(100, restartApplicationCancellationTokenSource.Token);

                    if (restartApplicationAfterSystemFailsStopwatch.ElapsedMilliseconds > millisecondsToWaitBeforeRestartAppplicationAfterSystemReboot)
                    {
                        // When the wait runs out, the process is relaunched only if settings allow
                        // it. Either way, acquisition is not resumed.
                        if (settings.RestartApplicationAfterRestartSystemFails)
                            await RestartApplication();

                        return;
                    }
                }

                systemHasBeenRestartedDueToExceptions = true;

                await StartApplicationAutostart(true);
            }
            catch (OperationCanceledException)
            {
                // This is expected when the countdown is cancelled.
                restartApplicationAfterSystemFailureTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The timer was disarmed just above, so no scheduled restart fires. Resetting
                // RestartInProgress lets a later RestartApplication call pass its first check.
                RestartInProgress = false;
                RestartMessage = Empty;
                eventAggregator.GetEvent<ApplicationRestartingEvent>().Publish(restartMessage);
            }

        }

        /// <summary>
        /// If no guard refuses and the countdown is not cancelled, this method ends in
        /// Process.Start followed by Environment.Exit. An exception while preparing is logged and
        /// handled, and the relaunch still goes ahead.
        /// </summary>
        public async Task RestartApplication()
        {
            // A request that arrives while a countdown is running is ignored.
            if (restartInProgress)
                return;
            
            // Refuses an automatic restart within PreventMultipleRestartsRangeSeconds of the last
            // saved one. For example, a restart saved 100 seconds ago with a range of 300 puts the
            // cutoff 200 seconds ahead, so ExecuteFailedRecoveryAction runs instead.
            if (settings.LatestApplicationAutoRestart.AddSeconds(settings.PreventMultipleRestartsRangeSeconds) > DateTime.UtcNow)
            {
                loggingService.LogEvent($"Multiple restarts have been requested in short period of time. Automatic re-start is not possible. Please handle this situation manually. Latest exception: {lastException}", MessageOrigin.General, LogSeverity.Critical);

                ExecuteFailedRecoveryAction();

                return;
            }

            try
            {
                // Set before the countdown so the check above rejects overlapping requests.
                RestartInProgress = true;
                RestartMessage = $"Restarting {GlobalConstants.ApplicationName}...";
                eventAggregator.GetEvent<ApplicationRestartingEvent>().Publish(restartMessage);

                // Create a new CancellationTokenSource for this countdown.
                restartApplicationCancellationTokenSource = new CancellationTokenSource();

                try
                {
                    // Both the restart action and the 15 second wait observe the token, so
                    // cancelling either one ends in the catch below.
                    await ExecuteRestartAction(restartApplicationCancellationTokenSource.Token);

                    // Wait 15 seconds (unless cancelled) before restarting.
                    await Task.Delay(15000, restartApplicationCancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // This is expected when the countdown is cancelled.
                    restartApplicationAfterSystemFailureTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    RestartInProgress = false;
                    RestartMessage = Empty;
                    eventAggregator.GetEvent<ApplicationRestartingEvent>().Publish(restartMessage);

                    return;
                }

                loggingService.LogEvent($"Due to a suffered exception the application will restart. Exception data: {lastException}", MessageOrigin.General, LogSeverity.Critical);

                // The restart time is saved before exit so the new process can test the
                // multiple-restart guard against it.
                settingsService.CurrentSettings.LatestApplicationAutoRestart = DateTime.UtcNow;

                await settingsService.SaveSettingsAsync(settingsService.CurrentSettings, true);
            }
            catch (Exception ex)
            {
                loggingService.LogEvent($"Error while preparing the application restart: {ex}", MessageOrigin.General, LogSeverity.Critical);
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);
            }

            // AutoStartCommand in the new process compares each argument with this flag using a
            // case-insensitive equality test.
            string args = "/restartedAfterAutoRestart";

            // Append the settings file if it's not the default one.
            if (GlobalConstants.InUseSettingsFileName != GlobalConstants.DefaultSettingsFileName)
            {
                // Quoting keeps a file name that contains spaces as a single argument.
                args += $" /settings \"{GlobalConstants.InUseSettingsFileName}\"";
            }

            Process.Start(Environment.ProcessPath, args);
            // Ends this process immediately, so no code after awaiting RestartApplication runs in
            // the caller.
            Environment.Exit(0);
        }

        /// <summary>
        /// Declared async void because it serves as the SelectIndiGoCameraCommand delegate. IsBusy
        /// stays true for the whole connection attempt.
        /// </summary>
        private async void RunSubSystemsConnect()
        {

            IsBusy = true;


            await SelectIndiGoCamera(false);
            IsBusy = false; 
        }

        private async Task SelectIndiGoCamera(bool directConnect)
        {
            try
            {
                // Falls back to the last used capture mode from settings when none is selected
                // yet.
                if (IsNullOrWhiteSpace(selectedIndiGoCameraCaptureMode))
                {
                    selectedIndiGoCameraCaptureMode = settings.LastUsedCameraData;
                }

                IndigoServerConnectionEntity entity = null;
                // The override is used only when it has a non-blank IP address; otherwise null is
                // passed.
                if (settings.IndigoServerConnectionOverrideEntity != null && !IsNullOrWhiteSpace(settings.IndigoServerConnectionOverrideEntity.IpAddress))
                {
                    entity = settings.IndigoServerConnectionOverrideEntity;
                }
             
                Boolean indigoCameraClientForceReconnect = directConnect || IndigoCameraForceReconnect;

                var indigoCameraInformation = await IndigoCameraConnector.ConnectIndigoCamera(indigoCamera,
                    directConnect,
                    selectedIndiGoCameraName,
                    mainWindow,
                    settings.IndigoServerConnectionTimeoutSeconds,
                    selectedIndiGoCameraCaptureMode,
                    loggingService,
                    entity,
                    indigoCameraClientForceReconnect);

                // Item1 to Item4 are the camera object, its name, the capture modes and the
                // selected mode. The camera object is handed back to the connector on the next
                // call.
                indigoCamera = indigoCameraInformation.Item1;
                SelectedIndiGoCameraName = indigoCameraInformation.Item2;
                IndiGoCameraCaptureModes = indigoCameraInformation.Item3;
                SelectedIndiGoCameraCaptureMode = indigoCameraInformation.Item4;
                // Cleared only after a successful connect, so a failed attempt keeps the reconnect
                // request for the next try.
                IndigoCameraForceReconnect = false;
            }
            
            catch (COMException ex)
            {
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);

                // A message box is shown only for non-direct connects. The exception is reported
                // through the exception service either way.
                if (!directConnect)
                {
                    MessageBox.Show("Device info could not be obtained because of SyvoMex COMExceptions:" + ex.GetType().Name + "\r\n"+ ex.Message, "Error connecting indigo camera", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
            }
            catch (Exception ex)
            {
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);

                if (!directConnect)
                {
                    MessageBox.Show("Device info could not be obtained because of SyvoMex Exceptions:" + ex.GetType().Name + "\r\n" + ex.Message, "Error connecting indigo camera", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // The run commands re-query CanStartAcquisition after every attempt, successful or
            // not.
            RunAquisitionCommand.RaiseCanExecuteChanged();
            RunOneAquisitionCommand.RaiseCanExecuteChanged();
            LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Passes true when any command-line argument contains /asecamerasimulator, ignoring case,
        /// because each argument is lowercased before the test.
        /// </summary>
        public async void RunAquisitionThread()
        {
            await StartApplicationAutostart(Environment.GetCommandLineArgs().Any(x => x.ToLower().Contains("/asecamerasimulator")));
        }

        private async void ExecuteRestartApplication()
        {
            await RestartApplication();
        }

    }
}
