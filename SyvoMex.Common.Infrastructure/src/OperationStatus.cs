/*
 * Overall run state, including running with acquisition idle or latest-image-only acquisition,
 * and Terminating while a stop is under way.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum OperationStatus
    {
        Stopped,
        Running,
        RunningAcquisitionIdle,
        RunningLatestImageAcquisitionOnly,
        Terminating
    }
}
