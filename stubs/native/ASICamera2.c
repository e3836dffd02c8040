/*
 * Device stand-in for the ZWO ASI camera SDK library (ASICamera2): one simulated colour camera
 * with a cooler, so the program's ZWO camera code runs without the hardware. Exposures take their
 * real time; the frame is the synthetic sky of synthetic.h scaled by exposure and gain.
 * Windows "long" parameters of the SDK are 32-bit, so they are int here.
 */
#include <string.h>
#include "synthetic.h"

#define SIM_WIDTH 1280
#define SIM_HEIGHT 960

enum { ASI_SUCCESS = 0, ASI_ERROR_INVALID_INDEX = 1, ASI_ERROR_INVALID_ID = 2, ASI_ERROR_INVALID_CONTROL_TYPE = 3,
       ASI_ERROR_CAMERA_CLOSED = 4, ASI_ERROR_INVALID_SIZE = 8, ASI_ERROR_INVALID_IMGTYPE = 9, ASI_ERROR_OUTOF_BOUNDARY = 10,
       ASI_ERROR_BUFFER_TOO_SMALL = 13 };
enum { ASI_GAIN = 0, ASI_EXPOSURE = 1, ASI_GAMMA = 2, ASI_WB_R = 3, ASI_WB_B = 4, ASI_OFFSET = 5, ASI_BANDWIDTHOVERLOAD = 6,
       ASI_TEMPERATURE = 8, ASI_COOLER_POWER_PERC = 15, ASI_TARGET_TEMP = 16, ASI_COOLER_ON = 17, ASI_CONTROL_COUNT = 18 };
enum { ASI_EXP_IDLE = 0, ASI_EXP_WORKING = 1, ASI_EXP_SUCCESS = 2, ASI_EXP_FAILED = 3 };
enum { ASI_IMG_RAW8 = 0, ASI_IMG_RGB24 = 1, ASI_IMG_RAW16 = 2, ASI_IMG_Y8 = 3, ASI_IMG_END = -1 };

typedef struct {
    char Name[64];
    int CameraID;
    int MaxHeight;
    int MaxWidth;
    int IsColorCam;
    int BayerPattern;
    int SupportedBins[16];
    int SupportedVideoFormat[8];
    double PixelSize;
    int MechanicalShutter;
    int ST4Port;
    int IsCoolerCam;
    int IsUSB3Host;
    int IsUSB3Camera;
    float ElecPerADU;
    int BitDepth;
    int IsTriggerCam;
    char Unused[16];
} ASI_CAMERA_INFO;

typedef struct {
    char Name[64];
    char Description[128];
    int MaxValue;
    int MinValue;
    int DefaultValue;
    int IsAutoSupported;
    int IsWritable;
    int ControlType;
    char Unused[32];
} ASI_CONTROL_CAPS;

typedef struct { unsigned char id[8]; } ASI_ID;

static int opened;
static synth_controls controls = { ASI_CONTROL_COUNT, ASI_TEMPERATURE, ASI_COOLER_POWER_PERC, ASI_COOLER_ON, ASI_TARGET_TEMP, 10, 1, 40, 0, 0,
                                   { [ASI_GAIN] = 0, [ASI_EXPOSURE] = 10000, [ASI_GAMMA] = 50, [ASI_WB_R] = 52, [ASI_WB_B] = 95,
                                     [ASI_OFFSET] = 8, [ASI_BANDWIDTHOVERLOAD] = 50, [ASI_TARGET_TEMP] = 0 } };
static int roiWidth = SIM_WIDTH, roiHeight = SIM_HEIGHT, roiBin = 1, roiType = ASI_IMG_RAW8;
static int expStatus = ASI_EXP_IDLE;
static synth_exposure exposure;

static int check(int id)
{
    if (id != 0)
        return ASI_ERROR_INVALID_ID;
    return opened ? ASI_SUCCESS : ASI_ERROR_CAMERA_CLOSED;
}

int ASIGetNumOfConnectedCameras(void) { return 1; }

int ASIGetCameraProperty(ASI_CAMERA_INFO *info, int index)
{
    if (index != 0)
        return ASI_ERROR_INVALID_INDEX;
    memset(info, 0, sizeof(*info));
    strcpy(info->Name, "ZWO ASI Simulator");
    info->MaxWidth = SIM_WIDTH;
    info->MaxHeight = SIM_HEIGHT;
    info->IsColorCam = 1;
    info->BayerPattern = 0; /* RG */
    info->SupportedBins[0] = 1;
    info->SupportedBins[1] = 2;
    info->SupportedVideoFormat[0] = ASI_IMG_RAW8;
    info->SupportedVideoFormat[1] = ASI_IMG_RAW16;
    info->SupportedVideoFormat[2] = ASI_IMG_END;
    info->PixelSize = 3.75;
    info->IsCoolerCam = 1;
    info->ElecPerADU = 1.0f;
    info->BitDepth = 12;
    return ASI_SUCCESS;
}

int ASIOpenCamera(int id) { if (id != 0) return ASI_ERROR_INVALID_ID; opened = 1; return ASI_SUCCESS; }
int ASIInitCamera(int id) { return check(id); }
int ASICloseCamera(int id) { if (id != 0) return ASI_ERROR_INVALID_ID; opened = 0; expStatus = ASI_EXP_IDLE; return ASI_SUCCESS; }

int ASIGetSerialNumber(int id, ASI_ID *sn)
{
    static const unsigned char serial[8] = { 0x5A, 0x57, 0x4F, 0x53, 0x49, 0x4D, 0x00, 0x01 };
    memcpy(sn->id, serial, 8);
    return check(id);
}

int ASIGetNumOfControls(int id, int *count) { *count = 2; return check(id); }

int ASIGetControlCaps(int id, int index, ASI_CONTROL_CAPS *caps)
{
    if (index < 0 || index > 1)
        return ASI_ERROR_INVALID_INDEX;
    memset(caps, 0, sizeof(*caps));
    caps->IsWritable = 1;
    if (index == 0) {
        strcpy(caps->Name, "Gain");
        caps->ControlType = ASI_GAIN;
        caps->MaxValue = 500;
    } else {
        strcpy(caps->Name, "Exposure");
        caps->ControlType = ASI_EXPOSURE;
        caps->MinValue = 32;
        caps->MaxValue = 2000000000;
        caps->DefaultValue = 10000;
    }
    return check(id);
}

int ASIGetControlValue(int id, int type, int *value, int *isAuto)
{
    return synth_get_int_control(&controls, type, value, isAuto) ? check(id) : ASI_ERROR_INVALID_CONTROL_TYPE;
}

int ASISetControlValue(int id, int type, int value, int isAuto)
{
    return synth_set_control(&controls, type, value) ? check(id) : ASI_ERROR_INVALID_CONTROL_TYPE;
}

int ASISetROIFormat(int id, int width, int height, int bin, int type)
{
    if (bin < 1 || width * bin > SIM_WIDTH || height * bin > SIM_HEIGHT || width <= 0 || height <= 0)
        return ASI_ERROR_INVALID_SIZE;
    if (type != ASI_IMG_RAW8 && type != ASI_IMG_RAW16)
        return ASI_ERROR_INVALID_IMGTYPE;
    roiWidth = width;
    roiHeight = height;
    roiBin = bin;
    roiType = type;
    return check(id);
}

/* the window's top left corner in binned pixels; the frame is the window set by ASISetROIFormat */
int ASISetStartPos(int id, int x, int y)
{
    if (x < 0 || y < 0 || (x + roiWidth) * roiBin > SIM_WIDTH || (y + roiHeight) * roiBin > SIM_HEIGHT)
        return ASI_ERROR_OUTOF_BOUNDARY;
    return check(id);
}

int ASIStartExposure(int id, int isDark)
{
    int result = check(id);
    if (result != ASI_SUCCESS)
        return result;
    synth_start(&exposure, controls.values[ASI_EXPOSURE], controls.values[ASI_GAIN]);
    expStatus = ASI_EXP_WORKING;
    return ASI_SUCCESS;
}

int ASIStopExposure(int id)
{
    if (expStatus == ASI_EXP_WORKING)
        expStatus = ASI_EXP_FAILED;
    return check(id);
}

int ASIGetExpStatus(int id, int *status)
{
    if (expStatus == ASI_EXP_WORKING && synth_remaining_ms(&exposure) <= 0)
        expStatus = ASI_EXP_SUCCESS;
    *status = expStatus;
    return check(id);
}

int ASIGetDataAfterExp(int id, unsigned char *buffer, int size)
{
    int result = check(id);
    if (result != ASI_SUCCESS)
        return result;
    int bytesPerPixel = roiType == ASI_IMG_RAW16 ? 2 : 1;
    if (size < roiWidth * roiHeight * bytesPerPixel)
        return ASI_ERROR_BUFFER_TOO_SMALL;
    synth_fill(buffer, roiWidth, roiHeight, bytesPerPixel, exposure.ms / 1000.0, synth_gain_factor(exposure.gain));
    expStatus = ASI_EXP_IDLE;
    return ASI_SUCCESS;
}
