/*
 * Sensor colour layout of a camera: monochrome, or the Bayer pattern of a colour sensor (named by
 * the colours of the top-left 2x2 block). Unknown when no source says it (e.g. a FITS file without
 * SENSTYPE). FITS files store the name in upper case and read it back case-insensitively.
 */
using System;

namespace SyvoMex.Common.External
{
    [Serializable]
    public enum CameraSensorType
    {
        Unknown = 0,
        Monochrome = 1,
        RGGB = 2,
        GRBG = 3,
        GBRG = 4,
        BGGR = 5
    }
}
