/*
 * Overall run state, including running with acquisition idle or latest-image-only acquisition.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum OperationStatus
    {
        Stopped,
        Running,
        RunningAcquisitionIdle,
        RunningLatestImageAcquisitionOnly
    }
}
