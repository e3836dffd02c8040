/*
 * Defines the fixed set of image-processing parameter kinds that the rest of the program refers
 * to. Each kind is a static instance built once with a numeric id, a display label and the CLR
 * Type its value is declared to hold. Because the fields are static readonly, every read returns
 * the same instance for the life of the process, so callers can use a field itself to name a
 * parameter instead of repeating its id or label. Entries cover scalar tuning inputs (double, int,
 * bool), arrays, and kinds typed as lists, grids and two-dimensional arrays.
 */
using System;
using System.Collections.Generic;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure
{
    /// <summary>
    /// Holds no state beyond these fields. They are created in declaration order by the type
    /// initializer, no later than the first access to any of them.
    /// </summary>
    public static class ImageProcessingParameters
    {
        /// <summary>
        /// Ids are unique across the class and span 1 to 67. A new entry needs an unused id, which
        /// is 68, because 67 is already taken further down, out of declaration order.
        /// </summary>
        public static readonly ImageProcessingParameterType HistogramClipBlackPoint = new ImageProcessingParameterType(1, "Histogram Clip Black Point", typeof (double));
        public static readonly ImageProcessingParameterType HistogramClipWhitePoint = new ImageProcessingParameterType(2, "Histogram Clip White Point", typeof(double));
        public static readonly ImageProcessingParameterType HistogramStretchMidPoint = new ImageProcessingParameterType(3, "Histogram Stretch Mid Point", typeof(double));
        /// <summary>
        /// This label has no spaces, unlike the three histogram labels above. Labels are free text
        /// with no single style, so code that matches on a label must use the exact string.
        /// </summary>
        public static readonly ImageProcessingParameterType DarkFrameImagePath = new ImageProcessingParameterType(4, "DarkFrameImagePath", typeof (ImageEntity));
        public static readonly ImageProcessingParameterType HoughTransformMinimumAccumulator = new ImageProcessingParameterType(5, "Hough Transform Minimum Accumulator", typeof (int));
        public static readonly ImageProcessingParameterType HoughTransformMaximumLines = new ImageProcessingParameterType(6, "Hough Transform Maximum Lines", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerSeedThresholdPercent = new ImageProcessingParameterType(7, "Line Crawler Seed Threshold Percent", typeof (double));
        public static readonly ImageProcessingParameterType LineCrawlerMinimumPixelLength = new ImageProcessingParameterType(8, "Line Crawler Minimum Pixel Length", typeof(int));
        /// <summary>
        /// Declared as an int array, so the value holds several radii rather than one number.
        /// </summary>
        public static readonly ImageProcessingParameterType MorphologicalBackgroundSubtractionRadii = new ImageProcessingParameterType(9, "Morphological Background Subtraction Radii", typeof(int[]));
        public static readonly ImageProcessingParameterType ImageFullFileName = new ImageProcessingParameterType(10, "Image Full File Name", typeof (string));
        public static readonly ImageProcessingParameterType ImageDeleteResult = new ImageProcessingParameterType(11, "Image Delete Result", typeof(bool));
        public static readonly ImageProcessingParameterType ImageCopyResult = new ImageProcessingParameterType(12, "Image Copy Result", typeof(bool));
        public static readonly ImageProcessingParameterType AutoClipStretchBlackPointAdjustment = new ImageProcessingParameterType(13, "AutoClipStretch BlackPoint Adjustment", typeof(double));
        public static readonly ImageProcessingParameterType AutoClipStretchMidPointAdjustment = new ImageProcessingParameterType(14, "AutoClipStretch MidPoint Adjustment", typeof(double));
        /// <summary>
        /// Declared as a List of MeteorCandidateEntity, unlike the scalar entries around it, so a
        /// value of this kind is a collection of those entities.
        /// </summary>
        public static readonly ImageProcessingParameterType LineCrawlerDetectedLinesOutput = new ImageProcessingParameterType(15, "LineCrawler Detected Lines Output", typeof(List<MeteorCandidateEntity>));
        public static readonly ImageProcessingParameterType LineCrawlerSurroundingBrightnessRejectFactor = new ImageProcessingParameterType(16, "LineCrawler Surrounding Brightness Reject Factor", typeof(double));
        public static readonly ImageProcessingParameterType LineCrawlerLineGradientRejectFactor = new ImageProcessingParameterType(17, "LineCrawler Line Gradient Reject Factor", typeof(double));
        public static readonly ImageProcessingParameterType LineCrawlerLineOffsetRejectFactor = new ImageProcessingParameterType(18, "LineCrawler Line Offset Reject Factor", typeof(double));
        public static readonly ImageProcessingParameterType StarRemoveBrightnessThresholdPercent = new ImageProcessingParameterType(19, "StarRemove Brightness Threshold Percent", typeof(double));
        public static readonly ImageProcessingParameterType StarRemoveStartRadius = new ImageProcessingParameterType(20, "StarRemove Start Radius", typeof(int));
        public static readonly ImageProcessingParameterType StarRemoveEndRadius = new ImageProcessingParameterType(21, "StarRemove End Radius", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerLineFitRejectFactor = new ImageProcessingParameterType(22, "LineCrawler Line Fit Reject Factor", typeof(double));
        /// <summary>
        /// There are three circular-mask groups: this one, the LineCrawler one and the
        /// ActiveImageArea one. Each declares a radius and centre coordinates as ints. They are
        /// distinct instances with their own ids, so one group's entries never stand in for
        /// another's.
        /// </summary>
        public static readonly ImageProcessingParameterType CircularMaskRadius = new ImageProcessingParameterType(23, "CircularMask Radius", typeof(int));
        public static readonly ImageProcessingParameterType CircularMaskCentreX = new ImageProcessingParameterType(24, "CircularMask Centre X", typeof(int));
        public static readonly ImageProcessingParameterType CircularMaskCentreY = new ImageProcessingParameterType(25, "CircularMask Centre Y", typeof(int));
        public static readonly ImageProcessingParameterType CircularMaskFillBrightness = new ImageProcessingParameterType(26, "CircularMask Fill Brightness", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerCircularMaskRadius = new ImageProcessingParameterType(27, "Detection CircularMask Radius", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerCircularMaskCentreX = new ImageProcessingParameterType(28, "Detection CircularMask Centre X", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerCircularMaskCentreY = new ImageProcessingParameterType(29, "Detection CircularMask Centre Y", typeof(int));
        public static readonly ImageProcessingParameterType LineCrawlerApplyCircularMask = new ImageProcessingParameterType(30, "Apply Circular Mask", typeof(bool));
        public static readonly ImageProcessingParameterType LineCrawlerMaxNumberOfLineBreaks = new ImageProcessingParameterType(31, "Max Number of Line Breaks", typeof(int));
        /// <summary>
        /// Declared as a double array. The sigma multiple after it is declared as int, so it can
        /// only hold whole multiples.
        /// </summary>
        public static readonly ImageProcessingParameterType WaveletLevelMultiplicators = new ImageProcessingParameterType(32, "Wavelet Level Multiplicators", typeof(double[]));
        public static readonly ImageProcessingParameterType WaveletLevelThresholdSigmaMultiple = new ImageProcessingParameterType(33, "Wavelet Level Two Threshold Sigma Multiple", typeof(int));
        /// <summary>
        /// The output-named entries are typed by their content. This one is a List of
        /// HoughLineEntity, FindStarsOutputGrid is a two-dimensional int array, and
        /// MorphologicalBackgroundBrightnessOutputGrid is a two-dimensional array of double pairs.
        /// </summary>
        public static readonly ImageProcessingParameterType HoughTransformOutput = new ImageProcessingParameterType(34, "Hough Transform Output", typeof(List<HoughLineEntity>));
        public static readonly ImageProcessingParameterType LineCrawlerMaxNumberOfCandidates = new ImageProcessingParameterType(35, "LineCrawler Max Candidates", typeof (int));
        public static readonly ImageProcessingParameterType MinimumErrorThresholdResult = new ImageProcessingParameterType(36, "Minimum Error Threshold Result", typeof(double));
        public static readonly ImageProcessingParameterType HistogramClipRejectThreshold = new ImageProcessingParameterType(37, "Histogram Clip Reject Threshold", typeof(double));
        public static readonly ImageProcessingParameterType PreviousImageDifferenceMaxTimeGap = new ImageProcessingParameterType(38, "PreviousImageDifference Maximum Time Gap", typeof(int));
        public static readonly ImageProcessingParameterType PreviousImageDifferenceExposurePause = new ImageProcessingParameterType(39, "PreviousImageDifference Exposure Pause", typeof(int));
        public static readonly ImageProcessingParameterType PreviousImageDifferenceDilationRadius = new ImageProcessingParameterType(40, "PreviousImageDifference Dilation Radius", typeof(int));
        public static readonly ImageProcessingParameterType PreviousImageDifferenceForceImagesInSequence = new ImageProcessingParameterType(41, "PreviousImageDifference Force Images in Sequence", typeof(bool));
        public static readonly ImageProcessingParameterType MirrorHorizontal = new ImageProcessingParameterType(42, "Mirror Horizontal", typeof(bool));
        public static readonly ImageProcessingParameterType MirrorVertical = new ImageProcessingParameterType(43, "Mirror Vertical", typeof(bool));
        /// <summary>
        /// This is the only nullable type among the entries, so a value of this kind may be absent
        /// as well as a number.
        /// </summary>
        public static readonly ImageProcessingParameterType AutoClipStretchSuspendTarget = new ImageProcessingParameterType(44, "AutoClipStretch Suspend Target", typeof(double?));
        public static readonly ImageProcessingParameterType FindStarsOutputGrid = new ImageProcessingParameterType(45, "Find Stars Output Grid", typeof (int[,]));
        public static readonly ImageProcessingParameterType FindStarsTileStep = new ImageProcessingParameterType(46, "Find Stars Tile Step", typeof(double));
        public static readonly ImageProcessingParameterType FindStarsMaxRadius = new ImageProcessingParameterType(47, "Find Stars Max Radius", typeof(int));
        public static readonly ImageProcessingParameterType FindStarsBrightnessThreshold = new ImageProcessingParameterType(48, "FindStarsBrightnessThreshold", typeof(double));
        public static readonly ImageProcessingParameterType MorphologicalBackgroundTileStep = new ImageProcessingParameterType(49, "MorphologicalBackgroundSubtractionTileStep", typeof(double));
        /// <summary>
        /// Each cell of this grid is a Tuple of two doubles rather than a single number.
        /// </summary>
        public static readonly ImageProcessingParameterType MorphologicalBackgroundBrightnessOutputGrid = new ImageProcessingParameterType(50, "MorphologicalBackgroundBrightnessOutputGrid", typeof(Tuple<double, double>[,]));
        public static readonly ImageProcessingParameterType LineCrawlerCheckStarBackground = new ImageProcessingParameterType(51, "LineCrawlerCheckStarBackground", typeof(bool));
        public static readonly ImageProcessingParameterType LineCrawlerCheckStarBackgroundRadius = new ImageProcessingParameterType(52, "LineCrawlerCheckStarBackgroundRadius", typeof(int));
        public static readonly ImageProcessingParameterType ActiveImageAreaCircularMaskRadius = new ImageProcessingParameterType(53, "ActiveImageArea CircularMask Radius", typeof(int));
        public static readonly ImageProcessingParameterType ActiveImageAreaCircularMaskCentreX = new ImageProcessingParameterType(54, "ActiveImageArea CircularMask Centre X", typeof(int));
        public static readonly ImageProcessingParameterType ActiveImageAreaCircularMaskCentreY = new ImageProcessingParameterType(55, "ActiveImageArea CircularMask Centre Y", typeof(int));
        public static readonly ImageProcessingParameterType ActiveImageAreaApplyCircularMask = new ImageProcessingParameterType(56, "ActiveImageArea Apply Circular Mask", typeof(bool));
        /// <summary>
        /// Declared with the class of the same name, so the value is an object of that class rather
        /// than a path or an array.
        /// </summary>
        public static readonly ImageProcessingParameterType BadPixelMap = new ImageProcessingParameterType(57, "Bad Pixel Map", typeof(BadPixelMap));
        public static readonly ImageProcessingParameterType MedianFilterRadius = new ImageProcessingParameterType(58, "Median Filter Size", typeof(int));
        /// <summary>
        /// A bool, while the other AutoClipStretch entries are doubles, so this one only switches
        /// behaviour on or off.
        /// </summary>
        public static readonly ImageProcessingParameterType AutoClipStretchWithExpTimeLimit = new ImageProcessingParameterType(59, "AutoClipStretch if exp time limit is reached", typeof(bool));
        public static readonly ImageProcessingParameterType ColourBalanceRed = new ImageProcessingParameterType(60, "Red Colour Balance Value", typeof(int));
        public static readonly ImageProcessingParameterType ColourBalanceGreen = new ImageProcessingParameterType(61, "Green Colour Balance Value", typeof(int));
        public static readonly ImageProcessingParameterType ColourBalanceBlue = new ImageProcessingParameterType(62, "Blue Colour Balance Value", typeof(int));
        /// <summary>
        /// Declared out of id order: it carries 67, while the two mirrored flags after it carry 63
        /// and 64. Ids therefore cannot be read as positions in this list.
        /// </summary>
        public static readonly ImageProcessingParameterType ColourBalanceRemovePedestal = new ImageProcessingParameterType(67, "Remove Pedestal in Colour Balance", typeof(int));
        /// <summary>
        /// These two bools are distinct instances, with ids different from MirrorHorizontal and
        /// MirrorVertical, so the two pairs are not interchangeable as keys.
        /// </summary>
        public static readonly ImageProcessingParameterType ColourBalanceImageMirroredHorizontal = new ImageProcessingParameterType(63, "Image Mirrored Horizontal", typeof(bool));
        public static readonly ImageProcessingParameterType ColourBalanceImageMirroredVertical = new ImageProcessingParameterType(64, "Image Mirrored Vertical", typeof(bool));
        /// <summary>
        /// The hot-pixel sigma is a double, so fractional multiples are allowed, while the radius
        /// that goes with it is a whole number.
        /// </summary>
        public static readonly ImageProcessingParameterType CosmeticCorrectHotPixelSigma = new ImageProcessingParameterType(65, "Cosmetic Correct Hot Sigma", typeof(double));
        public static readonly ImageProcessingParameterType CosmeticCorrectHotPixelSigmaRadius = new ImageProcessingParameterType(66, "Cosmetic Correct Hot Sigma Radius", typeof(int));
    }
}
