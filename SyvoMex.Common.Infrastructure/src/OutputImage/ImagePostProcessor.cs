/*
 * Turns interleaved R,G,B pixel values at a higher bit depth into an 8-bit RGB byte buffer. It
 * applies, in order, a black/white clip, per-channel gains, an optional midtone stretch, a
 * saturation change and optional mirroring. PostProcessImage picks the clip point and gains from
 * the supplied histograms. It then builds a stretch lookup table from a combined histogram pushed
 * through the same clip and gains. WhiteBalanceImageData applies everything per pixel and fills
 * 256-bin output histograms. The midpoint found by the automatic stretch is kept in an instance
 * field and tried first on the next call.
 */
using ImageMagick;
using ImageMagick.Colors;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoMex.Common.Infrastructure.OutputImage
{
    public class ImagePostProcessor
    {
        /// <summary>
        /// Selects Parallel.For over the pixels instead of a sequential loop in
        /// WhiteBalanceImageData; maxDegreeOfParallelism caps the workers in that case.
        /// </summary>
        private bool useMultiCoreProcessing;
        private int maxDegreeOfParallelism;
        /// <summary>
        /// Midpoint last chosen by the automatic stretch; it is tried first on the next call and is
        /// the reference for AutoStretchMaxMidpointChange. 0.5 is neutral, because
        /// ComputeHistogramStretch maps every level to itself at midpoint 0.5.
        /// </summary>
        private double lastStretchMidpoint = 0.5;

        public ImagePostProcessor(bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            this.useMultiCoreProcessing = useMultiCoreProcessing;
            this.maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        /// <summary>
        /// Returns the processed 8-bit buffer and, through the out parameters, its luminance/R/G/B
        /// histograms and a text summary of the chosen factors. imageData holds interleaved R,G,B
        /// values at bitsPerPixel depth, while the input histograms may use a lower depth taken
        /// from their bin count; histogramNumberOfPixel is the pixel count they describe.
        /// </summary>
        public byte[] PostProcessImage(int[] imageData, long[] lumHisto, long[] rHisto, long[] gHisto, long[] bHisto, int bitsPerPixel, PostProcessingSettings postProcessingSettings, byte[] rawImageBuffer, int rawImageStartIndex, int rawImageDataLength, int histogramNumberOfPixel, out Tuple<int[], int[], int[], int[]> lrgbHistogram, out string logString)
        {
            double blackClipPointPercent = 0;
            int maxPixelValue = (int)(Math.Pow(2, bitsPerPixel) - 1);
            // Histogram depth is log2 of the bin count; pixel values are shifted down by the
            // difference between the two depths before the stretch table is looked up.
            int bitsPerPixelHisto = (int)Math.Log(rHisto.Length, 2);

            // With no ClipParameter the black point stays 0, so no black clip is applied.
            if (postProcessingSettings.ClipParameter != null)
            {
                if (postProcessingSettings.IsFixedClip)
                {
                    blackClipPointPercent = postProcessingSettings.ClipParameter.Value;
                }
                else
                {
                    // In auto mode ClipParameter is an offset added to the detected dark point;
                    // the 5 is the percent drop that ends the first histogram peak.
                    blackClipPointPercent = GetDarkClipPointFirstPeak(lumHisto, 5, postProcessingSettings.ClipParameter, postProcessingSettings.AutoClipMaxPercent); 
                }
            }
            double factorR = 1;
            double factorG = 1;
            double factorB = 1;

            int?[] totalHistoForStretch = null;
            string stretchLog = string.Empty;

            // Manual channel modifiers are percentages: RedValue 10 gives 1.1, and -20 gives 0.8.
            double factorFromModifierRed = 1 + postProcessingSettings.RedValue / 100d;
            double factorFromModifierGreen = 1 + postProcessingSettings.GreenValue / 100d;
            double factorFromModifierBlue = 1 + postProcessingSettings.BlueValue / 100d;

            if (postProcessingSettings.AutoWhiteBalance)
            {
                var medianAndMeanR = GetMedianAndMean(rHisto, histogramNumberOfPixel);
                var medianAndMeanG = GetMedianAndMean(gHisto, histogramNumberOfPixel);
                var medianAndMeanB = GetMedianAndMean(bHisto, histogramNumberOfPixel);

                // Gains are derived only when every channel mean is at least 1; otherwise all
                // three factors stay 1 and the manual modifiers are not applied either. An empty
                // histogram gives a NaN mean, which also fails this test.
                if (medianAndMeanR.Item2 >= 1 && medianAndMeanG.Item2 >= 1 && medianAndMeanB.Item2 >= 1)
                {
                    double max = Math.Max(Math.Max(medianAndMeanR.Item2, medianAndMeanG.Item2), medianAndMeanB.Item2);
                    double min = Math.Min(Math.Min(medianAndMeanR.Item2, medianAndMeanG.Item2), medianAndMeanB.Item2);
                    // The common target mean lies the given percent of the way from the darkest to
                    // the brightest channel mean. Example: means R=100, G=150, B=200 at 50 percent
                    // give 150, so factorR=1.5, factorG=1, factorB=0.75 before the modifiers.
                    double adjustMean = min + (max - min) * (postProcessingSettings.AutoWhiteBalanceAdjustmentPointPercent / 100d);

                    factorR = (adjustMean / (medianAndMeanR.Item2 < 1 ? 1 : medianAndMeanR.Item2)) * factorFromModifierRed;
                    factorG = (adjustMean / (medianAndMeanG.Item2 < 1 ? 1 : medianAndMeanG.Item2)) * factorFromModifierGreen;
                    factorB = (adjustMean / (medianAndMeanB.Item2 < 1 ? 1 : medianAndMeanB.Item2)) * factorFromModifierBlue;
                }
            }
            else
            {
                factorR = factorFromModifierRed;
                factorG = factorFromModifierGreen;
                factorB = factorFromModifierBlue;
            }

            // Without a StretchParameter no lookup table is built and pixels pass through
            // unstretched. In fixed mode the parameter is the midpoint itself; otherwise it is the
            // desired mean of the combined histogram as a fraction of full scale.
            if (postProcessingSettings.StretchParameter != null)
            {
                if (postProcessingSettings.IsFixedStretch)
                {
                    totalHistoForStretch = PreBuildTotalHistogramForFixedMidPoint(rHisto, gHisto, bHisto, factorR, factorG, factorB, postProcessingSettings.StretchParameter.Value, blackClipPointPercent, postProcessingSettings.WhitePoint);
                }
                else
                {
                    totalHistoForStretch = PreBuildTotalHistogramForTarget(rHisto, gHisto, bHisto, factorR, factorG, factorB, histogramNumberOfPixel, postProcessingSettings.StretchParameter.Value, postProcessingSettings.MaxStretchChangePercent, blackClipPointPercent, postProcessingSettings.WhitePoint, postProcessingSettings.AllowNegativeStretch, postProcessingSettings.AutoStretchTolerancePercent, postProcessingSettings.AutoStretchMaxMidpointChange, out stretchLog);
                }
            }

            logString = string.Format("Factor Red: {0}; Factor Green: {1}; FactorBlue: {2}; Clip Parameter: {3}; Is Fixed Clip: {4}; Clip Point: {5}; Stretch Parameter: {6}; Is Fixed Stretch: {7}; ", factorR, factorG, factorB, postProcessingSettings.ClipParameter, postProcessingSettings.IsFixedClip, blackClipPointPercent, postProcessingSettings.StretchParameter, postProcessingSettings.IsFixedStretch) + stretchLog;

            // Zero constants mean GetWhiteBalancedValue adds no offset after the gain.
            return WhiteBalanceImageData(imageData, maxPixelValue, factorR, factorG, factorB, 0, 0, 0, totalHistoForStretch, blackClipPointPercent, postProcessingSettings.WhitePoint, bitsPerPixel, bitsPerPixelHisto, rawImageBuffer, rawImageStartIndex, rawImageDataLength, postProcessingSettings.OutputImageSaturationChange, postProcessingSettings.MirrorHorizontal, postProcessingSettings.MirrorVertical, postProcessingSettings.ImageStride, out lrgbHistogram);
        }

        /// <summary>
        /// Searches for the stretch midpoint that brings the mean of the combined, clipped and
        /// gain-adjusted R+G+B histogram to target, a fraction of full scale, and returns the
        /// lookup table for it. Returns null when darkening is not allowed and the image is already
        /// at or above the target. Reads and updates lastStretchMidpoint, so results depend on the
        /// order of calls.
        /// </summary>
        private int?[] PreBuildTotalHistogramForTarget(long[] rHisto, long[] gHisto, long[] bHisto, double factorRed, double factorGreen, double factorBlue, int histogramNumberOfPixel, double target, int maxMedianChangePercent, double clipPoint, double whitePoint, bool allowNegativeStretch, int autoStretchTolerancePercent, double? maxMidpointChange, out string logString)
        {
            long[] totalHistogram = new long[rHisto.Length];
            // Highest bin index, used to turn histogram means into 0..1 fractions.
            int adjustmentForMaxPixelValue = rHisto.Length - 1;
            logString = string.Empty;

            AddTotalHistogramValues(totalHistogram, rHisto, factorRed, clipPoint, whitePoint);
            AddTotalHistogramValues(totalHistogram, gHisto, factorGreen, clipPoint, whitePoint);
            AddTotalHistogramValues(totalHistogram, bHisto, factorBlue, clipPoint, whitePoint);

            // The combined histogram holds three entries per pixel, hence the tripled pixel count.
            var clipAdjustedTotalMedianMean = GetMedianAndMean(totalHistogram, histogramNumberOfPixel * 3);
            var originalNormalizedTotalMean = clipAdjustedTotalMedianMean.Item2 / adjustmentForMaxPixelValue;
            logString += "Ori. Mean: " + originalNormalizedTotalMean.ToString() + "; ";

            // The target may exceed the current mean by at most MaxStretchChangePercent points: a
            // mean of 0.10 with 15 percent caps a target of 0.40 at 0.25.
            var maxMedianChanged = originalNormalizedTotalMean + (maxMedianChangePercent / 100d);
            target = target <= maxMedianChanged ? target : maxMedianChanged;
            // Positive when the image must be brightened; measured in histogram levels.
            var changeMean = (int)((target * adjustmentForMaxPixelValue) - clipAdjustedTotalMedianMean.Item2);
            if (!allowNegativeStretch && changeMean <= 0)
            {
                return null;
            }

            // The previous midpoint is tried first; if its mean lies within the tolerance, a
            // percent of the target, it is reused without a search and lastStretchMidpoint is left
            // as is.
            var stretched = ComputeHistogramStretch(totalHistogram, lastStretchMidpoint);
            var stretchedNormalizedTotalMean = stretched.Item2 / adjustmentForMaxPixelValue;
            var tolerance = target * autoStretchTolerancePercent / 100d;
            if (Math.Abs(target - stretchedNormalizedTotalMean) < tolerance)
            {
                logString += "Calc. Mean: " + stretchedNormalizedTotalMean.ToString() + "; Calc. Midpoint: " + lastStretchMidpoint.ToString() + "; "; 
                return stretched.Item3;
            }

            // Bisection from 0.5 with steps of 0.25, 0.125 and so on. Direction -1 lowers the
            // midpoint, which brightens, and is chosen whenever the mean is still below the
            // target. Example: starting below target, the first try is 0.25, then 0.125 or 0.375.
            int direction = changeMean >= 0 ? -1 : 1;
            int maxSteps = 25;
            int runCount = 0;
            double midPoint = 0.5;
            double midPointChange = midPoint / 2;
            bool isOptimalMidPointFound = false;
            do
            {
                midPoint = midPoint + (midPointChange * direction);
                stretched = ComputeHistogramStretch(totalHistogram, midPoint);
                var stretchedTotalMean = stretched.Item2 / adjustmentForMaxPixelValue;

                var remainingDistanceToTarget = target - stretchedTotalMean;

                direction = (remainingDistanceToTarget >= 0) ? -1 : 1;
                midPointChange = midPointChange / 2;

                logString += "Calc. Mean: " + stretchedTotalMean.ToString() + "; Calc. Midpoint: " + midPoint.ToString() + "; ";

                // Stops once within 0.01 of the target, or when the midpoint is already under
                // 0.005 and would have to fall further to brighten more. After 25 tries the last
                // midpoint is used anyway.
                if (Math.Abs(remainingDistanceToTarget) < 0.01 || (midPoint < 0.005 && direction == -1))
                {
                    isOptimalMidPointFound = true;
                    break;
                }
                runCount++;
            } while (runCount < maxSteps);

            if (!isOptimalMidPointFound)
            {
                logString += string.Format("Target not reached after {0} steps; ", maxSteps);
            }

            // When AutoStretchMaxMidpointChange is set, the midpoint may move at most that far
            // from the previous call's midpoint. Example: previous 0.5, found 0.2, limit 0.1 gives
            // 0.4, and the table is rebuilt for it.
            if (maxMidpointChange != null && Math.Abs(lastStretchMidpoint - midPoint) > maxMidpointChange)
            {
                double restrictedMidpoint;
                if (lastStretchMidpoint < midPoint)
                {
                    restrictedMidpoint = lastStretchMidpoint + maxMidpointChange.Value;
                }
                else
                {
                    restrictedMidpoint = lastStretchMidpoint - maxMidpointChange.Value;
                }
                stretched = ComputeHistogramStretch(totalHistogram, restrictedMidpoint);
                logString += string.Format("Stretch restricted by max midpoint change setting. Midpoint should have been {0} but was restricted to {1}; ", midPoint, restrictedMidpoint);
                midPoint = restrictedMidpoint;
            }
            // Stored for the next call, including a restricted value.
            lastStretchMidpoint = midPoint;

            return stretched.Item3;
        }

        /// <summary>
        /// Builds the lookup table for a fixed midpoint from the same combined, clipped and
        /// gain-adjusted histogram the automatic path uses, so table indexes match the per-pixel
        /// values in WhiteBalancePixel.
        /// </summary>
        private int?[] PreBuildTotalHistogramForFixedMidPoint(long[] rHisto, long[] gHisto, long[] bHisto, double factorRed, double factorGreen, double factorBlue, double midPoint, double clipPoint, double whitePoint)
        {
            long[] totalHistogram = new long[rHisto.Length];
            AddTotalHistogramValues(totalHistogram, rHisto, factorRed, clipPoint, whitePoint);
            AddTotalHistogramValues(totalHistogram, gHisto, factorGreen, clipPoint, whitePoint);
            AddTotalHistogramValues(totalHistogram, bHisto, factorBlue, clipPoint, whitePoint);

            var stretched = ComputeHistogramStretch(totalHistogram, midPoint);

            return stretched.Item3;
        }

        /// <summary>
        /// Moves every bin of toAdd to the bin its level lands in after the clip and channel gain,
        /// and adds its count there; levels are at the histogram's own depth. Bins pushed past
        /// either end pile up at 0 or at the last bin.
        /// </summary>
        private void AddTotalHistogramValues(long[] histogram, long[] toAdd, double factor, double clipPoint, double whitePoint)
        {
            int maxPixelValue = histogram.Length - 1;
            // Scale that stretches the kept range from clipPoint to whitePoint to full scale: clip
            // 0.1 with white point 1 gives 1/0.9, about 1.11.
            double clipFactor = 1 / (1 - clipPoint - (1 - whitePoint));

            for (int i = 0; i < toAdd.Length; i++)
            {
                int whiteBalancedValue = GetWhiteBalancedValue(i, maxPixelValue, factor, 0, clipPoint, clipFactor);
                histogram[whiteBalancedValue] += toAdd[i];
            }
        }

        /// <summary>
        /// Runs WhiteBalancePixel over the pixels from rawImageStartIndex to rawImageStartIndex +
        /// rawImageDataLength. Returns a buffer of imageData's length in which only that span is
        /// written. The four 256-bin histograms are shared by all pixels and count the final 8-bit
        /// values.
        /// </summary>
        private byte[] WhiteBalanceImageData(int[] imageData, int maxValue, double factorRed, double factorGreen, double factorBlue, int constantR, int constantG, int constantB, int?[] stretchValues, double clipPoint, double whitePoint, int bitsPerPixel, int bitsPerPixelHisto, byte[] rawImageBuffer, int rawImageStartIndex, int rawImageDataLength, double saturationChange, bool mirrorHorizontal, bool mirrorVertical, int stride, out Tuple<int[], int[], int[], int[]> lrgbHistogram)
        {
            double clipFactor = 1 / (1 - clipPoint - (1 - whitePoint));
            byte[] imageBuffer = new byte[imageData.Length];
            int[] rHisto = new int[256];
            int[] gHisto = new int[256];
            int[] bHisto = new int[256];
            int[] lHisto = new int[256];
            // stride is bytes per row, so this is the row count used for vertical mirroring.
            int rawImageHeight = rawImageDataLength / stride;

            if (useMultiCoreProcessing)
            {
                // The loop variable is a pixel number; times 3 it gives the index of the pixel's
                // red value. Histogram counts use Interlocked, so concurrent pixels do not lose
                // increments.
                Parallel.For(rawImageStartIndex / 3, (rawImageStartIndex + rawImageDataLength) / 3, new ParallelOptions { MaxDegreeOfParallelism = this.maxDegreeOfParallelism }, i =>
                {
                    int index = i * 3;
                    WhiteBalancePixel(imageData, maxValue, factorRed, factorGreen, factorBlue, constantR, constantG, constantB, stretchValues, clipPoint, bitsPerPixel, bitsPerPixelHisto, rawImageBuffer, rawImageStartIndex, saturationChange, mirrorHorizontal, mirrorVertical, stride, index, clipFactor, rawImageHeight, imageBuffer, rHisto, gHisto, bHisto, lHisto);
                });
            }
            else
            {
                // Same pixel span, stepping one RGB triple at a time.
                for (int index = rawImageStartIndex; index < rawImageStartIndex + rawImageDataLength - 2; index = index + 3)
                {
                    WhiteBalancePixel(imageData, maxValue, factorRed, factorGreen, factorBlue, constantR, constantG, constantB, stretchValues, clipPoint, bitsPerPixel, bitsPerPixelHisto, rawImageBuffer, rawImageStartIndex, saturationChange, mirrorHorizontal, mirrorVertical, stride, index, clipFactor, rawImageHeight, imageBuffer, rHisto, gHisto, bHisto, lHisto);
                }
            }

            lrgbHistogram = new Tuple<int[], int[], int[], int[]>(lHisto, rHisto, gHisto, bHisto);
            return imageBuffer;
        }

        /// <summary>
        /// Processes one RGB triple at index. It applies clip and gain at full depth, shifts to
        /// histogram depth and looks up the stretch table. It then shifts to 8 bits, adjusts
        /// saturation, writes at the possibly mirrored position and counts the result in the
        /// histograms.
        /// </summary>
        private void WhiteBalancePixel(int[] imageData, int maxValue, double factorRed, double factorGreen, double factorBlue, int constantR, int constantG, int constantB, int?[] stretchValues, double clipPoint, int bitsPerPixel, int bitsPerPixelHisto, byte[] rawImageBuffer, int rawImageStartIndex, double saturationChange, bool mirrorHorizontal, bool mirrorVertical, int stride, int index, double clipFactor, int rawImageHeight, byte[] imageBuffer, int[] rHisto, int[] gHisto, int[] bHisto, int[] lHisto)
        {
            int baseImageIndex = index - rawImageStartIndex;
            // Example: 16-bit data with 12-bit histograms drops 4 bits, so values fit the stretch
            // table built from those histograms.
            int bitsPerPixelToRemove = bitsPerPixel - bitsPerPixelHisto;

            int r = GetWhiteBalancedValue(imageData[index], maxValue, factorRed, constantR, clipPoint, clipFactor) >> bitsPerPixelToRemove;
            int g = GetWhiteBalancedValue(imageData[index + 1], maxValue, factorGreen, constantG, clipPoint, clipFactor) >> bitsPerPixelToRemove;
            int b = GetWhiteBalancedValue(imageData[index + 2], maxValue, factorBlue, constantB, clipPoint, clipFactor) >> bitsPerPixelToRemove;

            if (stretchValues != null)
            {
                r = (int)stretchValues[r];
                g = (int)stretchValues[g];
                b = (int)stretchValues[b];
            }

            // From histogram depth down to 8 bits: 12-bit histograms drop 4 more bits.
            int bitsPerPixelToRemoveHisto = bitsPerPixelHisto - 8;

            byte rNew = (byte)(r >> bitsPerPixelToRemoveHisto);
            byte gNew = (byte)(g >> bitsPerPixelToRemoveHisto);
            byte bNew = (byte)(b >> bitsPerPixelToRemoveHisto);

            // Saturation is scaled in HSV through ImageMagick: +20 multiplies it by 1.2, and -100
            // removes it.
            if (saturationChange != 0)
            {
                var hsv = ColorHSV.FromMagickColor(new MagickColor(rNew, gNew, bNew));
                hsv.Saturation = hsv.Saturation * (1 + (saturationChange / 100d));
                var reconverted = hsv.ToMagickColor();

                rNew = reconverted.R;
                gNew = reconverted.G;
                bNew = reconverted.B;
            }

            // Mirroring moves only the destination; the source values come from the unmirrored
            // index.
            if (mirrorHorizontal | mirrorVertical)
            {
                baseImageIndex = GetMirroredIndex(baseImageIndex, stride, rawImageHeight, mirrorHorizontal, mirrorVertical);
            }
            // The output buffer is written at the absolute index, while rawImageBuffer, when
            // supplied, is written at the offset relative to rawImageStartIndex.
            int outputImageBaseIndex = baseImageIndex + rawImageStartIndex;
            imageBuffer[outputImageBaseIndex] = rNew;
            imageBuffer[outputImageBaseIndex + 1] = gNew;
            imageBuffer[outputImageBaseIndex + 2] = bNew;

            Interlocked.Increment(ref rHisto[rNew]);
            Interlocked.Increment(ref gHisto[gNew]);
            Interlocked.Increment(ref bHisto[bNew]);

            if (rawImageBuffer != null)
            {
                rawImageBuffer[baseImageIndex] = rNew;
                rawImageBuffer[baseImageIndex + 1] = gNew;
                rawImageBuffer[baseImageIndex + 2] = bNew;
            }

            // The luminance bin weights green three, red two and blue one, out of six, so the
            // result stays within 0..255.
            Interlocked.Increment(ref lHisto[(rNew + rNew + bNew + gNew + gNew + gNew) / 6]);
        }

        /// <summary>
        /// imageWidth is a row length in bytes with three bytes per pixel. Example: width 30 (10
        /// pixels) puts index 33 at row 1, pixel 1; horizontal mirroring moves it to pixel 8, index
        /// 54.
        /// </summary>
        private int GetMirroredIndex(int index, int imageWidth, int imageHeight, bool mirrorHorizontal, bool mirrorVertical)
        {
            int currentRow = (int)Math.Truncate((double)index / imageWidth);
            int currentPosition = (index - (currentRow * imageWidth)) / 3;
            int newPosition;

            if (mirrorHorizontal & mirrorVertical)
            {
                int mirroredRow = imageHeight - 1 - currentRow;
                newPosition = (imageWidth / 3) - 1 - currentPosition;
                return mirroredRow * imageWidth + (newPosition * 3);
            }
            if (mirrorHorizontal)
            {
                newPosition = (imageWidth / 3) - 1 - currentPosition;
                return currentRow * imageWidth + (newPosition * 3);
            }
            if (mirrorVertical)
            {
                return (imageHeight - 1 - currentRow) * imageWidth + (currentPosition * 3);
            }
            return index;
        }

        /// <summary>
        /// Subtracts the black point, scales by clipFactor, truncates, applies the channel gain and
        /// constant, truncates again and clamps to 0..maxValue. Example: max 255, value 128, clip
        /// 0.1, clipFactor 1/0.9 and gain 1.2 give 102.5 × 1.11 = 113, then 135.
        /// </summary>
        private int GetWhiteBalancedValue(int value, int maxValue, double factor, int constant, double clipPoint, double clipFactor)
        {
            int whiteBalanced = (int)((int)((value - (clipPoint * maxValue)) * clipFactor) * factor + constant);
            whiteBalanced = whiteBalanced < 0 ? 0 : whiteBalanced;
            whiteBalanced = whiteBalanced > maxValue ? maxValue : whiteBalanced;
            return whiteBalanced;
        }

        /// <summary>
        /// The median is the first bin at which the running count exceeds half of totalNumberPixel,
        /// falling back to the last bin. The mean is divided by the histogram's own total, so it is
        /// NaN when every bin is empty.
        /// </summary>
        public Tuple<double, double> GetMedianAndMean(long[] sequence, long totalNumberPixel)
        {
            double totalSum = totalNumberPixel / 2d;
            long runSum = 0;
            int? medianIndex = null;
            double weightedMean = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                weightedMean += i * sequence[i];
                runSum += sequence[i];
                if (medianIndex == null)
                {
                    if (runSum > totalSum)
                    {
                        medianIndex = i;
                    }
                }
            }
            return new Tuple<double, double>(medianIndex ?? sequence.Length - 1, weightedMean / runSum);
        }

        /// <summary>
        /// Returns the first bin at which the running count exceeds percentileTotal, an absolute
        /// count rather than a fraction, or the last bin if it never does.
        /// </summary>
        public double Percentile(int[] sequence, double percentileTotal)
        {
            int runSum = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                runSum += sequence[i];
                if (runSum > percentileTotal)
                {
                    return i;
                }
            }
            return sequence.Length - 1;
        }

        /// <summary>
        /// Clips pixel values in place with the same black/white point mapping as
        /// GetWhiteBalancedValue, without gain, clamping to 0..pixelMaxValue.
        /// </summary>
        internal void ApplyHistogramClip(int[] imageData, int pixelMaxValue, double blackPointCutOff, double whitePointCutOff)
        {
            double factor = 1 / (1 - blackPointCutOff - (1 - whitePointCutOff));

            for (int i = 0; i < imageData.Length; i++)
            {
                int clipped = (int)((imageData[i] - (blackPointCutOff * pixelMaxValue)) * factor);
                clipped = clipped > pixelMaxValue ? pixelMaxValue : clipped;
                clipped = clipped < 0 ? 0 : clipped;

                imageData[i] = clipped;
            }
        }

        /// <summary>
        /// Applies y = (m-1)x / ((2m-1)x - m) to every level x in 0..1. Returns the stretched
        /// histogram's median and mean plus a lookup table from old to new level. The midpoint maps
        /// to half scale and full scale stays fixed: m = 0.25 sends x = 0.25 to 0.5, brightening,
        /// while m = 0.5 leaves levels unchanged.
        /// </summary>
        private Tuple<double, double, int?[]> ComputeHistogramStretch(long[] histogram, double midPoint)
        {
            long[] stretchedHistogram = new long[histogram.Length];
            int maxIndex = histogram.Length - 1;

            double c = (2 * midPoint) - 1;
            double factor = midPoint - 1;

            int?[] newValues = new int?[(int)maxIndex + 1];

            long count = 0;

            for (int i = 0; i < histogram.Length; i++)
            {
                double idx = i;
                var stretchedValue = newValues[(int)idx];
                int intVal;

                if (stretchedValue != null)
                {
                    intVal = stretchedValue.Value;
                }
                else
                {
                    double x = (double)idx / maxIndex;
                    double newFactor = (factor * x) / ((c * x) - midPoint) / x;

                    int newValue = (int)(idx * newFactor);
                    newValue = newValue > maxIndex ? maxIndex : newValue;
                    newValue = newValue < 0 ? 0 : newValue;

                    newValues[(int)idx] = newValue;
                    intVal = newValue;
                }

                // Counts of each old level are added to the bin of its new level, so the returned
                // mean reflects the image after the stretch.
                stretchedHistogram[intVal] += histogram[i];

                count += histogram[i];
            }

            var medianAndMean = GetMedianAndMean(stretchedHistogram, count);

            return new Tuple<double, double, int?[]>(medianAndMean.Item1, medianAndMean.Item2, newValues);
        }

        /// <summary>
        /// Finds a dark clip point as a fraction of full scale. The histogram is reduced to 256
        /// bins, the end of its first peak is located and adjustment is added, clamped between 0
        /// and maxClipValuePercent. Returns 0 when adjustment is null.
        /// </summary>
        private double GetDarkClipPointFirstPeak(long[] originalHistogram, int requiredDropPercent, double? adjustment, int maxClipValuePercent)
        {
            int reducedLevel = 8;
            int reducedMaxPixelValue = (int)Math.Pow(2, reducedLevel);
            int adjustmentForMaxPixelValue = reducedMaxPixelValue - 1;
            long[] condensedHistogram = new long[reducedMaxPixelValue];
            // The rate is log2 of the bin count minus 8; with 256 or fewer bins the histogram is
            // used as is.
            int reduceRate = (int)(Math.Log(originalHistogram.Length, 2) - reducedLevel);
            if (reduceRate > 0)
            {
                for (int i = 0; i < originalHistogram.Length; i++)
                {
                    int newI = i >> reduceRate;
                    condensedHistogram[newI] += originalHistogram[i];
                }
            }
            else
            {
                condensedHistogram = originalHistogram;
            }

            if (adjustment == null)
            {
                return 0;
            }

            long reducedMaxValue = 0;
            int reducedMaxIndex = 0;
            int? newReducedIndex = null;
            double maxClipPoint = maxClipValuePercent / 100d;

            for (int i = 0; i < reducedMaxPixelValue; i++)
            {
                long val = condensedHistogram[i];
                if (val > reducedMaxValue)
                {
                    reducedMaxValue = val;
                    reducedMaxIndex = i;
                }
            }

            // The allowed maximum shrinks when the tallest bin is bright: a peak at 0.625 halves
            // it, and above 0.75 no clipping is allowed.
            double maxAllowedClipPointForIndex = reducedMaxIndex / (double)adjustmentForMaxPixelValue;
            if (maxAllowedClipPointForIndex > 0.75)
            {
                maxClipPoint = 0;
            }
            else if (maxAllowedClipPointForIndex > 0.5)
            {
                maxClipPoint *= 1 - ((maxAllowedClipPointForIndex - 0.5) / 0.25);
            }

            long localMaxValue = 0;
            int localMaxIndex = 0;
            int maxPoint = 0;

            // Scans upward tracking the running maximum. The first bin that has fallen below it by
            // more than requiredDropPercent of the tallest bin marks the end of the first peak.
            for (int i = 0; i < reducedMaxPixelValue; i++)
            {
                long val = condensedHistogram[i];
                if (val > localMaxValue)
                {
                    localMaxValue = val;
                    localMaxIndex = i;
                }
                else
                {
                    if (((double)(localMaxValue - val) / reducedMaxValue) * 100 > requiredDropPercent)
                    {
                        maxPoint = i;
                        break;
                    }
                }
            }

            // If the first peak is the tallest one, including when no drop is found, the point is
            // set one percent of the range below it: a tallest bin of 40 gives 37.
            if (maxPoint >= reducedMaxIndex || localMaxIndex >= reducedMaxIndex)
            {
                int x = (int)(reducedMaxIndex - (0.01 * adjustmentForMaxPixelValue));
                newReducedIndex = x >= 0 ? x : 0;
            }
            else
            {
                newReducedIndex = maxPoint;
            }

            // Converts to a fraction and adds adjustment: bin 37 plus 0.02 gives about 0.165
            // before clamping.
            double pointFromAdjustment = (double)newReducedIndex.Value / adjustmentForMaxPixelValue;
            pointFromAdjustment += adjustment.Value;
            pointFromAdjustment = pointFromAdjustment > maxClipPoint ? maxClipPoint : pointFromAdjustment;
            pointFromAdjustment = pointFromAdjustment < 0 ? 0 : pointFromAdjustment;

            return pointFromAdjustment;
        }

        /// <summary>
        /// Returns a new histogram whose bins are moved by the black/white point mapping; counts
        /// landing past either end accumulate in the first or last bin.
        /// </summary>
        internal int[] ClipHistogram(int[] histogram, double blackPointCutOff, double whitePointCutOff)
        {
            int adjustmentForMaxPixelValue = histogram.Length - 1;

            double factor = 1 / (1 - blackPointCutOff - (1 - whitePointCutOff));

            int[] newHistogram = new int[histogram.Length];

            for (int i = 0; i < histogram.Length; i++)
            {
                int newI = (int)((i - (blackPointCutOff * adjustmentForMaxPixelValue)) * factor);
                newI = newI > adjustmentForMaxPixelValue ? adjustmentForMaxPixelValue : newI;
                newI = newI < 0 ? 0 : newI;
                newHistogram[newI] += histogram[i];
            }
            return newHistogram;
        }

        public static byte[] HistEq(byte[] buffer)
        {
            return buffer;
        }
    }
}
