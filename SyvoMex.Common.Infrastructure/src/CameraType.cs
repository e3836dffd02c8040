/*
 * Serializable list of supported camera sources, numbered from 1; None (zero) means no camera type
 * has been chosen yet.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum CameraType
    {
        None = 0,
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
