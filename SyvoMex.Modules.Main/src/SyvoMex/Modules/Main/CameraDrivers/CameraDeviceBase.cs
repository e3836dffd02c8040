/*
 * What every camera class shares: the services it is built with, the settings every make honours
 * (binning, subframe, site, FITS object/telescope/filter/observer, bits-per-pixel override), and
 * turning a frame read from the camera into the ImageEntity the acquisition works on (exposure, gain,
 * sensor temperature and type, site, observation times, sunrise/sunset, observing conditions).
 * A make supplies its CameraInfo, its own settings, the exposure itself and its cooler.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    internal abstract class CameraDeviceBase : ICameraDevice
    {
        /// <summary>One frame as read from the camera.</summary>
        protected class Frame
        {
            public int[] Pixels;
            public int Width;
            public int Height;
            public int BitsPerPixel;
            public float PixelWidth;
            public float PixelHeight;
            public CameraSensorType SensorType;
            public double? Gain;
            /// <summary>Set when the frame brings its own exposure time and start (a file read from disk).</summary>
            public double? ExposureSeconds;
            public DateTime? UtcStart;
        }

        protected readonly IEventAggregator eventAggregator;
        private readonly IAstroCalcService astroCalcService;
        private readonly IObservingConditionsService observingConditionsService;

        protected int binning = 1;
        private double siteLatitude;
        private double siteLongitude;
        private string observedObject;
        private string telescope;
        private string filter;
        private string observer;
        private int? bitsPerPixelOverride;

        /// <summary>The subframe to capture in pixels of the binned frame, or null for the whole sensor.</summary>
        internal Rectangle? Subframe { get; set; }

        protected CameraDeviceBase(IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService)
        {
            this.eventAggregator = eventAggregator;
            this.astroCalcService = astroCalcService;
            this.observingConditionsService = observingConditionsService;
        }

        public CameraInfoEntity CameraInfo { get; protected set; }

        public Task ApplySettings(SettingsEntity settings)
        {
            binning = Math.Max(1, settings.BinningFactor);
            Subframe = settings.CaptureSubframe ? new Rectangle(settings.SubframeTopLeftX, settings.SubframeTopLeftY, settings.SubframeWidth, settings.SubframeHeight) : null;
            siteLatitude = settings.ObservationLattitude;
            siteLongitude = settings.ObservationLongitude;
            observedObject = settings.FitsObject;
            telescope = settings.FitsTelescope;
            filter = settings.FitsFilter;
            observer = settings.FitsObserver;
            bitsPerPixelOverride = settings.UseBitsPerPixelOverride ? settings.BitsPerPixelOverride : null;
            return Task.Run(() => ApplyCameraSettings(settings));
        }

        /// <summary>Hands the make's own settings to the camera.</summary>
        protected virtual void ApplyCameraSettings(SettingsEntity settings)
        {
        }

        /// <param name="gain">The gain to expose with; null keeps the make's gain setting.</param>
        public async Task<ImageEntity> CaptureImage(double exposureSeconds, int? gain, CancellationToken cancellationToken, bool isDark = false, AcquisitionOverrideSettingsEntity overrideSettings = null)
        {
            DateTime utcStart = DateTime.UtcNow;
            Frame frame;
            try
            {
                frame = await Task.Run(() => Expose(exposureSeconds, gain, isDark, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException e) when (e is not TaskCanceledException)
            {
                // the acquisition tells a stop from a failure by this type
                throw new TaskCanceledException("The capture was cancelled", e);
            }
            double? temperature = await GetCcdTemperature();
            exposureSeconds = frame.ExposureSeconds ?? exposureSeconds;
            utcStart = frame.UtcStart ?? utcStart;

            DateTime localStart = utcStart.ToLocalTime();
            var sunriseAndSunset = astroCalcService.GetTimeZoneSunriseAndSunsetDateTimes(siteLatitude, siteLongitude, utcStart, localStart);
            return new ImageEntity(frame.Pixels, bitsPerPixelOverride ?? frame.BitsPerPixel, frame.Width, frame.Height, frame.PixelWidth, frame.PixelHeight,
                CameraInfo.CameraName, frame.SensorType, exposureSeconds, null, observedObject, GlobalConstants.ApplicationName, telescope, filter, observer,
                utcStart.ToString(GlobalConstants.FitsDateTimeFormat, CultureInfo.InvariantCulture), localStart.ToString(GlobalConstants.FitsDateTimeFormat, CultureInfo.InvariantCulture),
                siteLatitude, siteLongitude, sunriseAndSunset?.Item1, sunriseAndSunset?.Item2, frame.Gain, temperature,
                observingConditions: observingConditionsService.GetCurrentObservingConditions());
        }

        /// <summary>
        /// Takes one exposure and reads the frame; runs on a worker thread. Cancellation aborts the
        /// exposure and throws OperationCanceledException (CaptureImage turns it into TaskCanceledException).
        /// </summary>
        protected abstract Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken);

        /// <summary>The window a make captures, in pixels of the binned frame: the subframe if one is set, else the whole sensor.</summary>
        protected Rectangle Window(int sensorWidth, int sensorHeight)
        {
            return Subframe ?? new Rectangle(0, 0, sensorWidth / binning, sensorHeight / binning);
        }

        /// <summary>The sensor type of a colour sensor from its Bayer pattern as the ZWO and SvBony SDKs number it (RG, BG, GR, GB from 0).</summary>
        protected static CameraSensorType BayerSensorType(int pattern)
        {
            switch (pattern)
            {
                case 1: return CameraSensorType.BGGR;
                case 2: return CameraSensorType.GRBG;
                case 3: return CameraSensorType.GBRG;
                default: return CameraSensorType.RGGB;
            }
        }

        public abstract Task SetCooler(bool enabled, int targetTemperature);

        public abstract Task<CoolerState> GetCoolerState();

        public abstract Task<double?> GetCcdTemperature();

        public abstract Task AbortExposure();

        public abstract void Dispose();

        /// <summary>Pixels of an 8-bit or little-endian 16-bit frame buffer.</summary>
        protected static int[] ToPixels(byte[] buffer, int count, bool sixteenBit)
        {
            var pixels = new int[count];
            for (int i = 0; i < count; i++)
                pixels[i] = sixteenBit ? buffer[2 * i] | buffer[2 * i + 1] << 8 : buffer[i];
            return pixels;
        }
    }
}
