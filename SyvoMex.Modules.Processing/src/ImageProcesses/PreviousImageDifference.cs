/*
 * Produces a copy of the current frame with a dilated copy of the previous frame subtracted, or an
 * unchanged copy when there is no previous frame or the capture times don't line up. RunProcess
 * reads four parameters and asks CheckImageSequenceTime whether to subtract. It then builds the
 * dilated frame with DilationFilter, which calls GetMinMaxValuesFromNeighbourPixels once per
 * pixel, and subtracts serially or in parallel. The result is handed back through SetResult on the
 * same ImageProcessEntity rather than returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class PreviousImageDifference : IImageProcess
    {
        public static int Id = 14;
        /// <summary>
        /// Every instance reports the shared static Id, so assigning Id changes it for all of them.
        /// </summary>
        public int ProcessId => Id;
        private readonly string processName = "PreviousImageDifference";
        public string ProcessName => this.processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // The pixel work runs on a thread-pool task, and the outer method only awaits it and
            // stores the result.
            Task<ImageEntity> differenceImageTask = Task.Run(async () =>
            {
                // Each parameter is unboxed with a direct cast, so a stored value of another boxed
                // type throws InvalidCastException instead of converting.
                int exposurePause = (int) imageProcessEntity.GetInputParameterById(ImageProcessingParameters.PreviousImageDifferenceExposurePause.Id);
                int maxTimeGap = (int) imageProcessEntity.GetInputParameterById(ImageProcessingParameters.PreviousImageDifferenceMaxTimeGap.Id);
                int dilatationRadius = (int) imageProcessEntity.GetInputParameterById(ImageProcessingParameters.PreviousImageDifferenceDilationRadius.Id);
                bool forceFitsImagesInContinousTimeSequence = (bool) imageProcessEntity.GetInputParameterById(ImageProcessingParameters.PreviousImageDifferenceForceImagesInSequence.Id);

                int[] resultData;
                if (imageProcessEntity.PreviousImageEntity != null &&
                    CheckImageSequenceTime(imageProcessEntity.OriginalImageEntity, imageProcessEntity.PreviousImageEntity, exposurePause, maxTimeGap, forceFitsImagesInContinousTimeSequence))
                {
                    int[,] previousImage = await imageProcessEntity.PreviousImageEntity.GetImageDataTwoDimensional();

                    // Dilating with radius r spreads each bright pixel over a (2r+1) by (2r+1)
                    // square, so a feature that moved up to r pixels since the previous frame is
                    // still covered by the subtraction. The filter uses the previous frame's width
                    // and height, so they must match the current frame for the pixels to line up.
                    int[] dilatedPreviousImage = ImageProcessing.FlattenMatrix(
                        this.DilationFilter(previousImage, imageProcessEntity.PreviousImageEntity.ImageWidth, imageProcessEntity.PreviousImageEntity.ImageHeight, dilatationRadius));

                    if (useMultiCoreProcessing)
                    {
                        resultData = ImageProcessing.SubtractArraysParallel(imageProcessEntity.OriginalImageEntity.ImageData, dilatedPreviousImage, maxDegreeOfParallelism);
                    }
                    else
                    {
                        resultData = ImageProcessing.SubtractArrays(imageProcessEntity.OriginalImageEntity.ImageData, dilatedPreviousImage);
                    }
                }
                else
                {
                    resultData = imageProcessEntity.OriginalImageEntity.ImageData;
                }

                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(resultData);
            });

            imageProcessEntity.SetResult(await differenceImageTask, null, null);
        }

        /// <summary>
        /// Returns the smallest and largest values in the (2r+1) by (2r+1) square around the
        /// target, clipped to the image. For radius 1 at corner (0,0), only four pixels are read.
        /// The target is always included when it lies inside the image, so the list is never empty
        /// for radius 0 or more. A negative radius leaves it empty, and Min throws
        /// InvalidOperationException.
        /// </summary>
        public Tuple<int, int> GetMinMaxValuesFromNeighbourPixels(int[,] twoDimensionalImageData, int targetXIndex, int targetYIndex, int radius, int imageWidth, int imageHeight)
        {
            List<int> listToScan = new List<int>();

            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    int scanXIndex = targetXIndex + x;
                    int scanYIndex = targetYIndex + y;

                    //skip the outside of the sky bounds
                    if (scanXIndex >= 0 && scanXIndex < imageWidth && scanYIndex >= 0 && scanYIndex < imageHeight)
                    {
                        listToScan.Add(twoDimensionalImageData[scanXIndex, scanYIndex]);
                    }
                }
            }
            return new Tuple<int, int>(listToScan.Min(), listToScan.Max());
        }

        private bool CheckImageSequenceTime(ImageEntity originalImage, ImageEntity previousImage, int exposureTimePauseProperty, int maximumTimeGapProperty, bool forceImagesInContinousSequence)
        {
            // The force flag skips every timestamp test, so any previous frame is subtracted.
            if (forceImagesInContinousSequence)
            {
                return true;
            }

            double timeCompareCalculation = 0;
            DateTime currentImageTime = originalImage.TryGetObservationUtcDateTime();
            DateTime previousImageTime = previousImage.TryGetObservationUtcDateTime();
            if (currentImageTime == previousImageTime)
                return true; //second image of timelaps

            // The expected gap is the previous exposure plus the pause, which is given in
            // milliseconds. The absolute deviation from it must not exceed maxTimeGap seconds, so
            // frames that arrive too early also fail. Example: the current frame is 32 s after the
            // previous one, with exposure 30 and pause 1500; |32 - 30 - 1.5| = 0.5, which passes a
            // gap of 2.
            if (currentImageTime > DateTime.MinValue && previousImageTime > DateTime.MinValue)
            {
                TimeSpan tp = currentImageTime - previousImageTime;
                timeCompareCalculation = Math.Abs(tp.TotalSeconds - (previousImage.ExposureTime) - ((double) exposureTimePauseProperty/1000));
            }
            else if (previousImageTime == currentImageTime)
            {
                return true;
            }
            else
            {
                return false;
            }
            
            return timeCompareCalculation <= maximumTimeGapProperty;
        }

        /// <summary>
        /// Dilation filter that replaces each pixel by the brightest pixel in its neighbourhood.
        /// </summary>
        private int[,] DilationFilter(int[,] twoDimensionalDifferenceImageData, int imageWidth, int imageHeight, int radius)
        {
            // Only the neighbourhood maximum is kept, so radius 0 reproduces the input pixel for
            // pixel.
            int[,] dilatedDifference = new int[imageWidth, imageHeight];

            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    Tuple<int, int> minMaxImageValues = this.GetMinMaxValuesFromNeighbourPixels(twoDimensionalDifferenceImageData, x, y, radius, imageWidth, imageHeight);
                    dilatedDifference[x, y] = minMaxImageValues.Item2;
                }
            }

            return dilatedDifference;
        }
    }
}
