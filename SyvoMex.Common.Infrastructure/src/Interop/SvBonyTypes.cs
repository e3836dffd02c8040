/*
 * Managed copies of SVBONY camera SDK enums and structs used for native interop. Enum values and
 * struct field order must match the native layout, because the structs are marshalled with
 * fixed-size inline arrays. Reordering fields or changing a SizeConst would shift every later
 * field when native data is read.
 */
using System.Runtime.InteropServices;

namespace SyvoMex.Common.Infrastructure.Interop
{
    #region Enums

    public enum SVB_BAYER_PATTERN
    {
        SVB_BAYER_RG = 0,
        SVB_BAYER_BG = 1,
        SVB_BAYER_GR = 2,
        SVB_BAYER_GB = 3
    }

    /// <summary>
    /// An int-backed enum rather than a .NET bool, so flags are compared against SVB_TRUE.
    /// </summary>
    public enum SVB_BOOL
    {
        SVB_FALSE = 0,
        SVB_TRUE = 1
    }

    /// <summary>
    /// Image formats of the SVBONY SDK, values as the native library numbers them.
    /// </summary>
    public enum SVB_IMG_TYPE
    {
        SVB_IMG_RAW8 = 0,
        SVB_IMG_RAW10,
        SVB_IMG_RAW12,
        SVB_IMG_RAW14,
        SVB_IMG_RAW16,
        SVB_IMG_Y8,
        SVB_IMG_Y10,
        SVB_IMG_Y12,
        SVB_IMG_Y14,
        SVB_IMG_Y16,
        SVB_IMG_RGB24,
        SVB_IMG_RGB32,
        SVB_IMG_END = -1
    }

    public enum SVB_CAMERA_MODE
    {
        SVB_MODE_NORMAL = 0,
        SVB_MODE_TRIG_SOFT = 1,
        SVB_MODE_TRIG_RISE_EDGE = 2,
        SVB_MODE_TRIG_FALL_EDGE = 3,
        SVB_MODE_TRIG_DOUBLE_EDGE = 4,
        SVB_MODE_TRIG_HIGH_LEVEL = 5,
        SVB_MODE_TRIG_LOW_LEVEL = 6,
        SVB_MODE_END = -1
    }

    /// <summary>
    /// Values are implicit and start at 0 in declaration order, so SVB_GAIN is 0 and
    /// SVB_COOLER_POWER is 17. Inserting a member shifts every later number.
    /// </summary>
    public enum SVB_CONTROL_TYPE
    {
        SVB_GAIN,
        SVB_EXPOSURE,
        SVB_GAMMA,
        SVB_GAMMA_CONTRAST,
        SVB_WB_R,
        SVB_WB_G,
        SVB_WB_B,
        SVB_FLIP,
        SVB_FRAME_SPEED_MODE,
        SVB_CONTRAST,
        SVB_SHARPNESS,
        SVB_SATURATION,
        SVB_AUTO_TARGET_BRIGHTNESS,
        SVB_BLACK_LEVEL,
        SVB_COOLER_ENABLE,
        SVB_TARGET_TEMPERATURE,
        SVB_CURRENT_TEMPERATURE,
        SVB_COOLER_POWER
    }

    #endregion

    #region Structs

    /// <summary>
    /// Struct fields are laid out sequentially by default, so their declaration order here is the
    /// order in memory.
    /// </summary>
    public struct SVB_CAMERA_PROPERTY
    {
        public int MaxHeight;
        public int MaxWidth;
        public SVB_BOOL IsColorCam;
        public SVB_BAYER_PATTERN BayerPattern;

        /// <summary>
        /// Marshalled inline as exactly 16 ints.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public int[] SupportedBins;

        /// <summary>
        /// Eight image-type entries held inline in the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public SVB_IMG_TYPE[] SupportedVideoFormat;

        public int MaxBitDepth;
        public SVB_BOOL IsTriggerCam;
    }

    public struct SVB_CAMERA_PROPERTY_EX
    {
        public SVB_BOOL bSupportPulseGuide;
        public SVB_BOOL bSupportControlTemp;

        /// <summary>
        /// A block of 64 ints that keeps the managed size equal to the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public int[] Unused;
    }

    #endregion
}
