/*
 * Video container formats accepted by CreateVideoForDateRangeAndFolder.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum VideoOutputFormat
    {
        Avi,
        Mp4,
        Flv,
        Mkv 
    }
}
