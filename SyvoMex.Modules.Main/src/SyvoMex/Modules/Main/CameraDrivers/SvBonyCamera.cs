/*
 * An SVBONY camera driven through the SVBCameraSDK: opens the camera by its id, applies the SvBony
 * settings (gain, offset, white balance, frame speed, 8-bit output), takes single exposures of the
 * capture window at the current binning in soft-trigger mode and controls the cooler of cameras
 * that have one.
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
using SyvoMex.Common.Infrastructure.Interop;
using SyvoMex.Modules.Main.Model.CameraSelectors;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    /// <summary>
    /// Keeps one SVBONY camera open from construction to Dispose, with video capture running in
    /// soft-trigger mode; each Expose resets the format, sets gain and exposure, fires one software
    /// trigger and polls for the frame.
    /// </summary>
    internal class SvBonyCamera : CameraDeviceBase
    {
        /// <summary>
        /// Floor for the exposure sent to the SDK, in microseconds; CameraInfo reports it as 100 /
        /// 1000d = 0.1 ms.
        /// </summary>
        private const int MinExposureMicroseconds = 100;
        /// <summary>
        /// Timeout in milliseconds of each SVBGetVideoData call in Expose, which sets how often
        /// cancellation is checked while waiting for a frame.
        /// </summary>
        private const int FramePollMilliseconds = 100;

        private readonly int cameraId;
        /// <summary>
        /// Sensor size, colour flag and Bayer pattern, read once in the constructor; the capture
        /// window and the Frame's sensor type are built from it.
        /// </summary>
        private readonly SVB_CAMERA_PROPERTY property;
        private readonly float pixelSize;
        private int gainSetting;
        private bool eightBit;
        /// <summary>
        /// width and height hold the window size last sent by SetFormat; Expose sizes its buffer
        /// and Frame from them, so SetFormat must run before the buffer is allocated.
        /// </summary>
        private int width;
        private int height;

        public SvBonyCamera(int cameraId, CameraSelectionInfo selectionInfo, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            this.cameraId = cameraId;
            // Every step goes through Check, so the constructor stops at the first failing call
            // with an ApplicationException naming it.
            Check(SVBCameraSdk.SVBOpenCamera(cameraId), "SVBOpenCamera");
            Check(SVBCameraSdk.SVBGetCameraProperty(cameraId, out property), "SVBGetCameraProperty");
            Check(SVBCameraSdk.SVBGetCameraPropertyEx(cameraId, out SVB_CAMERA_PROPERTY_EX propertyEx), "SVBGetCameraPropertyEx");
            Check(SVBCameraSdk.SVBGetSensorPixelSize(cameraId, out pixelSize), "SVBGetSensorPixelSize");
            CameraInfo = new CameraInfoEntity(selectionInfo.CameraName, selectionInfo.Serial, propertyEx.bSupportControlTemp == SVB_BOOL.SVB_TRUE, MinExposureMicroseconds / 1000d, false);
            // In soft-trigger mode the running capture delivers a frame only after
            // SVBSendSoftTrigger; capture is started here and stays running between exposures.
            Check(SVBCameraSdk.SVBSetCameraMode(cameraId, SVB_CAMERA_MODE.SVB_MODE_TRIG_SOFT), "SVBSetCameraMode");
            Check(SVBCameraSdk.SVBStartVideoCapture(cameraId), "SVBStartVideoCapture");
        }

        /// <summary>
        /// Turns any SDK result other than SVB_SUCCESS into an ApplicationException carrying the
        /// call name and the error code.
        /// </summary>
        private static void Check(SVB_ERROR_CODE result, string call)
        {
            if (result != SVB_ERROR_CODE.SVB_SUCCESS)
                throw new ApplicationException($"SvBony SDK call {call} failed: {result}");
        }

        private void SetControl(SVB_CONTROL_TYPE control, int value)
        {
            Check(SVBCameraSdk.SVBSetControlValue(cameraId, control, value, SVB_BOOL.SVB_FALSE), "SVBSetControlValue " + control);
        }

        private int GetControl(SVB_CONTROL_TYPE control)
        {
            // The second out value is discarded and only the control value is returned; a failed
            // read throws through Check.
            Check(SVBCameraSdk.SVBGetControlValue(cameraId, control, out int value, out _), "SVBGetControlValue " + control);
            return value;
        }

        /// <summary>The output type and the capture window at the current binning; the SDK takes them while the capture is stopped.</summary>
        private void SetFormat()
        {
            Rectangle window = Window(property.MaxWidth, property.MaxHeight);
            width = window.Width;
            height = window.Height;
            // The capture is stopped before the output type and window change and restarted
            // afterwards, so the next soft trigger uses the new format.
            Check(SVBCameraSdk.SVBStopVideoCapture(cameraId), "SVBStopVideoCapture");
            // eightBit chooses RAW8 (one byte a pixel) or RAW16 (two bytes), which Expose matches
            // when sizing its buffer.
            Check(SVBCameraSdk.SVBSetOutputImageType(cameraId, eightBit ? SVB_IMG_TYPE.SVB_IMG_RAW8 : SVB_IMG_TYPE.SVB_IMG_RAW16), "SVBSetOutputImageType");
            Check(SVBCameraSdk.SVBSetROIFormat(cameraId, window.X, window.Y, width, height, binning), "SVBSetROIFormat");
            Check(SVBCameraSdk.SVBStartVideoCapture(cameraId), "SVBStartVideoCapture");
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            // Gain and the 8-bit flag are only stored here and take effect on the next Expose;
            // offset and frame speed go to the camera at once.
            gainSetting = settings.SvBonyCameraGain;
            eightBit = settings.SvBonyCameraForce8Bit;
            SetControl(SVB_CONTROL_TYPE.SVB_BLACK_LEVEL, settings.SvBonyCameraOffset);
            SetControl(SVB_CONTROL_TYPE.SVB_FRAME_SPEED_MODE, settings.SvBonyCameraFrameSpeed);
            // White balance is written only for colour cameras.
            if (property.IsColorCam == SVB_BOOL.SVB_TRUE)
            {
                SetControl(SVB_CONTROL_TYPE.SVB_WB_R, settings.SvBonyCameraRedBalance);
                SetControl(SVB_CONTROL_TYPE.SVB_WB_G, settings.SvBonyCameraGreenBalance);
                SetControl(SVB_CONTROL_TYPE.SVB_WB_B, settings.SvBonyCameraBlueBalance);
            }
        }

        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            // The format is set again on every exposure so a changed binning, window or 8-bit
            // setting takes effect.
            SetFormat();
            // A gain passed by the caller overrides the configured one; the gain actually used is
            // reported in the Frame.
            int gainToUse = gain ?? gainSetting;
            SetControl(SVB_CONTROL_TYPE.SVB_GAIN, gainToUse);
            // Seconds become whole microseconds, at least 100: 2.5 s gives 2,500,000, while
            // 0.00005 s gives 50 and is raised to 100.
            SetControl(SVB_CONTROL_TYPE.SVB_EXPOSURE, Math.Max(MinExposureMicroseconds, (int)(exposureSeconds * 1000000)));
            Check(SVBCameraSdk.SVBSendSoftTrigger(cameraId), "SVBSendSoftTrigger");

            // One byte a pixel for 8-bit, two for 16-bit: a 1920 by 1080 window in 16-bit needs
            // 4,147,200 bytes.
            var buffer = new byte[width * height * (eightBit ? 1 : 2)];
            // Deadline for the frame: twice the exposure plus 30 s, so a 60 s exposure is given up
            // after 150 s.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(exposureSeconds * 2 + 30);
            SVB_ERROR_CODE result;
            // Each call waits up to 100 ms; only a timeout before the deadline loops again, any
            // other result ends the loop, and between calls a cancellation throws
            // OperationCanceledException.
            while ((result = SVBCameraSdk.SVBGetVideoData(cameraId, buffer, buffer.Length, FramePollMilliseconds)) == SVB_ERROR_CODE.SVB_ERROR_TIMEOUT && DateTime.UtcNow < giveUp)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // A timeout past the deadline, or any other error, throws here.
            Check(result, "SVBGetVideoData");

            return new Frame
            {
                Pixels = ToPixels(buffer, width * height, !eightBit),
                Width = width,
                Height = height,
                BitsPerPixel = eightBit ? 8 : 16,
                PixelWidth = pixelSize * binning,
                PixelHeight = pixelSize * binning,
                SensorType = property.IsColorCam == SVB_BOOL.SVB_TRUE ? BayerSensorType((int)property.BayerPattern) : CameraSensorType.Monochrome,
                Gain = gainToUse
            };
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // The SDK takes the target in tenths of a degree, so -10 is sent as -100; the target
            // is set before the cooler is switched on or off.
            SetControl(SVB_CONTROL_TYPE.SVB_TARGET_TEMPERATURE, targetTemperature * 10);
            SetControl(SVB_CONTROL_TYPE.SVB_COOLER_ENABLE, enabled ? 1 : 0);
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            // Temperatures come back in tenths and are divided by 10 (-100 reads -10.0); cooler
            // power is passed on unscaled.
            return Task.FromResult(new CoolerState(GetControl(SVB_CONTROL_TYPE.SVB_COOLER_ENABLE) != 0, GetControl(SVB_CONTROL_TYPE.SVB_TARGET_TEMPERATURE) / 10d,
                GetControl(SVB_CONTROL_TYPE.SVB_CURRENT_TEMPERATURE) / 10d, GetControl(SVB_CONTROL_TYPE.SVB_COOLER_POWER)));
        }

        public override Task<double?> GetCcdTemperature()
        {
            // Current sensor temperature from tenths of a degree: 235 gives 23.5.
            return Task.FromResult<double?>(GetControl(SVB_CONTROL_TYPE.SVB_CURRENT_TEMPERATURE) / 10d);
        }

        public override Task AbortExposure()
        {
            // the SDK has no abort of a triggered frame: restarting the capture drops it
            SVBCameraSdk.SVBStopVideoCapture(cameraId);
            // The results of both calls are not checked, so this never throws on an SDK error.
            SVBCameraSdk.SVBStartVideoCapture(cameraId);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // Stops the capture before closing the camera; neither result is checked.
            SVBCameraSdk.SVBStopVideoCapture(cameraId);
            SVBCameraSdk.SVBCloseCamera(cameraId);
        }
    }
}
