/*
 * Reads weather and sky readings from an ASCOM ObservingConditions driver, chosen by its device id
 * (ProgID). The device is connected when the source is created; the readings it implements are
 * found then (a driver throws for readings it does not implement) and read on every request.
 * Property names are those of ObservingConditionsEntity, so ObservingConditionsService can copy
 * selected readings from a second device by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ASCOM.DriverAccess;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.SharedServices.Models
{
    /// <summary>
    /// Owns one connected driver instance from construction until Disconnect; after Disconnect
    /// every reading request fails instead of reconnecting.
    /// </summary>
    public class AscomObservingConditionsSource
    {
        /// <summary>
        /// Each entry maps an entity property name to the driver property that supplies it. The
        /// constructor probes these keys and each request reads them, but a new entry reaches the
        /// entity only once it is also passed to the constructor call below.
        /// </summary>
        private static readonly Dictionary<string, Func<ObservingConditions, double>> Readings = new Dictionary<string, Func<ObservingConditions, double>>
        {
            { nameof(ObservingConditionsEntity.AveragePeriod), d => d.AveragePeriod },
            { nameof(ObservingConditionsEntity.CloudCover), d => d.CloudCover },
            { nameof(ObservingConditionsEntity.DewPoint), d => d.DewPoint },
            { nameof(ObservingConditionsEntity.Humidity), d => d.Humidity },
            { nameof(ObservingConditionsEntity.Pressure), d => d.Pressure },
            { nameof(ObservingConditionsEntity.RainRate), d => d.RainRate },
            { nameof(ObservingConditionsEntity.SkyBrightness), d => d.SkyBrightness },
            { nameof(ObservingConditionsEntity.SkyQuality), d => d.SkyQuality },
            { nameof(ObservingConditionsEntity.SkyTemperature), d => d.SkyTemperature },
            { nameof(ObservingConditionsEntity.StarFWHM), d => d.StarFWHM },
            { nameof(ObservingConditionsEntity.Temperature), d => d.Temperature },
            { nameof(ObservingConditionsEntity.WindDirection), d => d.WindDirection },
            { nameof(ObservingConditionsEntity.WindGust), d => d.WindGust },
            { nameof(ObservingConditionsEntity.WindSpeed), d => d.WindSpeed }
        };

        private readonly IAstroCalcService _astroCalcService;
        private readonly List<string> _implementedPropertyNames;
        private ObservingConditions _device;

        public AscomObservingConditionsSource(string ascomDeviceId, IAstroCalcService astroCalcService)
        {
            // Null, empty and whitespace-only ids are rejected before any driver object is
            // created.
            if (string.IsNullOrWhiteSpace(ascomDeviceId))
            {
                throw new ArgumentException("No ASCOM observing conditions device selected");
            }

            _astroCalcService = astroCalcService;
            // The device has to be created and connected before the probe on the following line,
            // because ReadValue reads from _device.
            _device = new ObservingConditions(ascomDeviceId);
            _device.Connected = true;
            // Each reading is tried once, here; a driver property that throws at this moment is
            // left out for the life of this source, even if it would answer later. A getter that
            // does not throw always yields a number, so null means it threw.
            _implementedPropertyNames = Readings.Keys.Where(name => ReadValue(name) != null).ToList();
        }

        /// <summary>
        /// The readings (ObservingConditionsEntity property names) that the device implements.
        /// </summary>
        public IEnumerable<string> AscomObservingConditionsImplementedPropertyNames => _implementedPropertyNames;

        /// <summary>
        /// Runs the driver calls on a thread-pool thread and reads every implemented reading afresh
        /// on each call; nothing is cached between calls.
        /// </summary>
        public async Task<ObservingConditionsEntity> GetObservingConditionsEntityFromAscomObservationConditions()
        {
            return await Task.Run(() =>
            {
                // Disconnect sets the field to null; this exception surfaces when the returned
                // task is awaited.
                if (_device == null)
                {
                    throw new InvalidOperationException("The ASCOM observing conditions device is disconnected");
                }

                // Readings left out by the probe are null without any call to the driver, and an
                // implemented one that throws now is null too, because ReadValue swallows the
                // exception.
                var values = Readings.Keys.ToDictionary(name => name,
                    name => _implementedPropertyNames.Contains(name) ? ReadValue(name) : null);

                // Without a dew point reading it is calculated from humidity and temperature
                var dewPoint = values[nameof(ObservingConditionsEntity.DewPoint)];
                var humidity = values[nameof(ObservingConditionsEntity.Humidity)];
                var temperature = values[nameof(ObservingConditionsEntity.Temperature)];
                // The dew point is calculated only when the device gives none and both humidity
                // and temperature are present. The result is rounded to one decimal with the
                // default to-even rule of Math.Round, so 6.75 gives 6.8 and 6.25 gives 6.2. A null
                // from the service leaves the dew point null.
                if (dewPoint == null && humidity != null && temperature != null)
                {
                    var calculatedDewpoint = _astroCalcService.ConvertHumidityToDewpoint(humidity.Value, temperature.Value);
                    dewPoint = calculatedDewpoint.HasValue ? (double?)Math.Round(calculatedDewpoint.Value, 1) : null;
                }

                // The arguments are positional and must follow the parameter order of the entity
                // constructor. The time stamp is the local time of the read, and the possibly
                // calculated dew point takes the place of the raw reading.
                return new ObservingConditionsEntity(DateTime.Now,
                    values[nameof(ObservingConditionsEntity.AveragePeriod)],
                    _device.Description,
                    null,
                    values[nameof(ObservingConditionsEntity.CloudCover)],
                    dewPoint,
                    humidity,
                    values[nameof(ObservingConditionsEntity.Pressure)],
                    values[nameof(ObservingConditionsEntity.RainRate)],
                    values[nameof(ObservingConditionsEntity.SkyBrightness)],
                    values[nameof(ObservingConditionsEntity.SkyQuality)],
                    values[nameof(ObservingConditionsEntity.SkyTemperature)],
                    values[nameof(ObservingConditionsEntity.StarFWHM)],
                    temperature,
                    values[nameof(ObservingConditionsEntity.WindDirection)],
                    values[nameof(ObservingConditionsEntity.WindGust)],
                    values[nameof(ObservingConditionsEntity.WindSpeed)]);
            });
        }

        public void Disconnect()
        {
            // The field is cleared before the driver is released, so a second call returns at once
            // and later reads throw InvalidOperationException.
            var device = _device;
            _device = null;

            if (device == null)
            {
                return;
            }

            // Dispose runs even when setting Connected to false throws, and that exception still
            // reaches the caller.
            try
            {
                device.Connected = false;
            }
            finally
            {
                device.Dispose();
            }
        }

        /// <summary>
        /// The reading's value, null when the driver does not implement it or fails to give it.
        /// </summary>
        private double? ReadValue(string propertyName)
        {
            // Catches every exception, so both the probe in the constructor and each later read
            // treat a failing driver property as a missing reading.
            try
            {
                return Readings[propertyName](_device);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
