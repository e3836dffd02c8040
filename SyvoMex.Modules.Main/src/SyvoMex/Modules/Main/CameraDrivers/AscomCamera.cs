/*
 * A camera behind an ASCOM driver (ASCOM.DriverAccess.Camera, chosen by its ProgID): connects,
 * exposes the capture window at the current binning with the gain, waits for the image, converts the
 * driver's x-first image array (over several cores if set) and controls the cooler. With
 * "Log ASCOM Raw Image Array as File" the array as received is written to the logging folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    internal class AscomCamera : CameraDeviceBase
    {
        /// <summary>
        /// How long each wait for ImageReady lasts, and so the longest delay before a cancellation
        /// is noticed.
        /// </summary>
        private const int ImageReadyPollMilliseconds = 50;

        private readonly Camera camera;
        private readonly bool useMultiCore;
        /// <summary>
        /// Null switches logging off; ApplyCameraSettings sets it to the logging directory only
        /// while the setting is on.
        /// </summary>
        private string rawImageArrayLogFolder;

        public AscomCamera(string progId, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService, bool useMultiCore)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            this.useMultiCore = useMultiCore;
            camera = new Camera(progId);
            // The driver must be connected before the properties read on the next line.
            camera.Connected = true;
            // ExposureMin is in seconds, so multiplying by 1000 gives milliseconds. The last
            // argument is true when the driver reports 0 as its minimum.
            CameraInfo = new CameraInfoEntity(camera.Name, null, camera.CanSetCCDTemperature, camera.ExposureMin * 1000, camera.ExposureMin == 0);
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            rawImageArrayLogFolder = settings.LogRawImageArray ? settings.LoggingDirectory : null;
        }

        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            // Binning is set first because the window below is computed in binned pixels.
            camera.BinX = (short)binning;
            camera.BinY = (short)binning;
            // CameraXSize and CameraYSize are unbinned, and Window divides them by the binning.
            // ASCOM takes StartX and NumX in binned pixels, so the window is passed on unchanged:
            // 4000 wide at binning 2 gives NumX 2000.
            Rectangle window = Window(camera.CameraXSize, camera.CameraYSize);
            camera.StartX = window.X;
            camera.StartY = window.Y;
            camera.NumX = window.Width;
            camera.NumY = window.Height;
            if (gain.HasValue)
                camera.Gain = (short)gain.Value;

            // The second argument asks for a light frame, so a dark frame is taken with it false.
            camera.StartExposure(exposureSeconds, !isDark);
            while (!camera.ImageReady)
            {
                // WaitOne returns true only when the token is cancelled; otherwise it just sleeps
                // one poll interval.
                if (cancellationToken.WaitHandle.WaitOne(ImageReadyPollMilliseconds))
                {
                    if (camera.CanAbortExposure)
                        camera.AbortExposure();
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // The driver's array is indexed [x, y], so dimension 0 is the width.
            var image = (int[,])camera.ImageArray;
            if (!string.IsNullOrWhiteSpace(rawImageArrayLogFolder))
                LogImageArray(image);

            int width = image.GetLength(0);
            int height = image.GetLength(1);
            var pixels = new int[width * height];
            // Each row y writes only pixels[y*width .. y*width+width-1], so rows copied in
            // parallel never overlap.
            Action<int> copyRow = y =>
            {
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = image[x, y];
            };
            if (useMultiCore)
                Parallel.For(0, height, copyRow);
            else
                for (int y = 0; y < height; y++)
                    copyRow(y);

            return new Frame
            {
                Pixels = pixels,
                Width = width,
                Height = height,
                BitsPerPixel = (int)Math.Ceiling(Math.Log(camera.MaxADU + 1d, 2)),
                PixelWidth = (float)(camera.PixelSizeX * binning),
                PixelHeight = (float)(camera.PixelSizeY * binning),
                SensorType = SensorType(),
                Gain = camera.Gain
            };
        }

        /// <summary>Writes the array as the driver gave it, one line per y, to a file named after the time.</summary>
        private void LogImageArray(int[,] image)
        {
            // The name has one-second resolution, so two arrays logged in the same second share a
            // file name and the later one replaces the earlier.
            string file = Path.Combine(rawImageArrayLogFolder, $"AscomImageArray_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt");
            File.WriteAllLines(file, Enumerable.Range(0, image.GetLength(1))
                .Select(y => string.Join(" ", Enumerable.Range(0, image.GetLength(0)).Select(x => image[x, y]))));
        }

        private CameraSensorType SensorType()
        {
            switch (camera.SensorType)
            {
                case ASCOM.DeviceInterface.SensorType.Monochrome:
                    return CameraSensorType.Monochrome;
                case ASCOM.DeviceInterface.SensorType.RGGB:
                    // The Bayer offsets shift the RGGB pattern. Offset (0,0) gives index 0 (RGGB),
                    // (1,0) gives 1 (GRBG), (0,1) gives 2 (GBRG) and (1,1) gives 3 (BGGR).
                    int offset = camera.BayerOffsetX % 2 + 2 * (camera.BayerOffsetY % 2);
                    return new[] { CameraSensorType.RGGB, CameraSensorType.GRBG, CameraSensorType.GBRG, CameraSensorType.BGGR }[offset];
                // Colour sensor types other than RGGB are reported as Unknown.
                default:
                    return CameraSensorType.Unknown;
            }
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // The set point is written before the cooler is switched.
            camera.SetCCDTemperature = targetTemperature;
            camera.CoolerOn = enabled;
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            // Cooler power is read only when the driver can report it; otherwise it is null.
            double? power = camera.CanGetCoolerPower ? camera.CoolerPower : null;
            return Task.FromResult(new CoolerState(camera.CoolerOn, camera.SetCCDTemperature, camera.CCDTemperature, power));
        }

        /// <summary>Drivers of cameras without a temperature sensor throw on CCDTemperature: no temperature then.</summary>
        public override Task<double?> GetCcdTemperature()
        {
            try
            {
                return Task.FromResult<double?>(camera.CCDTemperature);
            }
            catch (ASCOM.DriverException)
            {
                return Task.FromResult<double?>(null);
            }
        }

        public override Task AbortExposure()
        {
            // A driver that cannot abort is left to finish the exposure.
            if (camera.CanAbortExposure)
                camera.AbortExposure();
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // The driver is disconnected before it is released.
            camera.Connected = false;
            camera.Dispose();
        }
    }
}
