using System;
using System.Collections.Generic;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Tests
{
    /// <summary>No weather reading: the cameras store none in their images.</summary>
    internal class NoObservingConditionsService : IObservingConditionsService
    {
        /// <summary>
        /// The cameras get null here rather than an empty entity, for every capture.
        /// </summary>
        public ObservingConditionsEntity GetCurrentObservingConditions() => null;
    }

    /// <summary>Sunrise at 06:00 and sunset at 18:00 local time; nothing else is asked by the cameras.</summary>
    internal class FixedSunAstroCalcService : IAstroCalcService
    {
        /// <summary>
        /// Only the date part of localDateTime is used, and Date keeps its Kind; latitude,
        /// longitude and the UTC time are ignored. For a local time of 21:30 it returns 06:00 and
        /// 18:00 of that same day, so a time after sunset still gets that day's pair.
        /// </summary>
        public Tuple<DateTime?, DateTime?> GetTimeZoneSunriseAndSunsetDateTimes(double latitude, double longitude, DateTime utcDateTime, DateTime localDateTime) =>
            new Tuple<DateTime?, DateTime?>(localDateTime.Date.AddHours(6), localDateTime.Date.AddHours(18));

        public int GetGeographicTimeFromUtcTimeTimeOfDayMinutes(double longitude, DateTime utcDateTime) => throw new NotSupportedException();
        public bool? GeographicTimeIsInNightTimeDefinition(double longitude, double lattitude, DateTime utcDateTimeToCheck, int sunriseOffsetMinutes, int sunsetOffsetMinutes) => throw new NotSupportedException();
        public bool? GeographicTimeIsInNightTimeDefinition(double longitude, double lattitude, DateTime utcDateTimeToCheck, int sunriseOffsetMinutes, int sunsetOffsetMinutes,
            out double localTimeSunriseCutOff, out double localTimeSunsetCutOff, out string errorMessage) => throw new NotSupportedException();
        public Tuple<double, double> GetLocationSunriseAndSunsetMinutesPastMidnight(double latitude, double longitude, DateTime dateTime) => throw new NotSupportedException();
        public Tuple<double, double> GetTimeZoneSunriseAndSunsetMinutesPastMidnight(double latitude, double longitude, DateTime utcDateTime, out string errorMessage) => throw new NotSupportedException();
        public Tuple<double, double> CalculateAltAzFromRaDec(double ra, double dec, double latitude, double longitude, DateTime utcDateTime, bool adjustAtmosphericRefraction = false) => throw new NotSupportedException();
        public Tuple<double, double> CalculateRaDecFromAltAz(double alt, double az, double latitude, double longitude, DateTime utcDateTime) => throw new NotSupportedException();
        public List<SolarSystemObjectEntity> GetSolarSystemObjectsForUtcDateTime(DateTime utcDateTime, bool sunAndMoonOnly) => throw new NotSupportedException();
        public double? ConvertHumidityToDewpoint(double humidity, double temperature) => throw new NotSupportedException();
    }
}
