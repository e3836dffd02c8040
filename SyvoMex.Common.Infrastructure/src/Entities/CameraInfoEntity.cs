/*
 * What a connected camera tells about itself: name, serial number, whether it has a cooler and
 * its shortest exposure time.
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
    /// <summary>
    /// All values are fixed in the constructor and exposed read-only; only ToString combines them
    /// for display.
    /// </summary>
    public class CameraInfoEntity
    {
        public CameraInfoEntity(string cameraName, string serialNumber, bool hasCooler, double minExposureTimeMilliSeconds, bool acceptsZeroAsMinExposureTime)
        {
            CameraName = cameraName;
            SerialNumber = serialNumber;
            HasCooler = hasCooler;
            MinExposureTimeMilliSeconds = minExposureTimeMilliSeconds;
            AcceptsZeroAsMinExposureTime = acceptsZeroAsMinExposureTime;
        }

        public string CameraName { get; }

        public string SerialNumber { get; }

        public bool HasCooler { get; }

        public double MinExposureTimeMilliSeconds { get; }

        public bool AcceptsZeroAsMinExposureTime { get; }

        public override string ToString()
        {
            // Parts are added only when set. Name 'Cam', an empty serial, a cooler and 0.5 give
            // 'Cam, cooled, min. exposure 0.5 ms', with the number in the current culture.
            // AcceptsZeroAsMinExposureTime is not shown.
            return CameraName
                   + (string.IsNullOrWhiteSpace(SerialNumber) ? string.Empty : " (S/N " + SerialNumber + ")")
                   + (HasCooler ? ", cooled" : string.Empty)
                   + ", min. exposure " + MinExposureTimeMilliSeconds + " ms";
        }
    }
}
