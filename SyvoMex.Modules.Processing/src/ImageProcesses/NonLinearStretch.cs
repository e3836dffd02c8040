/*
 * Remaps every pixel through a midtone curve that sends 0 to 0, full scale to full scale, and the
 * chosen midpoint fraction to half scale. RunProcess reads the midpoint and picks a path.
 * StretchImageData fills a nullable lookup table lazily as new values appear.
 * StretchImageDataParallel precomputes every entry first and then maps pixels in parallel from the
 * read-only table. Both paths clamp results to the pixel range.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;
using System.Threading.Tasks;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class NonLinearStretch : IImageProcess
    {
        private readonly string processName = "Non Linear Stretch";

        public static int Id = 1;
        public int ProcessId
        {
            get { return Id; }
        }

        public string ProcessName
        {
            get
            {
                return processName;
            }
        }

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            ImageEntity resultImageEntity = await Task.Run(() => {
                double histogramStretchMidPoint = ((double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HistogramStretchMidPoint.Id));

                int[] modifiedImageData;
                if(useMultiCoreProcessing)
                {
                    modifiedImageData = this.StretchImageDataParallel(imageProcessEntity.OriginalImageEntity, histogramStretchMidPoint, maxDegreeOfParallelism);
                }
                else
                {
                    modifiedImageData = this.StretchImageData(imageProcessEntity.OriginalImageEntity, histogramStretchMidPoint);
                }
                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(modifiedImageData);
            });
            imageProcessEntity.SetResult(resultImageEntity, null, null);
        }

        internal int[] StretchImageData(ImageEntity imageEntity, double histogramStretchMidPoint)
        {
            int[] newImageData = new int[imageEntity.ImageWidth * imageEntity.ImageHeight];

            // This holds the largest pixel value, 2^BitsPerPixel - 1, which is 65535 for 16 bits;
            // the table needs one slot for every value from 0 up to it.
            int bitDepth = (int)Math.Pow(2, imageEntity.BitsPerPixel) - 1;

            double midPointCoefficient = 2 * histogramStretchMidPoint - 1;
            double midPointCoefficientAlternative = histogramStretchMidPoint - 1;
            // Null marks a value not yet computed; a pixel value above the maximum would index
            // past the end of the table.
            int?[] valuesTransformationTable = new int?[bitDepth + 1];

            // pair every unique value with its new value
            for (int i = 0; i < newImageData.Length; i++)
            {
                double dataPoint = (double)imageEntity.ImageData[i];

                if (valuesTransformationTable[(int)dataPoint] != null)
                {
                    newImageData[i] = (int)valuesTransformationTable[(int)dataPoint];
                    continue;
                }

                double normalizedDataPoint = dataPoint / bitDepth;

                // With n the normalized value and m the midpoint, the coefficient equals (m - 1) /
                // ((2m - 1) n - m), so the output fraction is (m - 1) n / ((2m - 1) n - m). For
                // example, at 8 bits with m = 0.25, value 64 gives n ≈ 0.251, a coefficient of
                // about 1.997, and a result of 127. With m = 0.5 the coefficient is 1.
                double valueMidPointCoefficient = midPointCoefficientAlternative * normalizedDataPoint / (midPointCoefficient * normalizedDataPoint - histogramStretchMidPoint) / normalizedDataPoint;
                int newValue = (int)(dataPoint * valueMidPointCoefficient);
                // The clamps keep every stored value within 0 to the maximum, whatever the cast
                // yields; for value 0, dividing by n = 0 makes the coefficient NaN.
                newValue = newValue > bitDepth ? bitDepth : newValue;
                newValue = newValue < 0 ? 0 : newValue;
                valuesTransformationTable[(int)dataPoint] = newValue;

                newImageData[i] = newValue;
            }
            return newImageData;
        }

        internal int[] StretchImageDataParallel(ImageEntity imageEntity, double histogramStretchMidPoint, int maxDegreeOfParallelism)
        {
            int[] newImageData = new int[imageEntity.ImageWidth * imageEntity.ImageHeight];

            int bitDepth = (int)Math.Pow(2, imageEntity.BitsPerPixel) - 1;

            double midPointCoefficient = 2 * histogramStretchMidPoint - 1;
            double midPointCoefficientAlternative = histogramStretchMidPoint - 1;
            // Every possible value is precomputed so that the parallel loop below only reads this
            // table.
            int[] valuesTransformationTable = new int[bitDepth + 1];

            // pair every unique value with its new value
            for (double dataPoint = 0; dataPoint <= bitDepth; dataPoint++)
            {
                double normalizedDataPoint = dataPoint / bitDepth;

                double valueMidPointCoefficient = midPointCoefficientAlternative * normalizedDataPoint / (midPointCoefficient * normalizedDataPoint - histogramStretchMidPoint) / normalizedDataPoint;
                int newValue = (int)(dataPoint * valueMidPointCoefficient);
                newValue = newValue > bitDepth ? bitDepth : newValue;
                newValue = newValue < 0 ? 0 : newValue;
                valuesTransformationTable[(int)dataPoint] = newValue;
            }

            // Each iteration writes only its own slot and reads the shared table, so no locking is
            // needed.
            System.Threading.Tasks.Parallel.For(0, newImageData.Length, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                newImageData[i] = valuesTransformationTable[imageEntity.ImageData[i]];
            }
            );

            return newImageData;
        }
    }
}
