/*
 * Formats shared by log and status messages.
 */
namespace SyvoMex.Common.Infrastructure
{
    public static class LogConstants
    {
        public const string LogDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
    }
}
