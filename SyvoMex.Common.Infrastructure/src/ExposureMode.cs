/*
 * Chooses between a fixed exposure time and the MedianTracker mode.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ExposureMode
    {
        FixedTime,
        MedianTracker,
    }
}
