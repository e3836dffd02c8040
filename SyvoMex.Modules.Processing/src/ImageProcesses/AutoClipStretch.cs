/*
 * Auto-stretches an all-sky frame in two stages, both driven by an 8-bin histogram. First it clips
 * the black point at a dip or near the peak of the histogram. Then it applies a non-linear stretch
 * whose midpoint comes from the clipped image's histogram. RunProcess decides from the exposure
 * flags and the suspend target whether to stretch at all. When it does not stretch, the original
 * image entity is passed on as the result.
 */
namespace SyvoMex.Modules.Processing.ImageProcesses
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using SyvoMex.Common.Infrastructure;
    using SyvoMex.Common.Infrastructure.Entities;
    using SyvoMex.Common.Infrastructure.Interfaces;

    /// <seealso cref="SyvoMex.Common.Infrastructure.Interfaces.IImageProcess" />
    public class AutoClipStretch : IImageProcess
    {
        /// <summary>
        /// ProcessId returns this static value, so every instance reports the same identifier.
        /// </summary>
        public static int Id = 6;

        private readonly string processName = MessageResources.avp(12792);

        public int ProcessId => Id;

        public string ProcessName => processName;

        /// <summary>
        /// Runs the process.
        /// </summary>
        /// <param name="imageProcessEntity">The image process entity.</param>
        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            // The work runs on the thread pool. A null result from the lambda means the image is
            // passed on unchanged.
            int[] newImageData = await Task.Run(async () =>
            {
                double blackPointAdjustment = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.AutoClipStretchBlackPointAdjustment.Id);
                double midPointPower = (double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.AutoClipStretchMidPointAdjustment.Id);
                double? suspendTargetBackgroundBrightness = (double?)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.AutoClipStretchSuspendTarget.Id);
                bool autoClipStretchWithExpTimeLimit = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.AutoClipStretchWithExpTimeLimit.Id);
                bool activeImageAreaApplyCircularMask = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ActiveImageAreaApplyCircularMask.Id);
                int activeImageAreaCircularMaskCentreX = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ActiveImageAreaCircularMaskCentreX.Id);
                int activeImageAreaCircularMaskCentreY = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ActiveImageAreaCircularMaskCentreY.Id);
                int activeImageAreaCircularMaskRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ActiveImageAreaCircularMaskRadius.Id);

                // The exposure-limit rule applies only when the option is on and the flag is
                // known. With a null flag, the frame falls through to the suspend-target path.
                if ((autoClipStretchWithExpTimeLimit) && (imageProcessEntity.OriginalImageEntity.HasReachedMaxExposureTime != null))
                {
                    if (imageProcessEntity.OriginalImageEntity.HasReachedMaxExposureTime == true)
                    {
                        // A frame that hit the exposure limit is always stretched. Null is passed
                        // for the suspend target, so the background brightness check is skipped.
                        return await ComputeClipHistogramAsync(imageProcessEntity.OriginalImageEntity, blackPointAdjustment, midPointPower, null, activeImageAreaApplyCircularMask, activeImageAreaCircularMaskCentreX, activeImageAreaCircularMaskCentreY, activeImageAreaCircularMaskRadius, useMultiCoreProcessing, maxDegreeOfPrallelism);
                    }

                    // The exposure-limit option is on but the limit was not reached, so the frame
                    // is not stretched.
                    return null;
                }
                else
                {
                    return await ComputeClipHistogramAsync(imageProcessEntity.OriginalImageEntity, blackPointAdjustment, midPointPower, suspendTargetBackgroundBrightness, activeImageAreaApplyCircularMask, activeImageAreaCircularMaskCentreX, activeImageAreaCircularMaskCentreY, activeImageAreaCircularMaskRadius, useMultiCoreProcessing, maxDegreeOfPrallelism);
                }
            });

            if (newImageData != null)
            {
                // Only stretched data is wrapped in a cloned entity.
                imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(newImageData), null, null);
            }
            else
            {
                // The unchanged case hands on the original entity itself rather than a copy.
                imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity, null, null);
            }
        }

        internal async Task<int[]> ComputeClipHistogramAsync(ImageEntity imageEntity, double blackPointAdjustment, double midPointPower, double? suspendTargetBackgroundBrightness, bool activeImageAreaApplyCircularMask, int activeImageAreaCircularMaskCentreX, int activeImageAreaCircularMaskCentreY, int activeImageAreaCircularMaskRadius, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            // Brightness fractions below are bin index divided by 8, so each bin spans 0.125 of
            // the range.
            int histBins = 8;
            int[] histogram = await imageEntity.GetHistogram(histBins, false, 100);

            // The suspend check runs before TargetBrightness zeroes the end bins of this same
            // array, so it still sees the darkest and brightest bins.
            if (suspendTargetBackgroundBrightness != null)
            {
                int max1 = 0;
                int max1b = 0;

                // Strict greater-than keeps the first (darkest) bin among equal peaks.
                for (int i = 0; i < histogram.Length; i++)
                {
                    int k = histogram[i];
                    if (k > max1b)
                    {
                        max1b = k;
                        max1 = i;
                    }
                }

                // Worked example: peak in bin 3 gives 3/8 = 0.375. With a target of 0.3 the frame
                // is skipped, and with 0.4 it is stretched.
                if ((double)max1 / histogram.Length > (double)suspendTargetBackgroundBrightness)
                {
                    return null;
                }
            }

            HistogramClip histogramClip = new HistogramClip();
            NonLinearStretch nonLinearStretch = new NonLinearStretch();

            // A null from TargetBrightness stays null after the addition, because lifted double?
            // arithmetic propagates null.
            double? adjustedBlackPoint = TargetBrightness(histogram, 5) + blackPointAdjustment;
            // May return a null value if overexposed and rejected. Display unadjusted image if this is the case

            double? blackpointDouble = adjustedBlackPoint;

            if (blackpointDouble == null)
            {
                // Returns the input's own array, which RunProcess then wraps in a clone.
                return imageEntity.ImageData;
            }

            double blackpointDouble2 = 0.0;
            // A negative adjustment can push the clip point below zero, so it is floored at 0.0.
            if (blackpointDouble < blackpointDouble2)
                blackpointDouble = 0.0;

            int[] imageWithBlackpointClip = histogramClip.StretchHistogram(imageEntity, (double)blackpointDouble, 1.0, 1.0);

            ImageEntity newimage = imageEntity.CloneWithNewImageData(imageWithBlackpointClip);

            // The histogram is rebuilt because clipping shifts every brightness, and the midpoint
            // must reflect the clipped image.
            int[] newHistogram = await newimage.GetHistogram(histBins, false, 100);
            double midDouble = MidTargetBrightness(newHistogram, 0.05);

            // The cap is applied before midPointPower is added, so the adjustment can still take
            // the final value past 0.5.
            if (midDouble > 0.5)
                midDouble = 0.5;

            midDouble += midPointPower;

            int[] im1 = useMultiCoreProcessing ? nonLinearStretch.StretchImageDataParallel(newimage, midDouble, maxDegreeOfPrallelism) : nonLinearStretch.StretchImageData(newimage, midDouble);

            return im1;
        }

        /// <summary>
        /// Targets the brightness.
        /// </summary>
        /// <param name="histogram">The histogram.</param>
        /// <param name="threshold">The treshold in %.</param>
        private double? TargetBrightness(int[] histogram, int threshold)
        {
            // Zeroing the first and last bins keeps the darkest and brightest bins from being
            // chosen as the peak; it is done on a copy, so the image's cached histogram stays whole.
            histogram = (int[])histogram.Clone();
            int histLength = histogram.Length;

            histogram[0] = 0;
            histogram[histLength - 1] = 0;

            int max1 = 0;
            int max1b = 0;

            for (int i = 0; i < histLength; i++)
            {
                int k = histogram[i];
                if (k > max1b)
                {
                    max1b = k;
                    max1 = i;
                }
            }

            // With 8 bins this rejects peaks in bins 5 and 6, since bin 7 was just zeroed.
            if (max1 > histLength / 2)
            {
                return null; // reject any images with histogram peak in the upper half. This should prevent overexposure
            }

            int risingMax = 0;
            int risingMaxAt = 0;
            int dropAt = 0;

            // Walks up from the dark end while counts rise. It stops at the first bin that falls
            // more than threshold percent of the peak count below the highest count seen so far.
            for (int k = 0; k < histLength; k++)
            {
                int value = histogram[k];
                if (value > risingMax)
                {
                    risingMax = value;
                    risingMaxAt = k;
                }
                else if ((double)(risingMax - value) / max1b * 100 > threshold)
                {
                    dropAt = k;
                    break;
                }
            }

            // No usable dip lies before the main peak, so the clip sits just below the peak.
            // Example: peak in bin 2 gives 2/8 - 0.005 = 0.245, and peak in bin 0 floors at 0.0.
            if (dropAt >= max1 || risingMaxAt >= max1)
            {
                double bp = (double)max1 / histLength - 0.005;
                return bp >= 0 ? bp : 0.0;
            }

            int minValue = Int32.MaxValue;
            int minAt = risingMaxAt;

            // Example: bins [0,50,20,100,60,10,5,0] give peak 3 and rising max 50 at bin 1. Bin 2
            // drops (50-20)/100*100 = 30% > 5%. The minimum over bins 1..2 is bin 2, so the result
            // is 2/8 = 0.25.
            for (int k = risingMaxAt; k < max1; k++)
            {
                int value = histogram[k];
                if (value < minValue)
                {
                    minValue = value;
                    minAt = k;
                }
            }

            return (double)minAt / histLength;
        }

        /// <summary>
        /// Determines the brightness of the last bin in the lower half that exceeds the given fraction of the histogram peak.
        /// </summary>
        /// <param name="histogram">The histogram.</param>
        /// <param name="fraction">The fraction of the histogram peak.</param>
        private double MidTargetBrightness(int[] histogram, double fraction)
        {
            // As in TargetBrightness, the bins are zeroed on a copy.
            histogram = (int[])histogram.Clone();
            int histLength = histogram.Length;

            histogram[0] = 0;
            histogram[histLength - 1] = 0;

            int hmax = histogram.Max();
            double brightness = 0.0;

            // Only bins 1 up to half the length minus one are scanned, which is bins 1..3 for 8
            // bins. The last qualifying bin wins because later matches overwrite brightness.
            for (int k = 1; k < histLength / 2; k++)
            {
                if (histogram[k] > hmax * fraction)
                {
                    brightness = (double)k / histLength;
                }
            }

            // Example: bin 3 is the last above 5% of the peak, giving 3/8 + 0.03 = 0.405. If no
            // bin qualifies, including an all-zero histogram, the result is 0.03.
            return brightness + 0.03;
        }
    }
}
