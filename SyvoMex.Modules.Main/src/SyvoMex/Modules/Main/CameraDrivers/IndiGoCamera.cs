/*
 * A CCD on an INDIGO server, through the device the connector handed back: sets the capture mode
 * (CCD_MODE), RAW image format, binning (CCD_BIN), the subframe or else the whole sensor
 * (CCD_FRAME), frame type (CCD_FRAME_TYPE) and gain
 * (CCD_GAIN), starts the exposure (CCD_EXPOSURE), waits for the image BLOB (CCD_IMAGE) and reads
 * the INDIGO RAW image it fetches (12-byte header "RAW1"/"RAW2", width, height, then 8- or 16-bit
 * pixels). The cooler is CCD_COOLER (ON/OFF), CCD_TEMPERATURE (set point and sensor temperature)
 * and CCD_COOLER_POWER. The connection belongs to the Run screen, which reuses it; disposing the
 * camera leaves it open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Main.Model.Indigo;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    internal class IndiGoCamera : CameraDeviceBase
    {
        /// <summary>
        /// The header is a 4-byte signature followed by the width and height as 4-byte integers.
        /// </summary>
        private const int RawHeaderLength = 12;
        private const int SettlePollMilliseconds = 20;

        /// <summary>
        /// The device belongs to the connector's connection, which Dispose leaves open.
        /// </summary>
        private readonly Device device;
        private readonly bool useMultiCore;
        /// <summary>
        /// Also used as the deadline for each WaitWhileBusy, so a property that stays Busy delays
        /// an exposure by at most this long.
        /// </summary>
        private readonly int imageTimeoutMilliseconds;

        /// <param name="indigoCamera">The INDIGO device from IndigoCameraConnector.</param>
        /// <param name="imageTimeoutMilliseconds">How long past the exposure time to wait for the image.</param>
        /// <param name="captureMode">The CCD_MODE item to capture with.</param>
        public IndiGoCamera(object indigoCamera, IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService,
            bool useMultiCore, int imageTimeoutMilliseconds, string captureMode)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            // Anything that is not an INDIGO Device, including null, ends construction here.
            device = indigoCamera as Device ?? throw new ApplicationException("No INDIGO camera is connected! Please (re)select a camera and try again");
            this.useMultiCore = useMultiCore;
            this.imageTimeoutMilliseconds = imageTimeoutMilliseconds;

            // The capture mode and RAW format are set once here, and ReadRaw rejects any image
            // that is not RAW. A camera lacking either item is left as it is.
            SetSwitch("CCD_MODE", captureMode);
            SetSwitch("CCD_IMAGE_FORMAT", "RAW");

            NumberItem exposure = Number("CCD_EXPOSURE", "EXPOSURE");
            // The minimum exposure comes from the EXPOSURE item's range, and is 0 when the item is
            // missing; the last constructor argument marks that case.
            double minExposureSeconds = exposure?.Min ?? 0;
            // The serial comes from the INFO property's DEVICE_SERIAL_NUMBER item, and is null
            // when the property or item is missing.
            string serial = device.GetProperty<TextProperty>("INFO")?.Items.Cast<TextItem>().FirstOrDefault(i => i.Name == "DEVICE_SERIAL_NUMBER")?.Value;
            // A camera counts as having a cooler when it offers the CCD_COOLER property at all.
            CameraInfo = new CameraInfoEntity(device.Name, serial, device.GetProperty("CCD_COOLER") != null, minExposureSeconds * 1000, minExposureSeconds == 0);
        }

        private NumberItem Number(string property, string item)
        {
            // Null when either the property or the item is missing, so callers can test for
            // support before writing.
            return device.GetProperty<NumberProperty>(property)?.Items.Cast<NumberItem>().FirstOrDefault(i => i.Name == item);
        }

        private SwitchItem Switch(string property, string item)
        {
            return device.GetProperty<SwitchProperty>(property)?.Items.Cast<SwitchItem>().FirstOrDefault(i => i.Name == item);
        }

        /// <summary>Switches the item on unless it already is; a property or item the camera lacks is left alone.</summary>
        private void SetSwitch(string property, string item)
        {
            SwitchItem current = Switch(property, item);
            if (current != null && !current.Value)
            {
                device.GetProperty<SwitchProperty>(property).SetSingleValue(item, true);
            }
        }

        private void SetNumber(string property, string item, double value)
        {
            // A camera without the item is skipped silently instead of failing.
            if (Number(property, item) != null)
            {
                device.GetProperty<NumberProperty>(property).SetSingleValue(item, value);
            }
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            // The base class has stored binning and Subframe before it calls this method, so these
            // values are the new ones.
            SetNumber("CCD_BIN", "HORIZONTAL", binning);
            SetNumber("CCD_BIN", "VERTICAL", binning);
            if (Subframe is Rectangle window)
            {
                // the subframe is given in pixels of the (binned) image, CCD_FRAME in sensor pixels
                SetFrame(window.X * binning, window.Y * binning, window.Width * binning, window.Height * binning);
            }
            else if (Number("CCD_INFO", "WIDTH") != null && Number("CCD_INFO", "HEIGHT") != null)
            {
                // Without a subframe the whole sensor from CCD_INFO is read; if either dimension
                // is missing, CCD_FRAME keeps its last value.
                SetFrame(0, 0, Number("CCD_INFO", "WIDTH").Value, Number("CCD_INFO", "HEIGHT").Value);
            }
        }

        /// <summary>Sets the window of the sensor to read (CCD_FRAME, sensor pixels); the image is the window divided by the binning.</summary>
        internal void SetFrame(double x, double y, double width, double height)
        {
            SetNumber("CCD_FRAME", "X", x);
            SetNumber("CCD_FRAME", "Y", y);
            SetNumber("CCD_FRAME", "WIDTH", width);
            SetNumber("CCD_FRAME", "HEIGHT", height);
        }

        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            // Frame type and gain are set before each exposure.
            SetSwitch("CCD_FRAME_TYPE", isDark ? "DARK" : "LIGHT");
            if (gain.HasValue)
            {
                SetNumber("CCD_GAIN", "GAIN", gain.Value);
            }
            // Waits for the server to finish applying the bin, frame and mode changes, so that the
            // exposure starts with them. Each wait gives up silently at the deadline.
            WaitWhileBusy("CCD_BIN", cancellationToken);
            WaitWhileBusy("CCD_FRAME", cancellationToken);
            WaitWhileBusy("CCD_MODE", cancellationToken);

            // RunContinuationsAsynchronously keeps continuations off the thread that raises
            // PropertyUpdated. The TrySet calls let the first outcome win and ignore later
            // updates.
            var image = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            PropertyUpdatedHandler onUpdate = p =>
            {
                // The first BLOB item's value is the URL fetched below. An Alert state on either
                // the image or the exposure property fails the wait.
                if (p.Name == "CCD_IMAGE" && p.State == "Ok")
                    image.TrySetResult(((BLOBItem)p.Items.First()).Value);
                else if ((p.Name == "CCD_IMAGE" || p.Name == "CCD_EXPOSURE") && p.State == "Alert")
                    image.TrySetException(new ApplicationException($"The INDIGO camera '{device.Name}' failed the exposure: {p.Message}"));
            };
            // The handler is subscribed before the exposure starts, so an early image update
            // cannot be missed; it is removed in the finally block whatever happens.
            device.PropertyUpdated += onUpdate;
            string url;
            try
            {
                device.GetProperty<NumberProperty>("CCD_EXPOSURE").SetSingleValue("EXPOSURE", exposureSeconds);
                // Exposure time plus the margin: 30 s with a 10000 ms margin allows 40000 ms.
                int timeout = (int)(exposureSeconds * 1000) + imageTimeoutMilliseconds;
                int done;
                try
                {
                    // WaitAny returns 0 when the image task completes and −1 on timeout;
                    // cancellation throws instead.
                    done = Task.WaitAny(new Task[] { image.Task }, timeout, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    AbortExposure();
                    throw;
                }
                if (done < 0)
                {
                    throw new TimeoutException($"The INDIGO camera '{device.Name}' sent no image within {timeout} ms");
                }
                // GetResult rethrows the ApplicationException set on Alert directly, not wrapped
                // in an AggregateException.
                url = image.Task.GetAwaiter().GetResult();
            }
            finally
            {
                device.PropertyUpdated -= onUpdate;
            }

            // The BLOB is fetched synchronously because Expose already runs on a worker thread;
            // the token cancels the download too.
            byte[] raw = device.ParentServer.FetchBlob(url, cancellationToken).GetAwaiter().GetResult();
            return ReadRaw(raw, gain);
        }

        /// <summary>Waits until the server has taken a change of the property (its state is no longer Busy).</summary>
        private void WaitWhileBusy(string property, CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(imageTimeoutMilliseconds);
            // A missing property counts as not Busy. Once the deadline passes the loop stops
            // without an error.
            while (device.GetProperty(property)?.State == "Busy" && DateTime.UtcNow < deadline)
            {
                // WaitOne returns early on cancellation, and the next line then throws.
                cancellationToken.WaitHandle.WaitOne(SettlePollMilliseconds);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private Frame ReadRaw(byte[] raw, int? gain)
        {
            // A buffer shorter than the header gets a null signature and is rejected below.
            string signature = raw.Length >= RawHeaderLength ? Encoding.ASCII.GetString(raw, 0, 4) : null;
            if (signature != "RAW1" && signature != "RAW2")
            {
                throw new NotSupportedException($"The INDIGO camera '{device.Name}' sent an image that is not a mono RAW image ({signature}); choose a RAW capture mode");
            }
            // RAW2 means 16-bit and RAW1 means 8-bit. BitConverter reads width and height in the
            // machine's byte order.
            bool sixteenBit = signature == "RAW2";
            int width = BitConverter.ToInt32(raw, 4);
            int height = BitConverter.ToInt32(raw, 8);
            int bytesPerPixel = sixteenBit ? 2 : 1;
            // A 640 × 480 RAW2 image needs 12 + 614400 = 614412 bytes.
            if (raw.Length < RawHeaderLength + width * height * bytesPerPixel)
            {
                throw new ApplicationException($"The INDIGO camera '{device.Name}' sent a truncated image");
            }

            var pixels = new int[width * height];
            Action<int> copyRow = y =>
            {
                int offset = RawHeaderLength + y * width * bytesPerPixel;
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = sixteenBit ? raw[offset + 2 * x] | raw[offset + 2 * x + 1] << 8 : raw[offset + x];
            };
            if (useMultiCore)
                Parallel.For(0, height, copyRow);
            else
                for (int y = 0; y < height; y++)
                    copyRow(y);

            NumberItem bits = Number("CCD_INFO", "BITS_PER_PIXEL");
            return new Frame
            {
                Pixels = pixels,
                Width = width,
                Height = height,
                BitsPerPixel = bits != null && bits.Value > 0 && bits.Value <= 8 * bytesPerPixel ? (int)bits.Value : 8 * bytesPerPixel,
                PixelWidth = (float)((Number("CCD_INFO", "PIXEL_WIDTH")?.Value ?? 0) * binning),
                PixelHeight = (float)((Number("CCD_INFO", "PIXEL_HEIGHT")?.Value ?? 0) * binning),
                SensorType = CameraSensorType.Monochrome,
                Gain = Number("CCD_GAIN", "GAIN")?.Value ?? gain
            };
        }

        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            // The set point is written only when enabling, so switching off keeps the last target.
            if (enabled)
            {
                SetNumber("CCD_TEMPERATURE", "TEMPERATURE", targetTemperature);
            }
            SetSwitch("CCD_COOLER", enabled ? "ON" : "OFF");
            return Task.CompletedTask;
        }

        public override Task<CoolerState> GetCoolerState()
        {
            NumberItem temperature = Number("CCD_TEMPERATURE", "TEMPERATURE");
            bool on = Switch("CCD_COOLER", "ON")?.Value ?? false;
            // The target is reported only while the cooler is on; the sensor temperature is the
            // item's reported value.
            return Task.FromResult(new CoolerState(on, on ? temperature?.Target : null, temperature?.ReportedValue, Number("CCD_COOLER_POWER", "POWER")?.Value));
        }

        public override Task<double?> GetCcdTemperature()
        {
            return Task.FromResult(Number("CCD_TEMPERATURE", "TEMPERATURE")?.ReportedValue);
        }

        public override Task AbortExposure()
        {
            // Cameras without the abort item are left to finish the exposure.
            if (Switch("CCD_ABORT_EXPOSURE", "ABORT_EXPOSURE") != null)
            {
                device.GetProperty<SwitchProperty>("CCD_ABORT_EXPOSURE").SetSingleValue("ABORT_EXPOSURE", true);
            }
            return Task.CompletedTask;
        }

        /// <summary>The connection stays open for the Run screen to reuse.</summary>
        public override void Dispose()
        {
        }
    }
}
