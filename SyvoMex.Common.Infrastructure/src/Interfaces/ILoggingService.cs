/*
 * Contract for logging one message with its origin area and a BitFactory.Logging severity.
 */
using BitFactory.Logging;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Logging Service entry point
    /// </summary>
    public interface ILoggingService
    {
        void LogEvent(string eventToLog, MessageOrigin messageOrigin, LogSeverity logSeverity);
    }
}
