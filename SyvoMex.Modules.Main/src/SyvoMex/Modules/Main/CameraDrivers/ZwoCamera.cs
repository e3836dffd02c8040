/*
 * A ZWO ASI camera driven through the ASICamera2 SDK: opens the camera by its id, applies the ZWO
 * settings (gain, offset, USB bandwidth, white balance, RAW8/RAW16), takes single exposures of the
 * capture window at the current binning (waiting the configured pause before the download) and
 * controls the cooler.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.Interop.ASICameraDll2;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    /// <summary>
    /// Opens one ZWO camera by id for its lifetime; each Expose sets the window, gain and exposure,
    /// starts an exposure, polls its status until it ends, optionally waits, then downloads the
    /// frame.
    /// </summary>
    internal class ZwoCamera : CameraDeviceBase
    {
        private readonly int cameraId;
        /// <summary>
        /// RAW8 or RAW16, fixed at construction; it sets the SDK format and whether the buffer
        /// holds one or two bytes a pixel.
        /// </summary>
        private readonly ASI_IMG_TYPE imageType;
        /// <summary>
        /// Properties of this camera found by FindCamera: sensor size, pixel size, colour flag,
        /// Bayer pattern and cooler flag.
        /// </summary>
        private readonly ASI_CAMERA_INFO info;
        private int gainSetting;
        /// <summary>
        /// Delay in milliseconds between a finished exposure and the download, from the settings; 0
        /// or less means no delay.
        /// </summary>
        private int pauseBeforeDownloadMs;
        /// <summary>
        /// width and height hold the rounded size last sent by SetFormat; Expose sizes its buffer
        /// and Frame from them.
        /// </summary>
        private int width;
        private int height;

        public ZwoCamera(int cameraId, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService, ASI_IMG_TYPE imageType)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            this.cameraId = cameraId;
            this.imageType = imageType;
            // The camera is looked up before it is opened, so an id that is not connected throws
            // before any open call.
            info = FindCamera(cameraId);
            Check(ASICameraSdk.ASIOpenCamera(cameraId), "ASIOpenCamera");
            Check(ASICameraSdk.ASIInitCamera(cameraId), "ASIInitCamera");
            // Serial and minimum exposure are read only after the camera is opened and
            // initialised.
            CameraInfo = new CameraInfoEntity(info.Name, ReadSerialNumber(cameraId), info.IsCoolerCam == ASI_BOOL.ASI_TRUE, ReadMinExposureMilliseconds(), false);
        }

        /// <summary>
        /// Walks the connected cameras by index and returns the first whose CameraID matches; an
        /// index whose property read fails is skipped.
        /// </summary>
        private static ASI_CAMERA_INFO FindCamera(int cameraId)
        {
            int count = ASICameraSdk.ASIGetNumOfConnectedCameras();
            for (int i = 0; i < count; i++)
            {
                if (ASICameraSdk.ASIGetCameraProperty(out ASI_CAMERA_INFO cameraInfo, i) == ASI_ERROR_CODE.ASI_SUCCESS && cameraInfo.CameraID == cameraId)
                    return cameraInfo;
            }
            throw new ApplicationException($"ZWO camera with ID {cameraId} is not connected");
        }

        /// <summary>The serial number of an opened camera as hex digits, or null if it has none.</summary>
        internal static string ReadSerialNumber(int cameraId)
        {
            if (ASICameraSdk.ASIGetSerialNumber(cameraId, out ASI_ID serial) != ASI_ERROR_CODE.ASI_SUCCESS)
                return null;
            // Each byte of the id becomes two lowercase hex digits: bytes 0x1A and 0x05 give
            // "1a05".
            return string.Concat(serial.id.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Searches the control capabilities for the exposure control and converts its minimum from
        /// microseconds to milliseconds: 32 gives 0.032.
        /// </summary>
        private double ReadMinExposureMilliseconds()
        {
            Check(ASICameraSdk.ASIGetNumOfControls(cameraId, out int count), "ASIGetNumOfControls");
            for (int i = 0; i < count; i++)
            {
                Check(ASICameraSdk.ASIGetControlCaps(cameraId, i, out ASI_CONTROL_CAPS caps), "ASIGetControlCaps");
                if (caps.ControlType == ASI_CONTROL_TYPE.ASI_EXPOSURE)
                    return caps.MinValue / 1000d;
            }
            // 0 when the camera lists no exposure control.
            return 0;
        }

        private static void Check(ASI_ERROR_CODE result, string call)
        {
            if (result != ASI_ERROR_CODE.ASI_SUCCESS)
                throw new ApplicationException($"ZWO SDK call {call} failed: {result}");
        }

        private void SetControl(ASI_CONTROL_TYPE control, int value)
        {
            Check(ASICameraSdk.ASISetControlValue(cameraId, control, value, ASI_BOOL.ASI_FALSE), "ASISetControlValue " + control);
        }

        private int GetControl(ASI_CONTROL_TYPE control)
        {
            Check(ASICameraSdk.ASIGetControlValue(cameraId, control, out int value, out _), "ASIGetControlValue " + control);
            return value;
        }

        /// <summary>The capture window at the current binning; the SDK wants widths in multiples of 8 and heights in multiples of 2.</summary>
        private void SetFormat()
        {
            Rectangle window = Window(info.MaxWidth, info.MaxHeight);
            // A 1003 by 757 window is sent as 1000 by 756; the cut comes off the right and bottom,
            // since the start position stays at the window's X and Y.
            width = window.Width / 8 * 8;
            height = window.Height / 2 * 2;
            Check(ASICameraSdk.ASISetROIFormat(cameraId, width, height, binning, imageType), "ASISetROIFormat");
            Check(ASICameraSdk.ASISetStartPos(cameraId, window.X, window.Y), "ASISetStartPos");
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            // Gain and pause are stored and used on the next Expose; offset and USB bandwidth are
            // sent to the camera at once.
            gainSetting = settings.ZwoCameraGain;
            pauseBeforeDownloadMs = settings.ZwoPauseBeforeImageDownloadMs;
            SetControl(ASI_CONTROL_TYPE.ASI_OFFSET, settings.ZwoCameraOffset);
            SetControl(ASI_CONTROL_TYPE.ASI_BANDWIDTHOVERLOAD, settings.ZwoCameraUsbLimit);
            // Red and blue balance are written only for colour cameras.
            if (info.IsColorCam == ASI_BOOL.ASI_TRUE)
            {
                SetControl(ASI_CONTROL_TYPE.ASI_WB_R, settings.ZwoCameraRedBalance);
                SetControl(ASI_CONTROL_TYPE.ASI_WB_B, settings.ZwoCameraBlueBalance);
            }
        }

        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            // The format is set on every exposure so a changed window or binning applies.
            SetFormat();
            // A gain passed by the caller overrides the configured one and is reported in the
            // Frame.
            int gainToUse = gain ?? gainSetting;
            SetControl(ASI_CONTROL_TYPE.ASI_GAIN, gainToUse);
            // Exposure goes to the SDK in microseconds: 2.5 s gives 2,500,000.
            SetControl(ASI_CONTROL_TYPE.ASI_EXPOSURE, (int)(exposureSeconds * 1000000));
            // isDark is passed as the dark-frame flag of the start call.
            Check(ASICameraSdk.ASIStartExposure(cameraId, isDark ? ASI_BOOL.ASI_TRUE : ASI_BOOL.ASI_FALSE), "ASIStartExposure");

            ASI_EXPOSURE_STATUS status;
            do
            {
                // Waits 10 ms on the token's handle between status reads; on cancellation the
                // exposure is stopped on the camera before OperationCanceledException is thrown.
                if (cancellationToken.WaitHandle.WaitOne(10))
                {
                    ASICameraSdk.ASIStopExposure(cameraId);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                Check(ASICameraSdk.ASIGetExpStatus(cameraId, out status), "ASIGetExpStatus");
            } while (status == ASI_EXPOSURE_STATUS.ASI_EXP_WORKING);

            // Any end state other than success throws; a status read that fails throws through
            // Check inside the loop.
            if (status != ASI_EXPOSURE_STATUS.ASI_EXP_SUCCESS)
                throw new ApplicationException($"ZWO exposure failed: {status}");

            if (pauseBeforeDownloadMs > 0)
                Thread.Sleep(pauseBeforeDownloadMs);

            bool sixteenBit = imageType == ASI_IMG_TYPE.ASI_IMG_RAW16;
            // One byte a pixel for RAW8, two for RAW16, over the rounded width and height.
            var buffer = new byte[width * height * (sixteenBit ? 2 : 1)];
            Check(ASICameraSdk.ASIGetDataAfterExp(cameraId, buffer, buffer.Length), "ASIGetDataAfterExp");

            return new Frame
            {
                Pixels = ToPixels(buffer, width * height, sixteenBit),
                Width = width,
                Height = height,
                BitsPerPixel = sixteenBit ? 16 : 8,
                PixelWidth = (float)(info.PixelSize * binning),
                PixelHeight = (float)(info.PixelSize * binning),
                SensorType = info.IsColorCam == ASI_BOOL.ASI_TRUE ? BayerSensorType((int)info.BayerPattern) : CameraSensorType.Monochrome,
                Gain = gainToUse
            };
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // The target goes to the SDK in whole degrees and is set before the cooler is switched
            // on or off.
            SetControl(ASI_CONTROL_TYPE.ASI_TARGET_TEMP, targetTemperature);
            SetControl(ASI_CONTROL_TYPE.ASI_COOLER_ON, enabled ? 1 : 0);
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            // The target is read back unscaled, while the current temperature comes in tenths
            // (-105 reads -10.5) and cooler power as a percentage.
            return Task.FromResult(new CoolerState(GetControl(ASI_CONTROL_TYPE.ASI_COOLER_ON) != 0, GetControl(ASI_CONTROL_TYPE.ASI_TARGET_TEMP),
                GetControl(ASI_CONTROL_TYPE.ASI_TEMPERATURE) / 10d, GetControl(ASI_CONTROL_TYPE.ASI_COOLER_POWER_PERC)));
        }

        public override Task<double?> GetCcdTemperature()
        {
            return Task.FromResult<double?>(GetControl(ASI_CONTROL_TYPE.ASI_TEMPERATURE) / 10d);
        }

        public override Task AbortExposure()
        {
            // The result of the stop call is not checked, so this never throws on an SDK error.
            ASICameraSdk.ASIStopExposure(cameraId);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // The result of the close call is not checked.
            ASICameraSdk.ASICloseCamera(cameraId);
        }
    }
}
