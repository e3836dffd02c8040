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
        private int restartSystemIfExposureTimeIsExceededSeconds = 60;
        private int restartApplicationAfterRestartSystemFailsSeconds = 60;
        private int preventMultipleRestartsRangeSeconds = 120;
        #endregion

        #region ZWO Camera Settings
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
        private bool imageProcessingOutputVideoNameAppendDateInfo = true;
        private bool preventMeteorDetectionForDaytimeImages = true;
        #endregion

        #region ZWO/QHY/SVBONY Camera White Balance Settings
        private bool cameraAutoWhiteBalanceEnable = true;
        private int cameraAutoWhiteBalanceAdjustmentPointPercent = 100;
        #endregion

        #region Raw File Cosmetic Correction Settings
        private double cosmeticCorrectionHotSigmaThreshold = 3;
        private int cosmeticCorrectionHotSigmaRadius = 1;
        private double colorSmoothingFactor = 1.2;
        private double colorCosmeticCorrectionFactor = 1.2;
        private int rawFileReaderCameraBitDepth = 14;
        #endregion
        private IndigoServerConnectionEntity indigoServerConnectionOverrideEntity = new IndigoServerConnectionEntity();
        private int indigoServerConnectionTimeoutSeconds = 10000;

        #region QHY Camera Settings
        private int qhyCameraGain = 1;
        private int qhyCameraBlueBalance = 64;
        private int qhyCameraRedBalance = 64;
        private int qhyCameraGreenBalance = 64;
        #endregion

        #region SVBONY Camera Settings
        private int svBonyCameraBlueBalance = 128;
        private int svBonyCameraRedBalance = 128;
        private int svBonyCameraGreenBalance = 128;
        #endregion


        #region Camera Gain Transition
        private int cameraGainTransitionOffsetMinutes = -30;
        private int cameraGainTransitionPeriodMinutes = 30;
        #endregion

        #region Camera Exposure - Daytime Exposure Auto Adjustments

        private int autoExposureRegulationStartStepMaxExpTimePercent = 10;
        private double autoExposurePixelSaturationAreaUpperLimitPercent = 5;
        private double autoExposurePixelSaturationAreaLowerLimitPercent = 2;
        private int autoExposurePixelSaturationCutoffPercent = 90;
        private int autoExposurePixelSaturationAdjustmentPercent = 10;           
        #endregion

        #region Web Server
        private int webServerPort = 5856;
        private int? webServerPageRefreshSeconds = 60;
        #endregion

        #region Cooling Calibration
        private CoolingActivationMode coolingActivationMode = CoolingActivationMode.NoCooling;
        private CoolingControlMode coolingControlMode = CoolingControlMode.TargetTemperature;
        private int coolingOffsetTargetTemperature = -10;
        private bool coolingTurnOffAtSystemStop = true;
        #endregion

        #region Latest Image (former Preview Image Settings)
        private List<TextOverlayEntity> latestImageTextOverlayEntities = new List<TextOverlayEntity>();
        private List<LatestImageSettingsEntity> latestImageSettingsEntities = new List<LatestImageSettingsEntity>();
        private int latestImageKeogramWidth = 1;
        private int latestImageImageStackingMatrixReductionFactor = 10;
        private int latestImageTimebarFontSize = 14;
        private int latestImageKeogramMinutesPerSlice = 1;
        #endregion

        #region Advanced Settings
        private int usePauseIntervalForExposurTimeOnlyAcquisitionPauseMs = 1000;
        private int exposureCalcMaxInitialAdjustments = 25;
        #endregion
        #region Image Post Processing

        //Raw Image Filtering
        private bool processedImagesDeleteCorruptedImages = true;

        //AutoStretch Settings
        private double autoStretchOutputImagesTargetDay = 0.25;
        private double autoStretchOutputImagesTargetNight = 0.15;
        private int autoStretchMaxPercent = 25;
        private int imagePostProcessingHistogramBitsPerPixel = 12;
        private int autoClipMaxPercent = 10;
        private int autoStretchTolerancePercent = 20;
        private double? autoStretchMaxMidpointChange = 1;
        private int stretchTargetTransitionOffsetMinutes = -15;
        private int stretchTargetTransitionPeriodMinutes = 30;


        #endregion

        #region Image Processing Settings
        private List<TextOverlayEntity> processedImageTextOverlayEntities =  new List<TextOverlayEntity>();
        #endregion

        #region Detection Settings
        private List<TextOverlayEntity> detectionImageTextOverlayEntities = new List<TextOverlayEntity>();
        private int detectionImageJpgOutputQuality = 85;
        private double lineFitRmse = 1.0;
        private int backgroundRemovalScale = 4;
        #endregion

        #region Star Trail / True Cadence Settings
        private int imageProcessingOutputStarTrailJpegQuality = 70;
        private int starTrailStartOffsetMinutes = 90;
        private int starTrailEndOffsetMinutes = 90;
        #endregion

        #region Telescope Position Marker
        private string telescopePositionMarkerLabel = "Scope";
        private string telescopePositionMarkerAltitudeRegex = @"ALT=(.?\d{1,2}). (\d{1,2})' (\d{1,2}\.?\d*)""";
        private string telescopePositionMarkerAzimuthRegex = @"AZ=(\d{1,3}). (\d{1,2})' (\d{1,2}\.?\d*)""";
        private System.Windows.Media.Color telescopePositionMarkerColor = System.Windows.Media.Colors.Magenta;
        private bool starOverlayShowZenithMarker = true;
        private bool telescopePositionMarkerDataIsDmsFormat  = true;
        #endregion

        #region Triggers
        private int triggerManagementCycleSeconds = 30;
        private List<TriggerEntity> triggerEntities = new List<TriggerEntity>();
        #endregion

        #region Weather Information
        private int weatherUpdateFrequencySeconds = 300;
        private string openWeatherMapApiUrl = @"http://api.openweathermap.org/data/2.5/weather";

        #endregion

        #region Mask Image
        private int maskImageInternalWidth = 300;

        #endregion

        #region Log Info

        public string GetInfoString(AcquisitionStopStartTimes currentAcquisitionStopStartTimes)
        {
            var sb = new StringBuilder();

         
                sb.AppendLine("- The " + ContinuousAcquisitionMode + " acquisition mode has been selected.");

                switch (ContinuousAcquisitionMode)
                {
                    case ContinuousAcquisitionMode.Continuous:
                        sb.AppendLine("- Images will be taken all the time.");
                        break;

                    case ContinuousAcquisitionMode.FixedTimes:
                        sb.AppendLine("- Images will be taken between the times of " + DateTime.Now.Date.AddMinutes(FixedTimeAquisitionStartMinutes).ToString("HH:mm") +
                                      " and " + DateTime.Now.Date.AddMinutes(FixedTimeAquisitionEndMinutes).ToString("HH:mm"));
                        break;

                    case ContinuousAcquisitionMode.NightTime:

                        if (currentAcquisitionStopStartTimes != null)
                        {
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


            if (ContinuousAcquisitionMode != ContinuousAcquisitionMode.NoAcquisitions)
            {
                if (AcquisitionPauseStartMinutes != AcquisitionPauseEndMinutes)
                    sb.AppendLine("- You have chosen not to take any images between the times of " + DateTime.Now.Date.AddMinutes(AcquisitionPauseStartMinutes).ToString("HH:mm") +
                                  " and " + DateTime.Now.Date.AddMinutes(AcquisitionPauseEndMinutes).ToString("HH:mm"));

                if (DoNotSaveImages)
                {
                    sb.AppendLine("- YOU HAVE CHOSEN NOT TO SAVE ANY IMAGES!!!");
                }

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



            if (RunProcessing)
            {
                sb.AppendLine("- Image Conversions are enabled.");

                if (ImageProcessingOutputCreateVideo)
                {
                    sb.AppendLine("- A Video  will be created at the end of the imaging night.");
                }    
            }

            if (RunDetection)
            {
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
                sb.AppendLine("- Size Managed  Folders: " + managedFolderList.Aggregate((total, part) => total + ", " + part));
            }

            return sb.ToString();
        }

        #endregion
    }
}
