/*
 * Builds a video file from a time-ordered set of still images by running ffmpeg over numbered
 * copies. CreateVideoForDateRangeAndFolder checks its directories and file list, then has
 * CopyAndRenameFiles copy the images into a fresh subfolder of the source directory as a numbered
 * sequence without gaps. It builds the output file name and has CallFFMpeg encode that sequence
 * into the output directory. CallFFMpeg runs ffmpeg again through GetVideoFileDuration to read
 * back the finished file's duration, and DeleteDirectoryAsync then removes the temporary
 * subfolder. Progress and errors are published as LogMessageEvent messages through the injected
 * event aggregator.
 */
namespace SyvoMex.Modules.Processing.Models
{
    // Using statements.
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Common.Infrastructure;
    using Common.Infrastructure.Events;
    using NReco.VideoConverter;
    using Prism.Events;

    /// <summary>
    /// Holds no state besides the event aggregator; the temporary folder name is made fresh inside
    /// each call.
    /// </summary>
    public class VideoCreator
    {
        #region Private Fields

        /// <summary>
        /// Event aggregator
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The aggregator is used for every log message, starting with the first line of
        /// CreateVideoForDateRangeAndFolder, so a null here throws on that first call.
        /// </summary>
        public VideoCreator(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Creates video for specified date range and resize
        /// </summary>
        public async Task<Tuple<string, string>> CreateVideoForDateRangeAndFolder(string inputImagesDirectoryFullName, string outputDirectoryFullName, ImageOutputFormat imageOutputFormat, DateTime localStartDateTime, DateTime localEndDateTime, VideoOutputFormat videoOutputFormat, int frameRate, SortedList<DateTime, FileInfo> filesToProcess, string videoName, bool addDateInfo, int videoQuality, int? outputWidth, string codec = null, string format = null)
        {
            // Runs the whole job on a thread-pool task and returns a pair. Item1 is the full path
            // of the video, or null when a check fails before any copying; Item2 is a message for
            // the user. Exceptions from CallFFMpeg are not caught here and fault the returned
            // task.
            return await Task.Run(async () =>
            {
                _eventAggregator.GetEvent<LogMessageEvent>()
                    .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("VideoCreator.CreateVideoForDateRangeAndFolder()", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Status));

                var sourceDirectory = new DirectoryInfo(inputImagesDirectoryFullName);
                var utilitiesDirectory = new DirectoryInfo(outputDirectoryFullName);

                // The checks run in the order source directory, output directory, file list, and
                // each failure logs and returns early without touching the disk.
                if (!sourceDirectory.Exists)
                {
                    _eventAggregator.GetEvent<LogMessageEvent>()
                        .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>($"{nameof(CreateVideoForDateRangeAndFolder)}() has detected\r\nthat source directory [{inputImagesDirectoryFullName}] doesn't exist!\r\nAborting file copy process.", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Error));
                    return new Tuple<string, string>(null, $"{nameof(CreateVideoForDateRangeAndFolder)}() has detected that \r\nthe source directory [{inputImagesDirectoryFullName}] doesn't exist!\r\nAborting file copy process.");
                }

                if (!utilitiesDirectory.Exists)
                {
                    _eventAggregator.GetEvent<LogMessageEvent>()
                        .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>($"{nameof(CreateVideoForDateRangeAndFolder)}() has detected\r\nthat utility directory [{outputDirectoryFullName}] doesn't exist!\r\nAborting file copy process.", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Error));
                    return new Tuple<string, string>(null, $"{nameof(CreateVideoForDateRangeAndFolder)}() has detected that \r\nthe utility directory [{outputDirectoryFullName}] doesn't exist!\r\nAborting file copy process.");
                }

                // An empty list would give ffmpeg no frames, so it is rejected before the work
                // folder is created.
                if (!filesToProcess.Any())
                {
                    _eventAggregator.GetEvent<LogMessageEvent>()
                        .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("No files requested to process. Aborting...", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Status));
                    return new Tuple<string, string>(null, "ImageProcessor.GetVideoFileFromSubDirs(): No files requested to process. Aborting...");
                }

                _eventAggregator.GetEvent<LogMessageEvent>()
                    .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>($"ImageProcessor.GetVideoFileFromSubDirs(): Copying and renaming [{filesToProcess.Count}] files to images directory.", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Status));

                // A name of its own for each run, so no folder of the user's is deleted or mixed in.
                var imagesSubDirectoryName = "images_" + Guid.NewGuid().ToString("N");

                // The copies go into a subfolder of the source directory, not the output
                // directory; CallFFMpeg and the delete below build the same path from
                // sourceDirectory plus this name.
                await CopyAndRenameFiles(filesToProcess, sourceDirectory, imagesSubDirectoryName);

                var videoOutputFileName = videoName;

                // Example: videoName "cam", start 3 March, end 15 March, addDateInfo true and a
                // format member named Mp4 give "cam0303-0315.mp4". Only month and day are used, so
                // the year never appears.
                if (addDateInfo)
                    videoOutputFileName = $"{videoOutputFileName}{localStartDateTime:MMdd}-{localEndDateTime:MMdd}";
                videoOutputFileName = $"{videoOutputFileName}.{videoOutputFormat.ToString().ToLowerInvariant()}";

                // The value returned is the duration ffmpeg reports for the finished file, not a
                // measured wall-clock time.
                var compilationTimeSpan = CallFFMpeg(sourceDirectory.FullName, utilitiesDirectory.FullName, imagesSubDirectoryName,
                    imageOutputFormat, videoOutputFileName, frameRate, videoQuality, outputWidth, codec, format);

                // Frame count divided by rate is the length the frames should play for: 300 files
                // at 30 fps give 10 s. A frameRate of 0 makes the division infinite, and
                // TimeSpan.FromSeconds then throws.
                var videoFileExpectedDuration = TimeSpan.FromSeconds((double) filesToProcess.Count / frameRate);

                // With the 10 s example the threshold is 7000 ms. A reported duration above 7 s
                // takes the first branch below; anything at or below it, including the zero
                // returned when the duration cannot be read, takes the warning branch.
                var compilationTimeExceededExpectations = compilationTimeSpan.TotalMilliseconds > videoFileExpectedDuration.TotalMilliseconds * 0.7;

                // The result is not checked; if all three attempts fail, the work folder stays
                // behind but the video is still reported.
                var deleteResult = await DeleteDirectoryAsync(Path.Combine(sourceDirectory.FullName, imagesSubDirectoryName), 3, 500);

                if (compilationTimeExceededExpectations)
                {
                    _eventAggregator.GetEvent<LogMessageEvent>()
                        .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>($"ImageProcessor.GetVideoFileFromSubDirs(): Successfully created video file in: {compilationTimeSpan.TotalSeconds} seconds", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Status));
                    return new Tuple<string, string>(Path.Combine(utilitiesDirectory.FullName, videoOutputFileName),
                        $"Successfully created {videoOutputFileName}\r\nin local folder {utilitiesDirectory} in {compilationTimeSpan.Seconds} seconds.");
                }

                _eventAggregator.GetEvent<LogMessageEvent>()
                    .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>($"ImageProcessor.GetVideoFileFromSubDirs(): Created Video Law, but took longer than expected ({compilationTimeSpan.Seconds} seconds).", MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Warning));
                return new Tuple<string, string>(Path.Combine(utilitiesDirectory.FullName, videoOutputFileName), $"ImageProcessor.GetVideoFileFromSubDirs(): Created Video Law, but took longer than expected ({compilationTimeSpan.Seconds} seconds).");
            });
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Copies and renames files.
        /// </summary>
        private async Task CopyAndRenameFiles(SortedList<DateTime, FileInfo> filesToProcess, DirectoryInfo outputDir, string subDirectoryName)
        {
            // The folder is cleared first so CopyTo, called without an overwrite flag, does not
            // meet an existing file of the same name.
            var newDirPath = Path.Combine(outputDir.FullName, subDirectoryName);

            await DeleteDirectoryAsync(newDirPath, 3, 500);

            // Create new directory.
            outputDir.CreateSubdirectory(subDirectoryName);

            var fileNumber = 1;
            // SortedList enumerates by ascending DateTime key, so frame numbers follow capture
            // time, and unique keys mean no two files share a timestamp.
            foreach (var fileItem in filesToProcess)
            {
                // Example: the third file, "IMG_9.JPG", becomes "ccd_0003.jpg". From the 10000th
                // file on, the number has five digits.
                var newName = $"ccd_{fileNumber.ToString().PadLeft(4, '0')}{fileItem.Value.Extension.ToLowerInvariant()}";
                fileItem.Value.CopyTo(Path.Combine(newDirPath, newName));
                fileNumber++;
            }
        }

        /// <summary>
        /// Deletes the given directory and everything under it, and does nothing if it is absent.
        /// Unlike DeleteDirectoryAsync it does not retry, so an IOException reaches the caller.
        /// </summary>
        private void CleanUpUtilitiesDirectory(string utilitiesDirectory)
        {
            var workingDir = new DirectoryInfo(utilitiesDirectory);

            if (workingDir.Exists)
                workingDir.Delete(true);
        }

        /// <summary>
        /// Executes delete directory command allowing for retries for failed attempts.
        /// </summary>
        private async Task<bool> DeleteDirectoryAsync(string directoryName, int retryCount = 10, int retryDelay = 30)
        {
            // Arguments are checked before any attempt; the calls in this class pass 3 attempts
            // and 500 ms.
            if (directoryName == null) throw new ArgumentNullException(nameof(directoryName));
            if (retryCount < 1) throw new ArgumentOutOfRangeException(nameof(retryCount));
            if (retryDelay < 1) throw new ArgumentOutOfRangeException(nameof(retryDelay));

            // Returns true as soon as the folder is gone, including when it never existed. IO and
            // access errors, such as a file still in use, cause a wait and another try. The wait
            // also follows the last failure, so 3 attempts at 500 ms can spend 1.5 s before
            // returning false. Other exception types propagate.
            for (var i = 0; i < retryCount; i++)
            {
                try
                {
                    if (Directory.Exists(directoryName))
                        Directory.Delete(directoryName, true);
                    return true;
                }
                catch (IOException)
                {
                    await Task.Delay(retryDelay);
                }
                catch (UnauthorizedAccessException)
                {
                    await Task.Delay(retryDelay);
                }
            }

            // On last one return false, for failure.
            return false;
        }

        /// <summary>
        /// FFMPEG: Calls external process.
        /// </summary>
        private TimeSpan CallFFMpeg(string sourceFullName, string utilitiesDirFullName, string inputDirectoryName, ImageOutputFormat imageOutputFormat, string videoFileName, int frameRate, int videoQuality, int? outputWidth, string codec = null, string customOutputArgs = null)
        {
            var outputFile = Path.Combine(utilitiesDirFullName, videoFileName);

            var imageFileExtension = imageOutputFormat.ToString().ToLowerInvariant();

            // The extension comes from imageOutputFormat, not from the copied files, so the copies
            // must already carry that extension in lower case for ffmpeg to find them.
            var inputFilePattern = Path.Combine(sourceFullName, inputDirectoryName, $"ccd_%4d.{imageFileExtension}");

            // A width below 1 is turned into -1; null leaves the scale filter out entirely.
            if (outputWidth != null && outputWidth < 1)
                outputWidth = -1; // No resizing

            try
            {
                if (string.IsNullOrWhiteSpace(codec))
                    codec = "mpeg4";

                // ffmpeg keeps only the last -vf option, so the scale and the pixel format go into one filter chain.
                var videoFilters = outputWidth != null ? $"scale={outputWidth}:-1" : null;
                // Example: width 1280 and no custom args give "-vf scale=1280:-1,format=yuv420p".
                // Custom args drop the pixel format, so a null width plus custom args adds no -vf
                // at all.
                if (string.IsNullOrWhiteSpace(customOutputArgs))
                    videoFilters = (videoFilters != null ? videoFilters + "," : string.Empty) + "format=yuv420p"; // For HD quality video frames.

                // NReco looks for the ffmpeg executable in this folder, the same folder
                // GetVideoFileDuration starts ffmpeg.exe from.
                var ffmpeg = new FFMpegConverter
                {
                    FFMpegToolPath = GlobalConstants.SettingsFileDirectoryFullPath
                };

                var outputSettings = new ConvertSettings();
                // The input frame rate comes from the caller, and -start_number 1 matches the
                // numbering CopyAndRenameFiles begins at.
                outputSettings.CustomInputArgs = $"-start_number 1 -r {frameRate}";
                // -y overwrites an existing video of the same name. The codec falls back to mpeg4
                // above, and customOutputArgs, the caller's format argument, is inserted as raw
                // text.
                outputSettings.CustomOutputArgs = $"-y -vcodec {codec} -q:v {videoQuality} {customOutputArgs} {(videoFilters != null ? "-vf " + videoFilters : string.Empty)}";

                ffmpeg.ConvertMedia(inputFilePattern, null, outputFile, null, outputSettings);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as ApplicationException with the inner exception kept,
                // and the duration read below is then skipped.
                throw new ApplicationException("ImageProcessor.GetVideoFileFromSubDirs(): ERROR Creating video: " + ex.Message, ex);
            }

            return GetVideoFileDuration(outputFile);
        }

        /// <summary>
        /// Gets the duration of a video file.
        /// </summary>
        private TimeSpan GetVideoFileDuration(string fileName)
        {
            // If reading fails this stays empty, and TryParse below then leaves the result at
            // zero.
            var durationStr = string.Empty;
            TimeSpan timeSpan;

            try
            {
                string fileInfo;
                using (var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, "ffmpeg.exe"),
                        Arguments = $"-i \"{fileName}\"",
                        ErrorDialog = false,
                        RedirectStandardError = true
                    }
                })
                {
                    // Given only -i, ffmpeg prints the stream details, including the Duration
                    // line, to standard error, which is why that stream is redirected. Reading it
                    // to the end before WaitForExit keeps the child from blocking on a full pipe.
                    process.Start();
                    using (var sr = process.StandardError)
                    {
                        fileInfo = sr.ReadToEnd();
                        process.WaitForExit();
                    }
                }

                // Example: Duration: 00:00:04.29, start
                durationStr = fileInfo.Substring(fileInfo.IndexOf("Duration: ", StringComparison.Ordinal) + "Duration: ".Length, "00:00:12.34".Length);
            }
            catch (Exception ex)
            {
                _eventAggregator.GetEvent<LogMessageEvent>()
                    .Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("ImageProcessor.GetVideoFileFromSubDirs(): Error deleting file: " + ex.Message, MessageOrigin.Processing, BitFactory.Logging.LogSeverity.Error));
            }

            // The eleven characters after "Duration: ", for example "00:00:04.29", parse as 4.29
            // s. If TryParse fails, timeSpan stays zero, the same value returned after an
            // exception above.
            TimeSpan.TryParse(durationStr, CultureInfo.InvariantCulture, out timeSpan);

            return timeSpan;
        }

        #endregion Private Methods
    }
}
