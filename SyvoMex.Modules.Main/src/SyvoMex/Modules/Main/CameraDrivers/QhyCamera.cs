/*
 * A QHY camera driven through the qhyccd SDK: opens the camera by its id ("model-serial"), applies
 * the QHY settings (gain, offset, USB traffic, white balance), takes single-frame exposures of the
 * capture window at the current binning at 16 bits and regulates the cooler.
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
using SyvoMex.Common.Infrastructure.Interop.QhyCcdSdk;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    /// <summary>
    /// Opens one camera by id in the constructor and keeps its SDK handle for every later call
    /// until Dispose closes it and releases the SDK. Settings from ApplyCameraSettings are applied
    /// at once, except gain, which is stored. Each Expose sets the window, binning, bit depth, gain
    /// and exposure again, then blocks until the frame is read out. Cancellation and AbortExposure
    /// stop that readout through the same handle. The cooler fields remember what SetCooler was
    /// last asked, so GetCoolerState can report the mode and target beside the temperature and
    /// power read from the camera.
    /// </summary>
    internal class QhyCamera : CameraDeviceBase
    {
        /// <summary>
        /// Requested from the SDK; the frame reports the bit depth the readout actually returns.
        /// </summary>
        private const int BitsPerPixel = 16;
        /// <summary>Full cooler power as the SDK reports it (PWM 0..255).</summary>
        private const double FullCoolerPwm = 255;

        private readonly QhySdk sdk;
        private readonly IntPtr handle;
        private readonly uint sensorWidth;
        private readonly uint sensorHeight;
        private readonly float pixelWidth;
        private readonly float pixelHeight;
        private readonly CameraSensorType sensorType;
        /// <summary>
        /// Used by Expose whenever the caller passes no gain.
        /// </summary>
        private int gainSetting;
        private bool coolerOn;
        private int coolerTarget;

        public QhyCamera(string cameraId, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            sdk = new QhySdk(eventAggregator);
            // The SDK is initialised and the cameras are counted before the camera is opened by
            // id.
            sdk.InitSdk();
            sdk.GetNumberOfConnectedCameras();
            handle = QhyCcdDll.OpenQHYCCD(cameraId);
            // A zero handle means the open failed; the constructor throws before any other call
            // uses the handle.
            if (handle == IntPtr.Zero)
                throw new ApplicationException($"QHY camera {cameraId} could not be opened");
            // Mode 0 is the single-frame mode that Expose relies on.
            sdk.Check(QhyCcdDll.SetQHYCCDStreamMode(handle, 0), "SetQHYCCDStreamMode");
            sdk.Check(QhyCcdDll.InitQHYCCD(handle), "InitQHYCCD");
            // Gives the sensor size in pixels and the pixel size in microns; the other outputs are
            // discarded.
            sdk.Check(QhyCcdDll.GetQHYCCDChipInfo(handle, out _, out _, out sensorWidth, out sensorHeight, out double pixelWidthMicrons, out double pixelHeightMicrons, out _), "GetQHYCCDChipInfo");
            pixelWidth = (float)pixelWidthMicrons;
            pixelHeight = (float)pixelHeightMicrons;
            sensorType = ToSensorType(QhyCcdDll.IsQHYCCDControlAvailable(handle, CONTROL_ID.CAM_COLOR));
            // The minimum comes in microseconds and is divided by 1000 for CameraInfo below.
            sdk.Check(QhyCcdDll.GetQHYCCDParamMinMaxStep(handle, CONTROL_ID.CONTROL_EXPOSURE, out double minExposureMicroseconds, out _, out _), "GetQHYCCDParamMinMaxStep");

            // "QHY268M-abc" gives model "QHY268M" and serial "abc"; an id without '-' gets a null
            // serial, and "A-B-C" keeps only "A" and "B".
            string[] idParts = cameraId.Split('-');
            bool hasCooler = QhyCcdDll.IsQHYCCDControlAvailable(handle, CONTROL_ID.CONTROL_COOLER) == QhyCcdDll.QHYCCD_SUCCESS;
            CameraInfo = new CameraInfoEntity(idParts[0], idParts.Length > 1 ? idParts[1] : null, hasCooler, minExposureMicroseconds / 1000d, false);
        }

        /// <summary>The SDK numbers the Bayer patterns GB, GR, BG, RG from 1, the ZWO order reversed; any other answer is a monochrome camera.</summary>
        private static CameraSensorType ToSensorType(uint bayer)
        {
            // With GB numbered 1 and RG 4, RG maps to index 0 and GB to index 3.
            return bayer >= QhyCcdDll.BAYER_GB && bayer <= QhyCcdDll.BAYER_RG ? BayerSensorType((int)(QhyCcdDll.BAYER_RG - bayer)) : CameraSensorType.Monochrome;
        }

        private void SetParam(CONTROL_ID control, double value)
        {
            // Every non-success result goes through sdk.Check, tagged with the control it
            // concerns.
            sdk.Check(QhyCcdDll.SetQHYCCDParam(handle, control, value), "SetQHYCCDParam " + control);
        }

        /// <summary>The capture window at the current binning.</summary>
        private void SetFormat()
        {
            // Set before every exposure, so a change of binning or window since the last frame
            // takes effect.
            Rectangle window = Window((int)sensorWidth, (int)sensorHeight);
            sdk.Check(QhyCcdDll.SetQHYCCDBinMode(handle, (uint)binning, (uint)binning), "SetQHYCCDBinMode");
            sdk.Check(QhyCcdDll.SetQHYCCDResolution(handle, (uint)window.X, (uint)window.Y, (uint)window.Width, (uint)window.Height), "SetQHYCCDResolution");
            sdk.Check(QhyCcdDll.SetQHYCCDBitsMode(handle, BitsPerPixel), "SetQHYCCDBitsMode");
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            // Only stored here; gain is sent per exposure so a caller's override can replace it.
            gainSetting = settings.QhyCameraGain;
            SetParam(CONTROL_ID.CONTROL_OFFSET, settings.QhyCameraOffset);
            SetParam(CONTROL_ID.CONTROL_USBTRAFFIC, settings.QhyCameraUsbTraffic);
            // White balance is sent only to colour sensors.
            if (sensorType != CameraSensorType.Monochrome)
            {
                SetParam(CONTROL_ID.CONTROL_WBR, settings.QhyCameraRedBalance);
                SetParam(CONTROL_ID.CONTROL_WBG, settings.QhyCameraGreenBalance);
                SetParam(CONTROL_ID.CONTROL_WBB, settings.QhyCameraBlueBalance);
            }
        }

        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            SetFormat();
            int gainToUse = gain ?? gainSetting;
            SetParam(CONTROL_ID.CONTROL_GAIN, gainToUse);
            // Seconds become microseconds: 2.5 s is sent as 2,500,000.
            SetParam(CONTROL_ID.CONTROL_EXPOSURE, exposureSeconds * 1000000);
            sdk.Check(QhyCcdDll.ExpQHYCCDSingleFrame(handle), "ExpQHYCCDSingleFrame");

            // Sized after SetFormat, so the buffer fits the current window, binning and bit depth.
            var buffer = new byte[QhyCcdDll.GetQHYCCDMemLength(handle)];
            uint result, width, height, bits;
            // The registration cancels the exposure and readout to end the blocking call, and is
            // removed once the call returns.
            using (cancellationToken.Register(() => QhyCcdDll.CancelQHYCCDExposingAndReadout(handle)))
                result = QhyCcdDll.GetQHYCCDSingleFrame(handle, out width, out height, out bits, out _, buffer);
            // Checked before the result so a cancelled readout throws OperationCanceledException,
            // not an SDK error.
            cancellationToken.ThrowIfCancellationRequested();
            sdk.Check(result, "GetQHYCCDSingleFrame");

            // Pixel size is scaled by binning: 3.76 µm at bin 2 gives 7.52 µm.
            return new Frame
            {
                Pixels = ToPixels(buffer, (int)(width * height), bits > 8),
                Width = (int)width,
                Height = (int)height,
                BitsPerPixel = bits > 8 ? 16 : 8,
                PixelWidth = pixelWidth * binning,
                PixelHeight = pixelHeight * binning,
                SensorType = sensorType,
                Gain = gainToUse
            };
        }

        /// <summary>The SDK regulates towards the target only while ControlQHYCCDTemp is called, which acquisition does on every loop.</summary>
        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // Stored before the SDK call, so GetCoolerState reports the request even if the call
            // throws.
            coolerOn = enabled;
            coolerTarget = targetTemperature;
            if (enabled)
                sdk.Check(QhyCcdDll.ControlQHYCCDTemp(handle, targetTemperature), "ControlQHYCCDTemp");
            else
                SetParam(CONTROL_ID.CONTROL_MANULPWM, 0);
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            // PWM 128 gives 128 / 255 × 100 ≈ 50.2 %.
            double power = QhyCcdDll.GetQHYCCDParam(handle, CONTROL_ID.CONTROL_CURPWM) / FullCoolerPwm * 100;
            return Task.FromResult(new CoolerState(coolerOn, coolerOn ? coolerTarget : (double?)null, QhyCcdDll.GetQHYCCDParam(handle, CONTROL_ID.CONTROL_CURTEMP), power));
        }

        public override Task<double?> GetCcdTemperature()
        {
            return Task.FromResult<double?>(QhyCcdDll.GetQHYCCDParam(handle, CONTROL_ID.CONTROL_CURTEMP));
        }

        public override Task AbortExposure()
        {
            QhyCcdDll.CancelQHYCCDExposingAndReadout(handle);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // Closes the camera before the SDK is released, the reverse of the constructor's
            // order.
            QhyCcdDll.CloseQHYCCD(handle);
            sdk.ReleaseSdk();
        }
    }
}
