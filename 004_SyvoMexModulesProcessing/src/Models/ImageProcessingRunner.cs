/*
 * Works through the FITS files (fit, fits, fts) of the folder to process, oldest name first, until
 * it is stopped or cancelled; when the folder holds no new file it waits and looks again. For each
 * file, as the processing settings say: a converted image (clip/stretch, overlays) is written as
 * jpg or png to the processing output folder; the detection chain (from the instructions file when
 * that override is set, else a default chain of previous-image difference and line crawler) runs
 * with the detection settings put into its line-detection steps, unless the image was taken in
 * daytime and that is to be skipped; when lines are found a detection image is written, the
 * original is copied to the detection folder and the detection image is sent by FTP; last, the
 * original is moved to the originals folder or deleted. An image that cannot be loaded is deleted
 * when the settings allow it, otherwise processing stops. With neither processing nor detection
 * switched on it ends at once and leaves the files alone. When the session ends (the acquisition
 * window of the Night Time and Fixed Time modes closes, or processing stops), the video and the
 * star trail are made from the converted images of the session, sent and deleted as set.
 * Progress is published as ImageProcessingStatusChangedEvent with the file being processed.
 */
namespace SyvoMex.Modules.Processing.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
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
    using ImageProcesses;
    using Polenter.Serialization;
    using Prism.Events;

    public class ImageProcessingRunner
    {
        /// <summary>
        /// Time to wait before looking again at a folder that holds no new file.
        /// </summary>
        private const int FolderPollMilliseconds = 2000;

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
        /// <summary>
        /// Converted images written in this session, by local observation time.
        /// </summary>
        private readonly SortedList<DateTime, FileInfo> _sessionImages = new SortedList<DateTime, FileInfo>();
        private ImageEntity _previousImage;
        private volatile bool _stopRequested;
        private volatile bool _acquisitionWindowClosed;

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
            _eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(OperationStatusChanged);
        }

        /// <summary>
        /// The acquisition leaves its window (Night Time, Fixed Time) for idle or latest images only.
        /// </summary>
        private void OperationStatusChanged(Tuple<OperationStatus, string> status)
        {
            _acquisitionWindowClosed = status.Item1 == OperationStatus.RunningAcquisitionIdle || status.Item1 == OperationStatus.RunningLatestImageAcquisitionOnly;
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
            _processedFiles.Clear();
            _sessionImages.Clear();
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
                var detectionInstructions = settings.RunDetection ? LoadInstructions(settings.DetectionProcessingInstructionsFile) : null;

                while (!cancellationToken.IsCancellationRequested && !_stopRequested)
                {
                    var file = GetNextFileToProcess(settings.FolderToProcessPath);
                    if (file == null)
                    {
                        if (_acquisitionWindowClosed)
                            await EndSession(settings);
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
                await EndSession(settings);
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
            var autoWhiteBalance = settings.CameraAutoWhiteBalanceEnable;
            var whiteBalance = settings.GetOutputImageWhiteBalance();

            if (settings.RunProcessing)
            {
                var outputFolder = GetOutputFolder(settings.ProcessingOutputFolderPath, settings.ImageProcessingOutputCreateFolderForDay,
                    settings.ImageProcessingOutputFolderForDayPrefix, image);
                processedImageCreator.CreateImageWithOverlayAndSave(image, Path.Combine(outputFolder, fileNameNoExtension), out var processedFileName, null,
                    settings.ProcessedImageOutputImageWidth, settings.ProcessedImageOutputImageHeight,
                    settings.ImageOrientationMirrorHorizontal, settings.ImageOrientationMirrorVertical, null, null, null, autoWhiteBalance, whiteBalance,
                    settings.ProcessedImageOverlayStars, settings.ProcessedImageShowImageCenter, settings.ProcessedImageShowTelescopeMarker,
                    settings.ProcessedImageShowZenith, false, null, null, null, null, null);
                _sessionImages[image.TryGetObservationLocalDateTime()] = new FileInfo(processedFileName);
                Log("Processed image saved: " + processedFileName, LogSeverity.Status);
            }

            if (settings.RunDetection && !(settings.PreventMeteorDetectionForDaytimeImages && _astroCalcService.GeographicTimeIsInNightTimeDefinition(settings.ObservationLongitude,
                    settings.ObservationLattitude, image.TryGetObservationUtcDateTime(), settings.MeteorDetectionSunriseOffsetMinutes, settings.MeteorDetectionSunsetOffsetMinutes) == false))
            {
                var chain = new ImageProcessChainEntity(detectionInstructions, image, _previousImage);
                ApplyDetectionSettings(chain, settings);
                await _imageProcessingService.RunImageProcessChain(chain, detectionInstructions.SaveIntermediateImages, fileNameNoExtension,
                    settings.DetectionOutputFolder, settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism, _fitsService);

                var candidates = chain.OutputParameters?
                    .FirstOrDefault(p => p.ImageProcessParameterId == ImageProcessingParameters.LineCrawlerDetectedLinesOutput.Id)?
                    .ImageProcessParameterValue as List<MeteorCandidateEntity>;
                if (candidates != null && candidates.Count > 0)
                    await SaveDetection(file, image, candidates, settings, detectionImageCreator, fileNameNoExtension, autoWhiteBalance, whiteBalance);
            }

            _previousImage = image;
            HandleOriginal(file, settings, image);
        }

        /// <summary>
        /// Puts the detection settings (minimum line length, allowed line breaks, circular mask)
        /// into every line-detection step of the chain.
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

        private async Task SaveDetection(FileInfo file, ImageEntity image, List<MeteorCandidateEntity> candidates, SettingsEntity settings,
            OutputImageCreator detectionImageCreator, string fileNameNoExtension, bool autoWhiteBalance, List<double> whiteBalance)
        {
            var detectionFolder = GetOutputFolder(settings.DetectionOutputFolder, settings.DetectionOutputCreateFolderForDay,
                settings.DetectionOutputFolderForDayPrefix, image);
            List<Tuple<List<Point>, Color>> circles = null;
            if (settings.DrawDetectionCircle)
                circles = candidates.Select(c => new Tuple<List<Point>, Color>(GetCircleAround(c), settings.DetectionCircleColor)).ToList();

            detectionImageCreator.CreateImageWithOverlayAndSave(image, Path.Combine(detectionFolder, fileNameNoExtension), out var detectionFileName, circles,
                settings.DetectionImageOutputImageWidth, settings.DetectionImageOutputImageHeight, false, false, null, null, null, autoWhiteBalance, whiteBalance,
                false, false, false, false, false, null, null, null, null, null);
            Log($"{candidates.Count} line feature(s) detected in {file.Name}; detection image saved: {detectionFileName}", LogSeverity.Status);

            if (settings.CopyOriginalToDetectionFolder)
                file.CopyTo(Path.Combine(detectionFolder, file.Name), true);

            if (settings.FtpDetectionImages)
                await SendByFtp(detectionFileName, settings.ProcessedImagesFtpTimeOutSeconds, false, settings);
        }

        /// <summary>
        /// Sends a file with the processed-images FTP settings; deletes it after sending when asked.
        /// </summary>
        private async Task SendByFtp(string fileName, int timeOutSeconds, bool deleteAfterFtp, SettingsEntity settings)
        {
            var sent = await _ftpService.TransferFileFtp(fileName, Path.GetFileName(fileName), settings.ProcessedImagesFtpServer,
                settings.ProcessedImagesUseSftpTransfer, settings.ProcessedImagesFtpPort, settings.ProcessedImagesFtpDirectory,
                settings.ProcessedImagesFtpUserName, settings.ProcessedImagesFtpAccessPlain, timeOutSeconds,
                settings.LogFtpOperation, settings.ProcessedImagesFtpDoNoteDeleteFileBeforeRename);
            if (!sent)
                Log("Could not be sent by FTP: " + fileName, LogSeverity.Warning);
            else if (deleteAfterFtp)
                File.Delete(fileName);
        }

        /// <summary>
        /// In the Night Time and Fixed Time modes, makes the video and the star trail (from the start
        /// offset to the end offset) from the converted images of the session in the folder of its
        /// first image, and sends them as set; once they are made, deletes the converted images when asked.
        /// A failure is reported without stopping the processing.
        /// </summary>
        private async Task EndSession(SettingsEntity settings)
        {
            var images = new SortedList<DateTime, FileInfo>(_sessionImages);
            _sessionImages.Clear();
            if (images.Count == 0 || (settings.ContinuousAcquisitionMode != ContinuousAcquisitionMode.NightTime &&
                                      settings.ContinuousAcquisitionMode != ContinuousAcquisitionMode.FixedTimes))
                return;
            var folder = images.Values[0].DirectoryName;
            var start = images.Keys[0];
            var end = images.Keys[images.Count - 1];
            bool allMade = true;
            try
            {
                if (settings.ImageProcessingOutputCreateVideo)
                {
                    var video = await _imageProcessingService.CreateVideoForDateRangeAndFolder(folder, folder, settings.ImageProcessingOutputFormat, start, end,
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
                    var trail = await _imageProcessingService.CreateStartrailForDateRangeAndFolder(folder, folder, settings.ImageProcessingOutputFormat,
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
        private static List<Point> GetCircleAround(MeteorCandidateEntity candidate)
        {
            var points = candidate.PointsWithBrightness.Keys.ToList();
            var centreX = points.Average(p => p.X);
            var centreY = points.Average(p => p.Y);
            var radius = points.Max(p => Math.Sqrt((p.X - centreX) * (p.X - centreX) + (p.Y - centreY) * (p.Y - centreY))) + 10;
            var circle = new List<Point>();
            for (var degree = 0; degree < 360; degree++)
            {
                var angle = degree * Math.PI / 180;
                circle.Add(new Point(Math.Round(centreX + radius * Math.Cos(angle)), Math.Round(centreY + radius * Math.Sin(angle))));
            }
            return circle;
        }

        /// <summary>
        /// Moves the original to the originals folder (with a folder for the night if set) when
        /// originals are kept and that folder is set; leaves it in place when originals are kept
        /// without one; deletes it otherwise.
        /// </summary>
        private void HandleOriginal(FileInfo file, SettingsEntity settings, ImageEntity image)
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
                settings.OriginalFilesKeepFolderSubfoldersForDayPrefix, image);
            var target = Path.Combine(keepFolder, file.Name);
            if (File.Exists(target))
                File.Delete(target);
            file.MoveTo(target);
        }

        /// <summary>
        /// The given folder, or its folder for the image's night (prefix and the local date on
        /// which the night began, yyyy-MM-dd), created when missing.
        /// </summary>
        private static string GetOutputFolder(string folder, bool createFolderForDay, string dayFolderPrefix, ImageEntity image)
        {
            if (createFolderForDay)
            {
                var nightStart = image.TryGetObservationLocalDateTime().AddHours(-12);
                folder = Path.Combine(folder, (dayFolderPrefix ?? string.Empty) + nightStart.ToString("yyyy-MM-dd"));
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static ImageProcessChainInstructionsEntity LoadInstructions(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return DefaultDetectionInstructions();
            if (!File.Exists(filePath))
                throw new CriticalImagingLoopException("The detection processing instructions file does not exist: " + filePath);
            using (var fs = File.OpenRead(filePath))
            {
                return new SharpSerializer().Deserialize(fs) as ImageProcessChainInstructionsEntity
                       ?? throw new CriticalImagingLoopException("The detection processing instructions file holds no instructions: " + filePath);
            }
        }

        /// <summary>
        /// The detection chain used when no instructions file is set: the previous image is
        /// subtracted (what did not move goes), then the line crawler traces the lines left.
        /// </summary>
        private static ImageProcessChainInstructionsEntity DefaultDetectionInstructions()
        {
            var parameters = new List<ImageProcessingParameterEntry>
            {
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.PreviousImageDifferenceExposurePause.Id, 0),
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.PreviousImageDifferenceMaxTimeGap.Id, 0),
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.PreviousImageDifferenceDilationRadius.Id, 1),
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.PreviousImageDifferenceForceImagesInSequence.Id, true),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerSeedThresholdPercent.Id, 0.1),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerMaxNumberOfCandidates.Id, 10),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerSurroundingBrightnessRejectFactor.Id, 2.0),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerLineGradientRejectFactor.Id, 0.1),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerLineOffsetRejectFactor.Id, 2.0),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerLineFitRejectFactor.Id, 1.5),
                new ImageProcessingParameterEntry(2, ImageProcessingParameters.LineCrawlerCheckStarBackground.Id, false)
            };
            return new ImageProcessChainInstructionsEntity(new SortedList<int, int> { { 1, PreviousImageDifference.Id }, { 2, LineCrawler.Id } },
                parameters, "Default detection", false);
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
