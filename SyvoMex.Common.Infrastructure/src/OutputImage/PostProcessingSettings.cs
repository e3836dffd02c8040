/*
 * Carries the options PostProcessImage reads for clipping, white balance, stretching, saturation
 * and mirroring; the constructor sets every property except AdditionalImageData and WhitePoint.
 */
using System.Collections.Generic;

namespace SyvoMex.Common.Infrastructure.OutputImage
{
    public class PostProcessingSettings
    {
        /// <summary>
        /// Per-channel percent modifiers: 25 multiplies that channel by 1.25, applied alone or on
        /// top of the automatic gains.
        /// </summary>
        public double RedValue { get; set; }
        public double GreenValue { get; set; }
        public double BlueValue { get; set; }
        /// <summary>
        /// When IsFixedClip is set, ClipParameter is the black point as a fraction; otherwise it is
        /// added to the detected dark point. Null disables the black clip.
        /// </summary>
        public bool IsFixedClip { get; set; }
        public double? ClipParameter { get; set; }
        /// <summary>
        /// When IsFixedStretch is set, StretchParameter is the midpoint; otherwise it is the target
        /// mean as a fraction of full scale. Null disables the stretch.
        /// </summary>
        public bool IsFixedStretch { get; set; }
        public double? StretchParameter { get; set; }
        public bool AutoWhiteBalance { get; set; }
        public int AutoWhiteBalanceAdjustmentPointPercent { get; set; }
        public IEnumerable<byte[]> AdditionalImageData { get; set; }
        public double OutputImageSaturationChange { get; set; }
        public int MaxStretchChangePercent { get; set; }
        /// <summary>
        /// Bytes per image row, used for mirroring and to derive the row count.
        /// </summary>
        public int ImageStride { get; set; }
        public bool MirrorHorizontal { get; set; }
        public bool MirrorVertical { get; set; }
        public int AutoClipMaxPercent { get; set; }
        public bool AllowNegativeStretch { get; set; }
        public int AutoStretchTolerancePercent { get; set; }
        /// <summary>
        /// Null leaves the automatic midpoint free to move any distance between calls.
        /// </summary>
        public double? AutoStretchMaxMidpointChange { get; set; }
        /// <summary>White point of the clip (fraction of the full range); 1 keeps the full range.</summary>
        public double WhitePoint { get; set; } = 1;

        public PostProcessingSettings(double redValue, double greenValue, double blueValue, bool isFixedClip, double? clipParameter, bool isFixedStretch, double? stretchParameter, bool autoWhiteBalance, int autoWhiteBalanceAdjustmentPointPercent, double outputImageSaturationChange, int maxStretchChangePercent, int imageStride, bool mirrorHorizontal, bool mirrorVertical, int autoClipMaxPercent, bool allowNegativeStretch, int autoStretchTolerancePercent, double? autoStretchMaxMidpointChange)
        {
            RedValue = redValue;
            GreenValue = greenValue;
            BlueValue = blueValue;
            IsFixedClip = isFixedClip;
            ClipParameter = clipParameter;
            IsFixedStretch = isFixedStretch;
            StretchParameter = stretchParameter;
            AutoWhiteBalance = autoWhiteBalance;
            AutoWhiteBalanceAdjustmentPointPercent = autoWhiteBalanceAdjustmentPointPercent;
            OutputImageSaturationChange = outputImageSaturationChange;
            MaxStretchChangePercent = maxStretchChangePercent;
            ImageStride = imageStride;
            MirrorHorizontal = mirrorHorizontal;
            MirrorVertical = mirrorVertical;
            AutoClipMaxPercent = autoClipMaxPercent;
            AllowNegativeStretch = allowNegativeStretch;
            AutoStretchTolerancePercent = autoStretchTolerancePercent;
            AutoStretchMaxMidpointChange = autoStretchMaxMidpointChange;
        }
    }
}
