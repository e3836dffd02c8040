/*
 * A "camera" that takes its images from files another program writes: each capture takes the
 * oldest file of the set extension in the folder to process that it has not read yet (waiting
 * for one to arrive), oldest by the date/time source the settings name. FITS files are read with
 * their header (exposure, gain, Bayer pattern, DATE-OBS); other formats (camera raw files such as
 * NEF or CR2) through ImageMagick as an 8-bit RGGB mosaic. The raw black point is subtracted and
 * the raw bit depth stamped on FITS pixels; read files are copied to the originals archive if set.
 * There is no sensor, cooler or gain to control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using nom.tam.fits;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Main.CameraDrivers
{
    internal class RawFileReaderCamera : CameraDeviceBase
    {
        private const int FolderPollMilliseconds = 1000;
        private static readonly string[] FitsExtensions = { "fit", "fits", "fts" };

        private readonly HashSet<string> filesRead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string folder;
        private string extension;
        private RawFileReaderCameraCreationDateTimeSource dateTimeSource;
        private int bitDepth;
        private int blackpoint;
        private string archiveFolder;

        public RawFileReaderCamera(IEventAggregator eventAggregator, IAstroCalcService astroCalcService, IObservingConditionsService observingConditionsService, bool useMultiCore, SettingsEntity settings)
            : base(eventAggregator, astroCalcService, observingConditionsService)
        {
            CameraInfo = new CameraInfoEntity("Raw File Reader Camera", null, false, 0, true);
            ApplyCameraSettings(settings);
        }

        protected override void ApplyCameraSettings(SettingsEntity settings)
        {
            folder = settings.FolderToProcessPath;
            extension = settings.RawFileReaderCameraRawfileExtension.Trim().TrimStart('.');
            dateTimeSource = settings.RawFileReaderCameraCreationDateTimeSource;
            bitDepth = settings.RawFileReaderCameraBitDepth;
            blackpoint = settings.RawFileReaderCameraRawBlackpoint;
            archiveFolder = settings.RawFileReaderCameraArchiveOriginal ? settings.OriginalFilesKeepFolder : null;
        }

        /// <summary>Waits for the next unread file and reads it; a file still being written is tried again on the next round.</summary>
        protected override Frame Expose(double exposureSeconds, int? gain, bool isDark, CancellationToken cancellationToken)
        {
            while (true)
            {
                var file = NextFile();
                if (file != null)
                {
                    try
                    {
                        Frame frame = Read(file);
                        filesRead.Add(file.FullName);
                        if (!string.IsNullOrWhiteSpace(archiveFolder))
                            file.CopyTo(Path.Combine(archiveFolder, file.Name), true);
                        return frame;
                    }
                    catch (IOException)
                    {
                    }
                }
                if (cancellationToken.WaitHandle.WaitOne(FolderPollMilliseconds))
                    cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private FileInfo NextFile()
        {
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            return new DirectoryInfo(folder).GetFiles("*." + extension, options)
                .Where(f => !filesRead.Contains(f.FullName))
                .OrderBy(FileTime)
                .FirstOrDefault();
        }

        /// <summary>The PC's creation time, or the file time the camera gave it (kept when files are copied).</summary>
        private DateTime FileTime(FileInfo file)
        {
            return dateTimeSource == RawFileReaderCameraCreationDateTimeSource.PcFileCreationTime ? file.CreationTimeUtc : file.LastWriteTimeUtc;
        }

        private Frame Read(FileInfo file)
        {
            Frame frame = FitsExtensions.Contains(extension.ToLowerInvariant()) ? ReadFits(file, out DateTime? cameraTime) : ReadImage(file, out cameraTime);
            frame.UtcStart = dateTimeSource == RawFileReaderCameraCreationDateTimeSource.CameraTime && cameraTime.HasValue ? cameraTime : FileTime(file);
            return frame;
        }

        private Frame ReadFits(FileInfo file, out DateTime? cameraTime)
        {
            BasicHDU hdu;
            using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                hdu = new Fits(stream).ReadHDU();
            Header header = hdu.Header;
            int bzero = header.GetIntValue("BZERO");
            double bscale = header.GetDoubleValue("BSCALE", 1);
            var pixels = new List<int>();
            foreach (Array row in (Array)hdu.Data.DataArray)
                foreach (object value in row)
                    pixels.Add(Math.Max(0, (int)(Convert.ToDouble(value) * bscale + bzero) - blackpoint));

            cameraTime = DateTime.TryParse(header.GetStringValue("DATE-OBS"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dateObs)
                ? dateObs : null;
            double exposure = header.GetDoubleValue("EXPTIME", double.NaN);
            double gain = header.GetDoubleValue("GAIN", double.NaN);
            string bayerPattern = header.GetStringValue("BAYERPAT") ?? header.GetStringValue("SENSTYPE");
            return new Frame
            {
                Pixels = pixels.ToArray(),
                Width = header.GetIntValue("NAXIS1"),
                Height = header.GetIntValue("NAXIS2"),
                BitsPerPixel = bitDepth,
                PixelWidth = header.GetFloatValue("XPIXSZ"),
                PixelHeight = header.GetFloatValue("YPIXSZ"),
                SensorType = Enum.TryParse(bayerPattern?.Trim(), true, out CameraSensorType sensorType) ? sensorType : CameraSensorType.Monochrome,
                Gain = double.IsNaN(gain) ? null : gain,
                ExposureSeconds = double.IsNaN(exposure) ? null : exposure
            };
        }

        /// <summary>Any other format ImageMagick reads; a colour image becomes an RGGB mosaic of its 8-bit channels.</summary>
        private static Frame ReadImage(FileInfo file, out DateTime? cameraTime)
        {
            using (var image = new MagickImage(file))
            {
                string original = image.GetExifProfile()?.GetValue(ExifTag.DateTimeOriginal)?.Value;
                cameraTime = DateTime.TryParseExact(original, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out DateTime taken)
                    ? taken : null;

                int width = (int)image.Width;
                int height = (int)image.Height;
                bool colour = image.ChannelCount >= 3;
                byte[] values;
                using (var imagePixels = image.GetPixelsUnsafe())
                    values = colour ? imagePixels.ToByteArray(PixelMapping.RGB) : imagePixels.ToByteArray("R");
                var pixels = new int[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        // RGGB: red on even rows/columns, blue on odd rows/columns, green elsewhere
                        int channel = colour ? (y % 2) + (x % 2) : 0;
                        pixels[i] = colour ? values[3 * i + channel] : values[i];
                    }
                }
                return new Frame
                {
                    Pixels = pixels,
                    Width = width,
                    Height = height,
                    BitsPerPixel = 8,
                    SensorType = colour ? CameraSensorType.RGGB : CameraSensorType.Monochrome
                };
            }
        }

        /// <summary>A file reader is a virtual camera: it has no cooler (see the acquisition's cooler check).</summary>
        public override Task SetCooler(bool enabled, int targetTemperature)
        {
            return Task.FromException(new InvalidOperationException("The raw file reader camera has no cooler", new NotImplementedException()));
        }

        public override Task<CoolerState> GetCoolerState()
        {
            return Task.FromException<CoolerState>(new InvalidOperationException("The raw file reader camera has no cooler", new NotImplementedException()));
        }

        public override Task<double?> GetCcdTemperature()
        {
            return Task.FromResult<double?>(null);
        }

        public override Task AbortExposure()
        {
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
        }
    }
}
