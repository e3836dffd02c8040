/*
 * Contract for running image processes on one image, on a chain, or over a folder of dated images.
 * The chain runner can save intermediate images as FITS through the IFitsService it is given, with
 * the extension chosen by fitsFileExtension. The video and star-trail methods pick images from a
 * folder within a local date range, accept an optional list of files already sorted by DateTime,
 * and return a pair of strings. Because a video file holds at most 95000 images, 200000 input
 * images give at least three files. A chain listing processes A, B, A runs A and then B.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Provides higher level image processing functions for sequences of images such as
    /// creating a timelapse video, starrail image etc
    /// </summary>
    public interface IImageProcessingService
    {
        /// <summary>
        /// Single-process entry point. Its multicore switch and parallelism limit match the
        /// parameters of IImageProcess.RunProcess.
        /// </summary>
        Task RunImageProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing,
            int maxDegreeOfParallelism);
        /// <summary>
        /// Runs the image process chain... Processes are run in the order that they appear in imageProcessChain entity
        /// NOTE: The processes do not apply duplicates of a particular process type in the chain.. Duplicates will simply be
        /// skipped.
        /// </summary>
        /// <param name="imageProcessChain"></param>
        /// <param name="saveIntermediateImages"></param>
        /// <param name="intermediateImageFileName"></param>
        /// <param name="intermediateImageOutputFolder"></param>
        /// <param name="useMultiCoreProcessing"></param>
        /// <param name="maxDegreeOfParallelism"></param>
        /// <param name="fitsService"></param>
        /// <param name="fitsFileExtension"></param>
        /// <returns></returns>
        Task RunImageProcessChain(ImageProcessChainEntity imageProcessChain, bool saveIntermediateImages, string intermediateImageFileName, string intermediateImageOutputFolder,
            bool useMultiCoreProcessing, int maxDegreeOfParallelism, IFitsService fitsService,
            FitsFileExtension fitsFileExtension = FitsFileExtension.fit);

        /// <summary>
        /// Creates a video from images found in the directory specified at inputImagesDirectoryFullName restricting to the local date/time range specified.
        /// NOTE: This method will include any input image processing functions that are enabled from the current settings in its output.
        /// ALSO:  If the number of images to process is greater than can be encoded to a playable video file then multiple files will be created
        /// (maximum 95000 images will be encoded to a single video file by this method)
        /// </summary>
        /// <param name="inputImagesDirectoryFullName"></param>
        /// <param name="outputDirectoryFullName"></param>
        /// <param name="imageOutputFormat"></param>
        /// <param name="localStartDateTime"></param>
        /// <param name="localEndDateTime"></param>
        /// <param name="videoOutputFormat"></param>
        /// <param name="framesPerSencond"></param>
        /// <param name="videoName"></param>
        /// <param name="addDateInfo"></param>
        /// <param name="videoQuality"></param>
        /// <param name="outputWidth"></param>
        /// <param name="filesToProcess"></param>
        /// <param name="codec"></param>
        /// <param name="format"></param>
        Task<Tuple<string,string>> CreateVideoForDateRangeAndFolder(string inputImagesDirectoryFullName,
            string outputDirectoryFullName, ImageOutputFormat imageOutputFormat, DateTime localStartDateTime,
            DateTime localEndDateTime, VideoOutputFormat videoOutputFormat, int framesPerSencond, string videoName,
            bool addDateInfo, int videoQuality, int? outputWidth, SortedList<DateTime, FileInfo> filesToProcess = null,
            string codec = null,
            string format = null);

        /// <summary>
        /// Creates an image consisting of Star Trails from a directory of input Images for the specific
        /// local date time range supplied (input images are inc. any currently selected processing functions..)
        /// </summary>
        /// <param name="inputImagesDirectoryFullName"></param>
        /// <param name="outputDirectoryFullName"></param>
        /// <param name="inputImageFormat"></param>
        /// <param name="outputImageFormat"></param>
        /// <param name="localStartDateTime"></param>
        /// <param name="localEndDateTime"></param>
        /// <param name="outputImageName"></param>
        /// <param name="addDateInfo"></param>
        /// <param name="jpgQuality"></param>
        /// <param name="filesToProcess"></param>
        Task<Tuple<string, string>> CreateStartrailForDateRangeAndFolder(string inputImagesDirectoryFullName, string outputDirectoryFullName,
            ImageOutputFormat inputImageFormat, ImageOutputFormat outputImageFormat, DateTime localStartDateTime, DateTime localEndDateTime,
            string outputImageName,bool addDateInfo, int jpgQuality, SortedList<DateTime, FileInfo> filesToProcess = null);


    }
}
