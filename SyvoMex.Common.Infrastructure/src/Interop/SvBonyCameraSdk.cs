/*
 * Bindings of the SVBONY camera SDK's C library (SVBCameraSDK): the error codes, camera info and
 * calls the SvBony camera and its selector use, next to the structs of SvBonyTypes.cs. The SDK's C
 * "long" is 32-bit on Windows, so it is int here; exposure times are in microseconds and
 * temperatures in tenths of a degree Celsius.
 */
using System.Runtime.InteropServices;

namespace SyvoMex.Common.Infrastructure.Interop
{
    /// <summary>
    /// Counted from 0 like ASI_ERROR_CODE, with one more member at the end: SVB_ERROR_GENERAL_ERROR
    /// is 16 and SVB_ERROR_INVALID_MODE is 17.
    /// </summary>
    public enum SVB_ERROR_CODE
    {
        SVB_SUCCESS = 0,
        SVB_ERROR_INVALID_INDEX,
        SVB_ERROR_INVALID_ID,
        SVB_ERROR_INVALID_CONTROL_TYPE,
        SVB_ERROR_CAMERA_CLOSED,
        SVB_ERROR_CAMERA_REMOVED,
        SVB_ERROR_INVALID_PATH,
        SVB_ERROR_INVALID_FILEFORMAT,
        SVB_ERROR_INVALID_SIZE,
        SVB_ERROR_INVALID_IMGTYPE,
        SVB_ERROR_OUTOF_BOUNDARY,
        SVB_ERROR_TIMEOUT,
        SVB_ERROR_INVALID_SEQUENCE,
        SVB_ERROR_BUFFER_TOO_SMALL,
        SVB_ERROR_VIDEO_MODE_ACTIVE,
        SVB_ERROR_EXPOSURE_IN_PROGRESS,
        SVB_ERROR_GENERAL_ERROR,
        SVB_ERROR_INVALID_MODE
    }

    /// <summary>
    /// Sequential Ansi layout of three inline 32-character buffers followed by DeviceID and
    /// CameraID; field order and SizeConst values must stay as they are for SVBGetCameraInfo to
    /// fill the fields correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SVB_CAMERA_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string CameraSN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string PortType;
        public uint DeviceID;
        public int CameraID;
    }

    /// <summary>
    /// Unlike the ASI bindings, the ROI call takes the start position together with size and bin,
    /// and the image type is set by a separate call, SVBSetOutputImageType. Every call except
    /// SVBGetNumOfConnectedCameras returns SVB_ERROR_CODE, and nothing here checks it.
    /// </summary>
    public static class SVBCameraSdk
    {
        private const string Library = "SVBCameraSDK";

        [DllImport(Library)] public static extern int SVBGetNumOfConnectedCameras();
        /// <summary>
        /// Takes an index where the other calls take a camera id; the info it fills carries a
        /// CameraID field.
        /// </summary>
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetCameraInfo(out SVB_CAMERA_INFO cameraInfo, int cameraIndex);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBOpenCamera(int cameraId);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBCloseCamera(int cameraId);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetCameraProperty(int cameraId, out SVB_CAMERA_PROPERTY property);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetCameraPropertyEx(int cameraId, out SVB_CAMERA_PROPERTY_EX property);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetSensorPixelSize(int cameraId, out float pixelSize);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetControlValue(int cameraId, SVB_CONTROL_TYPE controlType, out int value, out SVB_BOOL isAuto);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBSetControlValue(int cameraId, SVB_CONTROL_TYPE controlType, int value, SVB_BOOL isAuto);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBSetOutputImageType(int cameraId, SVB_IMG_TYPE imageType);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBSetROIFormat(int cameraId, int startX, int startY, int width, int height, int bin);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBSetCameraMode(int cameraId, SVB_CAMERA_MODE mode);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBStartVideoCapture(int cameraId);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBStopVideoCapture(int cameraId);
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBSendSoftTrigger(int cameraId);
        /// <summary>
        /// The array goes to the native side as a pointer to its data; bufferSize says how much may
        /// be written there, so it must not exceed buffer.Length.
        /// </summary>
        [DllImport(Library)] public static extern SVB_ERROR_CODE SVBGetVideoData(int cameraId, byte[] buffer, int bufferSize, int waitMilliseconds);
    }
}
