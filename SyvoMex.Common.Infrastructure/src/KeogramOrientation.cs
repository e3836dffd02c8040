/*
 * Serializable choice of vertical or horizontal slice for keogram images.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum KeogramOrientation
    {
        VerticalSlice,
        HorizontalSlice
    }
}
