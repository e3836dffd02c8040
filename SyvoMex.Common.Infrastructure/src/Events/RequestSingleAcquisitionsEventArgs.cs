/*
 * Payload of RequestSingleAcquisitionsEvent: loop or take one image, whether to save the images,
 * and the preview's override settings (may be null).
 */
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Events
{
    public class RequestSingleAcquisitionsEventArgs
    {
        public RequestSingleAcquisitionsEventArgs(bool loopSingleAcquisitions, bool saveImages, AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity)
        {
            LoopSingleAcquisitions = loopSingleAcquisitions;
            SaveImages = saveImages;
            AcquisitionOverrideSettingsEntity = acquisitionOverrideSettingsEntity;
        }

        public bool LoopSingleAcquisitions { get; }

        public bool SaveImages { get; }

        public AcquisitionOverrideSettingsEntity AcquisitionOverrideSettingsEntity { get; }
    }
}
