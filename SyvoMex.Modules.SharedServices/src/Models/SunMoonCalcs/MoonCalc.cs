/*
 * Geocentric position of the Moon for a UTC instant, used by AstroCalcService for the Moon entry of
 * the solar system objects. A low-precision series (a handful of periodic terms in ecliptic
 * longitude, latitude and horizontal parallax, good to a few tenths of a degree) is turned into
 * equatorial right ascension and declination with the mean obliquity of the date.
 */
using System;

namespace SyvoMex.Modules.SharedServices.Models.SunMoonCalcs
{
    /// <summary>
    /// The Moon's geocentric equatorial position: ra and dec in radians, dist in kilometres.
    /// </summary>
    public class MoonRaDecDist
    {
        public double ra;
        public double dec;
        public double dist;

        public MoonRaDecDist(double ra, double dec, double dist)
        {
            this.ra = ra;
            this.dec = dec;
            this.dist = dist;
        }
    }

    public static class MoonCalc
    {
        private const double Rad = Math.PI / 180.0;
        private const double EarthRadiusKm = 6378.14;

        /// <summary>
        /// Returns the Moon's geocentric right ascension (0..2π) and declination in radians and its
        /// distance in km for the given UTC date and time.
        /// </summary>
        public static MoonRaDecDist GetMoonPosition(DateTime utcDateTime)
        {
            // Julian centuries since J2000.0
            var t = (utcDateTime.ToOADate() + 2415018.5 - 2451545.0) / 36525.0;

            // Ecliptic longitude and latitude (degrees) and horizontal parallax (degrees)
            var lambda = 218.32 + 481267.881 * t
                         + 6.29 * Sin(134.9 + 477198.85 * t)
                         - 1.27 * Sin(259.2 - 413335.38 * t)
                         + 0.66 * Sin(235.7 + 890534.23 * t)
                         + 0.21 * Sin(269.9 + 954397.70 * t)
                         - 0.19 * Sin(357.5 + 35999.05 * t)
                         - 0.11 * Sin(186.6 + 966404.05 * t);
            var beta = 5.13 * Sin(93.3 + 483202.03 * t)
                       + 0.28 * Sin(228.2 + 960400.87 * t)
                       - 0.28 * Sin(318.3 + 6003.18 * t)
                       - 0.17 * Sin(217.6 - 407332.20 * t);
            var parallax = 0.9508
                           + 0.0518 * Cos(134.9 + 477198.85 * t)
                           + 0.0095 * Cos(259.2 - 413335.38 * t)
                           + 0.0078 * Cos(235.7 + 890534.23 * t)
                           + 0.0028 * Cos(269.9 + 954397.70 * t);

            // Mean obliquity of the ecliptic
            var epsilon = (23.439291 - 0.0130042 * t) * Rad;

            var l = lambda * Rad;
            var b = beta * Rad;

            // Ecliptic to equatorial
            var ra = Math.Atan2(Math.Sin(l) * Math.Cos(epsilon) - Math.Tan(b) * Math.Sin(epsilon), Math.Cos(l));
            if (ra < 0)
            {
                ra += 2 * Math.PI;
            }

            var dec = Math.Asin(Math.Sin(b) * Math.Cos(epsilon) + Math.Cos(b) * Math.Sin(epsilon) * Math.Sin(l));
            var dist = EarthRadiusKm / Math.Sin(parallax * Rad);

            return new MoonRaDecDist(ra, dec, dist);
        }

        private static double Sin(double degrees)
        {
            return Math.Sin(degrees * Rad);
        }

        private static double Cos(double degrees)
        {
            return Math.Cos(degrees * Rad);
        }
    }
}
