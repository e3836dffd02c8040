/*
 * Flips an image process's original pixels left to right, top to bottom, or both, and stores a
 * clone carrying the flipped array as the process result. RunProcess reads two boolean parameters
 * on a thread-pool task, chooses the sequential or parallel worker, and calls SetResult once the
 * array is ready. Both workers treat ImageData as row-major with width pixels per row, and write
 * each pixel into a fresh array at its mirrored position.
 */
using System;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
// ReSharper disable LoopCanBeConvertedToQuery

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class Mirror : IImageProcess
    {
        private readonly string _processName = "Mirror";

        public static int Id = 15;

        #region Implementation of IImageProcess

        public int ProcessId => Id;
        public string ProcessName => _processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            var mirroredData = await Task.Run<int[]>(() =>
            {
                var mirrorVertical =
                    (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.MirrorVertical.Id);
                var mirrorHorizontal =
                    (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.MirrorHorizontal.Id);
                // With neither flag set, no new buffer is built: the original's own pixel array
                // goes to CloneWithNewImageData.
                if (mirrorVertical || mirrorHorizontal)
                {
                    if (useMultiCoreProcessing)
                    {
                        return MirrorPixelsParallel(imageProcessEntity.OriginalImageEntity, mirrorVertical,
                            mirrorHorizontal, maxDegreeOfParallelism);
                    }
                    else
                    {
                        return MirrorPixels(imageProcessEntity.OriginalImageEntity, mirrorVertical,
                            mirrorHorizontal);
                    }
                }
                else
                {
                    return imageProcessEntity.OriginalImageEntity.ImageData;
                }
            });
            imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(mirroredData), null, null);
        }

        /// <summary>calculates a mirrored image</summary>
        /// <param name="originalEntity">the original image</param>
        /// <param name="mirrorVertical">true, if the image should be mirrored vertically</param>
        /// <param name="mirrorHorizontal">true, if the image should be mirrored horizontally</param>
        /// <returns>the mirrored image</returns>
        internal int[] MirrorPixels(ImageEntity originalEntity, bool mirrorVertical, bool mirrorHorizontal)
        {
            int height = originalEntity.ImageHeight;
            int width = originalEntity.ImageWidth;
            // The array starts zero-filled. Mirroring maps each source index to a distinct target,
            // so every slot is overwritten whenever a flag is set.
            int[] newImage = new int[width * height];

            for (int i = 0; i < height * width; i++)
            {
                int originalPixel = originalEntity.ImageData[i];
                // Truncating the double quotient gives the row, and the remainder gives the
                // column. Example with width 4, height 3, i = 1: row 0, column 1; a horizontal
                // flip writes index 2, a vertical flip index 9 (row 2), and both index 10.
                int row = (int) Math.Truncate(i / (double) width);
                int column = i - row * width;

                // The combined case must be tested first, otherwise either single-flag branch
                // would catch it and only one axis would flip.
                if (mirrorVertical && mirrorHorizontal)
                {
                    int newRow = height - 1 - row;
                    int newColumn = width - 1 - column;
                    newImage[newRow * width + newColumn] = originalPixel;
                }
                else if (mirrorHorizontal)
                {
                    int newColumn = width - 1 - column;
                    newImage[row * width + newColumn] = originalPixel;
                }
                else if (mirrorVertical)
                {
                    int newRow = height - 1 - row;
                    newImage[newRow * width + column] = originalPixel;
                }
            }

            return newImage;
        }

        /// <summary>
        /// Uses the same mapping as MirrorPixels, spread over pixel indices with Parallel.For and
        /// capped at maxDegreeOfParallelism threads.
        /// </summary>
        internal int[] MirrorPixelsParallel(ImageEntity originalEntity, bool mirrorVertical, bool mirrorHorizontal, int maxDegreeOfParallelism)
        {
            int height = originalEntity.ImageHeight;
            int width = originalEntity.ImageWidth;
            int pixelCount = width * height;
            int[] newImage = new int[height * width];

            // No locking is needed, because each iteration only reads the source and writes one
            // target index that no other iteration touches.
            Parallel.For(0, pixelCount, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, index =>
            {
                int pixel = originalEntity.ImageData[index];
                int sourceRow = (int) Math.Truncate(index / (double) width);
                int sourceColumn = index - sourceRow * width;

                if (mirrorHorizontal && mirrorVertical)
                {
                    newImage[(height - 1 - sourceRow) * width + (width - 1 - sourceColumn)] = pixel;
                }
                else if (mirrorHorizontal)
                {
                    newImage[sourceRow * width + (width - 1 - sourceColumn)] = pixel;
                }
                else if (mirrorVertical)
                {
                    newImage[(height - 1 - sourceRow) * width + sourceColumn] = pixel;
                }
            });

            return newImage;
        }

        #endregion
    }
}
