using System;
using System.Runtime.InteropServices;

namespace ZenraRio
{
    public class SxSDKAccess
    {
        // values for sxClearPixel and sxLatchPixels 
        public const UInt16 CCD_WIPE_ALL = 0; // wipe all pixels (field, frame, register) before latching exposure
        public const UInt16 CCD_FLAGS_FIELD_ODD = 1; // wipe odd field before latching exposure
        public const UInt16 CCD_FLAGS_FIELD_EVEN = 2; // wipe even field before latching exposure
        public const UInt16 CCD_FLAGS_FIELD_BOTH = 3; // wipe both fields before latching exposure
        public const UInt16 CCD_FLAGS_SPARE2 = 4; // not used
        public const UInt16 CCD_FLAGS_NOWIPE_FRAME = 8; // leave current CCD frame undisturbed before latching exposure
        public const UInt16 CCD_FLAGS_SPARE4 = 16; // not used
        public const UInt16 CCD_FLAGS_TDI = 32; // latch pixels continuously until abort - add to clearPixel
        public const UInt16 CCD_FLAGS_NOCLEAR_FRAME = 64; // do not clear frame - use value that was in frame already - add to latchPixel
        public const UInt16 CCD_FLAGS_NOCLEAR_REGISTER = 128; // do not clear register - use value that was in register already - add to latchPixels & readPixels
        public const UInt16 CCD_FLAGS_SPARE8 = 1; // spare flag for future use
        public const UInt16 CCD_FLAGS_SPARE9 = 2; // spare flag for future use
        public const UInt16 CCD_FLAGS_SPARE10 = 4; // spare flag for future use
        public const UInt16 CCD_FLAGS_SPARE11 = 8; // spare flag for future use
        public const UInt16 CCD_FLAGS_SPARE12 = 16; // spare flag for future use
        public const UInt16 CCD_FLAGS_SHUTTER_MANUAL = 32; // control shutter directly with sxSetShutter()
        public const UInt16 CCD_FLAGS_SHUTTER_OPEN = 64; // open shutter before starting exposure
        public const UInt16 CCD_FLAGS_SHUTTER_CLOSE = 128; // close shutter before starting exposure

        //
        //	sxOpen - finds the set of cameras currently attached to the system
        //	returns the number of camera handles it has found in the supplied array - no more than 8 will be found and 
        //  the array should have room for 8. The order of the handles will always be guide camera first,
        //	If only a single camera is returned it should be the guide camera.
        //  A return of -1 indicates an error in the USB driver level
        //
        [DllImport("SxSDK")] public static extern int sxOpen([Out] IntPtr[] sxHandle);

        //
        //  sxClose - closes an open handle
        //
        [DllImport("SxSDK")] public static extern int sxClose(IntPtr sxHandle);

        //
        // returns the 32-bit value of the firmware version number
        //
        [DllImport("SxSDK")] internal static extern UInt32 sxGetFirmwareVersion(IntPtr sxHandle);

        //
        // returns the 16-bit value of the build number
        //
        [DllImport("SxSDK")] internal static extern UInt16 sxGetBuildNumber(IntPtr sxHandle);

        //
        // sxReset - this function forces the cameras to re-read their firmware and
        //  should be called only when the application is closing
        //
        [DllImport("SxSDK")] internal static extern int sxReset(IntPtr sxHandle);

        //
        // causes the CCDs to be cleared with the flags and camera parameters given
        // this should be called only when the CCD parameters have been changed (via the flags)
        // this should be called only at program startup and after calling sxOptions.
        // the image buffer should also be cleared when this function is called
        //
        [DllImport("SxSDK")] internal static extern int sxClearPixels(IntPtr sxHandle, UInt16 flags, UInt16 camIndex);

        ///////////////sxLatchPixels //////////////////////
        //
        // the main camera exposure function, this should be called once for each image required.
        // The width and height parameters should usually be the full value of the sensor, while
        // xoffset and yoffset are used to allow sub-frame operation The subframe limits must
        // include the values of CCD_HFRONT_PORCH etc.
        // the function starts the exposure and returns immediately.
        //
        [DllImport("SxSDK")] internal static extern int sxLatchPixels(IntPtr sxHandle, UInt16 flags, UInt16 camIndex, UInt16 xoffset, UInt16 yoffset, UInt16 width, UInt16 height, UInt16 xbin, UInt16 ybin);

        ///////////////sxExposePixels /////////////////
        //
        // exposes the CCD for the exact length of time indicated. This function blocks in the driver level for that long.
        // sxHandle = handle of camera.
        // flags and the sub-frame parameters are the same as for sxLatchPixels, as is the status
        // The parameter "msec" is expressed in milliseconds.
        //
        [DllImport("SxSDK")] public static extern int sxExposePixels(IntPtr sxHandle, UInt16 flags, UInt16 camIndex, UInt16 xoffset, UInt16 yoffset, UInt16 width, UInt16 height, UInt16 xbin, UInt16 ybin, UInt32 msec);

        ///////sxExposePixelsGated /////////
        //
        // exposes the CCD for the exact length of time indicated as measured from TTL pulses. 
        // Only the SuperSTAR models can use TriggerCCD and this function, this function blocks until the exposure is complete
        // sxHandle = handle of camera.
        // flags and the sub-frame parameters are the same as for sxLatchPixels, as is the status
        // The parameter "msec" is expressed in milliseconds.
        //
        [DllImport("SxSDK")] internal static extern int sxExposePixelsGated(IntPtr sxHandle, UInt16 flags, UInt16 camIndex, UInt16 xoffset, UInt16 yoffset, UInt16 width, UInt16 height, UInt16 xbin, UInt16 ybin, UInt32 msec);

        ///////sxReadPixels ////////////////////////
        //
        // causes the pixel data from the camera to be read into the supplied array which must be pixelCountSize elements long.
        // pixelCountSize should be calculated as (width/xbin)*(height/ybin)
        // If the exposure has just happened (via either  ExposePixels call)
        // then the CLEAR_REGISTER flag should not be set.
        // if the exposure has been read into the CCD frame (with sxLatchPixels),
        // then the CLEAR_REGISTER flag should be set, and the ExposePixels TDI flag should not be set.
        ///////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern int sxReadPixels(IntPtr sxHandle, IntPtr pixels, UInt32 count);

        ///////// sxSetShutter /////////////////
        //
        //  Sets the shutter manually. State = 0 means OPEN  state = 1 means close
        ////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern int sxSetShutter(IntPtr sxHandle, UInt16 state);

        ///////// sxSetTimer /////////////////
        //
        //  Sets the internal microsecond timer. The  parameter "msec" is expressed in milliseconds.
        ////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxSetTimer(IntPtr sxHandle, UInt32 msec);

        ///////// sxGetTimer /////////////////
        //
        //  Gets the current value of the microsecond timer. This count is expressed in milliseconds.
        ////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxGetTimer(IntPtr sxHandle);

        ///////////////sxGetCameraParams//////////////////
        //
        // returns the information about the camera. The length of this
        // structure varies, so the pointer should be allocated with 48 bytes.
        // as this is the current maximum space the structure could possibly find itself in.
        ///////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxGetCameraParams(IntPtr sxHandle, UInt16 camIndex, IntPtr camInfoPtr);

        //
        //  sxSetSTAR2000 - Sets the STAR2000 register (if valid) on STAR2K equipped cameras
        //
        [DllImport("SxSDK")] internal static extern UInt32 sxSetSTAR2000(IntPtr sxHandle, Byte star2K);

        ////// sxSetSerialPort ////////////////////////////
        //
        //  sets the requested serial port property to a given value.
        //  CURRENT_UBAUD will usually return "1" which means it cannot be changed.
        //  in the other cases, a return value of "1" indicates that the requested setting is now in effect
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxSetSerialPort(IntPtr sxHandle, UInt16 portIndex, UInt16 property, UInt32 value);

        ////// sxGetSerialPort ////////////////////////////
        //
        //  gets the value of the checked setting, no errors are defined
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt16 sxGetSerialPort(IntPtr sxHandle, UInt16 portIndex, UInt16 property);


        ////// sxWriteSerialPort ////////////////////////////
        //
        //  puts the given characters on the given port, a return value of "1" indicates the given number of characters were transmitted.
        //  Serial port transmission is asynchronous and any call to this function will block until all the characters have been accepted
        //  by the serial port buffer. The flush parameter, if set, will ensure that all the characters have been literally transmitted
        //  before the function returns.
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxWriteSerialPort(IntPtr sxHandle, UInt16 portIndex, UInt16 flush, UInt16 count, IntPtr data);

        ////// sxReadSerialPort ////////////////////////////
        //
        //  reads the given number of characters from the given port, a return value of "1" indicates the given number are now in the data array.
        //  non-existent or unread characters have been set to "0" and should be ignored.
        //  Serial port reception is asynchronous and any call to this function can block until the requested number of 
        //  characters are available. In the case of the serial buffer being exhausted with characters, the function will timeout and
        //  any remaining requested characters will be filled with flaky stuff.
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxReadSerialPort(IntPtr sxHandle, UInt16 portIndex, UInt16 count, IntPtr data);

        ////// sxGetCameraModel ////////////////////////////
        //
        //  Gets the exact model of the selected camera.
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt16 sxGetCameraModel(IntPtr sxHandle);

        ////// sxReadEEPROM ////////////////////////////
        //
        //  Reads from EEPROM. The count should be the exact number of bytes in the array
        ////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt16 sxReadEEPROM(IntPtr sxHandle, UInt16 address, UInt16 count, byte[] data);

        ////////sxSetCooler ///////////////////////////
        //
        // turns the cooler ON or OFF, and should run the
        //  PID loop to control the cooling action
        /////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt16 sxSetCooler(IntPtr sxHandle, Byte status, UInt16 SetTemp, IntPtr RetStatus, IntPtr RetTemp);

        ////////sxGetCoolerTemp ///////////////////////////
        //
        // returns the current cooler status and temperature
        /////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt16 sxGetCoolerTemp(IntPtr sxHandle, IntPtr RetStatus, IntPtr RetTemp);
		
		////sxGetDLLVersion ///////////////////////////
        //
        // returns the current version of the Sx Dll
        /////////////////////////////////////////////////////
        [DllImport("SxSDK")] internal static extern UInt32 sxGetDLLVersion();
    }

    public class sxInfoPack
    {
        public Int32 imageWidth = 100;
        public Int32 imageHeight = 100;
        public Single pixelWidth = 0;
        public Single pixelHeight = 0;
        public Int32 colorMatrix = 1;
        public Byte bitsPerPixel = 16;
        public Boolean isInterlaced = false;
        public Boolean hasStar2K = false;
        public Boolean hasEEProm = false;
        public Boolean hasGuider = false;
        public Boolean hasCooler = false;
        public Boolean hasShutter = false;
        public Int32 cameraModel = 0;
        public String cameraName = "noCamera";
        public Int32 blackPixelsAtStart = 1;
        public Int32 blackPixelsAtEnd = 1;
        public Int32 blackLinesAtStart = 1;
        public Int32 blackLinesAtEnd = 1;
        public Int32 upperFirmwareVersion = 0;
        public Int32 lowerFirmwareVersion = 0;
        public Int32 buildNumber = 1;
        public Int32 result = 0;
    }

    public struct t_sxccd_params 
    {
        public UInt16 hfront_porch;
	    public UInt16 hback_porch;
	    public UInt16 width;
	    public UInt16 vfront_porch;
	    public UInt16 vback_porch;
	    public UInt16 height;
	    public Single pix_width;
	    public Single pix_height;
	    public UInt16 color_matrix;
	    public Byte bits_per_pixel;
	    public Byte num_serial_ports;
	    public Byte extra_caps;
	    public Byte vclk_delay;
    }

    public class sxExposurePack
    {
        public IntPtr camHandle = IntPtr.Zero;
        public UInt16 flags = 3;
        public Boolean useGuider = false;
        public Boolean useGated = false;
        public UInt16 xOffset = 0;
        public UInt16 yOffset = 0;
        public UInt16 imageWidth = 100;
        public UInt16 imageHeight = 100;
        public UInt16 xBin = 1;
        public UInt16 yBin = 1;
        public UInt32 exposureTime = 100;
    }

    public class sxCoolerPack
    {
        public IntPtr camHandle = IntPtr.Zero;
        public Boolean coolerON = false;
        public Boolean coolerState = false;
        public Single setPoint = 0;
        public Single currentTemperature = 20;
        public Int32 result = 0;
    }
}
