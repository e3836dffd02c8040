/*
 * Picks a camera gain from the local time of day: the night gain outside the sunrise and sunset
 * transition windows, the day gain between them, and a linear blend inside each window. Sunrise
 * and sunset come from the injected astronomy service for the observation coordinates. Null is
 * returned when either gain is unset or the service gives no result.
 */
using System;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.Model
{
    public class GainCalculator
    {
        private IAstroCalcService _astroCalcService;
        public GainCalculator(IAstroCalcService astroCalcService)
        {
            _astroCalcService = astroCalcService;
        }
        public int? GetGainToUse(SettingsEntity settings)
        {
            if (settings.CameraGainDaytime != null
                && settings.CameraGainNighttime != null)
            {
                Tuple<double, double> rs = _astroCalcService.GetTimeZoneSunriseAndSunsetMinutesPastMidnight(settings.ObservationLattitude, settings.ObservationLongitude, DateTime.UtcNow, out string _);

                if (rs == null)
                {
                    return null;
                }

                int diffNowToMidnight = (int)DateTime.Now.TimeOfDay.TotalMinutes;
                // The offset moves the sunrise window later and the sunset window earlier, and the
                // period is split evenly around each shifted point. For example, sunrise at 360,
                // an offset of 30 and a period of 60 give a window of 360 to 420.
                int transitionStartSunrise = (int)rs.Item1 + settings.CameraGainTransitionOffsetMinutes - settings.CameraGainTransitionPeriodMinutes / 2;
                int transitionEndSunrise = (int)rs.Item1 + settings.CameraGainTransitionOffsetMinutes + settings.CameraGainTransitionPeriodMinutes / 2;
                int transitionStartSunSet = (int)rs.Item2 - settings.CameraGainTransitionOffsetMinutes - settings.CameraGainTransitionPeriodMinutes / 2;
                int transitionEndSunSet = (int)rs.Item2 - settings.CameraGainTransitionOffsetMinutes + settings.CameraGainTransitionPeriodMinutes / 2;

                // The bounds are inclusive, so the start of the sunrise window and the end of the
                // sunset window get the night gain.
                if (diffNowToMidnight <= transitionStartSunrise || diffNowToMidnight >= transitionEndSunSet)
                {
                    return (int)settings.CameraGainNighttime;
                }
                else if (diffNowToMidnight > transitionStartSunrise && diffNowToMidnight < transitionEndSunrise) // Moving towards daytime.
                {
                    return Interpolate(transitionStartSunrise, (short)settings.CameraGainNighttime, transitionEndSunrise, (short)settings.CameraGainDaytime, diffNowToMidnight);
                }
                else if (diffNowToMidnight > transitionStartSunSet && diffNowToMidnight < transitionEndSunSet) // Moving towards night.
                {
                    return Interpolate(transitionStartSunSet, (short)settings.CameraGainDaytime, transitionEndSunSet, (short)settings.CameraGainNighttime, diffNowToMidnight);
                }
                else
                {
                    return (int)settings.CameraGainDaytime;
                }
            }
            else
            {
                return null;
            }
        }

        private int Interpolate(int s1, short g1, int s2, short g2, int t)
        {
            int dS = s2 - s1;
            // The slope is the gain change per minute. For example, gains 10 to 20 over 360 to 420
            // at t = 390 give 10 + (10/60)·30 = 15, and the cast truncates. Callers only reach
            // this with s1 < t < s2, so dS is never zero.
            double f = ((double)g2 - g1) / dS;
            return (int)(g1 + f * (t - s1));
        }
    }
}
