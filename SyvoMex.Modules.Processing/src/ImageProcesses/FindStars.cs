/*
 * Marks which tiles of a coarse grid over the image hold a star-like point. Such a point is a
 * pixel above a brightness threshold that is ringed, at some radius from 2 up to the maximum
 * radius, by a square of pixels all at or below that threshold. RunProcess reads the parameters
 * and sizes the shared _starsMap grid. It then scans every pixel, either in order or with
 * Parallel.For, and both paths use the same ring test and write into that one grid. The image goes
 * on unchanged, with the grid attached as an output parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class FindStars : IImageProcess
    {
        private readonly string _processName = "Find stars";
        /// <summary>
        /// One cell per tile, set to 1 where a star was found and left at 0 otherwise. It is
        /// reallocated at the start of every run and handed to SetResult once the scan ends.
        /// </summary>
        private int[,] _starsMap;

        public int ProcessId => Id;
        public static int Id = 17;

        public string ProcessName => _processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            var getData = Task.Run(async () =>
            {
                var originalImageData = await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional();

                var tileStep = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.FindStarsTileStep.Id);
                var maxRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.FindStarsMaxRadius.Id);
                var brightnessThreshold = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.FindStarsBrightnessThreshold.Id);

                // Brightness is a fraction of 2^bits, so 16 bits with 0.5 gives 32768. A pixel
                // must be strictly above this to count as bright.
                var threshold = (int)((int)Math.Pow(2, imageProcessEntity.OriginalImageEntity.BitsPerPixel) * brightnessThreshold);
                // The +1 gives the last, partial tile a slot: width 1000 with step 64 gives 15 + 1
                // = 16 columns, and pixel 999 falls in column 15.
                var gridWidth = (int)Math.Truncate(imageProcessEntity.OriginalImageEntity.ImageWidth / tileStep) + 1;
                var gridHeight = (int)Math.Truncate(imageProcessEntity.OriginalImageEntity.ImageHeight / tileStep) + 1;

                _starsMap = new int[gridWidth, gridHeight];

                if (useMultiCoreProcessing)
                {
                    ProcessDataMultiCore(originalImageData, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight, maxRadius, threshold, tileStep, maxDegreeOfParallelism);
                }
                else
                {
                    ProcessData(originalImageData, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight, maxRadius, threshold, tileStep);
                }

                // The image itself is not modified; only the grid is new output.
                return imageProcessEntity.OriginalImageEntity;
            });

            await getData;

            imageProcessEntity.SetResult(getData.Result, new Dictionary<int, object>() { { ImageProcessingParameters.FindStarsOutputGrid.Id, _starsMap } }, null);
        }

        private void ProcessData(int[,] originalImageData, int originalImageWidth, int originalImageHeight, int maxRadius, int threshold, double tileStep)
        {
            for (var y = 0; y < originalImageHeight; y++)
            {
                for (var x = 0; x < originalImageWidth; x++)
                {
                    var current = originalImageData[x, y];

                    if (current <= threshold)
                    {
                        continue;
                    }

                    // A tile is marked if the ring at any single radius is free of bright pixels.
                    // Radii start at 2, so a maxRadius below 2 marks nothing. The loop keeps going
                    // after a match, which only writes the same 1 again.
                    for (var i = 2; i <= maxRadius; i++)
                    {
                        if (CheckGridForBrightPixels(originalImageData, x, y, i, originalImageWidth, threshold, originalImageHeight))
                        {
                            // With step 64, pixel x = 130 lands in tile 2.
                            var tileX = (int)Math.Truncate((double)x / tileStep);
                            var tileY = (int)Math.Truncate((double)y / tileStep);

                            _starsMap[tileX, tileY] = 1;
                        }
                    }
                }
            }
        }

        private void ProcessDataMultiCore(int[,] originalImageData, int originalImageWidth, int originalImageHeight, int maxRadius, int threshold, double tileStep, int maxDegreeOfParallelism)
        {
            // Each pixel gets one flat index, so the work is spread across threads without nested
            // loops.
            Parallel.For(0, originalImageWidth * originalImageHeight, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, d => ProcessPixel(d, originalImageData, originalImageWidth, maxRadius, threshold, originalImageHeight, tileStep));
        }

        private void ProcessPixel(int d, int[,] originalImageData, int originalImageWidth, int maxRadius, int threshold, int originalImageHeight, double tileStep)
        {
            // Row-major unflattening: with width 1000, d = 2503 gives y = 2 and x = 503.
            var y = (int)Math.Truncate((double)d / originalImageWidth);
            var x = d - y * originalImageWidth;

            var current = originalImageData[x, y];

            if (current <= threshold)
            {
                return;
            }

            for (var i = 2; i <= maxRadius; i++)
            {
                if (CheckGridForBrightPixels(originalImageData, x, y, i, originalImageWidth, threshold, originalImageHeight))
                {
                    var tileX = (int)Math.Truncate(x / tileStep);
                    var tileY = (int)Math.Truncate(y / tileStep);

                    // Several threads may write the same cell, but every write stores 1, so the
                    // result does not depend on their order.
                    _starsMap[tileX, tileY] = 1;
                }
            }
        }
        
        /// <summary>
        /// Walks the square ring at Chebyshev distance radius around (x, y). It returns false at
        /// the first pixel above the threshold and true if the whole ring is at or below it.
        /// </summary>
        private bool CheckGridForBrightPixels(int[,] originalImageData, int x, int y, int radius, int originalImageWidth, int threshold, int originalImageHeight)
        {
            var sy = -radius;

            while (sy <= radius)
            {
                var sx = -radius;

                while (sx <= radius)
                {
                    // On rows other than the top and bottom, this jumps from the left edge
                    // straight to the right edge, so only the ring's perimeter is read. Radius 2
                    // reads 16 cells of the 5x5 square.
                    if (Math.Abs(sy) != radius && Math.Abs(sx) != radius)
                    {
                        sx = radius;
                    }

                    var gridX = x + sx;
                    var gridY = y + sy;

                    // Cells outside the image are skipped, so near the border a ring counts as
                    // dark on its missing side.
                    if (gridX >= 0 && gridX < originalImageWidth && gridY >= 0 && gridY < originalImageHeight && originalImageData[gridX, gridY] > threshold)
                    {
                        return false;
                    }

                    sx++;
                }

                sy++;
            }

            return true;
        }
    }
}
