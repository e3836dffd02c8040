/*
 * Chooses when continuous acquisition runs; numbered from 1, so zero matches none.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum ContinuousAcquisitionMode
    {
        Continuous = 1,
        FixedTimes = 2,
        NightTime = 3,
        NoAcquisitions = 4
    }
}
