/*
 * Combinations of logging, user notification, and recovery or shutdown, passed to HandleException
 * for each handled exception.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum ExceptionHandlingPolicy
    {
        LogNotifyRecover = 0,
        LogRecover = 1,
        NotifyRecover = 2,
        LogNotifyShutdown = 3,
        RecoverOnly = 4
    }
    
}
