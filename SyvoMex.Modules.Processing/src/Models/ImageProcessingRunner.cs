/*
 * Works through the FITS files (fit, fits, fts) of the folder to process, oldest name first, until
 * it is stopped or cancelled; when the folder holds no new file it waits and looks again. For each
 * file, as the processing settings say: a converted image (clip/stretch, cosmetic correction,
 * overlays) is written as jpg or png to the processing output folder; the detection chain (from the
 * instructions file when that override is set, else a default chain built from the Detection
 * settings: star finding, previous-image difference, background removal, line crawler) runs with the
 * detection settings put into its steps, unless the image was taken in daytime and that is to be
 * skipped. The lines found in an image are judged once the next image is in (or the session ends):
 * repeating lines and airplane trails are rejected as set (DetectedLineFilter); when lines stay, a
 * detection image is written (with the previous and next images beside it unless that is switched
 * off, and halved when set), the original is copied to the detection folder, a sound is played and
 * the detection image is sent by FTP; last, the original is moved to the originals folder or
 * deleted. Folders for the night follow the day cut-off. An image that cannot be loaded is deleted
 * when the settings allow it, otherwise processing stops. With neither processing nor detection
 * switched on it ends at once and leaves the files alone. When the session ends (the acquisition
 * window of the Night Time and Fixed Time modes closes, not its pause, or processing stops), the
 * video and the star trail are made from the converted images of the session in the set folder,
 * sent and deleted as set (ProcessingSession).
 * Progress is published as ImageProcessingStatusChangedEvent with the file being processed.
 */
namespace SyvoMex.Modules.Processing.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using BitFactory.Logging;
    using Common.Infrastructure;
    using Common.Infrastructure.Entities;
    using Common.Infrastructure.Events;
    using Common.Infrastructure.Exceptions;
    using Common.Infrastructure.Interfaces;
    using Common.Infrastructure.OutputImage;
    using ImageMagick;
    using ImageProcesses;
    using Polenter.Serialization;
    using Prism.Events;

    public class ImageProcessingRunner
    {
        /// <summary>
        /// Time to wait before looking again at a folder that holds no new file.
        /// </summary>
        private const int FolderPollMilliseconds = 2000;

        /// <summary>
        /// Steps of the default detection chain that no setting describes.
        /// </summary>
        private const double DetectionTileStep = 64.0;
        private const int FindStarsMaxRadius = 5;
        private const double FindStarsBrightnessThreshold = 0.05;
        private const int StarBackgroundCheckRadiusTiles = 1;
        private const int PreviousImageDilationRadius = 1;

        private static readonly string[] FitsExtensions = { ".fit", ".fits", ".fts" };

        private readonly IAstroCalcService _astroCalcService;
        private readonly ISettingsService _settingsService;
        private readonly IImageProcessingService _imageProcessingService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IFitsService _fitsService;
        private readonly IExceptionHandlingService _exceptionHandlingService;
        private readonly IFtpService _ftpService;

        /// <summary>
        /// Files already processed in this run that are still in the folder (kept originals
        /// without an originals folder), so they are not processed twice.
        /// </summary>
        private readonly HashSet<string> _processedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ProcessingSession _session = new ProcessingSession();
        private ImageEntity _previousImage;
        /// <summary>
        /// The detection whose lines are judged once the next image is in, and the one before it.
        /// </summary>
        private Detection _pendingDetection;
        private Detection _previousDetection;
        private DetectedLineFilter _lineFilter;
        private volatile bool _stopRequested;

        public ImageProcessingRunner(IAstroCalcService astroCalcService, ISettingsService settingsService, IImageProcessingService imageProcessingService,
            IEventAggregator eventAggregator, IFitsService fitsService, IExceptionHandlingService exceptionHandlingService, IFtpService ftpService)
        {
            _astroCalcService = astroCalcService;
            _settingsService = settingsService;
            _imageProcessingService = imageProcessingService;
            _eventAggregator = eventAggregator;
            _fitsService = fitsService;
            _exceptionHandlingService = exceptionHandlingService;
            _ftpService = ftpService;
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(status => _session.AcquisitionStatusChanged(status.Item1, DateTime.Now.TimeOfDay));
        }

        /// <summary>
        /// Asks a running folder processing to stop after the file in hand.
        /// </summary>
        public void StopProcessingFolder()
        {
            _stopRequested = true;
            PublishStatus(ImageProcessingStatus.Stopping, null);
        }

        /// <summary>
        /// Processes the folder given in the settings until stopped or cancelled.
        /// </summary>
        public async Task RunImageProcessingForFolder(SettingsEntity settings, CancellationToken cancellationToken)
        {
            _stopRequested = false;
            _previousImage = null;
            _pendingDetection = null;
            _previousDetection = null;
            _processedFiles.Clear();
            _session.Start(settings.ContinuousAcquisitionMode, settings.AcquisitionPauseStartMinutes, settings.AcquisitionPauseEndMinutes);
            _lineFilter = new DetectedLineFilter(settings.RejectDetectedRepeatingCandidates, settings.RejectDetectedRepeatingCandidateTimeWindowMinutes,
                settings.RejectDetectedRepeatingCandidateMaxPointOverlapPixels, settings.RejectDetectedMultiImageTrails, settings.MultiImageTrailRejectionMaxGapPixelNumber,
                settings.MultiMultiTrailRejectionMaxAngleChange, settings.MultiImageTrailRejectionMaxImageTimeGapToleranceSeconds,
                settings.PauseBetweenAquisitionsMilliseconds, settings.ForceImagesInSequence);
            PublishStatus(ImageProcessingStatus.Started, null);
            try
            {
                if (!settings.RunProcessing && !settings.RunDetection)
                {
                    // Nothing to make: the originals are left where they are.
                    Log("Neither image processing nor detection is switched on; folder processing ends.", LogSeverity.Warning);
                    return;
                }

                var processedImageCreator = settings.RunProcessing
                    ? new OutputImageCreator(_eventAggregator, _astroCalcService, _settingsService, settings.ProcessedImageTextOverlayEntities,
                        settings.ProcessedImageDateTimeFormatString, settings.ProcessedImageHeaderHeightPixel, settings.ProcessedImageFooterHeightPixel,
                        settings.ImageProcessingOutputFormat, settings.ImageProcessingJpgOutputQuality, settings, settings.ProcessedImageOverlayImageFilePath)
                    : null;
                var detectionImageCreator = settings.RunDetection
                    ? new OutputImageCreator(_eventAggregator, _astroCalcService, _settingsService, settings.DetectionImageTextOverlayEntities,
                        settings.DetectionImageDateTimeFormatString, settings.DetectionImageHeaderHeightPixel, settings.DetectionImageFooterHeightPixel,
                        settings.DetectionImageOutputFormat, settings.DetectionImageJpgOutputQuality, settings)
                    : null;
                var detectionInstructions = settings.RunDetection ? LoadInstructions(settings.DetectionProcessingInstructionsFile, settings) : null;

                while (!cancellationToken.IsCancellationRequested && !_stopRequested)
                {
                    var file = GetNextFileToProcess(settings.FolderToProcessPath);
                    if (file == null)
                    {
                        if (_session.AcquisitionWindowClosed)
                            await EndSession(settings, detectionImageCreator);
                        PublishStatus(ImageProcessingStatus.Idle, null);
                        try
                        {
                            await Task.Delay(FolderPollMilliseconds, cancellationToken);
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                        continue;
                    }

                    PublishStatus(ImageProcessingStatus.Processing, file.FullName);
                    await ProcessFile(file, settings, processedImageCreator, detectionImageCreator, detectionInstructions);
                }
                await EndSession(settings, detectionImageCreator);
            }
            catch (Exception e)
            {
                PublishStatus(ImageProcessingStatus.OperationFailed, null);
                _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.Processing);
            }
            finally
            {
                PublishStatus(ImageProcessingStatus.Stopped, null);
            }
        }

        private FileInfo GetNextFileToProcess(string folder)
        {
            return new DirectoryInfo(folder).GetFiles()
                .Where(f => FitsExtensions.Contains(f.Extension.ToLowerInvariant()) && !_processedFiles.Contains(f.FullName))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(f => !IsBeingWritten(f));
        }

        /// <summary>
        /// A file the acquisition is still writing cannot be opened alone; it is taken at a later look.
        /// </summary>
        private static bool IsBeingWritten(FileInfo file)
        {
            try
            {
                using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        private async Task ProcessFile(FileInfo file, SettingsEntity settings, OutputImageCreator processedImageCreator,
            OutputImageCreator detectionImageCreator, ImageProcessChainInstructionsEntity detectionInstructions)
        {
            ImageEntity image;
            try
            {
                image = await _fitsService.LoadFitsFile(file.FullName, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism);
            }
            catch (Exception e)
            {
                if (!settings.ProcessedImagesDeleteCorruptedImages)
                    throw new CriticalImagingLoopException("Could not load image " + file.FullName, e);
                Log($"Could not load image {file.FullName} ({e.Message}); deleted.", LogSeverity.Warning);
                file.Delete();
                return;
            }

            var fileNameNoExtension = Path.GetFileNameWithoutExtension(file.Name);
            var observed = image.TryGetObservationLocalDateTime();
            var observedUtc = image.TryGetObservationUtcDateTime();
            if (observed == DateTime.MinValue || observedUtc == DateTime.MinValue)
            {
                // An image without an observation time is placed by its file's time.
                observed = file.LastWriteTime;
                observedUtc = file.LastWriteTimeUtc;
            }

            if (settings.RunProcessing)
            {
                var outputFolder = GetOutputFolder(settings.ProcessingOutputFolderPath, settings.ImageProcessingOutputCreateFolderForDay,
                    settings.ImageProcessingOutputFolderForDayPrefix, observed, settings.DayCutoffMinutesFromMidnight);
                var processedFileName = Path.Combine(outputFolder, fileNameNoExtension) + "." + settings.ImageProcessingOutputFormat.ToString().ToLowerInvariant();
                if (File.Exists(processedFileName) && !settings.AllowProcessedFileCreateOverwrites)
                {
                    Log("Converted image exists and is not overwritten: " + processedFileName, LogSeverity.Warning);
                }
                else
                {
                    processedImageCreator.CreateImageWithOverlayAndSave(image, Path.Combine(outputFolder, fileNameNoExtension), out processedFileName, null,
                        settings.ProcessedImageOutputImageWidth, settings.ProcessedImageOutputImageHeight,
                        settings.ImageOrientationMirrorHorizontal, settings.ImageOrientationMirrorVertical,
                        settings.ApplyCosmeticCorrection ? settings.CosmeticCorrectionHotSigmaThreshold : (double?)null,
                        settings.ApplyColorCosmeticCorrection ? settings.ColorCosmeticCorrectionFactor : (double?)null,
                        settings.ApplyColorSmoothing ? settings.ColorSmoothingFactor : (double?)null,
                        settings.CameraAutoWhiteBalanceEnable, settings.GetOutputImageWhiteBalance(),
                        settings.ProcessedImageOverlayStars, settings.ProcessedImageShowImageCenter, settings.ProcessedImageShowTelescopeMarker,
                        settings.ProcessedImageShowZenith, false, null, null, null, null, null);
                    Log("Processed image saved: " + processedFileName, LogSeverity.Status);
                }
                _session.Add(observed, new FileInfo(processedFileName));
            }

            var previousImage = _previousImage;
            _previousImage = image;
            if (settings.RunDetection)
            {
                Detection detection = null;
                if (!(settings.PreventMeteorDetectionForDaytimeImages && _astroCalcService.GeographicTimeIsInNightTimeDefinition(settings.ObservationLongitude,
                        settings.ObservationLattitude, observedUtc, settings.MeteorDetectionSunriseOffsetMinutes, settings.MeteorDetectionSunsetOffsetMinutes) == false))
                {
                    var chain = new ImageProcessChainEntity(detectionInstructions, image, previousImage);
                    ApplyDetectionSettings(chain, settings);
                    await _imageProcessingService.RunImageProcessChain(chain, detectionInstructions.SaveIntermediateImages, fileNameNoExtension,
                        settings.DetectionOutputFolder, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism, _fitsService);

                    var candidates = chain.OutputParameters?
                        .FirstOrDefault(p => p.ImageProcessParameterId == ImageProcessingParameters.LineCrawlerDetectedLinesOutput.Id)?
                        .ImageProcessParameterValue as List<MeteorCandidateEntity>;
                    detection = new Detection(file, image, fileNameNoExtension, observed, observedUtc, candidates ?? new List<MeteorCandidateEntity>());
                }

                // The lines of the image before are judged now that this one is in; this image's original waits for its own judgement.
                await JudgePendingDetection(detection, settings, detectionImageCreator);
                if (detection != null)
                {
                    _processedFiles.Add(file.FullName);
                    return;
                }
            }

            HandleOriginal(file, settings, observed);
        }

        /// <summary>
        /// Puts the detection settings into the steps of the chain: into every line-detection step the
        /// minimum line length, allowed line breaks, circular mask, seed light level (the detection
        /// aggressiveness in percent of the full range), line fit error and star background check (where
        /// the chain finds stars); into every previous-image difference the pause between images, the
        /// time gap tolerance and whether images are forced into sequence.
        /// </summary>
        private static void ApplyDetectionSettings(ImageProcessChainEntity chain, SettingsEntity settings)
        {
            foreach (var step in chain.ProcessIdSequence.Where(s => s.Value == LineCrawler.Id))
            {
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerMinimumPixelLength.Id, settings.DetectionMinimumLineLength);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerMaxNumberOfLineBreaks.Id, settings.DetectionAllowedLineBreakOccurances);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerApplyCircularMask.Id, settings.DetectionApplyCircularMask);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerCircularMaskCentreX.Id, settings.DetectionCircularMaskCentreX);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerCircularMaskCentreY.Id, settings.DetectionCircularMaskCentreY);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerCircularMaskRadius.Id, settings.DetectionCircularMaskRadius);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerSeedThresholdPercent.Id, settings.DetectionAgressiveness / 100.0);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerLineFitRejectFactor.Id, settings.LineFitRmse);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.LineCrawlerCheckStarBackground.Id,
                    settings.CheckStarBackground && chain.ProcessIdSequence.ContainsValue(FindStars.Id));
            }
            foreach (var step in chain.ProcessIdSequence.Where(s => s.Value == PreviousImageDifference.Id))
            {
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.PreviousImageDifferenceExposurePause.Id, settings.PauseBetweenAquisitionsMilliseconds);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.PreviousImageDifferenceMaxTimeGap.Id, settings.MultiImageTrailRejectionMaxImageTimeGapToleranceSeconds);
                SetParameter(chain.InputParameters, step.Key, ImageProcessingParameters.PreviousImageDifferenceForceImagesInSequence.Id, settings.ForceImagesInSequence);
            }
        }

        private static void SetParameter(List<ImageProcessingParameterEntry> parameters, int sequenceNumber, int parameterId, object value)
        {
            var entry = parameters.FirstOrDefault(p => p.ImageProcessSequenceNumber == sequenceNumber && p.ImageProcessParameterId == parameterId);
            if (entry != null)
                entry.ImageProcessParameterValue = value;
            else
                parameters.Add(new ImageProcessingParameterEntry(sequenceNumber, parameterId, value));
        }

        /// <summary>
        /// An image searched for lines: the line crawler's candidates and the line each of them forms.
        /// </summary>
        private class Detection
        {
            public Detection(FileInfo file, ImageEntity image, string fileNameNoExtension, DateTime observedLocal, DateTime observedUtc,
                List<MeteorCandidateEntity> candidates)
            {
                File = file;
                Image = image;
                FileNameNoExtension = fileNameNoExtension;
                ObservedLocal = observedLocal;
                Candidates = candidates;
                Lines = new DetectedLines(observedUtc, image.ExposureTime,
                    candidates.Select(c => DetectedLine.Through(c.PointsWithBrightness.Keys.Select(p => new Tuple<double, double>(p.X, p.Y)).ToList())).ToList());
            }

            public FileInfo File { get; }
            public ImageEntity Image { get; }
            public string FileNameNoExtension { get; }
            public DateTime ObservedLocal { get; }
            public List<MeteorCandidateEntity> Candidates { get; }
            public DetectedLines Lines { get; }
        }

        /// <summary>
        /// Judges the lines of the pending detection with the detection before it and the next one
        /// (null at the session's end or after an image that was not searched), saves the detection
        /// when lines stay and handles its original; the next one becomes pending.
        /// </summary>
        private async Task JudgePendingDetection(Detection next, SettingsEntity settings, OutputImageCreator detectionImageCreator)
        {
            var current = _pendingDetection;
            _pendingDetection = next;
            if (current != null)
            {
                var kept = _lineFilter.Keep(_previousDetection?.Lines, current.Lines, next?.Lines).Select(i => current.Candidates[i]).ToList();
                if (kept.Count < current.Candidates.Count)
                    Log($"{current.Candidates.Count - kept.Count} line feature(s) in {current.File.Name} rejected as repeating lines or airplane trails.", LogSeverity.Info);
                if (kept.Count > 0)
                    await SaveDetection(current, kept, next, settings, detectionImageCreator);
                HandleOriginal(current.File, settings, current.ObservedLocal);
            }
            _previousDetection = current;
        }

        private async Task SaveDetection(Detection detection, List<MeteorCandidateEntity> candidates, Detection next, SettingsEntity settings,
            OutputImageCreator detectionImageCreator)
        {
            var image = detection.Image;
            var detectionFolder = GetOutputFolder(settings.DetectionOutputFolder, settings.DetectionOutputCreateFolderForDay,
                settings.DetectionOutputFolderForDayPrefix, detection.ObservedLocal, settings.DayCutoffMinutesFromMidnight);
            var marks = new List<Tuple<List<Point>, Color>>();
            if (settings.DrawDetectionCircle)
                marks.AddRange(candidates.Select(c => new Tuple<List<Point>, Color>(GetCircleAround(c, image.ImageWidth, image.ImageHeight), settings.DetectionCircleColor)));
            if (settings.DetectionApplyCircularMask)
                marks.Add(new Tuple<List<Point>, Color>(GetCirclePoints(settings.DetectionCircularMaskCentreX, settings.DetectionCircularMaskCentreY,
                    settings.DetectionCircularMaskRadius, image.ImageWidth, image.ImageHeight), settings.DetectionMaskCircleColor));

            var withPreviousAndNext = !settings.DoNotShowPreviousAndSubsequentImages;
            var detectionFileName = Path.Combine(detectionFolder, detection.FileNameNoExtension) + "." + settings.DetectionImageOutputFormat.ToString().ToLowerInvariant();
            using (var images = new MagickImageCollection())
            {
                if (withPreviousAndNext && _previousDetection != null)
                    images.Add(RenderDetectionImage(detectionImageCreator, _previousDetection.Image, null, settings));
                images.Add(RenderDetectionImage(detectionImageCreator, image, marks, settings));
                if (withPreviousAndNext && next != null)
                    images.Add(RenderDetectionImage(detectionImageCreator, next.Image, null, settings));
                using (var composed = ComposeDetectionImage(images, settings.DetectionPreviousNextImageHorizontal, settings.ReduceDetectionImageSize))
                {
                    composed.Quality = (uint)settings.DetectionImageJpgOutputQuality;
                    composed.Write(new FileInfo(detectionFileName), settings.DetectionImageOutputFormat == ImageOutputFormat.Jpg ? MagickFormat.Jpg : MagickFormat.Png);
                }
            }
            Log($"{candidates.Count} line feature(s) detected in {detection.File.Name}; detection image saved: {detectionFileName}", LogSeverity.Status);

            if (settings.CopyOriginalToDetectionFolder)
                detection.File.CopyTo(Path.Combine(detectionFolder, detection.File.Name), true);

            if (settings.PlaySoundWhenLineFeatureIsDetected)
                PlayDetectionSound(settings.SoundFileToPlay);

            if (settings.FtpDetectionImages)
                await SendByFtp(detectionFileName, settings.ProcessedImagesFtpTimeOutSeconds, false, settings);
        }

        private static MagickImage RenderDetectionImage(OutputImageCreator detectionImageCreator, ImageEntity image, List<Tuple<List<Point>, Color>> marks,
            SettingsEntity settings)
        {
            return detectionImageCreator.CreateMagickImageWithOverlay(image, marks, settings.DetectionImageOutputImageWidth, settings.DetectionImageOutputImageHeight,
                false, false, null, null, null, settings.CameraAutoWhiteBalanceEnable, settings.GetOutputImageWhiteBalance(), false, false, false, false, false,
                null, null, null, null, null, out _);
        }

        /// <summary>
        /// The detection image: the images in order (the previous one, the image, the next one, where
        /// given) side by side or one above the other; halved in width and height when asked.
        /// </summary>
        public static IMagickImage<byte> ComposeDetectionImage(MagickImageCollection images, bool horizontal, bool halfSize)
        {
            var composed = horizontal ? images.AppendHorizontally() : images.AppendVertically();
            if (halfSize)
                composed.Resize(new Percentage(50));
            return composed;
        }

        /// <summary>
        /// Plays the set sound file, or the system's sound when none is set.
        /// </summary>
        private void PlayDetectionSound(string soundFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(soundFile))
                    SystemSounds.Asterisk.Play();
                else
                    new SoundPlayer(soundFile).Play();
            }
            catch (Exception e)
            {
                Log("Could not play the detection sound: " + e.Message, LogSeverity.Warning);
            }
        }

        /// <summary>
        /// Sends a file with the processed-images FTP settings; deletes it after sending when asked.
        /// </summary>
        private async Task SendByFtp(string fileName, int timeOutSeconds, bool deleteAfterFtp, SettingsEntity settings)
        {
            bool sent;
            try
            {
                sent = await _ftpService.TransferFileFtp(fileName, Path.GetFileName(fileName), settings.ProcessedImagesFtpServer,
                    settings.ProcessedImagesUseSftpTransfer, settings.ProcessedImagesFtpPort, settings.ProcessedImagesFtpDirectory,
                    settings.ProcessedImagesFtpUserName, settings.ProcessedImagesFtpAccessPlain, timeOutSeconds,
                    settings.LogFtpOperation, settings.ProcessedImagesFtpDoNoteDeleteFileBeforeRename);
            }
            catch (Exception)
            {
                sent = false; //the FTP service has logged the cause
            }
            if (!sent)
                Log("Could not be sent by FTP: " + fileName, LogSeverity.Warning);
            else if (deleteAfterFtp)
                File.Delete(fileName);
        }

        /// <summary>
        /// Judges the last detection of the session; then makes the video and the star trail (from the
        /// start offset to the end offset) from the converted images of the session (Night Time and
        /// Fixed Time modes) in the set folder, else in the folder of its first image, and sends them
        /// as set; once they are made, deletes the converted images when asked. A failure to make
        /// them is reported without stopping the processing.
        /// </summary>
        private async Task EndSession(SettingsEntity settings, OutputImageCreator detectionImageCreator)
        {
            if (settings.RunDetection)
                await JudgePendingDetection(null, settings, detectionImageCreator);
            var images = _session.End();
            if (images.Count == 0)
                return;
            var folder = images.Values[0].DirectoryName;
            var outputFolder = string.IsNullOrWhiteSpace(settings.ImageProcessingOutputVideoSaveFolder) ? folder : settings.ImageProcessingOutputVideoSaveFolder;
            var start = images.Keys[0];
            var end = images.Keys[images.Count - 1];
            bool allMade = true;
            try
            {
                if (settings.ImageProcessingOutputCreateVideo)
                {
                    var video = await _imageProcessingService.CreateVideoForDateRangeAndFolder(folder, outputFolder, settings.ImageProcessingOutputFormat, start, end,
                        settings.ImageProcessingOutputVideoFormat, settings.ImageProcessingOutputVideoFramesPerSecond, settings.ImageProcessingOutputVideoName,
                        settings.ImageProcessingOutputVideoNameAppendDateInfo, settings.ImageProcessingOutputVideoQuality, settings.ImageProcessingOutputVideoWidth, images,
                        settings.ImageProcessingOutputVideoCodec,
                        string.IsNullOrWhiteSpace(settings.ImageProcessingOutputVideoPixelFormat) ? null : "-pix_fmt " + settings.ImageProcessingOutputVideoPixelFormat);
                    Log(video.Item2, LogSeverity.Status);
                    allMade &= video.Item1 != null;
                    if (video.Item1 != null && settings.FtpProcessedImagesVideo)
                        await SendByFtp(video.Item1, settings.ProcessedImagesVideoFtpTimeOutSeconds, settings.ImageProcessingOutputVideoDeleteAfterFtp, settings);
                }

                if (settings.ImageProcessingOutputCreateStarTrail)
                {
                    var trailImages = new SortedList<DateTime, FileInfo>();
                    foreach (var image in images.Where(i => i.Key >= start.AddMinutes(settings.ImageProcessingOutputStarTrailStartOffsetMinutes) &&
                                                            i.Key <= end.AddMinutes(-settings.ImageProcessingOutputStarTrailEndOffsetMinutes)))
                        trailImages.Add(image.Key, image.Value);
                    var trail = await _imageProcessingService.CreateStartrailForDateRangeAndFolder(folder, outputFolder, settings.ImageProcessingOutputFormat,
                        settings.ImageProcessingOutputStarTrailImageFormat, start, end, settings.ImageProcessingOutputStarTrailName,
                        settings.ImageProcessingOutputStarTrailNameAppendDateInfo, settings.ImageProcessingOutputStarTrailJpgQuality, trailImages);
                    Log(trail.Item2, LogSeverity.Status);
                    allMade &= trail.Item1 != null;
                    if (trail.Item1 != null && settings.FtpProcessedImagesStarTrail)
                        await SendByFtp(trail.Item1, settings.ProcessedImagesFtpTimeOutSeconds, settings.ImageProcessingOutputStarTrailDeleteAfterFtp, settings);
                }

                if (allMade && settings.ImageProcessingOutputDeleteImagesAfterVideoCreation &&
                    (settings.ImageProcessingOutputCreateVideo || settings.ImageProcessingOutputCreateStarTrail))
                    foreach (var image in images.Values)
                        image.Delete();
            }
            catch (Exception e)
            {
                _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.Processing);
            }
        }

        /// <summary>
        /// Points of a circle 10 pixels wider than the candidate's points, around their centre.
        /// </summary>
        private static List<Point> GetCircleAround(MeteorCandidateEntity candidate, int imageWidth, int imageHeight)
        {
            var points = candidate.PointsWithBrightness.Keys.ToList();
            var centreX = points.Average(p => p.X);
            var centreY = points.Average(p => p.Y);
            var radius = points.Max(p => Math.Sqrt((p.X - centreX) * (p.X - centreX) + (p.Y - centreY) * (p.Y - centreY))) + 10;
            return GetCirclePoints(centreX, centreY, radius, imageWidth, imageHeight);
        }

        /// <summary>
        /// Points of a circle, no more than a pixel apart, that lie inside the image (a point past an
        /// edge would be drawn in the next or previous row).
        /// </summary>
        private static List<Point> GetCirclePoints(double centreX, double centreY, double radius, int imageWidth, int imageHeight)
        {
            var circle = new List<Point>();
            var steps = Math.Max(360, (int)Math.Ceiling(2 * Math.PI * radius));
            for (var step = 0; step < steps; step++)
            {
                var angle = step * 2 * Math.PI / steps;
                var x = Math.Round(centreX + radius * Math.Cos(angle));
                var y = Math.Round(centreY + radius * Math.Sin(angle));
                if (x >= 0 && x < imageWidth && y >= 0 && y < imageHeight)
                    circle.Add(new Point(x, y));
            }
            return circle;
        }

        /// <summary>
        /// Moves the original to the originals folder (with a folder for the night if set) when
        /// originals are kept and that folder is set; leaves it in place when originals are kept
        /// without one, or when the folder holds a file of its name that may not be overwritten;
        /// deletes it otherwise.
        /// </summary>
        private void HandleOriginal(FileInfo file, SettingsEntity settings, DateTime observedLocal)
        {
            if (!settings.KeepOriginalFiles)
            {
                file.Delete();
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.OriginalFilesKeepFolder) ||
                string.Equals(Path.GetFullPath(settings.OriginalFilesKeepFolder).TrimEnd(Path.DirectorySeparatorChar), file.DirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                _processedFiles.Add(file.FullName);
                return;
            }

            var keepFolder = GetOutputFolder(settings.OriginalFilesKeepFolder, settings.OriginalFilesKeepFolderCreateSubfoldersForDay,
                settings.OriginalFilesKeepFolderSubfoldersForDayPrefix, observedLocal, settings.DayCutoffMinutesFromMidnight);
            var target = Path.Combine(keepFolder, file.Name);
            if (File.Exists(target))
            {
                if (!settings.AllowOriginalFileCopyOverwrites)
                {
                    Log("The originals folder already holds " + target + "; the original is not overwritten and stays where it is.", LogSeverity.Warning);
                    _processedFiles.Add(file.FullName);
                    return;
                }
                File.Delete(target);
            }
            file.MoveTo(target);
        }

        /// <summary>
        /// The given folder, or its folder for the image's night (prefix and the local date on
        /// which the night began at the day cut-off, yyyy-MM-dd), created when missing.
        /// </summary>
        private static string GetOutputFolder(string folder, bool createFolderForDay, string dayFolderPrefix, DateTime observedLocal, int dayCutoffMinutesFromMidnight)
        {
            if (createFolderForDay)
                folder = Path.Combine(folder, (dayFolderPrefix ?? string.Empty) + ProcessingSession.NightOf(observedLocal, dayCutoffMinutesFromMidnight).ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static ImageProcessChainInstructionsEntity LoadInstructions(string filePath, SettingsEntity settings)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return DefaultDetectionInstructions(settings);
            if (!File.Exists(filePath))
                throw new CriticalImagingLoopException("The detection processing instructions file does not exist: " + filePath);
            using (var fs = File.OpenRead(filePath))
            {
                return new SharpSerializer().Deserialize(fs) as ImageProcessChainInstructionsEntity
                       ?? throw new CriticalImagingLoopException("The detection processing instructions file holds no instructions: " + filePath);
            }
        }

        /// <summary>
        /// The detection chain used when no instructions file is set, built from the Detection
        /// settings: stars are found where the star background is checked, the previous image is
        /// subtracted where that is switched on (what did not move goes), the background is removed
        /// at its scale, then the line crawler traces the lines left. ApplyDetectionSettings puts in
        /// the other settings.
        /// </summary>
        private static ImageProcessChainInstructionsEntity DefaultDetectionInstructions(SettingsEntity settings)
        {
            var steps = new SortedList<int, int>();
            var parameters = new List<ImageProcessingParameterEntry>();
            void AddStep(int processId, params (ImageProcessingParameterType Parameter, object Value)[] stepParameters)
            {
                steps.Add(steps.Count + 1, processId);
                parameters.AddRange(stepParameters.Select(p => new ImageProcessingParameterEntry(steps.Count, p.Parameter.Id, p.Value)));
            }

            if (settings.CheckStarBackground)
                AddStep(FindStars.Id, (ImageProcessingParameters.FindStarsTileStep, DetectionTileStep), (ImageProcessingParameters.FindStarsMaxRadius, FindStarsMaxRadius),
                    (ImageProcessingParameters.FindStarsBrightnessThreshold, FindStarsBrightnessThreshold));
            if (settings.UsePreviousImageSubtraction)
                AddStep(PreviousImageDifference.Id, (ImageProcessingParameters.PreviousImageDifferenceDilationRadius, PreviousImageDilationRadius));
            if (settings.BackgroundRemovalScale > 0)
                AddStep(MorphologicalBackgroundSubtraction.Id, (ImageProcessingParameters.MorphologicalBackgroundSubtractionRadii, new[] { settings.BackgroundRemovalScale }),
                    (ImageProcessingParameters.MorphologicalBackgroundTileStep, DetectionTileStep));
            AddStep(LineCrawler.Id, (ImageProcessingParameters.LineCrawlerMaxNumberOfCandidates, 10), (ImageProcessingParameters.LineCrawlerSurroundingBrightnessRejectFactor, 2.0),
                (ImageProcessingParameters.LineCrawlerLineGradientRejectFactor, 0.1), (ImageProcessingParameters.LineCrawlerLineOffsetRejectFactor, 2.0),
                (ImageProcessingParameters.LineCrawlerCheckStarBackgroundRadius, StarBackgroundCheckRadiusTiles));
            return new ImageProcessChainInstructionsEntity(steps, parameters, "Default detection", false);
        }

        private void PublishStatus(ImageProcessingStatus status, string fileName)
        {
            _eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Publish(new Tuple<ImageProcessingStatus, string>(status, fileName));
        }

        private void Log(string message, LogSeverity severity)
        {
            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(message, MessageOrigin.Processing, severity));
        }
    }
}
