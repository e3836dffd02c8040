/*
 * Clips and linearly stretches pixel values, treating each pixel as a fraction of full scale.
 * Pixels above the reject threshold or below the black point become 0, and those above the white
 * point become full scale. Pixels in between are mapped so the black point goes to 0 and the white
 * point to full scale. RunProcess reads the three fractions, runs StretchHistogram on a worker
 * thread and stores a clone of the image carrying the new flat data.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class HistogramClip : IImageProcess
    {
        private readonly string _processName = "Histogram clip & stretch";

        public int ProcessId => Id;
        public static int Id = 5;

        public string ProcessName => _processName;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            var runProcess = Task.Run(() =>
            {
                var blackPoint = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HistogramClipBlackPoint.Id);
                var whitePoint = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HistogramClipWhitePoint.Id);
                var rejectThreshold = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HistogramClipRejectThreshold.Id);

                var modifiedImageData = StretchHistogram(imageProcessEntity.OriginalImageEntity, blackPoint, whitePoint, rejectThreshold);

                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(modifiedImageData);
            });

            await runProcess;

            imageProcessEntity.SetResult(runProcess.Result, null, null);
        }

        internal int[] StretchHistogram(ImageEntity imageEntity, double blackPoint, double whitePoint, double rejectThreshold)
        {
            // The output is flat, one value per pixel, and is indexed the same way as ImageData.
            var processedImage = new int[imageEntity.ImageWidth * imageEntity.ImageHeight];

            // Full scale, such as 255 for 8 bits. All three parameters are fractions of this
            // value.
            var processingCurveAmplitude = (int)(Math.Pow(2, imageEntity.BitsPerPixel)) - 1;

            // This reduces to whitePoint - blackPoint, the width of the kept band. Its inverse is
            // the stretch factor, so 0.1 to 0.6 gives a factor of 2.
            var effectiveWhitePoint = 1 - blackPoint - (1 - whitePoint);

            var restrictedCurveFactor = 1 / effectiveWhitePoint;

            var i = 0;
            while (i < imageEntity.ImageData.Length)
            {
                var currentPixelValue = (double)imageEntity.ImageData[i];

                // Rejection is tested first, so a pixel above the reject threshold becomes 0 even
                // when it is also above the white point.
                if ((currentPixelValue / processingCurveAmplitude) > rejectThreshold)
                {
                    processedImage[i] = 0;
                } 
                else if ((currentPixelValue / processingCurveAmplitude) < blackPoint)
                {
                    processedImage[i] = 0;
                }
                else if ((currentPixelValue / processingCurveAmplitude) > whitePoint)
                {
                    processedImage[i] = processingCurveAmplitude;
                }
                else
                {
                    // These steps reduce to full scale * (v - blackPoint) / (whitePoint -
                    // blackPoint), where v is the pixel's fraction. For 8 bits with black 0.1 and
                    // white 0.6, a pixel of 102 (v = 0.4) gives about 153, truncated by the int
                    // cast.
                    var scaledPixel = currentPixelValue / processingCurveAmplitude - blackPoint;
                    var tmpCurveFactor = scaledPixel * restrictedCurveFactor;
                    var scaledPixelSubtractFactor = scaledPixel - tmpCurveFactor;

                    var pixelValue = (int)(currentPixelValue - (scaledPixelSubtractFactor + blackPoint) * processingCurveAmplitude);

                    // Clamping keeps the result within 0 to full scale whatever floating-point
                    // rounding produced.
                    pixelValue = Math.Min(pixelValue, processingCurveAmplitude);
                    pixelValue = Math.Max(0, pixelValue);

                    processedImage[i] = pixelValue;
                }
                i++;
            }

            return processedImage;
        }
    }
}
