/*
 * An Altair camera driven through the vendor's Altaircam wrapper: opens the camera by its id,
 * takes raw frames of the capture window at the current binning (8 or 16 bit, black level from the
 * settings) one per software trigger and controls the cooler. In pull mode the frame is pulled when
 * the camera signals it; in push mode the camera hands the frame to a callback.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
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
    internal class AltairCamera : CameraDeviceBase
    {
        private readonly Altaircam camera;
        private readonly Altaircam.ModelV2 model;
        private readonly AltairCameraOperationMode operationMode;
        private readonly int sensorWidth;
        private readonly int sensorHeight;
        private int width;
        private int height;
        /// <summary>
        /// Counts frames handed over by the SDK callbacks; Expose waits on it, and it starts at
        /// zero so the first wait blocks until a frame arrives.
        /// </summary>
        private readonly SemaphoreSlim frameArrived = new SemaphoreSlim(0);
        /// <summary>
        /// Written on the SDK callback thread before the semaphore is released, and read by Expose
        /// only after its wait returns.
        /// </summary>
        private byte[] frameBuffer;
        /// <summary>
        /// Starts true to match the 16-bit depth the constructor sets; ApplyCameraSettings changes
        /// this field and the camera option together, because buffer sizes and ToPixels depend on
        /// it.
        /// </summary>
        private bool sixteenBit = true;
        private bool coolerOn;
        private int coolerTarget;

        public AltairCamera(string cameraId, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService, AltairCameraOperationMode operationMode)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            this.operationMode = operationMode;
            var device = Altaircam.EnumV2().FirstOrDefault(d => d.id == cameraId);
            model = device.model ?? throw new ApplicationException($"Altair camera {cameraId} is not connected");
            camera = Altaircam.Open(cameraId) ?? throw new ApplicationException($"Altair camera {cameraId} could not be opened");
            // Unbinned sensor size, which Window divides by the binning for a whole-sensor
            // capture.
            camera.get_Size(out sensorWidth, out sensorHeight);
            // The minimum is in microseconds, so dividing by 1000 gives milliseconds: 100 µs
            // becomes 0.1 ms.
            camera.get_ExpTimeRange(out uint minExposureMicroseconds, out _, out _);
            bool hasCooler = (model.flag & (ulong)Altaircam.eFLAG.FLAG_TEC_ONOFF) != 0;
            CameraInfo = new CameraInfoEntity(device.displayname, null, hasCooler, minExposureMicroseconds / 1000d, false);

            // These options are set before streaming starts. Raw data at 16-bit depth matches
            // sixteenBit, and trigger mode means each frame waits for the Trigger(1) call in
            // Expose.
            camera.put_AutoExpoEnable(false);
            camera.put_Option(Altaircam.eOPTION.OPTION_RAW, 1);
            camera.put_Option(Altaircam.eOPTION.OPTION_BITDEPTH, 1);
            camera.put_Option(Altaircam.eOPTION.OPTION_TRIGGER, 1);
            // In push mode the SDK hands frames to OnFramePushed; in pull mode only events arrive,
            // and OnEvent pulls the image itself.
            bool started = operationMode == AltairCameraOperationMode.Push
                ? camera.StartPushModeV3(OnFramePushed, OnEvent)
                : camera.StartPullModeWithCallback(OnEvent);
            if (!started)
                throw new ApplicationException($"Altair camera {cameraId} could not be started in {operationMode} mode");
        }

        private void OnEvent(Altaircam.eEVENT cameraEvent)
        {
            // In push mode the frame also comes through OnFramePushed, so acting on the event here
            // as well would release the semaphore twice for one frame.
            if (cameraEvent != Altaircam.eEVENT.EVENT_IMAGE || operationMode != AltairCameraOperationMode.Pull)
                return;
            // The size comes from the window that the last Expose stored: for example, 1000 × 800
            // at 16 bit needs 1,600,000 bytes.
            var buffer = new byte[width * height * (sixteenBit ? 2 : 1)];
            // A failed pull releases nothing, so Expose keeps waiting until its token is
            // cancelled.
            if (camera.PullImageV2(buffer, sixteenBit ? 16 : 8, out _))
                FrameReady(buffer);
        }

        private void OnFramePushed(IntPtr data, ref Altaircam.FrameInfoV2 info, bool isSnap)
        {
            // The push callback sizes the buffer from the frame's own dimensions rather than from
            // the stored window.
            var buffer = new byte[(int)(info.width * info.height) * (sixteenBit ? 2 : 1)];
            Marshal.Copy(data, buffer, 0, buffer.Length);
            FrameReady(buffer);
        }

        private void FrameReady(byte[] buffer)
        {
            frameBuffer = buffer;
            frameArrived.Release();
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            sixteenBit = !settings.AltairCameraForce8Bit;
            camera.put_Option(Altaircam.eOPTION.OPTION_BITDEPTH, sixteenBit ? 1 : 0);
            camera.put_Option(Altaircam.eOPTION.OPTION_BLACKLEVEL, settings.AltairCameraOffset);
        }

        /// <param name="gain">Analogue gain in percent (100 = 1x); null keeps the camera's gain.</param>
        /// <remarks>The camera takes the window in unbinned sensor pixels and bins what it reads of it.</remarks>
        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            Rectangle window = Window(sensorWidth, sensorHeight);
            // Binning and ROI are set before every exposure. With binning 2, the window (10, 20,
            // 500, 400) becomes ROI (20, 40, 1000, 800).
            if (!camera.put_Option(Altaircam.eOPTION.OPTION_BINNING, binning) ||
                !camera.put_Roi((uint)(window.X * binning), (uint)(window.Y * binning), (uint)(window.Width * binning), (uint)(window.Height * binning)))
                throw new ApplicationException($"Altair camera refused the window {window} at binning {binning}");
            // Kept for OnEvent's buffer size and for ToPixels below.
            width = window.Width;
            height = window.Height;
            if (gain.HasValue && !camera.put_ExpoAGain((ushort)gain.Value))
                throw new ApplicationException($"Altair camera refused gain {gain.Value}");
            // The SDK takes microseconds, so 2.5 s becomes 2,500,000.
            if (!camera.put_ExpoTime((uint)(exposureSeconds * 1000000)))
                throw new ApplicationException($"Altair camera refused exposure time {exposureSeconds} s");
            // Wait(0) takes one count without blocking, so the loop ends as soon as the count is
            // zero.
            while (frameArrived.Wait(0))
            {
                // drop a frame left from an aborted exposure
            }
            // The trigger comes only after the drain, so the wait below can only be satisfied by
            // this exposure's frame.
            camera.Trigger(1);
            try
            {
                // There is no timeout; the wait ends only when a frame arrives or the token is
                // cancelled.
                frameArrived.Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Stops the pending trigger before rethrowing; the base class turns the
                // OperationCanceledException into a TaskCanceledException.
                camera.Trigger(0);
                throw;
            }

            camera.get_RawFormat(out uint fourCC, out uint bitsPerPixel);
            // The gain reported is the one the camera used, which is the camera's own setting when
            // gain was null.
            camera.get_ExpoAGain(out ushort gainUsed);
            return new Frame
            {
                Pixels = ToPixels(frameBuffer, width * height, sixteenBit),
                Width = width,
                Height = height,
                BitsPerPixel = (int)bitsPerPixel,
                PixelWidth = model.xpixsz * binning,
                PixelHeight = model.ypixsz * binning,
                SensorType = camera.MonoMode ? CameraSensorType.Monochrome : SensorType(fourCC),
                Gain = gainUsed
            };
        }

        /// <summary>The Bayer pattern spelt by the raw format's FourCC, e.g. "RGGB".</summary>
        private static CameraSensorType SensorType(uint fourCC)
        {
            // Byte i of the FourCC, low byte first, becomes character i: 0x42474752 spells R, G,
            // G, B, giving "RGGB".
            string pattern = new string(Enumerable.Range(0, 4).Select(i => (char)((fourCC >> (8 * i)) & 0xFF)).ToArray());
            // A pattern that names no CameraSensorType member gives Unknown.
            return Enum.TryParse(pattern, out CameraSensorType sensorType) ? sensorType : CameraSensorType.Unknown;
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // The SDK works in tenths of a degree, so −10 becomes −100. The set point is written
            // before the cooler is switched.
            camera.put_Temperature((short)(targetTemperature * 10));
            camera.put_Option(Altaircam.eOPTION.OPTION_TEC, enabled ? 1 : 0);
            // Remembered because GetCoolerState reports these values rather than reading them
            // back.
            coolerOn = enabled;
            coolerTarget = targetTemperature;
            return Task.CompletedTask;
        }

        public override async Task<CoolerState> GetCoolerState()
        {
            return new CoolerState(coolerOn, coolerOn ? coolerTarget : (double?)null, await GetCcdTemperature(), null);
        }

        public override Task<double?> GetCcdTemperature()
        {
            // Tenths of a degree: −125 becomes −12.5. A failed read gives null.
            return Task.FromResult<double?>(camera.get_Temperature(out short temperature) ? temperature / 10d : null);
        }

        public override Task AbortExposure()
        {
            camera.Trigger(0);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            camera.Close();
            frameArrived.Dispose();
        }
    }
}
