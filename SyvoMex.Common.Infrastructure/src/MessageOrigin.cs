/*
 * Tags log entries and exception reports with the area they came from, for LogEvent and
 * HandleException. Explicit values keep each area's number fixed.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum MessageOrigin
    {
        General = 0,
        Acquisition = 1,
        Processing = 2,
        Detection = 3,
        Triggers = 4,
        LatestImage = 5,
        Ftp = 6,
        ExposureTime = 7,
        Indigo = 8,
        Webserver = 9,
        PostProcessing = 10,
        ImageStacking = 11
    }
}
