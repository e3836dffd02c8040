/*
 * Tests ImagePostProcessor's fixed clip, fixed stretch, auto stretch, midpoint limiting, multicore
 * histograms and horizontal mirroring on synthetic 8-bit RGB buffers, then ImageEntity's histogram
 * and statistics with and without a mask. Every post-processing test goes through Run. Run builds
 * the four 256-bin histograms from the buffer, hands them with the data to PostProcessImage and
 * returns the output bytes together with the returned histograms and log. The statistics tests
 * build monochrome one-int-per-pixel images through Image. The mask test writes a temporary PNG
 * that its finally block deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.OutputImage;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// Output-image post processing (clip, stretch) and the image statistics, on synthetic data.
    /// </summary>
    public class OutputImageTests
    {
        /// <summary>
        /// Every post-processing buffer and the pixel count handed to PostProcessImage derive from
        /// this 64 x 32 size.
        /// </summary>
        private const int Width = 64;
        private const int Height = 32;

        // RGB buffer (3 ints per pixel, 8 bit) whose grey value cycles through 0..maxValue
        private static int[] GreyRamp(int maxValue)
        {
            // Three ints per pixel, interleaved red, green and blue.
            var data = new int[Width * Height * 3];
            for (var p = 0; p < Width * Height; p++)
            {
                // The value wraps at maxValue + 1. With maxValue 40 it runs 0..40 about fifty
                // times over the 2048 pixels, for a mean near 20 / 255, about 0.08.
                var v = p % (maxValue + 1);
                data[p * 3] = v;
                data[p * 3 + 1] = v;
                data[p * 3 + 2] = v;
            }
            return data;
        }

        /// <summary>
        /// Only clip, stretch, the midpoint limit and horizontal mirroring vary between tests.
        /// Every other positional argument is held fixed so each test isolates its own setting.
        /// </summary>
        private static PostProcessingSettings Settings(bool isFixedClip, double? clip, bool isFixedStretch, double? stretch, double? maxMidpointChange = null, bool mirrorHorizontal = false)
        {
            return new PostProcessingSettings(0, 0, 0, isFixedClip, clip, isFixedStretch, stretch, false, 50, 0, 100, Width * 3,
                mirrorHorizontal, false, 50, false, 2, maxMidpointChange);
        }

        private static byte[] Run(ImagePostProcessor processor, int[] data, PostProcessingSettings settings, out Tuple<int[], int[], int[], int[]> lrgb, out string log)
        {
            // There is one bin per 8-bit value, so any data value above 255 would index past the
            // array.
            var r = new long[256];
            var g = new long[256];
            var b = new long[256];
            var l = new long[256];
            for (var i = 0; i < data.Length; i += 3)
            {
                r[data[i]]++;
                g[data[i + 1]]++;
                b[data[i + 2]]++;
                // The luminance histogram is counted from the red channel, which equals the true
                // grey value only because every input here has equal channels or is judged on red
                // alone.
                l[data[i]]++;
            }
            // Bit depth 8, the whole buffer as the range and Width * Height as the pixel count.
            // The histograms PostProcessImage returns come back through lrgb, and its log comes
            // back through log.
            return processor.PostProcessImage(data, l, r, g, b, 8, settings, null, 0, data.Length, Width * Height, out lrgb, out log);
        }

        /// <summary>
        /// This is the mean of all output bytes scaled to 0..1, and it is what the auto-stretch
        /// tests compare against their target.
        /// </summary>
        private static double Mean(byte[] buffer) => buffer.Average(x => (double)x) / 255;

        [Fact]
        public void FixedClipMovesTheBlackPointAndRescales()
        {
            var data = new int[Width * Height * 3];
            data[0] = data[1] = data[2] = 50;     // below the clip point -> black
            data[3] = data[4] = data[5] = 128;    // (128 - 63.75) / 0.75 = 85.67
            data[6] = data[7] = data[8] = 255;    // stays white

            // Clip 0.25 puts the black point at 63.75. The middle pixel ends at 85 rather than 86,
            // so the rescaled value is truncated, not rounded.
            var output = Run(new ImagePostProcessor(false, 1), data, Settings(true, 0.25, true, null), out _, out _);

            Assert.Equal(0, output[0]);
            Assert.Equal(85, output[3]);
            // A one-step range allows for rounding at the white end of the rescale.
            Assert.InRange(output[6], 254, 255);
        }

        [Fact]
        public void FixedStretchMapsTheMidpointToHalfBrightness()
        {
            var data = new int[Width * Height * 3];
            data[0] = data[1] = data[2] = 64;     // 0.25 of full scale

            // A fixed midpoint of 0.25 should send 64 (0.251) to about half of 255. The untouched
            // zero pixel must stay black.
            var output = Run(new ImagePostProcessor(false, 1), data, Settings(true, 0, true, 0.25), out _, out _);

            Assert.InRange(output[0], 125, 130);
            Assert.Equal(0, output[3]);
        }

        [Fact]
        public void AutoStretchReachesTheTargetMean()
        {
            var data = GreyRamp(40);   // dark image, mean about 0.08

            // With isFixedStretch false, the stretch value 0.3 is the target mean, and the output
            // must land within 0.03 of it.
            var output = Run(new ImagePostProcessor(false, 1), data, Settings(true, 0, false, 0.3), out _, out _);

            Assert.InRange(Mean(output), 0.27, 0.33);
        }

        [Fact]
        public void AutoStretchMidpointChangeIsLimitedBetweenImages()
        {
            var data = GreyRamp(40);
            var processor = new ImagePostProcessor(false, 1);

            // A maximum midpoint change of 0.05 caps the first auto stretch, and the log says so
            // with "restricted".
            var first = Run(processor, data, Settings(true, 0, false, 0.3, 0.05), out _, out var log);
            Assert.Contains("restricted", log);
            // midpoint only moved from 0.5 to 0.45: far from the target
            Assert.True(Mean(first) < 0.2);

            // each further image may move the midpoint by 0.05 more, so the image brightens step by step
            var second = Run(processor, data, Settings(true, 0, false, 0.3, 0.05), out _, out _);
            // The same processor instance is reused, so it carries the previous midpoint into the
            // second run; a fresh processor would start over from 0.5.
            Assert.True(Mean(second) > Mean(first));
        }

        [Fact]
        public void MulticoreHistogramsCountEveryPixel()
        {
            var data = GreyRamp(255);

            // Eight parallel workers must still count each of the 2048 pixels exactly once in each
            // of the four returned histograms.
            Run(new ImagePostProcessor(true, 8), data, Settings(true, 0, true, null), out var lrgb, out _);

            Assert.Equal(Width * Height, lrgb.Item1.Sum());
            Assert.Equal(Width * Height, lrgb.Item2.Sum());
            Assert.Equal(Width * Height, lrgb.Item3.Sum());
            Assert.Equal(Width * Height, lrgb.Item4.Sum());
        }

        [Fact]
        public void HorizontalMirrorMovesTheFirstPixelToTheEndOfTheRow()
        {
            var data = new int[Width * Height * 3];
            // Only the red value of the first pixel is set. After mirroring it must sit in the red
            // byte of the last pixel of the first row.
            data[0] = 200;   // red, first pixel

            var output = Run(new ImagePostProcessor(false, 1), data, Settings(true, 0, true, null, null, true), out _, out _);

            Assert.Equal(200, output[(Width - 1) * 3]);
            Assert.Equal(0, output[0]);
        }

        private static ImageEntity Image(int[] data, int width, int height, ImageMaskEntity mask = null)
        {
            // A monochrome 8-bit entity with one int per pixel, optionally carrying a mask.
            return new ImageEntity(data, 8, width, height, 1, 1, "test", CameraSensorType.Monochrome, 1, false, null, null, null, null, null,
                "2024-01-01T00:00:00", "2024-01-01T00:00:00", 50, 10, null, null, null, null, imageMaskEntity: mask);
        }

        // 4 x 2 image: left half 10, 20, 30, 40; right half saturated
        private static int[] SmallImage() => new[] { 10, 20, 255, 255, 30, 40, 255, 255 };

        [Fact]
        public async Task HistogramAndStatisticsWithoutMask()
        {
            var image = Image(SmallImage(), 4, 2);

            var histogram = await image.GetHistogram(8, false);
            var statistics = await image.GetImageStatistics(8, false);

            // 8 pixels in all, 4 of them at 255. The mean is (100 + 1020) / 8 / 255, and 4
            // saturated of 8 gives 50 percent.
            Assert.Equal(8, histogram.Sum());
            Assert.Equal(4, histogram[255]);
            Assert.Equal(10 / 255d, statistics.NormalisedMin, 6);
            Assert.Equal(1, statistics.NormalisedMax, 6);
            Assert.Equal((10 + 20 + 30 + 40 + 4 * 255) / 8d / 255, statistics.NormalisedMean, 4);
            Assert.Equal(50, statistics.PixelSaturationLevelPercent, 6);

            // the mean of a multi-megapixel image keeps its precision
            var large = await Image(Enumerable.Repeat(201, 2000 * 2000).ToArray(), 2000, 2000).GetImageStatistics(8, false);
            // 4,000,000 pixels of 201 must still average to exactly 201 / 255 at four decimals.
            Assert.Equal(201 / 255d, large.NormalisedMean, 4);
        }

        [Fact]
        public async Task StatisticsFollowTheSaturationCutoff()
        {
            var image = Image(SmallImage(), 4, 2);

            // At 100 only the four pixels at 255 count, giving 50 percent. At 10 the cut-off drops
            // to 25, so 30, 40 and the four saturated pixels count: 6 of 8, or 75 percent.
            var full = await image.GetImageStatistics(8, false, 100);
            var lowCutoff = await image.GetImageStatistics(8, false, 10);   // cut-off 25: all but the 10 and 20 pixels

            Assert.Equal(50, full.PixelSaturationLevelPercent, 6);
            Assert.Equal(75, lowCutoff.PixelSaturationLevelPercent, 6);
        }

        [Fact]
        public async Task HistogramAndStatisticsWithMaskCountOnlyTheActiveArea()
        {
            // A unique name keeps concurrent runs from sharing the mask file.
            var maskFile = Path.Combine(Path.GetTempPath(), "syvomex-mask-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // white (active) left half, black right half
                using (var mask = new MagickImage(MagickColors.Black, 4, 2))
                {
                    using (var pixels = mask.GetPixels())
                    {
                        // The channel count is read from the image so that SetPixel receives one
                        // byte per channel.
                        var channels = (int)mask.ChannelCount;
                        for (var y = 0; y < 2; y++)
                        {
                            for (var x = 0; x < 2; x++)
                            {
                                // Only the two left columns turn white, which matches the left
                                // half of SmallImage: 10, 20, 30 and 40.
                                pixels.SetPixel(x, y, Enumerable.Repeat((byte)255, channels).ToArray());
                            }
                        }
                    }
                    mask.Write(maskFile, MagickFormat.Png24);
                }

                var maskEntity = new ImageMaskEntity(maskFile, 1000);
                var image = Image(SmallImage(), 4, 2, maskEntity);

                var masked = await image.GetHistogram(8, true);
                var statistics = await image.GetImageStatistics(8, true);
                var unmasked = await image.GetHistogram(8, false);

                // With the mask, only the four left pixels count, so nothing reaches 255, the
                // maximum is 40 and saturation is 0. Asking for no mask still counts all 8 pixels.
                Assert.Equal(4, masked.Sum());
                Assert.Equal(0, masked[255]);
                Assert.Equal(40 / 255d, statistics.NormalisedMax, 6);
                Assert.Equal(0, statistics.PixelSaturationLevelPercent, 6);
                Assert.Equal(8, unmasked.Sum());
            }
            finally
            {
                File.Delete(maskFile);
            }
        }
    }
}
