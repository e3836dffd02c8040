/*
 * Opens the ASCOM camera chooser preselected on CameraId and returns the driver ID it yields.
 */
using ASCOM.DriverAccess;

internal static class CameraChooser
{
    internal static string ChooseDriver(string CameraId)
    {
        return Camera.Choose(CameraId);
    }
}
