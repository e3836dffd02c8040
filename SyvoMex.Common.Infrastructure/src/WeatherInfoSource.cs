/*
 * Serializable choice of weather data source, where None is 1, not 0. Ftp (weather data delivered
 * by FTP) is not read by the observing conditions service, which treats it like None.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum WeatherInfoSource
    {
        None = 1, 
        OpenWeatherMap = 2,
        Ascom = 3,
        Ftp = 4
    }
}
