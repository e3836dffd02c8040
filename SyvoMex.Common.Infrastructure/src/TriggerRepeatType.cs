/*
 * Two repeat types for triggers, Change or Always, numbered from 1.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum TriggerRepeatType
    {
        Change = 1,
        Always = 2
    }
}
