/*
 * Exposes the automatic-exposure regulation, web server, cooling and latest-image/keogram settings
 * of SettingsEntity as bindable properties for a property grid. Each property reads and writes a
 * private backing field, which is declared with its starting value in the backing-field part of
 * the class, and every setter goes through SetProperty from BindableEntityBase. The attributes
 * only shape how the grid shows and validates each entry. Category groups the entries and
 * PropertyOrder sorts them within a group. Leading spaces in DisplayName indent dependent entries,
 * and Range supplies bounds whose messages fill {1} and {2} with the minimum and maximum. The
 * setters store whatever value they receive without checking it.
 */
using Polenter.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Linq;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
	public partial class SettingsEntity : BindableEntityBase
	{
		/// <summary>
		/// The default is 1 ms, taken from the backing field. Together with the 5000 ms maximum
		/// step this gives a default span of 1 to 5000 ms. Nothing here keeps the minimum below the
		/// maximum, so each one can be set freely within its own Range.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Minimum Regulation Step [ms]")]
		[Description("The minimum change in exposure time made by the exposure time calculation during one regulation step.")]
		[PropertyOrder(6)]
		[Range(0.001, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposureRegulationMinStepMilliseconds { get { return autoExposureRegulationMinStepMilliseconds; } set { SetProperty(ref autoExposureRegulationMinStepMilliseconds, value); } }

		/// <summary>
		/// The default is 5000 ms. It shares the 0.001 to 999999 ms Range with the minimum step,
		/// but the two are never checked against each other.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Maximum Regulation Step [ms]")]
		[Description("The maximum change in exposure time made by the exposure time calculation during one regulation step.")]
		[PropertyOrder(7)]
		[Range(0.001, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposureRegulationMaxStepMilliseconds { get { return autoExposureRegulationMaxStepMilliseconds; } set { SetProperty(ref autoExposureRegulationMaxStepMilliseconds, value); } }

		/// <summary>
		/// This is a fraction, not milliseconds or a percentage: Range allows 0.001 to 1 and the
		/// default is 0.05. PropertyOrder 100 places it after the step entries at 6 and 7 and
		/// before the start step at 105.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Regulation Threshold")]
		[Description("The minimum difference between the actual and desired image median value to trigger an exposure time change i.e. if the difference is less than this value the exposure time will remain the same.")]
		[PropertyOrder(100)]
		[Range(0.001, 1, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposureRegulationThreshold { get { return autoExposureRegulationThreshold; } set { SetProperty(ref autoExposureRegulationThreshold, value); } }

		/// <summary>
		/// The default is 500 ms. The Range lower bound is 0.001 ms, so a start step of zero fails
		/// validation.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Regulation Start Step [ms]")]
		[Description("The initial adjustment to be applied (in millisenconds). Once the inital adjustment has been made the exposure logic will automatically calculate any further adjustment steps.")]
		[PropertyOrder(105)]
		[Range(0.001, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposureRegulationStartStepMilliseconds { get { return autoExposureRegulationStartStepMilliseconds; } set { SetProperty(ref autoExposureRegulationStartStepMilliseconds, value); } }

		/// <summary>
		/// This is an integer percentage from 1 to 100, with a default of 10. Because the lower
		/// bound is 1, zero is rejected by validation, so this limit cannot be switched off by
		/// entering 0.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Start Step max Exp Time %")]
		[Description("The regulation start step will be limited to this percentage of the current expoure time. For example if you set this value to 10 then the regulation start step will be limited to 10% of the current exposure time.")]
		[PropertyOrder(110)]
		[Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public int AutoExposureRegulationStartStepMaxExpTimePercent { get { return autoExposureRegulationStartStepMaxExpTimePercent; } set { SetProperty(ref autoExposureRegulationStartStepMaxExpTimePercent, value); } }

		/// <summary>
		/// This is a whole count from 1 to 10, with a default of 1 from the backing field.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Image Sample Size")]
		[Description("The number of previous images to use (average) to calculate the actual median value.")]
		[PropertyOrder(115)]
		[Range(1, 10, ErrorMessage = "Value must be between {1} and {2}.")]
		public int AutoExposureSampleSize { get { return autoExposureSampleSize; } set { SetProperty(ref autoExposureSampleSize, value); } }

		/// <summary>
		/// The default is 90. It is stored as an int, so a fractional cutoff such as 92.5 cannot be
		/// held, unlike the two area limits below, which are doubles.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Pixel Saturation Cutoff %")]
		[Description("The percentage at which a pixel is deemed as saturated e.g. a value of 95 would mark every pixel with a value greater than 95% of the maximum value as saturated.")]
		[PropertyOrder(120)]
		[Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public int AutoExposurePixelSaturationCutoffPercent { get { return autoExposurePixelSaturationCutoffPercent; } set { SetProperty(ref autoExposurePixelSaturationCutoffPercent, value); } }

		/// <summary>
		/// This is a double percentage from 0.1 to 100, with a default of 5. Together with the
		/// lower limit (default 2) it forms a band. Both entries use PropertyOrder 125, so their
		/// order value does not fix which one comes first in the grid. Nothing here keeps the lower
		/// limit below the upper one.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Pixel Saturation Area Upper Limit %")]
		[Description("The percentage of 'saturated image area' (or active image area) at which the exposure time will be reduced if above this settings (to prevent too many saturated pixel). In other words if an area larger than this setting is saturated, then the exposure time will be gradually decreased to meet this target.")]
		[PropertyOrder(125)]
		[Range(0.1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposurePixelSaturationAreaUpperLimitPercent { get { return autoExposurePixelSaturationAreaUpperLimitPercent; } set { SetProperty(ref autoExposurePixelSaturationAreaUpperLimitPercent, value); } }

		/// <summary>
		/// This is a double percentage with a smaller floor of 0.01 than the upper limit's 0.1, and
		/// a default of 2.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Pixel Saturation Area Lower Limit %")]
		[Description("The percentage of 'saturated image area' (or active image area) at which the exposure time will no longer increase if above this settings (to prevent too many saturated pixel). In other words, if a combined area larger than this setting is saturated, then the exposure time will not be allows to increase further to prevent further saturated pixel.")]
		[PropertyOrder(125)]
		[Range(0.01, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public double AutoExposurePixelSaturationAreaLowerLimitPercent { get { return autoExposurePixelSaturationAreaLowerLimitPercent; } set { SetProperty(ref autoExposurePixelSaturationAreaLowerLimitPercent, value); } }

		/// <summary>
		/// This is an integer percentage, with a default of 10. Unlike the other percentages in
		/// this group, its Range starts at 0, so 0 passes validation. It uses PropertyOrder 130,
		/// the same value as SuppressMinExposureTimeCheck in the same category.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Pixel Saturation Adjustment %")]
		[Description(".")]
		[PropertyOrder(130)]
		[Range(0, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public int AutoExposurePixelSaturationAdjustmentPercent { get { return autoExposurePixelSaturationAdjustmentPercent; } set { SetProperty(ref autoExposurePixelSaturationAdjustmentPercent, value); } }

		/// <summary>
		/// The default is false, because the backing field has no initializer. Order 118 puts it
		/// just after the sample size (115) and before the saturation entries numbered 120 to 130.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("    Enable Pixel Saturation Regulation")]
		[Description("If enabled, the app will reduce exposure time if too many saturated pixel are detected to prevent loss of information due to pixel saturation. This is most useful for daytime imaging.")]
		[PropertyOrder(118)]
		public bool AutoExposurePixelSaturationControlEnable { get { return autoExposurePixelSaturationControlEnable; } set { SetProperty(ref autoExposurePixelSaturationControlEnable, value); } }

		/// <summary>
		/// It has no leading spaces in DisplayName, so it shows unindented among the regulation
		/// entries. The default is false.
		/// </summary>
		[Browsable(true)]
		[Category("Exposure Time: Fixed / Auto")]
		[DisplayName("Suppress Min Exposure Time Check")]
		[Description("If ticked the application will skip the minimum exposure time check for acquisitions. This will allow you to set an exposure time that is lower than normally supported by the camera. This might lead to errors or unwanted artefacts when acquisitions are taken.")]
		[PropertyOrder(130)]
		public bool SuppressMinExposureTimeCheck { get { return suppressMinExposureTimeCheck; } set { SetProperty(ref suppressMinExposureTimeCheck, value); } }

		/// <summary>
		/// The default is false. The port and refresh entries below carry leading spaces, so they
		/// appear indented under this one.
		/// </summary>
		[Browsable(true)]
		[Category("Web Server")]
		[DisplayName("Enable Webserver")]
		[Description("If ticked the web server will be enabled to allow the display of the SyvoMex status webpage on any local network browser.")]
		[PropertyOrder(1)]
		public bool WebServerEnable { get { return webServerEnable; } set { SetProperty(ref webServerEnable, value); } }


		/// <summary>
		/// The Range of 1024 to 65535 keeps the value out of the well-known ports 0 to 1023 while
		/// allowing any other valid TCP port. The default is 5856.
		/// </summary>
		[Browsable(true)]
		[Category("Web Server")]
		[DisplayName("    Webserver Port")]
		[Description("The port to use. To open the webpage on the same computer enter http://localhost:xxxx (where xxx is the port number). On any other computer on the same local network enter the ip address of the computer instead of 'localhost' e.g. 192.168.1.10:5856")]
		[PropertyOrder(5)]
		[Range(1024,65535, ErrorMessage = "Must be between {1} and {2}.")]
		public int WebServerPort { get { return webServerPort; } set { SetProperty(ref webServerPort, value); } }

		/// <summary>
		/// This property is nullable. DataAnnotations RangeAttribute treats null as valid, so an
		/// empty value passes, while any number must lie between 5 and 9999. The default is 60.
		/// </summary>
		[Browsable(true)]
		[Category("Web Server")]
		[DisplayName("    Webpage Refresh")]
		[Description("The number of seconds after which the status wbepage should automatically refresh itself. Leave empty to prevent the refresh (webpage must be manually refreshed).")]
		[PropertyOrder(10)]
		[Range(5, 9999, ErrorMessage = "Must be between {1} and {2}.")]
		public int? WebServerPageRefreshSeconds { get { return webServerPageRefreshSeconds; } set { SetProperty(ref webServerPageRefreshSeconds, value); } }

		/// <summary>
		/// The backing field sets NoCooling explicitly rather than relying on the enum's zero
		/// value.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("Cooling Activation Mode")]
		[Description("Select the desired cooling acrivation mode: NoCooling -> No cooling commands, CoolWhenAcquiring -> control cooling when system is acquiring images (but not when only acquiring for latest image), CoolWhenRunning -> control cooling whenever system is running (even if only latest image or no images at all are taken).")]
		[PropertyOrder(1)]
		public CoolingActivationMode CoolingActivationMode { get { return coolingActivationMode; } set { SetProperty(ref coolingActivationMode, value); } }


		/// <summary>
		/// The default is TargetTemperature. Both the target and the offset values below are stored
		/// whatever mode is chosen, so switching modes does not clear either one.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("Cooling Control Mode")]
		[Description("Select the way that cooling will be controlled: TargetTemperature -> Control cooling by setting a target temperature, OffsetTemperature -> Control cooling by setting a target temperature that is a fixed offset from the current outside air temperature.")]
		[PropertyOrder(5)]
		public CoolingControlMode CoolingControlMode { get { return coolingControlMode; } set { SetProperty(ref coolingControlMode, value); } }

		/// <summary>
		/// This is in whole degrees from -100 to 100. The default is 0, because the backing field
		/// has no initializer.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("    Cooling Temp Target [C]")]
		[Description("The temperature the cooler should try to achieve when cooling control mode is set to 'TargetTemperature'.")]
		[PropertyOrder(10)]
		[Range(-100, 100, ErrorMessage = "Must be between {1} and {2}.")]
		public int CoolingTemperatureTarget { get { return coolingTemperatureTarget; } set { SetProperty(ref coolingTemperatureTarget, value); } }

		/// <summary>
		/// A Range of -100 to 0 allows only zero or negative offsets, and the default is -10. With
		/// the description's formula, 20 C outside and the default offset would give a target of 10
		/// C.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("    Cooling Offset from OAT")]
		[Description("The number of degrees C below the current outside air temperature the temperature target should be set to (if 'OffsetTemperature' mode is enabled). For example if the current outside temperature is 20C and this value is set to -15 then the camera cooler target temperature will be set to 5C.")]
		[PropertyOrder(15)]
		[Range(-100, 0, ErrorMessage = "Must be between {1} and {2}.")]
		public int CoolingOffsetTargetTemperature { get { return coolingOffsetTargetTemperature; } set { SetProperty(ref coolingOffsetTargetTemperature, value); } }

		/// <summary>
		/// The default is false, because the backing field has no initializer.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("Suspend if OAT Below Target")]
		[Description("If ticked then cooling will be suspended if the outside air temperature falls below the set target value.")]
		[PropertyOrder(20)]
		public bool CoolingSuspendIfOutsideTemperatureBelowTarget { get { return coolingSuspendIfOutsideTemperatureBelowTarget; } set { SetProperty(ref coolingSuspendIfOutsideTemperatureBelowTarget, value); } }

		/// <summary>
		/// This is in whole degrees from -100 to 100, with a default of 0.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("    Suspend if Temp Below Target")]
		[Description("If 'Suspend if OAT Below Target' is enabled then the app will supend any cooling operations if the outside air temperature falls below this value.")]
		[PropertyOrder(25)]
		[Range(-100, 100, ErrorMessage = "Must be between {1} and {2}.")]
		public int CoolingSuspendTemperatureTarget { get { return coolingSuspendTemperatureTarget; } set { SetProperty(ref coolingSuspendTemperatureTarget, value); } }

		/// <summary>
		/// This is the only cooling flag whose backing field defaults to true.
		/// </summary>
		[Browsable(true)]
		[Category("Cooling")]
		[DisplayName("Turn Off at System Stop")]
		[Description("This should normally be ticked. If ticked the app will turn off the cooler when the system is stopped (i.e. not running). If unticked then the app will do nothing at system stop i.e. the cooler will stay in the last state either on or off.")]
		[PropertyOrder(30)]
		public bool CoolingTurnOffAtSystemStop { get { return coolingTurnOffAtSystemStop; } set { SetProperty(ref coolingTurnOffAtSystemStop, value); } }

		/// <summary>
		/// The default is false. GetInfoString reports this flag only when at least one
		/// latest-image settings entity exists.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("Run Continuous")]
		[Description("If ticked the 'Latest Image' function will run continuously regardless of acquisition settings i.e. 24/7.")]
		[PropertyOrder(0)]
		public bool LatestImageRunContinuous { get { return latestImageRunContinuous; } set { SetProperty(ref latestImageRunContinuous, value); } }

		/// <summary>
		/// This is in seconds, at least 1, with a default of 60. GetInfoString quotes this value
		/// only when LatestImageSettingsEntities has at least one entry.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("Latest Image Creation Frequency [s]")]
		[Description("The frequency whith chich the latest image should be update in seconds.")]
		[PropertyOrder(1)]
		[Range(1, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
		public int LatestImageProcessingFrequencySeconds { get { return latestImageProcessingFrequencySeconds; } set { SetProperty(ref latestImageProcessingFrequencySeconds, value); } }

		/// <summary>
		/// The default is false.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("Enable Horizon Projection")]
		[Description("If ticked SyvoMex will allow the creation of a horizon projection of the latest image. To output the projection image please also enable the projection image in the individual latest image settings.")]
		[PropertyOrder(2)]
		public bool LatestImageEnableHorizontProjection { get { return latestImageEnableHorizontProjection; } set { SetProperty(ref latestImageEnableHorizontProjection, value); } }

		/// <summary>
		/// The default is false.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("Enable Image Stacking")]
		[Description("If ticked the latest image stacking feature is available. To output a stacked image please enable image stacking in the individual latest image settings.")]
		[PropertyOrder(3)]
		public bool LatestImageEnableImageStacking { get { return latestImageEnableImageStacking; } set { SetProperty(ref latestImageEnableImageStacking, value); } }

		/// <summary>
		/// This is an integer divisor from 1 to 100, with a default of 10. Using the description's
		/// rule with the default factor, an image 2000 pixels wide would get a mapping matrix 200
		/// wide.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Image Stacking Matrix Scale")]
		[Description("Determinies the size of the imae stacking conversion mapping matrix. A value of 10 means that the conversion matrix is 10x smaller than the created image. A smaller number means better mapping but at the cost of increased resource use.")]
		[PropertyOrder(4)]
		[Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public int LatestImageImageStackingMatrixReductionFactor { get { return latestImageImageStackingMatrixReductionFactor; } set { SetProperty(ref latestImageImageStackingMatrixReductionFactor, value); } }

		/// <summary>
		/// The default is false.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("Enable Keograms")]
		[Description("If ticked SyvoMex will record keogram data which can be output as an image alongside the latest image. To output the keogram image please also enable the keogram image in the individual latest image settings.")]
		[PropertyOrder(5)]
		public bool LatestImageEnableKeograms { get { return latestImageEnableKeograms; } set { SetProperty(ref latestImageEnableKeograms, value); } }

		/// <summary>
		/// The backing field has no initializer, so it starts at the enum's zero value.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Orientation")]
		[Description("Determines if a vertical or horizontal slice will be taken to create a Keogram.")]
		[PropertyOrder(10)]
		public KeogramOrientation LatestImageKeogramOrientation { get { return latestImageKeogramOrientation; } set { SetProperty(ref latestImageKeogramOrientation, value); } }

		/// <summary>
		/// This property is backed by latestImageTimebarFontSize, not by a field with Keogram in
		/// its name. That field's default is 14.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Timebar Fontsize")]
		[Description("The font size of the keogram timebar (if enabled).")]
		[PropertyOrder(12)]
		[Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
		public int LatestImageKeogramTimebarFontSize { get { return latestImageTimebarFontSize; } set { SetProperty(ref latestImageTimebarFontSize, value); } }

		/// <summary>
		/// This is in minutes, at least 1, with a default of 1. Nothing here ties it to
		/// LatestImageProcessingFrequencySeconds; keeping the creation frequency below 60 seconds
		/// times this value is left to the user.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Minutes per Slice")]
		[Description("The number of minutes each slice of the keogram should represent. For example with a setting of 1 each slice of the keogram will represent one minute. Please ensure that your latest image generation cycle is slightly faster than this setting. For example, if this is set to 1 then the 'Latest Image Creation Frequency [s]' setting should probably be around 55s so you can guarantee that a latest image was created was created for each minute.")]
		[PropertyOrder(13)]
		[Range(1, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
		public int LatestImageKeogramMinutesPerSlice { get { return latestImageKeogramMinutesPerSlice; } set { SetProperty(ref latestImageKeogramMinutesPerSlice, value); } }

		/// <summary>
		/// This is in pixels from 1 to 100000, with a default of 1.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Slice Pixel Width")]
		[Description("The width in number of pixels that should be taken from each source image to create the Keogram slice.")]
		[PropertyOrder(15)]
		[Range(1, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
		public int LatestImageKeogramWidth { get { return latestImageKeogramWidth; } set { SetProperty(ref latestImageKeogramWidth, value); } }

		/// <summary>
		/// This property is nullable, and null passes Range validation. Its default is null, which
		/// the description treats as the full image extent.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Slice Length")]
		[Description("The length in number of pixels that should be taken from the source image to create the Keogram. If left empty the entire image height or width will be used.")]
		[PropertyOrder(20)]
		[Range(1, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
		public int? LatestImageKeogramHeight { get { return latestImageKeogramHeight; } set { SetProperty(ref latestImageKeogramHeight, value); } }

		/// <summary>
		/// This nullable coordinate defaults to null. Unlike the width and length, its Range starts
		/// at 0, so a slice taken at the image's left edge is accepted.
		/// </summary>
		[Browsable(true)]
		[Category("Latest Image")]
		[DisplayName("    Keogram Startpoint X")]
		[Description("The X coordinate of the point where the keogram slice should be taken from. If left empty the slice will be taken from the middle of the image.")]
		[PropertyOrder(25)]
		[Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
		public int? LatestImageKeogramStartPointX { get { return latestImageKeogramStartPointX; } set { SetProperty(ref latestImageKeogramStartPointX, value); } }
	}
}
