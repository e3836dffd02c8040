/*
 * Contract for the astronomy calculations used to decide night time and to place sky objects. Sun
 * times come either as minutes past midnight or as date-times. Coordinate conversions return pairs
 * of doubles, and nullable results signal that no answer could be produced.
 */
using SyvoMex.Common.Infrastructure.Entities;
using System;
using System.Collections.Generic;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface IAstroCalcService
    {
        int GetGeographicTimeFromUtcTimeTimeOfDayMinutes(double longitude, DateTime utcDateTime);
        /// <summary>
        /// Returns null when night status cannot be decided. The longer overload also reports the
        /// sunrise and sunset cut-offs and an error message.
        /// </summary>
        bool? GeographicTimeIsInNightTimeDefinition(double longitude, double lattitude, DateTime utcDateTimeToCheck, int sunriseOffsetMinutes,
            int sunsetOffsetMinutes);
        bool? GeographicTimeIsInNightTimeDefinition(double longitude, double lattitude, DateTime utcDateTimeToCheck, int sunriseOffsetMinutes,
            int sunsetOffsetMinutes, out double localTimeSunriseCutOff, out double localTimeSunsetCutOff, out string errorMessage);

        Tuple<double,double> GetLocationSunriseAndSunsetMinutesPastMidnight(double latitude, double longitude,
            DateTime dateTime);
        Tuple<double, double> GetTimeZoneSunriseAndSunsetMinutesPastMidnight(double latitude, double longitude,
            DateTime utcDateTime, out string errorMessage);
        Tuple<DateTime?, DateTime?> GetTimeZoneSunriseAndSunsetDateTimes(double latitude, double longitude,
            DateTime utcDateTime, DateTime localDateTime);

        /// <summary>
        /// The refraction adjustment defaults to false and is requested through the last argument.
        /// </summary>
        Tuple<double,double> CalculateAltAzFromRaDec(double ra, double dec, double latitude, double longitude,
            DateTime utcDateTime, bool adjustAtmosphericRefraction = false);
        Tuple<double, double> CalculateRaDecFromAltAz(double alt, double az, double latitude, double longitude, DateTime utcDateTime);
        /// <summary>
        /// With sunAndMoonOnly set, the list is limited to the sun and moon.
        /// </summary>
        List<SolarSystemObjectEntity> GetSolarSystemObjectsForUtcDateTime(DateTime utcDateTime, bool sunAndMoonOnly);
        /// <summary>
        /// The nullable result allows the call to return no dew point for the given inputs.
        /// </summary>
        double? ConvertHumidityToDewpoint(double humidity, double temperature);

    }
}
