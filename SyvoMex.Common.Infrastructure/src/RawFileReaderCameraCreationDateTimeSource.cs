/*
 * Chooses whether raw file timestamps come from camera time or PC file creation time.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
    public enum RawFileReaderCameraCreationDateTimeSource
    {
        CameraTime = 0,
        PcFileCreationTime = 1
    }
}
