/*
 * Serializable choice of weather data source, where None is 1, not 0.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum WeatherInfoSource
    {
        None = 1, 
        OpenWeatherMap = 2,
        Ascom = 3
    }
}
