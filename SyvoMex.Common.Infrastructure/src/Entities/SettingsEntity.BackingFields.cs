/*
 * Declares the private backing fields behind the SettingsEntity properties spread across its
 * partial parts, and gives each its starting value. It also builds a plain-text summary of the
 * current settings. Fields without an initializer start at their type's default: false, 0, null or
 * the enum's zero value. The lists and the dictionary are created for each instance, so they start
 * empty rather than null. GetInfoString reads only the public properties, never these fields
 * directly, so its text reflects whatever the setters last stored. It writes a dash-prefixed line
 * for each point about acquisition, exposure, latest image, conversions, detection and folder
 * management.
 */
using SyvoMex.Common.Infrastructure.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {
        #region Private Backing Fields

        private int maxContinuousTaskFailuresCount = 10; //Max. Number of consecutive failures of Continuous Task, after that the program will be closed.
        private double mainWindowFontSize = 12; //The font size of the main window  
        /// <summary>
        /// These values are in seconds, with defaults of 60, 60 and 120. The range for preventing
        /// multiple restarts is twice either delay.
        /// </summary>
        private int restartSystemIfExposureTimeIsExceededSeconds = 60;
        private int restartApplicationAfterRestartSystemFailsSeconds = 60;
        private int preventMultipleRestartsRangeSeconds = 120;
        #endregion

        #region ZWO Camera Settings
        /// <summary>
        /// These are the ZWO defaults for gain, offset, USB limit and the red and blue balance.
        /// Unlike the QHY and SVBONY groups below, there is no ZWO green balance field.
        /// </summary>
        private int zwoCameraGain = 90;
        private int zwoCameraOffset = 20;
        private int zwoCameraUsbLimit = 40;
        private int zwoCameraRedBalance = 52;
        private int zwoCameraBlueBalance = 95;
        #endregion

        #region Image Center Settings
        private double imageCenterAltitude = 90;
        #endregion
        #region Image Display Appearance

        private double limitingApparentMagnitude = 4; //This is the limiting apparent magnitude of all objects that will be drawn onto the image.                
        /// <summary>
        /// Both flags default to true. GetInfoString checks PreventMeteorDetectionForDaytimeImages
        /// to decide whether it prints the sunset and sunrise offsets for detection.
        /// </summary>
        private bool imageProcessingOutputVideoNameAppendDateInfo = true;
        private bool preventMeteorDetectionForDaytimeImages = true;
        #endregion

        #region ZWO/QHY/SVBONY Camera White Balance Settings
        /// <summary>
        /// Auto white balance is on by default, with an adjustment point of 100 percent.
        /// </summary>
        private bool cameraAutoWhiteBalanceEnable = true;
        private int cameraAutoWhiteBalanceAdjustmentPointPercent = 100;
        #endregion

        #region Raw File Cosmetic Correction Settings
        /// <summary>
        /// The hot-pixel sigma threshold starts at 3 with radius 1. Both smoothing factors start at
        /// 1.2, and the raw reader assumes 14 bits per pixel unless changed.
        /// </summary>
        private double cosmeticCorrectionHotSigmaThreshold = 3;
        private int cosmeticCorrectionHotSigmaRadius = 1;
        private double colorSmoothingFactor = 1.2;
        private double colorCosmeticCorrectionFactor = 1.2;
        private int rawFileReaderCameraBitDepth = 14;
        #endregion
        /// <summary>
        /// This entity is created eagerly, so the override connection object exists from
        /// construction. The timeout next to it is in seconds, with a default of 10.
        /// </summary>
        private IndigoServerConnectionEntity indigoServerConnectionOverrideEntity = new IndigoServerConnectionEntity();
        private int indigoServerConnectionTimeoutSeconds = 10;

        #region QHY Camera Settings
        /// <summary>
        /// QHY gain starts at 1 and all three colour balance channels start at 64.
        /// </summary>
        private int qhyCameraGain = 1;
        private int qhyCameraBlueBalance = 64;
        private int qhyCameraRedBalance = 64;
        private int qhyCameraGreenBalance = 64;
        #endregion

        #region SVBONY Camera Settings
        /// <summary>
        /// All three SVBONY colour balance channels start at 128. SVBONY gain, offset and frame
        /// speed are declared further down without an initializer, so they start at 0.
        /// </summary>
        private int svBonyCameraBlueBalance = 128;
        private int svBonyCameraRedBalance = 128;
        private int svBonyCameraGreenBalance = 128;
        #endregion


        #region Camera Gain Transition
        /// <summary>
        /// These are minutes: the offset is -30 and the period 30. The stretch-target transition
        /// pair further down uses -15 and 30.
        /// </summary>
        private int cameraGainTransitionOffsetMinutes = -30;
        private int cameraGainTransitionPeriodMinutes = 30;
        #endregion

        #region Camera Exposure - Daytime Exposure Auto Adjustments

        /// <summary>
        /// Only the start-step limit and the saturation defaults are set in this region. The other
        /// auto-exposure defaults are listed under the AutoExposureAndCooling heading further down.
        /// </summary>
        private int autoExposureRegulationStartStepMaxExpTimePercent = 10;
        private double autoExposurePixelSaturationAreaUpperLimitPercent = 5;
        private double autoExposurePixelSaturationAreaLowerLimitPercent = 2;
        private int autoExposurePixelSaturationCutoffPercent = 90;
        private int autoExposurePixelSaturationAdjustmentPercent = 10;           
        #endregion

        #region Web Server
        /// <summary>
        /// The port default of 5856 lies inside the 1024 to 65535 Range on WebServerPort. The
        /// refresh value is nullable but starts at 60 seconds, not null.
        /// </summary>
        private int webServerPort = 5856;
        private int? webServerPageRefreshSeconds = 60;
        #endregion

        #region Cooling Calibration
        /// <summary>
        /// NoCooling and TargetTemperature are set explicitly. CoolingTemperatureTarget and both
        /// suspend settings are declared later without initializers, so they start at 0 or false.
        /// </summary>
        private CoolingActivationMode coolingActivationMode = CoolingActivationMode.NoCooling;
        private CoolingControlMode coolingControlMode = CoolingControlMode.TargetTemperature;
        private int coolingOffsetTargetTemperature = -10;
        private bool coolingTurnOffAtSystemStop = true;
        #endregion

        #region Latest Image (former Preview Image Settings)
        /// <summary>
        /// Both lists start empty, not null. GetInfoString still guards LatestImageSettingsEntities
        /// against null before it reads Count.
        /// </summary>
        private List<TextOverlayEntity> latestImageTextOverlayEntities = new List<TextOverlayEntity>();
        private List<LatestImageSettingsEntity> latestImageSettingsEntities = new List<LatestImageSettingsEntity>();
        private int latestImageKeogramWidth = 1;
        private int latestImageImageStackingMatrixReductionFactor = 10;
        private int latestImageTimebarFontSize = 14;
        /// <summary>
        /// Keogram slices default to 1 pixel wide and 1 minute each. The stacking matrix reduction
        /// factor defaults to 10.
        /// </summary>
        private int latestImageKeogramMinutesPerSlice = 1;
        #endregion

        #region Advanced Settings
        /// <summary>
        /// The pause is in milliseconds, with a default of 1000. The maximum number of initial
        /// exposure-calculation adjustments defaults to 25.
        /// </summary>
        private int usePauseIntervalForExposurTimeOnlyAcquisitionPauseMs = 1000;
        private int exposureCalcMaxInitialAdjustments = 25;
        #endregion
        #region Image Post Processing

        //Raw Image Filtering
        private bool processedImagesDeleteCorruptedImages = true;

        //AutoStretch Settings
        private double autoStretchOutputImagesTargetDay = 0.25;
        /// <summary>
        /// The day and night stretch targets are fractions, 0.25 and 0.15. The maximum midpoint
        /// change is nullable with a default of 1, so null is a separate state from any number.
        /// </summary>
        private double autoStretchOutputImagesTargetNight = 0.15;
        private int autoStretchMaxPercent = 25;
        private int imagePostProcessingHistogramBitsPerPixel = 12;
        private int autoClipMaxPercent = 10;
        private int autoStretchTolerancePercent = 20;
        private double? autoStretchMaxMidpointChange = 1;
        /// <summary>
        /// The stretch-target transition uses an offset of -15 minutes and a period of 30 minutes.
        /// </summary>
        private int stretchTargetTransitionOffsetMinutes = -15;
        private int stretchTargetTransitionPeriodMinutes = 30;


        #endregion

        #region Image Processing Settings
        /// <summary>
        /// Like the other overlay lists, this one starts empty for each instance.
        /// </summary>
        private List<TextOverlayEntity> processedImageTextOverlayEntities =  new List<TextOverlayEntity>();
        #endregion

        #region Detection Settings
        private List<TextOverlayEntity> detectionImageTextOverlayEntities = new List<TextOverlayEntity>();
        /// <summary>
        /// Detection JPG quality defaults to 85, higher than the 70 used for processed images and
        /// star trails. The line-fit RMSE starts at 1.0 and the background removal scale at 4.
        /// </summary>
        private int detectionImageJpgOutputQuality = 85;
        private double lineFitRmse = 1.0;
        private int backgroundRemovalScale = 4;
        #endregion

        #region Star Trail / True Cadence Settings
        private int imageProcessingOutputStarTrailJpegQuality = 70;
        /// <summary>
        /// Star trail start and end offsets both default to 90 minutes.
        /// </summary>
        private int starTrailStartOffsetMinutes = 90;
        private int starTrailEndOffsetMinutes = 90;
        #endregion

        #region Telescope Position Marker
        private string telescopePositionMarkerLabel = "Scope";
        /// <summary>
        /// After the literal ALT= it captures three groups. The first is degrees: an optional
        /// single character such as a sign, then one or two digits. The second is minutes and the
        /// third is seconds with optional decimals. Each unescaped dot also matches any one
        /// character, so a degree sign fits there. The doubled quote in the verbatim string stands
        /// for a single double quote. For ALT=+45° 30' 12.5" the groups are +45, 30 and 12.5.
        /// </summary>
        private string telescopePositionMarkerAltitudeRegex = @"ALT=(.?\d{1,2}). (\d{1,2})' (\d{1,2}\.?\d*)""";
        /// <summary>
        /// The pattern has the same shape as the altitude one, but the degrees take one to three
        /// digits and there is no optional sign character. For AZ=123° 04' 56" the groups are 123,
        /// 04 and 56.
        /// </summary>
        private string telescopePositionMarkerAzimuthRegex = @"AZ=(\d{1,3}). (\d{1,2})' (\d{1,2}\.?\d*)""";
        private System.Windows.Media.Color telescopePositionMarkerColor = System.Windows.Media.Colors.Magenta;
        private bool starOverlayShowZenithMarker = true;
        /// <summary>
        /// The DMS flag defaults to true, which matches the degree, minute and second groups that
        /// both patterns capture. The zenith marker is also shown by default.
        /// </summary>
        private bool telescopePositionMarkerDataIsDmsFormat  = true;
        #endregion

        #region Triggers
        /// <summary>
        /// The trigger cycle is in seconds, with a default of 30. The trigger list starts empty.
        /// </summary>
        private int triggerManagementCycleSeconds = 30;
        private List<TriggerEntity> triggerEntities = new List<TriggerEntity>();
        #endregion

        #region Weather Information
        /// <summary>
        /// The weather refresh runs every 300 seconds by default. The endpoint string holds only
        /// the base path, with no query parameters.
        /// </summary>
        private int weatherUpdateFrequencySeconds = 300;
        private string openWeatherMapApiUrl = @"http://api.openweathermap.org/data/2.5/weather";

        #endregion

        #region Mask Image
        private int maskImageInternalWidth = 300;

        #endregion

        #region Camera Type and Sensor
        /// <summary>
        /// The camera type has no initializer, so it starts at the enum's zero value, while the
        /// sensor type is set explicitly to Monochrome. The white-balance channels and the pedestal
        /// start at 0, and the three correction flags start at false.
        /// </summary>
        private CameraType cameraTypeInUse;
        private SyvoMex.Common.External.CameraSensorType cameraSensorType = SyvoMex.Common.External.CameraSensorType.Monochrome;
        private int whiteBalanceRed;
        private int whiteBalanceGreen;
        private int whiteBalanceBlue;
        private int removePedestalValue;
        private bool applyCosmeticCorrection;
        private bool applyColorSmoothing;
        private bool applyColorCosmeticCorrection;
        #endregion

        #region Camera Driver Settings
        /// <summary>
        /// No field in this region has an initializer. The two exclusion boundaries are nullable
        /// doubles, so they start as null rather than 0.
        /// </summary>
        private bool zwoCameraUseRaw8InstedOfRaw16;
        private bool zwoDebayerHighQuality;
        private double? exposureTimeExclusionLowerBoundaryMilliseconds;
        private double? exposureTimeExclusionUpperBoundaryMilliseconds;
        private bool qhyDebayerHighQuality;
        private bool svBonyDebayerHighQuality;
        private bool altairDebayerHighQuality;
        private AltairCameraOperationMode altairCameraOperationMode;
        private bool altairCameraForce8Bit;
        private int altairCameraOffset;
        private int qhyCameraOffset;
        private int qhyCameraUsbTraffic;
        private int svBonyCameraGain;
        private int svBonyCameraOffset;
        private int svBonyCameraFrameSpeed;
        private int rawFileReaderCameraRawBlackpoint;
        private string rawFileReaderCameraRawfileExtension;
        private RawFileReaderCameraCreationDateTimeSource rawFileReaderCameraCreationDateTimeSource;
        private bool rawFileReaderCameraArchiveOriginal;
        #endregion

        #region Folders
        /// <summary>
        /// All folder paths start null; no default directory is assigned here.
        /// </summary>
        private string acquisitionFileDirectory;
        private string processingOutputFolderPath;
        private string detectionOutputFolder;
        private string originalFilesKeepFolder;
        private string loggingDirectory;
        private string temporaryDirectory;
        #endregion

        #region Session State
        private int lastUsedCameraId;
        private bool externalSoftwareUseBacklash;
        /// <summary>
        /// This dictionary is created for each instance, is keyed by string and starts empty.
        /// </summary>
        private Dictionary<string, object> initalPropertyValues = new Dictionary<string, object>();
        #endregion

        #region Backing fields of the properties in the other pieces

        // SettingsEntity.cs
        private bool svBonyCameraForce8Bit;
        /// <summary>
        /// The override flag starts false, while the override value is already 16.
        /// </summary>
        private bool useBitsPerPixelOverride;
        private int bitsPerPixelOverride = 16;
        /// <summary>
        /// The default is Continuous, so on a fresh instance GetInfoString takes its 'all the time'
        /// branch.
        /// </summary>
        private ContinuousAcquisitionMode continuousAcquisitionMode = ContinuousAcquisitionMode.Continuous;
        /// <summary>
        /// These offsets are in minutes around sunset and sunrise. With the defaults of 30 and -30,
        /// GetInfoString prints 'sunset (+30 minutes)' and 'sunrise (-30 minutes)'.
        /// </summary>
        private int nightTimeAquisitionStartMinutes = 30;
        private int nightTimeAquisitionEndMinutes = -30;
        /// <summary>
        /// These are minutes after midnight. Through DateTime.Now.Date.AddMinutes and the HH:mm
        /// format, GetInfoString shows 1080 as 18:00 and 360 as 06:00, so the default window runs
        /// overnight.
        /// </summary>
        private int fixedTimeAquisitionStartMinutes = 1080;
        private int fixedTimeAquisitionEndMinutes = 360;
        /// <summary>
        /// The default of 10000 ms is 10 seconds. Because FixedIntervalMode is true by default, the
        /// summary describes it as a fixed interval rather than a pause after each exposure.
        /// </summary>
        private int pauseBetweenAquisitionsMilliseconds = 10000;
        private bool fixedIntervalMode = true;
        private double observationLongitude;
        private double observationLattitude;
        private string fileNamePrefix;
        private bool useExposureStartDateTimeAsImageCreationDateTime;
        /// <summary>
        /// The day and night gains are nullable shorts that start as null. Binning starts at 1.
        /// </summary>
        private short? cameraGainDaytime;
        private short? cameraGainNighttime;
        private bool doNotSaveImages;
        private int binningFactor = 1;
        private bool reduceAcquiredImageSize;
        /// <summary>
        /// The pause start and end both start at 0. Because they are equal, GetInfoString prints no
        /// pause window for a fresh instance.
        /// </summary>
        private int acquisitionPauseStartMinutes;
        private int acquisitionPauseEndMinutes;
        private bool allowImageAcquisitionyOverwrites = true;
        private int checkAquisitionRequiredMinutes = 1;
        /// <summary>
        /// MedianTracker is the default, with a median target of 0.3 and exposure bounded between 1
        /// ms and 45000 ms (45 s). The fixed 1000 ms exposure appears in the summary only under
        /// FixedTime.
        /// </summary>
        private ExposureMode exposureMode = ExposureMode.MedianTracker;
        private double exposureTimeMilliseconds = 1000d;
        private double autoExposureMedianTarget = 0.3;
        private double autoExposureTimeMinValueMilliseconds = 1d;
        private double autoExposureTimeMaxValueMilliseconds = 45000d;

        // SettingsEntity.AutoExposureAndCooling.cs
        private double autoExposureRegulationMinStepMilliseconds = 1d;
        /// <summary>
        /// The regulation step defaults run from 1 to 5000 ms, with a 500 ms start step, a 0.05
        /// threshold and a sample size of 1. The flags in this block start false and the
        /// temperatures start at 0.
        /// </summary>
        private double autoExposureRegulationMaxStepMilliseconds = 5000d;
        private double autoExposureRegulationThreshold = 0.05;
        private double autoExposureRegulationStartStepMilliseconds = 500d;
        private int autoExposureSampleSize = 1;
        private bool autoExposurePixelSaturationControlEnable;
        private bool suppressMinExposureTimeCheck;
        private bool webServerEnable;
        private int coolingTemperatureTarget;
        private bool coolingSuspendIfOutsideTemperatureBelowTarget;
        private int coolingSuspendTemperatureTarget;
        private bool latestImageRunContinuous;
        /// <summary>
        /// The latest-image frequency defaults to 60 seconds. The keogram height and start point
        /// are nullable and start as null.
        /// </summary>
        private int latestImageProcessingFrequencySeconds = 60;
        private bool latestImageEnableHorizontProjection;
        private bool latestImageEnableImageStacking;
        private bool latestImageEnableKeograms;
        private KeogramOrientation latestImageKeogramOrientation;
        private int? latestImageKeogramHeight;
        private int? latestImageKeogramStartPointX;

        // SettingsEntity.LatestImage.cs
        private int? latestImageKeogramStartPointY;
        private int latestImageJpgQuality;
        private bool saveLatestImage;
        private string latestImageFileSaveName;
        private bool latestImageFileSaveNameAddTimeStamp;
        private string latestImageSaveDirectory;
        private bool ftpLatestImage;
        private string latestImageFtpServer;
        private bool latestImageUseSftpTransfer;
        private int? latestImageFtpPort;
        private string latestImageFtpDirectory;
        private string latestImageFtpUserName;
        private string latestImageFtpPassword;
        private string latestImageFtpFileName;
        private bool latestImageFtpFileNameAddTimeStamp;
        private int latestImageFtpTimeOutSeconds;
        /// <summary>
        /// The latest-image clip adjustments start at 0.002 and 0.008. The processed-image
        /// equivalents further down start at 0.
        /// </summary>
        private double latestImageAutoClipSettingBlackPointAdjustment = 0.002;
        private double latestImageAutoClipSettingMidPointAdjustment = 0.008;
        private string latestImageTextTemplate;
        private int latestImageTextFontSize;
        private System.Windows.Media.Color latestImageTextColor;
        private string latestImageTextFontFamilyString;
        private bool latestImageTextFontWeightBold;
        private System.Windows.TextAlignment latestImageTextAlignment;
        private int latestImageTextOriginX;
        private int latestImageTextOriginY;
        private string latestImageTextTwoTemplate;
        private int latestImageTextTwoFontSize;
        private System.Windows.Media.Color latestImageTextTwoColor;
        private string latestImageTextTwoFontFamilyString;
        private bool latestImageTextTwoFontWeightBold;
        private System.Windows.TextAlignment latestImageTextTwoAlignment;
        private int latestImageTextTwoOriginX;
        private int latestImageTextTwoOriginY;
        private string latestImageDateTimeFormatString;
        private int latestImageHeaderHeightPixel;
        private int latestImageFooterHeightPixel;
        private bool latestImageShowCardinalMarkers;
        private int latestImageOutputImageWidth;
        private int latestImageOutputImageHeight;
        private string latestImageOverlayImageFilePath;
        private bool latestImageOverlayStars;
        private bool latestImageShowImageCenter;
        private bool useLightColorScheme;
        private bool imageOrientationMirrorVertical;
        private bool imageOrientationMirrorHorizontal;
        private System.Windows.Media.Color imageOverlayCardinalMarkerColor;
        private double imageOverlayCardinalMarkerScaleFactor;
        private bool imageOverlayCardinalMarkerFlipEastWest;

        // SettingsEntity.AcquisitionAdditional.cs
        private string darkFrameAdjustmentFileName;
        private string badPixelMapFileName;
        private bool captureSubframe;
        private int subframeTopLeftX;
        private int subframeTopLeftY;
        private int subframeWidth;
        private int subframeHeight;
        private bool activeImageAreaApplyMaskImage;
        private string activeImageAreaApplyMaskImageFileFullName;
        private bool activeImageAreaApplyCircularMask;
        private int activeImageAreaCircularMaskCentreX;
        private int activeImageAreaCircularMaskCentreY;
        private int activeImageAreaCircularMaskRadius;
        private bool usePauseIntervalForExposurTimeOnlyAcquisition;
        private bool discardImagesUntilExposureTimeIsCorrect;
        /// <summary>
        /// The FITS extension defaults to the enum's fits value. The nullable stretch suspend
        /// target starts at 0.5 rather than null.
        /// </summary>
        private FitsFileExtension fitsFileExtensionToUse = FitsFileExtension.fits;
        private bool utcFileName;
        private double? suspendAutoClipStretchTarget = 0.5;
        private bool autoClipStretchWithExpTimeLimit;
        private int previewImageOutputImageWidth;
        private int previewImageOutputImageHeight;
        private bool previewImageOverlayStars;
        private bool previewImageShowImageCenter;
        private bool previewImageShowZenith;
        private bool previewImageShowTelescopeMarker;
        /// <summary>
        /// Three of the FITS header strings get default text. The observer and the custom date
        /// format start as null.
        /// </summary>
        private string fitsTelescope = "All Sky Camera";
        private string fitsFilter = "None";
        private string fitsObject = "Sky";
        private string fitsObserver;
        private string fitsHeaderCustomDateTimeFormat;
        private string folderToProcessPath;
        /// <summary>
        /// Processing defaults to AutoClipStretch with both of its clip adjustments at 0.
        /// </summary>
        private ImageProcessingMode imageProcessingMode = ImageProcessingMode.AutoClipStretch;
        private double imageProcessingAutoClipSettingBlackPointAdjustment = 0d;
        private double imageProcessingAutoClipSettingMidPointAdjustment = 0d;

        // SettingsEntity.OutputImageAndFtp.cs
        private bool autoStretchAllowNegativeStretch;
        private bool autoStretchUseActiveImageAreaMask;
        /// <summary>
        /// The fixed clip adjustments start at 0.02 for the black point and 0.3 for the midpoint.
        /// </summary>
        private double imageProcessingFixedClipSettingBlackPointAdjustment = 0.02;
        private double imageProcessingFixedClipSettingMidPointAdjustment = 0.3;
        private double outputImageSaturationChange;
        private bool autoLevelOutputImages;
        private string processedImagesFtpServer;
        private bool processedImagesUseSftpTransfer;
        private int? processedImagesFtpPort;
        private string processedImagesFtpDirectory;
        private string processedImagesFtpUserName;
        private string processedImagesFtpPassword;
        private string processedImagesFtpAccessPlain;
        private string processedImagesFtpAccess;
        /// <summary>
        /// Both FTP timeouts are in seconds. The video timeout of 600 is ten times the image
        /// timeout of 60.
        /// </summary>
        private int processedImagesFtpTimeOutSeconds = 60;
        private int processedImagesVideoFtpTimeOutSeconds = 600;
        private bool processedImagesFtpDoNoteDeleteFileBeforeRename;
        private bool runProcessing;
        /// <summary>
        /// Day folders are created by default. Output is Jpg at quality 70.
        /// </summary>
        private bool imageProcessingOutputCreateFolderForDay = true;
        private string imageProcessingOutputFolderForDayPrefix;
        private ImageOutputFormat imageProcessingOutputFormat = ImageOutputFormat.Jpg;
        private int imageProcessingJpgOutputQuality = 70;
        private string processedImageTextTemplate;
        private int processedImageTextFontSize;
        private System.Windows.Media.Color processedImageTextColor;
        private string processedImageTextFontFamilyString;
        /// <summary>
        /// This is a .NET custom format string: a four-digit year, then month and day, then 24-hour
        /// time to the second.
        /// </summary>
        private string processedImageDateTimeFormatString = "yyyy-MM-dd HH:mm:ss";

        // SettingsEntity.ImageConversionsAndDetection.cs
        private bool processedImageTextFontWeightBold;
        private System.Windows.TextAlignment processedImageTextAlignment;
        private int processedImageTextOriginX;
        private int processedImageTextOriginY;
        private string processedImageTextTwoTemplate;
        private int processedImageTextTwoFontSize;
        private System.Windows.Media.Color processedImageTextTwoColor;
        private string processedImageTextTwoFontFamilyString;
        private bool processedImageTextTwoFontWeightBold;
        private System.Windows.TextAlignment processedImageTextTwoAlignment;
        private int processedImageTextTwoOriginX;
        private int processedImageTextTwoOriginY;
        private int processedImageHeaderHeightPixel;
        private int processedImageFooterHeightPixel;
        private bool processedImageShowCardinalMarkers;
        private int processedImageOutputImageWidth;
        private int processedImageOutputImageHeight;
        private string processedImageOverlayImageFilePath;
        private bool processedImageOverlayStars;
        private bool processedImageShowImageCenter;
        private bool processedImageShowZenith;
        private bool processedImageShowTelescopeMarker;
        /// <summary>
        /// Overwriting processed files is allowed by default, mirroring
        /// allowImageAcquisitionyOverwrites above.
        /// </summary>
        private bool allowProcessedFileCreateOverwrites = true;
        private bool runDetection;
        private bool detectionOutputCreateFolderForDay = true;
        private string detectionOutputFolderForDayPrefix;
        /// <summary>
        /// Detection images default to Png, while processed images default to Jpg.
        /// </summary>
        private ImageOutputFormat detectionImageOutputFormat = ImageOutputFormat.Png;
        /// <summary>
        /// Detection is limited to sunrise minus 30 and sunset plus 30 minutes by default.
        /// GetInfoString prints these offsets only while PreventMeteorDetectionForDaytimeImages is
        /// true.
        /// </summary>
        private int meteorDetectionSunriseOffsetMinutes = -30;
        private int meteorDetectionSunsetOffsetMinutes = 30;
        private bool playSoundWhenLineFeatureIsDetected;
        private string soundFileToPlay;
        private bool ftpDetectionImages;
        private bool copyOriginalToDetectionFolder;
        /// <summary>
        /// The detection circle is drawn in white by default. Aggressiveness starts at 8, the
        /// minimum line length at 40 and the allowed line breaks at 1.
        /// </summary>
        private bool drawDetectionCircle = true;
        private System.Windows.Media.Color detectionCircleColor = System.Windows.Media.Colors.White;
        private int detectionAgressiveness = 8;
        private int detectionMinimumLineLength = 40;
        private int detectionAllowedLineBreakOccurances = 1;
        private bool detectionApplyCircularMask;
        /// <summary>
        /// The circular mask centre starts at 1,1 rather than 0,0.
        /// </summary>
        private int detectionCircularMaskCentreX = 1;
        private int detectionCircularMaskCentreY = 1;

        // SettingsEntity.AutoContentAndFolders.cs
        private string imageProcessingOutputVideoName;
        /// <summary>
        /// Video defaults are Mp4 at 15 frames per second with quality 23. The width is nullable
        /// and starts as null.
        /// </summary>
        private VideoOutputFormat imageProcessingOutputVideoFormat = VideoOutputFormat.Mp4;
        private int imageProcessingOutputVideoFramesPerSecond = 15;
        private int imageProcessingOutputVideoQuality = 23;
        private int? imageProcessingOutputVideoWidth;
        private bool imageProcessingOutputVideoDeleteAfterFtp;
        private string imageProcessingOutputVideoCodec;
        private string imageProcessingOutputVideoPixelFormat;
        private bool imageProcessingOutputCreateStarTrail;
        private bool ftpProcessedImagesStarTrail;
        private string imageProcessingOutputStarTrailName;
        private bool imageProcessingOutputStarTrailNameAppendDateInfo;
        private ImageOutputFormat imageProcessingOutputStarTrailImageFormat;
        private bool imageProcessingOutputStarTrailDeleteAfterFtp;
        private bool manageOriginalsFolder;
        /// <summary>
        /// All three managed folders share the same defaults: the FolderSize strategy, 1000 MB and
        /// 365 days. Folder management runs on a 1800-second (30-minute) cycle.
        /// </summary>
        private FolderManagementStrategy originalsFolderManagementStrategy = FolderManagementStrategy.FolderSize;
        private int originalsFolderManagementMaxSizeMegabyte = 1000;
        private int originalsFolderManagementNumberOfDaysToExpiry = 365;
        private bool manageDetectionFolder;
        private FolderManagementStrategy detectionFolderManagementStrategy = FolderManagementStrategy.FolderSize;
        private int detectionFolderManagementMaxSizeMegabyte = 1000;
        private int detectionFolderManagementNumberOfDaysToExpiry = 365;
        private bool manageProcessingFolder;
        private FolderManagementStrategy processingFolderManagementStrategy = FolderManagementStrategy.FolderSize;
        private int processingFolderManagementMaxSizeMegabyte = 1000;
        private int processingFolderManagementNumberOfDaysToExpiry = 365;
        private int folderManagementCycleSeconds = 1800;
        private bool useProStarOverlay;
        private string imageAltAzMappingPoints;
        private int imageAltAzMappingCenterPointX;
        private int imageAltAzMappingCenterPointY;

        // SettingsEntity.RecoveryAndNotifications.cs
        private bool logVerbose;
        private bool logFtpOperation;
        private bool logRawImageArray;
        private bool sendEmailNotificationsForCriticalLogEntries;
        private string notificationSmtpMailServer;
        /// <summary>
        /// The SMTP port defaults to 25. All other SMTP strings start as null.
        /// </summary>
        private int outgoingSmtpMailServerPort = 25;
        private string notificationEmailAddress;
        private bool outgoingSmtpUseDefaultCredentials;
        private string outgoingSmtpCredentialsUserName;
        private string outgoingSmtpCredentialsPassword;
        private string outgoingSmtpCredentialsAccess;
        private string outgoingSmtpCredentialsAccessPlain;
        private string outgoingSmtpFromAddress;
        private bool autoStartOnOsStart;
        private bool autoStartPreviewOnAutoStart;
        /// <summary>
        /// The exception count limit defaults to 3, while the continuous-task failure limit above
        /// defaults to 10.
        /// </summary>
        private int maxContinuousExceptionCount = 3;
        private bool restartSystemAfterExceptions;
        private bool restartSystemIfExposureTimeIsExceeded;
        private bool restartApplicationAfterRestartSystemFails;
        private string systemOrApplicationRestartAction;
        private string systemOrApplicationRestartActionArguments;
        private int systemOrApplicationRestartActionWaitIntervalSeconds;
        private string failedRecoveryAction;
        private string failedRecoveryActionArguments;
        private DateTime latestApplicationAutoRestart;
        private bool useMultiCoreProcessing;
        private int maxDegreeOfParallelism = -1;
        private bool isProVersion;
        private bool restartApplicationAfterOutOfMemoryException;
        /// <summary>
        /// 720 minutes after midnight corresponds to 12:00.
        /// </summary>
        private int dayCutoffMinutesFromMidnight = 720;
        private bool hasAcceptedLicense;
        private string detectionProcessingInstructionsFile;
        private bool forceImagesInSequence;
        private bool lastUsedCameraIsAscomCamera;
        private bool lastUsedCameraIsSxCamera;
        private bool lastUsedCameraIsZwoCamera;
        private bool lastUsedCameraIsAltairCamera;

        // SettingsEntity.LastUsedCameraAndUpgrades.cs
        private bool lastUsedCameraIsIndiGoCamera;
        private string lastUsedCameraName;
        private string lastUsedCameraSerial;
        private string lastUsedCameraData;
        private bool showAdvancedSettings;
        private int zwoPauseBeforeImageDownloadMs;
        private bool latestImageAndTextOverlayEntitiesUpgradeComplete;
        private bool securityUpgradeComplete;
        #endregion

        #region Log Info

        /// <summary>
        /// Returns a human-readable summary of what the current settings will do, one dash-prefixed
        /// line per point, each ending with a newline. The argument is used only in NightTime mode
        /// and may be null; in that case the concrete start and end times are left out. The result
        /// always contains at least the acquisition-mode line, because that line is appended before
        /// any condition is checked.
        /// </summary>
        public string GetInfoString(AcquisitionStopStartTimes currentAcquisitionStopStartTimes)
        {
            var sb = new StringBuilder();

         
                // The enum is concatenated by its name, so the default gives 'The Continuous
                // acquisition mode has been selected.'
                sb.AppendLine("- The " + ContinuousAcquisitionMode + " acquisition mode has been selected.");

                // A mode value not listed in this switch adds nothing beyond the line above.
                switch (ContinuousAcquisitionMode)
                {
                    case ContinuousAcquisitionMode.Continuous:
                        sb.AppendLine("- Images will be taken all the time.");
                        break;

                    case ContinuousAcquisitionMode.FixedTimes:
                        // Minutes are added to today's midnight and shown as a clock time, so 1080
                        // and 360 print as 18:00 and 06:00. Values of 1440 or more roll into later
                        // days but still print only HH:mm.
                        sb.AppendLine("- Images will be taken between the times of " + DateTime.Now.Date.AddMinutes(FixedTimeAquisitionStartMinutes).ToString("HH:mm") +
                                      " and " + DateTime.Now.Date.AddMinutes(FixedTimeAquisitionEndMinutes).ToString("HH:mm"));
                        break;

                    case ContinuousAcquisitionMode.NightTime:

                        // The concrete times are added only when a start/stop object was passed
                        // in; otherwise only the offsets are printed.
                        if (currentAcquisitionStopStartTimes != null)
                        {
                            // Only positive offsets get an explicit '+'. Negative offsets carry
                            // their own minus sign, and zero gets no sign. The end offset has no
                            // '+' logic, so a positive end value prints without a sign.
                            sb.AppendLine("- Images will be taken from sunset (" + (NightTimeAquisitionStartMinutes > 0 ? "+" : "") + NightTimeAquisitionStartMinutes + " minutes) "
                                          + "to sunrise (" + NightTimeAquisitionEndMinutes + " minutes): " +
                                          currentAcquisitionStopStartTimes.AcquisitionStartTime.ToString("HH:mm") + " / " +
                                          currentAcquisitionStopStartTimes.AcquisitionEndTime.ToString("HH:mm"));
                        }
                        else
                        {
                            sb.AppendLine("- Images will be taken from sunset (" + (NightTimeAquisitionStartMinutes > 0 ? "+" : "") + NightTimeAquisitionStartMinutes + " minutes) "
                                          + "to sunrise (" + NightTimeAquisitionEndMinutes + " minutes)");
                        }
                        break;

                    case ContinuousAcquisitionMode.NoAcquisitions:
                        sb.AppendLine("- No Images will be taken");
                        break;
                }


            // Every line about how images are taken is skipped when no acquisitions run. The
            // conversion, detection, archive and folder lines further down are still added.
            if (ContinuousAcquisitionMode != ContinuousAcquisitionMode.NoAcquisitions)
            {
                // Equal start and end values mean there is no pause window, so no line is written.
                // The defaults are both 0.
                if (AcquisitionPauseStartMinutes != AcquisitionPauseEndMinutes)
                    sb.AppendLine("- You have chosen not to take any images between the times of " + DateTime.Now.Date.AddMinutes(AcquisitionPauseStartMinutes).ToString("HH:mm") +
                                  " and " + DateTime.Now.Date.AddMinutes(AcquisitionPauseEndMinutes).ToString("HH:mm"));

                if (DoNotSaveImages)
                {
                    sb.AppendLine("- YOU HAVE CHOSEN NOT TO SAVE ANY IMAGES!!!");
                }

                // Only FixedTime and MedianTracker produce a line; any other exposure mode adds
                // nothing.
                switch (ExposureMode)
                {
                    case  ExposureMode.FixedTime :
                        sb.AppendLine("- Images will be taken at a fixed exposure time of " + ExposureTimeMilliseconds + "[ms].");
                        break;

                        case ExposureMode.MedianTracker:
                            sb.AppendLine("- Image exposure time will be calculated to achieve a median target of " + AutoExposureMedianTarget + 
                                          " Minimum exposure time will be limited to " + AutoExposureTimeMinValueMilliseconds + "[ms] and Maximum Exposure Time to " +
                                          AutoExposureTimeMaxValueMilliseconds + "[ms].");

                            break;
                }


                // A pause of 0 or less adds no interval line at all, whatever FixedIntervalMode
                // holds.
                if (PauseBetweenAquisitionsMilliseconds > 0)
                {
                    if (FixedIntervalMode)
                    {
                        sb.AppendLine("- Images will be taken at a fixed interval of " + PauseBetweenAquisitionsMilliseconds + "[ms].");
                    }
                    else
                    {
                        sb.AppendLine("- A pause of " + PauseBetweenAquisitionsMilliseconds + "[ms] will be added after each exposure.");
                    }
                }

                // The latest-image lines depend on the list having at least one entry, not on
                // LatestImageRunContinuous. A null list and an empty list both skip them.
                if (LatestImageSettingsEntities != null && LatestImageSettingsEntities.Count > 0)
                {
                    sb.AppendLine("- 'Latest Image' function is active and will be updated every " + LatestImageProcessingFrequencySeconds + " [s].");

                    if (LatestImageRunContinuous)
                    {
                        sb.AppendLine("- The 'Latest Image' function will run all the time.");
                    }
                    else
                    {
                        sb.AppendLine("- The 'Latest Image'  function will run whenever images are aqcuired  (see times above).");
                    }
                }

            }



            // This block does not depend on the acquisition mode, so it also runs under
            // NoAcquisitions.
            if (RunProcessing)
            {
                sb.AppendLine("- Image Conversions are enabled.");

                // The video line appears only inside the conversions block, so a video setting
                // with RunProcessing off is not reported.
                if (ImageProcessingOutputCreateVideo)
                {
                    sb.AppendLine("- A Video  will be created at the end of the imaging night.");
                }    
            }

            if (RunDetection)
            {
                // When daytime detection is not prevented, the offsets play no part in the text
                // and are omitted. Only the sunset offset gets a '+'. The sunrise offset prints as
                // stored, for example -30.
                if (PreventMeteorDetectionForDaytimeImages)
                {
                    sb.AppendLine("- Meteor Detection  is enabled from sunset (" + (MeteorDetectionSunsetOffsetMinutes > 0 ? "+" : "") +
                                  MeteorDetectionSunsetOffsetMinutes + " minutes) to sunrise ("+ MeteorDetectionSunriseOffsetMinutes + " minutes).");
                }
                else
                {
                    sb.AppendLine("- Meteor Detection  is enabled (whenever images are saved).");
                }
            }

            if (KeepOriginalFiles)
            {
                sb.AppendLine("- Archiving of original FITS files is enabled.");
            }

            // This check guarantees the list gets at least one entry. That matters because
            // Aggregate without a seed throws on an empty sequence.
            if (ManageOriginalsFolder || ManageDetectionFolder || ManageProcessingFolder)
            {
                var managedFolderList = new List<string>();
              

                if (ManageOriginalsFolder)
                {
                    managedFolderList.Add("- Fits Archive (" + OriginalsFolderManagementStrategy + ")");
                }

                if (ManageDetectionFolder)
                {
                    managedFolderList.Add("- Meteor Detection (" + DetectionFolderManagementStrategy + ")");
                }

                if (ManageProcessingFolder)
                {
                    managedFolderList.Add("- Image Conversions (" + ProcessingFolderManagementStrategy + ")");
                }
                // Aggregate joins the entries with ', ', and each entry keeps its own '- ' prefix.
                // For example, managing originals and conversions with FolderSize gives '- Fits
                // Archive (FolderSize), - Image Conversions (FolderSize)' after the label.
                sb.AppendLine("- Size Managed  Folders: " + managedFolderList.Aggregate((total, part) => total + ", " + part));
            }

            // The result always holds at least one line, since the mode line is unconditional.
            return sb.ToString();
        }

        #endregion
    }
}
