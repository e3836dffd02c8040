/*
 * Extends the settings entity with hidden properties that record the last used camera, an
 * advanced-view flag, a pause before image download for one camera SDK, and two upgrade-complete
 * flags. Each property reads its backing field and writes through SetProperty from the base class.
 * SanitiseSettings overwrites server, account, address and password values in place with a fixed
 * placeholder, including those on each nested latest image settings entity. Two methods return
 * fresh sets of property names, so a caller can test a name for membership in the advanced group
 * or the pro group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {
        /// <summary>
        /// Browsable(false) keeps the property out of the property grid, ReadOnly(true) blocks
        /// editing wherever it is shown, and EditorBrowsable(Never) hides it from code completion;
        /// every property in this file carries these same three attributes, so none of them is
        /// editable through the grid.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LastUsedCameraIsIndiGoCamera
        {
            get { return this.lastUsedCameraIsIndiGoCamera; }
            // Writing through SetProperty lets the base class handle the change, whereas
            // SanitiseSettings assigns the backing fields directly and so bypasses it.
            set { this.SetProperty(ref this.lastUsedCameraIsIndiGoCamera, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LastUsedCameraName
        {
            get { return this.lastUsedCameraName; }
            set { this.SetProperty(ref this.lastUsedCameraName, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LastUsedCameraSerial
        {
            get { return this.lastUsedCameraSerial; }
            set { this.SetProperty(ref this.lastUsedCameraSerial, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LastUsedCameraData
        {
            get { return this.lastUsedCameraData; }
            set { this.SetProperty(ref this.lastUsedCameraData, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShowAdvancedSettings
        {
            get { return this.showAdvancedSettings; }
            set { this.SetProperty(ref this.showAdvancedSettings, value); }
        }


        /// <summary>
        /// The Range attribute only declares the 0 to 1000 millisecond bounds; the setter does not
        /// check them, so any int, including a negative one, is stored unless a validator applies
        /// the attribute first. The name is also listed in GetAdvancedPropertyNames.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Category("Advanced Settings")]
        [DisplayName("ZWO Pause Before Image Download [ms]")]
        [Description("The number of milliseconds the app will wait after the exposure time has elapsed before the image will be queried and downloaded from the ZWO SDK. To prevent 'Exposure Failed' errors.")]
        [Range(0, 1000, ErrorMessage = "Value must be between {1} and {2}.")]
        [PropertyOrder(30)]
        public int ZwoPauseBeforeImageDownloadMs
        {
            get { return this.zwoPauseBeforeImageDownloadMs; }
            set { this.SetProperty(ref this.zwoPauseBeforeImageDownloadMs, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageAndTextOverlayEntitiesUpgradeComplete
        {
            get { return this.latestImageAndTextOverlayEntitiesUpgradeComplete; }
            set { this.SetProperty(ref this.latestImageAndTextOverlayEntitiesUpgradeComplete, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SecurityUpgradeComplete
        {
            get { return this.securityUpgradeComplete; }
            set { this.SetProperty(ref this.securityUpgradeComplete, value); }
        }


        /// <summary>
        /// Replaces each non-blank connection and credential value with the fixed text "Sanitised"
        /// and leaves null, empty or whitespace-only values untouched, so the result still shows
        /// which settings were filled in. It changes this instance in place, and the original
        /// values cannot be recovered from it afterwards.
        /// </summary>
        public void SanitiseSettings()
        {
            // The test reads through the property but the write goes to the backing field, so the
            // replacement skips SetProperty; for example, a password of "abc" becomes "Sanitised",
            // while one of "   " stays as it is.
            if (!string.IsNullOrWhiteSpace(LatestImageFtpDirectory)) this.latestImageFtpDirectory = "Sanitised";
            if (!string.IsNullOrWhiteSpace(LatestImageFtpPassword)) this.latestImageFtpPassword = "Sanitised";
            if (!string.IsNullOrWhiteSpace(LatestImageFtpUserName)) this.latestImageFtpUserName = "Sanitised";
            if (!string.IsNullOrWhiteSpace(LatestImageFtpServer)) this.latestImageFtpServer = "Sanitised";

            // Each nested entity clears its own fields. The collection must not be null, or the
            // foreach throws a NullReferenceException before any of the fields below are
            // sanitised.
            foreach (LatestImageSettingsEntity latestImageSettingsEntity in LatestImageSettingsEntities)
            {
                latestImageSettingsEntity.SanitiseSettings();
            }


            // The processed images upload values follow the same rule: blank values stay blank,
            // and everything else becomes the placeholder.
            if (!string.IsNullOrWhiteSpace(ProcessedImagesFtpDirectory)) this.processedImagesFtpDirectory = "Sanitised";
            if (!string.IsNullOrWhiteSpace(ProcessedImagesFtpAccess)) this.processedImagesFtpAccess = "Sanitised";
            if (!string.IsNullOrWhiteSpace(ProcessedImagesFtpPassword)) this.processedImagesFtpPassword = "Sanitised";
            if (!string.IsNullOrWhiteSpace(ProcessedImagesFtpUserName)) this.processedImagesFtpUserName = "Sanitised";
            if (!string.IsNullOrWhiteSpace(ProcessedImagesFtpServer)) this.processedImagesFtpServer = "Sanitised";

            // The notification and outgoing mail values follow the same rule, except for the port
            // below.
            if (!string.IsNullOrWhiteSpace(NotificationEmailAddress)) this.notificationEmailAddress = "Sanitised";
            if (!string.IsNullOrWhiteSpace(NotificationSmtpMailServer)) this.notificationSmtpMailServer = "Sanitised";
            // Unlike the strings, the port is reset to 0 on every call whatever its value, so no
            // port number survives sanitising.
            this.outgoingSmtpMailServerPort = 0;
            if (!string.IsNullOrWhiteSpace(OutgoingSmtpCredentialsUserName)) this.outgoingSmtpCredentialsUserName = "Sanitised";
            if (!string.IsNullOrWhiteSpace(OutgoingSmtpCredentialsPassword)) this.outgoingSmtpCredentialsPassword = "Sanitised";
            if (!string.IsNullOrWhiteSpace(OutgoingSmtpCredentialsAccess)) this.outgoingSmtpCredentialsAccess = "Sanitised";
            if (!string.IsNullOrWhiteSpace(OutgoingSmtpFromAddress)) this.outgoingSmtpFromAddress = "Sanitised";
        }

        /// <summary>
        /// Builds a new set on each call, so a caller may add or remove entries without affecting
        /// later calls. The set uses the default string comparer, which is ordinal and
        /// case-sensitive, so a lookup matches only the exact spelling and case listed here, and a
        /// repeated name would collapse into a single entry.
        /// </summary>
        public HashSet<string> GetAdvancedPropertyNames()
        {
            return new HashSet<string>
            (
                new[] {
                    "AcquisitionPauseEndMinutes",
                    "AcquisitionPauseStartMinutes",
                    "ReduceAcquiredImageSize",
                    "BinningFactor",

                    "AutoExposureSampleSize",
                    "AutoExposureRegulationStartStepMaxExpTimePercent",
                    "AutoExposureRegulationStartStepMilliseconds",
                    "AutoExposureRegulationThreshold",

                    "PreviewImageOutputImageHeight",
                    "PreviewImageOutputImageWidth",

                    "SuspendAutoClipStretchTarget",

                    "UtcFileName",
                    "FitsFileExtensionToUse",
                    "ProcessedImagesDeleteCorruptedImages",


                    "FolderManagementCycleSeconds",
                    "AllowOriginalFileCopyOverwrites",
                    "AllowProcessedFileCreateOverwrites",


                    "DayCutoffMinutesFromMidnight",

                    "CheckAquisitionRequiredMinutes",
                    "HasAcceptedLicense",

                    "UseBitsPerPixelOverride",
                    "BitsPerPixelOverride",

                    "FitsHeaderCustomDateTimeFormat",
                    "SuppressMinExposureTimeCheck",

                    "AllowImageAcquisitionyOverwrites",

                    "ImageProcessingOutputDeleteImagesAfterVideoCreation",

                    "ExposureTimeExclusionUpperBoundaryMilliseconds",
                    "ExposureTimeExclusionLowerBoundaryMilliseconds",


                    "ZwoPauseBeforeImageDownloadMs",

                    "ImagePostProcessingHistogramBitsPerPixel",

                    "MaskImageInternalWidth",
                    "LatestImageImageStackingMatrixReductionFactor"
                }
            );
        }

        /// <summary>
        /// Works like GetAdvancedPropertyNames, returning a fresh, case-sensitive set on each call.
        /// No name appears in both lists, so a property name is a member of at most one of the two
        /// sets.
        /// </summary>
        public HashSet<string> GetProPropertyNames()
        {
            return new HashSet<string>
            (
                new[] {

                    "LatestImageEnableKeograms",
                    "LatestImageEnableHorizontProjection",
                    "LatestImageEnableImageStacking",
                    "LatestImageKeogramHeight",
                    "LatestImageKeogramOrientation",
                    "LatestImageKeogramMinutesPerSlice",
                    "LatestImageKeogramStartPointX",
                    "LatestImageKeogramStartPointY",
                    "LatestImageKeogramWidth",
                    "LatestImageKeogramTimebarFontSize",

                    "RawFileReaderCameraArchiveOriginal",
                    "RawFileReaderCameraBitDepth",
                    "RawFileReaderCameraCreationDateTimeSource",
                    "RawFileReaderCameraRawBlackpoint",
                    "RawFileReaderCameraRawfileExtension",

                    "CoolingActivationMode",
                    "CoolingControlMode",
                    "CoolingOffsetTargetTemperature",
                    "CoolingSuspendIfOutsideTemperatureBelowTarget",
                    "CoolingSuspendTemperatureTarget",
                    "CoolingTemperatureTarget",
                    "CoolingTurnOffAtSystemStop",

                    "WebServerEnable",
                    "WebServerPort",
                    "WebServerPageRefreshSeconds",

                    "ImageProcessingOutputCreateStarTrail",

                    "FtpProcessedImagesStarTrail",
                    "ImageProcessingOutputStarTrailDeleteAfterFtp",
                    "ImageProcessingOutputStarTrailImageFormat",
                    "ImageProcessingOutputStarTrailJpgQuality",
                    "ImageProcessingOutputStarTrailName",
                    "ImageProcessingOutputStarTrailNameAppendDateInfo",
                    "ImageProcessingOutputStarTrailStartOffsetMinutes",
                    "ImageProcessingOutputStarTrailEndOffsetMinutes",

                    "TelescopePositionMarkerEnable",
                    "TelescopePositionMarkerAltitudeRegex",
                    "TelescopePositionMarkerAzimuthRegex",
                    "TelescopePositionMarkerDataIsDmsFormat",
                    "TelescopePositionMarkerColor",
                    "TelescopePositionMarkerFullFileName",
                    "TelescopePositionMarkerLabel",

                    "PreviewImageShowTelescopeMarker",
                    "ProcessedImageShowTelescopeMarker",

                    "AutoStartPreviewOnAutoStart",
                    "CameraAutoWhiteBalanceEnable"
                }
            );
        }
    }
}
