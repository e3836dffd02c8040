/*
 * Removes hot pixels in place. Each pixel is compared with the brightest pixel around it within a
 * radius, and if it is brighter than that maximum times a sigma factor, it is replaced by the mean
 * of its nearest same-colour neighbours. RunProcess reads the two parameters, clones the original
 * image entity with a copy of its pixels, and then runs either a row-by-row loop or a Parallel.For
 * over flat indices. Both paths call CosmeticCorrectSinglePixel, which writes into the same array it reads neighbours
 * from.
 */
using System;
using System.Threading.Tasks;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class CosmeticCorrect : IImageProcess
    {
        #region constructor

        public CosmeticCorrect() { }

        #endregion

        //private fields
        private readonly string _processName = "Cosmetic correct";

        //properties
        public static int Id = 22;

        public int ProcessId
        {
            get { return Id; }
        }

        public string ProcessName
        {
            get { return _processName; }
        }

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            ImageEntity result = await Task.Run(() =>
            {
                // Both parameters are unboxed with a direct cast, so the stored values must be a
                // boxed double and a boxed int; any other boxed type throws InvalidCastException.
                double hotPixelSigma = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CosmeticCorrectHotPixelSigma.Id);
                int hotPixelSigmaRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CosmeticCorrectHotPixelSigmaRadius.Id);
                ImageEntity subtractedImageEntity = imageProcessEntity.OriginalImageEntity.CloneWithNewImageData((int[])imageProcessEntity.OriginalImageEntity.ImageData.Clone());
                int maxPossiblePixelValue = (int)Math.Pow(2, subtractedImageEntity.BitsPerPixel);
                if (useMultiCoreProcessing)
                {
                    CosmeticCorrectMultiCore(subtractedImageEntity.ImageData, subtractedImageEntity.ImageWidth, subtractedImageEntity.ImageHeight, subtractedImageEntity.CameraSensorType, hotPixelSigma, hotPixelSigmaRadius, maxPossiblePixelValue, maxDegreeOfParallelism);
                }
                else
                {
                    CosmeticCorrectSingleCore(subtractedImageEntity.ImageData, subtractedImageEntity.ImageWidth, subtractedImageEntity.ImageHeight, subtractedImageEntity.CameraSensorType, hotPixelSigma, hotPixelSigmaRadius, maxPossiblePixelValue);
                }
                return subtractedImageEntity;
            });
            // The result is stored only after the background work has completed.
            imageProcessEntity.SetResult(result, null, null);
        }

        private void CosmeticCorrectSingleCore(int[] imageData, int imageWidth, int imageHeight, CameraSensorType cameraSensorType, double hotPixelSigma, int hotPixelSigmaRadius, int maxPossiblePixelValue)
        {
            // Row-major scan over the array being corrected: a pixel replaced earlier in the scan
            // is read with its new value when later pixels use it as a neighbour.
            for (int j = 0; j < imageHeight; j++)
            {
                for (int i = 0; i < imageWidth; i++)
                {
                    CosmeticCorrectSinglePixel(imageData, imageWidth, imageHeight, i, j, cameraSensorType, hotPixelSigma, hotPixelSigmaRadius, maxPossiblePixelValue);
                }
            }
        }

        private void CosmeticCorrectMultiCore(int[] imageData, int imageWidth, int imageHeight, CameraSensorType cameraSensorType, double hotPixelSigma, int hotPixelSigmaRadius, int maxPossiblePixelValue, int maxDegreeOfParallelism)
        {
            // One iteration per array element; the flat index is split into row and column. For
            // example, width 4 and x = 9 give pixelY 2 and pixelX 1. This split relies on the
            // array length equalling width times height.
            Parallel.For(0, imageData.Length,
                new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                (x) =>
                {
                    int pixelY = (int)Math.Truncate((double)x / (double)imageWidth), pixelX = x - (pixelY * imageWidth);
                    CosmeticCorrectSinglePixel(imageData,
                        imageWidth,
                        imageHeight,
                        pixelX,
                        pixelY,
                        cameraSensorType,
                        hotPixelSigma,
                        hotPixelSigmaRadius,
                        maxPossiblePixelValue);
                });
        }

        private void CosmeticCorrectSinglePixel(int[] imageData, int imageWidth, int imageHeight, int pixelX, int pixelY, CameraSensorType cameraSensorType, double hotPixelSigma, int hotPixelSigmaRadius, int maxPossiblePixelValue)
        {
            int index = pixelY * imageWidth + pixelX;

            int pixelValue = imageData[index];

            // Starts at 0, so if no in-bounds neighbour passes the check below (with radius 0, for
            // example), the threshold stays 0 and any positive pixel is replaced.
            int maxNeighbourPixelValue = 0;

            for (int offsetY = -hotPixelSigmaRadius; offsetY <= hotPixelSigmaRadius; offsetY++)
            {
                for (int offsetX = -hotPixelSigmaRadius; offsetX <= hotPixelSigmaRadius; offsetX++)
                {
                    int neighbourX = pixelX + offsetX,
                        neighbourY = pixelY + offsetY;

                    // Positions outside the image are skipped, so pixels near the edges are
                    // compared with fewer values.
                    if ((offsetX != 0 || offsetY != 0) && neighbourX >= 0 && neighbourX < imageWidth && neighbourY >= 0 && neighbourY < imageHeight)
                    {
                        int neighbourPixelValue = imageData[neighbourY * imageWidth + neighbourX];
                        if (maxNeighbourPixelValue < neighbourPixelValue)
                        {
                            maxNeighbourPixelValue = neighbourPixelValue;
                        }
                    }
                }
            }

            // Hot-pixel test: with a neighbour maximum of 1000 and sigma 1.5 the threshold is
            // 1500, so a pixel of 1600 is replaced and 1400 is kept. The product is a double, so a
            // fractional sigma is not truncated.
            if (pixelValue > maxNeighbourPixelValue * hotPixelSigma)
            {
                imageData[index] = GetCorrectedPixelValue(pixelX, pixelY, imageData, imageWidth, imageHeight, cameraSensorType);
            }
        }

        /// <summary>
        /// Returns the truncated mean of up to four pixels directly above, below, left and right of
        /// the centre at distance filterSize, leaving out any that fall outside the image.
        /// </summary>
        public int GetCorrectedPixelValue(int pixelX, int pixelY, int[] imageData, int imageWidth, int imageHeight, CameraSensorType cameraSensorType)
        {
            try
            {
                int filterSize, pixelCount, neightboursPixelsSum;
                // Monochrome uses direct neighbours; every other sensor type steps by 2, which in
                // a 2x2 colour mosaic lands on pixels of the same colour as the centre.
                switch (cameraSensorType)
                {
                    case CameraSensorType.Monochrome:
                        filterSize = 1;
                        break;
                    default:
                        filterSize = 2;
                        break;
                }

                pixelCount = 0;
                neightboursPixelsSum = 0;

                // The index is computed before the bounds test but is only read from when that row
                // is in range.
                int indexSouth = (pixelY - filterSize) * imageWidth + pixelX;
                if ((pixelY - filterSize) >= 0)
                {
                    pixelCount += 1;
                    neightboursPixelsSum += imageData[indexSouth];
                }
                int indexNorth = (pixelY + filterSize) * imageWidth + pixelX;
                if ((pixelY + filterSize) < imageHeight)
                {
                    pixelCount += 1;
                    neightboursPixelsSum += imageData[indexNorth];
                }
                int index = pixelY * imageWidth + pixelX;
                // Horizontal neighbours are offsets from the centre index; the column checks stop
                // them from wrapping onto the adjacent row.
                if ((pixelX - filterSize) >= 0)
                {
                    pixelCount += 1;
                    neightboursPixelsSum += imageData[index - filterSize];
                }
                if ((pixelX + filterSize) < imageWidth)
                {
                    pixelCount += 1;
                    neightboursPixelsSum += imageData[index + filterSize];
                }

                // Example with step 2 at corner (0,0): only the pixels at (0,2) and (2,0) exist,
                // so pixelCount is 2 and their average is returned.
                return (int)((double)neightboursPixelsSum / (double)pixelCount);
            }
            catch (IndexOutOfRangeException ex)
            {
                // An index error is rethrown as CriticalImagingLoopException, with the processing
                // runtime error text prefixed to its message and the original kept as the inner
                // exception.
                throw new CriticalImagingLoopException(ErrorHandlingConstants.PROCESSING_RUNTIME_ERROR + ex.Message, ex);
            }
        }
    }
}
