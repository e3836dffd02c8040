/*
 * Lists the states an image acquisition can report, from stopped through exposing and saving to
 * error.
 */
namespace SyvoMex.Common.Infrastructure
{
    public enum AcquisitionStatus
    {
        Stopped,
        Preparing,
        Exposing,
        Downloading,
        Processing,
        Saving,
        Pausing,
        Idle,
        Error
    }
}
