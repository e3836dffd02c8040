/*
 * Device stand-in helper shared by the native camera SDK stand-ins in this folder: the synthetic
 * sky frame every simulated camera returns, and a millisecond clock for exposure timing.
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
