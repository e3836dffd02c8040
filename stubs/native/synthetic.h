/*
 * Device stand-in helper shared by the native camera SDK stand-ins in this folder: the synthetic
 * sky frame every simulated camera returns, a millisecond clock for exposure timing, the exposure
 * itself, and the controls with the cooler.
 * A pixel is a fixed pattern (a soft gradient with a grid of bright "stars") times the exposure
 * in seconds times a gain factor, plus a small bias, clipped to the sensor's maximum value.
 */
#ifndef SYNTHETIC_H
#define SYNTHETIC_H

#include <time.h>

static inline double synth_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static inline void synth_sleep_ms(double ms)
{
    if (ms <= 0)
        return;
    struct timespec ts;
    ts.tv_sec = (time_t)(ms / 1000.0);
    ts.tv_nsec = (long)((ms - ts.tv_sec * 1000.0) * 1e6);
    nanosleep(&ts, NULL);
}

/* An exposure: its start, length and gain, and whether it still runs (a cancel on another thread clears that). */
typedef struct {
    double startMs, ms, gain;
    volatile int running;
} synth_exposure;

static inline void synth_start(synth_exposure *e, double microseconds, double gain)
{
    e->startMs = synth_now_ms();
    e->ms = microseconds / 1000.0;
    e->gain = gain;
    e->running = 1;
}

static inline double synth_remaining_ms(const synth_exposure *e)
{
    return e->ms - (synth_now_ms() - e->startMs);
}

/*
 * The controls of a simulated camera: a value per control id (0 .. count-1), two of them read-only
 * readings of the cooler: the sensor temperature (the target while the cooler is on, else 20 C) in
 * temperatureUnits per degree, and the cooler power (power while on, else 0). Setting control
 * coolerId switches the cooler, setting targetId sets its target in targetUnits per degree; an SDK
 * that switches its cooler by other calls gives -1 for both and sets coolerOn and target itself.
 */
typedef struct {
    int count, temperatureId, powerId, coolerId, targetId;
    double temperatureUnits, targetUnits, power;
    int coolerOn;
    double target;
    double values[24];
} synth_controls;

/* 0 if id is no control */
static inline int synth_get_control(const synth_controls *c, int id, double *value)
{
    if (id < 0 || id >= c->count)
        return 0;
    if (id == c->temperatureId)
        *value = (c->coolerOn ? c->target : 20.0) * c->temperatureUnits;
    else if (id == c->powerId)
        *value = c->coolerOn ? c->power : 0;
    else
        *value = c->values[id];
    return 1;
}

/* as an int, with the auto flag (never set) where the SDK asks for it */
static inline int synth_get_int_control(const synth_controls *c, int id, int *value, int *isAuto)
{
    double v;
    if (!synth_get_control(c, id, &v))
        return 0;
    *value = (int)v;
    if (isAuto)
        *isAuto = 0;
    return 1;
}

/* 0 if id is no control or a reading */
static inline int synth_set_control(synth_controls *c, int id, double value)
{
    if (id < 0 || id >= c->count || id == c->temperatureId || id == c->powerId)
        return 0;
    c->values[id] = value;
    if (id == c->coolerId)
        c->coolerOn = value != 0;
    if (id == c->targetId)
        c->target = value / c->targetUnits;
    return 1;
}

/* gain 0 gives factor 1, each 100 gain units doubles the signal */
static inline double synth_gain_factor(double gain)
{
    return 1.0 + (gain > 0 ? gain : 0) / 100.0;
}

static inline unsigned synth_pixel(int x, int y, int width, int height, double exposureSeconds, double gainFactor, unsigned maxValue)
{
    double pattern = 200.0 + 300.0 * (double)(x + y) / (double)(width + height);
    if (x % 64 == 32 && y % 64 == 32)
        pattern += 5000.0;
    double value = maxValue / 256.0 + pattern * exposureSeconds * gainFactor;
    return value >= maxValue ? maxValue : (unsigned)value;
}

/* fills a frame of 8-bit (bytesPerPixel 1) or little-endian 16-bit (bytesPerPixel 2) pixels */
static inline void synth_fill(unsigned char *buffer, int width, int height, int bytesPerPixel, double exposureSeconds, double gainFactor)
{
    unsigned maxValue = bytesPerPixel == 1 ? 255u : 65535u;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            unsigned v = synth_pixel(x, y, width, height, exposureSeconds, gainFactor, maxValue);
            long i = (long)y * width + x;
            if (bytesPerPixel == 1)
                buffer[i] = (unsigned char)v;
            else {
                buffer[2 * i] = (unsigned char)(v & 0xFF);
                buffer[2 * i + 1] = (unsigned char)(v >> 8);
            }
        }
}

#endif
