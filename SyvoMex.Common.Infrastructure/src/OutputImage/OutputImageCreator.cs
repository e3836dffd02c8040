/*
 * Turns a raw sensor frame into an 8-bit RGB image framed by header and footer rows, draws
 * overlays on it, and returns it as a MagickImage or writes it as JPG or PNG. Both render paths
 * reach CreateImageBufferWithOverlay. It samples and debayers every output pixel through
 * GetScaledRgbValuesForPixel and RgbValues, fills luminance and channel histograms, and hands the
 * integer frame to ImagePostProcessor. The resulting bytes then receive, in order, the keogram
 * copy, markers, blended overlay bitmap, template text, stars, planets, and the centre and
 * telescope markers. The alt/az mapper, star catalogue, overlay bitmap and footer height live in
 * fields shared across calls.
 */
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using Expressive;
using ImageMagick;
using System.Threading.Tasks;

namespace SyvoMex.Common.Infrastructure.OutputImage
{
    /// <summary>
    /// One instance can render many frames in turn. The star catalogue and the overlay bitmap are
    /// cached in fields, so each is read from disk only once, or again when the overlay file
    /// changes on disk.
    /// </summary>
    public class OutputImageCreator
    {
        #region Fields
        private readonly IEventAggregator eventAggregator;
        private readonly IAstroCalcService astroCalcService;
        private readonly List<TextOverlayEntity> textOverlayEntities;
        private readonly string dateTimeFormatString;
        /// <summary>
        /// Number of rows above the image area. Every offset into the image area adds this many
        /// rows of stride, so markers and text land below the header band.
        /// </summary>
        private int headerHeightPixel;
        /// <summary>
        /// Number of rows below the image area. It is not readonly because
        /// CreateImageBufferWithOverlay adds one row whenever header, image and footer add up to an
        /// odd height, and that added row stays in this field for later calls on the same instance.
        /// </summary>
        private int footerHeightPixel;
        private readonly StringFormat stringFormatStarLabel;
        private readonly SettingsEntity settings;
        private readonly ImageOutputFormat imageOutputFormat;
        private readonly int jpgQualityLevel;
        private ImagePostProcessor imagePostProcessor;
        /// <summary>
        /// Pixel position in the original, unscaled image from which all mapper pixel offsets are
        /// measured. It is the optical centre for the transfer-function mapper and the mapping
        /// centre for the newer mapper. It stays at (0,0) when no mapper was configured.
        /// </summary>
        private readonly System.Windows.Point starOverlayZenithPoint;
        private readonly Font fontStarLabel;
        private readonly SolidBrush brushStarLabel;
        private readonly SolidBrush telescopeMarkerLabelBrush;
        private readonly string overlayFileName;
        /// <summary>
        /// Last write time of the overlay bitmap when overlayPoints was built;
        /// GetOverlayPointsFromFile compares it with the file on disk to decide whether to reload.
        /// </summary>
        private DateTime overlayFileLastWriteTimeUtc;
        /// <summary>
        /// Every overlay-bitmap pixel with non-zero alpha, keyed by its x/y position. On reload the
        /// dictionary is swapped out as a whole rather than edited in place.
        /// </summary>
        private Dictionary<System.Windows.Point, System.Drawing.Color> overlayPoints;
        private ImageMaskEntity imageMaskEntity;
        /// <summary>
        /// Catalogue stars no fainter than the limiting magnitude. The list is filled on the first
        /// star overlay and reused for every later frame.
        /// </summary>
        private List<StarEntity> starsToAdd;
        /// <summary>
        /// True when the ImageAltAzMapper is in use. AddStarToBuffer then measures offsets from the
        /// mapping centre, and the image-centre marker needs an explicit offset to reach the
        /// optical centre.
        /// </summary>
        private readonly bool isNewStarOverlay;
        /// <summary>
        /// Guards the shared histogram arrays and pixel counter inside the parallel pixel loop.
        /// Without it, concurrent increments of the same bin would be lost.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Null when neither mapping is configured. In that case AddStarOverlayToBuffer draws
        /// nothing, while AddTelescopePositionMarker throws.
        /// </summary>
        private readonly IImageAltAzMapper imageAltAzMapper;
        #endregion

        /// <summary>
        /// White point of the clip (fraction of the full range) used for the images created next; 1 keeps
        /// the full range. The image preview sets it from its fixed white point.
        /// </summary>
        public double WhitePoint { get; set; } = 1;
        
        #region Constructor
        /// <summary>
        /// Stores the output settings and picks at most one alt/az mapper: the transfer-function
        /// mapper when the pro overlay is off, or ImageAltAzMapper when it is on. Mapping data that
        /// is present but invalid throws CriticalImagingLoopException, so the problem surfaces here
        /// rather than on every frame. The label font and the label and telescope brushes are built
        /// once from the settings.
        /// </summary>
        public OutputImageCreator(
                                    IEventAggregator eventAggregator, 
                                    IAstroCalcService astroCalcService, 
                                    ISettingsService settingsService, 
                                    List<TextOverlayEntity> textOverlayEntities, 
                                    string dateTimeFormatString, 
                                    int headerHeightPixel, 
                                    int footerHeightPixel, 
                                    ImageOutputFormat imageOutputFormat,
                                    int jpgQualityLevel, 
                                    SettingsEntity settings, 
                                    string overlayFileName = null)
        {
            this.eventAggregator = eventAggregator;
            this.astroCalcService = astroCalcService;
            this.settings = settings;
            this.textOverlayEntities = textOverlayEntities;
            this.dateTimeFormatString = dateTimeFormatString;
            this.headerHeightPixel = headerHeightPixel;
            this.footerHeightPixel = footerHeightPixel;
            this.imageOutputFormat = imageOutputFormat;
            this.jpgQualityLevel = jpgQualityLevel;
            this.overlayFileName = overlayFileName;
            // The post processor takes its parallelism from the same settings that drive the
            // per-pixel loop below.
            imagePostProcessor = new ImagePostProcessor(settings.UseMultiCoreProcessing, settings.MaxDegreeOfParallelism);
            System.Windows.Media.Typeface tf;
            // This branch runs only with the pro overlay off. An empty or blank transfer function
            // string leaves imageAltAzMapper null without any error.
            if (!settings.UseProStarOverlay)
            {
                //Setup the old mapping data using transfer functions
                if (!string.IsNullOrWhiteSpace(settings.ImageOpticsTransferFunction))
                {
                    var imageTransferFunction = new ImageTransferFunction(settings.ImageOpticsTransferFunction, settings.ImageOpticsCorrectionFunction,
                        settings.ImageOverlayNorthDegrees);
                    if (!imageTransferFunction.IsInvalid)
                    {
                        imageAltAzMapper = imageTransferFunction;
                        // Offsets returned by this mapper are relative to the optical centre, so
                        // that point becomes the zenith reference used later by AddStarToBuffer.
                        starOverlayZenithPoint = new System.Windows.Point(settings.ImageOpticalCenterX, settings.ImageOpticalCenterY);
                        isNewStarOverlay = false;
                    }
                    else
                    {
                        throw new CriticalImagingLoopException("Star Overlay: Star overlay mapping data is set but invalid: " + imageTransferFunction.IsInvalidString);
                    }
                }
            }
            // This branch runs only with the pro overlay on and mapping points present. Otherwise
            // the mapper stays null.
            if (settings.UseProStarOverlay && !string.IsNullOrWhiteSpace(settings.ImageAltAzMappingPoints))
            {
                //Setup new mapping data
                var imageAltAzMapper = new ImageAltAzMapper();
                // The optical circle radius goes in together with the mapping points, and
                // IsInvalid is checked only after SetMappingData has parsed both.
                imageAltAzMapper.SetMappingData(settings.ImageAltAzMappingPoints, settings.ImageOpticalCircleRadius);
                if (!imageAltAzMapper.IsInvalid)
                {
                    this.imageAltAzMapper = imageAltAzMapper;
                    starOverlayZenithPoint = new System.Windows.Point(settings.ImageAltAzMappingCenterPointX, settings.ImageAltAzMappingCenterPointY);
                    isNewStarOverlay = true;
                }
                else
                {
                    throw new CriticalImagingLoopException("Star Overlay: Star overlay mapping data is set but invalid: " + imageAltAzMapper.IsInvalidString);
                }

            }

            // A mask is prepared only when auto-stretch uses the active image area. A mask file
            // that fails to load is logged by SetImageMaskIfRequired and leaves imageMaskEntity
            // null, so histograms are then built without masking.
            if (settings.AutoStretchUseActiveImageAreaMask)
            {
                SetImageMaskIfRequired(settings);
            }

            tf = new System.Windows.Media.Typeface(this.settings.StarLabelTextFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            stringFormatStarLabel = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near
            };
            // A font size of 0 in the settings falls back to 8 points; any other value is used as
            // given.
            var starLabelFontSize = settings.StarLabelTextFontSize == 0 ? 8 : settings.StarLabelTextFontSize;
            // The GDI+ font is named after the WPF typeface family. Its style is Bold only if the
            // typeface weight is Bold.
            fontStarLabel = new Font(tf.FontFamily.ToString(), starLabelFontSize,
                tf.Weight == System.Windows.FontWeights.Bold
                    ? FontStyle.Bold
                    : FontStyle.Regular);
            // Converts the WPF colour to a GDI+ brush channel by channel, keeping alpha, so star
            // labels can be drawn with System.Drawing.
            brushStarLabel = new SolidBrush(System.Drawing.Color.FromArgb(settings.StarLabelTextColor.A,
                settings.StarLabelTextColor.R,
                settings.StarLabelTextColor.G,
                settings.StarLabelTextColor.B));
            // Telescope marker labels get their own brush, built from the telescope marker colour.
            telescopeMarkerLabelBrush = new SolidBrush(System.Drawing.Color.FromArgb(settings.TelescopePositionMarkerColor.A,
                settings.TelescopePositionMarkerColor.R,
                settings.TelescopePositionMarkerColor.G,
                settings.TelescopePositionMarkerColor.B));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates an image with overlay and saves it to disk
        /// </summary>
        public void CreateImageWithOverlayAndSave(ImageEntity image, string fullFileNameNoExtension,
                                                    out string fullFileName, 
                                                    List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorPoints, 
                                                    int outputImageWidth, 
                                                    int outputImageHeight,
                                                    bool imageMirroredHorizontal, 
                                                    bool imageMirroredVertical,
                                                    double? monoCosmeticCorrectionFactor, 
                                                    double? colorCosmeticCorrectionFactor,
                                                    double? colorSmoothingFactor, 
                                                    bool autoWhiteBalance, 
                                                    List<double> autoWhiteBalanceParameters,
                                                    bool addStarOverlayOverride, 
                                                    bool addImageCenter, 
                                                    bool addTelescopeMarker, 
                                                    bool addZenithMarker, 
                                                    bool showStarMarker, 
                                                    List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorMarkers, 
                                                    bool? isFixedClip, 
                                                    double? clipParameter, 
                                                    bool? isFixedStretch, 
                                                    double? stretchParameter)
        {
            // Renders the full image first and discards the histogram output, since only the file
            // is needed. If rendering throws, no MagickImage exists, so there is nothing to
            // dispose.
            var magickImage = CreateMagickImageWithOverlay(image, colorPoints, outputImageWidth, outputImageHeight, imageMirroredHorizontal, imageMirroredVertical,
                                                        monoCosmeticCorrectionFactor, colorCosmeticCorrectionFactor, colorSmoothingFactor, autoWhiteBalance,
                                                        autoWhiteBalanceParameters, addStarOverlayOverride, addImageCenter, 
                                                        addTelescopeMarker, addZenithMarker, showStarMarker, colorMarkers, 
                                                        isFixedClip, clipParameter, 
                                                        isFixedStretch, stretchParameter,
                                                        out _);

            try
            {
                // The extension is the enum name in lower case; for example Jpg gives "name.jpg".
                // fullFileName is assigned before the write, so it is already set when a write
                // fails.
                fullFileName = fullFileNameNoExtension + "." + imageOutputFormat.ToString().ToLowerInvariant();
                if (imageOutputFormat == ImageOutputFormat.Jpg)
                {
                    // Quality is set only for JPEG output, where ImageMagick reads it on a 1–100
                    // scale. The int setting is cast straight to uint.
                    magickImage.Quality = (uint)jpgQualityLevel;
                    magickImage.Write(new FileInfo(fullFileName), MagickFormat.Jpg);
                }
                else
                {
                    // Every format other than Jpg is written as PNG.
                    magickImage.Write(new FileInfo(fullFileName), MagickFormat.Png);
                }
            }
            finally
            {
                // Disposing in finally frees the native ImageMagick memory even when Write throws.
                magickImage?.Dispose();
            }
        }

        /// <summary>
        /// Creates a new MagickImage from a bitmap
        /// </summary>
        public MagickImage CreateMagickImageWithOverlay(ImageEntity image, List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorPoints,
            int outputImageWidth, 
            int outputImageHeight, 
            bool imageMirroredHorizontal, 
            bool imageMirroredVertical,
            double? monoCosmeticCorrectionFactor,
            double? colorCosmeticCorrectionFactor, 
            double? colorSmoothingFactor,
            bool autoWhiteBalance, 
            List<double> autoWhiteBalanceParameters, 
            bool addStarOverlayOverride, 
            bool addImageCenter, 
            bool addTelescopeMarker,
            bool addZenithMarker,
            bool showStarMarker,
            List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorMarkers, 
            bool? isFixedClip, double? clipParameter,
            bool? isFixedStretch, double? stretchParameter, out Tuple<int[], int[], int[], int[]> lrgbHistogram)
        {
            // Forwards to the full overload with no keogram slice and no raw-data copy, discarding
            // both outputs. The full overload takes its arguments in a different order
            // (colorMarkers and the correction factors move), so check the order when editing
            // either call.
            return CreateMagickImageWithOverlay(image, colorPoints, outputImageWidth, outputImageHeight, imageMirroredHorizontal, imageMirroredVertical, null, out _, false, out _,
                out _, addStarOverlayOverride, addImageCenter, colorMarkers, monoCosmeticCorrectionFactor, colorCosmeticCorrectionFactor,
                colorSmoothingFactor, autoWhiteBalance, autoWhiteBalanceParameters, addTelescopeMarker, addZenithMarker, showStarMarker, isFixedClip, clipParameter,
                isFixedStretch, stretchParameter, out lrgbHistogram);
        }
        /// <summary>
        /// Creates a new MagickImage from a bitmap
        /// </summary>
        public MagickImage CreateMagickImageWithOverlay(ImageEntity image, List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorPoints,
                                                        int outputImageWidth, int outputImageHeight, bool imageMirroredHorizontal, bool imageMirroredVertical, 
                                                        Rectangle? keogramSliceRectanle, out byte[] keogramSlice, bool outputRawImageData, out byte[] rawImageData, out int rawImageStride,
                                                        bool addStarOverlayOverride,
                                                        bool addImageCenter, List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorMarkers,
                                                        double? monoCosmeticCorrectionFactor, double? colorCosmeticCorrectionFactor, double? colorSmoothingFactor,
                                                        bool autoWhiteBalance, List<double> wbList, 
                                                        bool addTelescopeMarker,
                                                        bool addZenithMarker,
                                                        bool showStarMarker,
                                                        bool? isFixedClip, double? clipParameter,
                                                        bool? isFixedStretch, double? stretchParameter, out Tuple<int[], int[], int[], int[]> lrgbHistogram)
        {
            // The buffer is packed 8-bit RGB for header, image and footer rows with no row
            // padding. outputImageWidth is passed by ref and comes back as the source width when
            // it was 0.
            var bmpBuffer = CreateImageBufferWithOverlay(image, colorPoints, ref outputImageWidth, outputImageHeight, imageMirroredHorizontal, imageMirroredVertical, 
                                            keogramSliceRectanle, out keogramSlice, outputRawImageData, out rawImageData, out rawImageStride, addStarOverlayOverride,
                                                addImageCenter, colorMarkers, monoCosmeticCorrectionFactor, colorCosmeticCorrectionFactor,
                                                colorSmoothingFactor, out var totalImageHeight, out var stride, autoWhiteBalance, wbList, 
                                                addTelescopeMarker, addZenithMarker, showStarMarker, 
                                                isFixedClip, clipParameter,
                                                isFixedStretch, stretchParameter, out lrgbHistogram);
            // Width is stride / 3, which equals the final output width; height includes header and
            // footer. With MagickFormat.Rgb these bytes are read as raw interleaved RGB, so the
            // byte layout must stay exactly three bytes per pixel.
            var magickReadSettings = new MagickReadSettings
            {
                Width = (uint)(stride / 3),
                Height = (uint)totalImageHeight,
                Format = MagickFormat.Rgb
            };
            // The caller owns the returned MagickImage and must dispose it.
            return new MagickImage(bmpBuffer, magickReadSettings);
            
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds the output in fixed stages. It samples and debayers the source into an int frame
        /// at sensor depth while filling histograms, post-processes that frame into 8-bit bytes,
        /// then draws the overlays on the bytes. Later drawing stages overwrite earlier ones. Out
        /// values: keogramSlice (null without a rectangle), rawImageData (null unless requested),
        /// totalImageHeight, stride, and the LRGB histogram.
        /// </summary>
        private byte[] CreateImageBufferWithOverlay(ImageEntity image, List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorPoints,
                                                    ref int outputImageWidth, int outputImageHeight, bool imageMirroredHorizontal, 
                                                    bool imageMirroredVertical,  Rectangle? keogramSliceRectangle, 
                                                    out byte[] keogramSlice, bool outputRawImageData, out byte[] rawImageData, out int rawImageStride,
                                                    bool addStarOverlay, bool addImageCenter,
                                                    List<Tuple<List<System.Windows.Point>, System.Windows.Media.Color>> colorMarkers,
                                                    double? monoCosmeticCorrectionFactor, double? colorCosmeticCorrectionFactor,
                                                    double? colorSmoothingFactor, out int totalImageHeight, out int stride, bool autoWhiteBalance, 
                                                    List<double> autoWhiteBalanceParameters, 
                                                    bool addTelescopeMarker,
                                                    bool addZenithMarker,
                                                    bool showStarMarker,
                                                    bool? isFixedClip, double? clipParameter,
                                                    bool? isFixedStretch, double? stretchParameter, out Tuple<int[], int[], int[], int[]> lrgbHistogram)
        {
            // A width or height of 0 means "keep the source size". Because outputImageWidth is a
            // ref parameter, the caller also sees the resolved width.
            if (outputImageWidth == 0)
            {
                outputImageWidth = image.ImageWidth;
            }

            if (outputImageHeight == 0)
            {
                outputImageHeight = image.ImageHeight;
            }
            
            // Source pixels per output pixel on each axis. For example, 3840x2160 rendered at
            // 1920x1080 gives 2.0 on both axes; a value below 1 enlarges the image.
            var xScalingRatio = (float)image.ImageWidth / (float)outputImageWidth;
            var yScalingRatio = (float)image.ImageHeight / (float)outputImageHeight;

            // Example: 1080 image rows with a 40-row header and a 31-row footer sum to 1151, which
            // is odd, so the footer becomes 32 and the total 1152.
            totalImageHeight = outputImageHeight + headerHeightPixel + footerHeightPixel;

            //must be even numbers or the image will be badly distorted
            if (totalImageHeight % 2 != 0)
            {
                //increase footer height by one
                footerHeightPixel++;
                //increase total image height by one
                totalImageHeight = totalImageHeight + 1;
            }
            // The height can be made even by padding the footer, but nothing here pads the width,
            // so an odd width throws.
            if (outputImageWidth % 2!= 0)
            {
                throw new CriticalImagingLoopException("Image conversions: The total image width for image conversions results in an odd number. Please change settings (subframe capture) to ensure the overall image width results in an even number.");
            }


            //The pixel width multiplied by 3 bytes for RGB (24 bit colour); no padding, the buffer is read as raw RGB
            stride = outputImageWidth * 3;
            // Assigned here and again after the pixel loop, both times to the same value.
            rawImageStride = stride;

            // One int per channel, still at full sensor bit depth and not yet scaled to 8 bits.
            // The array spans header and footer rows too; those entries stay 0.
            var originalImageData = new int[totalImageHeight * stride];
            var minValue = 0;
            // Largest possible sensor value; for example 16 bits per pixel gives 65535.
            var maxValue = (int)(Math.Pow(2, image.BitsPerPixel) - 1);
            // Offsets are computed for the unmirrored sensor layout because pixels are read from
            // the unmirrored source. The mirror flags travel to the post processor in ppSettings
            // instead.
            var bayerOffsets = GetBayerOffsetFromCameraSensorType(image.CameraSensorType, false, false);
            // Local copies are needed because a lambda cannot capture the ref parameter
            // outputImageWidth or the out parameter stride.
            var internalStride = stride;
            var internalImageWidth = outputImageWidth;

            //Get parameters for lrgb stats
            var lrgbHistogramBits = settings.ImagePostProcessingHistogramBitsPerPixel;
            // Histogram depth is capped at the image depth, and values are shifted right to fit
            // the bins. Example: a 16-bit image with a 10-bit setting gives a shift of 6 and 1024
            // bins, so 65535 lands in bin 1023. A 12-bit image with a 16-bit setting is capped to
            // 12 bits with a shift of 0.
            lrgbHistogramBits = lrgbHistogramBits > image.BitsPerPixel ? image.BitsPerPixel : lrgbHistogramBits;
            var lrgbHistrogramMaxValue = (int)Math.Pow(2, lrgbHistogramBits);
            var histogramBitShiftFactor = image.BitsPerPixel - lrgbHistogramBits;
            var rHistogram = new long[lrgbHistrogramMaxValue];
            var gHistogram = new long[lrgbHistrogramMaxValue];
            var bHistogram = new long[lrgbHistrogramMaxValue];
            var lumHistogram = new long[lrgbHistrogramMaxValue];
            // Counts only the pixels that enter the R, G and B histograms; the luminance histogram
            // may hold more.
            var histogramsNumberOfPixel = 0;

            if (settings.UseMultiCoreProcessing)
            {
                var pixels = outputImageWidth * outputImageHeight;
                // Visits each output pixel exactly once. Each pixel writes three distinct buffer
                // slots, so only the shared histogram updates need the lock.
                Parallel.For(0, pixels, new ParallelOptions { MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism }, pixel =>
                {
                    // Turns the flat index back into coordinates. With a width of 1920, pixel 3845
                    // becomes row 2, column 5.
                    var outputY = (int)Math.Truncate(((pixel / (double)internalImageWidth)));
                    var outputX = pixel - outputY * internalImageWidth;
                    
                    // Adding headerHeightPixel skips the header rows, so row 0 of the image lands
                    // at the first row below the header.
                    var bufferLocation = ((outputY + headerHeightPixel) * internalStride) + (outputX * 3);
                    var rgbValues = GetScaledRgbValuesForPixel(outputX, outputY, image.ImageData, image.ImageWidth, image.ImageHeight, xScalingRatio,
                        yScalingRatio, image.BitsPerPixel, image.CameraSensorType,
                        minValue, maxValue, bayerOffsets, monoCosmeticCorrectionFactor, colorCosmeticCorrectionFactor, colorSmoothingFactor);
                    //Write values to buffer then do the rest in a Parallel.For
                    var rValue = rgbValues.Item1;
                    var gValue = rgbValues.Item2;
                    var bValue = rgbValues.Item3;
                    originalImageData[bufferLocation + 2] = bValue;
                    originalImageData[bufferLocation + 1] = gValue;
                    originalImageData[bufferLocation] = rValue;

                    lock (lockObject)
                    {
                        //Apply luminance to lum histogram
                        var lum = (rValue + rValue + bValue + gValue + gValue + gValue) / 6;
                        lumHistogram[lum >> histogramBitShiftFactor]++;
                        // With a mask, a pixel is counted only when Item4 is true.
                        // GetScaledRgbValuesForPixel sets Item4 when any sampled source position
                        // has IsMasked false.
                        if (imageMaskEntity == null || rgbValues.Item4)
                        {
                            histogramsNumberOfPixel++;
                            rHistogram[rValue >> histogramBitShiftFactor]++;
                            gHistogram[gValue >> histogramBitShiftFactor]++;
                            bHistogram[bValue >> histogramBitShiftFactor]++;
                        }
                    }
                });
            }
            else
            {
                
                // Serial path with the same sampling, buffer layout and histogram rules as the
                // parallel branch. It needs no lock.
                for (var outputY = 0; outputY < outputImageHeight; outputY++)
                {
                    for (var outputX = 0; outputX < outputImageWidth; outputX++)
                    {
                        var bufferLocation = ((outputY + headerHeightPixel) * stride) + (outputX * 3);
                        var rgbValues = GetScaledRgbValuesForPixel(outputX, outputY, image.ImageData, image.ImageWidth, image.ImageHeight, xScalingRatio,
                            yScalingRatio, image.BitsPerPixel, image.CameraSensorType,
                            minValue, maxValue, bayerOffsets, monoCosmeticCorrectionFactor, colorCosmeticCorrectionFactor, colorSmoothingFactor);
                        //Write values to buffer then do the rest in a Parallel.For or keep all serial
                        var rValue = rgbValues.Item1;
                        var gValue = rgbValues.Item2;
                        var bValue = rgbValues.Item3;
                        originalImageData[bufferLocation + 2] = bValue;
                        originalImageData[bufferLocation + 1] = gValue;
                        originalImageData[bufferLocation] = rValue;

                        //Apply luminance to lum histogram
                        var lum = (rValue + rValue + bValue + gValue + gValue + gValue) / 6;

                        lumHistogram[lum >> histogramBitShiftFactor]++;

                        if (imageMaskEntity == null || rgbValues.Item4)
                        {
                            histogramsNumberOfPixel++;
                            rHistogram[rValue >> histogramBitShiftFactor]++;
                            gHistogram[gValue >> histogramBitShiftFactor]++;
                            bHistogram[bValue >> histogramBitShiftFactor]++;
                        }
                    }
                }
            }

            //NOW do post processing
            rawImageData = outputRawImageData ? new byte[outputImageHeight * stride] : null;
            // The raw copy allocated just above covers only the image rows, not the header or
            // footer, and stays null unless outputRawImageData is true.
            rawImageStride = stride;


            // Byte offsets handed to the post processor. With a stride of 5760 and a 40-row
            // header, the image area starts at byte 230400; 1080 image rows span 6220800 bytes.
            var postProcessingHeightStart = outputImageHeight * stride;
            var postProcessingAreaStart = stride * headerHeightPixel;
            // A null argument falls back to the settings. Clip and stretch are fixed when the
            // processing mode is FixedClipStretch and automatic otherwise.
            if (!isFixedClip.HasValue)
            {
                isFixedClip = settings.ImageProcessingMode == ImageProcessingMode.FixedClipStretch;
            }
            if (!clipParameter.HasValue)
            {
                // The black-point adjustment comes from the fixed or the auto setting, matching
                // the clip mode decided above.
                clipParameter = isFixedClip.Value ? settings.ImageProcessingFixedClipSettingBlackPointAdjustment : settings.ImageProcessingAutoClipSettingBlackPointAdjustment;
            }
            if (!isFixedStretch.HasValue)
            {
                isFixedStretch = settings.ImageProcessingMode == ImageProcessingMode.FixedClipStretch;
            }
            if (!stretchParameter.HasValue)
            {
                // In fixed mode the day target is 0.5 and the night target is the fixed midpoint
                // adjustment. In auto mode the day and night targets come from the settings. Both
                // are blended around sunrise and sunset by GetStretchTargetToUse.
                stretchParameter = isFixedStretch.Value ? GetStretchTargetToUse(image.TryGetObservationUtcDateTime(), 0.5, settings.ImageProcessingFixedClipSettingMidPointAdjustment) : 
                GetStretchTargetToUse(image.TryGetObservationUtcDateTime(), settings.AutoStretchOutputImagesTargetDay, settings.AutoStretchOutputImagesTargetNight);
            }

            // autoWhiteBalanceParameters is indexed without any check, so it must hold at least
            // three values even with auto white balance off; a null or shorter list throws.
            // WhitePoint is copied from the property at this moment.
            var ppSettings = new PostProcessingSettings(autoWhiteBalanceParameters[0], autoWhiteBalanceParameters[1], autoWhiteBalanceParameters[2],
                    isFixedClip.Value, clipParameter, isFixedStretch.Value, stretchParameter, autoWhiteBalance,
                    settings.CameraAutoWhiteBalanceAdjustmentPointPercent, settings.OutputImageSaturationChange, settings.AutoStretchMaxPercent, stride, imageMirroredHorizontal, imageMirroredVertical, 
                    settings.AutoClipMaxPercent, settings.AutoStretchAllowNegativeStretch, settings.AutoStretchTolerancePercent, settings.AutoStretchMaxMidpointChange
            ) { WhitePoint = WhitePoint };
            
            // Returns the 8-bit buffer that every later stage draws on, along with the LRGB
            // histogram and a log line describing the processing.
            var bmpBuffer = imagePostProcessor.PostProcessImage(originalImageData,
                lumHistogram,
                rHistogram, gHistogram, bHistogram, 
                image.BitsPerPixel,
                ppSettings,
                rawImageData, postProcessingAreaStart, postProcessingHeightStart, histogramsNumberOfPixel,
                out lrgbHistogram, out var logMessage);

            var fullLogMessage = "Image " + image.ObservationDateTime + ": " + logMessage;
            // Published at Info severity with the PostProcessing origin, once per rendered image.
            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(fullLogMessage, MessageOrigin.PostProcessing,
                LogSeverity.Info));

            // Three bytes per slice pixel, rows packed with no padding.
            keogramSlice = keogramSliceRectangle == null ? null : new byte[keogramSliceRectangle.Value.Height * keogramSliceRectangle.Value.Width * 3];
            
            //Retrieve the keogram slice
            if (keogramSlice != null)
            {
                // Rectangle coordinates are relative to the image area, so the header rows are
                // added. Nothing checks the bounds here, so a rectangle reaching past the buffer
                // throws IndexOutOfRangeException.
                for (var y = 0; y < keogramSliceRectangle.Value.Height; y++)
                {
                    for (var x = 0; x < keogramSliceRectangle.Value.Width; x++)
                    {
                        var bufferRoot = ((headerHeightPixel + keogramSliceRectangle.Value.Y + y) * stride);
                        var bufferLocation = bufferRoot + ((keogramSliceRectangle.Value.X + x) * 3);
                        var keogramPixelLocation = ((y * keogramSliceRectangle.Value.Width * 3) + (x * 3));
                        keogramSlice[keogramPixelLocation] = bmpBuffer[bufferLocation];
                        keogramSlice[keogramPixelLocation + 1] = bmpBuffer[bufferLocation + 1];
                        keogramSlice[keogramPixelLocation + 2] = bmpBuffer[bufferLocation + 2];
                    }
                }
            }

            //Add point overlays e.g. black dead pixel locations
            if (colorPoints != null)
            {
                // Each point is drawn as a single pixel. Points are given in original-image
                // coordinates and are mirrored, then scaled, to match the output.
                foreach (var colorPointList in colorPoints)
                {
                    foreach (var point in colorPointList.Item1)
                    {
                        var x = (int)point.X;
                        var y = (int)point.Y;

                        if (imageMirroredHorizontal)
                        {
                            // Mirroring happens in source coordinates. For example, x=10 in a
                            // 3840-wide image becomes 3829.
                            x = image.ImageWidth - 1 - x;
                        }
                        if (imageMirroredVertical)
                        {
                            y = image.ImageHeight - 1 - y;
                        }
                        
                        //create a scaled down pixel location for the output images
                        var scaledX = (int)Math.Round(x / xScalingRatio);
                        // Example with a ratio of 2: x=101 gives Math.Round(50.5), which is 50
                        // because .NET rounds midpoints to even.
                        var pixelLocation = (((int)Math.Round(y / yScalingRatio) + headerHeightPixel) * stride) + (scaledX * 3);

                        // Any point whose index falls outside the buffer is skipped rather than
                        // written.
                        if (pixelLocation >= bmpBuffer.Length || pixelLocation < 0)
                        {
                            continue;
                        }

                        bmpBuffer[pixelLocation] = colorPointList.Item2.R;
                        bmpBuffer[pixelLocation + 1] = colorPointList.Item2.G;
                        bmpBuffer[pixelLocation + 2] = colorPointList.Item2.B;
                    }
                }
            }

            if (colorMarkers != null)
            {
                // Each marker is a plus sign five pixels wide and five tall, centred on the scaled
                // point. Writes go through SetBufferValueProtected, so parts outside the buffer
                // are dropped instead of throwing.
                foreach (var colorPointList in colorMarkers)
                {
                    foreach (var point in colorPointList.Item1)
                    {
                        var x = (int)point.X;
                        var y = (int)point.Y;

                        if (imageMirroredHorizontal)
                        {
                            x = image.ImageWidth - 1 - x;
                        }
                        if (imageMirroredVertical)
                        {
                            y = image.ImageHeight - 1 - y;
                        }

                        //create a scaled down pixel location for the output images
                        var scaledX = (int)Math.Round(x / xScalingRatio);
                        var scaledY = (int)Math.Round(y / yScalingRatio);
                        // Start offsets of the centre pixel and of the pixels one and two rows
                        // above and below it.
                        var centerPixelLocation = (((scaledY + headerHeightPixel) * stride) + (scaledX * 3));
                        var northPixelLocation = (((scaledY + headerHeightPixel - 1) * stride) + (scaledX * 3));
                        var northPlusOne = (((scaledY + headerHeightPixel - 2) * stride) + (scaledX * 3));
                        var southPixelLocation = (((scaledY + headerHeightPixel + 1) * stride) + (scaledX * 3));
                        var southPlusOne = (((scaledY + headerHeightPixel + 2) * stride) + (scaledX * 3));

                        // The pre-increments walk nine consecutive bytes, painting the centre
                        // pixel and the two pixels to its right.
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.B);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.B);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++centerPixelLocation, colorPointList.Item2.B);
                        // Reset to the centre so the two pixels to the left can be painted at byte
                        // offsets −3 and −6.
                        centerPixelLocation = (((scaledY + headerHeightPixel) * stride) + (scaledX * 3));
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 3, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 2, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 1, colorPointList.Item2.B);
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 6, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 5, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, centerPixelLocation - 4, colorPointList.Item2.B);

                        // The four pixels above and below the centre complete the vertical bar.
                        SetBufferValueProtected(bmpBuffer, northPixelLocation, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++northPixelLocation, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++northPixelLocation, colorPointList.Item2.B);
                        SetBufferValueProtected(bmpBuffer, southPixelLocation, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++southPixelLocation, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++southPixelLocation, colorPointList.Item2.B);

                        SetBufferValueProtected(bmpBuffer, northPlusOne, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++northPlusOne, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++northPlusOne, colorPointList.Item2.B);
                        SetBufferValueProtected(bmpBuffer, southPlusOne, colorPointList.Item2.R);
                        SetBufferValueProtected(bmpBuffer, ++southPlusOne, colorPointList.Item2.G);
                        SetBufferValueProtected(bmpBuffer, ++southPlusOne, colorPointList.Item2.B);
                    }
                }
            }

            //Add scaled mapping file if it exists
            GetOverlayPointsFromFile();
            //When we add the overlay mapping points we add them from the original image, NOT the scaled down imagedata, because we want full resolution.
            //i.e. we are going from the original image data and adding the mapping data onto the scaled down image.
            foreach (var keyValuePair in overlayPoints)
            {
                // Overlay-bitmap coordinates index the output buffer directly through the stride,
                // with no scaling and no header offset. The dictionary is never null here because
                // GetOverlayPointsFromFile always assigns it.
                var pixelLocation = ((int)keyValuePair.Key.Y * stride) + ((int)keyValuePair.Key.X * 3);
                // Keeps all three channel bytes inside the buffer.
                if (pixelLocation <= bmpBuffer.Length - 3)
                {
                    var backgroundRed = bmpBuffer[pixelLocation];
                    var backgroundGreen = bmpBuffer[pixelLocation + 1];
                    var backgroundBlue = bmpBuffer[pixelLocation + 2];
                    // Alpha-blends each overlay pixel into the processed image instead of
                    // overwriting it; see BlendOverlayColor.
                    var newColor = BlendOverlayColor(backgroundRed, backgroundGreen, backgroundBlue, keyValuePair.Value);
                    bmpBuffer[pixelLocation] = newColor.Item1;
                    bmpBuffer[pixelLocation + 1] = newColor.Item2;
                    bmpBuffer[pixelLocation + 2] = newColor.Item3;
                }
            }

            // Each template is expanded for this image and drawn at its start point in
            // whole-buffer coordinates. The height limit is totalImageHeight, so text may sit in
            // the header or footer.
            if (textOverlayEntities != null)
            {
                //Add text overlays
                foreach (var textOverlayEntity in textOverlayEntities)
                {
                    // Blank templates are skipped.
                    if (!string.IsNullOrWhiteSpace(textOverlayEntity.TextTemplate))
                    {
                        var text = StringFromStringTemplate(textOverlayEntity.TextTemplate,
                            image, dateTimeFormatString);
                        AddTextOverlayToBuffer(bmpBuffer, outputImageWidth, stride, totalImageHeight,
                            text, textOverlayEntity.TextFont, textOverlayEntity.TextColorBrush, textOverlayEntity.TextStringFormat, textOverlayEntity.TextStartPoint);
                    }
                }
            }

            //Add any star overlay
            if (addStarOverlay || addZenithMarker)
            {
                // Both star labels and the zenith marker need the mapper, so they share one call.
                // The flags choose what is drawn.
                AddStarOverlayToBuffer(bmpBuffer, image.ImageWidth, image.ImageHeight, outputImageWidth, stride, outputImageHeight,
                    image.SiteLatitude, image.SiteLongitude, image.TryGetObservationUtcDateTime(), imageMirroredHorizontal, imageMirroredVertical, 
                    addStarOverlay, addZenithMarker, showStarMarker);
            }

            if (addImageCenter)
            {
                var point = new System.Windows.Point(0, 0);
                if (isNewStarOverlay)
                {
                    // With the newer mapper, offsets are measured from the mapping centre, so this
                    // offset shifts the marker to the optical centre. Example: optical centre
                    // (1010,790) and mapping centre (1000,800) give (10,−10). With the
                    // transfer-function mapper the zenith point already is the optical centre, so
                    // the offset stays (0,0).
                    point = new System.Windows.Point((settings.ImageOpticalCenterX - starOverlayZenithPoint.X), (settings.ImageOpticalCenterY - starOverlayZenithPoint.Y));
                }

                // Drawn after the stars so the centre label is not covered by star labels.
                AddStarToBuffer(bmpBuffer, image.ImageWidth, image.ImageHeight, outputImageWidth, stride, outputImageHeight, "Center", 
                    point, true, imageMirroredHorizontal, imageMirroredVertical, settings.StarLabelTextColor, brushStarLabel);
            }
        
            if (addTelescopeMarker && !string.IsNullOrWhiteSpace(image.ImageMarkerString))
            {
                // Requires a configured mapper, otherwise it throws. Runs last, so the telescope
                // marker sits on top of everything else.
                AddTelescopePositionMarker(bmpBuffer, image.ImageWidth, image.ImageHeight, outputImageWidth, stride, outputImageHeight, 
                    imageMirroredHorizontal, imageMirroredVertical, image.ImageMarkerString);
            }

            // The buffer still includes the header and footer rows.
            return bmpBuffer;
        }

        private void SetBufferValueProtected(byte[] bmpBuffer, int index, byte value)
        {
            // Silently drops writes outside the array, so markers near the edges are clipped
            // rather than throwing.
            if (index < 0 || index >= bmpBuffer.Length)
            {
                return;
            }
            bmpBuffer[index] = value;
        }

        /// <summary>
        /// Adds a text overlay to the passed buffer with the passed parameters
        /// </summary>
        private void AddTextOverlayToBuffer(byte[] bmpBuffer, int imageWidth, int stride, int imageHeight, string text, Font font, Brush brush, StringFormat stringFormat, System.Drawing.PointF startPoint)
        {
            // GDI+ needs a Graphics object to measure text, so a 1x1 throwaway bitmap supplies
            // one. The measured size decides how big the drawing bitmap must be.
            SizeF textBoxSize;
            using (var dummyBitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(dummyBitmap))
                {
                    textBoxSize = g.MeasureString(text, font, new System.Drawing.PointF(0, 0), stringFormat);
                }
            }

            // Rounded up so the bitmap fully contains the measured text.
            var textWidth = (int)Math.Ceiling(textBoxSize.Width);
            var textHeight = (int)Math.Ceiling(textBoxSize.Height);

            using (var charBitmap = new Bitmap(textWidth, textHeight, PixelFormat.Format32bppArgb))
            {
                var bufferLen = bmpBuffer.Length;
                
                // Copies the underlying image as opaque pixels so anti-aliased glyph edges blend
                // with the real background. Positions outside the buffer stay transparent in the
                // new bitmap.
                for (var y = 0; y < textHeight; y++)
                {
                    for (var x = 0; x < textWidth; x++)
                    {
                        var yLocation = y + (int)startPoint.Y;
                        var xLocation = x + (int)startPoint.X;
                        var location = (yLocation * stride) + (xLocation * 3);
                        if (location < 0 || location >= bufferLen - 3)
                        {
                            continue;
                        }
                        charBitmap.SetPixel(x,y, System.Drawing.Color.FromArgb(255, bmpBuffer[location], bmpBuffer[location + 1], bmpBuffer[location + 2]));
                    }
                }

                // Anti-aliased, grid-fitted rendering smooths glyph edges against the copied
                // background.
                using (var g = Graphics.FromImage(charBitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    float startX;
                    // With Center alignment, DrawString treats the point as the text's centre, and
                    // with Far as its right end. The point is therefore set to half or the full
                    // width so the text stays inside the bitmap.
                    switch (stringFormat.Alignment)
                    {
                        case StringAlignment.Center:
                            startX = textWidth / 2f;
                            break;
                        case StringAlignment.Far:
                            startX = textWidth;
                            break;
                        default:
                            startX = 0f;
                            break;
                    }
                    g.DrawString(text, font, brush, new System.Drawing.PointF(startX, 0f), stringFormat);
                    g.Flush();
                }
                // Copies the bitmap back, shifted left by half the width for Center alignment or
                // the full width for Far. The start point thus marks the centre or the right end
                // of the text.
                for (var y = 0; y < textHeight; y++)
                {
                    for (var x = 0; x < textWidth; x++)
                    {
                        var pixel = charBitmap.GetPixel(x, y);
                        int pixelX;
                        int pixelY;
                        switch (stringFormat.Alignment)
                        {
                            case StringAlignment.Center:
                                pixelX = (x + (int)startPoint.X) - (textWidth / 2);
                                pixelY = y + (int)startPoint.Y;
                                break;
                            case StringAlignment.Far:
                                pixelX = (x + (int)startPoint.X) - textWidth;
                                pixelY = y + (int)startPoint.Y;
                                break;
                            default:
                                pixelX = x + (int)startPoint.X;
                                pixelY = y + (int)startPoint.Y;
                                break;
                        }
                        // Copies only non-transparent pixels, and only within imageWidth and the
                        // imageHeight limit passed in. The limit can therefore keep text out of
                        // the footer.
                        if (pixel.A != 0 && pixelY < imageHeight && pixelY >= 0 && pixelX >= 0 &&  pixelX < imageWidth)
                        {
                            var location = (pixelY * stride) + (pixelX * 3);    
                            bmpBuffer[location] = pixel.R;
                            bmpBuffer[location + 1] = pixel.G;
                            bmpBuffer[location + 2] = pixel.B;
                        }
                    }
                }
            }
        }

        //Adds a telescope marker to the image
        private void AddTelescopePositionMarker(byte[] bmpBuffer, int imageWidth, int imageHeight, int outputImageWidth, int stride, int outputImageHeight, bool mirroredHorizontal, bool mirroredVertical, string markerDataString)
        {
            // The marker string is only read when a mapper exists; otherwise the method throws
            // further down.
            if (imageAltAzMapper != null)
            {
                if (markerDataString != null)
                {
                    // Expected format is "altitude;azimuth;label"; for example "45.5;180;Scope"
                    // marks altitude 45.5, azimuth 180 and draws the label "Scope". Numbers are
                    // parsed in the current culture. Fewer than three parts, or an unparseable
                    // altitude or azimuth, draws nothing.
                    var telescopeMarkerSplit = markerDataString.Split(';');
                    if (telescopeMarkerSplit.Length < 3)
                    {
                        return;
                    }
                    double? altitude = null;
                    double? azimuth = null;
                    if (double.TryParse(telescopeMarkerSplit[0], out var altValue))
                    {
                        altitude = altValue; 
                    }
                    if (double.TryParse(telescopeMarkerSplit[1], out var azValue))
                    {
                        azimuth = azValue;
                    }
                    if (altitude.HasValue && azimuth.HasValue)
                    {
                        // Null when the alt/az position cannot be mapped to the image, in which
                        // case no marker is drawn.
                        var point = imageAltAzMapper.GetCenterPixelOffsetsFromAltAz(altitude.Value, azimuth.Value);
                        if (point.HasValue)
                        {
                            // Always draws the marker cross, in the telescope colour, with the
                            // telescope label brush.
                            AddStarToBuffer(bmpBuffer, imageWidth, imageHeight, outputImageWidth, stride, outputImageHeight, telescopeMarkerSplit[2], 
                                point.Value, true, mirroredHorizontal, mirroredVertical, settings.TelescopePositionMarkerColor, telescopeMarkerLabelBrush);
                        }
                    }
                }
            }
            else
            {
                throw new CriticalImagingLoopException("Star Overlay: Could not create telescope marker because an Image Optics Transfer Function string was not set or is invalid.");
            }
        }

        /// <summary>
        /// Adds the star overlay 
        /// </summary>
        private void AddStarOverlayToBuffer(byte[] bmpBuffer, int imageWidth, int imageHeight, int outputImageWidth, int stride, int outputImageHeight, double observerLatitude,
            double observerLongitude, DateTime observationUtcDateTime, bool mirroredHorizontal, bool mirroredVertical,
            bool addStars, bool addZenith, bool showStarMarker)
        {
            // With no mapper, the method returns without drawing and without error.
            if (imageAltAzMapper != null)
            {
                var isDaytimeImage = IsDaytimeImage(observerLatitude, observerLongitude, observationUtcDateTime);

                // The catalogue loads only on first use. A blank file name is replaced by
                // Stars.csv in the application folder, and that default is written back into the
                // settings object.
                if (starsToAdd == null)
                {
                    if (string.IsNullOrWhiteSpace(settings.StarCatalogFileName))
                    {
                        settings.StarCatalogFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stars.csv");
                    }

                    LoadStarCatalog(settings.StarCatalogFileName, settings.LimitingApparentMagnitude);
                }

                // The RA/Dec of the point straight overhead (altitude 90, azimuth 0) at the
                // observation time, used as the reference for the zenith correction.
                var raDecZenith = astroCalcService.CalculateRaDecFromAltAz(90, 0, observerLatitude, observerLongitude, observationUtcDateTime);
                double longOffset = 0, latOffset = 0;
                
                // Zenith pixel offsets apply only to the transfer-function mapper; with the newer
                // mapper both offsets stay 0.
                if (!isNewStarOverlay)
                {
                    if (settings.ZenithXPixelOffset != 0 || settings.ZenithYPixelOffset != 0)
                    {
                        // The negated pixel offsets are mapped back to alt/az and then RA/Dec. The
                        // difference from the true zenith is later subtracted from the observer's
                        // latitude and longitude in every conversion, shifting the whole sky so
                        // the zenith lands at the offset position.
                        var zenithLocationPixels = imageAltAzMapper.GetAltAzFromCenterPixelOffsets(-settings.ZenithXPixelOffset, -settings.ZenithYPixelOffset);
                        if (zenithLocationPixels == null)
                        {
                            throw new CriticalImagingLoopException(
                                "Star Overlay: Could not determine the zenith / image center position for given pixel offsets. The entered transfer function did not yield any results.");
                        }

                        var zenithLocationPixelsRaDec = astroCalcService.CalculateRaDecFromAltAz(zenithLocationPixels.Item1, 
                            zenithLocationPixels.Item2, observerLatitude, observerLongitude, observationUtcDateTime);
                        //To adjust the zenith pixel location, we simply calculate the new latitude and longitude offsets of the zenith and these are reapplied to everything else
                        longOffset = raDecZenith.Item1 - zenithLocationPixelsRaDec.Item1;
                        latOffset = raDecZenith.Item2 - zenithLocationPixelsRaDec.Item2;
                    }
                }
                
                // The zenith is converted with the same shifted observer position as the stars, so
                // it stays consistent with them.
                if (addZenith)
                {
                    var zenithAltAzAdjusted = astroCalcService.CalculateAltAzFromRaDec(raDecZenith.Item1, raDecZenith.Item2, observerLatitude - latOffset,
                        observerLongitude - longOffset, observationUtcDateTime, false);
                    var center = imageAltAzMapper.GetCenterPixelOffsetsFromAltAz(zenithAltAzAdjusted.Item1, zenithAltAzAdjusted.Item2);
                    if (center != null)
                    {
                        AddStarToBuffer(bmpBuffer, imageWidth, imageHeight, outputImageWidth, stride, outputImageHeight, "Zenith", center.Value, true, 
                            mirroredHorizontal, mirroredVertical, settings.StarLabelTextColor, brushStarLabel);
                    }
                }

                if (addStars)
                {
                    //Add stars
                    if (!isDaytimeImage || settings.ShowStarLabelsForDaytimeImages)
                    {
                        // Stars are drawn unless it is daytime and the daytime star-label setting
                        // is off.
                        foreach (var starToAdd in starsToAdd)
                        {
                            // RA and Dec are taken for the observation time through the star's
                            // date methods, then converted to alt/az for the shifted observer
                            // position.
                            var starAltAz = astroCalcService.CalculateAltAzFromRaDec(starToAdd.GetRaForDate(observationUtcDateTime), starToAdd.GetDecForDate(observationUtcDateTime), 
                                                                observerLatitude - latOffset, observerLongitude - longOffset, observationUtcDateTime, false);
                            //Don't test against the horizon because we want to make sure we feed along the zenith line
                            if (!(starAltAz.Item1 < 0))
                            {
                                // Stars with negative altitude are skipped. A star's common name
                                // is used as its label when present, otherwise its catalogue name.
                                var pixelOffset = imageAltAzMapper.GetCenterPixelOffsetsFromAltAz(starAltAz.Item1, starAltAz.Item2);
                                if (pixelOffset != null)
                                {
                                    AddStarToBuffer(bmpBuffer, imageWidth, imageHeight, outputImageWidth, stride, outputImageHeight,
                                        string.IsNullOrWhiteSpace(starToAdd.CommonName) ? starToAdd.Name : starToAdd.CommonName, pixelOffset.Value, showStarMarker, mirroredHorizontal,
                                        mirroredVertical, settings.StarLabelTextColor, brushStarLabel);
                                }
                            }
                        }
                    }

                    // This flag goes to GetSolarSystemObjectsForUtcDateTime, so that service
                    // decides which objects come back for daytime images.
                    var isDaytimeWithoutSolarSystemLabels = isDaytimeImage && !settings.ShowSolarSystemLabelsForDaytimeImages;
                    var planets = astroCalcService.GetSolarSystemObjectsForUtcDateTime(observationUtcDateTime, isDaytimeWithoutSolarSystemLabels);
                    // Planets have no altitude check here; only a null mapper result leaves one
                    // out.
                    foreach (var planetEntity in planets)
                    {
                        var planetAltAz = astroCalcService.CalculateAltAzFromRaDec(planetEntity.RaDecimalDegrees, planetEntity.DecDecimalDegrees,
                            observerLatitude - latOffset, observerLongitude - longOffset, observationUtcDateTime, false);
                        var pixelOffset = imageAltAzMapper.GetCenterPixelOffsetsFromAltAz(planetAltAz.Item1, planetAltAz.Item2);
                        if (pixelOffset != null)
                        {
                            AddStarToBuffer(bmpBuffer, imageWidth, imageHeight, outputImageWidth, stride, outputImageHeight, planetEntity.Name, 
                                pixelOffset.Value,  showStarMarker, mirroredHorizontal, mirroredVertical, settings.StarLabelTextColor, brushStarLabel);
                        }
                    }
                }
            }
        }

        //adds a star to the buffer at the point passed
        private void AddStarToBuffer(byte[] bmpBuffer, int imageWidth, int imageHeight, int outputImageWidth, int stride, int outputImageHeight, string starName, 
                                        System.Windows.Point originalPoint, bool addMarker, bool mirroredHorizontal, bool mirroredVertical, 
                                        System.Windows.Media.Color markerColor, SolidBrush labelBrush)
        {
            // originalPoint is a struct passed by value, so the mirroring below does not change
            // the caller's point.
            var zenithX = starOverlayZenithPoint.X;
            var zenithY = starOverlayZenithPoint.Y;

            // Mirroring negates the offset and reflects the zenith reference. For example, zenith
            // x=1000 in a 2000-wide image stays 1000, while offset +200 becomes −200.
            if (mirroredHorizontal)
            {
                originalPoint.X = originalPoint.X * -1;
                zenithX = imageWidth - zenithX;
            }

            if (mirroredVertical)
            {
                originalPoint.Y = originalPoint.Y * -1;
                zenithY = imageHeight - zenithY;
            }

            //Adjust the transfer point calculated from the raw image data so that the output image zenith is in the center
            var calculatedX = (int)Math.Round((originalPoint.X + zenithX) * ((double)outputImageWidth / imageWidth));
            // Adds the offset to the zenith, then scales to output size. Example: zenith
            // (1000,800), offset (200,−100), source 2000x1600, output 1000x800 gives (600,350).
            var calculatedY = (int)Math.Round((originalPoint.Y + zenithY) * ((double)outputImageHeight / imageHeight));

            // Points within one pixel of the image edge are dropped together with their label.
            // This keeps the marker's neighbouring pixels inside the image area.
            if (calculatedX < 1 || calculatedX >= outputImageWidth - 1 || calculatedY < 1 || calculatedY >= outputImageHeight - 1)
            {
                
                return;
            }
            
            // The marker is three pixels across plus one pixel above and one below the centre,
            // drawn straight into the buffer.
            if (addMarker)
            {
                var centerPixelLocation = ((calculatedY + headerHeightPixel) * stride) + (calculatedX * 3);
                bmpBuffer[centerPixelLocation] = markerColor.R;
                bmpBuffer[centerPixelLocation + 1] = markerColor.G;
                bmpBuffer[centerPixelLocation + 2] = markerColor.B;
                bmpBuffer[centerPixelLocation - 3] = markerColor.R;
                bmpBuffer[centerPixelLocation - 2] = markerColor.G;
                bmpBuffer[centerPixelLocation - 1] = markerColor.B;
                bmpBuffer[centerPixelLocation + 3] = markerColor.R;
                bmpBuffer[centerPixelLocation + 4] = markerColor.G;
                bmpBuffer[centerPixelLocation + 5] = markerColor.B;
                var northPixelLocation = ((calculatedY + headerHeightPixel -1) * stride) + (calculatedX * 3);
                bmpBuffer[northPixelLocation] = markerColor.R;
                bmpBuffer[northPixelLocation + 1] = markerColor.G;
                bmpBuffer[northPixelLocation + 2] = markerColor.B;

                var southPixelLocation = ((calculatedY + headerHeightPixel + 1) * stride) + (calculatedX * 3);
                bmpBuffer[southPixelLocation] = markerColor.R;
                bmpBuffer[southPixelLocation + 1] = markerColor.G;
                bmpBuffer[southPixelLocation + 2] = markerColor.B;
            }

            //add star name - note startX and startY passed to AddTextOverlayToBuffer is the location of the first character, not the overall string.
            AddTextOverlayToBuffer(bmpBuffer, outputImageWidth, stride, (outputImageHeight + headerHeightPixel), starName, fontStarLabel,
                labelBrush, stringFormatStarLabel, new PointF(calculatedX + 3, calculatedY + 3 + headerHeightPixel));
        }
        #endregion

        #region String Template Processing
        /// <summary>
        /// Replaces each {…} placeholder with a formatted value. For example, "Exp
        /// {ExposureTime}s{cr}{ObservationDateTime}" becomes the exposure, an "s", a newline, and
        /// the local observation time. Values are looked up, in order, on ImageEntity, then
        /// ObservingConditionsEntity, then AdditionalData; a value found nowhere becomes "N/A".
        /// </summary>
        private string StringFromStringTemplate(string stringTemplate, ImageEntity imageEntity, string dateTimeFormat)
        {
            // Receives the numeric value from HelperMethods.IsNumeric when an expression has to be
            // evaluated.
            double? value = null;
            //ensure string has no invalid characters
            stringTemplate = stringTemplate ?? string.Empty;
            // Date placeholders without their own format fall back to this format.
            dateTimeFormat = string.IsNullOrWhiteSpace(dateTimeFormat) ? "dd-MM-yyyy HH:mm:ss" : dateTimeFormat;

            foreach (var bracketString in GetBracketStrings(stringTemplate))
            {
                var fileSystemString = bracketString.Key;
                var stringPropertyName = bracketString.Value.Item1;
                var decimalPlaces = bracketString.Value.Item2;
                var overall = bracketString.Value.Item3;
                string output = string.Empty;

                // {cr} is only a line break and is never looked up as a property.
                if (fileSystemString == "{cr}")
                {
                    stringTemplate = stringTemplate.Replace(fileSystemString, Environment.NewLine);
                    continue;
                }

                //First get the basic value from the image entity properties
                var property = typeof(ImageEntity).GetProperty(stringPropertyName);
                // Reflection reads a public ImageEntity property by its exact, case-sensitive
                // name. When no such property exists, both property and value are null.
                dynamic stringValueInternal = property?.GetValue(imageEntity);
                //If the propertyVal is null, we assume it isn't a "standard" image property, so see if its an image observing conditions property
                //we expect this to work because we always use this class in the context of an image
                if (property == null)
                {
                    // A name prefixed with "ImageObservingConditions." is looked up on the
                    // observing conditions, with the prefix removed.
                    stringPropertyName = stringPropertyName.Replace("ImageObservingConditions.", "").Trim();
                    property = typeof(ObservingConditionsEntity).GetProperty(stringPropertyName);
                    if (property != null)
                    {
                        if (imageEntity.ImageObservingConditions != null)
                        {
                            stringValueInternal = property.GetValue(imageEntity.ImageObservingConditions);
                        }
                    }
                }

                //OK - still nothing was found - now check if the string value is in the dictionary of 'additional' properties
                if (stringValueInternal == null)
                {
                    // Also reached when an ImageEntity property exists but is null. The lookup key
                    // is the name after any prefix was stripped.
                    if (imageEntity.AdditionalData != null &&
                        imageEntity.AdditionalData.ContainsKey(stringPropertyName))
                    {
                        stringValueInternal = imageEntity.AdditionalData[stringPropertyName];
                    }
                }

                //Check whether we have a property value
                if (stringValueInternal != null)
                {
                    //See if this has a commmon overall transform
                    if (!string.IsNullOrWhiteSpace(overall))
                    {
                        // Expressions apply only to numeric values; for any other value the
                        // expression is ignored.
                        if (HelperMethods.IsNumeric(stringValueInternal, out value))
                        {
                            try
                            {
                                // The expression refers to the value by the property name in
                                // square brackets. For example, "[Temperature]*9/5+32" turns 20
                                // into 68. It cannot contain a comma, because GetBracketStrings
                                // splits on commas.
                                var expression = new Expression(overall, ExpressiveOptions.IgnoreCase);
                                var variablesToParse = new Dictionary<string, object>() { { stringPropertyName, value.Value } };
                                stringValueInternal = Convert.ToDouble(expression.Evaluate(variablesToParse));
                            }
                            catch (Exception ex)
                            {
                                // Any evaluation error becomes a CriticalImagingLoopException that
                                // names the property.
                                throw new CriticalImagingLoopException("An error occurred whilst adding text overlay to the output image. The supplied conversion formula could not be evaluated for property name: " + stringPropertyName +
                                                                       ". Returned error: " + ex.Message);
                            }
                        }
                    }

                    //Check specific types - we do it this way because we still need the switch to support unexpected
                    //property values, like when decimal places are specified for a string
                    switch (stringPropertyName)
                    {
                        // Without a format: values below 1 keep up to 24 decimals (0.000125 stays
                        // "0.000125"), values from 1 to under 10 get up to three decimals (2.5
                        // gives "2.5"), and values of 10 or more are rounded with group separators
                        // (1234.6 gives "1,235" in English cultures).
                        case nameof(ImageEntity.ExposureTime):
                        {
                            // The dynamic cast requires the value to be a double; the expression
                            // path always produces one.
                            double valueToUse = (double)stringValueInternal;
                            if (string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                output = valueToUse.ToString("0.########################");

                                if (valueToUse >= 1 && valueToUse < 10)
                                {
                                    output = valueToUse.ToString(".###");
                                }
                                else if (valueToUse >= 10)
                                {
                                    output = valueToUse.ToString("N0");
                                }
                            }
                            else
                            {
                                output = valueToUse.ToString(decimalPlaces);
                            }
                        }
                            break;
                        //If the input property is one of the datetime properties and no format has been
                        //passed for it then we use the default dateTimeFormat for all so strings are standard
                        //within the bitmap
                        case nameof(ImageEntity.UtcObservationDateTime):
                            if (string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                decimalPlaces = dateTimeFormat;
                            }

                            // When no usable UTC time can be derived, TryGetObservationUtcDateTime
                            // returns DateTime.MinValue, and the raw property value is printed
                            // instead.
                            var utcDateTime = imageEntity.TryGetObservationUtcDateTime();
                            output = utcDateTime == DateTime.MinValue ? stringValueInternal.ToString() : utcDateTime.ToString(decimalPlaces);
                            break;
                        case nameof(ImageEntity.ObservationDateTime):
                            if (string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                decimalPlaces = dateTimeFormat;
                            }

                            // Same fallback for local time: DateTime.MinValue means the raw value
                            // is printed unformatted.
                            var localDateTime = imageEntity.TryGetObservationLocalDateTime();
                            output = localDateTime == DateTime.MinValue ? stringValueInternal.ToString() : localDateTime.ToString(decimalPlaces);
                            break;
                        case nameof(ImageEntity.SunriseDateTime):
                        {
                            if (string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                decimalPlaces = dateTimeFormat;
                            }

                            // .Value is safe here because the value was found to be non-null
                            // above.
                            output = imageEntity.SunriseDateTime.Value.ToString(decimalPlaces);
                        }
                            break;
                        case nameof(ImageEntity.SunsetDateTime):
                        {
                            if (string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                decimalPlaces = dateTimeFormat;
                            }

                            output = imageEntity.SunsetDateTime.Value.ToString(decimalPlaces);
                        }
                            break;
                        default:
                        {
                            if (!string.IsNullOrWhiteSpace(decimalPlaces))
                            {
                                try
                                {
                                    // Calls ToString(format) dynamically. Types without that
                                    // overload, such as string, throw a binder exception that is
                                    // caught, and the plain ToString below is used instead. The
                                    // break inside try leaves the switch, skipping that fallback.
                                    output = ((string) stringValueInternal.ToString(decimalPlaces));
                                    break;
                                }
                                catch (Exception)
                                {
                                    //not a critical exception - ignore
                                }
                            }

                            output = stringValueInternal.ToString();
                        }
                            break;
                    }
                }
                else
                {
                    // Printed for any placeholder whose value is missing or null.
                    output = "N/A";
                }
                
                // Replace swaps every occurrence, so a placeholder used several times is only
                // processed once.
                stringTemplate = stringTemplate.Replace(fileSystemString, output);
            }

            //Now replace any {cr} text 
            stringTemplate = stringTemplate.Replace("{cr}", Environment.NewLine);
            // The template has its placeholders expanded and {cr} turned into Environment.NewLine.
            return stringTemplate;
        }
        
        /// <summary>
        /// Gets a list of all strings contained in curly brackets within the passed template
        /// </summary>
        private Dictionary<string, Tuple<string, string, string>> GetBracketStrings(string stringToProcess)
        {
            // Keyed by the full placeholder text including braces. The value holds the property
            // name, the format and the whole expression.
            var strings = new Dictionary<string, Tuple<string, string, string>>();
            // The non-greedy match makes "{A}{B}" yield two placeholders. Nested braces are not
            // supported.
            var regex = new Regex("{(.*?)}");
            var matches = regex.Matches(stringToProcess);

            foreach (Match match in matches)
            {
                var value = match.Groups[1].Value;
                var fileSystemString = match.Value;
                // For example, "{ExposureTime, 0.00}" gives name "ExposureTime" and format "0.00".
                // Any part after the second comma is ignored.
                var multipleValues = value.Split(',').Select(x => x.Trim()).ToList();

                // Repeats are skipped because the Replace in StringFromStringTemplate already
                // covers every copy.
                if (strings.ContainsKey(fileSystemString))
                {
                    continue;
                }

                var stringPropertyName = string.Empty;
                var decimalPlaces = string.Empty;
                var overall = string.Empty;
                
                //Get the property name, which is held in square brackets when a conversion formula is used
                var regex2 = new Regex(@"\[(.*?)\]");
                // If the first part contains [Name], the name comes from inside the brackets and
                // the whole first part becomes the expression. Otherwise the first part is just
                // the property name.
                var matches2 = regex2.Matches(multipleValues[0]);
                if (matches2.Count > 0)
                {
                    stringPropertyName = matches2[0].Groups[1].Value.Trim();
                    overall = multipleValues[0];
                }
                else
                {
                    stringPropertyName = multipleValues[0];
                }

                if (multipleValues.Count > 1)
                {
                    // The second part is a .NET format string, for numbers or dates alike.
                    decimalPlaces = multipleValues[1];
                }
                
                strings.Add(fileSystemString, new Tuple<string, string, string>( stringPropertyName, decimalPlaces, overall));
            }
            return strings;
        }
        #endregion

        #region Image Processing
        /// <summary>
        /// Returns the column and row parity flips that make the red pixel fall on an even row and
        /// column in RgbValues. Examples: RGGB gives (0,0), GRBG (1,0), GBRG (0,1), BGGR (1,1).
        /// Each mirror flag flips its axis. Monochrome returns (0,0), and an unknown type throws.
        /// </summary>
        public Tuple<int, int> GetBayerOffsetFromCameraSensorType(CameraSensorType cameraSensorType, bool imageMirroredHorizontal, bool imageMirroredVertical)
        {
            int offsetX, offsetY;
            switch (cameraSensorType)
            {
                case CameraSensorType.Monochrome:
                case CameraSensorType.RGGB:
                    offsetX = 0;
                    offsetY = 0;
                    break;
                case CameraSensorType.GRBG:
                    offsetX = 1;
                    offsetY = 0;
                    break;
                case CameraSensorType.GBRG:
                    offsetX = 0;
                    offsetY = 1;
                    break;
                case CameraSensorType.BGGR:
                    offsetX = 1;
                    offsetY = 1;
                    break;
                default:
                    throw new CriticalImagingLoopException(" ImageCreator: Unknown bayer Rggb type");
            }

            //Mirroring requires a change to the start offset values
            if (imageMirroredHorizontal)
            {
                // Mirroring swaps the colour order along that axis, so the offset toggles between
                // 0 and 1.
                offsetX = offsetX == 0 ? 1 : 0;
            }
            if (imageMirroredVertical)
            {
                offsetY = offsetY == 0 ? 1 : 0;
            }

            return new Tuple<int, int>(offsetX, offsetY);
        }
                
        /// <summary>
        /// Gets the interpolated value from 4 surrounding pixels
        /// </summary>
        private int GetValueFromSurroundingPixel(int w, int x, int y, int z, double? colorSmoothingFactor)
        {
            // With a smoothing factor, the largest of the four values is left out and the other
            // three are averaged; if that maximum exceeds factor × average, the average is
            // returned. Example: 100, 110, 90, 1000 with factor 1.5 gives base 100, and since 1000
            // > 150 the result is 100, instead of the plain mean 325.
            if (colorSmoothingFactor != null)
            {
                //w, x, y, z
                var max = Math.Max(w, Math.Max(x, Math.Max(y, z)));
                var interpolatedBase = (int)((w + x + y + z - max) / 3.0f);
                if (max > (colorSmoothingFactor * interpolatedBase))
                {
                    return interpolatedBase;
                }
            }
            
            return (int)((w + x + y + z) / 4.0f);
        }

        /// <summary>
        /// Two-neighbour version: with a smoothing factor, if the larger value exceeds factor × the
        /// smaller, the smaller is returned. Example: 100 and 400 with factor 2 gives 100; without
        /// a factor the mean is 250.
        /// </summary>
        private int GetValueFromSurroundingPixel(int x, int y, double? colorSmoothingFactor)
        {
            if (colorSmoothingFactor != null)
            {
                var min = Math.Min(x, y);
                var max= Math.Max(x, y);
                if (max > colorSmoothingFactor * min)
                {
                    return min;
                }
            }

            return (int)((x + y) / 2.0f);
        }

        /// <summary>
        /// Box-averages the source pixels under one output pixel, each one debayered by RgbValues.
        /// The fourth item is true when a mask is set and any sampled position has IsMasked false.
        /// Channels stay at full sensor bit depth.
        /// </summary>
        public Tuple<int, int, int, bool> GetScaledRgbValuesForPixel(int pixelX, int pixelY, int[] imageData,
                                                                        int originalImageWidth, int originalImageHeight,
                                                                        float xScalingRatio, float yScalingRatio, int bitsPerPixel,
                                                                        CameraSensorType cameraSensorType, int pixelMinValue, int pixelMaxValue,
                                                                        Tuple<int, int> bayerOffsets, double? monoCosmeticCorrectionFactor, 
                                                                        double? colorCosmeticCorrectionFactor,
                                                                        double? colorSmoothingFactor)
        {
            //The simple and fast method here is to take the rgbValues
            var nearestOriginalPixelX = (int)Math.Round(pixelX * xScalingRatio);
            // Nearest source pixel to the output pixel; for example output x=5 at ratio 2.0 maps
            // to source x=10.
            var nearestOriginalPixelY = (int)Math.Round(pixelY * yScalingRatio);
            // Half-width of the sampling window. A ratio of 2.0 gives 1, so a 3x3 window of 9
            // samples; a ratio of 4.0 gives a 5x5 window; any ratio below 2 samples just one
            // pixel.
            var xStart = (int)(xScalingRatio / 2);
            var yStart = (int)(yScalingRatio / 2);
            int r = 0, g = 0, b = 0, count = 0;
            bool masked = false;
            for (var x = -xStart; x <= xStart; x++)
            {
                for (var y = -yStart; y <= yStart; y++)
                {
                    var currentX = nearestOriginalPixelX + x;
                    var currentY = nearestOriginalPixelY + y;
                    // The mask is queried even for positions outside the image.
                    if (imageMaskEntity != null && !imageMaskEntity.IsMasked(currentX, currentY))
                    {
                        masked = true;
                    }
                    // Positions outside the source are skipped, so edge pixels average fewer
                    // samples.
                    if (currentX >= 0 && currentX < originalImageWidth && currentY >= 0 && currentY < originalImageHeight)
                    {
                        var rgb = RgbValues(imageData, originalImageWidth, originalImageHeight, cameraSensorType, bayerOffsets, monoCosmeticCorrectionFactor,
                            colorCosmeticCorrectionFactor, colorSmoothingFactor, currentX, currentY);
                        r = r + rgb.Item1;
                        g = g + rgb.Item2;
                        b = b + rgb.Item3;
                        count++;
                    }
                }
            }

            if (count > 0)
            {
                // Integer division truncates, so the average rounds down.
                return new Tuple<int, int, int, bool>(r / count, g / count, b / count, masked);
            }

            // Reached only when no sample fell inside the source image.
            return new Tuple<int, int, int, bool>(0, 0, 0, false);
        }
        
        /// <summary>
        /// Returns one debayered RGB triple at sensor depth for a source position, reading the
        /// pixel and its direct neighbours. A monochrome sensor copies the single value to all
        /// three channels. Optional factors replace outlier values with neighbour averages.
        /// </summary>
        private Tuple<int, int, int> RgbValues(int[] imageData, int originalImageWidth, int originalImageHeight, 
            CameraSensorType cameraSensorType, Tuple<int, int> bayerOffsets, 
            double? monoCosmeticCorrectionFactor, double? colorCosmeticCorrectionFactor, double? colorSmoothingFactor,
            int nearestOriginalPixelX, int nearestOriginalPixelY)
        {
            //Because we use nearby pixels to do bayer conversion or remove dead pixels... we don't allow the value to exceed the 0th and max position pixel
            int rValue = 0, gValue = 0, bValue = 0;
            // Clamped to 1 … size−2 so every neighbour read below stays in range. Column 0, for
            // example, reads column 1's values.
            nearestOriginalPixelX = nearestOriginalPixelX < 1 ? 1 : nearestOriginalPixelX;
            nearestOriginalPixelX = nearestOriginalPixelX >= (originalImageWidth - 1) ? (originalImageWidth - 2) : nearestOriginalPixelX;
            nearestOriginalPixelY = nearestOriginalPixelY < 1 ? 1 : nearestOriginalPixelY;
            nearestOriginalPixelY = nearestOriginalPixelY >= (originalImageHeight - 1) ? (originalImageHeight - 2) : nearestOriginalPixelY;

            // For colour sensors, the row and column parity after applying the Bayer offsets
            // selects one of the four cases below.
            if (cameraSensorType != CameraSensorType.Monochrome)
            {
                var bayerOffsetX = bayerOffsets.Item1;
                var bayerOffsetY = bayerOffsets.Item2;

                // Evenness is taken in source coordinates and then flipped by the offsets. For
                // RGGB at (2,2) both are even, so it is a red pixel; at (3,2) it is green on a red
                // row.
                var isRowEven = nearestOriginalPixelY % 2 == 0;
                var isColumnEven = nearestOriginalPixelX % 2 == 0;

                //Confirmed 23/09/17 that this logic is correct - see GetBayerOffsetFromCameraSensorType() -
                if (bayerOffsetX == 1)
                {
                    // Flipping the parity shifts the pattern so the red case below always means
                    // even row and even column.
                    isColumnEven = !isColumnEven;
                }
                if (bayerOffsetY == 1)
                {
                    isRowEven = !isRowEven;
                }
                /*
                 * Pixel locations for bayer offset
                 REGULAR       MIRRORED        H MIRROR        V MIRROR
                     01            01              10             10
                     10            10              01             01
                 */

                var actualPixelLocation = (nearestOriginalPixelY * originalImageWidth) + nearestOriginalPixelX;
                // Flat indices of the pixels directly above and below; left and right are at ±1.
                var actualPixelLocationNorthX = ((nearestOriginalPixelY - 1) * originalImageWidth) + nearestOriginalPixelX;
                var actualPixelLocationSouthX = ((nearestOriginalPixelY + 1) * originalImageWidth) + nearestOriginalPixelX;
                string bayerColour = string.Empty;
                
                //red
                if (isColumnEven && isRowEven)
                {
                    // Red site: green is taken from the four direct neighbours and blue from the
                    // four diagonals.
                    bayerColour = "R";
                    rValue = imageData[actualPixelLocation];
                    gValue = GetValueFromSurroundingPixel(imageData[actualPixelLocation - 1], imageData[actualPixelLocationNorthX], imageData[actualPixelLocation + 1], imageData[actualPixelLocationSouthX], colorSmoothingFactor);
                    bValue = GetValueFromSurroundingPixel(imageData[actualPixelLocationNorthX - 1], imageData[actualPixelLocationSouthX - 1], imageData[actualPixelLocationNorthX + 1], imageData[actualPixelLocationSouthX + 1], colorSmoothingFactor);
                }
                //blue
                if (!isColumnEven && !isRowEven)
                {
                    // Blue site: green from the direct neighbours, red from the diagonals.
                    bayerColour = "B";
                    bValue = imageData[actualPixelLocation];
                    gValue = GetValueFromSurroundingPixel(imageData[actualPixelLocation - 1], imageData[actualPixelLocationNorthX], imageData[actualPixelLocation + 1], imageData[actualPixelLocationSouthX], colorSmoothingFactor);
                    rValue = GetValueFromSurroundingPixel(imageData[actualPixelLocationNorthX - 1], imageData[actualPixelLocationSouthX - 1], imageData[actualPixelLocationNorthX + 1], imageData[actualPixelLocationSouthX + 1], colorSmoothingFactor);
                }
                //green Row1            
                if (!isColumnEven && isRowEven)
                {
                    // Green on a red row: red lies left and right, blue above and below.
                    bayerColour = "G";
                    gValue = imageData[actualPixelLocation];
                    bValue = GetValueFromSurroundingPixel(imageData[actualPixelLocationNorthX], imageData[actualPixelLocationSouthX], colorSmoothingFactor);
                    rValue = GetValueFromSurroundingPixel(imageData[actualPixelLocation - 1], imageData[actualPixelLocation + 1], colorSmoothingFactor);
                }
                //green Row2
                if (isColumnEven && !isRowEven)
                {
                    // Green on a blue row: red lies above and below, blue left and right.
                    bayerColour = "G";
                    gValue = imageData[actualPixelLocation];
                    rValue = GetValueFromSurroundingPixel(imageData[actualPixelLocationNorthX], imageData[actualPixelLocationSouthX], colorSmoothingFactor);
                    bValue = GetValueFromSurroundingPixel(imageData[actualPixelLocation - 1], imageData[actualPixelLocation + 1], colorSmoothingFactor);
                }

                /*** Cosmetic correction */
                //If we are applying color smoothing but are NOT doing colorCosmeticCorrection... the smoothing factor will not system/array out pixels further away
                //than 2 pixels either side of the central pixel - e.g. there could be a black pixel 1 or two pixels away that was not smoothed... we do a second round
                //just comparing the RGB pixel to the average of two nearby like colored pixels of the same color 2 pixels either side to smooth masked off pixels or other individual
                //hot pixels.
                if (colorSmoothingFactor != null || colorCosmeticCorrectionFactor != null)
                {
                    // Two pixels away in each direction lies the same Bayer colour. Only indices
                    // inside the whole array are used, so positions above the top row or below the
                    // bottom row drop out of the average.
                    var aboveTwoPixels = (nearestOriginalPixelY - 2) * originalImageWidth + nearestOriginalPixelX;
                    var belowTwoPixels = (nearestOriginalPixelY + 2) * originalImageWidth + nearestOriginalPixelX;
                    var westTwoPixels = actualPixelLocation - 2;
                    var eastTwoPixels = actualPixelLocation + 2;
                    var maxPosition = (originalImageWidth * originalImageHeight) - 1;
                    double count = 0;
                    int value = 0;
                    if (aboveTwoPixels >= 0 && aboveTwoPixels <= maxPosition)
                    {
                        value = value + imageData[aboveTwoPixels];
                        count++;
                    }
                    if (belowTwoPixels >= 0 && belowTwoPixels <= maxPosition)
                    {
                        value = value + imageData[belowTwoPixels];
                        count++;
                    }
                    if (westTwoPixels >= 0 && westTwoPixels <= maxPosition)
                    {
                        value = value + imageData[westTwoPixels];
                        count++;
                    }
                    if (eastTwoPixels >= 0 && eastTwoPixels <= maxPosition)
                    {
                        value = value + imageData[eastTwoPixels];
                        count++;
                    }

                    // Average of the usable same-colour pixels two away.
                    var grayAverage = (int)(value / count);
                    
                    // Only the smoothing factor replaces values here. The site's own colour is
                    // reset to that average when it exceeds factor × average.
                    if (colorSmoothingFactor != null)
                    {
                        double colorFactor = (double)colorSmoothingFactor;
                        //for these smoothed colors, we check whether the color is more than the colorSmoothingFactor % above the average, in which case, it is replaced by the average.
                        if (bayerColour == "G" && gValue > (colorFactor * grayAverage))
                        {
                            gValue = grayAverage;
                        }

                        if (bayerColour == "R" && rValue > (colorFactor * grayAverage))
                        {
                            rValue = grayAverage;
                        }
                        if (bayerColour == "B" && bValue > (colorFactor * grayAverage))
                        {
                            bValue = grayAverage;
                        }
                    }

                }
            }
            else
            {
                // Monochrome needs no Bayer handling; the same value fills all three channels.
                var actualPixelLocation = (nearestOriginalPixelY * originalImageWidth) + nearestOriginalPixelX;
                //Mono camera doesn't have bayer offset to worry about, just set value and we are done!
                var value = imageData[actualPixelLocation];
                if (monoCosmeticCorrectionFactor != null)
                {
                    //***PROCESS MONO CHANGES****//
                    var actualPixelLocationNorthX = ((nearestOriginalPixelY - 1) * originalImageWidth) + nearestOriginalPixelX;
                    // Neighbours directly above and below; together with left and right they form
                    // the four-pixel average.
                    var actualPixelLocationSouthX = ((nearestOriginalPixelY + 1) * originalImageWidth) + nearestOriginalPixelX;
                    //Remove dead pixels - chance a dead pixel has been set to normal value... but unlikely to remove all dead pixels
                    double avgVal = (imageData[actualPixelLocationNorthX] + imageData[actualPixelLocationSouthX] + imageData[actualPixelLocation - 1] + imageData[actualPixelLocation + 1]) / 4f;
                    // Example with factor 2: neighbours 480, 500, 520 and 500 average 500, so a
                    // value of 4000 becomes 500 while 900 is kept.
                    if (value > (monoCosmeticCorrectionFactor * (avgVal)))
                    {
                        value = (int)avgVal;
                    }
                }

                rValue = value;
                gValue = value;
                bValue = value;
            }

            return new Tuple<int, int, int>(rValue, gValue, bValue);
        }

        /// <summary>
        /// Makes sure the value passed remains between the passed minimum and maximum
        /// </summary>
        private int BoundPixelValue(int originalValue, int minimum, int maximum)
        {
            // Clamps to the range, for example (300, 0, 255) gives 255. When minimum exceeds
            // maximum, minimum wins.
            var value = originalValue > maximum ? maximum : originalValue;
            value = value< minimum ? minimum : value;
            return value;
        }
        
        /// <summary>
        /// Bounds the new overlay dictionary to the overlay file
        /// </summary>
        private void GetOverlayPointsFromFile()
        {
            // With no file name, overlayPoints becomes an empty dictionary on every call.
            if (!string.IsNullOrWhiteSpace(overlayFileName))
            {
                var mappingFile = new FileInfo(overlayFileName);
                // A file name that is set but whose file does not exist throws below.
                if (mappingFile.Exists)
                {
                    //If the file has not been updated and overlayPoints has already been loaded then return
                    if (overlayPoints != null && overlayFileLastWriteTimeUtc == mappingFile.LastWriteTimeUtc)
                    {
                        return;
                    }

                    var localOverlayPoints = new Dictionary<System.Windows.Point, System.Drawing.Color>();
                    using (var colorMappingBitmap = new Bitmap(overlayFileName))
                    {
                        for (var yScale = 0; yScale < colorMappingBitmap.Height; yScale++)
                        {
                            for (var xScale = 0; xScale < colorMappingBitmap.Width; xScale++)
                            {
                                var scalePixel = colorMappingBitmap.GetPixel(xScale, yScale);
                                // Fully transparent pixels are skipped, so only drawn parts of the
                                // overlay are blended.
                                if (scalePixel.A > 0)
                                {
                                    //xScale and yScale contain x and y locations
                                    localOverlayPoints.Add(new System.Windows.Point(xScale, yScale), scalePixel);
                                }
                            }
                        }
                    }

                    // The new dictionary is assigned only after reading succeeds, so a failed read
                    // keeps the previous points.
                    overlayPoints = localOverlayPoints;
                    overlayFileLastWriteTimeUtc = mappingFile.LastWriteTimeUtc;
                    return;
                }

                // Thrown only when an overlay file name was given and the file is missing.
                throw new CriticalImagingLoopException("Image Overlay File could not be found: " + overlayFileName);
            }

            // No overlay configured: an empty dictionary lets the caller loop without a null
            // check.
            overlayPoints = new Dictionary<System.Windows.Point, System.Drawing.Color>();
        }

        /// <summary>
        /// Blends the overlay color with the background color according to its alpha
        /// </summary>
        public Tuple<byte, byte, byte> BlendOverlayColor(int backgroundRed, int backgroundGreen, int backgroundBlue, System.Drawing.Color overlayColor)
        {
            //Convert alpha to percentage
            var alpha = overlayColor.A / 255f;
            // Linear alpha blend. Example: background (100,100,100) with overlay (255,0,0) at
            // alpha 128 gives about (178,50,50); alpha 255 gives the overlay colour exactly.
            var invertAlpha = 1f - alpha;
            //Blend
            var red = (int) Math.Round(((backgroundRed * invertAlpha) + (overlayColor.R * alpha)));
            var green = (int) Math.Round(((backgroundGreen * invertAlpha) + (overlayColor.G * alpha)));
            var blue = (int) Math.Round(((backgroundBlue * invertAlpha) + (overlayColor.B * alpha)));
            
            // Only the upper bound is clamped; both inputs are 0–255, so results cannot drop below
            // zero.
            red = red > 255 ? 255 : red;
            green = green > 255 ? 255 : green;
            blue = blue > 255 ? 255 : blue;
            //Return as tuple of bytes - assume alpha always of 255.
            return new Tuple<byte, byte, byte>((byte)red, (byte)green, (byte)blue);
        }
        #endregion
        

        #region Image Overlay
        /// <summary>
        /// Reads a comma-separated catalogue with no header row, keeping stars whose magnitude is
        /// at or below the limit. Lower magnitudes are brighter, so a limit of 3 keeps magnitude
        /// 2.5 and drops 4.1. Any read or parse error is rethrown as a CriticalImagingLoopException
        /// wrapping the original.
        /// </summary>
        private void LoadStarCatalog(string catalogFileName, double magnitude)
        {
            try
            {
                using (var sr = new StreamReader(catalogFileName))
                {
                    // The field is assigned a new list before any lines are read.
                    starsToAdd = new List<StarEntity>();
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        var lineSplit = line.Split(',');
                        // Numbers are parsed with the invariant culture, so the file must use '.'
                        // as the decimal mark whatever the machine culture.
                        if (Convert.ToDouble(lineSplit[6], CultureInfo.InvariantCulture) <= magnitude)
                        {
                            //Star Name, Common Name,  RA2000, Dec2000, pmRA, pmDEC, Mv
                            starsToAdd.Add(new StarEntity(lineSplit[0], lineSplit[1], Convert.ToDouble(lineSplit[6], CultureInfo.InvariantCulture), Convert.ToDouble(lineSplit[2], CultureInfo.InvariantCulture),
                                Convert.ToDouble(lineSplit[3], CultureInfo.InvariantCulture), Convert.ToDouble(lineSplit[4], CultureInfo.InvariantCulture),
                                Convert.ToDouble(lineSplit[5], CultureInfo.InvariantCulture),
                                new DateTime(2000, 1, 1)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new CriticalImagingLoopException("Error Loading Star Catalog", ex);
            }
        }

        /// <summary>
        /// Determines whether the image is a daytime image or not, based on site latitude and longitude
        /// </summary>
        private bool IsDaytimeImage(double observationLattitude, double observationLongitude, DateTime observationUtcDateTime)
        {
            // Both extra arguments are 0 in this call.
            var isNightTime = astroCalcService.GeographicTimeIsInNightTimeDefinition(observationLongitude, observationLattitude, observationUtcDateTime, 0, 0);
            // An undetermined result (null) counts as daytime.
            return !isNightTime.HasValue || !isNightTime.Value;
        }
        #endregion

        #region Stretch Target
        /// <summary>
        /// Gets the stretch target to use for the current image.
        /// If there is an issue getting sunrise and sunset for the current day, its stretch target day.
        /// Otherwise it returns a stretch target that is interpolated between day and night depending on sunset and sunrise times + transition window
        /// </summary>
        public double? GetStretchTargetToUse(DateTime imageDateTimeUtc, double stretchTargetDay, double stretchTargetNight)
        {
            // Uses the site position from the settings, not the position stored in the image. A
            // null result, for example when sunrise or sunset cannot be found, yields the day
            // target.
            var tzSunriseSunset = astroCalcService.GetTimeZoneSunriseAndSunsetMinutesPastMidnight(settings.ObservationLattitude, settings.ObservationLongitude, imageDateTimeUtc, out var _);

            if (tzSunriseSunset == null)
            {
                return stretchTargetDay;
            }

            // Converted with the machine's local time zone to compare with the sunrise and sunset
            // minutes.
            var localMinuteOfDay = (int)imageDateTimeUtc.ToLocalTime().TimeOfDay.TotalMinutes;

            // Example: sunrise at minute 360, sunset at 1080, offset 30 and period 60. The sunrise
            // transition runs from 360 to 420 and the sunset transition from 1020 to 1080. A
            // positive offset moves the sunrise window later and the sunset window earlier.
            var sunriseTransitionStart = (int)tzSunriseSunset.Item1 + settings.StretchTargetTransitionOffsetMinutes - settings.StretchTargetTransitionPeriodMinutes / 2;
            var sunriseTransitionEnd = (int)tzSunriseSunset.Item1 + settings.StretchTargetTransitionOffsetMinutes + settings.StretchTargetTransitionPeriodMinutes / 2;
            var sunsetTransitionStart = (int)tzSunriseSunset.Item2 - settings.StretchTargetTransitionOffsetMinutes - settings.StretchTargetTransitionPeriodMinutes / 2;
            var sunsetTransitionEnd = (int)tzSunriseSunset.Item2 - settings.StretchTargetTransitionOffsetMinutes + settings.StretchTargetTransitionPeriodMinutes / 2;
            
            //If Night just return nighttime
            if (localMinuteOfDay <= sunriseTransitionStart || localMinuteOfDay >= sunsetTransitionEnd)
            {
                // At or before the start of the sunrise transition, or at or after the end of the
                // sunset transition, the night target applies.
                return stretchTargetNight;
            }
            
            //if starting phase morning return mixture of the two
            if (localMinuteOfDay > sunriseTransitionStart && localMinuteOfDay < sunriseTransitionEnd)
            {
                // Example: at minute 390 with night 0.3 and day 0.2, the result is halfway, 0.25.
                return GetInterpolatedValue(sunriseTransitionStart, stretchTargetNight, sunriseTransitionEnd, stretchTargetDay, localMinuteOfDay);
            }
            
            //if ending phase return mixture of the two
            if (localMinuteOfDay > sunsetTransitionStart && localMinuteOfDay < sunsetTransitionEnd)
            {
                // The same linear blend, going from day to night.
                return GetInterpolatedValue(sunsetTransitionStart, stretchTargetDay, sunsetTransitionEnd, stretchTargetNight, localMinuteOfDay);
            }
            
            //if its still day return day
            return stretchTargetDay;
        }

        /// <summary>
        /// Linear interpolation. It is only called for a minute strictly inside the window, so the
        /// range is at least 2 and never zero.
        /// </summary>
        private double GetInterpolatedValue(int startMinutes, double startValue, int endMinutes, double endValue, int minutes)
        {
            var range = endMinutes - startMinutes;
            var valueChange = endValue - startValue;
            var valuePerMinute = valueChange / range;
            return startValue + (valuePerMinute * (minutes - startMinutes));
        }
        #endregion

        #region Image Mask
        /// <summary>
        /// Mask choice in order of precedence: an image file, then a circle, then none. A file load
        /// error is logged and returned as text, leaving imageMaskEntity unchanged. Errors from the
        /// circular mask are not caught.
        /// </summary>
        private string SetImageMaskIfRequired(SettingsEntity settings)
        {
            var maskFileLoadError = string.Empty;

            //If the user wants us to apply an active image area mask image then try to load it
            if (settings.ActiveImageAreaApplyMaskImage)
            {
                if (!string.IsNullOrWhiteSpace(settings.ActiveImageAreaApplyMaskImageFileFullName))
                {
                    try
                    {
                        // The internal width is passed together with the file.
                        imageMaskEntity = new ImageMaskEntity(settings.ActiveImageAreaApplyMaskImageFileFullName, settings.MaskImageInternalWidth);
                    }
                    catch (Exception ex)
                    {
                        eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("OutputImageCreator: Error loading image mask: " + ex.Message, MessageOrigin.Acquisition, LogSeverity.Error));
                        maskFileLoadError = "The active image area mask file could not be loaded: " + ex.Message;
                    }

                }
                else
                {
                    // The mask image option is on but no file is named, so no mask is created and
                    // only the error text is returned.
                    maskFileLoadError = "The active image area mask file name is not set.";
                }
            }
            else if (settings.ActiveImageAreaApplyCircularMask)
            {
                // Built from the configured radius, centre and internal width.
                imageMaskEntity = new ImageMaskEntity(settings.ActiveImageAreaCircularMaskRadius, settings.ActiveImageAreaCircularMaskCentreX, settings.ActiveImageAreaCircularMaskCentreY, settings.MaskImageInternalWidth);
            }
            else
            {
                // No mask option enabled: histograms then count every pixel.
                imageMaskEntity = null;
            }

            return maskFileLoadError;
        }
        #endregion
    }
}
