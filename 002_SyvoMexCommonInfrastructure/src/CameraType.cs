/*
 * Serializable list of supported camera sources, numbered from 1, so zero names no camera type.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum CameraType
    {
        StarlightXpress = 1,
        Ascom = 2,
        AsiZwo = 3,
        AltairAstro = 4,
        Indigo = 5,
        RawFileReader = 6,
        Qhy = 7,
        SvBony = 8
    }
}
