/*
 * Combinations of logging, user notification, and recovery, shutdown or a rethrow to the caller,
 * passed to HandleException for each handled exception.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ExceptionHandlingPolicy
    {
        LogNotifyRecover = 0,
        LogRecover = 1,
        NotifyRecover = 2,
        LogNotifyShutdown = 3,
        RecoverOnly = 4,
        HandlerShouldRethrowException = 5
    }
    
}
