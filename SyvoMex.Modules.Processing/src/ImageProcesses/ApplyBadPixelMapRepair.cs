/*
 * Replaces every hot and cold pixel listed in a bad pixel map with the truncated mean of up to
 * four neighbours in the same row and column. RunProcess reads the map parameter, clones the
 * original image with a copy of its pixels and passes the clone's flat, row-major pixel array to either the sequential or
 * the parallel repair loop. It then stores the clone as the process result. Both loops write
 * repaired values straight back into that array, finishing all hot pixels before any cold pixel.
 * Each value comes from GetCorrectedPixelValue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class ApplyBadPixelMapRepair : IImageProcess
    {
        /// <summary>
        /// All instances share this value, and ProcessId just returns it.
        /// </summary>
        public static int Id = 19;
        public int ProcessId => Id;

        private readonly string _processName = "Apply bad pixel map repair";
        public string ProcessName => _processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // The repair runs on a thread-pool task so the caller is not blocked while pixels are
            // processed.
            ImageEntity repairedImage = await Task.Run(() =>
            {
                BadPixelMap badPixelMap = (BadPixelMap)imageProcessEntity.GetInputParameterById(
                    SyvoMex.Common.Infrastructure.ImageProcessingParameters.BadPixelMap.Id);

                // The repair loops below write into this entity's ImageData, a copy of the
                // original's pixels, and this entity becomes the process result.
                ImageEntity imageEntity = imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(
                    (int[])imageProcessEntity.OriginalImageEntity.ImageData.Clone(), null, null);

                if (useMultiCoreProcessing)
                {
                    RepairPixelsParallel(imageEntity.ImageData, badPixelMap, imageEntity.ImageWidth, imageEntity.ImageHeight,
                        imageEntity.CameraSensorType, maxDegreeOfParallelism);
                }
                else
                {
                    RepairPixels(imageEntity.ImageData, badPixelMap, imageEntity.ImageWidth, imageEntity.ImageHeight,
                        imageEntity.CameraSensorType);
                }

                return imageEntity;
            });

            // The result is set only after the repair task has finished, and the two extra
            // arguments are left null.
            imageProcessEntity.SetResult(repairedImage, null, null);
        }

        private void RepairPixels(int[] imageData, BadPixelMap badPixelMap, int imageWidth, int imageHeight, CameraSensorType cameraSensorType)
        {
            foreach (KeyValuePairSerializable<int, int> hotPixel in badPixelMap.HotPixel)
            {
                // Key is the column and Value the row, so with width 100 the pixel (3, 2) sits at
                // 2 * 100 + 3 = 203.
                int index = hotPixel.Value * imageWidth + hotPixel.Key;
                // Each value is written back at once, so a pixel repaired here is already
                // corrected when a later bad pixel reads it as a neighbour.
                imageData[index] = GetCorrectedPixelValue(hotPixel.Key, hotPixel.Value, imageData, imageWidth, imageHeight, cameraSensorType);
            }

            foreach (KeyValuePairSerializable<int, int> coldPixel in badPixelMap.ColdPixel)
            {
                int index = coldPixel.Value * imageWidth + coldPixel.Key;
                imageData[index] = GetCorrectedPixelValue(coldPixel.Key, coldPixel.Value, imageData, imageWidth, imageHeight, cameraSensorType);
            }
        }

        private void RepairPixelsParallel(int[] imageData, BadPixelMap badPixelMap, int imageWidth, int imageHeight, CameraSensorType cameraSensorType, int maxDegreeOfParallelism)
        {
            // The hot pass returns only when every hot pixel is written back, so the cold pass
            // always starts afterwards.
            RepairPixelListParallel(badPixelMap.HotPixel, imageData, imageWidth, imageHeight, cameraSensorType, maxDegreeOfParallelism);
            RepairPixelListParallel(badPixelMap.ColdPixel, imageData, imageWidth, imageHeight, cameraSensorType, maxDegreeOfParallelism);
        }

        /// <summary>
        /// Every corrected value is computed from the image as it stands before this pass and only
        /// then written back, so a neighbour that is itself in the list is read unrepaired by all
        /// threads alike.
        /// </summary>
        private void RepairPixelListParallel(List<KeyValuePairSerializable<int, int>> pixels, int[] imageData, int imageWidth, int imageHeight, CameraSensorType cameraSensorType, int maxDegreeOfParallelism)
        {
            int[] correctedValues = new int[pixels.Count];
            Parallel.For(0, pixels.Count, new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                correctedValues[i] = GetCorrectedPixelValue(pixels[i].Key, pixels[i].Value, imageData, imageWidth, imageHeight, cameraSensorType);
            });
            for (int i = 0; i < correctedValues.Length; i++)
            {
                imageData[pixels[i].Value * imageWidth + pixels[i].Key] = correctedValues[i];
            }
        }

        public int GetCorrectedPixelValue(int pixelX, int pixelY, int[] imageData, int imageWidth, int imageHeight, CameraSensorType cameraSensorType)
        {
            try
            {
                // Colour sensors step two pixels so each sample lands on the same colour site of a
                // filter pattern that repeats every two pixels, while monochrome uses direct
                // neighbours.
                int distance = cameraSensorType == CameraSensorType.Monochrome ? 1 : 2;
                int pixelIndex = pixelY * imageWidth + pixelX;
                // Both indices are computed before the bounds checks but are read only when the
                // matching check passes.
                int upperIndex = (pixelY - distance) * imageWidth + pixelX;
                int lowerIndex = (pixelY + distance) * imageWidth + pixelX;

                int count = 0;
                int sum = 0;

                if (pixelY - distance >= 0)
                {
                    count++;
                    sum += imageData[upperIndex];
                }

                if (pixelY + distance < imageHeight)
                {
                    count++;
                    sum += imageData[lowerIndex];
                }

                // Horizontal neighbours are bounded by the column, not the flat index, so they
                // never wrap onto the adjacent row.
                if (pixelX - distance >= 0)
                {
                    count++;
                    sum += imageData[pixelIndex - distance];
                }

                if (pixelX + distance < imageWidth)
                {
                    count++;
                    sum += imageData[pixelIndex + distance];
                }

                // The average truncates toward zero, so a sum of 31 over 3 in-range neighbours
                // gives 10.33, returned as 10.
                return (int)((double)sum / count);
            }
            catch (IndexOutOfRangeException ex)
            {
                // Index errors from reading imageData here are rethrown as
                // CriticalImagingLoopException, with the original kept as the inner exception.
                throw new CriticalImagingLoopException(MessageResources.avp(11975), ex);
            }
        }
    }
}
