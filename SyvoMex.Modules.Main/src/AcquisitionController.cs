/*
 * Runs camera image acquisition, either as a continuous loop (RunAcquisitionAsync) or as a single
 * exposure (ExposeImageAsync), and passes each captured image through one shared processing and
 * saving pipeline (CreateAndSaveImageToFile). A continuous run first validates the settings and
 * preloads the dark frame, bad pixel map and image mask in CheckAndReportInitialSettings, which is
 * also where _settingsEntity gets set. Each loop pass then decides from the time windows whether
 * acquisition is due, publishes the operation status, drives the cooler, captures with the
 * exposure from ExposureCalculator, and waits out the configured pause. Event subscriptions keep
 * the operation status, observing conditions and trigger-service values in fields that the loop
 * reads. StopAcquisition and fatal errors end the loop through a shared volatile flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Main.Model;
using SyvoMex.Modules.Processing.ImageProcesses;
using BitFactory.Logging;
using Microsoft.Practices.Unity;
using Prism.Events;

class AcquisitionController
{
  #region variables

  private readonly IAstroCalcService _astroCalcService;
  private readonly IImageProcessingService _imageProcessingService;
  private readonly IExceptionHandlingService _exceptionHandlingService;
  private readonly ISettingsService _settingsService;
  private readonly IBadPixelMapService _badPixelMapService;
  private readonly IEventAggregator _eventAggregator;
  private readonly IFitsService _fitsService;
  private readonly LatestImageDistributer _latestImageDistributer;
  /// <summary>
  /// Assigned only when CheckAndReportInitialSettings finds the settings valid. The loop, the
  /// time-window helpers and CheckForAcquisition all read it, so it must be set before they run.
  /// </summary>
  private SettingsEntity _settingsEntity;
  /// <summary>
  /// Volatile because StopAcquisition can set it from another thread. The loop also sets it itself
  /// for fatal errors, an unknown acquisition mode or an undeterminable night window. It is read
  /// after every loop pass and before the idle wait.
  /// </summary>
  private volatile bool _stopIssuedFlag;
  /// <summary>
  /// Dark frame loaded once at the start of a continuous run and subtracted from every saved loop
  /// image. ExposeImageAsync loads its own copy per call and does not touch this field.
  /// </summary>
  private ImageEntity _preDarkImageEntity;
  /// <summary>
  /// Counts consecutive failed loop passes. Any pass that completes resets it to zero, so only an
  /// unbroken run of failures can reach MaxContinuousExceptionCount.
  /// </summary>
  private int _exceptionCountWithinOperation;
  /// <summary>
  /// Mirror of the last OperationStatusChangedEvent, including the ones this class publishes
  /// itself. The loop compares against it so that it publishes a status only when it changes.
  /// </summary>
  private OperationStatus _currenOperationStatus;
  /// <summary>
  /// Latest observing conditions. Only the outside temperature is used, by the cooling suspend rule
  /// and by offset cooling.
  /// </summary>
  private ObservingConditionsEntity _currentObservingConditionsEntity;
  /// <summary>
  /// Suffix for the start log message: the four-part assembly version, the process bitness and the
  /// in-use settings file name, separated by slashes.
  /// </summary>
  private string _acquisitionLogString;
  /// <summary>
  /// Mask attached to each captured image. It is null when neither a mask image nor a circular mask
  /// is configured. Both the continuous loop and single exposures overwrite it.
  /// </summary>
  private ImageMaskEntity _imageMaskEntity;
  private GainCalculator _gainCalculator;
  /// <summary>
  /// Private copy of the trigger service values. It is attached as AdditionalData to every image
  /// captured after the update.
  /// </summary>
  private Dictionary<string,string> _triggerServiceExtractedValues;

  #endregion

  /// <summary>
  /// Builds the gain calculator and the latest-image distributer from the injected services. The
  /// three subscriptions use ThreadOption.UIThread, so the fields they write are updated on the UI
  /// thread and the acquisition code reads them between its awaits.
  /// </summary>
  internal AcquisitionController(IEventAggregator eventAggregator, IFitsService fitsService, IAstroCalcService astroCalcService,
                                 IImageProcessingService imageProcessingService, IExceptionHandlingService exceptionHandlingService,
                                 IFtpService ftpService, ISettingsService settingsService, IUnityContainer unityContainer,
                                 IBadPixelMapService badPixelMapService)
  {
    _exceptionHandlingService = exceptionHandlingService;
    _settingsService = settingsService;
    _badPixelMapService = badPixelMapService;
    _eventAggregator = eventAggregator;
    _fitsService = fitsService;
    _astroCalcService = astroCalcService;
    _imageProcessingService = imageProcessingService;
    _gainCalculator = new GainCalculator(astroCalcService);
    _latestImageDistributer = new LatestImageDistributer(_eventAggregator, _settingsService, _imageProcessingService,
                                                         ftpService, exceptionHandlingService, astroCalcService);
    // The string is computed once per controller. Every start log of a continuous run repeats the
    // same text.
    _acquisitionLogString = Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + @" / " + (Environment.Is64BitProcess ? @"64bit" : @"32bit") + @" / " + GlobalConstants.InUseSettingsFileName;
    _eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(OperationStatusUpdated, ThreadOption.UIThread);
    _eventAggregator.GetEvent<ObservingConditionsUpdatedEvent>().Subscribe(ObservingConditionsUpdated, ThreadOption.UIThread);
    _eventAggregator.GetEvent<TriggerServiceExtractedValuesUpdatedEvent>().Subscribe(TriggerServiceExtractedValuesUpdated, ThreadOption.UIThread);
  }

  /// <summary>
  /// Only raises the flag. A continuous run notices it after the current capture and pause, or
  /// before the idle wait, so stopping is not immediate unless the cancellation token is also
  /// triggered.
  /// </summary>
  public void StopAcquisition()
  {
    _stopIssuedFlag = true;
  }

  /// <summary>
  /// start camera acquisition of images for continuous mode
  /// </summary>
  /// <param name="settings">settings collection</param>
  internal async Task RunAcquisitionAsync(SettingsEntity settings, ICameraDevice camera, CancellationToken cancellationToken, bool processingActive, bool isAutoStart)
  {
    #region exception timer object

    // Created with only a callback, so it has no due time and cannot fire until Change arms it
    // before a capture. It acts as a one-shot watchdog that publishes ExposureTimeExceededEvent
    // when a capture runs too long.
    Timer exceptionTimer = new Timer(OnExposureTimeExceeded);

    #endregion

    try
    {
      #region initial setting checks

      // Reset before validation, so a stop requested for an earlier run does not end this one on
      // its first pass.
      _stopIssuedFlag = false; //reset stop flag
      // On failed validation the method publishes Idle and returns before the camera is touched.
      // It also skips the cooler shutdown and timer disposal at the end.
      if (!await CheckAndReportInitialSettings(settings, camera, isAutoStart))
      {
        _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
        return;
      }

      // Used only in the start log. The actual exposure comes from exposureCalculationResult.
      double baseExposureTimeSeconds = _settingsEntity.ExposureTimeMilliseconds / 1000d;
      // Camera and distributer receive the settings before the calculator produces the first
      // exposure parameters. Later parameters are recomputed after each captured image.
      await camera.ApplySettings(settings);
      await _latestImageDistributer.UpdateSettings(_settingsEntity);
      ExposureCalculator exposureCalculator = new ExposureCalculator(_settingsEntity, _eventAggregator, _settingsService, _astroCalcService);
      ExposureCalculationResult exposureCalculationResult = exposureCalculator.GetExposureParameters();

      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Starting image acqisition (Continuous Mode: " + _settingsEntity.ContinuousAcquisitionMode + @", Base exposure time sec.: " + baseExposureTimeSeconds + @", Exposure Mode: " + _settingsEntity.ExposureMode + @", Camera: " + camera.CameraInfo.CameraName + @") " + _acquisitionLogString, MessageOrigin.Acquisition, LogSeverity.Status));

      #endregion

      #region acquisition loop

      // When true, the next capture only feeds the exposure calculator and is neither processed
      // nor saved. It is set when a long pause is split up to use the idle time.
      bool isExposureTimeOnlyCapture = false;
      // Milliseconds already spent since the last regular capture. It is subtracted from the next
      // pause so that exposure-only captures and short sleeps do not stretch the interval. It is
      // cleared at the top of each pass unless an exposure-only capture follows.
      int offsetWaitTime = 0;

      while (true)
      {
        try
        {
          //***** check contiuous acquisition mode and prepare acquisition ***

          if (!isExposureTimeOnlyCapture)
            offsetWaitTime = 0;
          // Evaluated each pass. It may also set the stop flag for an unknown mode or an
          // undeterminable night window, and publishes the start and stop times for the GUI.
          bool acquisitionRequired = CheckForAcquisition();
          string operationStatusReason = "";
          // The three branches map the pair (acquisition due, latest image continuous) to Running,
          // RunningLatestImageAcquisitionOnly or RunningAcquisitionIdle. The reason string is
          // always empty here.
          if (acquisitionRequired && _currenOperationStatus != OperationStatus.Running)
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Publish(new Tuple<OperationStatus, string>(OperationStatus.Running, operationStatusReason));
          else if (!acquisitionRequired && _settingsEntity.LatestImageRunContinuous && 
                   _currenOperationStatus != OperationStatus.RunningLatestImageAcquisitionOnly)
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Publish(
                new Tuple<OperationStatus, string>(
                    OperationStatus.RunningLatestImageAcquisitionOnly, operationStatusReason));
          else if (!acquisitionRequired && !_settingsEntity.LatestImageRunContinuous &&
                   _currenOperationStatus != OperationStatus.RunningAcquisitionIdle)
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Publish(
                new Tuple<OperationStatus, string>(
                    OperationStatus.RunningAcquisitionIdle, operationStatusReason));

          //***** check if acquisition loop should continue (latest image should always be calculated in Idle)
          bool fullAcquisitionRequired = 
              ((acquisitionRequired || _settingsEntity.LatestImageRunContinuous) &&
               _settingsEntity.ContinuousAcquisitionMode != ContinuousAcquisitionMode.NoAcquisitions);
          //prevent dead lock when continuous acquisition is turned off
          await Task.Delay(5);

          #region camera cooling

          // Cooling is re-evaluated on every pass, idle passes included, so the cooler follows
          // changes in the acquisition window and in the outside temperature.
          if (_settingsEntity.CoolingActivationMode == CoolingActivationMode.NoCooling)
          {
            _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(null, ResourceStore.LookupString(50381)));
          }
          else
          {
            // CoolWhenAcquiring follows the acquisition window and CoolWhenRunning keeps the
            // cooler on. Any other mode leaves the value null, which is reported as a message
            // without calling the camera.
            bool? coolerActivation = null;
            switch (_settingsEntity.CoolingActivationMode)
            {
              case CoolingActivationMode.CoolWhenAcquiring:
                coolerActivation = acquisitionRequired;
                break;
              case CoolingActivationMode.CoolWhenRunning:
                coolerActivation = true;
                break;
            }

            if (!coolerActivation.HasValue)
            {
              _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(null, ResourceStore.LookupString(50405)));
            }
            else
            {
              double? outsideTemperature = null;
              if (_currentObservingConditionsEntity != null && _currentObservingConditionsEntity.Temperature.HasValue)
                outsideTemperature = _currentObservingConditionsEntity.Temperature.Value;

              string coolingMessage = string.Empty;
              // Suspend rule: if the outside temperature is below CoolingSuspendTemperatureTarget,
              // or no outside temperature is known, the cooler is switched off and a message
              // replaces the cooler state. Example: target 5 and outside 3.2 give off.
              if (coolerActivation.Value && _settingsEntity.CoolingSuspendIfOutsideTemperatureBelowTarget)
              {
                if (outsideTemperature.HasValue)
                {
                  if (outsideTemperature.Value < _settingsEntity.CoolingSuspendTemperatureTarget)
                  {
                    coolerActivation = false;
                    coolingMessage = ResourceStore.LookupString(50343);
                  }
                }
                else
                {
                  coolerActivation = false;
                  coolingMessage = ResourceStore.LookupString(50307);
                }
              }

              // Offset mode truncates the outside temperature to an int before adding the offset.
              // Example: 12.7 outside with offset -10 gives 12 + (-10) = 2. Without an outside
              // temperature the target stays null and the camera is not called.
              int? coolingTargetTemperature = null;
              switch (_settingsEntity.CoolingControlMode)
              {
                case CoolingControlMode.TargetTemperature:
                  coolingTargetTemperature = _settingsEntity.CoolingTemperatureTarget;
                  break;
                case CoolingControlMode.OffsetTemperature:
                  if (outsideTemperature.HasValue)
                    coolingTargetTemperature = (int)outsideTemperature.Value + _settingsEntity.CoolingOffsetTargetTemperature;
                  break;
              }

              if (!coolingTargetTemperature.HasValue)
              {
                _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(null, ResourceStore.LookupString(50325)));
              }
              else
              {
                // Also called when activation is false, which switches the cooler off. State and
                // CCD temperature are read back afterwards so the GUI shows the camera's own
                // values.
                await camera.SetCooler(coolerActivation.Value, coolingTargetTemperature.Value);
                CoolerState coolerState = await camera.GetCoolerState();
                double? cameraTemp = await camera.GetCcdTemperature();
                _eventAggregator.GetEvent<CameraTemperatureUpdateEvent>().Publish(cameraTemp);
                if (string.IsNullOrWhiteSpace(coolingMessage))
                  _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(coolerState, null));
                else
                  _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(null, coolingMessage));
              }
            }
          }

          #endregion

          // Capture when the window is open or the latest image runs continuously, unless the mode
          // is NoAcquisitions. Otherwise only the temperature is read and the loop waits
          // CheckAquisitionRequiredMinutes.
          if (fullAcquisitionRequired)
          {
            try
            {
              // integrationTime covers capture, processing and saving. durantionTimeCorrection,
              // started after the capture, covers only processing and saving. The pause
              // calculation picks one of the two depending on FixedIntervalMode.
              Stopwatch integrationTime = Stopwatch.StartNew();
              // Arms the watchdog once (period infinite) for the exposure plus the configured
              // margin. Example: a 30 s exposure with a 60 s margin gives (30 + 60) * 1000 = 90000
              // ms. It is disarmed after the capture returns, on cancellation and in the general
              // catch.
              if (_settingsEntity.RestartSystemIfExposureTimeIsExceeded)
                exceptionTimer.Change( //only change to change next trigger event
                    (int)((exposureCalculationResult.ExposureTimeInSeconds + _settingsEntity.RestartSystemIfExposureTimeIsExceededSeconds) * 1000d), Timeout.Infinite);
              _eventAggregator.GetEvent<ExposureTimeChangedEvent>().Publish(exposureCalculationResult.ExposureTimeInSeconds);
              _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Exposing, exposureCalculationResult.ExposureTimeInSeconds));
              // Gain is recomputed from the current settings for each capture. No override entity
              // is passed in continuous mode.
              ImageEntity imageEntity =
                  await camera.CaptureImage(exposureCalculationResult.ExposureTimeInSeconds,
                                            _gainCalculator.GetGainToUse(_settingsEntity),
                                            cancellationToken, false, null);
              exceptionTimer.Change(Timeout.Infinite, Timeout.Infinite); //change to not fire anymore
              Stopwatch durantionTimeCorrection = Stopwatch.StartNew();
              _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(string.Format(@"Exposure time requested…: {0}", exposureCalculationResult.ExposureTimeInSeconds), MessageOrigin.Acquisition, LogSeverity.Info));
              // Publishes null when the camera returned no image. A null image is skipped by the
              // processing below, but the pause logic still runs.
              _eventAggregator.GetEvent<CameraTemperatureUpdateEvent>().Publish(imageEntity?.CameraTemperature);
              _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Processing, 0));
              if (imageEntity != null)
              {
                // HasReachedMaxExposureTime comes from the result used for this capture. The
                // result is replaced right after AddLatestImage, so the next capture's exposure is
                // derived from this image.
                imageEntity.AdditionalData = _triggerServiceExtractedValues;
                imageEntity.HasReachedMaxExposureTime = exposureCalculationResult.HasReachedMaxAutoExposureTime;
                imageEntity.ImageMaskEntity = _imageMaskEntity;
                await exposureCalculator.AddLatestImage(imageEntity);
                exposureCalculationResult = exposureCalculator.GetExposureParameters();

                // Images outside the acquisition window, or with processing inactive, still go
                // through processing and NewImageCreatedEvent but are not written to FITS.
                bool saveImage = processingActive && acquisitionRequired;
                // In MedianTracker mode with discarding enabled, images taken before the first
                // target exposure is reached are dropped. Exposure-only captures are never
                // processed.
                if (!(_settingsEntity.ExposureMode == ExposureMode.MedianTracker && _settingsEntity.DiscardImagesUntilExposureTimeIsCorrect &&
                      !exposureCalculationResult.HasReachedFirstTarget))
                {
                  if (!isExposureTimeOnlyCapture)
                    await CreateAndSaveImageToFile(imageEntity, settings, saveImage, _preDarkImageEntity, null);
                }
                else
                {
                  _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Not yet reached target exposure time – Images discarded…", MessageOrigin.Acquisition, LogSeverity.Info));
                }
              }

              durantionTimeCorrection.Stop();
              integrationTime.Stop();
              // An exposure-only capture lasts for one pass only. The pause computed below decides
              // whether another one follows.
              isExposureTimeOnlyCapture = false;
              //***** pause after acquisition ***
              const int minTime = 100; //server has problem with too short durations
              // Stays 0 while MedianTracker has not reached its first target, so the loop only
              // waits the 100 ms minimum and converges quickly.
              long calculatedWaitTime = 0;
              if (_settingsEntity.ExposureMode != ExposureMode.MedianTracker ||
                  exposureCalculationResult.HasReachedFirstTarget)
              {
                if (_settingsEntity.FixedIntervalMode)
                {
                  // Fixed interval subtracts the whole integration time so that captures start on
                  // a fixed cadence. Otherwise only the processing time is subtracted. Example: a
                  // 60000 ms pause with 32000 ms integration and offset 0 gives a wait of 28000
                  // and an offset of 32000.
                  calculatedWaitTime = _settingsEntity.PauseBetweenAquisitionsMilliseconds -
                                       integrationTime.ElapsedMilliseconds - offsetWaitTime;
                  offsetWaitTime = offsetWaitTime + (int)integrationTime.ElapsedMilliseconds;
                }
                else
                {
                  calculatedWaitTime = _settingsEntity.PauseBetweenAquisitionsMilliseconds -
                                       durantionTimeCorrection.ElapsedMilliseconds - offsetWaitTime;
                  offsetWaitTime = offsetWaitTime + (int)durantionTimeCorrection.ElapsedMilliseconds;
                }

                if (calculatedWaitTime > 0)
                {
                  // Splits a long pause only if the remaining wait exceeds the exposure plus twice
                  // the short sleep. Example: pause 60000, integration 10000, exposure 5 s, short
                  // sleep 2000: the wait of 50000 exceeds 9000, so offset becomes 12000 after the
                  // sleep. The next exposure-only pass then computes 60000 minus its integration
                  // minus 12000.
                  if (_settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisition &&
                      calculatedWaitTime > ((exposureCalculationResult.ExposureTimeInSeconds * 1000d) + _settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs * 2)) //do it only for sufficient long pauses
                  {
                    isExposureTimeOnlyCapture = true;
                    offsetWaitTime += _settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs;
                    _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Pausing, _settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs / 1000d));
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Robin: I'm going to sleep for at least " + _settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs.ToString(), MessageOrigin.Acquisition, LogSeverity.Info));
                    await Task.Delay(TimeSpan.FromMilliseconds(_settingsEntity.UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs), cancellationToken);
                  }
                  else
                  {
                    _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Pausing, calculatedWaitTime / 1000d));
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Robin: I'm going to sleep for at least " + calculatedWaitTime.ToString(), MessageOrigin.Acquisition, LogSeverity.Info));
                    await Task.Delay(TimeSpan.FromMilliseconds(calculatedWaitTime), cancellationToken);
                  }
                }
              }
              // Also applies when no pause was computed (0) or the wait was negative. A wait
              // between 1 and 99 ms gets both delays.
              if (calculatedWaitTime < minTime)
                await Task.Delay(TimeSpan.FromMilliseconds(minTime), cancellationToken);
            }
            catch (TaskCanceledException)
            {
              // Cancelling a capture or a pause ends only this pass. The loop itself continues
              // until the stop flag is set.
              isExposureTimeOnlyCapture = false;
              exceptionTimer.Change(Timeout.Infinite, Timeout.Infinite); //change to not fire anymore
            }
          }
          else
          {
            // Idle pass: the CCD temperature is still published, and a pending stop ends the run
            // before the long wait starts.
            double? cameraTemp = await camera.GetCcdTemperature();
            _eventAggregator.GetEvent<CameraTemperatureUpdateEvent>().Publish(cameraTemp);
            isExposureTimeOnlyCapture = false;
            if (_stopIssuedFlag)
            {
              _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(ResourceStore.LookupString(51114), MessageOrigin.Acquisition, LogSeverity.Status));
              break;
            }

            // The payload is in seconds. Example: CheckAquisitionRequiredMinutes 5 gives 300.
            _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Pausing, _settingsEntity.CheckAquisitionRequiredMinutes * 60));
            try
            {
              _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(ResourceStore.LookupString(51073) + _settingsEntity.CheckAquisitionRequiredMinutes.ToString(), MessageOrigin.Acquisition, LogSeverity.Info));
              // Cancellation is swallowed, so a cancelled idle wait simply starts the next pass
              // early.
              await Task.Delay(new TimeSpan(0, _settingsEntity.CheckAquisitionRequiredMinutes, 0), cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
          }

          // Only reached when the pass did not throw, which is what makes the exception counter
          // count consecutive failures.
          _exceptionCountWithinOperation = 0;
        }
        catch (Exception e)
        {
          // Fatal when the count exceeds MaxContinuousExceptionCount, or on OutOfMemoryException
          // or CriticalImagingLoopException, such as an empty telescope data path. Example: with a
          // maximum of 3 the fourth consecutive failure stops the run. Non-fatal errors are logged
          // and the next pass starts without extra delay.
          exceptionTimer.Change(Timeout.Infinite, Timeout.Infinite); //change to not fire anymore
          isExposureTimeOnlyCapture = false;
          _exceptionCountWithinOperation++;
          _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Error, 0));
          if (_exceptionCountWithinOperation > _settingsEntity.MaxContinuousExceptionCount ||
              e is OutOfMemoryException || e is CriticalImagingLoopException)
          {
            _exceptionCountWithinOperation = 0;
            _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogRecover, MessageOrigin.Acquisition, null);
            _stopIssuedFlag = true;
            _eventAggregator.GetEvent<OperationStopDueExceptionEvent>().Publish(e);
            string message = e.InnerException == null
                               ? e.Message
                               : e.Message +
                                 @" / Inner exception: " + e.InnerException.Message;
            _eventAggregator.GetEvent<LogMessageEvent>()
                           .Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                               @"Aquisition stopped due to exception: " + message,
                               MessageOrigin.Acquisition, LogSeverity.Critical));
          } else
          {
            _eventAggregator.GetEvent<LogMessageEvent>()
                           .Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                               @"Intermittent exception: " + e.Message + @" / Stack trace: " +
                               e.StackTrace, MessageOrigin.Acquisition, LogSeverity.Error));
          }
        }

        // Together with the idle branch's break, this is the only exit from the loop.
        if (_stopIssuedFlag)
          break;
      }
      #endregion
    }
    catch (Exception e)
    {
      // Catches failures outside the per-pass try, such as camera.ApplySettings or the exposure
      // calculator during setup, and then still runs the shutdown below.
      _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.Acquisition, null);
    }

    #region stop camera at end, exception timer object disposed

    try
    {
      // Turning the cooler off passes 20 as the target. Any camera error during shutdown is
      // ignored so that the timer disposal and the Idle status are still published.
      if (_settingsEntity.CoolingActivationMode != CoolingActivationMode.NoCooling && _settingsEntity.CoolingTurnOffAtSystemStop) 
      {
        await camera.SetCooler(false, 20);
      }
      CoolerState result = await camera.GetCoolerState();
      _eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Publish(new Tuple<CoolerState, string>(result, null));
      _eventAggregator.GetEvent<CameraTemperatureUpdateEvent>().Publish(null);
    }
    catch
    {
    }
    exceptionTimer?.Dispose();
    _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));

    #endregion
  }

  /// <summary>
  /// Timer callback on a thread-pool thread. It only publishes the event with payload 1 and leaves
  /// any reaction to the subscribers.
  /// </summary>
  private void OnExposureTimeExceeded(object state)
  {
    _eventAggregator.GetEvent<ExposureTimeExceededEvent>().Publish(1);
  }

  #region ExposeImageAsync

  /// <summary>
  /// Single exposure that uses the passed settings rather than _settingsEntity. It returns true
  /// once a capture completed, even if the camera returned no image. It returns false after a
  /// failed directory, dark or bad pixel map check, after cancellation, or after an exception
  /// handled by the exception service.
  /// </summary>
  internal async Task<bool> ExposeImageAsync(SettingsEntity settings, ICameraDevice camera, CancellationToken cancellationToken, bool saveImage, AcquisitionOverrideSettingsEntity overrideSettings = null)
  {
    try
    {
      #region some setup stuff

      // The override exposure time is used as given, while the settings value is divided by 1000.
      // Example: 2500 ms in settings gives 2.5.
      double exposureTimeToUse = (overrideSettings == null ||
                                   overrideSettings.ExposureTime == null)
                                    ? settings.ExposureTimeMilliseconds / 1000d
                                    : (double)overrideSettings.ExposureTime;
      string operationProgressString = @"Acquiring image (Exposure time sec: " + exposureTimeToUse.ToString() + @", Camera: " + camera.CameraInfo.CameraName;
      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(operationProgressString, MessageOrigin.Acquisition, LogSeverity.Status));

      // Directory checks run only when saving and show a modal message box on failure. An
      // exception during the check, for example from an invalid path, is reported the same way.
      if (saveImage)
      {
        try //generally test if configs could be an issue
        {
          if (String.IsNullOrWhiteSpace(settings.AcquisitionFileDirectory))
          {
            Xceed.Wpf.Toolkit.MessageBox.Show(@"No valid aquisition file directory specified.", @"Problem to start single acquisition",
                                              MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
          }
          DirectoryInfo acquisitionFileDirectory = new DirectoryInfo(settings.AcquisitionFileDirectory);
          if (!acquisitionFileDirectory.Exists)
          {
            Xceed.Wpf.Toolkit.MessageBox.Show(@"Unable to verify acquisition file directory.", @"Problem to start single acquisition",
                                              MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
          }
        }
        catch (Exception)
        {
          Xceed.Wpf.Toolkit.MessageBox.Show(@"Unable to verify acquisition file directory because of pathing issue (see control tab).", @"Problem to start single acquisition",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
          return false;
        }
      }

      #endregion

      #region pre-acquisition dark frame calculation

      // Loaded per call into a local variable. _preDarkImageEntity of the continuous loop is left
      // unchanged.
      ImageEntity darkImageEntity = null;
      if (!String.IsNullOrWhiteSpace(settings.DarkFrameAdjustmentFileName))
      {
        darkImageEntity = await _fitsService.LoadFitsFile(settings.DarkFrameAdjustmentFileName, settings.UseMultiCoreProcessing,
                                                          settings.MaxDegreeOfParallelism);
        if (darkImageEntity == null)
        {
          Xceed.Wpf.Toolkit.MessageBox.Show(@"Failed to load dark image file. Aquisition will be stopped.");
          _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
          return false;
        }
      }

      #endregion

      #region load bad pixel map (if exists and if neccessary) and save a copy for each image

      // When no map is configured, the service's map in use is cleared, so
      // CreateAndSaveImageToFile skips bad pixel correction.
      if (!String.IsNullOrWhiteSpace(settings.BadPixelMapFileName))
      {
        Tuple<bool, string> badPixelmapLoadResult =
            await _badPixelMapService.LoadBadPixelMap(settings.BadPixelMapFileName);
        if (!badPixelmapLoadResult.Item1)
        {
          Xceed.Wpf.Toolkit.MessageBox.Show(@"Failed to load bad pixelmap because of this problem: " + badPixelmapLoadResult.Item2);
          _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Idle, 0));
          return false;
        }
      }
      else
      {
        _badPixelMapService.BadPixelMapInUse = null;
      }

      #endregion

      // A mask is built only when the override asks for it, and its error string is ignored here.
      // Both branches replace the mask field that continuous runs also use.
      if (overrideSettings != null && overrideSettings.addImageMask)
        CreateImageMaskNewIfRequired(settings);
      else
        _imageMaskEntity = null;

      await camera.ApplySettings(settings);
      _eventAggregator.GetEvent<ExposureTimeChangedEvent>().Publish(exposureTimeToUse);

      #region image acquisition

      try
      {
        ImageEntity imageEntity;
        _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Exposing, exposureTimeToUse));
        // A failed capture is retried once with the same parameters. Cancellation is rethrown to
        // the inner catch and returns false. A second failure reaches the outer catch, which also
        // returns false.
        try
        {
          imageEntity = await camera.CaptureImage(exposureTimeToUse, overrideSettings?.Gain ?? _gainCalculator.GetGainToUse(settings),
                                                  cancellationToken, false, overrideSettings);
        }
        catch (Exception captureException)
        {
          if (captureException is TaskCanceledException)
            throw;
          //retry once
          imageEntity = await camera.CaptureImage(exposureTimeToUse, overrideSettings?.Gain ?? _gainCalculator.GetGainToUse(settings),
                                                  cancellationToken, false, overrideSettings);
        }

        _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Processing, 0));

        // The trigger values and the mask are attached just before processing, so they are the
        // ones current when the capture finished.
        if (imageEntity != null)
        {
          imageEntity.AdditionalData = _triggerServiceExtractedValues;
          imageEntity.ImageMaskEntity = _imageMaskEntity;
          await CreateAndSaveImageToFile(imageEntity, settings, saveImage, darkImageEntity, overrideSettings);
        }

        return true;
      }
      catch (TaskCanceledException)
      {
        return false;
      }

      #endregion
    }
    catch (Exception e)
    {
      _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.Acquisition, null);
      return false;
    }
  }
  #endregion

  #region CreateAndSaveImage

  /// <summary>
  /// Pipeline order: dark subtraction, bad pixel map, telescope marker, colour balance, downscale,
  /// FITS save, then NewImageCreatedEvent. Each step replaces processedImageEntity with its output.
  /// The file name is taken from the unprocessed input image, and the event is published whether or
  /// not the image was saved.
  /// </summary>
  private async Task CreateAndSaveImageToFile(ImageEntity inputImage, SettingsEntity settings, bool saveFits, ImageEntity darkFrame, AcquisitionOverrideSettingsEntity overrideSettings = null)
  {
    ImageEntity processedImageEntity = inputImage;
    if (darkFrame != null)
    {
      List<ImageProcessingParameterEntry> imageProcessingParameterEntrycollection = new List<ImageProcessingParameterEntry>
                                                                             {
                                                                               new ImageProcessingParameterEntry(
                                                                                   0,
                                                                                   ImageProcessingParameters.DarkFrameImagePath.Id,
                                                                                   darkFrame)
                                                                             };
      // The dark frame is passed as the only parameter entry of a DarkFrameSubtraction process.
      // The result is read from ProcessedImageEntity after the run.
      var imageProcessEntity = new ImageProcessEntity(DarkFrameSubtraction.Id, 0, imageProcessingParameterEntrycollection, processedImageEntity, null);
      await _imageProcessingService.RunImageProcess(imageProcessEntity, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism);
      processedImageEntity = imageProcessEntity.ProcessedImageEntity;
      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Dark image removed from image...", MessageOrigin.Acquisition, LogSeverity.Info));
    }

    if (_badPixelMapService.BadPixelMapInUse != null)
    {
      processedImageEntity = await _badPixelMapService.ApplyBadPixelMap(processedImageEntity, settings.UseMultiCoreProcessing,
                                                                        settings.MaxDegreeOfParallelism);
    }

    if (settings.TelescopePositionMarkerEnable)
    {
      // An empty marker path throws CriticalImagingLoopException out of this method. In the
      // continuous loop that stops acquisition.
      processedImageEntity.ImageMarkerString = GetTelescopePositionMarkerString(settings.TelescopePositionMarkerFullFileName,
        settings.TelescopePositionMarkerAltitudeRegex, settings.TelescopePositionMarkerAzimuthRegex, settings.TelescopePositionMarkerDataIsDmsFormat, settings.TelescopePositionMarkerLabel);
    }

    int whiteBalanceRed = settings.WhiteBalanceRed;
    int whiteBalanceGreen = settings.WhiteBalanceGreen;
    int whiteBalanceBlue = settings.WhiteBalanceBlue;
    // Skipped for monochrome sensors, and when all three balance values and the pedestal are 0.
    // Example: R=G=B=0 with pedestal 0 skips the step. R=10 with auto white balance enabled still
    // runs, with zero balances and the configured pedestal.
    if (inputImage.CameraSensorType != CameraSensorType.Monochrome && !(whiteBalanceRed == 0 && whiteBalanceGreen == 0 &&
                                                                        whiteBalanceBlue == 0 && settings.RemovePedestalValue == 0)) //correction is not required for b/w cameras
    {
      if (settings.CameraAutoWhiteBalanceEnable)
      {
        whiteBalanceRed = 0;
        whiteBalanceGreen = 0;
        whiteBalanceBlue = 0;
      }

      // Both mirroring flags are fixed to false for acquisition.
      List<ImageProcessingParameterEntry> imageProcessingParameterEntryCollection = new List<ImageProcessingParameterEntry>
                                                                                    {
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceRed.Id, whiteBalanceRed),
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceGreen.Id, whiteBalanceGreen),
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceBlue.Id, whiteBalanceBlue),
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceRemovePedestal.Id, settings.RemovePedestalValue),
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceImageMirroredHorizontal.Id, false),
                                                                                    new ImageProcessingParameterEntry(0, ImageProcessingParameters.ColourBalanceImageMirroredVertical.Id, false)
                                                                                    };
      var imageProcessEntity = new ImageProcessEntity(ColourBalance.Id, 0, imageProcessingParameterEntryCollection, processedImageEntity, null);
      await _imageProcessingService.RunImageProcess(imageProcessEntity, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism);
      processedImageEntity = imageProcessEntity.ProcessedImageEntity;
    }

    // Runs with no parameter entries, so the target size comes from the processing step itself.
    if (settings.ReduceAcquiredImageSize) //reduce image size at the end to lowest external requested size
    {
      var imageProcessEntity = new ImageProcessEntity(Downscale.Id, 0, null, processedImageEntity, null);
      await _imageProcessingService.RunImageProcess(imageProcessEntity, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism);
      processedImageEntity = imageProcessEntity.ProcessedImageEntity;
    }

    if (saveFits)
    {
      _eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Publish(new Tuple<AcquisitionStatus, double>(AcquisitionStatus.Saving, 0));
      // The name is built from the input image's observation time, before any processing changed
      // the image.
      string imageFileFullName = GetAcquisitionFileFullName(settings, inputImage);
      await
          _fitsService.CreateAndSaveFitsFile(processedImageEntity, imageFileFullName,
                                                    settings.AllowImageAcquisitionyOverwrites, settings.UseMultiCoreProcessing,
                                                    settings.MaxDegreeOfParallelism);
      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Saved image: " + imageFileFullName, MessageOrigin.Acquisition, LogSeverity.Info));
    }
    // Published for every processed image, saved or not, so display and other listeners also
    // receive images from latest-image-only runs.
    _eventAggregator.GetEvent<NewImageCreatedEvent>().Publish(processedImageEntity);
  }
  #endregion

  #region helper functions

  /// <summary>
  /// UTC names are prefix_yyyyMMdd_HHmmssZ.ext. Local names add the UTC offset with its colon
  /// removed, for example +01:00 becomes +0100. A missing observation time (DateTime.MinValue)
  /// falls back to the current clock.
  /// </summary>
  private string GetAcquisitionFileFullName(SettingsEntity initialSettings, ImageEntity imageEntity)
  {
    DateTime time = imageEntity.TryGetObservationUtcDateTime();
    DateTime local = imageEntity.TryGetObservationLocalDateTime();
    if (time == DateTime.MinValue) time = DateTime.UtcNow;
    if (local == DateTime.MinValue) local = DateTime.Now;
    String resultingFileName;
    if (initialSettings.UtcFileName)
    {
      resultingFileName = initialSettings.FileNamePrefix + @"_" + time.ToString(@"yyyyMMdd_HHmmssZ") + @"." +
                          initialSettings.FitsFileExtensionToUse.ToString();
    } else
    {
      TimeZoneInfo localZone = TimeZoneInfo.Local;
      string localCorrectionToken = String.Empty;
      // Ambiguous local times occur twice when clocks go back. The token is _p when UTC plus the
      // zone's base (standard) offset equals the local time and _n otherwise, so the two
      // occurrences get different file names.
      if (localZone.IsAmbiguousTime(local))
      {
        if (time + (localZone.BaseUtcOffset) == local)
          localCorrectionToken = @"_p";
        else
          localCorrectionToken = @"_n";
      }
      resultingFileName = initialSettings.FileNamePrefix + @"_" + local.ToString(@"yyyyMMdd_HHmmss") + localCorrectionToken + local.ToString(@"zzzz").Replace(@":", "") + @"." +
                          initialSettings.FitsFileExtensionToUse.ToString();
    }
    // The file lands directly in AcquisitionFileDirectory. Whether an existing file may be
    // replaced is decided by the FITS service through AllowImageAcquisitionyOverwrites.
    return Path.Combine(initialSettings.AcquisitionFileDirectory, resultingFileName);
  }

  /// <summary>
  /// Reads the whole file and applies the two regexes. In plain format group 1 is parsed, in DMS
  /// format groups 1 to 3. Example output with label L, azimuth 123.4 and altitude 5.5: "L Azi.:
  /// 123.40 Alt.: 05.50". An empty path throws before the try block. A missing file or a parse
  /// failure yields "empty".
  /// </summary>
  private string GetTelescopePositionMarkerString(string spatialDataPath, string altitudeRegex, string azimuthRegex, bool dataIsDmsFormat, string label)
  {
    if (String.IsNullOrWhiteSpace(spatialDataPath))
    {
      throw new CriticalImagingLoopException(@"Telescope data path is empty.");
    }

    FileInfo telescopeData = new FileInfo(spatialDataPath);
    if (telescopeData.Exists)
    {
      try
      {
        string data = File.ReadAllText(telescopeData.FullName);
        // The patterns are compiled on each call, and the whole file is searched with Match.
        Match altitudeRegexMatch = new Regex(altitudeRegex).Match(data);
        Match azimuthRegexMatch = new Regex(azimuthRegex).Match(data);
        double? azimuth, altitude;
        if (dataIsDmsFormat) //convert dms format 
          azimuth = DmsToDegrees(azimuthRegexMatch);
        else
          azimuth = double.Parse(azimuthRegexMatch.Groups[1].Value);
        if (dataIsDmsFormat)
          altitude = DmsToDegrees(altitudeRegexMatch);
        else
          altitude = double.Parse(altitudeRegexMatch.Groups[1].Value);
        return string.Format(@"{2} Azi.: {1:00.00} Alt.: {0:00.00}", altitude.Value, azimuth.Value, label);
      }
      catch (Exception e)
      {
        // Parse errors, including an unmatched group whose empty value fails to parse, are handled
        // here rather than rethrown, so the image is still saved with the "empty" marker.
        _exceptionHandlingService.HandleException(new ApplicationException(@"Could not parse data." + e.Message, e), ExceptionHandlingPolicy.LogRecover, MessageOrigin.Acquisition, null);
      }
    }
    else
    {
      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Telescope data does not exist on supposed path.", MessageOrigin.Acquisition, LogSeverity.Status));
    }
    return @"empty";
  }

  //minutes and seconds take the sign of the degrees (-10° 30' is -10.5)
  private static double DmsToDegrees(Match match)
  {
    // The sign is read from the text rather than from the parsed number, because "-0" parses to 0.
    // Example: "-0", "30", "0" gives -0.5. "-10", "30", "36" gives -10 - (0.5 + 0.01) = -10.51.
    double degrees = double.Parse(match.Groups[1].Value);
    double fraction = double.Parse(match.Groups[2].Value) / 60 + double.Parse(match.Groups[3].Value) / 3600;
    return match.Groups[1].Value.TrimStart().StartsWith(@"-") ? degrees - fraction : degrees + fraction;
  }

  private void OperationStatusUpdated(Tuple<OperationStatus, string> state)
  {
    // Runs on the UI thread. It also records the statuses that the loop publishes itself.
    _currenOperationStatus = state.Item1;
  }

  private void ObservingConditionsUpdated(Tuple<ObservingConditionsEntity, string> newConditions)
  {
    // Keeps the latest conditions. A payload with a null entity clears them, which suspends
    // cooling if the suspend rule is active.
    _currentObservingConditionsEntity = newConditions.Item1;
  }

  //the trigger service publishes the same dictionary every cycle and clears it on the next one, so keep a copy
  private void TriggerServiceExtractedValuesUpdated(Dictionary<string, string> values)
  {
    // A null payload clears the stored values, so later images carry no additional data.
    _triggerServiceExtractedValues = values == null ? null : new Dictionary<string, string>(values);
  }

  /// <summary>
  /// Collects all problems before reporting. The settings, minimum exposure, overlay file and
  /// cooler checks always run. Dark frame, bad pixel map and mask loading run only when these found
  /// nothing. The errors are joined with " / ", logged, and shown in a message box unless the start
  /// was automatic.
  /// </summary>
  private async Task<bool> CheckAndReportInitialSettings(SettingsEntity settings, ICameraDevice camera, bool isAutoStart)
  {
    List<string> errorsFound = new List<string>();

    #region settings and its subsettings entity

    // _settingsEntity is replaced only by valid settings. Invalid settings leave the previous
    // value and add an error.
    if (_settingsService.CheckSettingsValid(settings, out List<string> settingsCheckErrors, false))
    {
      _settingsEntity = settings;
    } else
    {
      errorsFound.Add(@"Settings entity is not valid (hover mouse to get messages): " +
                      settingsCheckErrors.Aggregate((a, b) => a + @" / " + b) + @" (Error: 1002)");
    }

    if (!settings.SuppressMinExposureTimeCheck && !CheckMinimumExposureTime(camera, settings, out string minExposureErrorMessage))
    {
      errorsFound.Add(minExposureErrorMessage);
    }

    if (settings.LatestImageSettingsEntities != null)
    {
      foreach (LatestImageSettingsEntity latestImageSettingsEntity in settings.LatestImageSettingsEntities)
      {
        if (!String.IsNullOrWhiteSpace(latestImageSettingsEntity.LatestImageOverlayImageFilePath))
        {
          // An overlay file must exist only for latest image settings that save or upload the
          // image.
          if (latestImageSettingsEntity.SaveLatestImage || latestImageSettingsEntity.FtpLatestImage) //not required for compass (only string)
          {
            var logoImage = new FileInfo(latestImageSettingsEntity.LatestImageOverlayImageFilePath);
            if (!logoImage.Exists)
              errorsFound.Add(@"Problem with overlay image of latest image setting: " + latestImageSettingsEntity.LatestImageSettingName); 
          }
        }
      }
    }

    #endregion

    #region camera component checks

    if (settings.CoolingActivationMode != CoolingActivationMode.NoCooling)
    {
      if (camera.CameraInfo.HasCooler)
      {
        try
        {
          // Probes the cooler. Only an exception with an inner NotImplementedException counts as
          // an error, and any other exception from the probe is ignored.
          await camera.GetCoolerState();
        }
        catch (Exception e)
        {
          if (e.InnerException != null && e.InnerException is NotImplementedException)
            errorsFound.Add(@"Cooling is not supported for virtual cameras, consider disabling the setting!");
        }
      }
      else
      {
        errorsFound.Add(@"Cooling is not supported for cooler incapable hardware, consider disabling the setting!");
      }
    }

    #endregion

    // The loading below is skipped when earlier errors exist, so no files are read for settings
    // that will be rejected anyway.
    if (errorsFound.Count == 0)
    {
      #region image processing component checks

      //***** dark frame entity checks ******
      if (!String.IsNullOrWhiteSpace(settings.DarkFrameAdjustmentFileName))
      {
        // The result is kept for the whole continuous run. A null return becomes a start error.
        _preDarkImageEntity = await _fitsService.LoadFitsFile(settings.DarkFrameAdjustmentFileName, settings.UseMultiCoreProcessing,
                                                              settings.MaxDegreeOfParallelism);
        if (_preDarkImageEntity == null)
        {
          errorsFound.Add(@"Failed to load pre-acquisition dark image file. Please reconfigure dark image file path on processing jobs page.");
        }
      } else
      {
        _preDarkImageEntity = null; //memory free
      }

      //***** bad pixel map checks ******
      if (!String.IsNullOrWhiteSpace(settings.BadPixelMapFileName))
      {
        Tuple<bool, string> result = await _badPixelMapService.LoadBadPixelMap(settings.BadPixelMapFileName);
        if (!result.Item1)
        {
          errorsFound.Add(result.Item2);
        }
      } else
      {
        _badPixelMapService.BadPixelMapInUse = null;
      }

      #endregion

      // A returned non-empty string becomes a start error. The circular mask constructor is not
      // wrapped in a try, so an exception there propagates out of the check.
      string imageMaskError = CreateImageMaskNewIfRequired(settings);
      if (!String.IsNullOrWhiteSpace(imageMaskError))
        errorsFound.Add(imageMaskError);
    }

    if (errorsFound.Count > 0)
    {
      string errorMessage = @"Problems in settings or camera found: " +
                            errorsFound.Aggregate((current, next) => current + @" / " + next);
      _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(errorMessage, MessageOrigin.Acquisition, LogSeverity.Status));
      if (!isAutoStart) //an unattended start must not wait for a click
        Xceed.Wpf.Toolkit.MessageBox.Show(errorMessage, @"Start aquisition error", MessageBoxButton.OK, MessageBoxImage.Information);
      return false;
    }
    return true;
  }

  /// <summary>
  /// A mask image takes precedence over the circular mask. With neither enabled the mask is
  /// cleared. A failed mask image load is logged and returned as text, and the mask field then
  /// keeps its previous value.
  /// </summary>
  private string CreateImageMaskNewIfRequired(SettingsEntity initialSettings)
  {
    string errorMessage = string.Empty;
    if (initialSettings.ActiveImageAreaApplyMaskImage)
    {
      if (!String.IsNullOrWhiteSpace(initialSettings.ActiveImageAreaApplyMaskImageFileFullName))
      {
        try
        {
          _imageMaskEntity =
            new ImageMaskEntity(initialSettings.ActiveImageAreaApplyMaskImageFileFullName,
                                initialSettings.MaskImageInternalWidth);
        }
        catch (Exception e)
        {
          _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogRecover, MessageOrigin.Acquisition, null);
          errorMessage = @"Problem with image area mask image: " + e.Message;
        }
      }
      else
        errorMessage = @"Invalid configuration of circular image maks image area.";
    }
    else if (initialSettings.ActiveImageAreaApplyCircularMask)
    {
      _imageMaskEntity = new ImageMaskEntity(initialSettings.ActiveImageAreaCircularMaskRadius, 
                                             initialSettings.ActiveImageAreaCircularMaskCentreX, 
                                             initialSettings.ActiveImageAreaCircularMaskCentreY, initialSettings.MaskImageInternalWidth);
    }
    else
      _imageMaskEntity = null;
    return errorMessage;
  }

  /// <summary>
  /// Continuous mode always returns true and publishes today's midnight as start and midnight plus
  /// DayCutoffMinutesFromMidnight for the other three times. FixedTimes and NightTime return true
  /// inside their window unless a pause is active. An unknown mode sets the stop flag.
  /// </summary>
  private bool CheckForAcquisition()
  {
    switch (_settingsEntity.ContinuousAcquisitionMode)
    {
      case ContinuousAcquisitionMode.Continuous:
        DateTime loopTime = DateTime.Now;
        //*****publish values for gui *****
        DateTime startTime = loopTime.Date;
        DateTime endTime = startTime.AddMinutes(_settingsEntity.DayCutoffMinutesFromMidnight);
        _eventAggregator.GetEvent<AcquisitionStopStartTimeChangedEvent>().Publish(new AcquisitionStopStartTimes(startTime, endTime, endTime, endTime));
        return true;
      case ContinuousAcquisitionMode.FixedTimes:
        if (IsInFixedAcquisitionTime())
          return !CheckForPause();
        return false;
      case ContinuousAcquisitionMode.NightTime:
        if (IsInAstronomicalAcquisitionTime())
          return !CheckForPause();
        return false;
      case ContinuousAcquisitionMode.NoAcquisitions:
        return false;
      default:
        _stopIssuedFlag = true;
        return false;
    }
  }

  private bool IsInAstronomicalAcquisitionTime()
  {
    // The service returns null when it cannot determine the night window. The out values are
    // minutes after local midnight, used only for the GUI times.
    Nullable<bool> geoPointIsInAcquisitionRange = _astroCalcService.GeographicTimeIsInNightTimeDefinition(_settingsEntity.ObservationLongitude, _settingsEntity.ObservationLattitude,
                                                              DateTime.UtcNow, _settingsEntity.NightTimeAquisitionEndMinutes, _settingsEntity.NightTimeAquisitionStartMinutes, 
                                                              out double acquisitionEndMinutes, out double acquisitionStartMinutes, out string result);
    if (geoPointIsInAcquisitionRange == null)
    {
      // Shows a modal box and sets the stop flag, so the run ends after this pass.
      Xceed.Wpf.Toolkit.MessageBox.Show(@"Unable to determine observational star geometry. You will need manual acquisition mode instead.", @"Unable to determine suitable observing time", MessageBoxButton.OK);
      _stopIssuedFlag = true;
      return false;
    }
    //*****publish values for gui *****
    AcquisitionStopStartTimeChangedEvent acquisitionStopStartTimeChangedEvent = _eventAggregator.GetEvent<AcquisitionStopStartTimeChangedEvent>();
    // All published times are anchored to today's date, so a window that crosses midnight appears
    // with its stop before its start.
    DateTime startTime = DateTime.Now.Date.AddMinutes(acquisitionStartMinutes);
    DateTime stopTime = DateTime.Now.Date.AddMinutes(acquisitionEndMinutes);
    DateTime pauseStartTime = DateTime.Now.Date.AddMinutes(_settingsEntity.AcquisitionPauseStartMinutes);
    DateTime pauseEndTime = DateTime.Now.Date.AddMinutes(_settingsEntity.AcquisitionPauseEndMinutes);
    acquisitionStopStartTimeChangedEvent.Publish(new AcquisitionStopStartTimes(startTime, stopTime, pauseStartTime, pauseEndTime));

    return (bool)geoPointIsInAcquisitionRange;
  }

  private bool IsInFixedAcquisitionTime()
  {
    //*****publish values for gui *****
    AcquisitionStopStartTimeChangedEvent acquisitionStopStartTimeChangedEvent = _eventAggregator.GetEvent<AcquisitionStopStartTimeChangedEvent>();
    DateTime startTime = DateTime.Now.Date.AddMinutes(_settingsEntity.FixedTimeAquisitionStartMinutes);
    DateTime stopTime = DateTime.Now.Date.AddMinutes(_settingsEntity.FixedTimeAquisitionEndMinutes);
    DateTime pauseStartTime = DateTime.Now.Date.AddMinutes(_settingsEntity.AcquisitionPauseStartMinutes);
    DateTime pauseEndTime = DateTime.Now.Date.AddMinutes(_settingsEntity.AcquisitionPauseEndMinutes);
    acquisitionStopStartTimeChangedEvent.Publish(new AcquisitionStopStartTimes(startTime, stopTime, pauseStartTime, pauseEndTime));

    TimeSpan timeCheck = DateTime.Now.TimeOfDay;
    // Inclusive minute bounds. If start is after end, the window wraps midnight. Example: start
    // 1320 and end 360: 1380 (23:00) and 300 (05:00) are inside, 720 (12:00) is not.
    if (_settingsEntity.FixedTimeAquisitionStartMinutes <= _settingsEntity.FixedTimeAquisitionEndMinutes) //window within one day
      return timeCheck.TotalMinutes >= _settingsEntity.FixedTimeAquisitionStartMinutes && timeCheck.TotalMinutes <= _settingsEntity.FixedTimeAquisitionEndMinutes;
    if (timeCheck.TotalMinutes >= _settingsEntity.FixedTimeAquisitionStartMinutes)
      return true;
    return timeCheck.TotalMinutes <= _settingsEntity.FixedTimeAquisitionEndMinutes;
  }

  /// <summary>
  /// Minutes are split into hours and minutes, for example 1380 gives 23:00. Equal start and end
  /// means no pause. Start after end wraps midnight: with 1380 and 120, 23:30 and 01:00 pause,
  /// 12:00 does not. Both bounds are inclusive.
  /// </summary>
  private bool CheckForPause()
  {
    TimeSpan startTimeSpan = new TimeSpan(_settingsEntity.AcquisitionPauseStartMinutes / 60,
                                          _settingsEntity.AcquisitionPauseStartMinutes % 60, 0);
    TimeSpan endTimeSpan = new TimeSpan(_settingsEntity.AcquisitionPauseEndMinutes / 60, _settingsEntity.AcquisitionPauseEndMinutes % 60, 0);
    if (_settingsEntity.AcquisitionPauseStartMinutes == _settingsEntity.AcquisitionPauseEndMinutes)
      return false;
    if (_settingsEntity.AcquisitionPauseStartMinutes > _settingsEntity.AcquisitionPauseEndMinutes)
    {
      DateTime timeCheckBefore = DateTime.Now;
      if (timeCheckBefore.TimeOfDay >= startTimeSpan)
        return true;
      DateTime timeCheckAfter = DateTime.Now;
      return timeCheckAfter.TimeOfDay <= endTimeSpan;
    }
    DateTime timeCheckBeforeZone = DateTime.Now;
    if (timeCheckBeforeZone.TimeOfDay < startTimeSpan)
      return false;
    DateTime timeCheckAfterZone = DateTime.Now;
    return timeCheckAfterZone.TimeOfDay <= endTimeSpan;
  }

  //most basic min exposure time depends on exposure mode
  private bool CheckMinimumExposureTime(ICameraDevice camera, SettingsEntity settings, out string errorMessage)
  {
    errorMessage = string.Empty;
    // Checks the smaller of the base exposure and, in MedianTracker mode, the auto-exposure
    // minimum. Example: a base of 500 with an auto minimum of 10 checks 10.
    double minValueToCheck = settings.ExposureTimeMilliseconds;
    if (settings.ExposureMode == ExposureMode.MedianTracker)
    {
      if (settings.AutoExposureTimeMinValueMilliseconds < minValueToCheck)
        minValueToCheck = settings.AutoExposureTimeMinValueMilliseconds;
    }

    // Zero passes when the camera accepts zero even if its minimum is higher. Example: with a
    // camera minimum of 1, 0 passes with that flag set, while 0.5 fails.
    if (minValueToCheck < camera.CameraInfo.MinExposureTimeMilliSeconds && !(minValueToCheck == 0 && camera.CameraInfo.AcceptsZeroAsMinExposureTime))
    {
      string zeroExposureTimeToken = camera.CameraInfo.AcceptsZeroAsMinExposureTime ? " (zero exposure time may be allowed, see preferences)" : "";
      errorMessage = @"Minimal exposure time of " + camera.CameraInfo.MinExposureTimeMilliSeconds.ToString() + zeroExposureTimeToken;
      return false;
    }

    return true;
  }
  #endregion
}
