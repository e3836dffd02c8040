/*
 * Hands each new image of a running operation on to the latest-image outputs that the
 * LatestImageSettingsEntity list describes, at most once per LatestImageProcessingFrequencySeconds
 * and never while the previous image is still being handled. For every latest-image setting it
 * renders the image with its overlays (OutputImageCreator), saves it under its name (with an
 * optional time stamp) and uploads it by FTP/SFTP (IFtpService); next to it, when enabled both in
 * the main settings and in the setting, the keogram over the set number of hours, the horizon
 * projection and the stacked image (FrameStacker). The outputs are named as OutputImageType says:
 * name + extension, and for the derived kinds name + extension + "-Keogram"/"-Projection"/"-Stacked".
 * Each written image is reported with LatestImageUpdatedEvent (time, failed, file name or error).
 * The keograms are kept in the settings folder (KeogramRecovery.xml and one PNG each), so that a
 * restart of the program carries on with the keogram it had when the layout is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Serialization;
using BitFactory.Logging;
using ImageMagick;
using ImageMagick.Drawing;
using Prism.Events;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.OutputImage;

namespace SyvoMex.Modules.Main.Model
{
    /// <summary>
    /// Works on two pieces of state. The first is the settings and outputs pair, which
    /// UpdateSettings builds and swaps in under _lock. The second is the per-output Keogram and
    /// FrameStacker, which only the image handler changes. Images are dropped until UpdateSettings
    /// has run once and the operation status says running.
    /// </summary>
    internal class LatestImageDistributer
    {
        /// <summary>
        /// Every saved or uploaded output is encoded as JPEG. The derived kinds put their suffix
        /// after this extension, not before it.
        /// </summary>
        private const string OutputImageExtension = ".jpg";

        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;
        private readonly IImageProcessingService _imageProcessingService;
        private readonly IFtpService _ftpService;
        private readonly IExceptionHandlingService _exceptionHandlingService;
        private readonly IAstroCalcService _astroCalcService;
        /// <summary>
        /// Guards only the reading and swapping of _settings and _outputs as a pair. The list is
        /// replaced whole and never edited afterwards, so a handler keeps a consistent pair even if
        /// UpdateSettings runs meanwhile.
        /// </summary>
        private readonly object _lock = new object();
        private SettingsEntity _settings;
        /// <summary>
        /// Starts empty, so images arriving before the first UpdateSettings fail the Count check
        /// and are ignored.
        /// </summary>
        private List<LatestImageOutput> _outputs = new List<LatestImageOutput>();
        /// <summary>
        /// Observation time of the last image that passed the frequency check. MinValue lets the
        /// next image through whatever the frequency.
        /// </summary>
        private DateTime _lastImageUtc = DateTime.MinValue;
        /// <summary>
        /// 0 when idle and 1 while an image is handled. Images arriving while it is 1 are dropped,
        /// not queued.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Volatile because it is written on the status event's publisher thread and read on the
        /// background thread that handles new images.
        /// </summary>
        private volatile bool _operationRunning;

        //state kept per latest image setting between images
        private class LatestImageOutput
        {
            /// <summary>
            /// Also carries the OutputImageCreator that UpdateSettings attached, which
            /// CreateOutputs reaches through this field.
            /// </summary>
            public LatestImageSettingsEntity Settings;
            /// <summary>
            /// Null until the first slice or a recovered keogram. It is replaced when the slice
            /// size no longer matches.
            /// </summary>
            public Keogram Keogram;
            /// <summary>
            /// PNG path in the settings folder. It is also the key that matches this output to its
            /// entry in the recovery XML.
            /// </summary>
            public string KeogramRecoveryImageFile;
            /// <summary>
            /// Created on the first image that yields raw data for stacking, then kept across
            /// images so stacks can build up.
            /// </summary>
            public FrameStacker FrameStacker;
        }

        internal LatestImageDistributer(IEventAggregator eventAggregator, ISettingsService settingsService, IImageProcessingService imageProcessingService,
                                        IFtpService ftpService, IExceptionHandlingService exceptionHandlingService, IAstroCalcService astroCalcService)
        {
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
            _imageProcessingService = imageProcessingService;
            _ftpService = ftpService;
            _exceptionHandlingService = exceptionHandlingService;
            _astroCalcService = astroCalcService;
            // New images are handled on a background thread, so rendering and uploads never run on
            // the thread that published them.
            _eventAggregator.GetEvent<NewImageCreatedEvent>().Subscribe(OnNewImageCreated, ThreadOption.BackgroundThread);
            // Any status other than Stopped counts as running.
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(x => _operationRunning = x.Item1 != OperationStatus.Stopped, ThreadOption.PublisherThread);
        }

        /// <summary>
        /// Takes the settings of a starting operation: one output image creator per latest image setting, keograms and stacks start anew.
        /// </summary>
        internal Task UpdateSettings(SettingsEntity settings)
        {
            // The work runs on the thread pool. The returned task completes once the new settings
            // and outputs are in place, so awaiting it guarantees later images use them.
            return Task.Run(() =>
            {
                var outputs = new List<LatestImageOutput>();
                // A null list is treated as empty. The handler then returns early for every image.
                foreach (LatestImageSettingsEntity latestImageSettings in settings.LatestImageSettingsEntities ?? new List<LatestImageSettingsEntity>())
                {
                    // A setting whose creator cannot be built is logged and skipped, and the
                    // remaining settings are still used.
                    try
                    {
                        latestImageSettings.OutputImageCreator = new OutputImageCreator(_eventAggregator, _astroCalcService, _settingsService,
                            latestImageSettings.LatestImageTextOverlayEntities, latestImageSettings.LatestImageDateTimeFormatString,
                            latestImageSettings.LatestImageHeaderHeightPixel, latestImageSettings.LatestImageFooterHeightPixel, ImageOutputFormat.Jpg,
                            latestImageSettings.LatestImageJpgQuality, settings, latestImageSettings.LatestImageOverlayImageFilePath);
                        // The file name is "Keogram-" plus the setting name with invalid file name
                        // characters removed: "Cam/East" gives "Keogram-CamEast.png", and a null
                        // name gives "Keogram-.png".
                        outputs.Add(new LatestImageOutput
                        {
                            Settings = latestImageSettings,
                            KeogramRecoveryImageFile = Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath,
                                @"Keogram-" + string.Concat((latestImageSettings.LatestImageSettingName ?? string.Empty).Split(Path.GetInvalidFileNameChars())) + @".png")
                        });
                    }
                    catch (Exception e)
                    {
                        _exceptionHandlingService.HandleException(new ApplicationException(@"Latest image setting '" + latestImageSettings.LatestImageSettingName + @"' is not used: " + e.Message, e),
                            ExceptionHandlingPolicy.LogRecover, MessageOrigin.LatestImage);
                    }
                }

                // Keograms are recovered before the new outputs are published, so the handler
                // never sees an output whose keogram is still being loaded.
                RecoverKeograms(outputs, settings);
                lock (_lock)
                {
                    _settings = settings;
                    _outputs = outputs;
                    // Reset so the first image after a start is handled regardless of the
                    // frequency.
                    _lastImageUtc = DateTime.MinValue;
                }
            });
        }

        /// <summary>
        /// The per-output catch and the catch inside SaveKeogramsForRecovery keep failures of
        /// single outputs and of the recovery files from ending the handling.
        /// </summary>
        private async void OnNewImageCreated(ImageEntity imageEntity)
        {
            SettingsEntity settings;
            List<LatestImageOutput> outputs;
            // Reads the pair under the lock so both belong to the same UpdateSettings call.
            lock (_lock)
            {
                settings = _settings;
                outputs = _outputs;
            }
            // These checks come before the busy flag, so ignored images never occupy it.
            if (imageEntity == null || settings == null || !_operationRunning || outputs.Count == 0)
                return;
            // Only the caller that changes 0 to 1 goes on. Any image arriving while one is being
            // handled is skipped.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return; //the previous image is still being handled

            try
            {
                // SpecifyKind only relabels the value as UTC, it does not convert it. A MinValue
                // time falls back to the current UTC time.
                DateTime imageUtc = DateTime.SpecifyKind(imageEntity.TryGetObservationUtcDateTime(), DateTimeKind.Utc);
                if (imageUtc == DateTime.MinValue)
                    imageUtc = DateTime.UtcNow;
                // With a frequency of 60 and the last image at 12:00:00, an image at 12:00:45 is
                // skipped and one at 12:01:00 is handled. An image older than the last gives a
                // negative difference and is skipped too. This return still passes through the
                // finally.
                if ((imageUtc - _lastImageUtc).TotalSeconds < settings.LatestImageProcessingFrequencySeconds)
                    return;
                // Set before the outputs are made, so an image whose outputs fail still counts for
                // the frequency.
                _lastImageUtc = imageUtc;

                // Settings are handled one after another. A failure in one publishes a failed
                // update and is logged, then the next setting still runs.
                foreach (LatestImageOutput output in outputs)
                {
                    try
                    {
                        await CreateOutputs(imageEntity, imageUtc, settings, output);
                    }
                    catch (Exception e)
                    {
                        _eventAggregator.GetEvent<LatestImageUpdatedEvent>().Publish(new Tuple<DateTime, bool, string>(DateTime.Now, true, e.Message));
                        _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogRecover, MessageOrigin.LatestImage);
                    }
                }
                // The recovery files are rewritten after every handled image in which any output
                // holds a keogram.
                if (outputs.Any(x => x.Keogram != null))
                    SaveKeogramsForRecovery(outputs);
            }
            finally
            {
                // Released in the finally, so early returns and exceptions also free the flag for
                // the next image.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// Renders the image once for the setting. The keogram slice and the raw pixels for
        /// stacking come out of that same rendering call, and the projection is derived from the
        /// rendered image.
        /// </summary>
        private async Task CreateOutputs(ImageEntity imageEntity, DateTime imageUtc, SettingsEntity settings, LatestImageOutput output)
        {
            LatestImageSettingsEntity latest = output.Settings;
            // Each derived output needs both the main settings switch and the setting's own
            // switch.
            bool createKeogram = settings.LatestImageEnableKeograms && latest.LatestImageCreateKeogram;
            bool createProjection = settings.LatestImageEnableHorizontProjection && latest.CreateHorizontProjection;
            bool createStack = settings.LatestImageEnableImageStacking && latest.LatestImageCreateStackedImage;
            // With neither saving nor FTP, nothing is rendered, so the keogram and the stack are
            // not advanced by this image either.
            if (!latest.SaveLatestImage && !latest.FtpLatestImage)
                return;

            // A width or height of 0 keeps the original image size.
            int outputWidth = latest.LatestImageOutputImageWidth == 0 ? imageEntity.ImageWidth : latest.LatestImageOutputImageWidth;
            int outputHeight = latest.LatestImageOutputImageHeight == 0 ? imageEntity.ImageHeight : latest.LatestImageOutputImageHeight;
            // Null is passed when no keogram is wanted.
            Rectangle? keogramSliceRectangle = createKeogram ? GetKeogramSliceRectangle(settings, outputWidth, outputHeight) : (Rectangle?)null;
            bool autoWhiteBalance = settings.CameraAutoWhiteBalanceEnable;
            var whiteBalance = settings.GetOutputImageWhiteBalance();

            byte[] keogramSlice = null;
            byte[] rawImageData = null;
            // Rendering runs on the thread pool. Cosmetic corrections and colour smoothing are
            // passed as null when switched off, and createStack asks for the raw pixel data.
            MagickImage image = await Task.Run(() => latest.OutputImageCreator.CreateMagickImageWithOverlay(imageEntity, null, outputWidth, outputHeight,
                settings.ImageOrientationMirrorHorizontal, settings.ImageOrientationMirrorVertical, keogramSliceRectangle, out keogramSlice, createStack,
                out rawImageData, out _, latest.LatestImageOverlayStars, latest.LatestImageShowImageCenter, null,
                settings.ApplyCosmeticCorrection ? settings.CosmeticCorrectionHotSigmaThreshold : (double?)null,
                settings.ApplyColorCosmeticCorrection ? settings.ColorCosmeticCorrectionFactor : (double?)null,
                settings.ApplyColorSmoothing ? settings.ColorSmoothingFactor : (double?)null,
                autoWhiteBalance, whiteBalance, latest.LatestImageShowTelescopeMarker, latest.LatestImageShowZenith, settings.StarLabelShowMarker,
                null, null, null, null, out _));
            // The rendered image is disposed only after both the latest image and the projection
            // made from it have been written.
            using (image)
            {
                await Distribute(image, latest, OutputImageType.LatestImage, imageEntity);

                if (createProjection)
                {
                    using (MagickImage projection = CreateHorizonProjection(image, imageEntity, settings, latest, outputWidth, outputHeight))
                        await Distribute(projection, latest, OutputImageType.LatestImageProjection, imageEntity);
                }
            }

            // A missing slice leaves the keogram as it was.
            if (createKeogram && keogramSlice != null)
            {
                // A new keogram starting at this image's time replaces the old one when there is
                // none or when the slice size changed, for example after a new output width. The
                // old contents are lost in that case.
                if (output.Keogram == null || !output.Keogram.HasSliceSize(keogramSliceRectangle.Value.Width, keogramSliceRectangle.Value.Height))
                    output.Keogram = new Keogram(settings.LatestImageKeogramOrientation == KeogramOrientation.VerticalSlice, keogramSliceRectangle.Value.Width,
                        keogramSliceRectangle.Value.Height, settings.LatestImageKeogramMinutesPerSlice, latest.LatestImageKeogramHours, imageUtc);
                output.Keogram.AddSlice(keogramSlice, keogramSliceRectangle.Value.Width, keogramSliceRectangle.Value.Height, imageUtc);
                // The full keogram image is written again after every added slice.
                using (MagickImage keogram = output.Keogram.CreateImage(latest.LatestImageKeogramShowTimebar, settings.LatestImageKeogramTimebarFontSize))
                    await Distribute(keogram, latest, OutputImageType.LatestImageKeogram, imageEntity);
            }

            if (createStack && rawImageData != null)
            {
                //the stacker maps its output pixels back to the original image to follow the sky's motion
                double scaleX = imageEntity.ImageWidth / (double)outputWidth;
                double scaleY = imageEntity.ImageHeight / (double)outputHeight;
                //the stacker's two sizes are the images per stack and the concurrent stacks: a stack is started every (images / concurrent) images
                if (output.FrameStacker == null)
                    output.FrameStacker = new FrameStacker(_astroCalcService, _exceptionHandlingService, _eventAggregator, settings,
                        latest.LatestImageNumberOfImagesToStack, latest.LatestIMageNumberOfConcurrentStackedImages);
                // The stacker's result array is compared by reference before and after the frame.
                // A stack counts as finished only when ResultPixels points to a different array,
                // and only then is it written.
                byte[] previousResult = output.FrameStacker.ResultPixels;
                await Task.Run(() => output.FrameStacker.AccumulateFrame(rawImageData, outputWidth, outputHeight, scaleX, scaleY, imageUtc));
                byte[] result = output.FrameStacker.ResultPixels;
                if (result != null && !ReferenceEquals(result, previousResult))
                {
                    // The result is read as raw RGB bytes of the output size.
                    var readSettings = new MagickReadSettings { Width = (uint)outputWidth, Height = (uint)outputHeight, Format = MagickFormat.Rgb };
                    using (var stacked = new MagickImage(result, readSettings))
                        await Distribute(stacked, latest, OutputImageType.LatestImageStacked, imageEntity);
                }
            }
        }

        /// <summary>
        /// The XML with the layout of every saved keogram; the pixels are in separate PNG files.
        /// </summary>
        private static string KeogramRecoveryFile => Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.KeogramRecoveryFileName);

        /// <summary>
        /// Writes every keogram (its pixels as PNG and its layout) so that the next start can carry on with it.
        /// </summary>
        private void SaveKeogramsForRecovery(List<LatestImageOutput> outputs)
        {
            try
            {
                var entities = new List<KeogramRecoveryEntity>();
                foreach (LatestImageOutput output in outputs.Where(x => x.Keogram != null))
                {
                    // Written without the time bar, so the PNG size equals the keogram's pixel
                    // buffer and can be read back into it.
                    using (MagickImage image = output.Keogram.CreateImage(false, 0))
                        image.Write(new FileInfo(output.KeogramRecoveryImageFile), MagickFormat.Png);
                    entities.Add(output.Keogram.ToRecoveryEntity(output.KeogramRecoveryImageFile));
                }
                // The XML lists only the outputs that hold a keogram now, so entries for other
                // outputs drop out.
                using (var stream = File.Create(KeogramRecoveryFile))
                    new XmlSerializer(typeof(List<KeogramRecoveryEntity>)).Serialize(stream, entities);
            }
            catch (Exception e)
            {
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Keogram recovery data not saved: " + e.Message, MessageOrigin.LatestImage, LogSeverity.Info));
            }
        }

        /// <summary>
        /// Carries on with the saved keograms whose layout is the one the settings give now.
        /// </summary>
        private void RecoverKeograms(List<LatestImageOutput> outputs, SettingsEntity settings)
        {
            // Outputs start without keograms when keograms are switched off globally or nothing
            // was saved.
            if (!settings.LatestImageEnableKeograms || !File.Exists(KeogramRecoveryFile))
                return;
            try
            {
                List<KeogramRecoveryEntity> entities;
                using (var stream = File.OpenRead(KeogramRecoveryFile))
                    entities = (List<KeogramRecoveryEntity>)new XmlSerializer(typeof(List<KeogramRecoveryEntity>)).Deserialize(stream);
                // Only settings that create keograms themselves take part.
                foreach (LatestImageOutput output in outputs.Where(x => x.Settings.LatestImageCreateKeogram))
                {
                    KeogramRecoveryEntity entity = entities.FirstOrDefault(x => x.KeogramImageFileName == output.KeogramRecoveryImageFile);
                    // An entry whose PNG is gone is skipped, and that output starts a fresh
                    // keogram.
                    if (entity == null || !File.Exists(entity.KeogramImageFileName))
                        continue;
                    bool sameLayout = entity.IsVerticalSlice == (settings.LatestImageKeogramOrientation == KeogramOrientation.VerticalSlice) &&
                                      entity.MinutesPerSlice == settings.LatestImageKeogramMinutesPerSlice &&
                                      entity.TotalNumberOfSlices == output.Settings.LatestImageKeogramHours * 60 / Math.Max(1, settings.LatestImageKeogramMinutesPerSlice);
                    if (!sameLayout)
                        continue;
                    // The image is only read for its pixels and is disposed right after.
                    using (var image = new MagickImage(entity.KeogramImageFileName))
                        output.Keogram = Keogram.FromRecoveryEntity(entity, image);
                }
            }
            catch (Exception e)
            {
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"Keogram recovery data not used: " + e.Message, MessageOrigin.LatestImage, LogSeverity.Info));
            }
        }

        /// <summary>
        /// Saves the image under the setting's name (optionally time stamped) and uploads it when the setting asks for it.
        /// </summary>
        private async Task Distribute(MagickImage image, LatestImageSettingsEntity latest, OutputImageType outputImageType, ImageEntity imageEntity)
        {
            image.Quality = (uint)latest.LatestImageJpgQuality;
            // The stamp is "_" followed by the local observation time as yyyyMMdd_HHmmss.
            string timeStamp = @"_" + imageEntity.TryGetObservationLocalDateTime().ToString(@"yyyyMMdd_HHmmss");
            string writtenFile = null;

            if (latest.SaveLatestImage)
            {
                // Name "allsky" without a time stamp gives "allsky.jpg" for the latest image and
                // "allsky.jpg-Keogram" for the keogram.
                string fileName = GetOutputFileName(latest.LatestImageFileSaveName + (latest.LatestImageFileSaveNameAddTimeStamp ? timeStamp : string.Empty), outputImageType);
                writtenFile = Path.Combine(latest.LatestImageSaveDirectory, fileName);
                // Writing to a temporary file and moving it with overwrite replaces the target in
                // one step.
                string tempFile = writtenFile + @".tmp"; //readers never see a half written image
                await Task.Run(() =>
                {
                    image.Write(new FileInfo(tempFile), MagickFormat.Jpg);
                    File.Move(tempFile, writtenFile, true);
                });
            }

            if (latest.FtpLatestImage)
            {
                FtpSettingsEntity ftp = latest.FtpSettingsEntity;
                // A blank FTP file name falls back to the save name.
                string ftpName = string.IsNullOrWhiteSpace(ftp.FtpFileName) ? latest.LatestImageFileSaveName : ftp.FtpFileName;
                string fileName = GetOutputFileName(ftpName + (ftp.FtpFileNameAddTimeStamp ? timeStamp : string.Empty), outputImageType);
                // The upload encodes the image to JPEG in memory, separately from any saved file.
                using (var stream = new MemoryStream(image.ToByteArray(MagickFormat.Jpg)))
                {
                    bool transferred;
                    try
                    {
                        transferred = await _ftpService.TransferFileFtp(stream, fileName, ftp.FtpServer, ftp.UseSftpTransfer, ftp.FtpPort, ftp.FtpDirectory,
                            ftp.FtpUserName, ftp.FtpAccessPlain, ftp.FtpTimeOutSeconds, _settings?.LogFtpOperation ?? false, ftp.FtpDoNoteDeleteFileBeforeReplace);
                    }
                    catch (Exception)
                    {
                        transferred = false; //the FTP service has logged the cause
                    }
                    // Reports the failure with the remote file name.
                    if (!transferred)
                    {
                        _eventAggregator.GetEvent<LatestImageUpdatedEvent>().Publish(new Tuple<DateTime, bool, string>(DateTime.Now, true, @"FTP transfer failed: " + fileName));
                        return;
                    }
                    // The success event carries the saved local path when there is one, otherwise
                    // the remote name.
                    writtenFile = writtenFile ?? fileName;
                }
            }

            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(
                @"Latest image written (" + latest.LatestImageSettingName + @", " + outputImageType + @"): " + writtenFile, MessageOrigin.LatestImage, LogSeverity.Info));
            // False marks the update as not failed.
            _eventAggregator.GetEvent<LatestImageUpdatedEvent>().Publish(new Tuple<DateTime, bool, string>(DateTime.Now, false, writtenFile));
        }

        //OutputImageType: LatestImageName + Ext, the derived images add their suffix after the extension
        private static string GetOutputFileName(string name, OutputImageType outputImageType)
        {
            switch (outputImageType)
            {
                case OutputImageType.LatestImageKeogram:
                    return name + OutputImageExtension + @"-Keogram";
                case OutputImageType.LatestImageProjection:
                    return name + OutputImageExtension + @"-Projection";
                case OutputImageType.LatestImageStacked:
                    return name + OutputImageExtension + @"-Stacked";
                // Covers LatestImage and any other type.
                default:
                    return name + OutputImageExtension;
            }
        }

        /// <summary>
        /// The strip of the output image (below the header) that becomes one keogram slice; without start points it is centred.
        /// </summary>
        private static Rectangle GetKeogramSliceRectangle(SettingsEntity settings, int outputWidth, int outputHeight)
        {
            int thickness = Math.Max(1, settings.LatestImageKeogramWidth);
            bool vertical = settings.LatestImageKeogramOrientation == KeogramOrientation.VerticalSlice;
            int width = vertical ? thickness : settings.LatestImageKeogramHeight ?? outputWidth;
            int height = vertical ? settings.LatestImageKeogramHeight ?? outputHeight : thickness;
            width = Math.Min(width, outputWidth);
            height = Math.Min(height, outputHeight);
            int x = Math.Max(0, Math.Min(settings.LatestImageKeogramStartPointX ?? (outputWidth - width) / 2, outputWidth - width));
            int y = Math.Max(0, Math.Min(settings.LatestImageKeogramStartPointY ?? (outputHeight - height) / 2, outputHeight - height));
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Unrolls the sky circle between the inner and outer radius around the optical centre into a panorama with the horizon at the bottom.
        /// </summary>
        private static MagickImage CreateHorizonProjection(MagickImage image, ImageEntity imageEntity, SettingsEntity settings, LatestImageSettingsEntity latest,
                                                          int outputWidth, int outputHeight)
        {
            double scaleX = outputWidth / (double)imageEntity.ImageWidth;
            double scaleY = outputHeight / (double)imageEntity.ImageHeight;
            int centreX = settings.UseProStarOverlay ? settings.ImageAltAzMappingCenterPointX : settings.ImageOpticalCenterX;
            int centreY = settings.UseProStarOverlay ? settings.ImageAltAzMappingCenterPointY : settings.ImageOpticalCenterY;
            double centreXOutput = centreX > 0 ? centreX * scaleX : outputWidth / 2d;
            double centreYOutput = (centreY > 0 ? centreY * scaleY : outputHeight / 2d) + latest.LatestImageHeaderHeightPixel;
            double outerRadius = latest.HorizontProjectionRadius ?? outputHeight / 2d;
            // Keeps the inner radius at least one pixel below the outer radius.
            double innerRadius = Math.Min(latest.HorizontProjectionInnerRadius, outerRadius - 1);

            // Works on a copy that the caller must dispose. The rendered image stays untouched.
            var projection = new MagickImage(image);
            // Areas outside the source image come out black.
            projection.VirtualPixelMethod = VirtualPixelMethod.Black;
            // The DePolar arguments are outer radius, inner radius, centre x, centre y and the
            // angle range from 0 to 360.
            projection.Distort(new DistortSettings(DistortMethod.DePolar) { Bestfit = true },
                outerRadius, innerRadius, centreXOutput, centreYOutput, 0, 360);
            return projection;
        }

        /// <summary>
        /// A keogram over a rolling number of hours: one slice per period, the oldest dropped when the time runs past the end.
        /// </summary>
        internal class Keogram
        {
            private readonly bool _vertical;
            private readonly int _sliceWidth;
            private readonly int _sliceHeight;
            private readonly int _minutesPerSlice;
            private readonly int _sliceCount;
            private readonly byte[] _pixels;
            private DateTime _firstSliceUtc;

            /// <summary>
            /// 8 hours at 5 minutes per slice gives 96 slices. 0 hours still gives 1 slice, and
            /// minutes of 0 are treated as 1.
            /// </summary>
            internal Keogram(bool vertical, int sliceWidth, int sliceHeight, int minutesPerSlice, int hours, DateTime startUtc)
                : this(vertical, sliceWidth, sliceHeight, minutesPerSlice, Math.Max(1, hours * 60 / Math.Max(1, minutesPerSlice)), startUtc, null)
            {
            }

            private Keogram(bool vertical, int sliceWidth, int sliceHeight, int minutesPerSlice, int sliceCount, DateTime startUtc, byte[] pixels)
            {
                _vertical = vertical;
                _sliceWidth = sliceWidth;
                _sliceHeight = sliceHeight;
                _minutesPerSlice = Math.Max(1, minutesPerSlice);
                _sliceCount = sliceCount;
                // Given pixels are used only when their length fits the layout exactly; otherwise
                // the keogram starts black.
                _pixels = pixels != null && pixels.Length == Width * Height * 3 ? pixels : new byte[Width * Height * 3];
                _firstSliceUtc = startUtc;
            }

            internal static Keogram FromRecoveryEntity(KeogramRecoveryEntity entity, MagickImage image)
            {
                // Depth 8 makes ToByteArray return one byte per channel, matching the 3 bytes per
                // pixel of the buffer.
                image.Depth = 8; //a PNG may come back with fewer bits per channel
                byte[] pixels = image.ToByteArray(MagickFormat.Rgb);
                return new Keogram(entity.IsVerticalSlice, entity.SliceWidth, entity.SliceHeight, entity.MinutesPerSlice, entity.TotalNumberOfSlices,
                    entity.FirstSliceDateTime.ToUniversalTime(), pixels);
            }

            internal KeogramRecoveryEntity ToRecoveryEntity(string imageFileName)
            {
                return new KeogramRecoveryEntity(_vertical, _firstSliceUtc, _sliceCount, _minutesPerSlice, 0, 0, _sliceWidth, _sliceHeight, Width, Height, 0, imageFileName);
            }

            private int Width => _vertical ? _sliceWidth * _sliceCount : _sliceWidth;

            private int Height => _vertical ? _sliceHeight : _sliceHeight * _sliceCount;

            internal bool HasSliceSize(int sliceWidth, int sliceHeight) => sliceWidth == _sliceWidth && sliceHeight == _sliceHeight;

            /// <summary>
            /// Slices of another size are ignored, and so are images older than slot 0. A later
            /// image in the same period overwrites its slot.
            /// </summary>
            internal void AddSlice(byte[] slice, int sliceWidth, int sliceHeight, DateTime imageUtc)
            {
                if (sliceWidth != _sliceWidth || sliceHeight != _sliceHeight)
                    return;
                // At 5 minutes per slice, an image 12 minutes after the first slice goes to slot
                // 2.
                int index = (int)Math.Floor((imageUtc - _firstSliceUtc).TotalMinutes / _minutesPerSlice);
                if (index < 0)
                    return;
                // With 96 slots and index 100, shift is 5. Slots 5 to 95 move to 0 to 90, slots 91
                // to 95 are cleared, the start moves 25 minutes later and the slice lands in slot
                // 95. From index 191 upward everything is cleared.
                if (index >= _sliceCount)
                {
                    int shift = Math.Min(index - _sliceCount + 1, _sliceCount);
                    // Copying in ascending order is correct because each source slot lies after
                    // its target and has not been overwritten yet.
                    for (int i = 0; i < _sliceCount; i++)
                    {
                        if (i + shift < _sliceCount)
                            CopySlice(i + shift, i);
                        else
                            ClearSlice(i);
                    }
                    _firstSliceUtc = _firstSliceUtc.AddMinutes(shift * _minutesPerSlice);
                    index = _sliceCount - 1;
                }
                WriteSlice(slice, index);
            }

            /// <summary>
            /// Returns a new image that the caller disposes.
            /// </summary>
            internal MagickImage CreateImage(bool showTimebar, int fontSize)
            {
                var readSettings = new MagickReadSettings { Width = (uint)Width, Height = (uint)Height, Format = MagickFormat.Rgb };
                var image = new MagickImage(_pixels, readSettings);
                if (!showTimebar)
                    return image;

                // The vertical layout adds a bar of twice the font size below the keogram. The
                // horizontal layout adds four times the font size on the left, because
                // Gravity.East keeps the keogram at the right.
                fontSize = Math.Max(8, fontSize);
                int barSize = fontSize * 2;
                var drawables = new Drawables().FontPointSize(fontSize).FillColor(MagickColors.White).StrokeColor(MagickColors.White);
                if (_vertical)
                    image.Extent((uint)Width, (uint)(Height + barSize), Gravity.North, MagickColors.Black);
                else
                    image.Extent((uint)(Width + barSize * 2), (uint)Height, Gravity.East, MagickColors.Black);

                //a tick and the local hour at every full hour
                DateTime hour = _firstSliceUtc.ToLocalTime();
                // Rounds down to the full hour and adds one, so the first tick is the next full
                // hour strictly after the first slice.
                hour = new DateTime(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, hour.Kind).AddHours(1);
                // With 3 pixel slices of 5 minutes each, a full hour 40 minutes after the start
                // sits at 40 * 0.6 = 24 pixels.
                double pixelsPerMinute = (_vertical ? _sliceWidth : _sliceHeight) / (double)_minutesPerSlice;
                for (; (hour.ToUniversalTime() - _firstSliceUtc).TotalMinutes < _sliceCount * _minutesPerSlice; hour = hour.AddHours(1))
                {
                    double position = (hour.ToUniversalTime() - _firstSliceUtc).TotalMinutes * pixelsPerMinute;
                    if (_vertical)
                        drawables.Line(position, Height, position, Height + fontSize / 2d).Text(position + 2, Height + barSize - 2, hour.ToString(@"HH"));
                    else
                        drawables.Line(barSize * 2 - fontSize / 2d, position, barSize * 2, position).Text(2, position + fontSize, hour.ToString(@"HH"));
                }
                drawables.Draw(image);
                return image;
            }

            private void WriteSlice(byte[] slice, int index)
            {
                // The slice is expected as row-major RGB of exactly the slice size, copied one row
                // at a time.
                for (int y = 0; y < _sliceHeight; y++)
                    Buffer.BlockCopy(slice, y * _sliceWidth * 3, _pixels, Offset(index, y), _sliceWidth * 3);
            }

            private void CopySlice(int from, int to)
            {
                for (int y = 0; y < _sliceHeight; y++)
                    Buffer.BlockCopy(_pixels, Offset(from, y), _pixels, Offset(to, y), _sliceWidth * 3);
            }

            private void ClearSlice(int index)
            {
                // Cleared slots become black.
                for (int y = 0; y < _sliceHeight; y++)
                    Array.Clear(_pixels, Offset(index, y), _sliceWidth * 3);
            }

            //byte offset of row y of slice index in the keogram
            private int Offset(int index, int y)
            {
                // Vertical, 3 pixel slices, 96 slots: Width is 288, and row 10 of slot 2 starts at
                // (10 * 288 + 6) * 3 = 8658.
                return _vertical ? (y * Width + index * _sliceWidth) * 3 : (index * _sliceHeight + y) * Width * 3;
            }
        }
    }
}
