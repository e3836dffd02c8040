/*
 * Device stand-in for the SVBONY camera SDK library (SVBCameraSDK): one simulated colour camera
 * with a cooler, so the program's SvBony camera code runs without the hardware. In soft-trigger
 * mode SVBSendSoftTrigger starts an exposure and SVBGetVideoData waits for its end and returns the
 * synthetic sky of synthetic.h scaled by exposure and gain. Windows "long" parameters are int here.
 */
#include <string.h>
#include "synthetic.h"

#define SIM_WIDTH 1920
#define SIM_HEIGHT 1080

enum { SVB_SUCCESS = 0, SVB_ERROR_INVALID_INDEX = 1, SVB_ERROR_INVALID_ID = 2, SVB_ERROR_INVALID_CONTROL_TYPE = 3,
       SVB_ERROR_CAMERA_CLOSED = 4, SVB_ERROR_INVALID_SIZE = 8, SVB_ERROR_INVALID_IMGTYPE = 9, SVB_ERROR_TIMEOUT = 11,
       SVB_ERROR_INVALID_SEQUENCE = 12, SVB_ERROR_BUFFER_TOO_SMALL = 13, SVB_ERROR_GENERAL_ERROR = 16 };
enum { SVB_GAIN = 0, SVB_EXPOSURE = 1, SVB_WB_R = 4, SVB_WB_G = 5, SVB_WB_B = 6, SVB_FRAME_SPEED_MODE = 8,
       SVB_BLACK_LEVEL = 13, SVB_COOLER_ENABLE = 14, SVB_TARGET_TEMPERATURE = 15, SVB_CURRENT_TEMPERATURE = 16,
       SVB_COOLER_POWER = 17, SVB_CONTROL_COUNT = 18 };
enum { SVB_IMG_RAW8 = 0, SVB_IMG_RAW16 = 4, SVB_IMG_END = -1 };
enum { SVB_MODE_NORMAL = 0, SVB_MODE_TRIG_SOFT = 1 };

typedef struct {
    char FriendlyName[32];
    char CameraSN[32];
    char PortType[32];
    unsigned int DeviceID;
    int CameraID;
} SVB_CAMERA_INFO;

typedef struct {
    int MaxHeight;
    int MaxWidth;
    int IsColorCam;
    int BayerPattern;
    int SupportedBins[16];
    int SupportedVideoFormat[8];
    int MaxBitDepth;
    int IsTriggerCam;
} SVB_CAMERA_PROPERTY;

typedef struct {
    int bSupportPulseGuide;
    int bSupportControlTemp;
    int Unused[64];
} SVB_CAMERA_PROPERTY_EX;

static int opened, capturing, mode;
static synth_controls controls = { SVB_CONTROL_COUNT, SVB_CURRENT_TEMPERATURE, SVB_COOLER_POWER, SVB_COOLER_ENABLE, SVB_TARGET_TEMPERATURE, 10, 10, 35, 0, 0,
                                   { [SVB_EXPOSURE] = 10000, [SVB_WB_R] = 100, [SVB_WB_G] = 100, [SVB_WB_B] = 100 } };
static int roiWidth = SIM_WIDTH, roiHeight = SIM_HEIGHT, imageType = SVB_IMG_RAW16;
static synth_exposure exposure;

static int check(int id)
{
    if (id != 0)
        return SVB_ERROR_INVALID_ID;
    return opened ? SVB_SUCCESS : SVB_ERROR_CAMERA_CLOSED;
}

int SVBGetNumOfConnectedCameras(void) { return 1; }

int SVBGetCameraInfo(SVB_CAMERA_INFO *info, int index)
{
    if (index != 0)
        return SVB_ERROR_INVALID_INDEX;
    memset(info, 0, sizeof(*info));
    strcpy(info->FriendlyName, "SVBONY Simulator");
    strcpy(info->CameraSN, "SVBSIM0001");
    strcpy(info->PortType, "USB3.0");
    info->DeviceID = 0x1234;
    info->CameraID = 0;
    return SVB_SUCCESS;
}

int SVBOpenCamera(int id) { if (id != 0) return SVB_ERROR_INVALID_ID; opened = 1; return SVB_SUCCESS; }
int SVBCloseCamera(int id) { if (id != 0) return SVB_ERROR_INVALID_ID; opened = capturing = exposure.running = 0; return SVB_SUCCESS; }

int SVBGetCameraProperty(int id, SVB_CAMERA_PROPERTY *property)
{
    memset(property, 0, sizeof(*property));
    property->MaxWidth = SIM_WIDTH;
    property->MaxHeight = SIM_HEIGHT;
    property->IsColorCam = 1;
    property->BayerPattern = 0; /* RG */
    property->SupportedBins[0] = 1;
    property->SupportedVideoFormat[0] = SVB_IMG_RAW8;
    property->SupportedVideoFormat[1] = SVB_IMG_RAW16;
    property->SupportedVideoFormat[2] = SVB_IMG_END;
    property->MaxBitDepth = 12;
    property->IsTriggerCam = 1;
    return check(id);
}

int SVBGetCameraPropertyEx(int id, SVB_CAMERA_PROPERTY_EX *property)
{
    memset(property, 0, sizeof(*property));
    property->bSupportControlTemp = 1;
    return check(id);
}

int SVBGetSensorPixelSize(int id, float *pixelSize) { *pixelSize = 2.9f; return check(id); }

int SVBGetControlValue(int id, int type, int *value, int *isAuto)
{
    return synth_get_int_control(&controls, type, value, isAuto) ? check(id) : SVB_ERROR_INVALID_CONTROL_TYPE;
}

int SVBSetControlValue(int id, int type, int value, int isAuto)
{
    return synth_set_control(&controls, type, value) ? check(id) : SVB_ERROR_INVALID_CONTROL_TYPE;
}

int SVBSetOutputImageType(int id, int type)
{
    if (type != SVB_IMG_RAW8 && type != SVB_IMG_RAW16)
        return SVB_ERROR_INVALID_IMGTYPE;
    imageType = type;
    return check(id);
}

int SVBSetROIFormat(int id, int startX, int startY, int width, int height, int bin)
{
    if (bin != 1 || width <= 0 || height <= 0 || startX + width > SIM_WIDTH || startY + height > SIM_HEIGHT)
        return SVB_ERROR_INVALID_SIZE;
    roiWidth = width;
    roiHeight = height;
    return check(id);
}

int SVBSetCameraMode(int id, int cameraMode) { mode = cameraMode; return check(id); }
int SVBStartVideoCapture(int id) { int r = check(id); if (r == SVB_SUCCESS) capturing = 1; return r; }
int SVBStopVideoCapture(int id) { capturing = exposure.running = 0; return check(id); }

int SVBSendSoftTrigger(int id)
{
    int result = check(id);
    if (result != SVB_SUCCESS)
        return result;
    if (!capturing || mode != SVB_MODE_TRIG_SOFT)
        return SVB_ERROR_INVALID_SEQUENCE;
    synth_start(&exposure, controls.values[SVB_EXPOSURE], controls.values[SVB_GAIN]);
    return SVB_SUCCESS;
}

int SVBGetVideoData(int id, unsigned char *buffer, int size, int waitMs)
{
    int result = check(id);
    if (result != SVB_SUCCESS)
        return result;
    int bytesPerPixel = imageType == SVB_IMG_RAW16 ? 2 : 1;
    if (size < roiWidth * roiHeight * bytesPerPixel)
        return SVB_ERROR_BUFFER_TOO_SMALL;
    if (!exposure.running)
        return SVB_ERROR_TIMEOUT;
    double remainingMs = synth_remaining_ms(&exposure);
    if (waitMs >= 0 && remainingMs > waitMs) {
        synth_sleep_ms(waitMs);
        return SVB_ERROR_TIMEOUT;
    }
    synth_sleep_ms(remainingMs);
    exposure.running = 0;
    synth_fill(buffer, roiWidth, roiHeight, bytesPerPixel, exposure.ms / 1000.0, synth_gain_factor(exposure.gain));
    return SVB_SUCCESS;
}
