/*
 * Computes sunrise, sunset and a night-time test for a site, converts between equatorial and
 * horizontal sky coordinates, finds the sun, planet and moon positions, and turns humidity and
 * temperature into a dew point. Sunrise and sunset are first found in a geographic time scale: UTC
 * shifted by four minutes per degree of longitude. The other time methods build on that result,
 * shifting it to the machine's current time zone and then to dates. Planet positions read orbital
 * elements from a dataset that the constructor loads once and keeps in a field, so that load must
 * succeed before any solar system lookup. The moon comes from a separate calculator, and the
 * coordinate conversions and the dew point work only from their arguments.
 */
namespace SyvoMex.Modules.SharedServices.Services
{
    using Common.Infrastructure.Data;
    using Common.Infrastructure.Entities;
    using Common.Infrastructure.Interfaces;
    using Models.SunMoonCalcs;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Xml.Linq;
    using Properties;

    /// <summary>
    ///     The astro calc service class.
    /// </summary>
    public class AstroCalcService : IAstroCalcService
    {
        #region Fields

        /// <summary>
        ///     The planet info dataset.
        /// </summary>
        private SolarSystemInfo planetInfoDataset;

        #endregion

        /// <summary>
        ///     Initializes a new instance of the <see cref="AstroCalcService" /> class.
        /// </summary>
        public AstroCalcService()
        {
            // Parses the embedded XML once per instance; GetSolarSystemObjectsForUtcDateTime reads
            // the loaded rows on every call and never reloads them.
            this.LoadDatasetFiles();
        }

        #region Public Methods and Operators

        /// <summary>
        ///     Gets converts a degrees angle to radians.
        /// </summary>
        /// <param name="angleInDegrees">The angle in degrees.</param>
        /// <returns>The angle in radians.</returns>
        public static double DegreesToRadians(double angleInDegrees)
        {
            // For example 180 degrees gives π and 90 gives π/2; no reduction to a range is done.
            return (Math.PI / 180.0) * angleInDegrees;
        }

        /// <summary>
        ///     Gets converts an angle in radians to degrees.
        /// </summary>
        /// <param name="angleInRadians">The angle in radians.</param>
        /// <returns>The angle in degrees.</returns>
        public static double RadiansToDegrees(double angleInRadians)
        {
            return angleInRadians * 180.0 / Math.PI;
        }

        /// <summary>
        ///     The geographic time is in night time definition.
        /// </summary>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="lattitude">
        ///     The lattitude.
        /// </param>
        /// <param name="utcDateTimeToCheck">
        ///     The UTC date time to check.
        /// </param>
        /// <param name="sunriseOffsetMinutes">
        ///     The sunrise offset minutes.
        /// </param>
        /// <param name="sunsetOffsetMinutes">
        ///     The sunset offset minutes.
        /// </param>
        /// <returns>
        ///     The <see cref="bool?" />.
        /// </returns>
        public bool? GeographicTimeIsInNightTimeDefinition(
            double longitude, 
            double lattitude, 
            DateTime utcDateTimeToCheck, 
            int sunriseOffsetMinutes, 
            int sunsetOffsetMinutes)
        {
            double localTimeSunriseCutOff;
            double localTimeSunsetCutOff;
            string errorMessage;

            // Forwards to the overload with out parameters and drops the cut-offs and the message,
            // so a null result here carries no reason.
            return this.GeographicTimeIsInNightTimeDefinition(
                longitude, 
                lattitude, 
                utcDateTimeToCheck, 
                sunriseOffsetMinutes, 
                sunsetOffsetMinutes, 
                out localTimeSunriseCutOff, 
                out localTimeSunsetCutOff, 
                out errorMessage);
        }

        /// <summary>
        ///     The geographic time is in night time definition.
        /// </summary>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="lattitude">
        ///     The lattitude.
        /// </param>
        /// <param name="utcDateTimeToCheck">
        ///     The UTC date time to check.
        /// </param>
        /// <param name="sunriseOffsetMinutes">
        ///     The sunrise offset minutes.
        /// </param>
        /// <param name="sunsetOffsetMinutes">
        ///     The sunset offset minutes.
        /// </param>
        /// <param name="localTimeSunriseCutOff">
        ///     The local time sunrise cut off.
        /// </param>
        /// <param name="localTimeSunsetCutOff">
        ///     The local time sunset cut off.
        /// </param>
        /// <param name="errorMessage">
        ///     The error message.
        /// </param>
        /// <returns>
        ///     The <see cref="bool?" />.
        /// </returns>
        public bool? GeographicTimeIsInNightTimeDefinition(
            double longitude, 
            double lattitude, 
            DateTime utcDateTimeToCheck, 
            int sunriseOffsetMinutes, 
            int sunsetOffsetMinutes, 
            out double localTimeSunriseCutOff, 
            out double localTimeSunsetCutOff, 
            out string errorMessage)
        {
            // Outputs are reset first so every return path, including the null one, leaves defined
            // values.
            errorMessage = string.Empty;
            localTimeSunriseCutOff = 0;
            localTimeSunsetCutOff = 0;

            // The time being checked and the sunrise/sunset below are both in geographic minutes
            // past midnight, so they are compared directly without any time zone.
            double geographicTimeOfDayMinutes =
                this.GetGeographicTimeFromUtcTimeTimeOfDayMinutes(longitude, utcDateTimeToCheck);
            Tuple<double, double> sunriseSunset = this.GetLocationSunriseAndSunsetMinutesPastMidnight(
                lattitude, 
                longitude, 
                utcDateTimeToCheck);

            // Math.Acos in the sunrise calculation yields NaN when the sun never reaches the
            // sunrise position that day, as in polar day or night; the result is then null and
            // both cut-offs stay 0.
            if (double.IsNaN(sunriseSunset.Item1) || double.IsNaN(sunriseSunset.Item2))
            {
                errorMessage = "Sunrise and sunset could not be determined for the specified location.";
                return null;
            }

            // Offsets move the night boundaries: with sunrise 360, sunset 1080,
            // sunriseOffsetMinutes -30 and sunsetOffsetMinutes 45, night ends at 330 and starts at
            // 1125.
            double sunriseMinutesOffset = sunriseSunset.Item1 + sunriseOffsetMinutes;
            double sunsetMinutesOffset = sunriseSunset.Item2 + sunsetOffsetMinutes;

            /*
            We need to convert geographic time cutoffs to local timezone time cutOff
            Example Longitude = 0;
             720 minutes/midday is a GeographicTime;
             720*Longitude/180 = 0;
             TimeZoneAdjustmentMinutes = CurrentTimeZone(i.e minutes -300);
             720*Longitude/180 - TimeZoneAdjustmentMinutes is the local time (i.e. 240)
            */
            int timeZoneAdjustmentMinutes = (int)((720 * longitude) / 180);
            // The offset is the one in effect for the machine's time zone at the moment of the
            // call, and it is applied whatever date is being checked.
            int currentTimeZoneUtcOffsetMinutes = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

            // Subtracting 4·longitude turns geographic minutes back into UTC minutes, then the
            // zone offset gives local clock minutes; e.g. longitude 0 and offset -300 turn 330
            // into 30, and values outside 0..1440 are not wrapped. These outputs are for reporting
            // only: the returned answer compares geographic minutes, so with boundaries 330 and
            // 1125 a time of 1410 is night and 700 is not.
            localTimeSunriseCutOff = sunriseMinutesOffset - timeZoneAdjustmentMinutes + currentTimeZoneUtcOffsetMinutes;
            localTimeSunsetCutOff = sunsetMinutesOffset - timeZoneAdjustmentMinutes + currentTimeZoneUtcOffsetMinutes;

            // Night time is before sunrise or after sunset
            return ((geographicTimeOfDayMinutes < sunriseMinutesOffset) || ((geographicTimeOfDayMinutes > sunsetMinutesOffset) && (geographicTimeOfDayMinutes >= sunriseMinutesOffset)));
        }

        /// <summary>
        ///     The get geographic time at UTC datetime.
        /// </summary>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="utcDateTime">
        ///     The UTC date time.
        /// </param>
        /// <returns>
        ///     The
        ///     <see cref="int" />
        ///     .
        /// </returns>
        public int GetGeographicTimeFromUtcTimeTimeOfDayMinutes(double longitude, DateTime utcDateTime)
        {
            // Adds 720·longitude/180, i.e. four minutes per degree, then keeps only the time of
            // day, so it wraps at midnight, and the int cast drops seconds; e.g. UTC 23:30 at
            // longitude 15 becomes 00:30, giving 30.
            return (int)utcDateTime.AddMinutes((720 * longitude) / 180.0).TimeOfDay.TotalMinutes;
        }

        /// <summary>
        ///     The get time zone sunrise and sunset minutes past midnight.
        /// </summary>
        /// <param name="latitude">
        ///     The latitude.
        /// </param>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="utcDateTime">
        ///     The UTC date time.
        /// </param>
        /// <param name="errorMessage">
        ///     The error message.
        /// </param>
        /// <returns>
        ///     The <see cref="Tuple" />.
        /// </returns>
        public Tuple<double, double> GetTimeZoneSunriseAndSunsetMinutesPastMidnight(
            double latitude, 
            double longitude, 
            DateTime utcDateTime, 
            out string errorMessage)
        {
            // Returns null with errorMessage set when sunrise or sunset is NaN; otherwise it
            // returns minutes past local midnight for the machine's current zone offset.
            errorMessage = string.Empty;
            var sunriseSunsetMinutesPastMidnight = this.GetLocationSunriseAndSunsetMinutesPastMidnight(
                latitude, 
                longitude, 
                utcDateTime);

            if (double.IsNaN(sunriseSunsetMinutesPastMidnight.Item1) || double.IsNaN(sunriseSunsetMinutesPastMidnight.Item2))
            {
                errorMessage = "Sunrise and sunset could not be determined for the specified location.";
                return null;
            }

            // We need to convert times in GeographicTime to the current locale TimeZone time
            int timeZoneAdjustmentMinutes = (int)((720 * longitude) / 180);
            // Unlike the night-time check, this takes the offset in effect at utcDateTime rather
            // than at DateTime.Now.
            int currentTimeZoneUtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc)).TotalMinutes;

            // Same conversion as in the night-time check: subtract 4·longitude to reach UTC
            // minutes, then add the zone offset; e.g. longitude -75 with offset -300 leaves the
            // values unchanged. Results are not wrapped into 0..1440.
            var sunriseMinutesPastMidnight = sunriseSunsetMinutesPastMidnight.Item1 - timeZoneAdjustmentMinutes +
                                             currentTimeZoneUtcOffsetMinutes;
            var sunsetMinutesPastMidnight = sunriseSunsetMinutesPastMidnight.Item2 - timeZoneAdjustmentMinutes +
                                            currentTimeZoneUtcOffsetMinutes;
            return new Tuple<double, double>(sunriseMinutesPastMidnight, sunsetMinutesPastMidnight);
        }

        /// <summary>
        ///     The get time zone sunrise and sunset date times.
        /// </summary>
        /// <param name="latitude">
        ///     The latitude.
        /// </param>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="utcDateTime">
        ///     The UTC date time.
        /// </param>
        /// <param name="localDateTime">
        ///     The local date time.
        /// </param>
        /// <returns>
        ///     The <see cref="Tuple" />.
        /// </returns>
        public Tuple<DateTime?, DateTime?> GetTimeZoneSunriseAndSunsetDateTimes(
            double latitude, 
            double longitude, 
            DateTime utcDateTime, 
            DateTime localDateTime)
        {
            // Both stay null when the minutes method returns null, so callers always get a tuple,
            // possibly holding two nulls, and never a null tuple.
            DateTime? sunriseLocal = null;
            DateTime? sunsetLocal = null;
            string message;

            var timeZoneSunriseAndSunset = this.GetTimeZoneSunriseAndSunsetMinutesPastMidnight(
                latitude, 
                longitude, 
                utcDateTime, 
                out message);

            if (timeZoneSunriseAndSunset != null)
            {
                // Minutes are added to the date of localDateTime, so a value below 0 or at least
                // 1440 lands on the previous or next day; the sun's position itself comes from the
                // date of utcDateTime, which may differ from localDateTime's date.
                sunriseLocal = localDateTime.Date.AddMinutes(timeZoneSunriseAndSunset.Item1);
                sunsetLocal = localDateTime.Date.AddMinutes(timeZoneSunriseAndSunset.Item2);
            }
            
            return new Tuple<DateTime?, DateTime?>(sunriseLocal, sunsetLocal);
        }

        /// <summary>
        ///     Gets the sunrise and sunset in GeographicTime.
        /// </summary>
        /// <param name="latitude">
        ///     Geographic latitude on the celestial sphere
        /// </param>
        /// <param name="longitude">
        ///     Geographic longitude on the celestial sphere
        /// </param>
        /// <param name="dateTime">
        ///     Date and Time for Sunrise and Sunset to be calculated. It is important to provide UTC DateTime
        /// </param>
        /// <returns>
        ///     The <see cref="Tuple" /> of doubles represeting sunrise and sunset minutes correspondingly.
        /// </returns>
        public Tuple<double, double> GetLocationSunriseAndSunsetMinutesPastMidnight(
            double latitude, 
            double longitude, 
            DateTime dateTime)
        {
            // Only the date is kept, so the sun is computed for 00:00 of the given day and the
            // time of day has no effect on the result.
            var startRequestDate = dateTime.Date;
            dateTime = startRequestDate;
            // ToOADate counts days from a fixed epoch; adding 2415018.5 gives a Julian Date,
            // subtracting 2451545 gives days since J2000, and dividing by 36525 gives Julian
            // centuries, the unit every polynomial below expects.
            double jDay = (dateTime.ToOADate() + 2415018.5 - 2451545) / 36525;
            // Mean longitude is reduced with % 360; the mean anomaly on the next line is not, but
            // it only enters sine and cosine, so its size does not change the result.
            double geomMeanLongSun = (280.46646 + (jDay * (36000.76983 + (jDay * 0.0003032)))) % 360;
            double geomMeanAnomSun = 357.52911 + (jDay * (35999.05029 - (0.0001537 * jDay)));
            double eccentEarthOrbit = 0.016708634 - (jDay * (0.000042037 + (0.0000001267 * jDay)));
            // Equation of centre: a three-term sine series in the mean anomaly, added to the mean
            // longitude to give the true longitude.
            double sunEqOfCtr = (Math.Sin(DegreesToRadians(geomMeanAnomSun))
                                 * (1.914602 - (jDay * (0.004817 + (0.000014 * jDay)))))
                                + (Math.Sin(DegreesToRadians(2 * geomMeanAnomSun)) * (0.019993 - (0.000101 * jDay)))
                                + (Math.Sin(DegreesToRadians(3 * geomMeanAnomSun)) * 0.000289);
            double sunTrueLong = geomMeanLongSun + sunEqOfCtr;
            // Apparent longitude applies a constant and a term in 125.04 - 1934.136·T to the true
            // longitude; the same angle also corrects the obliquity two statements below.
            double sunAppLong = sunTrueLong - 0.00569
                                - (0.00478 * Math.Sin(DegreesToRadians(125.04 - (1934.136 * jDay))));
            // Mean obliquity is built as degrees plus minutes/60 plus seconds/3600: 23° 26′ and a
            // seconds value that changes slowly with T.
            double meanObliqEcliptic = 23 + ((26 + ((21.448 - (jDay * (46.815 + (jDay * (0.00059 - (jDay * 0.001813)))))) / 60)) / 60);
            double obliqCorr = meanObliqEcliptic + (0.00256 * Math.Cos(DegreesToRadians(125.04 - (1934.136 * jDay))));
            // Declination follows from sin δ = sin ε · sin λ, with ε the corrected obliquity and λ
            // the apparent longitude.
            double solarDeclination = RadiansToDegrees(Math.Asin(
                Math.Sin(DegreesToRadians(obliqCorr)) * Math.Sin(DegreesToRadians(sunAppLong))));
            // eot holds tan²(ε/2), the factor used by the series on the next statement; that
            // series is in radians, is converted to degrees, and is multiplied by 4 to give
            // minutes of time.
            double eot = Math.Tan(DegreesToRadians(obliqCorr / 2)) * Math.Tan(DegreesToRadians(obliqCorr / 2));
            var eotMinutes = 4 * RadiansToDegrees(
                (eot * Math.Sin(2 * DegreesToRadians(geomMeanLongSun))) - (2 * eccentEarthOrbit * Math.Sin(DegreesToRadians(geomMeanAnomSun))) + (4 * eccentEarthOrbit * eot * Math.Sin(DegreesToRadians(geomMeanAnomSun)) * Math.Cos(2 * DegreesToRadians(geomMeanLongSun))) - (0.5 * eot * eot * Math.Sin(4 * DegreesToRadians(geomMeanLongSun))) - (1.25 * eccentEarthOrbit * eccentEarthOrbit * Math.Sin(2 * DegreesToRadians(geomMeanAnomSun))));

            // ha is the sun's hour angle in degrees at a zenith angle of 90.833; when the acos
            // argument leaves -1..1 the sun never reaches that point that day, ha becomes NaN, and
            // callers test for it. At latitude 0 with declination 0 the argument is cos(90.833°),
            // giving ha just over 90.
            var ha = RadiansToDegrees(Math.Acos((Math.Cos(DegreesToRadians(90.833)) / (Math.Cos(DegreesToRadians(latitude)) * Math.Cos(DegreesToRadians(solarDeclination)))) - (Math.Tan(DegreesToRadians(latitude)) * Math.Tan(DegreesToRadians(solarDeclination)))));
            // Solar noon in UTC minutes: four minutes of time per degree, so east longitude makes
            // it earlier, and each degree of ha likewise spans four minutes either side of noon.
            var noon = 720 - (4 * longitude) - eotMinutes; // in minutes
            var sunrise = (noon - (ha * 4));
            var sunset = (noon + (ha * 4));

            // Adding back 720·longitude/180 (= 4·longitude) cancels the longitude term, leaving
            // geographic time 720 - eotMinutes ∓ 4·ha; e.g. ha 90 and eotMinutes 5 give sunrise
            // 355 and sunset 1075.
            double sunriseMinutesPastMidnight = sunrise + (720 * longitude) / 180;
            double sunsetMinutesPastMidnight = sunset + (720 * longitude) / 180;

            return new Tuple<double, double>(sunriseMinutesPastMidnight, sunsetMinutesPastMidnight);
        }

        /// <summary>
        ///     Gets the altitude and azimuth of celestial target position for a given time and location
        /// </summary>
        /// <param name="ra">
        ///     Right ascension of a celestial target
        /// </param>
        /// <param name="dec">
        ///     Declination of a celestial target
        /// </param>
        /// <param name="latitude">
        ///     Latitude on the celestial sphere
        /// </param>
        /// <param name="longitude">
        ///     Longitude on the celestial sphere
        /// </param>
        /// <param name="utcDateTime">
        ///     The UTC date time
        /// </param>
        /// <param name="adjustAtmosphericRefraction">
        ///     The adjust atmospheric refraction.
        /// </param>
        /// <returns>
        ///     The <see cref="double" /> representing Alt, Az
        /// </returns>
        public Tuple<double, double> CalculateAltAzFromRaDec(
            double ra, 
            double dec, 
            double latitude, 
            double longitude, 
            DateTime utcDateTime,
            bool adjustAtmosphericRefraction = false)
        {
            // Calculate the Hour angle
            var diff = utcDateTime - new DateTime(2000, 1, 1, 12, 00, 00, DateTimeKind.Utc);
            // Fractional days since 2000-01-01 12:00 UTC; DateTime subtraction ignores Kind, so
            // the argument's ticks are read as UTC whatever its Kind.
            var julianDateCycleDay = diff.TotalDays;

            // Greenwich Siderial Time
            // 100.46 + 0.985647 * d + long + 15 * UT
            var gst = (((100.46 + (0.985647 * julianDateCycleDay)) + longitude) + (15 * (utcDateTime.Hour + (utcDateTime.Minute / 60.0)) + 360)) % 360;

            // Local hour angle, in degrees
            var localHourAngle = (((gst - ra) + 360) % 360);
            // gst already includes the longitude, so it is the sidereal angle at the site and gst
            // - ra is the local hour angle in 0..360; seconds are ignored in the 15·UT term. The
            // target is then turned into a unit vector in the hour-angle/declination frame.
            var xj2k = (Math.Cos(localHourAngle * (Math.PI / 180)) * Math.Cos(dec * (Math.PI / 180)));
            var yj2k = (Math.Sin(localHourAngle * (Math.PI / 180)) * Math.Cos(dec * (Math.PI / 180)));
            var zj2k = (Math.Sin(dec * (Math.PI / 180)));

            // Now coordinate rotation for an arbitrary telescope base
            var xhor = ((xj2k * Math.Cos((90 - latitude) * (Math.PI / 180))) - (zj2k * Math.Sin((90 - latitude) * (Math.PI / 180))));
            // The vector is rotated about the y axis by the colatitude (90 - latitude) so that z
            // points to the local zenith; y is unchanged by this rotation.
            var yhor = (yj2k);
            var zhor = ((xj2k * Math.Sin((90 - latitude) * (Math.PI / 180))) + (zj2k * Math.Cos((90 - latitude) * (Math.PI / 180))));

            // Convert to local az and alt
            var azimuth = (Math.Atan2(yhor, xhor) * 180 / Math.PI) + 180;
            // Altitude is the asin of the zenith component, and azimuth above is atan2 plus 180,
            // giving 0..360. Example: latitude 50, dec 50 and hour angle 0 give xhor 0 and zhor 1,
            // so the altitude is 90.
            var altitude = (Math.Asin(zhor) * 180 / Math.PI);
            // The tuple order is altitude, then azimuth.
            var result = new Tuple<double, double>(altitude, azimuth);

            return result;
        }

        /// <summary>
        ///     The calculate ra/dec from alt/az.
        /// </summary>
        /// <param name="alt">
        ///     The altitude.
        /// </param>
        /// <param name="az">
        ///     The azimuth.
        /// </param>
        /// <param name="latitude">
        ///     The latitude.
        /// </param>
        /// <param name="longitude">
        ///     The longitude.
        /// </param>
        /// <param name="utcDateTime">
        ///     The UTC date time.
        /// </param>
        /// <returns>
        ///     The <see cref="Tuple" />.
        /// </returns>
        public Tuple<double, double> CalculateRaDecFromAltAz(double alt, double az, double latitude, double longitude, DateTime utcDateTime)
        {
            // Calculate the Hour angle
            var diff = utcDateTime - new DateTime(2000, 1, 1, 12, 00, 00, DateTimeKind.Utc);
            // Uses the same day count and site sidereal angle as CalculateAltAzFromRaDec, so the
            // two conversions share one time scale.
            var julianDateCycleDay = diff.TotalDays;

            // Greenwich Sidereal Time
            // 100.46 + 0.985647 * d + long + 15 * UT
            var gst = (((100.46 + (0.985647 * julianDateCycleDay)) + longitude) + (15 * (utcDateTime.Hour + (utcDateTime.Minute / 60.0)) + 360)) % 360;

            // sin δ = cos alt · cos az · cos lat + sin alt · sin lat.
            var sinDec = ((Math.Cos(DegreesToRadians(alt)) * Math.Cos(DegreesToRadians(az)) * Math.Cos(DegreesToRadians(latitude)) + Math.Sin(DegreesToRadians(alt)) * Math.Sin(DegreesToRadians(latitude))));

            // Rounding can push the value just past ±1, where Math.Asin would return NaN, so it is
            // clamped first.
            sinDec = sinDec < -1 ? -1 : sinDec;
            sinDec = sinDec > 1 ? 1 : sinDec;
            var dec = RadiansToDegrees(Math.Asin(sinDec));
            // cos H comes from the spherical cosine rule using the declination just found.
            var cosHa = ((Math.Sin(DegreesToRadians(alt)) - Math.Sin(DegreesToRadians(dec)) * Math.Sin(DegreesToRadians(latitude))) / (Math.Cos(DegreesToRadians(dec)) * Math.Cos(DegreesToRadians(latitude))));

            // Clamped like sinDec so that Math.Acos stays defined.
            cosHa = cosHa < -1 ? -1 : cosHa;
            cosHa = cosHa > 1 ? 1 : cosHa;
            // Acos gives only 0..180, so the sign of the hour angle is lost here and is recovered
            // from the azimuth on the next line.
            var ha = RadiansToDegrees(Math.Acos(cosHa));

            // Azimuth above 180 means the western sky, where the hour angle is positive and ra =
            // gst - ha; otherwise ra = gst + ha. Example: alt 90 gives dec equal to the latitude,
            // cosHa 1 and ha 0, so ra equals gst.
            var ra = (az > 180) ? gst - ha : gst + ha;

            // gst ± ha lies between -180 and 540, so adding 360 before % 360 maps ra into 0..360;
            // the tuple order is ra, then dec.
            var result = new Tuple<double, double>((ra + 360) % 360, dec);

            return result;
        }

        /// <summary>
        ///     The get solar system objects for UTC datetime.
        /// </summary>
        /// <param name="utcDateTime">
        ///     The UTC date time.
        /// </param>
        /// <param name="sunAndMoonOnly">
        ///     The sun and moon only.
        /// </param>
        /// <returns>
        ///     The
        ///     <see cref="List" />
        ///     .
        /// </returns>
        public List<SolarSystemObjectEntity> GetSolarSystemObjectsForUtcDateTime(DateTime utcDateTime, bool sunAndMoonOnly)
        {
            // The list order is always: Sun first, then planets in dataset order unless
            // sunAndMoonOnly is set, then the Moon last.
            var result = new List<SolarSystemObjectEntity>();
            // Julian centuries since J2000 from the full UTC date and time, unlike the sunrise
            // calculation, which uses midnight only.
            double julianCenturiesSinceJ2000 = (utcDateTime.ToOADate() + 2415018.5 - 2451545) / 36525;

            // Earth orbit information
            var earthDataRow = this.planetInfoDataset.Object.First(s => s.Name == "Earth");
            // First throws InvalidOperationException when no row is named "Earth"; with zero
            // adjustments, Earth's position comes back heliocentric.
            var earthLocation =
                this.CalculatePosition(julianCenturiesSinceJ2000, earthDataRow, 0, 0, 0);

            // The sun is seen from the earth in the opposite direction
            var sunX = -earthLocation.HeliocentricX;
            var sunY = -earthLocation.HeliocentricY;
            var sunZ = -earthLocation.HeliocentricZ;
            // The Sun's vector is minus Earth's heliocentric vector; its RA is the atan2 angle
            // shifted into 0..360, and its declination is atan2 of z over the horizontal length.
            var sunRaDegrees = Math.Atan2(sunY, sunX) * 180 / Math.PI;
            sunRaDegrees = sunRaDegrees < 0 ? 360 + sunRaDegrees : sunRaDegrees;
            var sunDecDegrees = Math.Atan2(sunZ, Math.Sqrt((sunX * sunX) + (sunY * sunY))) * 180 / Math.PI;
            // The Sun entry stores that Earth-relative vector as its coordinates.
            result.Add(
                new SolarSystemObjectEntity(
                    "Sun",
                    sunRaDegrees,
                    sunDecDegrees,
                    sunX,
                    sunY,
                    sunZ));

            // With sunAndMoonOnly true the planet loop is skipped, leaving only the Sun and the
            // Moon.
            if (!sunAndMoonOnly)
            {
                // Get the orbital positions and calculate the rectangular coordinates for each of the planets
                foreach (var planet in this.planetInfoDataset.Object.Where(s => s.Name != "Earth"))
                {
                    // Passing Earth's heliocentric coordinates as adjustments makes
                    // CalculatePosition subtract them, so each planet's RA/Dec is as seen from
                    // Earth.
                    result.Add(
                        this.CalculatePosition(
                            julianCenturiesSinceJ2000,
                            planet,
                            earthLocation.HeliocentricX,
                            earthLocation.HeliocentricY,
                            earthLocation.HeliocentricZ));
                }
            }

            // Call the Lunar position calculation for current time
            MoonRaDecDist moonPosition = MoonCalc.GetMoonPosition(utcDateTime);
            // The moon calculator's ra and dec are converted from radians to degrees here, and the
            // entry's x, y and z are left at 0.
            result.Add(new SolarSystemObjectEntity(
                        "Moon",
                        moonPosition.ra * 180.0 / Math.PI,
                        moonPosition.dec * 180.0 / Math.PI,
                        0,
                        0,
                        0));

            return result;
        }
        #endregion

        #region Methods

        /// <summary>
        ///     The convert humidity to dewpoint.
        /// </summary>
        /// <param name="humidity">
        ///     The humidity.
        /// </param>
        /// <param name="temperature">
        ///     The temperature.
        /// </param>
        /// <returns>
        ///     The <see cref="double?" />.
        /// </returns>
        public double? ConvertHumidityToDewpoint(double humidity, double temperature)
        {
            // Temperature is too low
            if (temperature < -273.15)
            {
                return null;
            }

            // Wrong humidity or temperature too high
            if (humidity < 0 || humidity > 100 || temperature > 100)
            {
                // Null is returned for humidity outside 0..100, for temperature above 100 and for
                // temperature below -273.15, so callers must handle a missing value.
                return null;
            }

            // Applies an exponential in temperature, scales it by humidity/100, takes log10, and
            // inverts the same exponential to get the dew point. At 100% humidity it returns the
            // input temperature (20 gives 20), and lower humidity gives a lower value.
            return 240.7263 / ((7.591386 / Math.Log10(6.116441 * Math.Pow(10, 7.591386 * temperature / (temperature + 240.7263)) * humidity / 100.0 / 6.116441)) - 1);
        }

        /// <summary>
        ///     The load dataset files.
        /// </summary>
        private void LoadDatasetFiles()
        {
            // Builds a new typed DataSet and fills it from the resource text; if XDocument.Parse
            // throws on that text, the exception surfaces from the constructor.
            this.planetInfoDataset = new SolarSystemInfo();
            planetInfoDataset.ReadXml(XDocument.Parse(Resources.SolarSystemInfo).CreateReader());
        }

        /// <summary>
        ///     The calculate position of a celestial body.
        /// </summary>
        /// <param name="julianCenturiesSinceJ2000">
        ///     The julian centuries since j 2000.
        /// </param>
        /// <param name="orbitInfo">
        ///     The orbit info.
        /// </param>
        /// <param name="xAdjustment">
        ///     The x adjustment.
        /// </param>
        /// <param name="yAdjustment">
        ///     The y adjustment.
        /// </param>
        /// <param name="zAdjustment">
        ///     The z adjustment.
        /// </param>
        /// <returns>
        ///     The <see cref="SolarSystemObjectEntity" />.
        /// </returns>
        private SolarSystemObjectEntity CalculatePosition(double julianCenturiesSinceJ2000, SolarSystemInfo.ObjectRow orbitInfo, double xAdjustment, double yAdjustment, double zAdjustment)
        {
            // Each element is its J2000 value plus a per-century rate times T, so all elements
            // vary linearly with time.
            var semiMajorAxis = orbitInfo.SemiMajorAxis + (orbitInfo.SemiMajorAxisCenturyAdjustment * julianCenturiesSinceJ2000);
            var eccentricity = orbitInfo.Eccentricity + (orbitInfo.EccentricityCenturyAdjustment * julianCenturiesSinceJ2000);
            var inclination = orbitInfo.Inclination + (orbitInfo.InclinationCenturyAdjustment * julianCenturiesSinceJ2000);
            var meanLongitude = orbitInfo.MeanLongitude + (orbitInfo.MeanLongitudeCenturyAdjustment * julianCenturiesSinceJ2000);
            var perihelionLongitude = orbitInfo.PerihelionLongitude + (orbitInfo.PerihelionLongitudeCenturyAdjustment * julianCenturiesSinceJ2000);
            var nodeLongitude = orbitInfo.NodeLongitude + (orbitInfo.NodeLongitudeCenturyAdjustment * julianCenturiesSinceJ2000);
            // The argument of perihelion is the longitude of perihelion minus the longitude of the
            // node.
            var argumentOfPerihelion = perihelionLongitude - nodeLongitude;
            // Mean anomaly is mean longitude minus perihelion longitude, plus B·T², C·cos(F·T) and
            // S·sin(F·T), with F in degrees converted to radians; rows with those coefficients at
            // 0 reduce to the plain difference.
            var meanAnomaly = (meanLongitude - perihelionLongitude) + (orbitInfo.MeanAnomalyCoefficientB * Math.Pow(julianCenturiesSinceJ2000, 2)) + (orbitInfo.MeanAnomalyCoefficientC * Math.Cos((orbitInfo.MeanAnomalyCoefficientF * Math.PI / 180) * julianCenturiesSinceJ2000)) + (orbitInfo.MeanAnomalyCoefficientS * Math.Sin((orbitInfo.MeanAnomalyCoefficientF * Math.PI / 180) * julianCenturiesSinceJ2000));

            // Reduce the mean anomaly modulo 360
            meanAnomaly = meanAnomaly % 360;

            // Calculate the eccentric anomaly
            // In first iteration use the mean anomaly as a first guess
            var eccentricAnomaly = meanAnomaly + ((eccentricity * 180 / Math.PI) * Math.Sin((meanAnomaly * Math.PI) / 180));
            // C# % keeps the sign, so M lies in -360..360; the start guess above, E = M + e·sin M,
            // turns e into degrees (e·180/π) so that both sides are in degrees.
            double deltaEccentricAnomaly;

            do
            {
                // Newton step for Kepler's equation M = E - e·sin E in degrees: (M - (E - e°·sin
                // E)) / (1 - e·cos E), repeated while the step's size is above 0.000001.
                deltaEccentricAnomaly = (meanAnomaly - (eccentricAnomaly - ((eccentricity * 180 / Math.PI) * Math.Sin((eccentricAnomaly * Math.PI) / 180)))) / (1 - (eccentricity * Math.Cos((eccentricAnomaly * Math.PI) / 180)));
                eccentricAnomaly += deltaEccentricAnomaly;

                // Precision we want to accept...
            }
            while (Math.Abs(deltaEccentricAnomaly) > 0.000001);

            // Now we have the eccentric anomaly so we calculate the helliocentric coordinates
            var orbitalX = semiMajorAxis * (Math.Cos((eccentricAnomaly * Math.PI) / 180) - eccentricity);
            // Position in the orbit plane with perihelion on the x axis: x = a(cos E - e), y =
            // a√(1 - e²)·sin E, in the units of SemiMajorAxis.
            var orbitalY = semiMajorAxis * Math.Sqrt(1 - Math.Pow(eccentricity, 2)) * Math.Sin((eccentricAnomaly * Math.PI) / 180);

            // Calculate the positional transformation
            var x1 = ((Math.Cos((argumentOfPerihelion * Math.PI) / 180) * Math.Cos((nodeLongitude * Math.PI) / 180)) - (Math.Sin((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((nodeLongitude * Math.PI) / 180) * Math.Cos((inclination * Math.PI) / 180))) * orbitalX + ((-Math.Sin((argumentOfPerihelion * Math.PI) / 180) * Math.Cos((nodeLongitude * Math.PI) / 180)) - (Math.Cos((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((nodeLongitude * Math.PI) / 180) * Math.Cos((inclination * Math.PI) / 180))) * orbitalY;
            // x1, y1 and z1 apply the rotations by argument of perihelion, inclination and node
            // longitude, turning orbit-plane coordinates into heliocentric ecliptic ones.
            var y1 = ((Math.Cos((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((nodeLongitude * Math.PI) / 180)) + (Math.Sin((argumentOfPerihelion * Math.PI) / 180) * Math.Cos((nodeLongitude * Math.PI) / 180) * Math.Cos((inclination * Math.PI) / 180))) * orbitalX + ((-Math.Sin((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((nodeLongitude * Math.PI) / 180)) + (Math.Cos((argumentOfPerihelion * Math.PI) / 180) * Math.Cos((nodeLongitude * Math.PI) / 180) * Math.Cos((inclination * Math.PI) / 180))) * orbitalY;
            var z1 = (Math.Sin((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((inclination * Math.PI) / 180) * orbitalX) + (Math.Cos((argumentOfPerihelion * Math.PI) / 180) * Math.Sin((inclination * Math.PI) / 180) * orbitalY);

            // Correct for the ecliptic being offest from equitorial coordinates.
            var xh = x1;
            // Rotates about the x axis by the fixed angle 0.4090926102968565, passed directly to
            // Math.Cos and Math.Sin as radians, to go from ecliptic to equatorial axes; x is
            // unchanged.
            var yh = (Math.Cos(0.4090926102968565) * y1) - (Math.Sin(0.4090926102968565) * z1);
            var zh = (Math.Sin(0.4090926102968565) * y1) + (Math.Cos(0.4090926102968565) * z1);

            // Correct for inputs
            xh -= xAdjustment;
            // Subtracting the adjustments moves the origin: zeros keep it heliocentric, while
            // Earth's coordinates make it geocentric.
            yh -= yAdjustment;
            zh -= zAdjustment;

            // Calculate the position based on our corrected x,y,z
            var raDegrees = (Math.Atan2(yh, xh) * 180) / Math.PI;

            // Correct negative values into the 0 to 360 range
            raDegrees = raDegrees < 0 ? 360 + raDegrees : raDegrees;

            // Declination from atan2(z, horizontal length) lies in -90..90; the RA above was
            // already mapped into 0..360.
            var decDegrees = Math.Atan2(zh, Math.Sqrt((xh * xh) + (yh * yh))) * 180 / Math.PI;
            // The entity stores the adjusted vector, not the heliocentric one, so for planets it
            // holds Earth-relative coordinates.
            var result = new SolarSystemObjectEntity(orbitInfo.Name, raDegrees, decDegrees, xh, yh, zh);

            return result;
        }

        #endregion
    }
}
