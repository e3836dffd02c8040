/*
 * Applies a running median of configurable radius to an image process's original picture and
 * stores a clone holding the filtered pixels as the process result. RunProcess reads the radius,
 * fetches the pixels as a two-dimensional matrix, and passes them with bit depth, width and height
 * to ImageProcessing.ApplyRunningMedian. It then flattens the result back into one array for
 * CloneWithNewImageData. The work runs on a thread-pool task, and SetResult is called only after
 * it completes.
 */
using System;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class MedianFilter : IImageProcess
    {
        private readonly string _processName = "MedianFilter";

        public static int Id = 20;

        #region Implementation of IImageProcess

        public int ProcessId => Id;
        public string ProcessName => _processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            var imageResult = await Task.Run<ImageEntity>(async () =>
            {
                // The parameter comes back as an object and is unboxed, so a value stored as
                // anything other than a boxed int throws InvalidCastException here.
                int radius =
                    (int)imageProcessEntity.GetInputParameterById(Common.Infrastructure.ImageProcessingParameters
                        .MedianFilterRadius.Id);

                // Both branches compute the median identically; the flag only chooses parallel or
                // sequential flattening, with maxDegreeOfParallelism limiting the parallel one.
                if (useMultiCoreProcessing)
                {
                    var workingimg = ImageProcessing.ApplyRunningMedian(await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional(), imageProcessEntity.OriginalImageEntity.BitsPerPixel, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight, radius);
                    return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(ImageProcessing.FlattenMatrixParallel(workingimg, maxDegreeOfParallelism));
                }
                else
                {
                    var workingimg = ImageProcessing.ApplyRunningMedian(await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional(), imageProcessEntity.OriginalImageEntity.BitsPerPixel, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight, radius);
                    return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(ImageProcessing.FlattenMatrix(workingimg));
                }
            });
            imageProcessEntity.SetResult(imageResult, null, null);
        }

        #endregion
    }
}
