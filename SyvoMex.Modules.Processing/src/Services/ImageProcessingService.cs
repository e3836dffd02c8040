/*
 * Runs numbered image-processing steps by looking up each step's integer id in a table filled once
 * in the constructor and creating a fresh instance of the matching type for every run. A chain
 * feeds each step's output image into the next step and appends each step's output parameters to
 * one shared parameter list, optionally writing every intermediate image as a FITS file through
 * the supplied service. Video and star-trail creation both select their input files by converting
 * the local date range to UTC and querying the input folder, unless the caller already supplies a
 * sorted file list. They then hand the work to creator objects built once in the constructor.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Processing.ImageProcesses;
using SyvoMex.Modules.Processing.Models;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SyvoMex.Modules.Processing.Services
{
    /// <summary>
    /// This class provides functionality to run image processing etc
    /// </summary>
    public class ImageProcessingService : IImageProcessingService
    {
        /// <summary>
        /// Built once with the event aggregator and reused for every video request made through
        /// this service.
        /// </summary>
        private readonly VideoCreator _videoCreator;
        /// <summary>
        /// Keyed by each process class's static Id; Dictionary.Add throws ArgumentException on a
        /// duplicate key, so two process classes sharing an Id make the constructor fail.
        /// </summary>
        private readonly Dictionary<int, Type> _imageProcessingTypeDictionary = new Dictionary<int, Type>();

        /// <summary>
        /// Assigned only in the constructor and reused for every star-trail request.
        /// </summary>
        private StartrailsCreator _startrailsCreator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eventAggregator">Prism event aggregator for publishing events</param>
        public ImageProcessingService(IEventAggregator eventAggregator)
        {
            // Must run before any process can be looked up; every other member only reads the
            // table after this point.
            LoadImageProcessingTypeDictionary();
            _videoCreator = new VideoCreator(eventAggregator);
            _startrailsCreator = new StartrailsCreator();
        }

        /// <summary>
        /// Filles the imageProcessingTypeDictionary dictionary
        /// </summary>
        private void LoadImageProcessingTypeDictionary()
        {
            // Each type listed here must implement IImageProcess and have a public parameterless
            // constructor, because RunImageProcess creates it with Activator and casts it; an id
            // with no line here ends in CriticalImagingLoopException.
            _imageProcessingTypeDictionary.Add(HistogramClip.Id, typeof(HistogramClip));
            _imageProcessingTypeDictionary.Add(AutoClipStretch.Id, typeof(AutoClipStretch));
            _imageProcessingTypeDictionary.Add(NonLinearStretch.Id, typeof(NonLinearStretch));
            _imageProcessingTypeDictionary.Add(DarkFrameSubtraction.Id, typeof(DarkFrameSubtraction));
            _imageProcessingTypeDictionary.Add(HoughTransform.Id, typeof(HoughTransform));
            _imageProcessingTypeDictionary.Add(LineCrawler.Id, typeof(LineCrawler));
            _imageProcessingTypeDictionary.Add(StarRemove.Id, typeof(StarRemove));
            _imageProcessingTypeDictionary.Add(MorphologicalBackgroundSubtraction.Id, typeof(MorphologicalBackgroundSubtraction));
            _imageProcessingTypeDictionary.Add(Wavelet.Id, typeof(Wavelet));
            _imageProcessingTypeDictionary.Add(CircularMask.Id, typeof(CircularMask));
            _imageProcessingTypeDictionary.Add(PreviousImageDifference.Id, typeof(PreviousImageDifference));
            _imageProcessingTypeDictionary.Add(Mirror.Id, typeof(Mirror));
            _imageProcessingTypeDictionary.Add(ToMonochrome.Id, typeof(ToMonochrome));
            _imageProcessingTypeDictionary.Add(FindStars.Id, typeof(FindStars));
            _imageProcessingTypeDictionary.Add(Downscale.Id, typeof(Downscale));
            _imageProcessingTypeDictionary.Add(MedianFilter.Id, typeof(MedianFilter));
            _imageProcessingTypeDictionary.Add(CosmeticCorrect.Id, typeof(CosmeticCorrect));
            _imageProcessingTypeDictionary.Add(ColourBalance.Id, typeof(ColourBalance));
            _imageProcessingTypeDictionary.Add(ApplyBadPixelMapRepair.Id, typeof(ApplyBadPixelMapRepair));
        }

        #region Public methods

        /// <summary>
        /// Runs an image process; the result is stored in the given ImageProcessEntity
        /// </summary>
        /// <param name="imageProcessEntity">A process describing the image proccessing to be run</param>
        /// <param name="useMultiCoreProcessing">If true, could use multicore processing</param>
        /// <param name="maxDegreeOfParallelism">Max number of cores to use </param>
        /// <returns>Nothing</returns>
        public async Task RunImageProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // The result is not returned but written by the process into the entity that was
            // passed in, which is how RunImageProcessChain reads OutputParameters and
            // ProcessedImageEntity afterwards.
            if (_imageProcessingTypeDictionary.ContainsKey(imageProcessEntity.ProcessId))
            {
                // A new instance per call means nothing held in a process object carries over
                // between runs; the cast throws InvalidCastException if a registered type does not
                // implement IImageProcess.
                await ((IImageProcess)Activator.CreateInstance(_imageProcessingTypeDictionary[imageProcessEntity.ProcessId])).RunProcess(imageProcessEntity, useMultiCoreProcessing, maxDegreeOfParallelism);
                return;
            }
            // Reached only for an id missing from the table, so a chain containing an unregistered
            // id stops at that step with earlier steps already run.
            throw new CriticalImagingLoopException("Processing ID not found");
        }

        /// <summary>
        /// Runs an image process chain
        /// </summary>
        /// <param name="imageProcessChain">The image process chain to run</param>
        /// <param name="saveIntermediateImages">True to save intermediate images</param>
        /// <param name="intermediateImageFileName">File name for intermedidate image file</param>
        /// <param name="intermediateImageOutputFolder">Output folder for saving intermediate image</param>
        /// <param name="useMultiCoreProcessing">True to use multicore processing</param>
        /// <param name="maxDegreeOfParallelism">Max number of CPUs to use for multicore processsing</param>
        /// <param name="intermediateImageFitsExtension">FITS extension for intermediate image</param>
        /// <returns>Nothing</returns>
        public async Task RunImageProcessChain(
            ImageProcessChainEntity imageProcessChain,
            bool saveIntermediateImages,
            string intermediateImageFileName,
            string intermediateImageOutputFolder,
            bool useMultiCoreProcessing,
            int maxDegreeOfParallelism,
            IFitsService fitsService,
            FitsFileExtension intermediateImageFitsExtension = FitsFileExtension.fit)
        {
            // Each step's output parameters are appended to this list, so a later step can read
            // values produced by an earlier one, and the final list is what SetResult receives.
            var imageProcessingParameters = imageProcessChain.InputParameters;
            // Starts as the original image and is replaced after every step; with an empty
            // sequence the original image and unchanged parameters go straight to SetResult.
            var processedImageEntity = imageProcessChain.OriginalImageEntity;
            // One-based counter used only to number intermediate file names.
            var imageProcessNumber = 1;
            foreach (var pair in imageProcessChain.ProcessIdSequence)
            {

                var processId = pair.Value;
                // The running image goes in as the image to process, while every step receives the
                // same chain-level PreviousImageEntity rather than the prior step's output.
                var imageProcessEmtity = new ImageProcessEntity(processId, pair.Key, imageProcessingParameters, processedImageEntity, imageProcessChain.PreviousImageEntity);
                await RunImageProcess(imageProcessEmtity, useMultiCoreProcessing, maxDegreeOfParallelism);
                // A process may leave OutputParameters null, and AddRange with a null argument
                // would throw, so only non-null results are appended.
                if (imageProcessEmtity.OutputParameters != null)
                {
                    imageProcessingParameters.AddRange(imageProcessEmtity.OutputParameters);
                }

                // This hand-off makes each step's output the next step's input; the order of
                // ProcessIdSequence therefore decides the result.
                processedImageEntity = imageProcessEmtity.ProcessedImageEntity;

                if (saveIntermediateImages)
                {
                    // An enum in an interpolated string renders as its member name, so with folder
                    // "C:\out", file name "night" and the default Fit extension, the third step
                    // writes "C:\out\night_3.Fit".
                    var fileName = Path.Combine(intermediateImageOutputFolder, $"{intermediateImageFileName}_{imageProcessNumber}.{intermediateImageFitsExtension}");
                    // fitsService is dereferenced only here, so it is used only when
                    // saveIntermediateImages is true; each save is awaited before the next step
                    // starts.
                    await fitsService.CreateAndSaveFitsFile(processedImageEntity, fileName, true, useMultiCoreProcessing, maxDegreeOfParallelism);
                }

                imageProcessNumber++;
            }

            // Stores the image from the last step together with every parameter gathered along the
            // chain.
            imageProcessChain.SetResult(processedImageEntity, imageProcessingParameters);
        }

        /// <summary>
        /// Creates a video addressing the input parameters
        /// </summary>
        /// <param name="inputImagesDirectoryFullName">Folder containing processed images to be used to create the video</param>
        /// <param name="outputDirectoryFullName">Output folder where the video to be output</param>
        /// <param name="imageOutputFormat"Format of images to use when creating video></param>
        /// <param name="localStartDateTime">Starting date/time as local time</param>
        /// <param name="localEndDateTime">Ending date/time as local time</param>
        /// <param name="videoOutputFormat">Enum specifying desired video output format</param>
        /// <param name="framesPerSencond">Desired frame rate for video</param>
        /// <param name="videoName">Name of video file</param>
        /// <param name="addDateInfo">True to add date & time to the video frames</param>
        /// <param name="videoQuality">Desired quality of video, as a parameter that gets passed to FFmpeg</param>
        /// <param name="outputWidth">Optional width of the video output</param>
        /// <param name="filesToProcess">Optional case when caller already has image files to use for creating video</param>
        /// <param name="codec">Optional video codec to use</param>
        /// <param name="format">Optional video format to use</param>
        /// <returns>Tuple containing full path to video file and full path to FFmpeg log file</returns>
        public async Task<Tuple<string, string>> CreateVideoForDateRangeAndFolder
            (
            string inputImagesDirectoryFullName,
            string outputDirectoryFullName,
            ImageOutputFormat imageOutputFormat,
            DateTime localStartDateTime,
            DateTime localEndDateTime,
            VideoOutputFormat videoOutputFormat,
            int framesPerSencond,
            string videoName,
            bool addDateInfo,
            int videoQuality,
            int? outputWidth,
            SortedList<DateTime, FileInfo> filesToProcess = null,
            string codec = null,
            string format = null
            )
        {
            // When a list is supplied the folder is not scanned, though its path is still handed
            // to the video creator.
            if (filesToProcess == null)
            {
                var directory = new DirectoryInfo(inputImagesDirectoryFullName);
                // The range is converted to UTC only for the file query; for example at UTC+2 a
                // local 22:00 start becomes 20:00 UTC, while the creator still receives the
                // original local times.
                filesToProcess = ImageProcessing.GetImagesByDateRange(directory, imageOutputFormat, localStartDateTime.ToUniversalTime(), localEndDateTime.ToUniversalTime());
            }
            // The creator's tuple of video path and FFmpeg log path is returned unchanged.
            return await _videoCreator.CreateVideoForDateRangeAndFolder(
                inputImagesDirectoryFullName,
                outputDirectoryFullName, 
                imageOutputFormat,
                localStartDateTime,
                localEndDateTime,
                videoOutputFormat,
                framesPerSencond,
                filesToProcess,
                videoName,
                addDateInfo,
                videoQuality,
                outputWidth,
                codec,
                format);
        }

        /// <summary>
        /// Creates a startrail image for the specified date range and folder based on all of the input parameters
        /// </summary>
        /// <param name="inputImagesDirectoryFullName">Folder containing processed images to be used to create the startrail</param>
        /// <param name="outputDirectoryFullName">Output folder where the startrail image to be output</param>
        /// <param name="inputImageFormat">Image format of input files (what to search for)</param>
        /// <param name="outputImageFormat">Image format of output file</param>
        /// <param name="localStartDateTime">Starting date/time as local time</param>
        /// <param name="localEndDateTime">Ending date/time as local time</param>
        /// <param name="outputImageName">The name of the startrails image</param>
        /// <param name="addDateInfo">True to add date & time to the star trail</param>
        /// <param name="jpgQuality">The quality if saving jpg images</param>
        /// <param name="filesToProcess">Optional case when caller already has image files to use for creating startrail</param>
        /// <returns>Tuple with the result returned by the startrails creator</returns>
        public async Task<Tuple<string, string>> CreateStartrailForDateRangeAndFolder
            (
            string inputImagesDirectoryFullName,
            string outputDirectoryFullName,
            ImageOutputFormat inputImageFormat,
            ImageOutputFormat outputImageFormat,
            DateTime localStartDateTime,
            DateTime localEndDateTime,
            string outputImageName,
            bool addDateInfo,
            int jpgQuality,
            SortedList<DateTime, FileInfo> filesToProcess = null)
        {
            // Same selection rule as for video: a supplied list skips the folder scan entirely.
            if (filesToProcess == null)
            {
                var directory = new DirectoryInfo(inputImagesDirectoryFullName);
                // Only inputImageFormat decides which files are searched for; outputImageFormat
                // affects only the saved star-trail image.
                filesToProcess = ImageProcessing.GetImagesByDateRange(directory, inputImageFormat, localStartDateTime.ToUniversalTime(), localEndDateTime.ToUniversalTime());
            }
            // The creator receives the selected files plus the local start and end times, and its
            // tuple is passed back to the caller as is.
            return await _startrailsCreator.CreateStartrailsFromConvertedImages(filesToProcess, inputImagesDirectoryFullName, outputDirectoryFullName, outputImageFormat, localStartDateTime, localEndDateTime, outputImageName, addDateInfo, jpgQuality);
        }

        #endregion
    }
}
