/*
 * Fetches current weather for a latitude and longitude from OpenWeatherMap and turns it into an
 * ObservingConditionsEntity. The public method builds the request URL, downloads the JSON on a
 * thread-pool task and picks the 2.5 or 3.0 parser depending on the configured URL. Each parser
 * copies the readings into the entity and adds a dew point derived from humidity and temperature
 * through the astro calculation service. The nested classes give Newtonsoft.Json the shapes to
 * deserialize both response formats into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using Newtonsoft.Json;

namespace SyvoMex.Modules.SharedServices.Models
{
    // https://openweathermap.org/current#one response


    public class OpenWeatherMapObservingConditionsSource
    {

        /// <summary>
        /// Base endpoint; its text also decides which response format the parsers expect.
        /// </summary>
        private readonly string _openWeatherMapApiUrl;
        private readonly string _openWeatherMapApiKey;

        /// <summary>
        /// Used only to derive dew point from humidity and temperature.
        /// </summary>
        private readonly IAstroCalcService _astroCalcService;

        public OpenWeatherMapObservingConditionsSource(string openWeatherMapApiUrl, string openWeatherMapApiKey, IAstroCalcService astroCalcService)
        {
            _openWeatherMapApiUrl = openWeatherMapApiUrl;
            _openWeatherMapApiKey = openWeatherMapApiKey;
            _astroCalcService = astroCalcService;
        }

        /// <summary>
        /// Wraps the blocking WebRequest call in Task.Run so awaiting callers are not held;
        /// network, HTTP or JSON errors surface as exceptions when the task is awaited.
        /// </summary>
        public async Task<ObservingConditionsEntity> GetObservationConditionsEntityFromOpenWeatherMap(double observationLattitude, double observationLongitude)
        {
            return await Task.Run(() =>
            {

                // Any URL containing "2.5" is treated as the 2.5 current-weather format, and every
                // other URL is treated as the 3.0 format with a "current" block.
                var isUsingApi25 = _openWeatherMapApiUrl.Contains("2.5");
                // Both branches send the same query. Coordinates use the invariant culture so 51.5
                // is always sent as "51.5" and never "51,5". The units=metric setting makes temp
                // arrive in degrees Celsius.
                var url =  (isUsingApi25) ? _openWeatherMapApiUrl + "?lat=" + observationLattitude.ToString(CultureInfo.InvariantCulture) + "&lon=" + observationLongitude.ToString(CultureInfo.InvariantCulture) + "&appid=" + _openWeatherMapApiKey + "&units=metric" :
                    _openWeatherMapApiUrl + "?lat=" + observationLattitude.ToString(CultureInfo.InvariantCulture) + "&lon=" + observationLongitude.ToString(CultureInfo.InvariantCulture) + "&appid=" + _openWeatherMapApiKey + "&units=metric";
                //Creating the HttpWebRequest
                var request = WebRequest.Create(url);
                //Sending the HttpWebRequest and getting the response
                var response = request.GetResponse();

                string responseString;

                // The whole body is read into memory before parsing, and the reader is disposed
                // once reading ends.
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    responseString = stream.ReadToEnd();
                }
                // The same isUsingApi25 flag picks both the target type and its parser, so the
                // JSON shape and the mapping always match.
                return (isUsingApi25) ? ParseOpenWeatherMapApi25ToEntity(JsonConvert.DeserializeObject<ResponseObject25>(responseString)) : ParseOpenWeatherMapApi30ToEntity(JsonConvert.DeserializeObject<ResponseObject30>(responseString));

            });
        }

        /// <summary>
        /// Maps the flat 2.5 layout (main, wind and clouds objects) onto the entity. A missing
        /// main, wind or clouds object causes a NullReferenceException.
        /// </summary>
        private ObservingConditionsEntity ParseOpenWeatherMapApi25ToEntity(ResponseObject25 values)
        {
            double? dewpoint = null;
            // Dew point is computed only when both inputs are present; otherwise it stays null. A
            // computed 9.87 is stored as 9.9.
            if (values.main.humidity.HasValue && values.main.temp.HasValue)
            {
                var calculatedDewpoint = _astroCalcService.ConvertHumidityToDewpoint(values.main.humidity.Value, values.main.temp.Value);
                dewpoint = calculatedDewpoint.HasValue ? (double?)Math.Round(calculatedDewpoint.Value,1) : null;
            }

            // Weather descriptions are joined with ", ", e.g. "light rain, mist". An empty weather
            // list makes Aggregate throw InvalidOperationException. Gust is passed as null because
            // the 2.5 Wind class has no gust field.
            return new ObservingConditionsEntity(DateTime.Now,0, "MostlyCloudy25", String.Join(",",values.weather.Select(w => w.description).Aggregate((i, j) => i + ", " + j)), values.clouds.all, dewpoint,
                values.main.humidity, values.main.pressure,null,null,null,null,null,values.main.temp, values.wind.deg, null,values.wind.speed
                );
        }

        /// <summary>
        /// Same mapping as the 2.5 parser, but reads everything from the single current object and
        /// also passes wind_gust.
        /// </summary>
        private ObservingConditionsEntity ParseOpenWeatherMapApi30ToEntity(ResponseObject30 values)
        {
            double? dewpoint = null;
            // The response's own dew_point is ignored here, and dew point is recomputed from
            // humidity and temperature so both formats derive it the same way.
            if (values.current.humidity.HasValue && values.current.temp.HasValue)
            {
                var calculatedDewpoint = _astroCalcService.ConvertHumidityToDewpoint(values.current.humidity.Value, values.current.temp.Value);
                dewpoint = calculatedDewpoint.HasValue ? (double?)Math.Round(calculatedDewpoint.Value, 1) : null;
            }

            return new ObservingConditionsEntity(DateTime.Now, 0, "MostlyCloudy30", String.Join(", ", values.current.weather.Select(w => w.description).Aggregate((i, j) => i + ", " + j)), values.current.clouds, dewpoint,
                values.current.humidity, values.current.pressure, null, null, null, null, null, values.current.temp, values.current.wind_deg, values.current.wind_gust,values.current.wind_speed
                );
        }

        public class Coordinates
        {
            public double lon { get; set; }
            public double lat { get; set; }
        }


        public class Weather
        {
            public int id { get; set; }
            public string main { get; set; }
            public string description { get; set; }
            public string icon { get; set; }
        }

        /// <summary>
        /// Nullable readings deserialize to null when a key is absent, which is why the parsers
        /// check HasValue before computing dew point.
        /// </summary>
        public class Main
        {
            public double? temp { get; set; }
            public double? pressure { get; set; }
            public double? humidity { get; set; }
            public double? temp_min { get; set; }
            public double? temp_max { get; set; }
        }

        public class Wind
        {
            public double? speed { get; set; }
            public double? deg { get; set; }
        }

        public class Clouds
        {
            public double? all { get; set; }
        }

        public class Sys
        {
            public int type { get; set; }
            public int id { get; set; }
            public string message { get; set; }
            public string country { get; set; }
            public double sunrise { get; set; }
            public double sunset { get; set; }
        }

        /// <summary>
        /// Root of the 2.5 response. Only weather, main, wind and clouds are read by the parser.
        /// </summary>
        public class ResponseObject25
        {
            public Coordinates Coordinates { get; set; }
            public List<Weather> weather { get; set; }
            public string @base { get; set; }
            public Main main { get; set; }
            public double? visibility { get; set; }
            public Wind wind { get; set; }
            public Clouds clouds { get; set; }
            public int dt { get; set; }
            public Sys sys { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public double cod { get; set; }
        }


        /// <summary>
        /// The current block of the 3.0 response. It holds the readings that the 2.5 format splits
        /// across main, wind and clouds.
        /// </summary>
        public class Current
        {
            public double? dt { get; set; }
            public double? sunrise { get; set; }
            public double? sunset { get; set; }
            public double? temp { get; set; }
            public double? feels_like { get; set; }
            public double? pressure { get; set; }
            public double? humidity { get; set; }
            public double? dew_point { get; set; }
            public double? uvi { get; set; }
            public double? clouds { get; set; }
            public double? visibility { get; set; }
            public double? wind_speed { get; set; }
            public double? wind_deg { get; set; }
            public double? wind_gust { get; set; }
            public List<Weather> weather { get; set; }
        }


        /// <summary>
        /// Root of the 3.0 response. Only current is read when mapping to the entity.
        /// </summary>
        public class ResponseObject30
        {
            public double lat { get; set; }
            public double lon { get; set; }
            public string timezone { get; set; }
            public int timezone_offset { get; set; }
            public Current current { get; set; }
        }







    }
}
