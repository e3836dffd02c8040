/*
 * Automatic exposure of the acquisition loop. With the fixed-time mode it always answers the
 * configured exposure time. With the median tracker it measures the normalised median brightness
 * (and the saturated area) of each new image inside the active image area, averages it over the
 * configured sample size and moves the exposure time towards the brightness target: a first step
 * of the configured start step (limited to a percentage of the current time), then steps estimated
 * from how the median answered the previous change, each kept between the minimum and maximum
 * regulation step, within the minimum and maximum exposure time and outside the excluded range.
 * Too large a saturated area shortens the exposure; a saturated area above the lower limit stops
 * it from growing. The first time the target is reached (or the initial number of tries is used
 * up) HasReachedFirstTarget turns true, and the time that gave the target is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BitFactory.Logging;
using Prism.Events;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.Model
{
    internal class ExposureCalculator
    {
        //a correct exposure time of this session is used as the starting point if it is this recent
        private const int SessionExposureTimeMaxAgeMinutes = 10;

        private readonly SettingsEntity _settings;
        private readonly IEventAggregator _eventAggregator;
        private readonly List<ImageStatistics> _samples = new List<ImageStatistics>();
        private double _exposureTimeMilliseconds;
        private bool _hasReachedFirstTarget;
        private bool _hasReachedMaxAutoExposureTime;
        private int _imagesMeasured;
        private double? _previousExposureTimeMilliseconds;
        private double? _previousMedian;

        internal ExposureCalculator(SettingsEntity settings, IEventAggregator eventAggregator, ISettingsService settingsService, IAstroCalcService astroCalcService)
        {
            _settings = settings;
            _eventAggregator = eventAggregator;
            _exposureTimeMilliseconds = settings.ExposureTimeMilliseconds;
            if (settings.ExposureMode != ExposureMode.MedianTracker)
            {
                _hasReachedFirstTarget = true;
                return;
            }

            Tuple<DateTime, double> latestCorrectExposure = settingsService?.SessionState?.UtcLatestCorrectExposureTimeSeconds;
            if (latestCorrectExposure != null && DateTime.UtcNow - latestCorrectExposure.Item1 <= TimeSpan.FromMinutes(SessionExposureTimeMaxAgeMinutes))
                _exposureTimeMilliseconds = latestCorrectExposure.Item2 * 1000d;
            _exposureTimeMilliseconds = LimitExposureTime(_exposureTimeMilliseconds, _exposureTimeMilliseconds);
            _hasReachedFirstTarget = settings.ExposureCalcMaxInitialAdjustments <= 0;
        }

        internal ExposureCalculationResult GetExposureParameters()
        {
            return new ExposureCalculationResult(_exposureTimeMilliseconds / 1000d, _hasReachedFirstTarget, _hasReachedMaxAutoExposureTime);
        }

        internal async Task AddLatestImage(ImageEntity imageEntity)
        {
            if (_settings.ExposureMode != ExposureMode.MedianTracker || imageEntity == null)
                return;

            ImageStatistics statistics = await imageEntity.GetImageStatistics(Math.Min(imageEntity.BitsPerPixel, 12), true, _settings.AutoExposurePixelSaturationCutoffPercent);
            _imagesMeasured++;
            _samples.Add(statistics);
            if (_samples.Count < Math.Max(1, _settings.AutoExposureSampleSize))
            {
                CheckInitialTries();
                return;
            }

            double median = _samples.Average(x => x.NormalisedMedian);
            double saturatedPercent = _samples.Average(x => x.PixelSaturationLevelPercent);
            _samples.Clear();

            double difference = _settings.AutoExposureMedianTarget - median;
            double step = 0;
            bool targetReached = Math.Abs(difference) < _settings.AutoExposureRegulationThreshold;
            if (!targetReached)
                step = GetRegulationStep(median, difference);

            if (_settings.AutoExposurePixelSaturationControlEnable)
            {
                if (saturatedPercent > _settings.AutoExposurePixelSaturationAreaUpperLimitPercent)
                {
                    step = -Math.Max(_exposureTimeMilliseconds * _settings.AutoExposurePixelSaturationAdjustmentPercent / 100d, _settings.AutoExposureRegulationMinStepMilliseconds);
                    targetReached = false;
                }
                else if (saturatedPercent > _settings.AutoExposurePixelSaturationAreaLowerLimitPercent && step > 0)
                {
                    step = 0;
                    targetReached = true; //as bright as the saturation allows
                }
            }

            double newExposureTime = LimitExposureTime(_exposureTimeMilliseconds + step, _exposureTimeMilliseconds);
            _hasReachedMaxAutoExposureTime = newExposureTime >= _settings.AutoExposureTimeMaxValueMilliseconds && difference > 0;

            if (targetReached && !_hasReachedFirstTarget)
            {
                _hasReachedFirstTarget = true;
                _eventAggregator.GetEvent<CorrectExposureTimeReachedEvent>().Publish(_exposureTimeMilliseconds / 1000d);
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                    string.Format(@"Target median reached (median: {0:0.000}, exposure time ms: {1})", median, _exposureTimeMilliseconds), MessageOrigin.ExposureTime, LogSeverity.Info));
            }
            CheckInitialTries();

            if (newExposureTime != _exposureTimeMilliseconds)
            {
                _previousExposureTimeMilliseconds = _exposureTimeMilliseconds;
                _previousMedian = median;
                _exposureTimeMilliseconds = newExposureTime;
                _eventAggregator.GetEvent<ExposureTimeChangedEvent>().Publish(_exposureTimeMilliseconds / 1000d);
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                    string.Format(@"Exposure time changed to ms: {0} (median: {1:0.000}, target: {2:0.000}, saturated area %: {3:0.00})", _exposureTimeMilliseconds, median,
                        _settings.AutoExposureMedianTarget, saturatedPercent), MessageOrigin.ExposureTime, LogSeverity.Info));
            }
        }

        //after the initial number of tries the loop goes on as normal even if the target was not reached
        private void CheckInitialTries()
        {
            if (!_hasReachedFirstTarget && _imagesMeasured >= _settings.ExposureCalcMaxInitialAdjustments)
            {
                _hasReachedFirstTarget = true;
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                    @"Target median not reached within the initial number of exposures, continuing with normal operation", MessageOrigin.ExposureTime, LogSeverity.Info));
            }
        }

        private double GetRegulationStep(double median, double difference)
        {
            double step;
            if (_previousExposureTimeMilliseconds == null)
            {
                //first adjustment: the start step, limited to a share of the current exposure time
                step = Math.Min(_settings.AutoExposureRegulationStartStepMilliseconds,
                                _exposureTimeMilliseconds * _settings.AutoExposureRegulationStartStepMaxExpTimePercent / 100d);
                return Math.Sign(difference) * Math.Max(step, _settings.AutoExposureRegulationMinStepMilliseconds);
            }

            //median change per millisecond seen with the previous adjustment
            double slope = (median - _previousMedian.Value) / (_exposureTimeMilliseconds - _previousExposureTimeMilliseconds.Value);
            if (slope > 0)
                step = difference / slope;
            else if (median > 0)
                step = _exposureTimeMilliseconds * (_settings.AutoExposureMedianTarget / median) - _exposureTimeMilliseconds;
            else
                step = Math.Sign(difference) * _settings.AutoExposureRegulationMaxStepMilliseconds;

            double size = Math.Min(Math.Max(Math.Abs(step), _settings.AutoExposureRegulationMinStepMilliseconds), _settings.AutoExposureRegulationMaxStepMilliseconds);
            return Math.Sign(difference) * size;
        }

        private double LimitExposureTime(double exposureTimeMilliseconds, double currentExposureTimeMilliseconds)
        {
            double limited = Math.Min(Math.Max(exposureTimeMilliseconds, _settings.AutoExposureTimeMinValueMilliseconds), _settings.AutoExposureTimeMaxValueMilliseconds);
            double? lower = _settings.ExposureTimeExclusionLowerBoundaryMilliseconds;
            double? upper = _settings.ExposureTimeExclusionUpperBoundaryMilliseconds;
            if (lower.HasValue && upper.HasValue && limited > lower.Value && limited < upper.Value)
                limited = limited >= currentExposureTimeMilliseconds ? upper.Value : lower.Value; //step over the excluded range in the direction of travel
            return limited;
        }
    }
}
