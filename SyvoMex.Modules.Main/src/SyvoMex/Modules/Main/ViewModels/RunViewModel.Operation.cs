/*
 * Drives the scheduled acquisition run and what happens after it fails, and builds text summaries
 * of the settings for display. OnStartAquisition gets a camera, hands it to the acquisition runner
 * until the run ends, and releases it. It then chooses a recovery step from flags set by the
 * exception handlers: operationStoppedDueToUnknownExceptions,
 * systemHasBeenRestartedDueToExceptions (cleared whenever a new image is created), and the
 * one-shot timer that restarts the application. SetSystemOperationMessage rebuilds
 * SystemOperationMessage from the settings and is rerun when the sun-based acquisition window
 * changes. The remaining handlers show dialogs, cancel a pending restart, or abort acquisition on
 * shutdown.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SyvoMex.Modules.Main.ViewModels
{
    public partial class RunViewModel : BindableBase
    {
        /// <summary>
        /// Appends one line per active setting, indented with tabs, and stores the result in
        /// SystemOperationMessage.
        /// </summary>
        private void SetSystemOperationMessage()
        {
            var stringBuilder = new System.Text.StringBuilder();
            // The reported size is 8 plus the main window font size plus the constant offset.
            var fontSize = 8 + Application.Current.MainWindow.FontSize + GlobalConstants.FontSizeDecrease;

            stringBuilder.Append("GUI Font Size: " + fontSize);

            stringBuilder.Append($"\nSummary of current Run Mode under '{settings.ContinuousAcquisitionMode}'");

            switch (settings.ContinuousAcquisitionMode)
            {
                case ContinuousAcquisitionMode.NoAcquisitions:
                    stringBuilder.Append($"\n\tNo instructions available as this CPU-saving Run Mode has been selected.");
                    break;

                case ContinuousAcquisitionMode.FixedTimes:
                    // Settings hold minutes since midnight, added to today's date and shown as
                    // short time; for example, 1290 minutes shows as 21:30 in a 24-hour culture.
                    stringBuilder.Append($"\n\tRun Type: Fixed time between {DateTime.Now.Date.AddMinutes(settings.FixedTimeAquisitionStartMinutes).ToString("t")} and {DateTime.Now.Date.AddMinutes(settings.FixedTimeAquisitionEndMinutes).ToString("t")}");
                    break;

                case ContinuousAcquisitionMode.NightTime:
                    // Stays null until OnAcquisitionStartStopTimeChanged has run, so until then
                    // only the offsets are shown.
                    if (currentAcquisitionStopStartTimes != null)
                    {
                        // Positive offsets get an explicit "+", negative ones already carry "-",
                        // and zero shows as 0; for example, start 30 and end -15 give "(+30 / -15
                        // minutes)".
                        stringBuilder.Append($"\n\tRun Type: Sun Times (" +
                            $"{(settings.NightTimeAquisitionStartMinutes > 0 ? "+" : "")}{settings.NightTimeAquisitionStartMinutes} / " + 
                            $"{settings.NightTimeAquisitionEndMinutes} minutes). " + 
                            $"Currently Operating Between {currentAcquisitionStopStartTimes.AcquisitionStartTime.ToString("t")} and {currentAcquisitionStopStartTimes.AcquisitionEndTime.ToString("t")}.");
                    }
                    else
                    {
                        stringBuilder.Append($"\n\tRun Type: Sun Times " +
                            $"({(settings.NightTimeAquisitionStartMinutes > 0 ? "+" : "")}{settings.NightTimeAquisitionStartMinutes} / {settings.NightTimeAquisitionEndMinutes} minutes)");
                    }

                    break;
                case ContinuousAcquisitionMode.Continuous:
                    stringBuilder.Append($"\n\tRun Type: Always On");
                    break;

                default:
                    break;
            }

            // With NoAcquisitions, the capture-related lines are skipped and only the processing,
            // detection, folder and web server lines follow.
            if (settings.ContinuousAcquisitionMode != ContinuousAcquisitionMode.NoAcquisitions)
            {
                // Equal start and end minutes mean there is no pause window.
                if (settings.AcquisitionPauseStartMinutes != settings.AcquisitionPauseEndMinutes)
                {
                    stringBuilder.Append($"\n\tDo Not Save Images and Pause between {DateTime.Now.Date.AddMinutes(settings.AcquisitionPauseStartMinutes).ToString("t")} and {DateTime.Now.Date.AddMinutes(settings.AcquisitionPauseEndMinutes).ToString("t")}");
                }

                if (settings.DoNotSaveImages)
                {
                    stringBuilder.Append($"\n\tDo Not Save Images Enabled: Only for Latest Images, Processing, or Detection purposes");
                }

                switch (settings.ExposureMode)
                {
                    case ExposureMode.FixedTime:
                        stringBuilder.Append($"\n\tFixed Exposure ({settings.ExposureTimeMilliseconds} ms)");
                        break;

                    case ExposureMode.MedianTracker:
                        stringBuilder.Append($"\n\tAuto Exposure With Target Median Value of {settings.AutoExposureMedianTarget} (Between {settings.AutoExposureTimeMinValueMilliseconds}ms and {settings.AutoExposureTimeMaxValueMilliseconds} ms)");
                        break;

                    default:
                        break;
                }

                // When the pause is zero or negative, no interval line is written.
                if (settings.PauseBetweenAquisitionsMilliseconds > 0)
                {
                    if (settings.FixedIntervalMode)
                    {
                        stringBuilder.Append($"\n\tFixed Image Interval (ignoring Exposure) with gap between captures ({settings.PauseBetweenAquisitionsMilliseconds} ms)");
                    }
                    else
                    {
                        stringBuilder.Append($"\n\tVariable Image Interval (using Exposure) with gap of {settings.PauseBetweenAquisitionsMilliseconds}ms between captures");
                    }
                }

                if (settings.LatestImageSettingsEntities != null && settings.LatestImageSettingsEntities.Count > 0)
                {
                    stringBuilder.Append($"\n\tLatest Images Created Every {settings.LatestImageProcessingFrequencySeconds} seconds.");

                    if (settings.LatestImageRunContinuous)
                    {
                        stringBuilder.Append($"\n\t\tRuns Continuously to Latest Images Folders");
                    }
                    else
                    {
                        stringBuilder.Append($"\n\t\tJust Once at the Start of the Timing Window to Latest Images Folders");
                    }
                }
            }

            if (settings.RunProcessing)
            {
                stringBuilder.Append($"\n\tWill Run Processing");

                if (settings.ImageProcessingOutputCreateVideo)
                {
                    stringBuilder.Append($" Which Will Create a Video");
                }
            }

            if (settings.RunDetection)
            {
                if (settings.PreventMeteorDetectionForDaytimeImages)
                {
                    stringBuilder.Append($"\n\tWill Run Detection (Between {(settings.MeteorDetectionSunsetOffsetMinutes > 0 ? "+" : "")}{settings.MeteorDetectionSunsetOffsetMinutes} / {settings.MeteorDetectionSunriseOffsetMinutes} minutes)");
                }
                else
                {
                    stringBuilder.Append($"\n\tWill Run Detection At All Times");
                }
            }

            if (settings.KeepOriginalFiles)
            {
                stringBuilder.Append($"\n\tSaving Original Files");
            }

            if (settings.ManageOriginalsFolder || settings.ManageDetectionFolder || settings.ManageProcessingFolder)
            {
                List<string> folderSummaries = new List<string>();

                if (settings.ManageOriginalsFolder)
                {
                    folderSummaries.Add($"Managing Originals Folder (Using {settings.OriginalsFolderManagementStrategy})");
                }

                if (settings.ManageDetectionFolder)
                {
                    folderSummaries.Add($"Managing Detection Folder (Using {settings.DetectionFolderManagementStrategy})");
                }

                if (settings.ManageProcessingFolder)
                {
                    folderSummaries.Add($"Managing Processing Folder (Using {settings.ProcessingFolderManagementStrategy})");
                }

                // The enclosing condition guarantees at least one entry, which Aggregate needs
                // because no seed is given. Entries are joined with Environment.NewLine.
                stringBuilder.Append($"\n\tFolder Management: {folderSummaries.Aggregate((total, part) => total + Environment.NewLine + part)}");
            }

            if (settings.WebServerEnable)
            {
                // This only writes text; nothing here starts the server.
                stringBuilder.Append($"\n\tWill Run Built-In Web Server (http://+:{settings.WebServerPort}/)");
            }
            else
            {
                stringBuilder.Append($"\n\tWill Not Run Built-in Web server");
            }

            stringBuilder.Append($"\n");

            SystemOperationMessage = stringBuilder.ToString();
        }

        /// <summary>
        /// Shows every configured output directory in one dialog; the latest image directories are
        /// joined with commas, or shown as "None" when there are none.
        /// </summary>
        private void OnShowFoldersInUse()
        {
            string latestImagesFolders = "None";

            if (settings.LatestImageSettingsEntities != null && settings.LatestImageSettingsEntities.Count > 0)
            {
                latestImagesFolders = string.Join(",", settings.LatestImageSettingsEntities.Select(x => x.LatestImageSaveDirectory).ToList());
            }

            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine("Acquisition Save Directory: " + settings.AcquisitionFileDirectory);
            stringBuilder.AppendLine("Latest Images Save Directories: " + latestImagesFolders);
            stringBuilder.AppendLine("Processing Output Directory: " + settings.ProcessingOutputFolderPath);
            stringBuilder.AppendLine("Detection Output Directory: " + settings.DetectionOutputFolder);
            stringBuilder.AppendLine("Original Files Kept Directory: " + settings.OriginalFilesKeepFolder);
            stringBuilder.AppendLine("Logging Output Directory: " + settings.LoggingDirectory);

            Xceed.Wpf.Toolkit.MessageBox.Show(stringBuilder.ToString(), "Current Folder Settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Stores the new window so that the NightTime line shows the current start and end times.
        /// </summary>
        private void OnAcquisitionStartStopTimeChanged(AcquisitionStopStartTimes stopStartDateTimes)
        {
            this.currentAcquisitionStopStartTimes = stopStartDateTimes;
            SetSystemOperationMessage();
        }

        /// <summary>
        /// Treats repeated over-long exposures as a camera failure. It records the reason,
        /// announces a restart, marks the run as stopped by failure, stops the runner and cancels
        /// the shared token, so the post-run logic in OnStartAquisition sees the flag.
        /// </summary>
        private void OnExposureTimeExceededEvent(int obj)
        {
            lastException = "Exposure times longer than the maximum allowed have occurred multiple times. This indicates that the camera may have locked up.";

            eventAggregator.GetEvent<ApplicationRestartingEvent>().Publish("System/Camera Failure");

            operationStoppedDueToUnknownExceptions = true;

            aquisitionRunner.StopAcquisition();
            // Null-conditional because no run may have created a token source yet.
            cancellationTokenSource?.Cancel();

            // Arms the timer as a one-shot: the infinite period stops repeats, and for example 60
            // seconds gives a 60000 ms due time.
            if (settings.RestartApplicationAfterRestartSystemFails)
            {
                // Wait the number of seconds requested then restart the application.
                restartApplicationAfterSystemFailureTimer.Change(settings.RestartApplicationAfterRestartSystemFailsSeconds * 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Always records the exception text. A CriticalImagingLoopException neither sets the
        /// failure flag nor arms the restart timer.
        /// </summary>
        private void OnOperationStopDueException(Exception exception)
        {
            lastException = $"An Exception of type {exception.GetType()} occurred with the following message:{Environment.NewLine}{exception}";

            if (exception is CriticalImagingLoopException == false)
            {
                operationStoppedDueToUnknownExceptions = true;

                if (settings.RestartApplicationAfterRestartSystemFails)
                {
                    // Wait the number of seconds requested then restart the application.
                    restartApplicationAfterSystemFailureTimer.Change(settings.RestartApplicationAfterRestartSystemFailsSeconds * 1000, Timeout.Infinite);
                }
            }
        }

        // User Defined Recovery Action.
        private void ExecuteFailedRecoveryAction()
        {
            // Starts the configured program with its arguments. A launch failure is logged and
            // clears IsBusy instead of being thrown.
            if (!string.IsNullOrEmpty(settings.FailedRecoveryAction))
            {
                try
                {
                    externalProcessService.LaunchProcess(new ProcessStartInfo(settings.FailedRecoveryAction, settings.FailedRecoveryActionArguments));
                }
                catch (Exception exc)
                {
                    this.IsBusy = false;
                    loggingService.LogEvent($"Unable to launch failed recovery action '{settings.FailedRecoveryAction}': {exc.Message}", MessageOrigin.General, LogSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Does nothing when no restart token source exists.
        /// </summary>
        private void OnCancelRestart()
        {
            restartApplicationCancellationTokenSource?.Cancel();
        }

        private void OnShowCameraInfo()
        {
            Xceed.Wpf.Toolkit.MessageBox.Show(string.IsNullOrWhiteSpace(lastUsedCameraInfo) ? "None" : lastUsedCameraInfo, "Camera Information");
        }

        /// <summary>
        /// Clearing this flag makes the next failure count as a first failure, so it again tries
        /// AttemptRecoveryFromSystemFailure instead of escalating.
        /// </summary>
        private void OnNewImageCreated(ImageEntity image)
        {
            systemHasBeenRestartedDueToExceptions = false;
        }

        /// <summary>
        /// Aborts only when an acquisition is in progress; otherwise nothing is logged.
        /// </summary>
        private void OnSystemShutdown(string shutdownReason)
        {
            if (this.AquisitionInProgress)
            {
                loggingService.LogEvent("Performing application shutdown activity due to:" + shutdownReason, MessageOrigin.General, LogSeverity.Status);
                this.OnAbortAquisition();
            }
        }

        /// <summary>
        /// Main run entry point; isAutoStart goes to both CreateCamera and the runner.
        /// </summary>
        private async void OnStartAquisition(bool isAutoStart)
        {
            this.SystemIsRunning = true;
            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Preparing, 0));

            using (var camera = await CreateCamera(isAutoStart))
            {
                if (camera != null)
                {
                    lastUsedCameraInfo = camera.CameraInfo.ToString();
                    // Once a camera is obtained, any pending application restart timer is
                    // disarmed.
                    restartApplicationAfterSystemFailureTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    cancellationTokenSource = new CancellationTokenSource();

                    // Waits for the whole run to end. Images are saved unless DoNotSaveImages is
                    // set.
                    await aquisitionRunner.RunAcquisitionAsync(settings, camera, cancellationTokenSource.Token, !settings.DoNotSaveImages, isAutoStart);

                    await DisposeCamera(camera);

                    eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Camera released; processing operation queue completed", MessageOrigin.General, LogSeverity.Status));
                    loggingService.LogEvent("Camera released; processing operation queue completed", MessageOrigin.General, LogSeverity.Status);
                }
            }

            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
            eventAggregator.GetEvent<OperationStatusChangedEvent>().Publish(new Tuple<OperationStatus, string>(OperationStatus.Stopped, string.Empty));

            // Cleared before the recovery decision, so a recovery that starts a new run can set it
            // again.
            this.SystemIsRunning = false;

            // Escalation after a failed run. If a restart was already attempted and application
            // restart is enabled, the application restarts. If a restart was attempted without
            // that setting, the failure is logged as critical and the failed recovery action runs.
            // A first failure tries recovery only when RestartSystemAfterExceptions is set;
            // otherwise nothing further happens.
            if (operationStoppedDueToUnknownExceptions)
            {
                if (systemHasBeenRestartedDueToExceptions && settings.RestartApplicationAfterRestartSystemFails)
                {
                    // A restart has already been attempted, so restart the application.
                    await RestartApplication();
                }
                else if (systemHasBeenRestartedDueToExceptions)
                {
                    // A restart has already been attempted and no application restart is configured. Execute any failed action provided.
                    loggingService.LogEvent("There has already been an attempt to recover operation following exceptions and the camera. Please address: " + lastException, MessageOrigin.General, LogSeverity.Critical);
                    ExecuteFailedRecoveryAction();
                }
                else if (settings.RestartSystemAfterExceptions)
                {
                    // There has not been an attempted restart, try to recover operations.
                    operationStoppedDueToUnknownExceptions = false;
                    // The flag is cleared before this call so that the recovery attempt starts
                    // without it set.
                    await AttemptRecoveryFromSystemFailure();

                    this.eventAggregator.GetEvent<ApplicationRestartingEvent>().Publish(string.Empty);
                }
            }
        }

        /// <summary>
        /// Aborts any running exposure but does not dispose the camera; the caller's using block
        /// does that. IsBusy is true during the abort. Errors are logged and swallowed, so the
        /// caller still goes on to publish Idle.
        /// </summary>
        private async Task DisposeCamera(ICameraDevice camera)
        {
            try
            {
                this.IsBusy = true;
                await camera.AbortExposure();
            }
            catch (Exception e)
            {
                exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General, null);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private void LaunchStatusWebpage()
        {
            // Opens the status page on this machine at the configured web server port through the
            // external process service.
            ProcessStartInfo p = new ProcessStartInfo("http://localhost:" + settings.WebServerPort.ToString());
            externalProcessService.LaunchProcess(p);
        }
    }
}
