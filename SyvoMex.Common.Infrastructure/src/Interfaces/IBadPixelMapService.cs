/*
 * Contract for building, storing and applying bad-pixel maps. A map is held in BadPixelMapInUse or
 * loaded from file, can be re-evaluated with new cold and hot sigma thresholds, can be previewed
 * as an image, and is applied to captured images. The file operations return a success flag paired
 * with a message.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Service to deal with Bad Pixel Maps etc
    /// </summary>
    public interface IBadPixelMapService
    {
        BadPixelMap BadPixelMapInUse { get; set; }
        Task<Tuple<bool, string>> LoadBadPixelMap(string fullFileName);
        Task<Tuple<bool, string>> SaveBadPixelMap(string fullFileName, BadPixelMap badPixelMap);
        Task<Tuple<bool, string>> SaveDarkReferenceImage(string fullFileName);
        Task<Tuple<bool, string>> LoadAndSetDarkReferenceImage(string fullFileName);
        /// <summary>
        /// Stacks the given images into one, honouring the multicore switch and the parallelism
        /// limit.
        /// </summary>
        Task<Tuple<bool, string>> CreateStackedImageFromBadPixelMapImages(List<ImageEntity> badPixelMapImageEntities,
            bool useMultiCoreProcessing, int maxDegreeOfParallelism);
        Task ReEvaluateBadPixelsWithNewThresholds(double coldPixelThresholdSigma, double hotPixelThresholdSigma);
        Task<ImageSource> GetBadPixelMapImageSource(double clipBlackPoint, double stretchMidPoint, bool showStackedImage, bool showBadPixel,
            BadPixelMap badPixelMap);
        /// <summary>
        /// Returns the processed ImageEntity instead of a flag, so callers carry on with the
        /// returned image.
        /// </summary>
        Task<ImageEntity> ApplyBadPixelMap(ImageEntity imageToProcess, bool useMultiCoreProcessing, int maxDegreeOfParallelism);
    }
}
