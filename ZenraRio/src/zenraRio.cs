/*
 * Wraps the native SxSDK calls for camera information, image capture, serial ports, cooling,
 * shutter and timer in static helpers. readInfoPack turns the raw parameter block, model code and
 * firmware version into an sxInfoPack, using the sxModels table both for the name and for deciding
 * interlacing. makeImage and readImage each run clear, then expose or latch, then read, copying
 * pixels through unmanaged memory into a caller-owned ushort buffer and reordering rows for the
 * M25C. makeExposure only clears and starts the camera timer. Each native buffer is allocated per
 * call and freed in a finally block, and no state is held between calls.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenraRio
{
    /// <summary>
    /// Model codes returned by sxGetCameraModel, paired with display names; readInfoPack matches
    /// the code exactly to choose a name. Some colour codes are built as the base code OR
    /// ColourBit, e.g. H5C = 5 | 128 = 133 and MX7C = 71 | 128 = 199, while others are given as
    /// plain literals.
    /// </summary>
    public class sxModels
    {
        public const Int32 H5 = 5;
        public const String nameH5 = "H5";
        public const Int32 H5C = (H5 | ColourBit);
        public const String nameH5C = "H5C";
        public const Int32 H9 = 9;
        public const String nameH9 = "H9";
        public const Int32 H9C = (H9 | ColourBit);
        public const String nameH9C = "H9C";
        public const Int32 H16 = 16;
        public const String nameH16 = "H16";
        public const Int32 H18 = 18;
        public const String nameH18 = "H18";
        public const Int32 H35 = 35;
        public const String nameH35 = "H35";
        public const Int32 H36 = 36;
        public const String nameH36 = "H36";
        public const Int32 H674 = 86;
        public const String nameH674 = "H674";
        public const Int32 H674C = (182);
        public const String nameH674C = "H674C";
        public const Int32 H694 = 87;
        public const String nameH694 = "H694";
        public const Int32 H694C = (183);
        public const String nameH694C = "H694C";
        public const Int32 H290 = 88;
        public const String nameH290 = "H290";
        public const Int32 MX5 = (69);
        public const String nameMX5 = "MX5";
        public const Int32 MX5C = (132);
        public const String nameMX5C = "MX5C";
        public const Int32 LX1 = (70);
        public const String nameLX1 = "LodeStar";
        public const Int32 MX7 = (71);
        public const String nameMX7 = "MX7";
        public const Int32 MX7C = (MX7 | ColourBit);
        public const String nameMX7C = "MX7C";
        public const Int32 MX8C = 200;
        public const String nameMX8C = "MX8C";
        public const Int32 MX9 = (73);
        public const String nameMX9 = "MX9";
        public const Int32 M25C = 89;
        public const String nameM25C = "M25C";
        public const Int32 M26C = 90;
        public const String nameM26C = "M26C";
        public const Int32 LS9 = 57;
        public const String nameLS9 = "Dont Know";
		public const Int32 SS9 = 25;
        public const String nameSS9 = "SuperStar-M";
        public const Int32 SS9C = (58);
        public const String nameSS9C = "SuperStar-C";
        public const Int32 COST = 23;
        public const String nameCOST = "CoStar";
        public const Int32 BR694 = 32;
        public const String nameBR694 = "BR694";
		public const Int32 H825 = (59);       
		public const String nameH825 = "H825";	
		public const Int32 H825C = (187);
		public const String nameH825C = "H825C";
		public const Int32 USM = 60;
		public const String nameUltraStarM = "UltraStar-M";	
		public const Int32 USC = 188;
		public const String nameUltraStarC = "UltraStar-C";
        /// <summary>
        /// Bit 6 (64) is what readInfoPack tests to flag a model as interlaced, e.g. MX7 = 71 = 64
        /// + 7 has it set.
        /// </summary>
        public const Int32 MxBit = (1 << 6);
        /// <summary>
        /// Bit 7 (128) is combined into some colour model codes; nothing here tests it on its own.
        /// </summary>
        public const Int32 ColourBit = (1 << 7);
    };

    public class sxInfo
    {
        /// <summary>
        /// Reports the version of the managed assembly that defines this object's runtime type,
        /// read from its file on disk, not the native SxSDK version; getUsbVersion gives that.
        /// </summary>
        public String dllVersion
        {
            get
            {
                String filename = Assembly.GetAssembly(GetType()).Location;
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(filename);
                return assemblyName.Version.ToString();
            }
        }
        
        /// <summary>
        /// Returns the raw 32-bit version number of the native SxSDK library, unparsed; no camera
        /// handle is needed.
        /// </summary>
        public static uint getUsbVersion()
        {
            return SxSDKAccess.sxGetDLLVersion();
        }

        /// <summary>
        /// Collects what the wrapper knows about a camera into a fresh sxInfoPack: the parameter
        /// block for camera index 0, capability bits, model name, interlacing and firmware build.
        /// info.result holds only the sxGetCameraParams status; the model and firmware values are
        /// stored but not checked.
        /// </summary>
        public static sxInfoPack readInfoPack(IntPtr camHandle)
        {
            t_sxccd_params camInfo = new t_sxccd_params();
            sxInfoPack info = new sxInfoPack();

            // the SDK may write up to 48 bytes, more than the managed struct's size
            int size = Math.Max(Marshal.SizeOf(camInfo), 48);
            IntPtr pnt = Marshal.AllocHGlobal(size);
            try
            {
                info.result = (int)SxSDKAccess.sxGetCameraParams(camHandle, 0, pnt);
                // Copies the native bytes into the managed struct field by field in declaration
                // order, so the field order and types of t_sxccd_params must match the SDK layout;
                // bytes beyond the struct's size are ignored.
                camInfo = (t_sxccd_params)Marshal.PtrToStructure(pnt, typeof(t_sxccd_params));
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }

            info.imageWidth = camInfo.width;
            info.imageHeight = camInfo.height;
            info.pixelHeight = camInfo.pix_height;
            info.pixelWidth = camInfo.pix_width;
            info.colorMatrix = camInfo.color_matrix;
            info.bitsPerPixel = camInfo.bits_per_pixel;
            // The porch counts become the black-pixel and black-line margins, which sxLatchPixels
            // sub-frame limits must include.
            info.blackPixelsAtStart = camInfo.hfront_porch;
            info.blackPixelsAtEnd = camInfo.hback_porch;
            info.blackLinesAtStart = camInfo.vfront_porch;
            info.blackLinesAtEnd = camInfo.vback_porch;

            // Each capability is a single bit of extra_caps: 1 Star2K, 4 EEPROM, 8 guider, 16
            // cooler, 32 shutter. For example extra_caps = 25 (16 + 8 + 1) sets Star2K, guider and
            // cooler and clears the rest.
            if ((camInfo.extra_caps & 1) > 0)
                info.hasStar2K = true;
            else
                info.hasStar2K = false;
            if ((camInfo.extra_caps & 4) > 0)
                info.hasEEProm = true;
            else
                info.hasEEProm = false;
            if ((camInfo.extra_caps & 8) > 0)
                info.hasGuider = true;
            else
                info.hasGuider = false;
            if ((camInfo.extra_caps & 16) > 0)
                info.hasCooler = true;
            else
                info.hasCooler = false;
            if ((camInfo.extra_caps & 32) > 0)
                info.hasShutter = true;
            else
                info.hasShutter = false;

            // The UInt16 model code is widened to int; a code with no case below keeps the name
            // "Unknown".
            info.cameraModel = SxSDKAccess.sxGetCameraModel(camHandle);
            info.cameraName = "Unknown";
            switch (info.cameraModel)
            {
                case sxModels.MX5:
                    info.cameraName = sxModels.nameMX5;
                    break;
                case sxModels.MX5C:
                    info.cameraName = sxModels.nameMX5C;
                    break;
                case sxModels.MX7:
                    info.cameraName = sxModels.nameMX7;
                    break;
                case sxModels.MX7C:
                    info.cameraName = sxModels.nameMX7C;
                    break;
                case sxModels.MX8C:
                    info.cameraName = sxModels.nameMX8C;
                    break;
                case sxModels.MX9:
                    info.cameraName = sxModels.nameMX9;
                    break;
                case sxModels.M25C:
                    info.cameraName = sxModels.nameM25C;
                    break;
                case sxModels.M26C:
                    info.cameraName = sxModels.nameM26C;
                    break;
                case sxModels.H5:
                    info.cameraName = sxModels.nameH5;
                    break;
                case sxModels.H5C:
                    info.cameraName = sxModels.nameH5C;
                    break;
                case sxModels.H9:
                    info.cameraName = sxModels.nameH9;
                    break;
                case sxModels.H9C:
                    info.cameraName = sxModels.nameH9C;
                    break;
                case sxModels.H16:
                    info.cameraName = sxModels.nameH16;
                    break;
                case sxModels.H18:
                    info.cameraName = sxModels.nameH18;
                    break;
                case sxModels.H35:
                    info.cameraName = sxModels.nameH35;
                    break;
                case sxModels.H36:
                    info.cameraName = sxModels.nameH36;
                    break;
                case sxModels.H290:
                    info.cameraName = sxModels.nameH290;
                    break;
                case sxModels.H694:
                    info.cameraName = sxModels.nameH694;
                    break;
                case sxModels.H674:
                    info.cameraName = sxModels.nameH674;
                    break;
				case sxModels.H694C:
                    info.cameraName = sxModels.nameH694C;
                    break;
                case sxModels.H674C:
                    info.cameraName = sxModels.nameH674C;
                    break;
				case sxModels.SS9:
                    info.cameraName = sxModels.nameSS9;
                    break;
                case sxModels.SS9C:
                    info.cameraName = sxModels.nameSS9C;
                    break;
				case sxModels.COST:
                    info.cameraName = sxModels.nameCOST;
                    break;
				case sxModels.BR694:
                    info.cameraName = sxModels.nameBR694;
                    break;
				case sxModels.LX1:
                    info.cameraName = sxModels.nameLX1;
                    break;
				case sxModels.H825:
                    info.cameraName = sxModels.nameH825;
                    break;
				case sxModels.H825C:
                    info.cameraName = sxModels.nameH825C;
                    break;
				case sxModels.USM:
                    info.cameraName = sxModels.nameUltraStarM;
                    break;
				case sxModels.USC:
                    info.cameraName = sxModels.nameUltraStarC;
                    break;
            }

            // A model counts as interlaced when its code has MxBit set or it is the MX5C, minus
            // two exceptions. Traces: MX7 = 71 has bit 64, so true; MX5C = 132 lacks it but
            // matches by value, so true; LX1 = 70 and M25C = 89 both have bit 64 but are excluded,
            // so false.
            if (((info.cameraModel & sxModels.MxBit) > 0 || info.cameraModel == sxModels.MX5C)
				&& info.cameraModel != sxModels.M25C && info.cameraModel != sxModels.LX1)
                info.isInterlaced = true;
            else
                info.isInterlaced = false;

            // The build number stays 0 unless the firmware is new enough to be asked for one.
            info.buildNumber = 0;
            int fwVersion = (int)SxSDKAccess.sxGetFirmwareVersion(camHandle);
            // The 32-bit version splits into a high 16-bit major part and a low 16-bit minor part,
            // e.g. 0x00010010 gives 1 and 16.
            info.upperFirmwareVersion = fwVersion >> 16;
            info.lowerFirmwareVersion = (int)((fwVersion) & 0xFFFF);
            // Only firmware 1.16 or later is queried for a build number: 1.16 and 2.0 qualify,
            // 1.15 and any 0.x do not.
            if (info.upperFirmwareVersion > 1 || (info.upperFirmwareVersion == 1 && info.lowerFirmwareVersion >= 16))
                info.buildNumber = SxSDKAccess.sxGetBuildNumber(camHandle);
            return info;
        }
    }

    /// <summary>
    /// Capture and readout helpers. Each pixel is 16 bits, and the caller's pixelBuffer must
    /// already hold at least the computed pixel count, because Buffer.BlockCopy throws rather than
    /// growing it.
    /// </summary>
    public class sxImage
    {
        /// <summary>
        /// Only reads; any clearing, exposing or latching must already have been done by the
        /// caller. Returns the sxReadPixels status.
        /// </summary>
        public static int getPixels(IntPtr camHandle, int numberOfPixels, ref ushort[] pixelBuffer)
        {
            int res = 0;
            short[] arr = new short[numberOfPixels];
            int size = Marshal.SizeOf(arr[0]) * numberOfPixels;
            IntPtr pnt = Marshal.AllocHGlobal(size);
            try
            {
                // Data moves from the native buffer to a short[] via Marshal.Copy, then into
                // pixelBuffer as raw bytes (2 per pixel), so values above 32767 keep their bit
                // pattern and read back correctly as ushort.
                res = SxSDKAccess.sxReadPixels(camHandle, pnt, (uint)numberOfPixels);
                Marshal.Copy(pnt, arr, 0, numberOfPixels);
                Buffer.BlockCopy(arr, 0, pixelBuffer, 0, numberOfPixels * 2);
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }
            return res;
        }

        /// <summary>
        /// Takes one image in blocking fashion: wipe all pixels, expose for exposureTime
        /// milliseconds (timed or gated), then read. Camera index 1 is used when useGuider is set,
        /// else 0. res is overwritten at each step, so only the sxReadPixels status is returned.
        /// </summary>
        public static int makeImage(sxExposurePack exposureInfo, ref ushort[] pixelBuffer)
        {
            int res = 0;
            IntPtr pnt = new IntPtr();

            try
            {
                // Integer division drops any partial bin, e.g. width 1000 with xBin 3 gives 333
                // columns; 1000 x 800 at 2x2 binning gives 500 * 400 = 200000 pixels. A zero bin
                // throws DivideByZeroException, which surfaces wrapped as ApplicationException.
                int numberOfPixels = (exposureInfo.imageWidth / exposureInfo.xBin) * (exposureInfo.imageHeight / exposureInfo.yBin);
                int k = 0;
                int m = 0;
                int y = 0;
                int w = 0;
                int hw = 0;
                int j = 0;
                // The model is read before capture so the M25C reordering can be decided after
                // readout.
                ushort model = SxSDKAccess.sxGetCameraModel(exposureInfo.camHandle);
                UInt16 width = exposureInfo.imageWidth;
                UInt16 height = exposureInfo.imageHeight;
                UInt16 xoffset = exposureInfo.xOffset;
                UInt16 yoffset = exposureInfo.yOffset;
                // hw is half a binned row, the width of each of the two halves the M25C data is
                // split into.
                hw = width / exposureInfo.xBin / 2;

                // Wiping all pixels first means the exposure starts from a cleared sensor; both
                // expose calls block until done, so reading can follow straight away.
                res = SxSDKAccess.sxClearPixels(exposureInfo.camHandle, SxSDKAccess.CCD_WIPE_ALL, (UInt16)(exposureInfo.useGuider ? 1 : 0));
                if (!exposureInfo.useGated)
                    res = SxSDKAccess.sxExposePixels(exposureInfo.camHandle, exposureInfo.flags, (UInt16)(exposureInfo.useGuider ? 1 : 0), xoffset, yoffset,
                           width, height, exposureInfo.xBin, exposureInfo.yBin, exposureInfo.exposureTime);
                else
                    res = SxSDKAccess.sxExposePixelsGated(exposureInfo.camHandle, exposureInfo.flags, (UInt16)(exposureInfo.useGuider ? 1 : 0), xoffset, yoffset,
                           width, height, exposureInfo.xBin, exposureInfo.yBin, exposureInfo.exposureTime);

                short[] arr = new short[numberOfPixels];
                int size = Marshal.SizeOf(arr[0]) * numberOfPixels;
                // pnt starts as IntPtr.Zero, so if anything throws before this allocation the
                // finally block's FreeHGlobal does nothing.
                pnt = Marshal.AllocHGlobal(size);
                res = SxSDKAccess.sxReadPixels(exposureInfo.camHandle, pnt, (uint)numberOfPixels);
                Marshal.Copy(pnt, arr, 0, numberOfPixels);
                Buffer.BlockCopy(arr, 0, pixelBuffer, 0, numberOfPixels * 2);
                
                if (model == sxModels.M25C)
                {
                    //this camera transfers each row interleaved: split it into its left and right halves
                    UInt16[] expPixels = new UInt16[numberOfPixels];
                    // A copy is needed because the reorder writes into the same array it reads
                    // from. For a binned row of 8 with hw 4, a0 b0 a1 b1 a2 b2 a3 b3 becomes a0 a1
                    // a2 a3 b0 b1 b2 b3: even positions fill the left half, odd ones the right.
                    // With an odd row width the last pixel of each row stays in place.
                    for (j = 0; j < numberOfPixels; j++)
                        expPixels[j] = pixelBuffer[j];
                    for (y = 0; y < height / exposureInfo.yBin; y++)
                    {
                        k = y * (width / exposureInfo.xBin);
                        m = k;
                        for (w = 0; w < hw; w++)
                        {
                            pixelBuffer[k] = expPixels[m]; m++;
                            pixelBuffer[k + hw] = expPixels[m]; m++;
                            k++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is rethrown as ApplicationException with the original as
                // InnerException; the native buffer is still freed by the finally block.
                throw new ApplicationException("ZenraRio Exception", ex);
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }
            return res;
        }

        /// <summary>
        /// Like makeImage but without wiping or exposing: the clear uses CCD_FLAGS_NOWIPE_FRAME,
        /// which leaves the current frame undisturbed, then sxLatchPixels latches it and the pixels
        /// are read at once. makeExposure wipes and runs the timer without reading, so the two can
        /// be called in that order.
        /// </summary>
        public static int readImage(sxExposurePack exposureInfo, ref ushort[] pixelBuffer)
        {
            int res = 0;
            IntPtr pnt = new IntPtr();

            try
            {
                int numberOfPixels = (exposureInfo.imageWidth / exposureInfo.xBin) * (exposureInfo.imageHeight / exposureInfo.yBin);
                int k = 0;
                int m = 0;
                int y = 0;
                int w = 0;
                int hw = 0;
                int j = 0;
                ushort model = SxSDKAccess.sxGetCameraModel(exposureInfo.camHandle);
                UInt16 width = exposureInfo.imageWidth;
                UInt16 height = exposureInfo.imageHeight;
                UInt16 xoffset = exposureInfo.xOffset;
                UInt16 yoffset = exposureInfo.yOffset;
                hw = width / exposureInfo.xBin / 2;

                res = SxSDKAccess.sxClearPixels(exposureInfo.camHandle, SxSDKAccess.CCD_FLAGS_NOWIPE_FRAME, (UInt16)(exposureInfo.useGuider ? 1 : 0));
                // The read below starts right after this call with no wait in between.
                res = SxSDKAccess.sxLatchPixels(exposureInfo.camHandle, exposureInfo.flags, (UInt16)(exposureInfo.useGuider ? 1 : 0), xoffset, yoffset,
                           width, height, exposureInfo.xBin, exposureInfo.yBin);

                short[] arr = new short[numberOfPixels];
                int size = Marshal.SizeOf(arr[0]) * numberOfPixels;
                pnt = Marshal.AllocHGlobal(size);
                res = SxSDKAccess.sxReadPixels(exposureInfo.camHandle, pnt, (uint)numberOfPixels);
                Marshal.Copy(pnt, arr, 0, numberOfPixels);
                Buffer.BlockCopy(arr, 0, pixelBuffer, 0, numberOfPixels * 2);

                if (model == sxModels.M25C)
                {
                    //this camera transfers each row interleaved: split it into its left and right halves
                    UInt16[] expPixels = new UInt16[numberOfPixels];
                    // Same in-place M25C reorder as in makeImage, with the same even-left,
                    // odd-right split.
                    for (j = 0; j < numberOfPixels; j++)
                        expPixels[j] = pixelBuffer[j];
                    for (y = 0; y < height / exposureInfo.yBin; y++)
                    {
                        k = y * (width / exposureInfo.xBin);
                        m = k;
                        for (w = 0; w < hw; w++)
                        {
                            pixelBuffer[k] = expPixels[m]; m++;
                            pixelBuffer[k + hw] = expPixels[m]; m++;
                            k++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("ZenraRio Exception", ex);
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }
            return res;
        }

        /// <summary>
        /// Wipes the sensor and starts the camera timer at exposureTime milliseconds without
        /// reading any pixels. With waitForExposureCompleted set it busy-polls sxGetTimer, with no
        /// sleep, until the timer reads 0. Returns the sxClearPixels status; the setTimer result is
        /// discarded.
        /// </summary>
        public static int makeExposure(sxExposurePack exposureInfo, bool waitForExposureCompleted)
        {
            int res = 0;

            try
            {
                res = SxSDKAccess.sxClearPixels(exposureInfo.camHandle, SxSDKAccess.CCD_WIPE_ALL, (UInt16)(exposureInfo.useGuider ? 1 : 0));
                sxUtilities.setTimer(exposureInfo.camHandle, exposureInfo.exposureTime);
                if (waitForExposureCompleted)
                    while (SxSDKAccess.sxGetTimer(exposureInfo.camHandle) != 0) { };
            }
            catch (Exception ex)
            {
                throw new ApplicationException("ZenraRio Exception", ex);
            }

            return res;
        }
    }

    /// <summary>
    /// Moves bytes between managed arrays and a camera's serial ports through temporary native
    /// buffers.
    /// </summary>
    public class sxSerialPort
    {
        /// <summary>
        /// Reads numberOfChars bytes from the port into a native buffer sized to serialBuffer, then
        /// copies the whole buffer length back, so serialBuffer must be at least numberOfChars
        /// long. An empty array throws IndexOutOfRangeException at serialBuffer[0] before anything
        /// is allocated.
        /// </summary>
        public static uint receiveSerialData(IntPtr camHandle, int camIndex, UInt16 portIndex, UInt16 numberOfChars, ref byte[] serialBuffer)
        {
            uint result = 0;
            int size = Marshal.SizeOf(serialBuffer[0]) * serialBuffer.Length;
            IntPtr pnt = Marshal.AllocHGlobal(size);
            try
            {
                result = SxSDKAccess.sxReadSerialPort(camHandle, portIndex, numberOfChars, pnt);
                Marshal.Copy(pnt, serialBuffer, 0, serialBuffer.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }
            return result;
        }
        
        /// <summary>
        /// Copies only the first numberOfChars bytes into the native buffer before writing; a
        /// numberOfChars larger than sendBuffer.Length makes Marshal.Copy throw before anything is
        /// sent. flush is passed through unchanged.
        /// </summary>
        public static uint sendSerialData(IntPtr camHandle, int camIndex, UInt16 portIndex, UInt16 flush, UInt16 numberOfChars, ref byte[] sendBuffer)
        {
            uint result = 0;
            int size = Marshal.SizeOf(sendBuffer[0]) * sendBuffer.Length;
            IntPtr pnt = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(sendBuffer, 0, pnt, numberOfChars);
                result = SxSDKAccess.sxWriteSerialPort(camHandle, portIndex, flush, numberOfChars, pnt);
            }
            finally
            {
                Marshal.FreeHGlobal(pnt);
            }
            return result;
        }
    }
    
    /// <summary>
    /// Thin wrappers over single SDK calls, plus cooler helpers that convert between Celsius and
    /// the SDK's integer form, (degrees + 273) x 10.
    /// </summary>
    public class sxUtilities
    {
        public static void resetCamera(IntPtr camHandle)
        {
            SxSDKAccess.sxReset(camHandle);
        }

        /// <summary>
        /// The byte is handed straight to sxSetSTAR2000, and its UInt32 return is cast to int.
        /// </summary>
        public static int setGuiderPort(IntPtr camHandle, byte portValue)
        {
            return (int)SxSDKAccess.sxSetSTAR2000(camHandle, portValue);
        }

        public static int openShutter(IntPtr camHandle)
        {
            return SxSDKAccess.sxSetShutter(camHandle, 0);
        }
        
        public static int closeShutter(IntPtr camHandle)
        {
            return SxSDKAccess.sxSetShutter(camHandle, 1);
        }

        /// <summary>
        /// Sends on/off and the set point, then fills coolerState and currentTemperature from the
        /// values the SDK writes back, and returns the same object it was given.
        /// </summary>
        public static sxCoolerPack cooler(sxCoolerPack coolerInfo)
        {
            Int16 statusTemp = 0;
            // Celsius to the SDK's integer form, truncated: -10.0 gives (263) x 10 = 2630, and
            // -12.25 gives 2607.5, stored as 2607.
            UInt16 setTemp = (UInt16)((coolerInfo.setPoint + 273.0) * 10.0);
            Byte coolerON = 0;
            if (coolerInfo.coolerON)
                coolerON = 1;
            // Two small native slots receive the reported temperature (16-bit) and status (1
            // byte); both are freed in the finally block.
            int temperatureSize = Marshal.SizeOf(statusTemp);
            IntPtr temperaturePointer = Marshal.AllocHGlobal(temperatureSize);
            int statusSize = Marshal.SizeOf(coolerON);
            IntPtr statusPointer = Marshal.AllocHGlobal(statusSize);
            try
            {
                coolerInfo.result = SxSDKAccess.sxSetCooler(coolerInfo.camHandle, coolerON, setTemp, statusPointer, temperaturePointer);
                statusTemp = Marshal.ReadInt16(temperaturePointer);
                // coolerON is reused to hold the reported status, so any nonzero byte counts as
                // on.
                coolerON = Marshal.ReadByte(statusPointer, 0);
                if (coolerON > 0)
                    coolerInfo.coolerState = true;
                else
                    coolerInfo.coolerState = false;
                // Inverse conversion, e.g. a reported 2530 gives (2530 - 2730) / 10 = -20.0
                // degrees.
                coolerInfo.currentTemperature = (Single)((statusTemp - 2730) / 10.0);
            }
            finally
            {
                Marshal.FreeHGlobal(temperaturePointer);
                Marshal.FreeHGlobal(statusPointer);
            }
            return coolerInfo;
        }

        /// <summary>
        /// Returns only the temperature in Celsius, using the same conversion as cooler, e.g. a
        /// reported 2780 gives 5.0.
        /// </summary>
        public static Single coolerTemp(IntPtr camHandle)
        {
            Int16 statusTemp = 0;
            Byte coolerState = 0;
            Single currentTemperature = 100;
            int result;
            int temperatureSize = Marshal.SizeOf(statusTemp);
            IntPtr temperaturePointer = Marshal.AllocHGlobal(temperatureSize);
            int statusSize = Marshal.SizeOf(coolerState);
            IntPtr statusPointer = Marshal.AllocHGlobal(statusSize);
            try
            {
                result = SxSDKAccess.sxGetCoolerTemp(camHandle, statusPointer, temperaturePointer);
                statusTemp = Marshal.ReadInt16(temperaturePointer);
                currentTemperature = (Single)((statusTemp - 2730) / 10.0);
            }
            finally
            {
                Marshal.FreeHGlobal(temperaturePointer);
                Marshal.FreeHGlobal(statusPointer);
            }
            return currentTemperature;
        }

        /// <summary>
        /// makeExposure sets this to exposureTime and treats a getTimer reading of 0 as the end of
        /// the exposure.
        /// </summary>
        public static int setTimer(IntPtr camHandle, UInt32 time)
        {
            return (int)SxSDKAccess.sxSetTimer(camHandle, time);
        }

        public static UInt32 getTimer(IntPtr camHandle)
        {
            return SxSDKAccess.sxGetTimer(camHandle);
        }
    }
}
