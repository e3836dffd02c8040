/*
 * Works out, from the current values of these settings, whether each named setting should be
 * shown, and keeps and copies the settings' state. GetPropertyVisibilityForState turns mode enums,
 * on/off flags and the camera type into a map from property name to a shown flag. Settings that
 * hang off another setting usually also repeat that setting's own condition. PreserveInitialValues
 * stores a snapshot of the simple property values in initalPropertyValues, which GetInitialValue
 * reads and GetDeepClone carries over to its copy. So the snapshot must be taken before either of
 * those is used.
 */
using System;
using SyvoMex.Common.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Polenter.Serialization;
using SyvoMex.Common.External;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
  public partial class SettingsEntity : BindableEntityBase
  {
    /// <summary>
    /// Returns a map from property name to whether that property should be shown, computed only
    /// from the values these settings hold at the moment of the call.
    /// </summary>
    public Dictionary<string, bool> GetPropertyVisibilityForState(bool showAdvancedSettings, List<string> categoriesToHide)
    {
      // Entries are added with Dictionary.Add, which throws ArgumentException when a name is added
      // twice, so any new entry needs a name not used elsewhere in this method.
      var result = new Dictionary<string, bool>();
      
      // Each of the four listed modes adds the same four names, showing at most one start/end
      // pair. A mode value not listed here adds none of them, so those names are then missing from
      // the result.
      switch (ContinuousAcquisitionMode)
      {
        case ContinuousAcquisitionMode.Continuous:
          result.Add("NightTimeAquisitionStartMinutes", false);
          result.Add("NightTimeAquisitionEndMinutes", false);
          result.Add("FixedTimeAquisitionStartMinutes", false);
          result.Add("FixedTimeAquisitionEndMinutes", false);
          break;
        case ContinuousAcquisitionMode.FixedTimes:
          result.Add("NightTimeAquisitionStartMinutes", false);
          result.Add("NightTimeAquisitionEndMinutes", false);
          result.Add("FixedTimeAquisitionStartMinutes", true);
          result.Add("FixedTimeAquisitionEndMinutes", true);
          break;
        case ContinuousAcquisitionMode.NightTime:
          result.Add("NightTimeAquisitionStartMinutes", true);
          result.Add("NightTimeAquisitionEndMinutes", true);
          result.Add("FixedTimeAquisitionStartMinutes", false);
          result.Add("FixedTimeAquisitionEndMinutes", false);
          break;
        case ContinuousAcquisitionMode.NoAcquisitions:
          result.Add("NightTimeAquisitionStartMinutes", false);
          result.Add("NightTimeAquisitionEndMinutes", false);
          result.Add("FixedTimeAquisitionStartMinutes", false);
          result.Add("FixedTimeAquisitionEndMinutes", false);
          break;
      }

      // Any sensor type other than Monochrome counts as colour here.
      var isColorSensor = (CameraSensorType != CameraSensorType.Monochrome);
      
      result.Add("WhiteBalanceBlue", isColorSensor);
      result.Add("WhiteBalanceRed", isColorSensor);
      result.Add("WhiteBalanceGreen", isColorSensor);
      result.Add("RemovePedestalValue", isColorSensor);
      result.Add("CameraAutoWhiteBalanceEnable", isColorSensor);
      // The adjustment point also needs auto white balance. With a colour sensor and
      // CameraAutoWhiteBalanceEnable false, the red, green and blue values are shown but this one
      // is hidden.
      result.Add("CameraAutoWhiteBalanceAdjustmentPointPercent", isColorSensor && CameraAutoWhiteBalanceEnable);

      // The median tracker group is shown only in that exposure mode. The saturation settings
      // below also need their own enable flag, so they are hidden in any other mode even when the
      // flag is true.
      var isMedianTracker = (ExposureMode == ExposureMode.MedianTracker);
      result.Add("AutoExposureMedianTarget", isMedianTracker);
      result.Add("AutoExposureTimeMinValueMilliseconds", isMedianTracker);
      result.Add("AutoExposureTimeMaxValueMilliseconds", isMedianTracker);
      result.Add("AutoExposureRegulationThreshold", isMedianTracker);
      result.Add("AutoExposureRegulationStartStepMilliseconds", isMedianTracker);
      result.Add("AutoExposureRegulationStartStepMaxExpTimePercent", isMedianTracker);
      result.Add("AutoExposureRegulationMinStepMilliseconds", isMedianTracker);
      result.Add("AutoExposureRegulationMaxStepMilliseconds", isMedianTracker);
      result.Add("AutoExposureSampleSize", isMedianTracker);
      result.Add("AutoExposurePixelSaturationControlEnable", isMedianTracker);
      result.Add("AutoExposurePixelSaturationCutoffPercent",
        isMedianTracker && AutoExposurePixelSaturationControlEnable);
      result.Add("AutoExposurePixelSaturationAdjustmentPercent",
        isMedianTracker && AutoExposurePixelSaturationControlEnable);
      result.Add("AutoExposurePixelSaturationAreaLowerLimitPercent",
        isMedianTracker && AutoExposurePixelSaturationControlEnable);
      result.Add("AutoExposurePixelSaturationAreaUpperLimitPercent",
        isMedianTracker && AutoExposurePixelSaturationControlEnable);

      // The mask centre and radius follow the apply flag alone.
      result.Add("ActiveImageAreaCircularMaskCentreX", ActiveImageAreaApplyCircularMask);
      result.Add("ActiveImageAreaCircularMaskCentreY", ActiveImageAreaApplyCircularMask);
      result.Add("ActiveImageAreaCircularMaskRadius", ActiveImageAreaApplyCircularMask);

      // Any activation mode other than NoCooling enables the cooling group.
      var isCoolingEnabled = !(CoolingActivationMode == CoolingActivationMode.NoCooling);
      result.Add("CoolingControlMode", isCoolingEnabled);
      // The offset and absolute targets depend on CoolingControlMode. With cooling on and
      // TargetTemperature selected, CoolingTemperatureTarget is shown and
      // CoolingOffsetTargetTemperature is hidden. A control mode that is neither value hides both.
      result.Add("CoolingOffsetTargetTemperature",
        isCoolingEnabled && (CoolingControlMode == CoolingControlMode.OffsetTemperature));
      result.Add("CoolingSuspendIfOutsideTemperatureBelowTarget", isCoolingEnabled);
      // The suspend target needs cooling on and the suspend flag set. With cooling off it is
      // hidden even if the flag is still true.
      result.Add("CoolingSuspendTemperatureTarget", (isCoolingEnabled && CoolingSuspendIfOutsideTemperatureBelowTarget));
      result.Add("CoolingTemperatureTarget",
        (isCoolingEnabled && CoolingControlMode == CoolingControlMode.TargetTemperature));
      result.Add("CoolingTurnOffAtSystemStop", isCoolingEnabled);

      result.Add("WebServerPort", WebServerEnable);
      result.Add("WebServerPageRefreshSeconds", WebServerEnable);

      result.Add("SubframeHeight", CaptureSubframe);
      result.Add("SubframeWidth", CaptureSubframe);
      result.Add("SubframeTopLeftX", CaptureSubframe);
      result.Add("SubframeTopLeftY", CaptureSubframe);

      // Cosmetic correction is offered only for monochrome sensors. The sensor check is repeated
      // on the dependent settings, so a stored ApplyCosmeticCorrection of true still hides them on
      // a colour sensor.
      result.Add("ApplyCosmeticCorrection", CameraSensorType == CameraSensorType.Monochrome);
      result.Add("CosmeticCorrectionHotSigmaRadius", ApplyCosmeticCorrection && CameraSensorType == CameraSensorType.Monochrome);
      result.Add("CosmeticCorrectionHotSigmaThreshold", ApplyCosmeticCorrection && CameraSensorType == CameraSensorType.Monochrome);


      // This is the colour counterpart of the block above: smoothing and colour cosmetic
      // correction appear only for non-monochrome sensors, and each factor also needs its apply
      // flag.
      result.Add("ApplyColorSmoothing", CameraSensorType != CameraSensorType.Monochrome);
      result.Add("ColorSmoothingFactor", (ApplyColorSmoothing && CameraSensorType != CameraSensorType.Monochrome));
      result.Add("ApplyColorCosmeticCorrection", CameraSensorType != CameraSensorType.Monochrome);
      result.Add("ColorCosmeticCorrectionFactor", ApplyColorCosmeticCorrection && CameraSensorType != CameraSensorType.Monochrome);

      result.Add("LatestImageKeogramOrientation", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramMinutesPerSlice", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramHeight", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramWidth", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramStartPointX", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramStartPointY", LatestImageEnableKeograms);
      result.Add("LatestImageKeogramTimebarFontSize", LatestImageEnableKeograms);

      result.Add("LatestImageImageStackingMatrixReductionFactor", LatestImageEnableImageStacking);

      // Only the AutoClipStretch mode shows the auto clip and stretch group.
      var isAutoClipStretch = ImageProcessingMode == ImageProcessingMode.AutoClipStretch;
      result.Add("ImageProcessingAutoClipSettingBlackPointAdjustment", isAutoClipStretch);
      result.Add("AutoClipMaxPercent", isAutoClipStretch);
      result.Add("ImageProcessingAutoClipSettingMidPointAdjustment", isAutoClipStretch);
      result.Add("AutoStretchMaxPercent", isAutoClipStretch);
      result.Add("AutoStretchTolerancePercent", isAutoClipStretch);
      result.Add("AutoStretchOutputImagesTargetDay", isAutoClipStretch);
      result.Add("AutoStretchOutputImagesTargetNight", isAutoClipStretch);
      result.Add("AutoStretchAllowNegativeStretch", isAutoClipStretch);


      // These are the negation of the auto group, so exactly one of the two clip groups is shown
      // for any ImageProcessingMode.
      result.Add("ImageProcessingFixedClipSettingBlackPointAdjustment", !isAutoClipStretch);
      result.Add("ImageProcessingFixedClipSettingMidPointAdjustment", !isAutoClipStretch);

      // A null, empty or whitespace-only server name counts as no FTP target and hides every FTP
      // setting below. Any other server name shows them all.
      var hasFtpTarget = !String.IsNullOrWhiteSpace(ProcessedImagesFtpServer);
      result.Add("ProcessedImagesFtpAccess", hasFtpTarget);
      result.Add("ProcessedImagesUseSftpTransfer", hasFtpTarget);
      result.Add("ProcessedImagesFtpPort", hasFtpTarget);
      result.Add("ProcessedImagesFtpDirectory", hasFtpTarget);

      result.Add("ProcessedImagesFtpUserName", hasFtpTarget);
      result.Add("ProcessedImagesFtpAccessPlain", hasFtpTarget);

      result.Add("ProcessedImagesFtpTimeOutSeconds", hasFtpTarget);
      result.Add("ProcessedImagesVideoFtpTimeOutSeconds", hasFtpTarget);

      result.Add("ProcessedImagesFtpDoNoteDeleteFileBeforeRename", hasFtpTarget);

      // The processed-image output settings follow RunProcessing. The day-folder prefix also needs
      // the create-folder flag.
      result.Add("ImageProcessingOutputCreateFolderForDay", RunProcessing);
      result.Add("ImageProcessingOutputFolderForDayPrefix", (RunProcessing && ImageProcessingOutputCreateFolderForDay));
      result.Add("ImageProcessingOutputFormat", RunProcessing);
      // JPG quality is shown only when processing runs and the output format is Jpg, so any other
      // format hides it.
      result.Add("ImageProcessingJpgOutputQuality", (RunProcessing && ImageProcessingOutputFormat == ImageOutputFormat.Jpg));
      result.Add("ProcessedImageTextOverlayEntities", RunProcessing);
      result.Add("ProcessedImageDateTimeFormatString", RunProcessing);
      result.Add("ProcessedImageHeaderHeightPixel", RunProcessing);
      result.Add("ProcessedImageFooterHeightPixel", RunProcessing);
      result.Add("ProcessedImageOutputImageWidth", RunProcessing);
      result.Add("ProcessedImageOutputImageHeight", RunProcessing);
      result.Add("ProcessedImageOverlayImageFilePath", RunProcessing);
      result.Add("ProcessedImageOverlayStars", RunProcessing);
      result.Add("ProcessedImageShowImageCenter", RunProcessing);
      result.Add("ProcessedImageShowTelescopeMarker", RunProcessing);
      result.Add("ProcessedImageShowZenith", RunProcessing);

      // The detection group follows RunDetection. Each sub-option's details also need that
      // sub-option's flag, so with detection off every entry here is hidden whatever the sub-flags
      // hold.
      result.Add("DetectionOutputCreateFolderForDay", RunDetection);
      result.Add("DetectionOutputFolderForDayPrefix", (RunDetection && DetectionOutputCreateFolderForDay));
      result.Add("DetectionImageOutputFormat", RunDetection);
      result.Add("DetectionImageJpgOutputQuality", (RunDetection && DetectionImageOutputFormat == ImageOutputFormat.Jpg));
      result.Add("PreventMeteorDetectionForDaytimeImages", RunDetection);
      // The sunrise and sunset offsets appear only when daytime images are excluded from
      // detection.
      result.Add("MeteorDetectionSunriseOffsetMinutes", (RunDetection && PreventMeteorDetectionForDaytimeImages));
      result.Add("MeteorDetectionSunsetOffsetMinutes", (RunDetection && PreventMeteorDetectionForDaytimeImages));
      result.Add("PlaySoundWhenLineFeatureIsDetected", RunDetection);
      result.Add("SoundFileToPlay", (RunDetection && PlaySoundWhenLineFeatureIsDetected));
      result.Add("FtpDetectionImages", RunDetection);
      result.Add("CopyOriginalToDetectionFolder", RunDetection);
      result.Add("DrawDetectionCircle", RunDetection);
      result.Add("DetectionCircleColor", (RunDetection && DrawDetectionCircle));

      result.Add("DetectionAgressiveness", RunDetection);
      result.Add("DetectionMinimumLineLength", RunDetection);
      result.Add("DetectionAllowedLineBreakOccurances", RunDetection);

      result.Add("DetectionApplyCircularMask", RunDetection);
      result.Add("DetectionCircularMaskCentreX", (RunDetection && DetectionApplyCircularMask));
      result.Add("DetectionCircularMaskCentreY", (RunDetection && DetectionApplyCircularMask));
      result.Add("DetectionCircularMaskRadius", (RunDetection && DetectionApplyCircularMask));
      result.Add("DetectionMaskCircleColor", (RunDetection && DetectionApplyCircularMask));
      
      result.Add("RejectDetectedRepeatingCandidates", RunDetection);
      result.Add("RejectDetectedRepeatingCandidateTimeWindowMinutes", (RunDetection && RejectDetectedRepeatingCandidates));
      result.Add("RejectDetectedRepeatingCandidateMaxPointOverlapPixels", (RunDetection && RejectDetectedRepeatingCandidates));

      result.Add("RejectDetectedMultiImageTrails", RunDetection);
      result.Add("MultiImageTrailRejectionMaxGapPixelNumber", (RunDetection && RejectDetectedMultiImageTrails));
      result.Add("MultiMultiTrailRejectionMaxAngleChange", (RunDetection && RejectDetectedMultiImageTrails));
      result.Add("MultiImageTrailRejectionMaxImageTimeGapToleranceSeconds", (RunDetection && RejectDetectedMultiImageTrails));

      result.Add("DoNotShowPreviousAndSubsequentImages", RunDetection);

      result.Add("DetectionImageTextOverlayEntities", RunDetection);
      result.Add("DetectionImageDateTimeFormatString", RunDetection);
      result.Add("DetectionImageHeaderHeightPixel", RunDetection);
      result.Add("DetectionImageFooterHeightPixel", RunDetection);

      result.Add("CheckStarBackground", RunDetection);
      result.Add("ReduceDetectionImageSize", RunDetection);
      result.Add("DetectionImageOutputImageWidth", RunDetection);
      result.Add("DetectionImageOutputImageHeight", RunDetection);

      result.Add("LineFitRmse", RunDetection);
      result.Add("BackgroundRemovalScale", RunDetection);
      result.Add("DetectionPreviousNextImageHorizontal", RunDetection);

      // The video settings follow ImageProcessingOutputCreateVideo alone. They are not combined
      // with RunProcessing.
      result.Add("FtpProcessedImagesVideo", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoName", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoNameAppendDateInfo", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoFormat", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoFramesPerSecond", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoQuality", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoWidth", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoDeleteAfterFtp", ImageProcessingOutputCreateVideo);

      result.Add("ImageProcessingOutputVideoCodec", ImageProcessingOutputCreateVideo);
      result.Add("ImageProcessingOutputVideoPixelFormat", ImageProcessingOutputCreateVideo);

      result.Add("FtpProcessedImagesStarTrail", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailDeleteAfterFtp", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailImageFormat", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailJpgQuality", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailName", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailNameAppendDateInfo", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailStartOffsetMinutes", ImageProcessingOutputCreateStarTrail);
      result.Add("ImageProcessingOutputStarTrailEndOffsetMinutes", ImageProcessingOutputCreateStarTrail);
      // Deleting images is offered when either a video or a star trail is created, for example
      // video off and star trail on shows it.
      result.Add("ImageProcessingOutputDeleteImagesAfterVideoCreation", (ImageProcessingOutputCreateVideo || ImageProcessingOutputCreateStarTrail));

      // The marker settings follow the telescopePositionMarkerEnable member.
      result.Add("TelescopePositionMarkerFullFileName", telescopePositionMarkerEnable);
      result.Add("TelescopePositionMarkerLabel", telescopePositionMarkerEnable);
      result.Add("TelescopePositionMarkerAltitudeRegex", telescopePositionMarkerEnable);
      result.Add("TelescopePositionMarkerAzimuthRegex", telescopePositionMarkerEnable);
      result.Add("TelescopePositionMarkerDataIsDmsFormat", telescopePositionMarkerEnable);
      result.Add("TelescopePositionMarkerColor", telescopePositionMarkerEnable);

      // Each of the three folders shows its strategy, size limit and expiry only when that
      // folder's own manage flag is set.
      result.Add("OriginalsFolderManagementStrategy", ManageOriginalsFolder);
      result.Add("OriginalsFolderManagementMaxSizeMegabyte", ManageOriginalsFolder);
      result.Add("OriginalsFolderManagementNumberOfDaysToExpiry", ManageOriginalsFolder);
      result.Add("DetectionFolderManagementStrategy", ManageDetectionFolder);
      result.Add("DetectionFolderManagementMaxSizeMegabyte", ManageDetectionFolder);
      result.Add("DetectionFolderManagementNumberOfDaysToExpiry", ManageDetectionFolder);
      result.Add("ProcessingFolderManagementStrategy", ManageProcessingFolder);
      result.Add("ProcessingFolderManagementMaxSizeMegabyte", ManageProcessingFolder);
      result.Add("ProcessingFolderManagementNumberOfDaysToExpiry", ManageProcessingFolder);

      // OpenWeatherMap shows the key and URL, and Ascom shows the ASCOM source. Any other
      // WeatherInfoSource hides all three.
      result.Add("OpenWeatherMapApiKey", (WeatherInfoSource == WeatherInfoSource.OpenWeatherMap));
      result.Add("OpenWeatherMapApiUrl", (WeatherInfoSource == WeatherInfoSource.OpenWeatherMap));
      result.Add("AscomObservationConditionsSource", (WeatherInfoSource == WeatherInfoSource.Ascom));
      // The alternative ASCOM source pair follows its own flag, whatever WeatherInfoSource is.
      result.Add("AlternativeAscomObservingConditionsSource", UseAlternativeAscomObservingConditionsSource);
      result.Add("AlternativeAscomObservingConditionsSourcePropertiesToUse", UseAlternativeAscomObservingConditionsSource);

      result.Add("LogFileMaxBytes", EnableLogging);
      result.Add("LogVerbose", EnableLogging);
      result.Add("LogFtpOperation", EnableLogging);
      result.Add("LogRawImageArray", EnableLogging);

      result.Add("NotificationSmtpMailServer", SendEmailNotificationsForCriticalLogEntries);
      result.Add("OutgoingSmtpMailServerPort", SendEmailNotificationsForCriticalLogEntries);
      result.Add("NotificationEmailAddress", SendEmailNotificationsForCriticalLogEntries);
      result.Add("OutgoingSmtpUseDefaultCredentials", SendEmailNotificationsForCriticalLogEntries);
      result.Add("OutgoingSmtpCredentialsUserName", SendEmailNotificationsForCriticalLogEntries);
      result.Add("OutgoingSmtpCredentialsAccessPlain", SendEmailNotificationsForCriticalLogEntries);
      result.Add("OutgoingSmtpFromAddress", SendEmailNotificationsForCriticalLogEntries);

      // The exceeded-exposure seconds follow their own flag.
      result.Add("RestartSystemIfExposureTimeIsExceededSeconds", RestartSystemIfExposureTimeIsExceeded);
      // The fallback restart delay and PreventMultipleRestartsRangeSeconds both follow
      // RestartApplicationAfterRestartSystemFails.
      result.Add("RestartApplicationAfterRestartSystemFailsSeconds", RestartApplicationAfterRestartSystemFails);
      result.Add("PreventMultipleRestartsRangeSeconds", RestartApplicationAfterRestartSystemFails);

      result.Add("MaxDegreeOfParallelism", UseMultiCoreProcessing);

      result.Add("BitsPerPixelOverride", UseBitsPerPixelOverride);

      // Each camera block is shown only when CameraTypeInUse matches its type, so for any other
      // camera type every entry in these blocks is hidden. The exposure exclusion boundaries
      // belong to the AsiZwo block.
      result.Add("ZwoCameraBlueBalance", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ZwoCameraRedBalance", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ZwoCameraGain", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ZwoCameraOffset", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ZwoCameraUsbLimit", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ZwoCameraUseRaw8InstedOfRaw16", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ExposureTimeExclusionLowerBoundaryMilliseconds", CameraTypeInUse == CameraType.AsiZwo);
      result.Add("ExposureTimeExclusionUpperBoundaryMilliseconds", CameraTypeInUse == CameraType.AsiZwo);

      result.Add("SvBonyCameraRedBalance", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraGreenBalance", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraBlueBalance", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraFrameSpeed", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraForce8Bit", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraGain", CameraTypeInUse == CameraType.SvBony);
      result.Add("SvBonyCameraOffset", CameraTypeInUse == CameraType.SvBony);

      result.Add("AltairCameraOperationMode", CameraTypeInUse == CameraType.AltairAstro);
      result.Add("AltairCameraForce8Bit", CameraTypeInUse == CameraType.AltairAstro);
      result.Add("AltairCameraOffset", CameraTypeInUse == CameraType.AltairAstro);

      result.Add("RawFileReaderCameraBitDepth", CameraTypeInUse == CameraType.RawFileReader);
      result.Add("RawFileReaderCameraRawBlackpoint", CameraTypeInUse == CameraType.RawFileReader);
      result.Add("RawFileReaderCameraRawfileExtension", CameraTypeInUse == CameraType.RawFileReader);
      result.Add("RawFileReaderCameraArchiveOriginal", CameraTypeInUse == CameraType.RawFileReader);
      result.Add("RawFileReaderCameraCreationDateTimeSource", CameraTypeInUse == CameraType.RawFileReader);

      result.Add("IndigoServerConnectionOverrideEntity", CameraTypeInUse == CameraType.Indigo);
      result.Add("IndigoServerConnectionTimeoutSeconds", CameraTypeInUse == CameraType.Indigo);

      result.Add("QhyCameraRedBalance", CameraTypeInUse == CameraType.Qhy);
      result.Add("QhyCameraGreenBalance", CameraTypeInUse == CameraType.Qhy);
      result.Add("QhyCameraBlueBalance", CameraTypeInUse == CameraType.Qhy);
      result.Add("QhyCameraGain", CameraTypeInUse == CameraType.Qhy);
      result.Add("QhyCameraOffset", CameraTypeInUse == CameraType.Qhy);
      result.Add("QhyCameraUsbTraffic", CameraTypeInUse == CameraType.Qhy);

      // The mapping points and centre are shown with useProStarOverlay.
      result.Add("ImageAltAzMappingPoints", useProStarOverlay);
      result.Add("ImageAltAzMappingCenterPointX", useProStarOverlay);
      result.Add("ImageAltAzMappingCenterPointY", useProStarOverlay);

      // These are the negation of the block above: north angle, optics functions and zenith
      // offsets are shown only without useProStarOverlay, so one of the two groups is always
      // visible.
      result.Add("ImageOverlayNorthDegrees", !useProStarOverlay);
      result.Add("ImageOpticsTransferFunction", !useProStarOverlay);
      result.Add("ImageOpticsCorrectionFunction", !useProStarOverlay);
      result.Add("ZenithXPixelOffset", !useProStarOverlay);
      result.Add("ZenithYPixelOffset", !useProStarOverlay);

      // A new dictionary is built on each call. Properties never added here have no entry at all
      // rather than a false value.
      return result;
    }

    /// <summary>
    /// Takes a snapshot of the current simple property values for GetInitialValue and GetDeepClone.
    /// Each call replaces any earlier snapshot.
    /// </summary>
    public void PreserveInitialValues()
    {
      // A new dictionary replaces the old one instead of clearing it, so a shallow clone that
      // shares the old dictionary keeps the earlier snapshot.
      initalPropertyValues = new Dictionary<string, object>();
      
      // Type.GetProperties with no arguments returns the public properties, including inherited
      // ones. Only value types and strings are kept, so lists and entity-typed properties are not
      // part of the snapshot.
      foreach (var info in typeof(SettingsEntity).GetProperties().Where(x => x.PropertyType.IsValueType || x.PropertyType == typeof(string)))
      {
        // GetValue boxes value types, and strings cannot change, so later changes to a property do
        // not alter the stored value. An exception from a getter stops the loop and propagates.
        initalPropertyValues.Add(info.Name, info.GetValue(this));
      }
    }

    /// <summary>
    /// Copies every field of this object, but reference-typed fields still point to the same
    /// objects in both instances.
    /// </summary>
    public SettingsEntity GetShallowClone()
    {
      // Lists, nested entities and the initalPropertyValues dictionary are shared, so changing one
      // of them through the copy also changes them here.
      return (SettingsEntity)this.MemberwiseClone();
    }

    /// <summary>
    /// The white balance that output images apply: the set values with auto white balance, else none, as the colour balance is then already in the image (AcquisitionController).
    /// </summary>
    public List<double> GetOutputImageWhiteBalance()
    {
      // The list is new on each call and ordered red, green, blue. Three zeros stand for no white
      // balance to apply.
      return CameraAutoWhiteBalanceEnable
        ? new List<double> { WhiteBalanceRed, WhiteBalanceGreen, WhiteBalanceBlue }
        : new List<double> { 0d, 0d, 0d };
    }

    /// <summary>
    /// A copy that shares no entity or list with these settings, written and read back by the settings file's serializer; it keeps the initial values.
    /// </summary>
    public SettingsEntity GetDeepClone()
    {
      // SharpSerializer writes and reads the public properties, which gives the clone its own
      // lists and entities.
      var serializer = new SharpSerializer();
      using (var stream = new MemoryStream())
      {
        // The whole object graph is written into the in-memory stream first.
        serializer.Serialize(this, stream);
        // Rewinding is needed because Serialize leaves the position at the end, and reading from
        // there would find no data.
        stream.Position = 0;
        // Deserialize builds a new SettingsEntity from the bytes, so no reference object is shared
        // with this one.
        var clone = (SettingsEntity)serializer.Deserialize(stream);
        // The snapshot dictionary is copied into a new dictionary, so taking a new snapshot on
        // either object leaves the other's alone. If initalPropertyValues is null here, the
        // Dictionary copy constructor throws ArgumentNullException.
        clone.initalPropertyValues = new Dictionary<string, object>(initalPropertyValues);
        return clone;
      }
    }

    /// <summary>
    /// Looks up a property's value from the last PreserveInitialValues snapshot. The name must
    /// match the property name exactly, since the dictionary uses its default case-sensitive
    /// comparer.
    /// </summary>
    public object GetInitialValue(string propertyName)
    {
      // Value-type results come back boxed, so the caller must cast to the exact property type. A
      // null propertyName makes TryGetValue throw ArgumentNullException.
      if (initalPropertyValues.TryGetValue(propertyName, out var value))
        return value;

      // Null is returned for an unknown name and for properties left out of the snapshot, such as
      // lists. It is also returned for a string property that was null, so null alone does not
      // tell these cases apart.
      return null;
    }
  }
}
