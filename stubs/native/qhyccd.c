/*
 * Device stand-in for the QHY camera SDK library (qhyccd): one simulated monochrome camera with a
 * cooler, so the program's QHY camera code runs without the hardware. ExpQHYCCDSingleFrame starts
 * the exposure, GetQHYCCDSingleFrame waits for its end (or for CancelQHYCCDExposingAndReadout) and
 * returns the synthetic sky of synthetic.h scaled by exposure and gain.
 */
#include <string.h>
#include <stdint.h>
#include "synthetic.h"

#define SIM_WIDTH 1024
#define SIM_HEIGHT 768
#define SIM_ID "QHYSIM-0a1b2c3d"
#define QHYCCD_SUCCESS 0u
#define QHYCCD_ERROR 0xFFFFFFFFu

enum { CONTROL_WBR = 2, CONTROL_WBB = 3, CONTROL_WBG = 4, CONTROL_GAIN = 6, CONTROL_OFFSET = 7, CONTROL_EXPOSURE = 8,
       CONTROL_SPEED = 9, CONTROL_TRANSFERBIT = 10, CONTROL_USBTRAFFIC = 12, CONTROL_CURTEMP = 14, CONTROL_CURPWM = 15,
       CONTROL_MANULPWM = 16, CONTROL_COOLER = 18, CAM_COLOR = 20, CONTROL_COUNT = 21 };

static int handle; /* the camera's handle is the address of this variable */
static int opened, initialised;
/* the cooler is switched by ControlQHYCCDTemp and CONTROL_MANULPWM */
static synth_controls params = { CONTROL_COUNT, CONTROL_CURTEMP, CONTROL_CURPWM, -1, -1, 1, 1, 100.0, 0, 20.0,
                                 { [CONTROL_EXPOSURE] = 10000, [CONTROL_TRANSFERBIT] = 16, [CONTROL_USBTRAFFIC] = 30 } };
static uint32_t bits = 16, binX = 1, binY = 1, roiWidth = SIM_WIDTH, roiHeight = SIM_HEIGHT;
static synth_exposure exposure;

static int valid(void *h) { return h == &handle && opened; }

uint32_t InitQHYCCDResource(void) { return QHYCCD_SUCCESS; }
uint32_t ReleaseQHYCCDResource(void) { return QHYCCD_SUCCESS; }
uint32_t ScanQHYCCD(void) { return 1; }

uint32_t GetQHYCCDId(uint32_t index, char *id)
{
    if (index != 0)
        return QHYCCD_ERROR;
    strcpy(id, SIM_ID);
    return QHYCCD_SUCCESS;
}

void *OpenQHYCCD(char *id)
{
    if (strcmp(id, SIM_ID) != 0)
        return NULL;
    opened = 1;
    return &handle;
}

uint32_t CloseQHYCCD(void *h)
{
    if (h != &handle)
        return QHYCCD_ERROR;
    opened = initialised = exposure.running = 0;
    return QHYCCD_SUCCESS;
}

uint32_t SetQHYCCDStreamMode(void *h, uint8_t mode) { return valid(h) && mode == 0 ? QHYCCD_SUCCESS : QHYCCD_ERROR; }
uint32_t InitQHYCCD(void *h) { if (!valid(h)) return QHYCCD_ERROR; initialised = 1; return QHYCCD_SUCCESS; }

uint32_t IsQHYCCDControlAvailable(void *h, int control)
{
    if (!valid(h) || control == CAM_COLOR || control < 0 || control >= CONTROL_COUNT)
        return QHYCCD_ERROR; /* monochrome camera: no Bayer pattern */
    return QHYCCD_SUCCESS;
}

uint32_t SetQHYCCDParam(void *h, int control, double value)
{
    if (!valid(h) || !synth_set_control(&params, control, value))
        return QHYCCD_ERROR;
    if (control == CONTROL_MANULPWM)
        params.coolerOn = 0; /* manual cooler power ends temperature regulation; the program sets 0, the cooler off */
    return QHYCCD_SUCCESS;
}

double GetQHYCCDParam(void *h, int control)
{
    double value;
    return valid(h) && synth_get_control(&params, control, &value) ? value : (double)QHYCCD_ERROR;
}

uint32_t GetQHYCCDParamMinMaxStep(void *h, int control, double *min, double *max, double *step)
{
    if (!valid(h) || control != CONTROL_EXPOSURE)
        return QHYCCD_ERROR;
    *min = 1;
    *max = 3600e6;
    *step = 1;
    return QHYCCD_SUCCESS;
}

uint32_t ControlQHYCCDTemp(void *h, double target)
{
    if (!valid(h))
        return QHYCCD_ERROR;
    params.coolerOn = 1;
    params.target = target;
    return QHYCCD_SUCCESS;
}

uint32_t GetQHYCCDChipInfo(void *h, double *chipWidth, double *chipHeight, uint32_t *imageWidth, uint32_t *imageHeight,
                           double *pixelWidth, double *pixelHeight, uint32_t *bitsPerPixel)
{
    if (!valid(h))
        return QHYCCD_ERROR;
    *pixelWidth = *pixelHeight = 5.2;
    *chipWidth = SIM_WIDTH * 5.2 / 1000.0;
    *chipHeight = SIM_HEIGHT * 5.2 / 1000.0;
    *imageWidth = SIM_WIDTH;
    *imageHeight = SIM_HEIGHT;
    *bitsPerPixel = 16;
    return QHYCCD_SUCCESS;
}

uint32_t SetQHYCCDBinMode(void *h, uint32_t wbin, uint32_t hbin)
{
    if (!valid(h) || wbin < 1 || hbin < 1)
        return QHYCCD_ERROR;
    binX = wbin;
    binY = hbin;
    return QHYCCD_SUCCESS;
}

uint32_t SetQHYCCDResolution(void *h, uint32_t x, uint32_t y, uint32_t width, uint32_t height)
{
    if (!valid(h) || width == 0 || height == 0 || (x + width) * binX > SIM_WIDTH || (y + height) * binY > SIM_HEIGHT)
        return QHYCCD_ERROR;
    roiWidth = width;
    roiHeight = height;
    return QHYCCD_SUCCESS;
}

uint32_t SetQHYCCDBitsMode(void *h, uint32_t bitsMode)
{
    if (!valid(h) || (bitsMode != 8 && bitsMode != 16))
        return QHYCCD_ERROR;
    bits = bitsMode;
    return QHYCCD_SUCCESS;
}

uint32_t GetQHYCCDMemLength(void *h)
{
    return valid(h) ? SIM_WIDTH * SIM_HEIGHT * 2 : 0;
}

uint32_t ExpQHYCCDSingleFrame(void *h)
{
    if (!valid(h) || !initialised)
        return QHYCCD_ERROR;
    synth_start(&exposure, params.values[CONTROL_EXPOSURE], params.values[CONTROL_GAIN]);
    return QHYCCD_SUCCESS;
}

uint32_t GetQHYCCDSingleFrame(void *h, uint32_t *width, uint32_t *height, uint32_t *bitsPerPixel, uint32_t *channels, uint8_t *data)
{
    if (!valid(h) || !exposure.running)
        return QHYCCD_ERROR;
    double remainingMs;
    while (exposure.running && (remainingMs = synth_remaining_ms(&exposure)) > 0)
        synth_sleep_ms(remainingMs < 10 ? remainingMs : 10);
    if (!exposure.running)
        return QHYCCD_ERROR; /* cancelled */
    exposure.running = 0;
    *width = roiWidth;
    *height = roiHeight;
    *bitsPerPixel = bits;
    *channels = 1;
    synth_fill(data, roiWidth, roiHeight, bits == 8 ? 1 : 2, exposure.ms / 1000.0, synth_gain_factor(exposure.gain));
    return QHYCCD_SUCCESS;
}

uint32_t CancelQHYCCDExposingAndReadout(void *h)
{
    if (!valid(h))
        return QHYCCD_ERROR;
    exposure.running = 0;
    return QHYCCD_SUCCESS;
}
