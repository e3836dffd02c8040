/*
 * Device stand-in for the Starlight Xpress camera SDK library (SxSDK): one simulated monochrome
 * camera with a cooler behind the functions ZenraRio declares, so ZenraRio and the
 * program's SX camera code run without the hardware. sxExposePixels waits the exposure time; the
 * pixels read back are the synthetic sky of synthetic.h scaled by the exposure time (SX cameras have
 * no gain). Temperatures are passed as (degrees C + 273) * 10, as ZenraRio expects.
 */
#include <string.h>
#include <stdint.h>
#include "synthetic.h"

#define SIM_WIDTH 1392
#define SIM_HEIGHT 1040
#define SIM_MODEL 9 /* H9 */

typedef struct {
    uint16_t hfront_porch;
    uint16_t hback_porch;
    uint16_t width;
    uint16_t vfront_porch;
    uint16_t vback_porch;
    uint16_t height;
    float pix_width;
    float pix_height;
    uint16_t color_matrix;
    uint8_t bits_per_pixel;
    uint8_t num_serial_ports;
    uint8_t extra_caps;
    uint8_t vclk_delay;
} t_sxccd_params;

static int handle; /* the camera's handle is the address of this variable */
static int frameWidth, frameHeight;
static double clearedAtMs, frameExposureMs, timerEndMs;
static uint8_t coolerOn;
static uint16_t coolerSetPoint = 2930; /* 20 C */

static int valid(void *h) { return h == &handle; }

int sxOpen(void **handles)
{
    handles[0] = &handle;
    return 1;
}

int sxClose(void *h) { return valid(h) ? 1 : 0; }
uint32_t sxGetFirmwareVersion(void *h) { return (1u << 16) | 20u; }
uint16_t sxGetBuildNumber(void *h) { return 1; }
uint32_t sxGetDLLVersion(void) { return 1; }
uint16_t sxGetCameraModel(void *h) { return valid(h) ? SIM_MODEL : 0; }
int sxReset(void *h) { return valid(h); }
int sxSetShutter(void *h, uint16_t state) { return valid(h); }
uint32_t sxSetSTAR2000(void *h, uint8_t star2k) { return valid(h); }
uint32_t sxSetSerialPort(void *h, uint16_t port, uint16_t property, uint32_t value) { return 0; }
uint16_t sxGetSerialPort(void *h, uint16_t port, uint16_t property) { return 0; }
uint32_t sxWriteSerialPort(void *h, uint16_t port, uint16_t flush, uint16_t count, uint8_t *data) { return 0; }
uint32_t sxReadSerialPort(void *h, uint16_t port, uint16_t count, uint8_t *data) { memset(data, 0, count); return 0; }
uint16_t sxReadEEPROM(void *h, uint16_t address, uint16_t count, uint8_t *data) { memset(data, 0, count); return 0; }

uint32_t sxGetCameraParams(void *h, uint16_t camIndex, t_sxccd_params *params)
{
    if (!valid(h) || camIndex != 0)
        return 0;
    memset(params, 0, sizeof(*params));
    params->width = SIM_WIDTH;
    params->height = SIM_HEIGHT;
    params->pix_width = params->pix_height = 6.45f;
    params->color_matrix = 0x0FFF; /* monochrome */
    params->bits_per_pixel = 16;
    params->extra_caps = 16; /* cooler */
    return 1;
}

int sxClearPixels(void *h, uint16_t flags, uint16_t camIndex)
{
    if (!valid(h))
        return 0;
    if (flags != 8) /* CCD_FLAGS_NOWIPE_FRAME keeps the exposure running */
        clearedAtMs = synth_now_ms();
    return 1;
}

static void latch(uint16_t width, uint16_t height, uint16_t xbin, uint16_t ybin, double exposureMs)
{
    frameWidth = width / (xbin ? xbin : 1);
    frameHeight = height / (ybin ? ybin : 1);
    frameExposureMs = exposureMs;
}

int sxLatchPixels(void *h, uint16_t flags, uint16_t camIndex, uint16_t xoffset, uint16_t yoffset, uint16_t width, uint16_t height,
                  uint16_t xbin, uint16_t ybin)
{
    if (!valid(h))
        return 0;
    latch(width, height, xbin, ybin, synth_now_ms() - clearedAtMs);
    return 1;
}

int sxExposePixels(void *h, uint16_t flags, uint16_t camIndex, uint16_t xoffset, uint16_t yoffset, uint16_t width, uint16_t height,
                   uint16_t xbin, uint16_t ybin, uint32_t msec)
{
    if (!valid(h))
        return 0;
    synth_sleep_ms(msec);
    latch(width, height, xbin, ybin, msec);
    return 1;
}

int sxExposePixelsGated(void *h, uint16_t flags, uint16_t camIndex, uint16_t xoffset, uint16_t yoffset, uint16_t width, uint16_t height,
                        uint16_t xbin, uint16_t ybin, uint32_t msec)
{
    return sxExposePixels(h, flags, camIndex, xoffset, yoffset, width, height, xbin, ybin, msec);
}

int sxReadPixels(void *h, uint8_t *pixels, uint32_t count)
{
    if (!valid(h) || count > (uint32_t)(frameWidth * frameHeight))
        return 0;
    synth_fill(pixels, frameWidth, frameHeight, 2, frameExposureMs / 1000.0, 1.0);
    return 1;
}

uint32_t sxSetTimer(void *h, uint32_t msec)
{
    timerEndMs = synth_now_ms() + msec;
    return valid(h);
}

uint32_t sxGetTimer(void *h)
{
    double remaining = timerEndMs - synth_now_ms();
    return remaining > 0 ? (uint32_t)remaining : 0;
}

static void coolerReport(uint8_t *retStatus, int16_t *retTemp)
{
    *retStatus = coolerOn;
    *retTemp = (int16_t)(coolerOn ? coolerSetPoint : 2930);
}

uint16_t sxSetCooler(void *h, uint8_t status, uint16_t setTemp, uint8_t *retStatus, int16_t *retTemp)
{
    if (!valid(h))
        return 0;
    coolerOn = status ? 1 : 0;
    coolerSetPoint = setTemp;
    coolerReport(retStatus, retTemp);
    return 1;
}

uint16_t sxGetCoolerTemp(void *h, uint8_t *retStatus, int16_t *retTemp)
{
    if (!valid(h))
        return 0;
    coolerReport(retStatus, retTemp);
    return 1;
}
