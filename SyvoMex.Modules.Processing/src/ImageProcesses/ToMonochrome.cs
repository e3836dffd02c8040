/*
 * Turns a colour-sensor frame into a grayscale frame of the same size and bit depth. For each
 * pixel, a red/green/blue triple is sampled from the sensor mosaic and reduced to one weighted
 * sum. RunProcess picks the sequential or the parallel loop and runs it on a worker thread. It
 * then wraps the resulting array in a new image entity that copies the original's metadata but
 * marks the sensor type as Monochrome. Both loops fill the same row-major array, so the choice of loop
 * does not change the output.
 */
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;
using System.Threading.Tasks;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    /// <summary>
    /// Holds no per-frame state, only the static id and the display name, so one instance can serve
    /// repeated runs; all frame data arrives in the ImageProcessEntity passed to RunProcess.
    /// </summary>
    public class ToMonochrome : IImageProcess
    {
        public static int Id = 16;

        public int ProcessId => Id;

        #region UI BINDING PROPERTIES
        private readonly string _name = ImageProcessingStrings.ToMonochrome;

        public string ProcessName => _name;

        int[] ConvertToMonochrome(ImageEntity imageEntity)
        {
            // Largest value the bit depth allows, e.g. 16 bits gives 2^16 - 1 = 65535; it is
            // handed to the sampler with every pixel.
            var maxValue = (int)Math.Pow(2, imageEntity.BitsPerPixel) - 1;

            // Output is row-major: the height loop is outer and the width loop inner, so the
            // counter equals y * width + x.
            int[] intImageData = new int[imageEntity.ImageHeight * imageEntity.ImageWidth];

            int intImagePixelCounter = 0;
            // The Bayer phase depends only on the sensor type, so it is computed once per frame
            // rather than once per pixel.
            var channelPositions = ImageProcessing.GetBayerPhase(imageEntity.CameraSensorType, false, false);

            for (int CurrentHeight = 0; CurrentHeight < imageEntity.ImageHeight; CurrentHeight++)
                for (int CurrentWidth = 0; CurrentWidth < imageEntity.ImageWidth; CurrentWidth++)
                {
                    var colorPixelData = ImageProcessing.SampleBayerPixel(
                        CurrentWidth, CurrentHeight, imageEntity.ImageData,
                        imageEntity.ImageWidth, imageEntity.ImageHeight, 1f, 1f, imageEntity.BitsPerPixel, imageEntity.CameraSensorType, 0, 0, 0,
                        0, maxValue, channelPositions);

                    // The three weights sum to exactly 1.0, so the grey value never exceeds the
                    // largest channel; e.g. (100, 200, 50) gives 21.25 + 143.08 + 3.605 = 167.935,
                    // which the cast truncates to 167.
                    intImageData[intImagePixelCounter] = (int)((0.2125 * colorPixelData.Item1) + (0.7154 * colorPixelData.Item2) + (0.0721 * colorPixelData.Item3));
                    intImagePixelCounter++;
                }

            return intImageData;
        }

        /// <summary>
        /// Each iteration writes only its own index of the result array and reads only shared
        /// inputs, so the loop body needs no locking.
        /// </summary>
        int[] ConvertToMonochromeParallel(ImageEntity imageEntity, int maxDegreeOfParallelism)
        {
            var maxValue = (int)Math.Pow(2, imageEntity.BitsPerPixel) - 1;
            int imagePixelCount = imageEntity.ImageWidth * imageEntity.ImageHeight;
            var channelPositions = ImageProcessing.GetBayerPhase(imageEntity.CameraSensorType, false, false);
            int[] intImageData = new int[imagePixelCount];
            
            System.Threading.Tasks.Parallel.For(0, imagePixelCount, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, (CurrentPixel) => 
            {
                // Recovers the column and row from the flat index; e.g. width 1000 and pixel 1234
                // give row 1 and column 1234 - 1000 = 234.
                int CurrentWidth = CurrentPixel - ((int)Math.Truncate((double)CurrentPixel / (double)imageEntity.ImageWidth) * imageEntity.ImageWidth);
                int CurrentHeight = (int)Math.Truncate((double)CurrentPixel / (double)imageEntity.ImageWidth);
                var colorPixelData = ImageProcessing.SampleBayerPixel(
                    CurrentWidth, CurrentHeight, imageEntity.ImageData,
                    imageEntity.ImageWidth, imageEntity.ImageHeight, 1f, 1f, imageEntity.BitsPerPixel, imageEntity.CameraSensorType, 0, 0, 0,
                    0, maxValue, channelPositions);

                intImageData[CurrentPixel] = (int)((0.2125 * colorPixelData.Item1) + (0.7154 * colorPixelData.Item2) + (0.0721 * colorPixelData.Item3));
            });

            return intImageData;
        }

        #endregion

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // A Monochrome sensor type has no mosaic to sample, so the input entity itself is passed on
            // as the result without any copy.
            if (imageProcessEntity.OriginalImageEntity.CameraSensorType == CameraSensorType.Monochrome)
            {
                imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity, null, null); //use raw input data
                return;
            }

            // Task.Run keeps the per-pixel loop off the calling thread; maxDegreeOfParallelism
            // only matters on the parallel path.
            var convertedImageData = await Task.Run(() => { return useMultiCoreProcessing ? ConvertToMonochromeParallel(imageProcessEntity.OriginalImageEntity, maxDegreeOfParallelism) : ConvertToMonochrome(imageProcessEntity.OriginalImageEntity); });

            // The sensor type is set to Monochrome here, so running this step again on its own output
            // takes the pass-through branch above.
            var convertedImageEntity = new ImageEntity( //to mono entity
            convertedImageData, imageProcessEntity.OriginalImageEntity.BitsPerPixel,
            imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight,
            imageProcessEntity.OriginalImageEntity.PixelWidth, imageProcessEntity.OriginalImageEntity.PixelHeight,
            imageProcessEntity.OriginalImageEntity.CameraName, SyvoMex.Common.External.CameraSensorType.Monochrome,
            imageProcessEntity.OriginalImageEntity.ExposureTime, imageProcessEntity.OriginalImageEntity.HasReachedMaxExposureTime, imageProcessEntity.OriginalImageEntity.ObservedObject,
            imageProcessEntity.OriginalImageEntity.Creator, imageProcessEntity.OriginalImageEntity.Telescope,
            imageProcessEntity.OriginalImageEntity.Filter, imageProcessEntity.OriginalImageEntity.Observer, imageProcessEntity.OriginalImageEntity.UtcObservationDateTime,
            imageProcessEntity.OriginalImageEntity.ObservationDateTime, imageProcessEntity.OriginalImageEntity.SiteLatitude, imageProcessEntity.OriginalImageEntity.SiteLongitude,
            imageProcessEntity.OriginalImageEntity.SunriseDateTime,
            imageProcessEntity.OriginalImageEntity.SunsetDateTime, imageProcessEntity.OriginalImageEntity.Gain, imageProcessEntity.OriginalImageEntity.CameraTemperature,
            null /*don't use the original image fits head, new head will be asigned during saving*/, 
            imageProcessEntity.OriginalImageEntity.ImageCentreRa, imageProcessEntity.OriginalImageEntity.ImageCentreDec, imageProcessEntity.OriginalImageEntity.ImageObservingConditions,
            null, null, imageProcessEntity.OriginalImageEntity.AdditionalData);

            // SetResult is reached only after the conversion finishes; an exception thrown inside
            // the loop surfaces at the await and leaves no result set.
            imageProcessEntity.SetResult(convertedImageEntity, null, null);
        }

    }
}
