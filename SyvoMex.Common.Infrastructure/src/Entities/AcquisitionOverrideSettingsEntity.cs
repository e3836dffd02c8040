/*
 * Values the preview sets to override the settings for single acquisitions: exposure time in
 * seconds, gain, and whether the active-area mask is added to the image. Null means "use the
 * settings".
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
    public class AcquisitionOverrideSettingsEntity
    {
        public double? ExposureTime { get; set; }

        public int? Gain { get; set; }

        public bool addImageMask { get; set; }
    }
}
