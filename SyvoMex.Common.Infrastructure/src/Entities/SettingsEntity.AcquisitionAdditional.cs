/*
 * Declares part of the SettingsEntity property grid: the 'Acquisition Settings - Additional',
 * 'Preview Image', 'FITS Header Keywords' and 'Output Image Appearance' categories, plus a few
 * hidden values. Each property wraps a private field. Most setters call SetProperty with the
 * property name spelled out, which raises PropertyChanged and ErrorsChanged, while several assign
 * the field directly and raise nothing. The Range attributes are what BindableEntityBase.GetErrors
 * and HasErrors check, and the grid attributes decide where and how each value is shown. No
 * property here reads another, so the setters can run in any order.
 */
using SyvoMex.Common.Infrastructure.CustomAttributes;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {
        /// <summary>
        /// The Editor attribute swaps the grid's text box for a file chooser. The chosen path is
        /// stored as plain text with no Range or other validation attribute, so GetErrors returns
        /// an empty list for it whatever the path is, including empty or null.
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Dark Frame File")]
        [Description("If you would like to subtract a dark fram from your acquisitons enter the full file name (including path and extension) here.")]
        [PropertyOrder(1)]
        [Editor(typeof(PropertyGridFileChooserEditor), typeof(PropertyGridFileChooserEditor))]
        public string DarkFrameAdjustmentFileName
        {
            get { return this.darkFrameAdjustmentFileName; }
            // The name literal overrides CallerMemberName and must equal the property name
            // exactly. GetErrors looks the property up by that string when a view handles
            // ErrorsChanged, and an unknown name only yields an empty error list.
            set { this.SetProperty(ref this.darkFrameAdjustmentFileName, value, "DarkFrameAdjustmentFileName"); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Bad Pixel Map File")]
        [Description("To use a bad pixel map file for acquisitions please enter the full file name (including path and extension) here.")]
        [PropertyOrder(2)]
        [Editor(typeof(PropertyGridFileChooserEditor), typeof(PropertyGridFileChooserEditor))]
        public string BadPixelMapFileName
        {
            get { return this.badPixelMapFileName; }
            // Goes through SetProperty like the dark frame path, so changes notify. Both file
            // names are kept exactly as given and may be empty.
            set { this.SetProperty(ref this.badPixelMapFileName, value, "BadPixelMapFileName"); }
        }
        
        /// <summary>
        /// PropertyOrder sorts within the category and gaps are allowed: 1 and 2 above, then 28 to
        /// 32, keep Capture Subframe directly above its four subframe values.
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Capture Subframe")]
        [Description("If ticked the selected subframe will be used instead of the entire image provided by the camera.")]
        [PropertyOrder(28)]
        public bool CaptureSubframe
        {
            get { return this.captureSubframe; }
            // Unlike the four subframe values that follow, this flag notifies through SetProperty,
            // so a view bound to it is told when it is toggled.
            set { this.SetProperty(ref this.captureSubframe, value, "CaptureSubframe"); }
        }

        /// <summary>
        /// The four leading spaces are part of the shown name. Together with PropertyOrder 29 to
        /// 32, they list the corner and the size right below Capture Subframe.
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Subframe Top Left Corner X")]
        [Description("The subframes top left corner X coordiante. This MUST be an even number.")]
        [PropertyOrder(29)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SubframeTopLeftX
        {
            get { return this.subframeTopLeftX; }
            // Assigned without SetProperty, so no PropertyChanged or ErrorsChanged follows. The
            // value is still checked by Range(0, 100000) whenever GetErrors or HasErrors runs, so
            // 100001 yields 'Value must be between 0 and 100000.'.
            set { this.subframeTopLeftX = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Subframe Top Left Corner Y")]
        [Description("The subframes top left corner Y coordiante. This MUST be an even number.")]
        [PropertyOrder(30)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SubframeTopLeftY
        {
            get { return this.subframeTopLeftY; }
            set { this.subframeTopLeftY = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Subframe Width")]
        [Description("The subframes width in pixel. This MUST be an even number.")]
        [PropertyOrder(31)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SubframeWidth
        {
            get { return this.subframeWidth; }
            // Direct assignment like the other subframe values. A width of 0 lies inside Range(0,
            // 100000) and passes validation.
            set { this.subframeWidth = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Subframe Height")]
        [Description("The subframes height in pixel. This MUST be an even number.")]
        [PropertyOrder(32)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SubframeHeight
        {
            get { return this.subframeHeight; }
            set { this.subframeHeight = value; }
        }
        
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Active Image Area Use Mask File")]
        [Description("If ticked the app will load and use a mask image file to define the active image area. Any completely black areas of the image will be set as outside the active image area. Any pixels not black will be set as inside the active image area.")]
        [PropertyOrder(75)]
        public bool ActiveImageAreaApplyMaskImage
        {
            get { return this.activeImageAreaApplyMaskImage; }
            // Direct field assignment, so a bound view is not told of the change. No validation
            // attribute applies to this flag.
            set { this.activeImageAreaApplyMaskImage = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Active Image Area Mask Image File")]
        [Description("If set the active image area will be created from the image file set here. Any completely black areas on the mask image file will be interpreted as outside the active area. Any non black pixels will be taken as inside the active image area.")]
        [PropertyOrder(80)]
        [Editor(typeof(PropertyGridFileChooserEditor), typeof(PropertyGridFileChooserEditor))]
        public string ActiveImageAreaApplyMaskImageFileFullName
        {
            get { return this.activeImageAreaApplyMaskImageFileFullName; }
            // The path text is set without SetProperty and is not validated. The file chooser
            // editor fills it, and an empty or null name passes GetErrors.
            set { this.activeImageAreaApplyMaskImageFileFullName = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Active Image Area Circular Mask")]
        [Description("If ticked only the defined circle will be used as the active image area for image statistics calucations and clip/stretch calculations. It is recommended to inlcude some of the dark areas surrounding the image.")]
        [PropertyOrder(100)]
        public bool ActiveImageAreaApplyCircularMask
        {
            get { return this.activeImageAreaApplyCircularMask; }
            // Set directly like the other mask values. The centre and radius below use
            // PropertyOrder 105 to 111 so that they follow it.
            set { this.activeImageAreaApplyCircularMask = value; }
        }
        
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Active Image Area Circular Mask Centre X")]
        [Description("The X pixel value of the circular mask centre point.")]
        [PropertyOrder(105)]
        [Range(0, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ActiveImageAreaCircularMaskCentreX
        {
            get { return this.activeImageAreaCircularMaskCentreX; }
            // The centre coordinates allow 0 to 10000, and ActiveImageAreaCircularMaskRadius
            // allows 0 to 5000. Each range is checked on its own property; no attribute relates
            // the centre, the radius and the image size to one another.
            set { this.activeImageAreaCircularMaskCentreX = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Active Image Area Circular Mask Centre Y")]
        [Description("The Y pixel value of the circular mask centre point.")]
        [PropertyOrder(110)]
        [Range(0, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ActiveImageAreaCircularMaskCentreY
        {
            get { return this.activeImageAreaCircularMaskCentreY; }
            set { this.activeImageAreaCircularMaskCentreY = value; }
        }
        
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("    Active Image Area Circular Mask Radius")]
        [Description("The radius of the circular mask.")]
        [PropertyOrder(111)]
        [Range(0, 5000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ActiveImageAreaCircularMaskRadius
        {
            get { return this.activeImageAreaCircularMaskRadius; }
            // A radius of 0 or of 5000 passes Range(0, 5000); 5001 gives 'Value must be between 0
            // and 5000.'.
            set { this.activeImageAreaCircularMaskRadius = value; }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Mask Image Internal Width")]
        [Description("The width (in pixel) an active area mask image will be stored internally (i.e. the internally used resolution). A smaller width will use less memory at the loss of some accuraccy around the mask edges.")]
        [PropertyOrder(112)]
        [Range(30, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MaskImageInternalWidth
        {
            get { return this.maskImageInternalWidth; }
            // Range(30, 1000000) means a width of 20 gives 'Value must be between 30 and
            // 1000000.'. Unlike the mask values above, this setter notifies through SetProperty.
            set { this.SetProperty(ref this.maskImageInternalWidth, value, "MaskImageInternalWidth"); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Use Pause/Interval for exp. time Acquisitions")]
        [Description("If ticked the app will continue to take acquisitions during a pause or interval if the pause or interval is long enough to allow another exposure to take place. The resulting image will be used to adjust the exposure time and then discarded.")]
        [PropertyOrder(115)]
        public bool UsePauseIntervalForExposurTimeOnlyAcquisition
        {
            get { return this.usePauseIntervalForExposurTimeOnlyAcquisition; }
            // SetProperty raises its events only when the tick actually changes; setting the same
            // value again returns false and stays silent.
            set { this.SetProperty(ref this.usePauseIntervalForExposurTimeOnlyAcquisition, value, "UsePauseIntervalForExposurTimeOnlyAcquisition"); }
        }
        
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("'Exp time Only Acquisitions' Pause [ms]")]
        [Description("If 'Use Pause/Interval for Exposuretime Acquisitions' option is activated then this setting determines the pause that will be added in between these extra exposures (to prevent very fast back to back exposures during daylight when the pause or interval is longer).")]
        [PropertyOrder(116)]
        [Range(100, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs
        {
            get { return this.usePauseIntervalForExposurTimeOnlyAcquisitionPauseMs; }
            // The range is in milliseconds: 50 fails validation, and 100 is the smallest pause
            // accepted.
            set { this.SetProperty(ref this.usePauseIntervalForExposurTimeOnlyAcquisitionPauseMs, value, "UsePauseIntervalForExposurTimeOnlyAcquisitionPauseMs"); }
        }
        
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Discarde Images until exp time Correct")]
        [Description("If ticked, the app will discard any images until the correct median value is reached for median tracker mode. These images will only be used to calculate exposure time but not shown in the preview or save to disk. If the median value can't be reached after a certain number of adjustments (see next setting), the app will use images as normal even though the median value has not been reached.")]
        [PropertyOrder(117)]
        public bool DiscardImagesUntilExposureTimeIsCorrect
        {
            get { return this.discardImagesUntilExposureTimeIsCorrect; }
            // Stores only the flag. The number of tries is held separately in
            // ExposureCalcMaxInitialAdjustments, which has its own range.
            set { this.SetProperty(ref this.discardImagesUntilExposureTimeIsCorrect, value, "DiscardImagesUntilExposureTimeIsCorrect"); }
        }

        /// <summary>
        /// Attribute order does not matter: Range placed before PropertyOrder has the same effect.
        /// Range(0, 999999) allows 0, while -1 is reported by GetErrors.
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Exp Time initial number of tries")]
        [Description("The maximum number of exposures to take to reach the correct exposure time until normal operations will commence. During these initial exposures pause/interval settings will be ingored and ifimages will be discarded (if applicable). If median tracker target is not reached within these number of acquisitions then pause/interval settings will be applied and images will no longer be discarded.")]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        [PropertyOrder(118)]
        public int ExposureCalcMaxInitialAdjustments
        {
            get { return this.exposureCalcMaxInitialAdjustments; }
            set { this.SetProperty(ref this.exposureCalcMaxInitialAdjustments, value, "ExposureCalcMaxInitialAdjustments"); }
        }

        [AdvancedSetting(true)]
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Fits File Extension")]
        [Description("The file extension to use when saving Fits files.")]
        [PropertyOrder(123)]
        public FitsFileExtension FitsFileExtensionToUse
        {
            get { return this.fitsFileExtensionToUse; }
            // Holds an enum value. No validation attribute applies, and changes notify through
            // SetProperty.
            set { this.SetProperty(ref this.fitsFileExtensionToUse, value, "FitsFileExtensionToUse"); }
        }

        [AdvancedSetting(true)]
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("UTC File Name")]
        [Description("If ticked the file name will show UTC (Universal Time Coordinated) instead of local time.")]
        [PropertyOrder(125)]
        public bool UtcFileName
        {
            get { return this.utcFileName; }
            // Notifies through SetProperty. The property only stores the choice; it does not
            // change any name by itself.
            set { this.SetProperty(ref this.utcFileName, value, "UtcFileName"); }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Suspend Auto Clip Stretch Target")]
        [Description("Suspends the 'Auto Clip Stretch' functionality if the image histogram normalised 'max peak' position (0 to 1) exceeds the value set here. Whilst the auto stretch function works well at night, it does not correctly calculate values during daytime operations. This setting allows the suspension of auto stretch during daytime by setting a value above which the clip/stretch will be bypassed.")]
        [PropertyOrder(130)]
        [Range(0, 1, ErrorMessage = "Median Value must be between {1} and {2}.")]
        public double? SuspendAutoClipStretchTarget
        {
            // Never returns null: an unset field reads as 0.5. For that reason GetErrors and
            // HasErrors, which read through this getter, see 0.5 rather than null.
            get { return this.suspendAutoClipStretchTarget ?? 0.5; }
            set
            {
                if (value == null)
                {
                    // Null is replaced before SetProperty runs. With the field at 0.5, setting
                    // null compares 0.5 to 0.5 and raises nothing; setting 0.8 stores 0.8 and
                    // notifies.
                    value = 0.5;
                }

                this.SetProperty(ref this.suspendAutoClipStretchTarget, value, "SuspendAutoClipStretchTarget");
            }
        }

        /// <summary>
        /// Hidden and read-only in the grid, and its setter raises no notice. Unlike
        /// FtpAccessPlain, it carries no ExcludeFromSerialization.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool AutoClipStretchWithExpTimeLimit
        {
            get { return this.autoClipStretchWithExpTimeLimit; }
            set { this.autoClipStretchWithExpTimeLimit = value; }
        }
        
        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Preview Image Width")]
        [Description("Image width in pixel of created preview image. If set to 0 the original image width will be used, otherwise image will be scaled to this width.")]
        [PropertyOrder(10)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int PreviewImageOutputImageWidth
        {
            get { return this.previewImageOutputImageWidth; }
            // Range starts at 0, so 0 passes GetErrors, and any value up to 999999 is accepted.
            set { this.SetProperty(ref this.previewImageOutputImageWidth, value, "PreviewImageOutputImageWidth"); }
        }

        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Preview Image Height")]
        [Description("Image height in pixel of created preview image. If set to 0 the original image height will be used, otherwise the image will be scaled to this height")]
        [PropertyOrder(15)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int PreviewImageOutputImageHeight
        {
            get { return this.previewImageOutputImageHeight; }
            // Has the same 0 to 999999 range as the width. Width and height are validated
            // separately, so one may be 0 while the other is set.
            set { this.SetProperty(ref this.previewImageOutputImageHeight, value, "PreviewImageOutputImageHeight"); }
        }

        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Show Star Overlay")]
        [Description("When ticked stars contained in the star catalog file will be highlighted in the image.")]
        [PropertyOrder(20)]
        public bool PreviewImageOverlayStars
        {
            get { return this.previewImageOverlayStars; }
            set { this.SetProperty(ref this.previewImageOverlayStars, value, "PreviewImageOverlayStars"); }
        }

        /// <summary>
        /// The preview flags share one pattern: a field, SetProperty with the literal name, and no
        /// validation attribute.
        /// </summary>
        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Show Image Center")]
        [Description("When ticked the image center (i.e. Width/2 and Height/2) will be marked on the image.")]
        [PropertyOrder(25)]
        public bool PreviewImageShowImageCenter
        {
            get { return this.previewImageShowImageCenter; }
            set { this.SetProperty(ref this.previewImageShowImageCenter, value, "PreviewImageShowImageCenter"); }
        }

        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Show Zenith Marker")]
        [Description("When ticked the image Zenith will be marked on the image.")]
        [PropertyOrder(30)]
        public bool PreviewImageShowZenith
        {
            get { return this.previewImageShowZenith; }
            set { this.SetProperty(ref this.previewImageShowZenith, value, "PreviewImageShowZenith"); }
        }

        [Browsable(true)]
        [Category("Preview Image")]
        [DisplayName("Show Telescope Marker")]
        [Description("When ticked the Telescope Marker will be shown on the image. Must be setup in star overlay settings.")]
        [PropertyOrder(35)]
        public bool PreviewImageShowTelescopeMarker
        {
            get { return this.previewImageShowTelescopeMarker; }
            set { this.SetProperty(ref this.previewImageShowTelescopeMarker, value, "PreviewImageShowTelescopeMarker"); }
        }

        /// <summary>
        /// PropertyOrder restarts at 1 in this category. The FITS texts are free strings with no
        /// validation, so an empty or null value passes.
        /// </summary>
        [Browsable(true)]
        [Category("FITS Header Keywords")]
        [DisplayName("Telescope Used")]
        [Description("The entry will be used to set the 'Telescope' entry in the FITS header keywords.")]
        [PropertyOrder(1)]
        public string FitsTelescope
        {
            get { return this.fitsTelescope; }
            set { this.SetProperty(ref this.fitsTelescope, value, "FitsTelescope"); }
        }

        [Browsable(true)]
        [Category("FITS Header Keywords")]
        [DisplayName("Filter Used")]
        [Description("The entry will be used to set the 'Filer' entry in the FITS header keywords.")]
        [PropertyOrder(2)]
        public string FitsFilter
        {
            get { return this.fitsFilter; }
            set { this.SetProperty(ref this.fitsFilter, value, "FitsFilter"); }
        }

        [Browsable(true)]
        [Category("FITS Header Keywords")]
        [DisplayName("Object")]
        [Description("The entry will be used to set the 'Object' entry in the FITS header keywords.")]
        [PropertyOrder(3)]
        public string FitsObject
        {
            get { return this.fitsObject; }
            set { this.SetProperty(ref this.fitsObject, value, "FitsObject"); }
        }

        [Browsable(true)]
        [Category("FITS Header Keywords")]
        [DisplayName("Observer")]
        [Description("The entry will be used to set the 'Observer' entry in the FITS header keywords.")]
        [PropertyOrder(4)]
        public string FitsObserver
        {
            get { return this.fitsObserver; }
            set { this.SetProperty(ref this.fitsObserver, value, "FitsObserver"); }
        }

        [Browsable(true)]
        [Category("FITS Header Keywords")]
        [DisplayName("FITS Header Custom DateTime Format")]
        [Description("The date/time entries (DATE-OBS and DATE-LOC) in the FITS image header will be generated in accordance with the FITS date time specification 'yyyyy-MM-ddTHH:mm:ss.fff'. You can use this setting to override this format and specify a custom format. Please note that custom formats must be provided as per Microsoft .NET specification. Please ensure and check that you have set a correct format as otherwise the application will not function as expected.")]
        [PropertyOrder(10)]
        public string FitsHeaderCustomDateTimeFormat
        {
            get { return this.fitsHeaderCustomDateTimeFormat; }
            // The format string is stored as typed. Neither SetProperty nor any attribute checks
            // it, so an empty or unusable format passes GetErrors.
            set { this.SetProperty(ref this.fitsHeaderCustomDateTimeFormat, value, "FitsHeaderCustomDateTimeFormat"); }
        }


        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string FolderToProcessPath
        {
            get { return this.folderToProcessPath; }
            // Hidden and read-only in the grid, yet changed through SetProperty, so code that sets
            // it still raises PropertyChanged and ErrorsChanged.
            set { this.SetProperty(ref this.folderToProcessPath, value, "FolderToProcessPath"); }
        }

        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("Clip/Stretch Mode")]
        [Description("Sets the clip/stretch mode when converting images from FITS to png or jpg files. AutoClipStretch is recommended which adjusts each image based on the image's histogram. Additionally an adjustment to the AutoClipStretch can be set below to adjust the automatically calucalted values. FixedClipStretch will apply the same fixed black/mid point value to each image.")]
        [PropertyOrder(1)]
        public ImageProcessingMode ImageProcessingMode
        {
            get { return this.imageProcessingMode; }
            // Direct assignment, so choosing a mode raises no PropertyChanged, unlike the
            // adjustment values below it that go through SetProperty.
            set { this.imageProcessingMode = value; }
        }

        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Blackpoint Adjustment")]
        [Description("Fine tunes the automatically calculated black point applied to the image i.e. if you find your images are clipped to much reduce this value slightly and vice versa (negative values are also allowed). Usually set to 0 or within range -0.01 and 0.01.")]
        [PropertyOrder(5)]
        [Range(-0.2, 0.2, ErrorMessage = "Value must be between {1} and {2}.")]
        public double ImageProcessingAutoClipSettingBlackPointAdjustment
        {
            get { return this.imageProcessingAutoClipSettingBlackPointAdjustment; }
            // Range(-0.2, 0.2) uses the double overload, so -0.15 passes while 0.25 is reported by
            // GetErrors and makes HasErrors true.
            set { this.SetProperty(ref this.imageProcessingAutoClipSettingBlackPointAdjustment, value, "ImageProcessingAutoClipSettingBlackPointAdjustment"); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double ImageProcessingAutoClipSettingMidPointAdjustment
        {
            get { return this.imageProcessingAutoClipSettingMidPointAdjustment; }
            // Hidden and read-only in the grid, and without the Range that the black point
            // adjustment has. It still notifies through SetProperty.
            set { this.SetProperty(ref this.imageProcessingAutoClipSettingMidPointAdjustment, value, "ImageProcessingAutoClipSettingMidPointAdjustment"); }
        }
        
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Clip Max Clip Percent")]
        [Description("The maximum amount (in percent) the auto clip function can clip the image where 0 is no clip and 100 will clip all image data.")]
        [PropertyOrder(10)]
        [Range(0, 50, ErrorMessage = "Value must be between {1} and {2}.")]
        public int AutoClipMaxPercent
        {
            get { return this.autoClipMaxPercent; }
            // Integer Range(0, 50) means 50 is the largest value accepted and 51 is reported,
            // whatever the description's scale up to 100 says.
            set { this.SetProperty(ref this.autoClipMaxPercent, value, "AutoClipMaxPercent"); }
        }
    }
}
