/*
 * Zeroes every pixel at or below a brightness threshold, and also small bright spots, over a range
 * of test radii. RunProcess turns the percentage parameter into an absolute threshold, then runs
 * one RemoveStars pass per radius from start to end; each pass reads the previous pass's output.
 * RemoveStars decides each pixel with IsStar. IsStar compares the bright pixels that
 * GetPointsInRadiousOnCross finds on the square ring at that radius and on the ring one step
 * further out. The serial and parallel paths give the same pixels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class StarRemove:IImageProcess
    {
        public static int Id = 11;
        public int ProcessId => Id;
        private readonly string processName = "StarRemove";
        public string ProcessName => this.processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
                    Task<ImageEntity> task = Task.Run(async () =>
            {
                int[,] data = await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional();

                //get Star Remove in percentage
                double valInPercent = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.StarRemoveBrightnessThresholdPercent.Id);
                // Two to the power BitsPerPixel is truncated to int, multiplied by the fraction,
                // then truncated again. For example, 16 bits and 0.1 give 65536 * 0.1 = 6553.6, so
                // 6553. A value of 10% must therefore be stored as 0.1.
                int filteringValue = (int)((int)Math.Pow(2, imageProcessEntity.OriginalImageEntity.BitsPerPixel) * valInPercent);

                int startRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.StarRemoveStartRadius.Id);
                int endRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.StarRemoveEndRadius.Id);

                // Each pass sees the zeros left by the previous radius. If startRadius exceeds
                // endRadius, no pass runs and the image is only flattened.
                for (int dataRadius = startRadius; dataRadius <= endRadius; dataRadius++)
                {
                    if (useMultiCoreProcessing)
                    {
                        data = this.RemoveStars(data, imageProcessEntity.OriginalImageEntity.ImageWidth,
                            imageProcessEntity.OriginalImageEntity.ImageHeight, dataRadius, filteringValue, maxDegreeOfParallelism);
                    }
                    else
                    {
                        data = this.RemoveStars(data, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight, dataRadius, filteringValue);
                    }
                }

                if (useMultiCoreProcessing)
                {
                    return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(ImageProcessing.FlattenMatrixParallel(data, maxDegreeOfParallelism));
                }

                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(ImageProcessing.FlattenMatrix(data));
            });

                    imageProcessEntity.SetResult(await task, null, null);
        }

        /// <summary>
        /// Writes into a new matrix, so every IsStar call in the pass reads the unmodified input.
        /// Pixels at or below the threshold become 0 as well, so only bright pixels that IsStar
        /// rejects survive.
        /// </summary>
        private int[,] RemoveStars(int[,] imageData, int width, int height, int radius, int filteringValue)
        {
            int[,] resultData = new int[width, height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int xOrig = imageData[x, y];
                    if (xOrig <= filteringValue || this.IsStar(imageData, x, y, radius, width, height, filteringValue))
                    {
                        resultData[x, y] = 0;
                        continue;
                    }
                    resultData[x, y] = imageData[x, y];
                }
            }

            return resultData;
        }

        /// <summary>
        /// Each iteration reads only imageData and writes only its own cell, so the iterations are
        /// independent and the output matches the serial overload.
        /// </summary>
        private int[,] RemoveStars(int[,] imageData, int width, int height, int radius, int filteringValue, int maxDegreeOfParallelism)
        {
            int[,] resultData = new int[width, height];


            int heightOld = height;
            Parallel.For(0, height * width, new ParallelOptions() { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                // The flat index is split row by row: with width 100, i = 250 gives y = 2 and x =
                // 50.
                int y = (int)Math.Truncate((double)i / width);
                int x = i - (y * width);
                int xOrig = imageData[x, y];
                if (xOrig <= filteringValue || this.IsStar(imageData, x, y, radius, width, heightOld, filteringValue))
                {
                    resultData[x, y] = 0;
                }
                else
                {
                    resultData[x, y] = imageData[x, y];
                }
            });

            return resultData;
        }

        /// <summary>
        /// Returns true unless a bright pixel on the ring at radius lies within Manhattan distance
        /// 2 of a bright pixel on the ring at radius + 1, which means the brightness continues
        /// outward. An empty ring makes the result true. Example: with radius 1, a bright pixel at
        /// offset (1,0) and another at (2,0) are distance 1 apart, so the pixel is not a star.
        /// </summary>
        public bool IsStar(int[,] twoDimensionalImageData, int targetXIndex, int targetYIndex, int radius, int imageWidth, int imageHeight, int brightnessThreshold)
        {
            List<Point> radiousNineMetrixCollection = this.GetPointsInRadiousOnCross(twoDimensionalImageData, targetXIndex, targetYIndex, radius, imageWidth, imageHeight, brightnessThreshold);
            List<Point> radiousSevenMetrixCollection = this.GetPointsInRadiousOnCross(twoDimensionalImageData, targetXIndex, targetYIndex, radius + 1, imageWidth, imageHeight, brightnessThreshold);

            bool matchFound = false;
            foreach (Point radiousNineCollectionPoint in radiousNineMetrixCollection)
            {
                foreach (Point radiousSevenCollectionPoint in radiousSevenMetrixCollection)
                {
                    //is *star* pixel close neighbour?
                    if (Math.Abs(radiousNineCollectionPoint.X - radiousSevenCollectionPoint.X) + Math.Abs(radiousNineCollectionPoint.Y - radiousSevenCollectionPoint.Y) <= 2)
                    {
                        //the bright pixels are within Manhattan distance 2, so it is not a star
                        matchFound = true;
                        break;
                    }
                }
                if (matchFound) break;
            }

            return !matchFound;
        }

        /// <summary>
        /// Collects offsets, not image coordinates, of above-threshold pixels on the border of the
        /// (2r+1) by (2r+1) square, skipping cells outside the image. Radius 0 yields only the
        /// centre. Both rings are built the same way, so IsStar only compares them to each other.
        /// </summary>
        private List<Point> GetPointsInRadiousOnCross(int[,] twoDimensionalImageData, int targetXIndex, int targetYIndex, int radius, int imageWidth, int imageHeight, int brightnessThreshold)
        {
            List<Point> pointsCollection = new List<Point>();

            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    //border of the square neighbourhood at the given radius
                    int manhathanIndexX = Math.Abs(x);
                    int manhathanIndexY = Math.Abs(y);
                    if (manhathanIndexX == radius || manhathanIndexY == radius)
                    {
                        int scanXIndex = targetXIndex + y;
                        int scanYIndex = targetYIndex + x;

                        if (scanXIndex >= 0 && scanXIndex < imageWidth && scanYIndex >= 0 && scanYIndex < imageHeight && twoDimensionalImageData[scanXIndex, scanYIndex] > brightnessThreshold)
                        {
                            pointsCollection.Add(new Point(x, y));
                        }
                    }
                }
            }

            return pointsCollection;
        }
    }
}
