/*
 * Drives each image process of ImageProcessingService through RunImageProcess on tiny synthetic
 * images and checks the processed data or output parameters against hand-computed values. Run
 * wraps the process id, the image, an optional previous image and the parameter pairs into an
 * ImageProcessEntity and returns it after the run. Later tests cover a two-step chain,
 * DetectedLineFilter's rejection of repeating lines and airplane trails, ProcessingSession's end
 * of a night, ComposeDetectionImage's layout, and star trails and video built from PNG files in
 * temporary folders. Several tests also check that the caller's input image keeps its data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageMagick;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Modules.Processing.ImageProcesses;
using SyvoMex.Modules.Processing.Models;
using SyvoMex.Modules.Processing.Services;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// SyvoMex.Modules.Processing: the image processes on small synthetic images, a chain, bad-pixel maps, star trails
    /// and video (ffmpeg), each through ImageProcessingService.
    /// StarRemove and LineCrawler use System.Windows.Point (WPF), and BadPixelMapService implements
    /// an interface naming ImageSource (WPF), so those cannot run here. Of folder processing
    /// (ImageProcessingRunner, which needs a SettingsEntity) the rules that load without WPF run here:
    /// the rejection of detected lines, the session's end and the detection image's composition.
    /// </summary>
    public class ProcessingTests
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own service and event
        /// aggregator.
        /// </summary>
        private readonly ImageProcessingService service = new ImageProcessingService(new EventAggregator());

        /// <summary>
        /// Defaults are 8 bits, monochrome and one int per pixel. The utc string is used for both
        /// time fields, which is how the previous-image test sets the gap between frames.
        /// </summary>
        private static ImageEntity Image(int[] data, int width, int height, int bits = 8,
            CameraSensorType sensor = CameraSensorType.Monochrome, string utc = "2026-12-18T01:00:00", bool? maxExposureReached = null)
        {
            return new ImageEntity(data, bits, width, height, 1f, 1f, "test", sensor, 1.0, maxExposureReached, null, null, null, null, null,
                utc, utc, 0, 0, null, null, null, null);
        }

        /// <summary>
        /// Row-major layout: pixel (x, y) is at y * width + x.
        /// </summary>
        private static int[] Filled(int width, int height, Func<int, int, int> value)
        {
            var data = new int[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    data[y * width + x] = value(x, y);
            return data;
        }

        /// <summary>
        /// Each pair becomes a parameter entry keyed by the parameter type's id. The entity is
        /// returned so a test can read ProcessedImageEntity or OutputParameters from it.
        /// </summary>
        private async Task<ImageProcessEntity> Run(int processId, ImageEntity image, ImageEntity previous, params (ImageProcessingParameterType Parameter, object Value)[] parameters)
        {
            var entries = parameters.Select(p => new ImageProcessingParameterEntry(1, p.Parameter.Id, p.Value)).ToList();
            var entity = new ImageProcessEntity(processId, 1, entries, image, previous);
            await service.RunImageProcess(entity, false, 1);
            return entity;
        }

        private static object Output(ImageProcessEntity entity, ImageProcessingParameterType parameter)
        {
            // Single fails the test if the output parameter is missing or present twice.
            return entity.OutputParameters.Single(p => p.ImageProcessParameterId == parameter.Id).ImageProcessParameterValue;
        }

        [Fact]
        public async Task ClipAndStretchProcessesSpreadTheChosenBand()
        {
            // Normalised, the values are 0, 0.2, 0.4, 0.6, 0.8 and 0.98. With black 0.2, white 0.6
            // and reject 0.95, 0.4 maps to about 127, 0.8 saturates, and 0.98 is rejected to 0.
            var image = Image(new[] { 0, 51, 102, 153, 204, 250 }, 6, 1);
            var clip = await Run(HistogramClip.Id, image, null,
                (ImageProcessingParameters.HistogramClipBlackPoint, 0.2), (ImageProcessingParameters.HistogramClipWhitePoint, 0.6),
                (ImageProcessingParameters.HistogramClipRejectThreshold, 0.95));
            var clipped = clip.ProcessedImageEntity.ImageData;
            Assert.Equal(0, clipped[0]);
            Assert.InRange(clipped[2], 126, 128);   // 0.4 lies half way between 0.2 and 0.6
            Assert.Equal(255, clipped[4]);          // above the white point
            Assert.Equal(0, clipped[5]);            // above the reject threshold

            // 64 / 255 is about 0.251, so a midpoint of 0.25 should land near 128 while both ends
            // stay fixed.
            var stretch = await Run(NonLinearStretch.Id, Image(new[] { 0, 64, 255 }, 3, 1), null,
                (ImageProcessingParameters.HistogramStretchMidPoint, 0.25));
            Assert.Equal(0, stretch.ProcessedImageEntity.ImageData[0]);
            Assert.InRange(stretch.ProcessedImageEntity.ImageData[1], 124, 132);   // the midpoint 0.25 goes to one half
            Assert.Equal(255, stretch.ProcessedImageEntity.ImageData[2]);
        }

        [Fact]
        public async Task AutoClipStretchBrightensADarkImageUnlessTheExposureLimitWasNotReached()
        {
            // A dim 16-bit field of 3000..4999 with one pixel raised by 32768 at the centre,
            // giving the auto stretch a dark image to brighten.
            var data = Filled(32, 32, (x, y) => 3000 + (x * 7 + y * 3) % 2000 + (x == 16 && y == 16 ? 32768 : 0));
            (ImageProcessingParameterType, object)[] Parameters(bool withExposureLimit) => new (ImageProcessingParameterType, object)[]
            {
                (ImageProcessingParameters.AutoClipStretchBlackPointAdjustment, 0.0), (ImageProcessingParameters.AutoClipStretchMidPointAdjustment, 0.0),
                (ImageProcessingParameters.AutoClipStretchSuspendTarget, null), (ImageProcessingParameters.AutoClipStretchWithExpTimeLimit, withExposureLimit),
                (ImageProcessingParameters.ActiveImageAreaApplyCircularMask, false), (ImageProcessingParameters.ActiveImageAreaCircularMaskCentreX, 16),
                (ImageProcessingParameters.ActiveImageAreaCircularMaskCentreY, 16), (ImageProcessingParameters.ActiveImageAreaCircularMaskRadius, 16)
            };

            var image = Image(data, 32, 32, bits: 16, maxExposureReached: false);
            // The histogram is cloned so that a later change to the array the image hands out
            // would show up in the comparison.
            var histogramBefore = (int[])(await image.GetHistogram(3, false, 100)).Clone();
            // Without the exposure limit the image is stretched: the mean more than doubles and
            // the top exceeds 60000 of 65535.
            var stretched = await Run(AutoClipStretch.Id, image, null, Parameters(false));
            Assert.True(stretched.ProcessedImageEntity.ImageData.Average() > data.Average() * 2);
            Assert.True(stretched.ProcessedImageEntity.ImageData.Max() > 60000);
            Assert.Equal(histogramBefore, await image.GetHistogram(3, false, 100));   // the cached histogram stays whole

            // With the limit on and maxExposureReached false, the process hands back the very same
            // entity unchanged.
            var untouched = await Run(AutoClipStretch.Id, image, null, Parameters(true));
            Assert.Same(image, untouched.ProcessedImageEntity);
        }

        [Fact]
        public async Task DarkFrameSubtractionSubtractsAndClampsAtZero()
        {
            var dark = Image(new[] { 10, 10, 50, 10 }, 2, 2);
            // 100 - 10 = 90, 15 - 10 = 5, 20 - 50 clamps to 0, and 10 - 10 = 0.
            var result = await Run(DarkFrameSubtraction.Id, Image(new[] { 100, 15, 20, 10 }, 2, 2), null,
                (ImageProcessingParameters.DarkFrameImagePath, dark));
            Assert.Equal(new[] { 90, 5, 0, 0 }, result.ProcessedImageEntity.ImageData);
        }

        [Fact]
        public async Task GeometryProcessesMaskMirrorAndDownscale()
        {
            var data = Filled(8, 8, (x, y) => 100);
            // The corner (0, 0) lies about 5.7 pixels from the centre (4, 4), outside radius 3, so
            // it takes the fill value 7.
            var masked = await Run(CircularMask.Id, Image(data, 8, 8), null,
                (ImageProcessingParameters.CircularMaskRadius, 3), (ImageProcessingParameters.CircularMaskCentreX, 4),
                (ImageProcessingParameters.CircularMaskCentreY, 4), (ImageProcessingParameters.CircularMaskFillBrightness, 7));
            Assert.Equal(7, masked.ProcessedImageEntity.ImageData[0]);            // corner, outside the circle
            Assert.Equal(100, masked.ProcessedImageEntity.ImageData[4 * 8 + 4]);  // centre

            var mirrored = await Run(Mirror.Id, Image(new[] { 1, 2, 3, 4, 5, 6 }, 3, 2), null,
                (ImageProcessingParameters.MirrorHorizontal, true), (ImageProcessingParameters.MirrorVertical, false));
            // Each row of the 3 x 2 image is reversed on its own.
            Assert.Equal(new[] { 3, 2, 1, 6, 5, 4 }, mirrored.ProcessedImageEntity.ImageData);

            // No parameters: the 4 x 2 image halves to 2 x 1 by averaging 2 x 2 blocks, (10 + 20 +
            // 30 + 40) / 4 = 25 and (30 + 50 + 70 + 90) / 4 = 60.
            var downscaled = await Run(Downscale.Id, Image(new[] { 10, 20, 30, 50, 30, 40, 70, 90 }, 4, 2), null);
            Assert.Equal(2, downscaled.ProcessedImageEntity.ImageWidth);
            Assert.Equal(1, downscaled.ProcessedImageEntity.ImageHeight);
            Assert.Equal(new[] { 25, 60 }, downscaled.ProcessedImageEntity.ImageData);
        }

        [Fact]
        public async Task ColourProcessesBalanceTheMosaicAndMakeItMonochrome()
        {
            // RGGB mosaic: red 100, green 50, blue 20
            var mosaic = Filled(8, 8, (x, y) => x % 2 == 0 && y % 2 == 0 ? 100 : x % 2 == 1 && y % 2 == 1 ? 20 : 50);
            // Red +100 doubles the red sites (index 0). The green site at index 1 and the blue
            // site at index 9 stay as they were.
            var balanced = await Run(ColourBalance.Id, Image(mosaic, 8, 8, sensor: CameraSensorType.RGGB), null,
                (ImageProcessingParameters.ColourBalanceRed, 100), (ImageProcessingParameters.ColourBalanceGreen, 0),
                (ImageProcessingParameters.ColourBalanceBlue, 0), (ImageProcessingParameters.ColourBalanceRemovePedestal, 0),
                (ImageProcessingParameters.ColourBalanceImageMirroredHorizontal, false), (ImageProcessingParameters.ColourBalanceImageMirroredVertical, false));
            Assert.Equal(200, balanced.ProcessedImageEntity.ImageData[0]);   // red doubled
            Assert.Equal(50, balanced.ProcessedImageEntity.ImageData[1]);    // green unchanged
            Assert.Equal(20, balanced.ProcessedImageEntity.ImageData[9]);    // blue unchanged

            var mono = await Run(ToMonochrome.Id, Image(mosaic, 8, 8, sensor: CameraSensorType.RGGB), null);
            Assert.Equal(CameraSensorType.Monochrome, mono.ProcessedImageEntity.CameraSensorType);
            // The weights are the Rec. 709 luminance coefficients, which give about 58.5. Index 3
            // * 8 + 3 is a blue site whose raw value is 20, so a value near 58 shows that colour
            // was reconstructed there.
            var luminance = 0.2125 * 100 + 0.7154 * 50 + 0.0721 * 20;
            Assert.InRange(mono.ProcessedImageEntity.ImageData[3 * 8 + 3], luminance - 2, luminance + 2);
        }

        [Fact]
        public async Task NoiseProcessesRemoveSinglePixelsWithoutTouchingTheInput()
        {
            // In a 3 x 3 window around the 250 peak, eight of nine values are 40, so the median is
            // 40.
            var noisy = Filled(9, 9, (x, y) => x == 4 && y == 4 ? 250 : 40);
            var median = await Run(MedianFilter.Id, Image(noisy, 9, 9), null, (ImageProcessingParameters.MedianFilterRadius, 1));
            Assert.Equal(40, median.ProcessedImageEntity.ImageData[4 * 9 + 4]);

            // A clone is used so the check on the input's data cannot be confused with the noisy
            // array.
            var input = Image((int[])noisy.Clone(), 9, 9);
            var cosmetic = await Run(CosmeticCorrect.Id, input, null,
                (ImageProcessingParameters.CosmeticCorrectHotPixelSigma, 1.5), (ImageProcessingParameters.CosmeticCorrectHotPixelSigmaRadius, 1));
            Assert.Equal(40, cosmetic.ProcessedImageEntity.ImageData[4 * 9 + 4]);
            Assert.Equal(250, input.ImageData[4 * 9 + 4]);   // the caller's image is left as it was
            // A pixel on a bright line has bright neighbours in its own row, so it isn't hot.
            var line = await Run(CosmeticCorrect.Id, Image(Filled(9, 9, (x, y) => y == 4 ? 250 : 40), 9, 9), null,
                (ImageProcessingParameters.CosmeticCorrectHotPixelSigma, 1.5), (ImageProcessingParameters.CosmeticCorrectHotPixelSigmaRadius, 1));
            Assert.Equal(250, line.ProcessedImageEntity.ImageData[4 * 9 + 4]);

            // The map lists only (4, 4). It runs on the same input object, whose centre must still
            // read 250 after both the cosmetic correction and this repair.
            var map = new BadPixelMap(new List<KeyValuePairSerializable<int, int>> { new KeyValuePairSerializable<int, int>(4, 4) },
                new List<KeyValuePairSerializable<int, int>>());
            var repaired = await Run(ApplyBadPixelMapRepair.Id, input, null, (ImageProcessingParameters.BadPixelMap, map));
            Assert.Equal(40, repaired.ProcessedImageEntity.ImageData[4 * 9 + 4]);
            Assert.Equal(250, input.ImageData[4 * 9 + 4]);
        }

        [Fact]
        public async Task WaveletKeepsSmallDetailsAndDropsTheFlatBackground()
        {
            var data = Filled(32, 32, (x, y) => 60 + (x == 16 && y == 16 ? 150 : 0));
            // Two wavelet levels at factor 1 keep the 150 peak above 50 and drop the flat 60
            // background at (2, 2) to 0.
            var result = await Run(Wavelet.Id, Image(data, 32, 32), null,
                (ImageProcessingParameters.WaveletLevelMultiplicators, new[] { 1.0, 1.0 }), (ImageProcessingParameters.WaveletLevelThresholdSigmaMultiple, 1));
            var output = result.ProcessedImageEntity.ImageData;
            Assert.True(output[16 * 32 + 16] > 50);
            Assert.Equal(0, output[2 * 32 + 2]);

            // bright coefficients of several amplified layers at one pixel stay within the bit depth
            var amplified = await Run(Wavelet.Id, Image(Filled(32, 32, (x, y) => x == 16 && y == 16 ? 255 : 0), 32, 32), null,
                (ImageProcessingParameters.WaveletLevelMultiplicators, new[] { 3.0, 3.0 }), (ImageProcessingParameters.WaveletLevelThresholdSigmaMultiple, 1));
            // Amplifying both layers threefold must still cap the result at 255 for 8 bits.
            Assert.Equal(255, amplified.ProcessedImageEntity.ImageData.Max());
        }

        [Fact]
        public async Task MorphologicalBackgroundSubtractionRemovesTheGradientAndKeepsTheStar()
        {
            // A horizontal gradient of 2 per pixel plus a 100-high star at (12, 12). Most of the
            // star must survive, while the background away from it falls to 10 or below.
            var data = Filled(24, 24, (x, y) => 50 + 2 * x + (x == 12 && y == 12 ? 100 : 0));
            var result = await Run(MorphologicalBackgroundSubtraction.Id, Image(data, 24, 24), null,
                (ImageProcessingParameters.MorphologicalBackgroundSubtractionRadii, new[] { 2 }), (ImageProcessingParameters.MorphologicalBackgroundTileStep, 8.0));
            var output = result.ProcessedImageEntity.ImageData;
            Assert.True(output[12 * 24 + 12] >= 90);
            Assert.True(output[5 * 24 + 5] <= 10);
        }

        [Fact]
        public async Task PreviousImageDifferenceRemovesWhatDidNotMove()
        {
            // The frames are two seconds apart. The pixel at (3, 3) is bright in both and must
            // cancel, while (12, 10) appears only in the current frame and must stay bright.
            var previous = Image(Filled(16, 16, (x, y) => x == 3 && y == 3 ? 200 : 10), 16, 16, utc: "2026-12-18T01:00:00");
            var current = Image(Filled(16, 16, (x, y) => (x == 3 && y == 3) || (x == 12 && y == 10) ? 200 : 10), 16, 16, utc: "2026-12-18T01:00:02");
            var result = await Run(PreviousImageDifference.Id, current, previous,
                (ImageProcessingParameters.PreviousImageDifferenceExposurePause, 1000), (ImageProcessingParameters.PreviousImageDifferenceMaxTimeGap, 10),
                (ImageProcessingParameters.PreviousImageDifferenceDilationRadius, 1), (ImageProcessingParameters.PreviousImageDifferenceForceImagesInSequence, true));
            var output = result.ProcessedImageEntity.ImageData;
            Assert.Equal(0, output[3 * 16 + 3]);
            Assert.True(output[10 * 16 + 12] >= 150);
        }

        [Fact]
        public async Task DetectionProcessesFindTheStarAndTheLine()
        {
            // The star at (20, 9) falls in tile (20 / 8, 9 / 8) = (2, 1) of the 8-pixel grid,
            // indexed [x tile, y tile]. Tile [0, 3] has no star.
            var star = Filled(32, 32, (x, y) => x == 20 && y == 9 ? 250 : 5);
            var stars = await Run(FindStars.Id, Image(star, 32, 32), null,
                (ImageProcessingParameters.FindStarsTileStep, 8.0), (ImageProcessingParameters.FindStarsMaxRadius, 3),
                (ImageProcessingParameters.FindStarsBrightnessThreshold, 0.5));
            var grid = (int[,])Output(stars, ImageProcessingParameters.FindStarsOutputGrid);
            Assert.True(grid[2, 1] > 0);
            Assert.Equal(0, grid[0, 3]);

            // A full-width line at y = 30 has 64 points. Its distance from the centre row 32 is 2,
            // and the normal to a horizontal line lies at angle pi / 2.
            var line = Filled(64, 64, (x, y) => y == 30 ? 200 : 0);
            var hough = await Run(HoughTransform.Id, Image(line, 64, 64), null,
                (ImageProcessingParameters.HoughTransformMinimumAccumulator, 40), (ImageProcessingParameters.HoughTransformMaximumLines, 3));
            var lines = (List<HoughLineEntity>)Output(hough, ImageProcessingParameters.HoughTransformOutput);
            // Entries with a point count of -1 or below are left out before picking the strongest
            // line.
            var strongest = lines.Where(l => l.PointCount > -1).OrderByDescending(l => l.PointCount).First();
            Assert.True(strongest.PointCount >= 60);
            Assert.InRange(Math.Abs(strongest.Radius), 1, 3);                 // distance from the image centre (32, 32)
            Assert.InRange(strongest.Angle, Math.PI / 2 - 0.05, Math.PI / 2 + 0.05);
        }

        [Fact]
        public async Task ChainRunsItsStepsInOrderOnTheRunningImage()
        {
            var parameters = new List<ImageProcessingParameterEntry>
            {
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.MirrorHorizontal.Id, true),
                new ImageProcessingParameterEntry(1, ImageProcessingParameters.MirrorVertical.Id, false)
            };
            // The SortedList keys set the order: Mirror first, then Downscale.
            var instructions = new ImageProcessChainInstructionsEntity(new SortedList<int, int> { { 1, Mirror.Id }, { 2, Downscale.Id } }, parameters, "mirror and downscale", false);
            var original = Image(new[] { 10, 20, 30, 50, 30, 40, 70, 90 }, 4, 2);
            var chain = new ImageProcessChainEntity(instructions, original, null);

            await service.RunImageProcessChain(chain, false, null, null, false, 1, null);

            // Mirroring gives rows 50, 30, 20, 10 and 90, 70, 40, 30. The block means are then (50
            // + 30 + 90 + 70) / 4 = 60 and (20 + 10 + 40 + 30) / 4 = 25, the reverse of
            // downscaling alone.
            Assert.Equal(new[] { 60, 25 }, chain.ProcessedImageEntity.ImageData);
            Assert.Equal(new[] { 10, 20, 30, 50, 30, 40, 70, 90 }, original.ImageData);
        }

        private static DetectedLines Lines(string utc, params DetectedLine[] lines)
        {
            return new DetectedLines(DateTime.Parse(utc), 30, lines.ToList());
        }

        [Fact]
        public void RepeatingLinesAreRejectedWithinTheirTimeWindow()
        {
            var filter = new DetectedLineFilter(true, 30, 10, false, 0, 0, 0, 0, false);
            var line = new DetectedLine(100, 100, 200, 150);

            Assert.Equal(new[] { 0 }, filter.Keep(null, Lines("2026-12-18T01:00:00", line), null));
            // Ten minutes later within 10 pixels of it: repeating. A line that reaches beyond it stays.
            Assert.Equal(new[] { 1 }, filter.Keep(null, Lines("2026-12-18T01:10:00", new DetectedLine(104, 97, 195, 152), new DetectedLine(100, 100, 300, 250)), null));
            // Once the window has passed, the line counts as new.
            Assert.Equal(new[] { 0 }, filter.Keep(null, Lines("2026-12-18T01:45:00", line), null));
        }

        [Fact]
        public void AirplaneTrailsContinuedInTheImageBeforeOrAfterAreRejected()
        {
            // 30 s exposures with a pause of 1 s, a tolerance of 2 s: images 31 s apart are in sequence.
            var filter = new DetectedLineFilter(false, 0, 0, true, 15, 15, 2, 1000, false);
            var current = Lines("2026-12-18T01:00:31", new DetectedLine(110, 102, 210, 104), // goes on from the trail before
                new DetectedLine(105, 105, 140, 160));                                       // as close, in another direction
            var previous = Lines("2026-12-18T01:00:00", new DetectedLine(0, 100, 100, 100));

            Assert.Equal(new[] { 1 }, filter.Keep(previous, current, null));
            Assert.Equal(new[] { 1 }, filter.Keep(null, current, Lines("2026-12-18T01:01:02", new DetectedLine(215, 104, 320, 107))));
            // A minute between the images: not in sequence, so nothing continues.
            Assert.Equal(new[] { 0, 1 }, filter.Keep(Lines("2026-12-18T00:59:00", new DetectedLine(0, 100, 100, 100)), current, null));
        }

        [Fact]
        public void SessionEndsWhenTheAcquisitionWindowClosesNotAtItsPause()
        {
            var session = new ProcessingSession();
            var image = new FileInfo("converted.jpg");
            // The image at 00:30 is recorded before the pause begins.
            session.Start(ContinuousAcquisitionMode.NightTime, 60, 120);   // pause from 01:00 to 02:00
            session.Add(new DateTime(2026, 12, 18, 0, 30, 0), image);

            // Going idle at 01:00:05 falls inside the pause, so the window is still open.
            session.AcquisitionStatusChanged(OperationStatus.RunningAcquisitionIdle, new TimeSpan(1, 0, 5));
            Assert.False(session.AcquisitionWindowClosed);
            session.AcquisitionStatusChanged(OperationStatus.Running, new TimeSpan(2, 0, 30));
            // The later status change at 06:15, after acquisition resumed, closes the window, and
            // End returns the one stored image.
            session.AcquisitionStatusChanged(OperationStatus.RunningLatestImageAcquisitionOnly, new TimeSpan(6, 15, 0));
            Assert.True(session.AcquisitionWindowClosed);
            Assert.Equal(new[] { image }, session.End().Values);

            // Continuous mode ends no session, so it keeps no images for one.
            session.Start(ContinuousAcquisitionMode.Continuous, 0, 0);
            session.Add(new DateTime(2026, 12, 18, 0, 30, 0), image);
            Assert.Empty(session.End());

            // With the day cut-off at noon, an image taken at 03:00 belongs to the night begun the day before.
            Assert.Equal(new DateTime(2026, 12, 17), ProcessingSession.NightOf(new DateTime(2026, 12, 18, 3, 0, 0), 720));
            Assert.Equal(new DateTime(2026, 12, 18), ProcessingSession.NightOf(new DateTime(2026, 12, 18, 13, 0, 0), 720));
        }

        [Fact]
        public void DetectionImageShowsThePreviousAndNextImagesBesideItHalvedWhenAsked()
        {
            using (var all = new MagickImageCollection { new MagickImage(MagickColors.Red, 40, 30), new MagickImage(MagickColors.Lime, 40, 30), new MagickImage(MagickColors.Blue, 40, 30) })
            using (var currentAndNext = new MagickImageCollection { new MagickImage(MagickColors.Lime, 40, 30), new MagickImage(MagickColors.Blue, 40, 30) })
            {
                // Three 40 x 30 frames placed side by side give 120 x 30: red at x 10, green at x
                // 50 and blue at x 100.
                using (var besides = ImageProcessingRunner.ComposeDetectionImage(all, true, false))
                using (var pixels = besides.GetPixels())
                {
                    Assert.Equal((120u, 30u), (besides.Width, besides.Height));
                    Assert.Equal(255, pixels.GetPixel(10, 10).GetChannel(0));
                    Assert.Equal(255, pixels.GetPixel(50, 10).GetChannel(1));
                    Assert.Equal(255, pixels.GetPixel(100, 10).GetChannel(2));
                }

                // Halved to 20 x 15 each and stacked, the current and next frames give 20 x 30,
                // with green at y 5 and blue at y 25.
                using (var below = ImageProcessingRunner.ComposeDetectionImage(currentAndNext, false, true))
                using (var pixels = below.GetPixels())
                {
                    Assert.Equal((20u, 30u), (below.Width, below.Height));
                    Assert.Equal(255, pixels.GetPixel(10, 5).GetChannel(1));
                    Assert.Equal(255, pixels.GetPixel(10, 25).GetChannel(2));
                }
            }
        }

        private static string NewFolder()
        {
            // A unique folder per call keeps tests from sharing files. Each test deletes its own
            // folder in finally.
            var folder = Path.Combine(Path.GetTempPath(), "syvomex-processing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void WritePng(string folder, int minute, int starX, int starY)
        {
            // A black 64 x 48 frame with one white pixel. The minute makes each file name
            // distinct, and every time falls inside the date range the tests pass.
            using (var image = new MagickImage(MagickColors.Black, 64, 48))
            {
                image.GetPixels().SetPixel(starX, starY, new byte[] { 255, 255, 255 });
                image.Write(Path.Combine(folder, $"sky_2026-12-18T01-{minute:00}-00-000Z.png"), MagickFormat.Png);
            }
        }

        [Fact]
        public async Task StarTrailsKeepTheBrightestValueOfEveryImage()
        {
            var folder = NewFolder();
            try
            {
                WritePng(folder, 0, 10, 10);
                WritePng(folder, 1, 20, 15);
                WritePng(folder, 2, 30, 20);

                // Each frame's star must appear at full brightness in the result, and an empty
                // spot must stay black.
                var result = await service.CreateStartrailForDateRangeAndFolder(folder, folder, ImageOutputFormat.Png, ImageOutputFormat.Png,
                    new DateTime(2026, 12, 17), new DateTime(2026, 12, 19), "trails", false, 90);

                Assert.Equal(Path.Combine(folder, "trails.png"), result.Item1);
                using (var trails = new MagickImage(result.Item1))
                using (var pixels = trails.GetPixels())
                {
                    Assert.Equal(255, pixels.GetPixel(10, 10).GetChannel(0));
                    Assert.Equal(255, pixels.GetPixel(20, 15).GetChannel(0));
                    Assert.Equal(255, pixels.GetPixel(30, 20).GetChannel(0));
                    Assert.Equal(0, pixels.GetPixel(40, 40).GetChannel(0));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task VideoIsMadeFromTheImagesAndLeavesTheUsersImagesFolderAlone()
        {
            var folder = NewFolder();
            var output = NewFolder();
            try
            {
                // Six frames, one per minute, with the star moving 5 pixels each time.
                for (var minute = 0; minute < 6; minute++)
                    WritePng(folder, minute, 10 + 5 * minute, 20);
                // A subfolder named images holding a file of the user's must come through the
                // video run untouched.
                var usersImages = Directory.CreateDirectory(Path.Combine(folder, "images"));
                File.WriteAllText(Path.Combine(usersImages.FullName, "keep.txt"), "mine");

                var result = await service.CreateVideoForDateRangeAndFolder(folder, output, ImageOutputFormat.Png,
                    new DateTime(2026, 12, 17), new DateTime(2026, 12, 19), VideoOutputFormat.Mp4, 6, "timelapse", false, 5, null);

                // The video is written to the output folder under the given name with the mp4
                // extension, and it must not be empty.
                Assert.Equal(Path.Combine(output, "timelapse.mp4"), result.Item1);
                Assert.True(new FileInfo(result.Item1).Length > 0);
                Assert.StartsWith("Successfully created", result.Item2);   // the video's duration was read with the ffmpeg the stand-in placed
                Assert.True(File.Exists(Path.Combine(usersImages.FullName, "keep.txt")));
                Assert.Equal(new[] { usersImages.FullName }, Directory.GetDirectories(folder));   // the working copy is gone
            }
            finally
            {
                Directory.Delete(folder, true);
                Directory.Delete(output, true);
            }
        }
    }
}
