/*
 * Bindings of the ZWO ASI camera SDK's C library (ASICamera2): the types and calls the ZWO camera
 * and its selector use (ASI_IMG_TYPE is in ASI_IMG_TYPE.cs). The SDK's C "long" is 32-bit on
 * Windows, so it is int here; exposure times are in microseconds and temperatures in tenths of a
 * degree Celsius.
 */
using System.Runtime.InteropServices;

namespace SyvoMex.Common.Infrastructure.Interop.ASICameraDll2
{
    /// <summary>
    /// Numbered to match the native enum, since it is marshalled as a plain int inside
    /// ASI_CAMERA_INFO; changing a value would misread the camera's colour layout.
    /// </summary>
    public enum ASI_BAYER_PATTERN
    {
        ASI_BAYER_RG = 0,
        ASI_BAYER_BG = 1,
        ASI_BAYER_GR = 2,
        ASI_BAYER_GB = 3
    }

    /// <summary>
    /// An int-backed enum rather than a C# bool, so struct fields and arguments carry the native 0
    /// or 1 at a fixed int width.
    /// </summary>
    public enum ASI_BOOL
    {
        ASI_FALSE = 0,
        ASI_TRUE = 1
    }

    /// <summary>
    /// Only ASI_SUCCESS has an explicit value and the rest count up by one, so
    /// ASI_ERROR_INVALID_INDEX is 1 and ASI_ERROR_GENERAL_ERROR is 16; inserting or reordering a
    /// member would shift every later code.
    /// </summary>
    public enum ASI_ERROR_CODE
    {
        ASI_SUCCESS = 0,
        ASI_ERROR_INVALID_INDEX,
        ASI_ERROR_INVALID_ID,
        ASI_ERROR_INVALID_CONTROL_TYPE,
        ASI_ERROR_CAMERA_CLOSED,
        ASI_ERROR_CAMERA_REMOVED,
        ASI_ERROR_INVALID_PATH,
        ASI_ERROR_INVALID_FILEFORMAT,
        ASI_ERROR_INVALID_SIZE,
        ASI_ERROR_INVALID_IMGTYPE,
        ASI_ERROR_OUTOF_BOUNDARY,
        ASI_ERROR_TIMEOUT,
        ASI_ERROR_INVALID_SEQUENCE,
        ASI_ERROR_BUFFER_TOO_SMALL,
        ASI_ERROR_VIDEO_MODE_ACTIVE,
        ASI_ERROR_EXPOSURE_IN_PROGRESS,
        ASI_ERROR_GENERAL_ERROR
    }

    /// <summary>
    /// Every member is numbered explicitly because this value is what ASIGetControlValue and
    /// ASISetControlValue receive to pick the control.
    /// </summary>
    public enum ASI_CONTROL_TYPE
    {
        ASI_GAIN = 0,
        ASI_EXPOSURE = 1,
        ASI_GAMMA = 2,
        ASI_WB_R = 3,
        ASI_WB_B = 4,
        ASI_OFFSET = 5,
        ASI_BANDWIDTHOVERLOAD = 6,
        ASI_OVERCLOCK = 7,
        ASI_TEMPERATURE = 8,
        ASI_FLIP = 9,
        ASI_AUTO_MAX_GAIN = 10,
        ASI_AUTO_MAX_EXP = 11,
        ASI_AUTO_TARGET_BRIGHTNESS = 12,
        ASI_HARDWARE_BIN = 13,
        ASI_HIGH_SPEED_MODE = 14,
        ASI_COOLER_POWER_PERC = 15,
        ASI_TARGET_TEMP = 16,
        ASI_COOLER_ON = 17
    }

    /// <summary>
    /// Counted from 0, so ASI_EXP_FAILED is 3; ASIGetExpStatus writes one of these through its out
    /// parameter.
    /// </summary>
    public enum ASI_EXPOSURE_STATUS
    {
        ASI_EXP_IDLE = 0,
        ASI_EXP_WORKING,
        ASI_EXP_SUCCESS,
        ASI_EXP_FAILED
    }

    /// <summary>
    /// Sequential layout marshals the fields in declaration order, so adding, removing or
    /// reordering one moves every later field; the Ansi charset makes the ByValTStr buffers one
    /// byte per character.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ASI_CAMERA_INFO
    {
        /// <summary>
        /// An inline 64-character buffer rather than a pointer; the marshaller ends the string at
        /// the first null inside it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;
        public int CameraID;
        public int MaxHeight;
        public int MaxWidth;
        public ASI_BOOL IsColorCam;
        public ASI_BAYER_PATTERN BayerPattern;
        /// <summary>
        /// ByValArray fields are inline blocks of exactly SizeConst elements, so SupportedBins
        /// always holds 16 ints and SupportedVideoFormat 8 values, however many the camera uses.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public int[] SupportedBins;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public ASI_IMG_TYPE[] SupportedVideoFormat;
        public double PixelSize;
        public ASI_BOOL MechanicalShutter;
        public ASI_BOOL ST4Port;
        public ASI_BOOL IsCoolerCam;
        public ASI_BOOL IsUSB3Host;
        public ASI_BOOL IsUSB3Camera;
        public float ElecPerADU;
        public int BitDepth;
        public ASI_BOOL IsTriggerCam;
        /// <summary>
        /// Reserved bytes that belong to the marshalled layout; dropping them would change the
        /// struct's size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Unused;
    }

    /// <summary>
    /// Same layout rules as ASI_CAMERA_INFO: two inline Ansi strings of 64 and 128 characters, then
    /// the range, flags and control type in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ASI_CONTROL_CAPS
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public int MaxValue;
        public int MinValue;
        public int DefaultValue;
        public ASI_BOOL IsAutoSupported;
        public ASI_BOOL IsWritable;
        public ASI_CONTROL_TYPE ControlType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Unused;
    }

    /// <summary>
    /// Without a StructLayout attribute a C# struct is still sequential; the 8 bytes are inline and
    /// are what ASIGetSerialNumber fills.
    /// </summary>
    public struct ASI_ID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] id;
    }

    /// <summary>
    /// The bare library name lets the runtime add the platform's prefix and extension when loading
    /// it. Every call except ASIGetNumOfConnectedCameras returns ASI_ERROR_CODE, and nothing here
    /// throws, so callers must check it.
    /// </summary>
    public static class ASICameraSdk
    {
        private const string Library = "ASICamera2";

        [DllImport(Library)] public static extern int ASIGetNumOfConnectedCameras();
        /// <summary>
        /// Takes cameraIndex where the calls below take cameraId; the info it fills carries a
        /// CameraID field.
        /// </summary>
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetCameraProperty(out ASI_CAMERA_INFO cameraInfo, int cameraIndex);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIOpenCamera(int cameraId);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIInitCamera(int cameraId);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASICloseCamera(int cameraId);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetSerialNumber(int cameraId, out ASI_ID serialNumber);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetNumOfControls(int cameraId, out int numberOfControls);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetControlCaps(int cameraId, int controlIndex, out ASI_CONTROL_CAPS controlCaps);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetControlValue(int cameraId, ASI_CONTROL_TYPE controlType, out int value, out ASI_BOOL isAuto);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASISetControlValue(int cameraId, ASI_CONTROL_TYPE controlType, int value, ASI_BOOL isAuto);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASISetROIFormat(int cameraId, int width, int height, int bin, ASI_IMG_TYPE imageType);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASISetStartPos(int cameraId, int startX, int startY);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIStartExposure(int cameraId, ASI_BOOL isDark);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIStopExposure(int cameraId);
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetExpStatus(int cameraId, out ASI_EXPOSURE_STATUS status);
        /// <summary>
        /// The byte array goes to the native side as a pointer to its data, and bufferSize says how
        /// much may be written there, so it must not exceed buffer.Length.
        /// </summary>
        [DllImport(Library)] public static extern ASI_ERROR_CODE ASIGetDataAfterExp(int cameraId, byte[] buffer, int bufferSize);
    }
}
