/*
 * Builds the camera driver object for whichever camera kind the view model has selected, restores
 * the previous camera choice when the application starts itself, and runs the configured external
 * restart action. StartApplicationAutostart reads LastUsedCameraName and LastUsedCameraSerial from
 * the settings, searches for attached cameras and selects a match, then may call
 * OnStartAquisition. CreateCameraControlInstance turns the kind flags and the Selected ids into an
 * ICameraDevice and writes the chosen camera's identity back into those same settings, so the next
 * autostart can find it. The Is*Camera flags, the Selected* ids, the Available* dictionaries and
 * IsBusy are shared view model state that all of these methods read or change. An autostart
 * failure can arm restartApplicationAfterSystemFailureTimer.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop.ASICameraDll2;
using SyvoMex.Modules.Main.CameraDrivers;
using SyvoMex.Modules.Main.Model;
using SyvoMex.Modules.Main.Model.CameraSelectors;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using BitFactory.Logging;
using System.Net.NetworkInformation;
using System.Runtime;
using SyvoMex.Modules.Main.Views;
using SyvoMex.Common.Infrastructure.Exceptions;
using System.Diagnostics.CodeAnalysis;
using SyvoMex.Common.Infrastructure.Interop.QhyCcdSdk;
using Prism.Mvvm;

namespace SyvoMex.Modules.Main.ViewModels {
    public partial class RunViewModel : BindableBase {

        /// <summary>
        /// Picks a driver by testing the camera-kind flags in a fixed order: ASCOM, raw file
        /// reader, IndiGo, SvBony, ZWO, QHY, Altair, and finally a non-null SX handle. The first
        /// true flag wins, even if several are set. The driver is built on a thread-pool thread via
        /// Task.Run, while the settings update and save run after the await. The method returns the
        /// new device, or null when the exception handler returns instead of throwing.
        /// </summary>
        private async Task<ICameraDevice> CreateCameraControlInstance(bool isAutoStart) {

            try {
                // IsBusy stays true through construction and the settings save; the finally block
                // clears it on every path, including an exception that leaves the method.
                this.IsBusy = true;
                // Assigned inside the lambda. Every branch either sets it or throws, so it is
                // non-null once Task.Run completes without an exception.
                ICameraDevice camera = null;
                await Task.Run(() => {

                    if (IsAscomCamera) {
                        this.loggingService.LogEvent($"Attempting to start acquisition from ASCOM Camera: {selectedAscomCameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                        camera = new AscomCamera(this.selectedAscomCameraName, this.eventAggregator, this.astroCalcService, this.observingConditionsService, this.settings.UseMultiCoreProcessing);
                    } else if (IsRawFileReaderCamera) {
                        this.loggingService.LogEvent($"Attempting to start Raw File Reader Camera (name '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                        camera = new RawFileReaderCamera(this.eventAggregator, this.astroCalcService, this.observingConditionsService, this.settings.UseMultiCoreProcessing, this.settings);
                    } else if (isIndiGoCamera) {
                        this.loggingService.LogEvent($"Attempting to start acquisition from an IndiGo Simulation Camera: {SelectedIndiGoCameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);

                        // An empty or whitespace capture mode throws before the IndiGo driver is
                        // built, and the catch below handles it like any other failure.
                        if (string.IsNullOrWhiteSpace(selectedIndiGoCameraCaptureMode)) {
                            throw new CriticalImagingLoopException($"An IndiGo Simulator file has not been selected!");
                        }

                        camera = new IndiGoCamera(this.indigoCamera, this.eventAggregator, this.astroCalcService, this.observingConditionsService, this.settings.UseMultiCoreProcessing, 10000, this.selectedIndiGoCameraCaptureMode);
                    } else if (IsSvBonyCamera) {

                        // -1 means no selection (StartApplicationAutostart resets to it before
                        // matching). A null dictionary and a negative id both throw.
                        if (AvailableSvBonyCameras != null && SelectedSvBonyCameraId > -1) {

                            string cameraName = string.Empty;
                            // The display name falls back to the bare id when the id is not a key
                            // of the dictionary.
                            if (AvailableSvBonyCameras.ContainsKey(SelectedSvBonyCameraId)) {
                                cameraName = AvailableSvBonyCameras[SelectedSvBonyCameraId].CameraName;
                            } else {
                                cameraName = $"Camera ID: {SelectedSvBonyCameraId}";
                            }

                            // On autostart the camera name must contain the saved name as a
                            // substring: saved "A1" accepts "A1 Pro". An id missing from the
                            // dictionary is compared by its "Camera ID: n" text instead. An empty
                            // saved name skips the check.
                            if (isAutoStart && !string.IsNullOrWhiteSpace(this.settings.LastUsedCameraName) && !cameraName.Contains(this.settings.LastUsedCameraName)) {
                                throw new ApplicationException($"Last used camera not recognized! Camera with Id {SelectedSvBonyCameraId} is found ({this.AvailableSvBonyCameras[this.SelectedSvBonyCameraId]?.ToString()}), but last recorded camera name is '{this.settings.LastUsedCameraName}");
                            }

                            this.loggingService.LogEvent($"Attempting to start acquisition from SvBony camera: Name {cameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                            // Unlike the other drivers, SvBony is also given the dictionary entry
                            // for the selected id, and it receives no multi-core setting.
                            camera = new SvBonyCamera(this.SelectedSvBonyCameraId, this.AvailableSvBonyCameras[this.selectedSvBonyCameraId], this.eventAggregator, this.astroCalcService, this.observingConditionsService);

                        } else {
                            throw new ApplicationException($"Illegal camera Id  or camera data is null! Please (re)select a camera and try again");
                        }

                    } else if (IsZwoCamera) {

                        if (AvailableZwoCameras != null && selectedZwoCameraId > -1) {

                            string cameraName = string.Empty;
                            if (AvailableZwoCameras.ContainsKey(selectedZwoCameraId)) {
                                cameraName = $"{AvailableZwoCameras[selectedZwoCameraId]?.ToString()} (ID: {selectedZwoCameraId.ToString()}";
                            } else {
                                cameraName = $"Camera ID: {selectedZwoCameraId.ToString()}";
                            }

                            // This check reads CameraName straight from the dictionary entry, not
                            // the display string built above, so the "(ID: n" text takes no part
                            // in the match.
                            if (isAutoStart && !string.IsNullOrWhiteSpace(this.settings.LastUsedCameraName) && !this.AvailableZwoCameras[selectedZwoCameraId].CameraName.Contains(this.settings.LastUsedCameraName)) {
                                throw new ApplicationException(
                                    $"Last used camera not recognized! Camera with Id {selectedZwoCameraId.ToString()} is found ({this.AvailableZwoCameras[this.selectedZwoCameraId]?.ToString()}), but last recorded camera name is '{this.settings.LastUsedCameraName}");
                            }

                            this.loggingService.LogEvent($"Attempting to start acquisition from ZWO camera: {cameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                            // The ZWO setting chooses between the 8-bit and 16-bit raw image types
                            // of the ZWO ASI SDK.
                            camera = new ZwoCamera(this.SelectedZwoCameraId, this.eventAggregator, this.astroCalcService, this.observingConditionsService, this.settings.ZwoCameraUseRaw8InstedOfRaw16 ? ASI_IMG_TYPE.ASI_IMG_RAW8 : ASI_IMG_TYPE.ASI_IMG_RAW16);
                        } else {
                            throw new ApplicationException($"Illegal camera Id  or camera data is null! Please (re)select a camera and try again");
                        }
                    } else if (IsQhyCamera) {

                        // For QHY the id is a string and also serves as the camera name. An empty
                        // or whitespace id counts as unselected.
                        if (AvailableQhyCameras != null && !string .IsNullOrWhiteSpace(SelectedQhyCameraId)) {

                            string cameraName = string.Empty;
                            if (AvailableQhyCameras.ContainsKey(SelectedQhyCameraId)) {
                                cameraName = SelectedQhyCameraId;
                            } else {
                                cameraName = $"Camera ID: {SelectedQhyCameraId}";
                            }

                            // The saved name is matched against the id string itself, so the check
                            // passes when the id contains it.
                            if (isAutoStart && !string.IsNullOrWhiteSpace(this.settings.LastUsedCameraName) && !this.SelectedQhyCameraId.Contains(this.settings.LastUsedCameraName)) {
                                throw new ApplicationException(
                                    $"Last used camera not recognized! Camera with name {SelectedQhyCameraId} is found ({this.AvailableQhyCameras[this.SelectedQhyCameraId]?.ToString()}), but last recorded camera name is '{this.settings.LastUsedCameraName}");
                            }

                            this.loggingService.LogEvent($"Attempting to start acquisition from QHY camera: {cameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                            camera = new QhyCamera(this.SelectedQhyCameraId, this.eventAggregator, this.astroCalcService, this.observingConditionsService);
                        } else {
                            throw new ApplicationException($"Illegal camera Id  or camera data is null! Please (re)select a camera and try again");
                        }
                    } else if (IsAltairCamera) {

                        // The Altair name is built only for the log line below. The id is
                        // validated only after logging, so a missing id is still logged before the
                        // throw.
                        string cameraName = "Unknown camera";
                        if (this.AvailableAltairCameras != null) {
                            if (AvailableAltairCameras.ContainsKey(selectedAltairCameraId)) {
                                cameraName = $"{AvailableAltairCameras[selectedAltairCameraId]} (ID: {selectedAltairCameraId}";
                            } else {
                                cameraName = $"Camera ID: {selectedAltairCameraId}";
                            }
                        }

                        this.loggingService.LogEvent($"Attempting to start acquisition from Altair camera: {cameraName} (last used camera '{this.settings.LastUsedCameraName}')", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);

                        if (!string.IsNullOrWhiteSpace(selectedAltairCameraId)) {
                            camera = new AltairCamera(this.selectedAltairCameraId, this.eventAggregator, this.astroCalcService, this.observingConditionsService, settings.AltairCameraOperationMode);
                        } else {
                            throw new ApplicationException($"Illegal camera Id  or camera data is null! Please (re)select a camera and try again");
                        }
                    } else if (this.selectedSxCameraHandle != null) {

                        // SX is chosen by a non-null handle rather than a kind flag. The selector
                        // looks up the serial for the same handle, and the driver gets both.
                        camera = new SxCamera(selectedSxCameraHandle.Value, this.sxCameraSelector.GetCameraSerial(selectedSxCameraHandle.Value), this.eventAggregator, this.astroCalcService, this.observingConditionsService);
                    } else {
                        // Reached when no kind flag is set and there is no SX handle either.
                        throw new ApplicationException($"Illegal camera or camera data is null! Please (re)select a camera and try again");
                    }

                    this.loggingService.LogEvent($"Camera Control1    : { camera.CameraInfo.ToString() }", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                });


                // These values are what the next autostart must match. ASCOM and IndiGo keep the
                // selected name and the raw reader gets a fixed label; these three leave
                // LastUsedCameraSerial unchanged. Every other kind stores the name and serial
                // reported by the driver. An IndiGo selection with an empty name also falls
                // through to that last branch.
                if (IsAscomCamera) {
                    this.settings.LastUsedCameraName = this.SelectedAscomCameraName;
                } else if (IsIndiGoCamera && !string.IsNullOrWhiteSpace(this.SelectedIndiGoCameraName)) {
                    this.settings.LastUsedCameraName = this.SelectedIndiGoCameraName;
                    this.settings.LastUsedCameraData = this.SelectedIndiGoCameraCaptureMode;
                } else if (IsRawFileReaderCamera) {
                    this.settings.LastUsedCameraName = "Raw File Reader Camera";
                } else {
                    this.settings.LastUsedCameraName = camera.CameraInfo.CameraName;
                    // A blank serial is stored as null, which StartApplicationAutostart treats as
                    // accepting any serial.
                    this.settings.LastUsedCameraSerial = string.IsNullOrWhiteSpace(camera.CameraInfo.SerialNumber) ? null : camera.CameraInfo.SerialNumber;
                }
                // The device is returned only after this save. If saving throws, the same catch
                // handles it and the created device is not returned.
                await this.settingsService.SaveSettingsAsync(this.settings, true);

                return camera;
            } catch (Exception exc) {
                // Only autostart failures produce the critical log entry and the restart; a manual
                // failure goes straight to the exception handler.
                if (isAutoStart) {

                    this.eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>($"System failure - unable to capture from last used camera '{this.settings.LastUsedCameraName}'! Message: { exc.Message }", MessageOrigin.General, LogSeverity.Critical));

                    // Example: a setting of 30 seconds gives a due time of 30000 ms with an
                    // infinite period, so the timer fires once. The restart is armed only when the
                    // setting compares equal to true.
                    if (this.settings.RestartApplicationAfterRestartSystemFails == true) {
                        // 1) start the timer to take us back to the start
                        this.restartApplicationAfterSystemFailureTimer.Change(this.settings.RestartApplicationAfterRestartSystemFailsSeconds * 1000, Timeout.Infinite);
                    }
                }

                // The lines after this call, which disarm the timer and return null, run only if
                // the handler returns instead of throwing.
                exceptionHandlingService.HandleException(exc, ExceptionHandlingPolicy.HandlerShouldRethrowException, MessageOrigin.General);

                // disable the timer
                this.restartApplicationAfterSystemFailureTimer.Change(Timeout.Infinite, Timeout.Infinite);
            } finally {
                this.IsBusy = false;
            }

            return null;
        }

        // CreateCameraControlInstance reports a failure and hands it on, so that a restart armed for an
        // auto-start stands; its callers go on without a camera.
        private async Task<ICameraDevice> CreateCamera(bool isAutoStart) {
            try {
                return await CreateCameraControlInstance(isAutoStart);
            } catch (Exception) {
                // Everything CreateCameraControlInstance lets out becomes null here, so callers
                // only need to test the result for null.
                return null;
            }
        }

        /// <summary>
        /// Restores the last camera choice for the active camera kind. For searchable kinds, the
        /// selection is cleared, the search runs, and the selection is cleared again. A camera is
        /// then selected only by matching the saved name, so nothing the search leaves selected
        /// survives. Acquisition starts afterwards only if startSystem is true.
        /// </summary>
        private async Task StartApplicationAutostart(bool startSystem) {
            if (IsAscomCamera) {
                SelectedAscomCameraName = settings.LastUsedCameraName;
            } else if (IsZwoCamera) {
                loggingService.LogEvent($"Searching for ZWO cameras ...", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                this.SelectedZwoCameraId = -1;
                await this.SearchForZwoCameras(true);
                // Cleared again so that, when no camera matches, the id stays -1;
                // CanStartAcquisition needs an id of at least 0 to allow a start.
                this.SelectedZwoCameraId = -1;
                // Every entry is checked with no break, so when several cameras match, the last
                // one enumerated wins. Example: with no saved serial, cameras "A1 Pro" and "A1"
                // both contain "A1", and the later entry is selected. A saved serial restricts the
                // match to the camera with exactly that serial.
                foreach (var availableCamera in availableZwoCameras) {
                    loggingService.LogEvent($"Camera {availableCamera.Key.ToString()} '{availableCamera.Value?.ToString()}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                    if (!string.IsNullOrWhiteSpace(settings.LastUsedCameraName) && availableCamera.Value.CameraName.Contains(this.settings.LastUsedCameraName)) {
                        if (string.IsNullOrWhiteSpace(this.settings.LastUsedCameraSerial) || availableCamera.Value.Serial == this.settings.LastUsedCameraSerial) {
                            this.SelectedZwoCameraId = availableCamera.Key;
                            loggingService.LogEvent($"Selecting camera matching last used camera, ID {availableCamera.Key.ToString()}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                        }
                    }
                }
            } else if (IsSvBonyCamera) {
                loggingService.LogEvent($"Searching for SvBony cameras ...", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                this.SelectedSvBonyCameraId = -1;
                await this.SearchForSvBonyCameras(true);
                this.SelectedSvBonyCameraId = -1;
                // Same rule as for ZWO: the name must contain the saved name, the serial must
                // match when one is saved, and the last match wins.
                foreach (var availableCamera in availableSvBonyCameras) {
                    loggingService.LogEvent($"Camera {availableCamera.Key.ToString()} '{availableCamera.Value?.ToString()}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                    if (!string.IsNullOrWhiteSpace(settings.LastUsedCameraName) && availableCamera.Value.CameraName.Contains(this.settings.LastUsedCameraName)) {
                        if (string.IsNullOrWhiteSpace(this.settings.LastUsedCameraSerial) || availableCamera.Value.Serial == this.settings.LastUsedCameraSerial) {
                            this.SelectedSvBonyCameraId = availableCamera.Key;
                            loggingService.LogEvent($"Selecting camera matching last used camera, ID {availableCamera.Key.ToString()}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                        }
                    }
                }
            } else if (IsQhyCamera) {
                loggingService.LogEvent($"Searching for QHY cameras ...", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                this.SelectedQhyCameraId = string.Empty;
                await this.SearchForQhyCameras(true);
                // An empty string is the QHY "no selection" value, which the whitespace test in
                // CreateCameraControlInstance rejects.
                this.SelectedQhyCameraId = string.Empty;
                // Same rule as for ZWO: the name must contain the saved name, the serial must
                // match when one is saved, and the last match wins.
                foreach (var availableCamera in availableQhyCameras) {
                    loggingService.LogEvent($"Camera {availableCamera.Key} '{availableCamera.Value?.ToString()}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                    if (!string.IsNullOrWhiteSpace(settings.LastUsedCameraName) && availableCamera.Value.CameraName.Contains(this.settings.LastUsedCameraName)) {
                        if (string.IsNullOrWhiteSpace(this.settings.LastUsedCameraSerial) || availableCamera.Value.Serial == this.settings.LastUsedCameraSerial) {
                            this.SelectedQhyCameraId = availableCamera.Key;
                            loggingService.LogEvent($"Selecting camera matching last used camera, ID {availableCamera.Key}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Info);
                        }
                    }
                }
            } else if (IsAltairCamera) {
                this.SelectedAltairCameraId = null;
                await this.SearchForAltairCameras(true);
                // null is the Altair "no selection" value, so CreateCameraControlInstance throws
                // if no entry matches below.
                this.SelectedAltairCameraId = null;
                foreach (var entry in this.AvailableAltairCameras) {
                    if (!String.IsNullOrWhiteSpace(settings.LastUsedCameraName)) {
                        // Altair and SX dictionaries hold plain strings and are matched by prefix,
                        // without any serial. A saved "Cam X" selects an entry whose text begins
                        // with "Cam X", and the last such entry wins.
                        if (entry.Value.StartsWith(settings.LastUsedCameraName)) {
                            this.SelectedAltairCameraId = entry.Key;
                        }
                    }
                }

            } else if (IsSxCamera) {
                this.SelectedSxCameraHandle = null;
                await this.SearchForSxCameras(true);
                // A null handle leaves SX unselected; CreateCameraControlInstance then throws
                // unless another kind flag is set.
                this.SelectedSxCameraHandle = null;
                foreach (var entry in this.availableSxCameras) {
                    if (!string.IsNullOrWhiteSpace(settings.LastUsedCameraName)) {
                        if (entry.Value.StartsWith(settings.LastUsedCameraName)) {
                            this.SelectedSxCameraHandle = entry.Key;
                        }
                    }
                }
            } else if (isIndiGoCamera) {
                // IndiGo restores only the name here. SelectIndiGoCamera runs only when
                // startSystem is set.
                this.SelectedIndiGoCameraName = settings.LastUsedCameraName;

                if (startSystem) {
                    await this.SelectIndiGoCamera(true);
                }
            }

            // Without startSystem, the restored selection is left in place and no acquisition
            // starts.
            if (startSystem) {
                OnStartAquisition(true);
            }
        }

        /// <summary>
        /// Waits the configured delay, then launches the configured external program with its
        /// configured arguments.
        /// </summary>
        private async Task ExecuteRestartAction(CancellationToken token) {
            // Zero or negative skips the delay and leaves IsBusy untouched; a value of 15 waits
            // 15000 ms. If the token is cancelled, the delay throws, IsBusy is cleared and the
            // exception passes to the caller, so nothing is launched.
            if (this.settings.SystemOrApplicationRestartActionWaitIntervalSeconds > 0) {
                this.IsBusy = true;
                try {
                    await Task.Delay(this.settings.SystemOrApplicationRestartActionWaitIntervalSeconds * 1000, token);
                } catch {
                    this.IsBusy = false;
                    throw;
                }
            }

            // start the external process
            if (!string.IsNullOrEmpty(this.settings.SystemOrApplicationRestartAction)) {
                try {
                    // If the launch fails, the error is logged and IsBusy is cleared. After a
                    // successful launch, IsBusy keeps the value the wait gave it.
                    this.externalProcessService.LaunchProcess(new ProcessStartInfo(this.settings.SystemOrApplicationRestartAction, this.settings.SystemOrApplicationRestartActionArguments));
                } catch (Exception exc) {
                    this.IsBusy = false;
                    this.loggingService.LogEvent($"Unable to launch restart action '{this.settings.SystemOrApplicationRestartAction}': {exc.Message}", MessageOrigin.General, BitFactory.Logging.LogSeverity.Error);
                }
            }
        }

    }
}
