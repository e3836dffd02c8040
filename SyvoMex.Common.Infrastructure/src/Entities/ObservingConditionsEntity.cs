/*
 * Weather / observing conditions at one time, from OpenWeatherMap or an ASCOM ObservingConditions
 * driver (property names follow the ASCOM interface, so they can be copied by name). Each property
 * has a FITS header keyword (at most 8 characters) under which FitsService writes and reads it;
 * ToStringDictionary gives the set values as text for the weather view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoMex.Common.Infrastructure.Entities
{
    [Serializable]
    public class ObservingConditionsEntity
    {
        private static readonly Dictionary<string, string> PropertyNameFitsHeaderKeywords = new Dictionary<string, string>
        {
            { nameof(CreationDateTime), "WXDATE" },
            { nameof(AveragePeriod), "WXAVGPER" },
            { nameof(Description), "WXDESC" },
            { nameof(Weather), "WEATHER" },
            { nameof(CloudCover), "CLOUDCOV" },
            { nameof(DewPoint), "DEWPOINT" },
            { nameof(Humidity), "HUMIDITY" },
            { nameof(Pressure), "PRESSURE" },
            { nameof(RainRate), "RAINRATE" },
            { nameof(SkyBrightness), "SKYBRGHT" },
            { nameof(SkyQuality), "SKYQUAL" },
            { nameof(SkyTemperature), "SKYTEMP" },
            { nameof(StarFWHM), "STARFWHM" },
            { nameof(Temperature), "AMBTEMP" },
            { nameof(WindDirection), "WINDDIR" },
            { nameof(WindGust), "WINDGUST" },
            { nameof(WindSpeed), "WINDSPD" }
        };

        public ObservingConditionsEntity()
        {
        }

        public ObservingConditionsEntity(DateTime creationDateTime, double? averagePeriod, string description, string weather, double? cloudCover,
            double? dewPoint, double? humidity, double? pressure, double? rainRate, double? skyBrightness, double? skyQuality,
            double? skyTemperature, double? starFWHM, double? temperature, double? windDirection, double? windGust, double? windSpeed)
        {
            CreationDateTime = creationDateTime;
            AveragePeriod = averagePeriod;
            Description = description;
            Weather = weather;
            CloudCover = cloudCover;
            DewPoint = dewPoint;
            Humidity = humidity;
            Pressure = pressure;
            RainRate = rainRate;
            SkyBrightness = skyBrightness;
            SkyQuality = skyQuality;
            SkyTemperature = skyTemperature;
            StarFWHM = starFWHM;
            Temperature = temperature;
            WindDirection = windDirection;
            WindGust = windGust;
            WindSpeed = windSpeed;
        }

        public DateTime CreationDateTime { get; set; }

        /// <summary>Averaging period in hours.</summary>
        public double? AveragePeriod { get; set; }

        public string Description { get; set; }

        public string Weather { get; set; }

        /// <summary>Cloud cover in percent.</summary>
        public double? CloudCover { get; set; }

        /// <summary>Dew point in degrees Celsius.</summary>
        public double? DewPoint { get; set; }

        /// <summary>Relative humidity in percent.</summary>
        public double? Humidity { get; set; }

        /// <summary>Pressure in hPa.</summary>
        public double? Pressure { get; set; }

        /// <summary>Rain rate in mm per hour.</summary>
        public double? RainRate { get; set; }

        /// <summary>Sky brightness in Lux.</summary>
        public double? SkyBrightness { get; set; }

        /// <summary>Sky quality in magnitudes per square arc-second.</summary>
        public double? SkyQuality { get; set; }

        /// <summary>Sky temperature in degrees Celsius.</summary>
        public double? SkyTemperature { get; set; }

        /// <summary>Seeing, star full width half maximum in arc-seconds.</summary>
        public double? StarFWHM { get; set; }

        /// <summary>Ambient temperature in degrees Celsius.</summary>
        public double? Temperature { get; set; }

        /// <summary>Wind direction in degrees (0 = north, 90 = east).</summary>
        public double? WindDirection { get; set; }

        /// <summary>Wind gust in metres per second.</summary>
        public double? WindGust { get; set; }

        /// <summary>Wind speed in metres per second.</summary>
        public double? WindSpeed { get; set; }

        /// <summary>
        /// Property name to FITS header keyword, for every property of this entity.
        /// </summary>
        public static Dictionary<string, string> GetPropertyNameFitsHeaderKeywordDictionary()
        {
            return new Dictionary<string, string>(PropertyNameFitsHeaderKeywords);
        }

        /// <summary>
        /// The set values as text, by property name; values that are not set are left out.
        /// </summary>
        public Dictionary<string, string> ToStringDictionary()
        {
            var dictionary = new Dictionary<string, string>();
            foreach (var propertyName in PropertyNameFitsHeaderKeywords.Keys)
            {
                var value = GetType().GetProperty(propertyName).GetValue(this);
                switch (value)
                {
                    case null:
                        continue;
                    case DateTime dateTime:
                        dictionary.Add(propertyName, dateTime.ToString("G", CultureInfo.CurrentCulture));
                        break;
                    case double number:
                        dictionary.Add(propertyName, number.ToString(CultureInfo.CurrentCulture));
                        break;
                    default:
                        if (!string.IsNullOrWhiteSpace(value.ToString()))
                            dictionary.Add(propertyName, value.ToString());
                        break;
                }
            }

            return dictionary;
        }
    }
}
