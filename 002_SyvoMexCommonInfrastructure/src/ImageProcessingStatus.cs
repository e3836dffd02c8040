/*
 * States an image processing run reports, including the Stopping transition.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ImageProcessingStatus
    {
        Stopped, 
        Stopping,
        Processing,
        Idle,
        Started
    }
}
