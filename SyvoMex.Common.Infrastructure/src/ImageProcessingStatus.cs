/*
 * States an image processing run reports, including the Stopping transition. OperationFailed and
 * Unavailable make a running acquisition stop.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ImageProcessingStatus
    {
        Stopped, 
        Stopping,
        Processing,
        Idle,
        Started,
        OperationFailed,
        Unavailable
    }
}
