using System;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using SyvoMex.Common.Infrastructure.SystemProviders;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using SyvoMex.Common.Infrastructure.ValidationRules;
using SyvoMex.Common.Infrastructure.CustomAttributes;
using SyvoMex.Common.Infrastructure.ApplicationSettingProviders;
using SyvoMex.Common.Infrastructure.Interfaces;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {

        #region Properties

        
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Green Balance")]
        [Description("The green balance value used by the SvBony camera drivers own white balance mechanism.")]
        [PropertyOrder(95)]
        [Range(0, 511, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SvBonyCameraGreenBalance
        {
            get { return svBonyCameraGreenBalance; }
            set { SetProperty(ref svBonyCameraGreenBalance, value); }
        }


        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Blue Balance")]
        [Description("The blue balance value used by the SvBony camera drivers own white balance mechanism.")]
        [PropertyOrder(100)]
        [Range(0, 511, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SvBonyCameraBlueBalance
        {
            get { return svBonyCameraBlueBalance; }
            set { SetProperty(ref svBonyCameraBlueBalance, value); }
        }


        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Use 8bit instead of max available")]
        [Description("If ticked the camera will take 8 bit images. If unticked the camera will take images at maximum bit depth.")]
        [PropertyOrder(105)]
        public bool SvBonyCameraForce8Bit
        {
            get { return svBonyCameraForce8Bit; }
            set { SetProperty(ref svBonyCameraForce8Bit, value); }
        }


        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Use Bits per Pixel Override")]
        [Description("Normally the application will retrieve the cameras 'Bits Per Pixel' or 'Bit Depth' value from the camera driver. If an incorrect value is supplied by the driver the application might fail to process images. You can use this setting to tell the application to override the driver provided value with the value below.")]
        [PropertyOrder(115)]
        public bool UseBitsPerPixelOverride
        {
            get { return useBitsPerPixelOverride; }
            set { SetProperty(ref useBitsPerPixelOverride, value); }
        }

        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Bits per Pixel Override Value")]
        [Description("Normally the application will retrieve the cameras 'Bits Per Pixel' or 'Bit Depth' value from the camera driver. If an incorrect value is supplied by the driver the application might fail to process images. You can use this setting to override the driver provided value. Please note that an incorrect value set here will most likely lead to errors when acquiring or processing images.")]
        [PropertyOrder(120)]
        public int BitsPerPixelOverride
        {
            get { return bitsPerPixelOverride; }
            set { SetProperty(ref bitsPerPixelOverride, value); }
        }


        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Acquisition Mode")]
        [Description("Night Time = Based on sunset/sunrise times (requires lat/long to be set); Fixed Times = Based on set start/stop times; Continuous = Acquires until stopped; NoAcquisitions = No images will be acquired (also applies to 'latest image' function i.e. will be disabled)")]
        [PropertyOrder(6)]
        public ContinuousAcquisitionMode ContinuousAcquisitionMode
        {
            get { return continuousAcquisitionMode; }
            set { SetProperty(ref continuousAcquisitionMode, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("    Night Time Acquisition Start Adjustment")]
        [Description("Only used when 'Night Time' mode is selected. Adjusts the start time calculated by the sunset calculation e.g. enter 30 if you would like to start acquisition 30 minutes after sunset.")]
        [PropertyOrder(7)]
        public int NightTimeAquisitionStartMinutes
        {
            get { return nightTimeAquisitionStartMinutes; }
            set { SetProperty(ref nightTimeAquisitionStartMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("    Night Time Acquisition End Adjustment")]
        [Description("Only used when 'Night Time' mode is selected. Adjusts the end time calculated by the sunrise calculation e.g. enter -30 if you would like to end acquisition 30 minutes before sunrise.")]
        [PropertyOrder(8)]
        public int NightTimeAquisitionEndMinutes
        {
            get { return nightTimeAquisitionEndMinutes; }
            set { SetProperty(ref nightTimeAquisitionEndMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("    Fixed Time Acquisition Start")]
        [Description("Only used when 'Fixed Time' mode is selected. The number of minutes after midnight when the camera should start to acquire images e.g. to start at 22:30 enter 1350 (22.5 * 60)")]
        [PropertyOrder(9)]
        [Range(0, 1439, ErrorMessage = "Fixed Time Acquisition Start must be between {1} and {2}.")]
        public int FixedTimeAquisitionStartMinutes
        {
            get { return fixedTimeAquisitionStartMinutes; }
            set { SetProperty(ref fixedTimeAquisitionStartMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("    Fixed Time Acquisition End")]
        [Description("Only used when 'Fixed Time' mode is selected. The number of minutes after midnight when the camera should stop to acquire images e.g. to stop at 06:30 enter 390 (6.5 * 60)")]
        [PropertyOrder(10)]
        [Range(0, 1439, ErrorMessage = "Fixed Time Acquisition End must be between {1} and {2}.")]
        public int FixedTimeAquisitionEndMinutes
        {
            get { return fixedTimeAquisitionEndMinutes; }
            set { SetProperty(ref fixedTimeAquisitionEndMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Pause / Interval [ms]")]
        [Description("Image acquisition will be paused for the set number of milliseconds after each exposure (set 0 if no pause is required). If 'Fixed Interval Mode' is selected an image will be taken every time the set number of milliseconds have elapsed regardless of exposure time (e.g. if 60000 is set an image will be exposed every minute). Please note that for this to work the maximum exposure time mst be less than the set interval.")]
        [PropertyOrder(12)]
        [Range(0, 999999, ErrorMessage = "Pause Between Exposures must be between {1} and {2}.")]
        public int PauseBetweenAquisitionsMilliseconds
        {
            get { return pauseBetweenAquisitionsMilliseconds; }
            set { SetProperty(ref pauseBetweenAquisitionsMilliseconds, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Fixed Interval Mode")]
        [Description("If selected an image will be taken every time the set number of milliseconds have elapsed regardless of exposure time (e.g. if 60000 is set an image will be exposed every minute). Please note that for this to work the maximum exposure time mst be less than the set interval.")]
        [PropertyOrder(13)]
        public bool FixedIntervalMode
        {
            get { return fixedIntervalMode; }
            set { SetProperty(ref fixedIntervalMode, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Get Current Location")]
        [Description("The app will attempt to get the current location from your computer.")]
        [PropertyOrder(16)]
        [Editor(typeof(Common.Infrastructure.PropertyGridCustomEditors.PropertyGridGetLocationEditor), typeof(Common.Infrastructure.PropertyGridCustomEditors.PropertyGridGetLocationEditor))]
        public string DummyPropertyForGetLatLong
        {
            get { return string.Empty; }
            set { }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Observation Longitude")]
        [Description("Enter the longitude where the camera is installed. This will be used to calculate the image centre as well as sunrise and sunset times. Values must be entered in decimal form e.g. 58.4059. Positive numbers are taken as East, negative as West.")]
        [PropertyOrder(17)]
        [Range(-180, 180, ErrorMessage = "Observation Longitude must be between {1} and {2}.")]
        public double ObservationLongitude
        {
            get { return observationLongitude; }
            set { SetProperty(ref observationLongitude, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Observation Latitude")]
        [Description("Enter the lattitude where the camera is installed. This will be used to calculate the image centre as well as sunrise and sunset times. Values must be entered in decimal form e.g. 23.5859. Positive numbers are taken as North, negative as South.")]
        [PropertyOrder(18)]
        [Range(-90, 90, ErrorMessage = "Observation Latitude must be between {1} and {2}.")]
        public double ObservationLattitude
        {
            get { return observationLattitude; }
            set { SetProperty(ref observationLattitude, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("File Name Prefix")]
        [Description("Created files will always have a sortable date as part of the file name. The value entered here will prefix this date part e.g. if you enter 'Oculus' the a file will be named 'Oculus-2016-10-19T00-16-49-888.fit")]
        [PropertyOrder(19)]
        public string FileNamePrefix
        {
            get { return fileNamePrefix; }
            set { SetProperty(ref fileNamePrefix, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Use ExpStart as Image DateTime")]
        [Description("If ticked, the image creation date and time (which is also used for the file name) will be taken as the time the exposure was started. If unticked then the time the image was downloaded will be used.")]
        [PropertyOrder(20)]
        public bool UseExposureStartDateTimeAsImageCreationDateTime
        {
            get { return useExposureStartDateTimeAsImageCreationDateTime; }
            set { SetProperty(ref useExposureStartDateTimeAsImageCreationDateTime, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Camera Gain Daytime")]
        [Description("Only for cameras supporting the setting of 'gain'. Leave empty if your camera does not support gain. The camera gain to use during daytime hours. Please ensure that your camera supports gain settings and that the setting is within the cameras valid range otherwise an exception will be thrown.")]
        [PropertyOrder(24)]
        [Range(0, 32767, ErrorMessage = "Value must be between {1} and {2}.")]
        public short? CameraGainDaytime
        {
            get { return cameraGainDaytime; }
            set { SetProperty(ref cameraGainDaytime, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Camera Gain Nighttime")]
        [Description("Only for cameras supporting the setting of gain. Leave empty if your camera does not support gain. The camera gain to use during nighttime hours. Please ensure that your camera supports gain settings and that the setting is within the cameras valid range otherwise an exception will be thrown.")]
        [PropertyOrder(25)]
        [Range(0, 32767, ErrorMessage = "Value must be between {1} and {2}.")]
        public short? CameraGainNighttime
        {
            get { return cameraGainNighttime; }
            set { SetProperty(ref cameraGainNighttime, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Gain Transition Sunrise/Sunset Offset")]
        [Description("The point in time relative to sunset or sunrise where the app will transition from day gain to night gain and vice versa. A value of 0 will switch at exactly sunrise and sunset. A negative value will switch by the set amount of minutes after sunset and before sunrise (towards the dark period). A positive value will switch by the set amount of minutes after sunrise and before sunset.")]
        [PropertyOrder(26)]
        [Range(-180, 180, ErrorMessage = "Must be between {1} and {2}.")]
        public int CameraGainTransitionOffsetMinutes
        {
            get { return cameraGainTransitionOffsetMinutes; }
            set { SetProperty(ref cameraGainTransitionOffsetMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Gain Transition Time Period")]
        [Description("The time period over which the gain transition should be completed. The gain will be reduced or increased in steps to reach the new target in the set period of minutes centered around the transition time set in the previous setting. For example if the 'Gain Transition Sunrise/Sunset Offset' settings is set to -30 and this setting is set to 20 then the gain transition will center around 30 minutes after sunset and start 10 minutes before that time and finish 10 minutes after. A value of 0 will switch the gain instantly from day to night and vice versa without a transition.")]
        [PropertyOrder(27)]
        [Range(0, 180, ErrorMessage = "Must be between {1} and {2}.")]
        public int CameraGainTransitionPeriodMinutes
        {
            get { return cameraGainTransitionPeriodMinutes; }
            set { SetProperty(ref cameraGainTransitionPeriodMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Do NOT Save Images")]
        [Description("If ticked NO IMAGES WILL BE SAVED. Only use this if you only want to run the 'latest image' function without saving images or for testing.")]
        [PropertyOrder(90)]
        public bool DoNotSaveImages
        {
            get { return doNotSaveImages; }
            set { SetProperty(ref doNotSaveImages, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Camera Binning Factor")]
        [Description("The camera binning to use. 1 = 1x1, 2 = 2x2 etc.")]
        [PropertyOrder(100)]
        [Range(1, 8, ErrorMessage = "Must be between {1} and {2}.")]
        public int BinningFactor
        {
            get { return binningFactor; }
            set { SetProperty(ref binningFactor, value); }
        }

        [AdvancedSetting(true)]
        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Reduce image size")]
        [Description("If ticked the image will be downsampled to half the image width and height i.e. image resolution will be quartered. This can be used for higher resolution camera to reduce the processing time and memory consumption (at the cost of loss of resolution).")]
        [PropertyOrder(105)]
        public bool ReduceAcquiredImageSize
        {
            get { return reduceAcquiredImageSize; }
            set { SetProperty(ref reduceAcquiredImageSize, value); }
        }


        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Acquisition Pause Start Minutes")]
        [Description("The number of minutes after midnight when the camera should start to pause image acquisition e.g. to pause at 22:30 enter 1350 (22.5 * 60)")]
        [PropertyOrder(110)]
        [Range(0, 1439, ErrorMessage = "Acquisition Pause Start Minutes must be between {1} and {2}.")]
        public int AcquisitionPauseStartMinutes
        {
            get { return acquisitionPauseStartMinutes; }
            set { SetProperty(ref acquisitionPauseStartMinutes, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Acquisition Pause End Minutes")]
        [Description("The number of minutes after midnight when the camera should resume image acquisition after pause e.g. to resume at 4:30 enter 270 (4.5 * 60)")]
        [PropertyOrder(115)]
        [Range(0, 1439, ErrorMessage = "Acquisition Pause End Minutes must be between {1} and {2}.")]
        public int AcquisitionPauseEndMinutes
        {
            get { return acquisitionPauseEndMinutes; }
            set { SetProperty(ref acquisitionPauseEndMinutes, value); }
        }


        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Allow Acquisition Image Overwrites")]
        [Description("If ticked image files created during acquisition can overwrite existing files. This is normally not an issue as each image file is saved with a unique date/time related file name.")]
        [PropertyOrder(120)]
        public bool AllowImageAcquisitionyOverwrites
        {
            get { return allowImageAcquisitionyOverwrites; }
            set { SetProperty(ref allowImageAcquisitionyOverwrites, value); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Acquisition Required Cycle [minutes]")]
        [Description("Applies to 'idle' state where the camera is not taking images (i.e. daylight hours) and defines how often the application should check if it needs to acquire again (in minutes).")]
        [PropertyOrder(125)]
        [Range(1, 60, ErrorMessage = "Value must be between {1} and {2}.")]
        public int CheckAquisitionRequiredMinutes
        {
            get { return checkAquisitionRequiredMinutes; }
            set { SetProperty(ref checkAquisitionRequiredMinutes, value); }
        }

        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("Exposure Mode")]
        [Description("Select the desired exposure mode i.e. either a fixed exposure time or the 'median tracker' exposure mode. The median tracker will attempt to achieve a pre-set image median value by varying the exposure time. If median tracker is set please also set parameters under 'Auto Exposure' category.")]
        [PropertyOrder(2)]
        public ExposureMode ExposureMode
        {
            get { return exposureMode; }
            set { SetProperty(ref exposureMode, value); }
        }

        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("Exp Time / Initial Exp Time [ms]")]
        [Description("The exposure time in milliseconds. Please note that (if your camera supports it) you can also enter decimal values to support exposure times of less than 1 ms (e.g. 0.01ms). For median tracker exposure mode this is the initial exposure time.")]
        [PropertyOrder(1)]
        [Range(0, 999999, ErrorMessage = "Exposure Time must be between {1} and {2}.")]
        public double ExposureTimeMilliseconds
        {
            get { return exposureTimeMilliseconds; }
            set { SetProperty(ref exposureTimeMilliseconds, value); }
        }

        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("    Brightness Target")]
        [Description("The normalised (0 to 1) image median brightness value the exposure tracker is trying to achieve i.e. if you are trying to achieve an image median value that is 15% of the entire histogram range then enter 0.15. Only required if 'median traker' exposure mode has been selected.")]
        [PropertyOrder(3)]
        [Range(0, 1, ErrorMessage = "Median Tracker Target must be between {1} and {2}.")]
        public double AutoExposureMedianTarget
        {
            get { return autoExposureMedianTarget; }
            set { SetProperty(ref autoExposureMedianTarget, value); }
        }

        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("    Minimum Exposure Time [ms]")]
        [Description("The minimum exposure time (in milliseconds) that will be auto-set i.e. even if the required target has not been reached the exposure time will not be reduced beyond this value.")]
        [PropertyOrder(4)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public double AutoExposureTimeMinValueMilliseconds
        {
            get { return autoExposureTimeMinValueMilliseconds; }
            set { SetProperty(ref autoExposureTimeMinValueMilliseconds, value); }
        }

        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("    Maximum Exposure Time [ms]")]
        [Description("The maximum exposure time (in milliseconds) that will be auto-set i.e. even if the required target has not been reached the exposure time will not be increased beyond this value.")]
        [PropertyOrder(5)]
        [Range(0.001, 999999d, ErrorMessage = "Value must be between {1} and {2}.")]
        public double AutoExposureTimeMaxValueMilliseconds
        {
            get { return autoExposureTimeMaxValueMilliseconds; }
            set { SetProperty(ref autoExposureTimeMaxValueMilliseconds, value); }
        }
        #endregion
    }
}
