/*
 * Polls weather and sky readings on a one-shot timer while the imaging operation is active, from
 * either an ASCOM observing-conditions device or OpenWeatherMap. It can overwrite selected
 * readings with those of a second ASCOM device and then recompute the dew point. Each result or
 * error is published through the Prism event aggregator. Operation-status events start and stop
 * polling. Settings events only flag a change; the next update disconnects and lazily recreates
 * every source. The current conditions are cached for callers and replaced after each successful
 * update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.SharedServices.Models;
using BitFactory.Logging;
using Prism.Events;

namespace SyvoMex.Modules.SharedServices.Services
{
    /// <summary>
    /// Only the timer tick (or the first thread-pool run) writes the sources, counters and cached
    /// conditions, and the timer is re-armed only after an update finishes, so updates do not
    /// overlap.
    /// </summary>
    public class ObservingConditionsService : IObservingConditionsService
    {
        private readonly IEventAggregator mEventAggregator;
        private readonly IExceptionHandlingService mExceptionHandlingService;
        private readonly IAstroCalcService mAstroCalcService;

        private SettingsEntity mSettings;
        /// <summary>
        /// Created without a due time, so it stays idle until Change arms it; every Change passes a
        /// period of -1, making each arming fire once.
        /// </summary>
        private readonly Timer mUpdateTimer;

        /// <summary>
        /// Sources are created on first use inside an update and set to null by Disconnect, which
        /// forces recreation with current settings.
        /// </summary>
        private AscomObservingConditionsSource primaryAscomObservingConditionsSource;
        private AscomObservingConditionsSource alternativeAscomObservingConditionsSource;
        /// <summary>
        /// Names of the properties copied from the alternative device, resolved once when that
        /// device is set up.
        /// </summary>
        private List<string> alternativeAscomObservingConditionsSourceProperties;

        private ObservingConditionsEntity mCurrentObservingConditions;
        /// <summary>
        /// Consecutive failed updates, reset to zero on any success and compared with the
        /// configured maximum.
        /// </summary>
        private int mNumOfContinousTaskFailures;
        private bool mObservingConditionsUpdateRunning;
        /// <summary>
        /// The latest update, awaited before a Stopped status disconnects the sources.
        /// </summary>
        private Task mObservingConditionsUpdate = Task.CompletedTask;
        /// <summary>
        /// Keeps the critical log message to one per failure streak.
        /// </summary>
        private bool mObservingConditionsUpdateOverdueNotificationIssued;
        private int mObservingConditionsUpdateFrequencyMillis = 5000;
        private OpenWeatherMapObservingConditionsSource mOpenWeatherMapObservingConditionsSource;
        /// <summary>
        /// Set by every settings update; consumed by the next update, which disconnects all sources
        /// first.
        /// </summary>
        private bool mObservingConditionsPollingParametersChanged;

        public ObservingConditionsService(IEventAggregator eventAggregator,
            IExceptionHandlingService exceptionHandlingService, SettingsEntity settings,
            IAstroCalcService astroCalcService)
        {
            mEventAggregator = eventAggregator;
            mExceptionHandlingService = exceptionHandlingService;
            mAstroCalcService = astroCalcService;

            // Runs before the timer exists, which is fine because it only stores values and raises
            // the change flag.
            OnSettingsUpdated(settings);
            mUpdateTimer = new Timer(OnUpdateTimerTick);
            mEventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(OnSettingsUpdated);

            mEventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(OnOperationStatusChanged);
        }

        public ObservingConditionsEntity GetCurrentObservingConditions()
        {
            return mCurrentObservingConditions;
        }

        private void OnOperationStatusChanged(Tuple<OperationStatus, string> operationStatusChangeInfo)
        {
            OnOperationStatusChanged(operationStatusChangeInfo.Item1);
        }

        /// <summary>
        /// A non-Stopped status starts polling once: the first update runs immediately on the thread
        /// pool and the timer is armed for the next one when it has ended. A Stopped status stops
        /// the timer, waits for a running update and disconnects. None and Ftp sources never start
        /// polling.
        /// </summary>
        private async void OnOperationStatusChanged(OperationStatus operationStatus)
        {
            if (mSettings.WeatherInfoSource != WeatherInfoSource.None &&
                mSettings.WeatherInfoSource != WeatherInfoSource.Ftp &&
                (operationStatus != OperationStatus.Stopped) && (!mObservingConditionsUpdateRunning))
            {
                mObservingConditionsUpdateRunning = true;
                Task.Run(new Action(DoBackgroundWork));
            }

            if ((operationStatus == OperationStatus.Stopped) && mObservingConditionsUpdateRunning)
            {
                // Due time -1 disarms the timer, so no further ticks occur until a non-Stopped status
                // arrives.
                mUpdateTimer.Change(-1, -1);
                mObservingConditionsUpdateRunning = false;
                await mObservingConditionsUpdate;
                await Disconnect(false);
            }
        }

        private void OnSettingsUpdated(SettingsEntity settings)
        {
            mSettings = settings;
            // 30 seconds gives 30000 ms. A value of 0 arms the timer with no delay, so updates run
            // back to back.
            mObservingConditionsUpdateFrequencyMillis = mSettings.WeatherUpdateFrequencySeconds * 1000;
            mObservingConditionsPollingParametersChanged = true;
        }

        /// <summary>
        /// With doLogCycling true, the error is also shown as an output message; false writes it
        /// only to the log file.
        /// </summary>
        private async Task Disconnect(bool doLogCycling)
        {
            await Task.Run(() =>
            {
                try
                {
                    this.primaryAscomObservingConditionsSource?.Disconnect();
                    this.alternativeAscomObservingConditionsSource?.Disconnect();
                }
                catch (Exception ex)
                {
                    mExceptionHandlingService.HandleException(
                        new ApplicationException("Error during AllSkyCamera.Disconnect: " + ex.Message, ex),
                        doLogCycling ? ExceptionHandlingPolicy.LogNotifyRecover : ExceptionHandlingPolicy.LogRecover,
                        MessageOrigin.General);
                }
                finally
                {
                    // Clearing in finally means that even a failed disconnect leaves no stale
                    // source, so the next update reconnects from scratch.
                    this.primaryAscomObservingConditionsSource = null;
                    this.alternativeAscomObservingConditionsSource = null;
                    this.mOpenWeatherMapObservingConditionsSource = null;
                }
            });
        }

        /// <summary>
        /// Awaiting the update before re-arming spaces updates by the configured interval measured
        /// from the end of the previous one, so two updates never overlap. One-shot arming: with
        /// 30 seconds configured the tick comes 30000 ms later. Once a Stopped status has arrived,
        /// a tick does nothing and a finished update arms no further tick.
        /// </summary>
        private async void OnUpdateTimerTick(object state)
        {
            if (!mObservingConditionsUpdateRunning) return;
            await (mObservingConditionsUpdate = UpdateObservingConditions());
            if (mObservingConditionsUpdateRunning) mUpdateTimer.Change(mObservingConditionsUpdateFrequencyMillis, -1);
        }

        private void DoBackgroundWork()
        {
            // Any error is handled inside UpdateObservingConditions, which publishes and logs it
            // itself. The first update runs as a tick does, so it arms the next tick when it ends.
            OnUpdateTimerTick(null);
        }

        private AscomObservingConditionsSource GetObservingConditionsSourceFromAscomDeviceId(string ascomDeviceId)
        {
            try
            {
                // Wrapping the failure as CriticalImagingLoopException makes the update's catch
                // block raise the critical log at once, without waiting for the failure count to
                // exceed the maximum.
                return new AscomObservingConditionsSource(ascomDeviceId, mAstroCalcService);
            }
            catch (Exception e)
            {
                throw new CriticalImagingLoopException("Error during creation of AscomObservingConditionsSource - See inner exception for details", e);
            }
        }

        /// <summary>
        /// Builds one entity from the primary source and, if enabled, merges the alternative device
        /// into it. It then stores and publishes the result or reports the failure; it never throws
        /// to its callers.
        /// </summary>
        private async Task UpdateObservingConditions()
        {
            try
            {
                if ((mSettings.WeatherInfoSource == WeatherInfoSource.None) || (mSettings.WeatherInfoSource == WeatherInfoSource.Ftp)) return;

                ObservingConditionsEntity observingConditionsInfoEntity = null;

                if (mObservingConditionsPollingParametersChanged)
                {
                    // Settings changed since the last update, so all sources are dropped and
                    // rebuilt below with the new device ids, URL, key or coordinates.
                    await this.Disconnect(false);
                    mObservingConditionsPollingParametersChanged = false;
                }

                // The ASCOM and OpenWeatherMap branches exclude each other, since each compares
                // the same setting against a different value.
                if (mSettings.WeatherInfoSource == WeatherInfoSource.Ascom)
                {
                    if (this.primaryAscomObservingConditionsSource == null)
                    this.primaryAscomObservingConditionsSource = GetObservingConditionsSourceFromAscomDeviceId(mSettings.AscomObservationConditionsSource);
                    observingConditionsInfoEntity =
                        await this.primaryAscomObservingConditionsSource.GetObservingConditionsEntityFromAscomObservationConditions();
                }

                if (mSettings.WeatherInfoSource == WeatherInfoSource.OpenWeatherMap)
                {
                    if (this.mOpenWeatherMapObservingConditionsSource == null)
                            this.mOpenWeatherMapObservingConditionsSource = new OpenWeatherMapObservingConditionsSource(
                                mSettings.OpenWeatherMapApiUrl, mSettings.OpenWeatherMapApiKey, this.mAstroCalcService);
                        observingConditionsInfoEntity = await this.mOpenWeatherMapObservingConditionsSource.GetObservationConditionsEntityFromOpenWeatherMap(
                            mSettings.ObservationLattitude,
                            mSettings.ObservationLongitude);
                }

                if (mSettings.UseAlternativeAscomObservingConditionsSource)
                {
                    // setup alternarive source if not yet done; set up propertylist to use from alternative soruce
                    if (this.alternativeAscomObservingConditionsSource == null)
                    {
                        this.alternativeAscomObservingConditionsSource = GetObservingConditionsSourceFromAscomDeviceId(mSettings.AlternativeAscomObservingConditionsSource);
                        // Splits on commas, semicolons and spaces and drops empties, so
                        // "Temperature, Humidity;SkyQuality" yields three names.
                        List<string> selectedAlternativeAsomObservigConditionPropertyNames = mSettings.AlternativeAscomObservingConditionsSourcePropertiesToUse
                            .Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                        // Case-insensitive check of the configured names against the device's
                        // implemented list; any leftover name is a configuration error.
                        List<string> notImplementedSelectedAlternativeObservingConditionPropertyNames = selectedAlternativeAsomObservigConditionPropertyNames.Except(this.alternativeAscomObservingConditionsSource.AscomObservingConditionsImplementedPropertyNames,
                            StringComparer.OrdinalIgnoreCase).ToList();

                        if (notImplementedSelectedAlternativeObservingConditionPropertyNames.Count > 0)
                        {
                            // Leftover names are joined with ", " for the message, e.g. "RainRate,
                            // StarFWHM".
                            throw new CriticalImagingLoopException("Error during creation of AscomObservingConditionsSource - The following properties are configured to use from the alternative source but are not implemented in this source: " +
                                                                  notImplementedSelectedAlternativeObservingConditionPropertyNames.Aggregate((s, val) => s + ", " + val));
                        }

                        // Intersect runs on the implemented list, so the kept names take that
                        // list's spelling. Those are the names the case-sensitive GetProperty
                        // lookup in the merge receives.
                        this.alternativeAscomObservingConditionsSourceProperties = this.alternativeAscomObservingConditionsSource.AscomObservingConditionsImplementedPropertyNames.Intersect(selectedAlternativeAsomObservigConditionPropertyNames, StringComparer.OrdinalIgnoreCase).ToList();
                    }

                    observingConditionsInfoEntity = await MergeAlternativeObservingConditions(observingConditionsInfoEntity);
                }

                // Reached when no branch produced an entity. It counts as an ordinary failure, not
                // a critical one.
                if (observingConditionsInfoEntity == null) throw new ApplicationException("No observing conditions source configured");

                // A success ends any failure streak, so a later streak can raise its own critical
                // message.
                mNumOfContinousTaskFailures = 0;
                mObservingConditionsUpdateOverdueNotificationIssued = false;
                mCurrentObservingConditions = observingConditionsInfoEntity;
                mEventAggregator.GetEvent<ObservingConditionsUpdatedEvent>().Publish(new Tuple<ObservingConditionsEntity, string>(mCurrentObservingConditions, DateTime.Now.ToString(LogConstants.LogDateTimeFormat) + " :: " + "Observing Conditions succesfully updated"));
                mEventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Observing Conditions updated", MessageOrigin.General, LogSeverity.Info));
                observingConditionsInfoEntity = null;

            }
            catch (Exception ex)
            {
                // Subscribers always hear about a failure: the entity is null and the text carries
                // the timestamp and error message.
                mEventAggregator.GetEvent<ObservingConditionsUpdatedEvent>().Publish(new Tuple<ObservingConditionsEntity, string>(null, DateTime.Now.ToString(LogConstants.LogDateTimeFormat) + " :: " + "Observing Conditions update error:" + ex.Message));
                mNumOfContinousTaskFailures += 1;
                mExceptionHandlingService.HandleException(new ApplicationException("Error during ObservingConditionsUpdate - See inner exception for details: " + ex.Message, ex), ExceptionHandlingPolicy.LogRecover, MessageOrigin.General);
                // With a maximum of 3, the fourth consecutive failure escalates. A critical
                // exception escalates on its first occurrence.
                if ((mNumOfContinousTaskFailures > mSettings.MaxContinuousTaskFailuresCount) || (ex is CriticalImagingLoopException))
                {
                    if (!mObservingConditionsUpdateOverdueNotificationIssued)
                    {
                        mEventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("Observing Conditions update error:" + ex.Message, MessageOrigin.General, LogSeverity.Critical));
                        mObservingConditionsUpdateOverdueNotificationIssued = true;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the selected properties of the primary entity in place with the alternative
        /// device's values, using reflection. It then returns a new entity whose dew point is
        /// computed from the merged humidity and temperature.
        /// </summary>
        private async Task<ObservingConditionsEntity> MergeAlternativeObservingConditions(ObservingConditionsEntity primaryConditions)
        {
            var alternativeObservingConditionsEntity =
                await this.alternativeAscomObservingConditionsSource.GetObservingConditionsEntityFromAscomObservationConditions();
            foreach (var selectedPropertyName in this.alternativeAscomObservingConditionsSourceProperties)
            {
                var value =
                    alternativeObservingConditionsEntity.GetType()
                        .GetProperty(selectedPropertyName)
                        .GetValue(alternativeObservingConditionsEntity);
                primaryConditions.GetType()
                    .GetProperty(selectedPropertyName)
                    .SetValue(primaryConditions, value);
            }

            // The dew point is always recomputed, never taken from either source. It stays null if
            // humidity or temperature is missing or the conversion returns null.
            double? addtionalDewPoint = null;
            if (primaryConditions.Humidity != null && primaryConditions.Temperature != null)
            {
                var dewPoint = mAstroCalcService.ConvertHumidityToDewpoint(primaryConditions.Humidity.Value,
                    primaryConditions.Temperature.Value);
                // Rounded to one decimal place, e.g. 7.46 becomes 7.5.
                addtionalDewPoint = dewPoint == null ? addtionalDewPoint : Math.Round(dewPoint.Value, 1);
            }

            // Descriptions are joined with a space; every other value comes from the merged
            // primary entity.
            return new ObservingConditionsEntity(
                primaryConditions.CreationDateTime,
                primaryConditions.AveragePeriod,
                primaryConditions.Description + " " + alternativeObservingConditionsEntity.Description,
                primaryConditions.Weather,
                primaryConditions.CloudCover,
                addtionalDewPoint,
                primaryConditions.Humidity,
                primaryConditions.Pressure,
                primaryConditions.RainRate,
                primaryConditions.SkyBrightness,
                primaryConditions.SkyQuality,
                primaryConditions.SkyTemperature,
                primaryConditions.StarFWHM,
                primaryConditions.Temperature,
                primaryConditions.WindDirection,
                primaryConditions.WindGust,
                primaryConditions.WindSpeed
            );
        }
    }
}
