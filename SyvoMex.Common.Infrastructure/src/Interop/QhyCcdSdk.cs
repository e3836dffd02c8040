/*
 * Bindings of the QHY camera SDK's C library (qhyccd): the control ids and calls the QHY camera
 * and QhySdk use. Calls return QHYCCD_SUCCESS (0) or QHYCCD_ERROR; exposure times are in
 * microseconds and temperatures in degrees Celsius.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SyvoMex.Common.Infrastructure.Interop.QhyCcdSdk
{
    /// <summary>
    /// Only the first member is numbered, so the rest count up by one: CONTROL_GAIN is 6,
    /// CONTROL_EXPOSURE 8 and CAM_COLOR 20; these values go to SetQHYCCDParam, GetQHYCCDParam and
    /// IsQHYCCDControlAvailable, so inserting a member would shift every later id.
    /// </summary>
    public enum CONTROL_ID
    {
        CONTROL_BRIGHTNESS = 0,
        CONTROL_CONTRAST,
        CONTROL_WBR,
        CONTROL_WBB,
        CONTROL_WBG,
        CONTROL_GAMMA,
        CONTROL_GAIN,
        CONTROL_OFFSET,
        CONTROL_EXPOSURE,
        CONTROL_SPEED,
        CONTROL_TRANSFERBIT,
        CONTROL_CHANNELS,
        CONTROL_USBTRAFFIC,
        CONTROL_ROWNOISERE,
        CONTROL_CURTEMP,
        CONTROL_CURPWM,
        CONTROL_MANULPWM,
        CONTROL_CFWPORT,
        CONTROL_COOLER,
        CONTROL_ST4PORT,
        CAM_COLOR
    }

    public static class QhyCcdDll
    {
        private const string Library = "qhyccd";

        public const uint QHYCCD_SUCCESS = 0;
        /// <summary>
        /// All 32 bits set, which is -1 when read as a signed int.
        /// </summary>
        public const uint QHYCCD_ERROR = 0xFFFFFFFF;

        /// <summary>IsQHYCCDControlAvailable(CAM_COLOR) returns one of these for a colour camera.</summary>
        public const uint BAYER_GB = 1, BAYER_GR = 2, BAYER_BG = 3, BAYER_RG = 4;

        [DllImport(Library)] public static extern uint InitQHYCCDResource();
        [DllImport(Library)] public static extern uint ReleaseQHYCCDResource();
        [DllImport(Library)] public static extern uint ScanQHYCCD();
        /// <summary>
        /// The StringBuilder's capacity is the buffer size handed to the native side, so the caller
        /// must allocate it large enough before the call; the text comes back as Ansi.
        /// </summary>
        [DllImport(Library, CharSet = CharSet.Ansi)] public static extern uint GetQHYCCDId(uint index, StringBuilder id);
        /// <summary>
        /// Returns a handle instead of a status; every per-camera call below takes it as its first
        /// argument.
        /// </summary>
        [DllImport(Library, CharSet = CharSet.Ansi)] public static extern IntPtr OpenQHYCCD(string id);
        [DllImport(Library)] public static extern uint CloseQHYCCD(IntPtr handle);
        [DllImport(Library)] public static extern uint SetQHYCCDStreamMode(IntPtr handle, byte mode);
        [DllImport(Library)] public static extern uint InitQHYCCD(IntPtr handle);
        [DllImport(Library)] public static extern uint IsQHYCCDControlAvailable(IntPtr handle, CONTROL_ID controlId);
        [DllImport(Library)] public static extern uint SetQHYCCDParam(IntPtr handle, CONTROL_ID controlId, double value);
        /// <summary>
        /// Returns the control's value itself, as a double, rather than a status code.
        /// </summary>
        [DllImport(Library)] public static extern double GetQHYCCDParam(IntPtr handle, CONTROL_ID controlId);
        [DllImport(Library)] public static extern uint GetQHYCCDParamMinMaxStep(IntPtr handle, CONTROL_ID controlId, out double min, out double max, out double step);
        [DllImport(Library)] public static extern uint ControlQHYCCDTemp(IntPtr handle, double targetTemperature);
        /// <summary>
        /// All seven results come back through out parameters; the return value is the status.
        /// </summary>
        [DllImport(Library)] public static extern uint GetQHYCCDChipInfo(IntPtr handle, out double chipWidth, out double chipHeight, out uint imageWidth, out uint imageHeight,
            out double pixelWidth, out double pixelHeight, out uint bitsPerPixel);
        [DllImport(Library)] public static extern uint SetQHYCCDBinMode(IntPtr handle, uint binX, uint binY);
        [DllImport(Library)] public static extern uint SetQHYCCDResolution(IntPtr handle, uint x, uint y, uint width, uint height);
        [DllImport(Library)] public static extern uint SetQHYCCDBitsMode(IntPtr handle, uint bits);
        [DllImport(Library)] public static extern uint GetQHYCCDMemLength(IntPtr handle);
        [DllImport(Library)] public static extern uint ExpQHYCCDSingleFrame(IntPtr handle);
        /// <summary>
        /// No length is passed with imageData, so the caller must allocate it large enough for the
        /// whole frame before the call; the frame's width, height, depth and channels come back
        /// through the out parameters.
        /// </summary>
        [DllImport(Library)] public static extern uint GetQHYCCDSingleFrame(IntPtr handle, out uint width, out uint height, out uint bitsPerPixel, out uint channels, byte[] imageData);
        [DllImport(Library)] public static extern uint CancelQHYCCDExposingAndReadout(IntPtr handle);
    }
}
