/*
 * A Starlight Xpress camera driven through ZenraRio on a handle found by SxCameraSelector: starts
 * the exposure on the camera's timer, waits for it (cancellable), reads the capture window at the
 * current binning and controls the cooler. SX cameras have no gain; the handle stays with the selector.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using ZenraRio;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    internal class SxCamera : CameraDeviceBase
    {
        /// <summary>The SDK times exposures in whole milliseconds.</summary>
        private const double MinExposureMilliseconds = 1;

        private readonly IntPtr handle;
        private readonly sxInfoPack info;
        private bool coolerOn;
        private int coolerTarget;

        public SxCamera(nint handle, string serial, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            this.handle = handle;
            info = sxInfo.readInfoPack(handle);
            CameraInfo = new CameraInfoEntity(info.cameraName, serial, info.hasCooler, MinExposureMilliseconds, false);
        }

        /// <remarks>The SDK takes the window in unbinned sensor pixels.</remarks>
        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            Rectangle window = Window(info.imageWidth, info.imageHeight);
            var exposure = new sxExposurePack
            {
                camHandle = handle,
                xOffset = (ushort)(window.X * binning),
                yOffset = (ushort)(window.Y * binning),
                imageWidth = (ushort)(window.Width * binning),
                imageHeight = (ushort)(window.Height * binning),
                xBin = (ushort)binning,
                yBin = (ushort)binning,
                exposureTime = (uint)Math.Max(MinExposureMilliseconds, Math.Round(exposureSeconds * 1000))
            };
            sxImage.makeExposure(exposure, false);
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(exposure.exposureTime));
            cancellationToken.ThrowIfCancellationRequested();

            int width = window.Width;
            int height = window.Height;
            var pixels = new ushort[width * height];
            sxImage.readImage(exposure, ref pixels);

            return new Frame
            {
                Pixels = Array.ConvertAll(pixels, p => (int)p),
                Width = width,
                Height = height,
                BitsPerPixel = info.bitsPerPixel,
                PixelWidth = info.pixelWidth * binning,
                PixelHeight = info.pixelHeight * binning,
                SensorType = CameraSensorType.Monochrome,
                Gain = null
            };
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            var state = sxUtilities.cooler(new sxCoolerPack { camHandle = handle, coolerON = enabled, setPoint = targetTemperature });
            coolerOn = state.coolerState;
            coolerTarget = targetTemperature;
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            return Task.FromResult(new CoolerState(coolerOn, coolerOn ? coolerTarget : (double?)null, sxUtilities.coolerTemp(handle), null));
        }

        public override Task<double?> GetCcdTemperature()
        {
            return Task.FromResult<double?>(info.hasCooler ? sxUtilities.coolerTemp(handle) : null);
        }

        /// <summary>An SX exposure ends with its timer; a cancelled capture simply does not read it.</summary>
        public override Task AbortExposure()
        {
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
        }
    }
}
