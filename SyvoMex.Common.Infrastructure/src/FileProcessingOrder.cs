/*
 * Serializable choice of ordering files alphabetically or by modification date.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum FileProcessingOrder
    {
        Alphabetical = 1,
        ModificationDate = 2
    }
}
