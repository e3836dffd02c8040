/*
 * Lists the states an image acquisition can report, from stopped through exposing and saving to
 * error. AdHocImageCompleted is reported after each image of an ad hoc series (bad-pixel map,
 * star overlay wizard).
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
        Error,
        AdHocImageCompleted
    }
}
