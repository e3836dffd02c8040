/*
 * Holds the detection, original-image archiving and auto content creation settings of
 * SettingsEntity. Each setting is a backing field with a default value and a property that reads
 * the field and writes through SetProperty. Attributes on the properties tell a property grid how
 * to show them: Browsable, Category, DisplayName, Description and PropertyOrder set where and how
 * each one appears, while Range declares bounds that the setters themselves do not check. Several
 * getters replace an unset stored value with a default, so callers can get a usable value even
 * when the field was never filled. Settings marked Browsable(false) stay out of the grid but can
 * still be set from code.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {
        
        /// <summary>
        /// The default of 600 lies inside the 1–5000 Range declared on DetectionCircularMaskRadius,
        /// but the setter does not enforce that range, so code can store any int here.
        /// </summary>
        int detectionCircularMaskRadius = 600;
        /// <summary>
        /// Read through DetectionMaskCircleColor, whose getter turns an all-zero color into white,
        /// so this initializer and the getter's fallback give the same result.
        /// </summary>
        Color detectionMaskCircleColor = Colors.White;
        /// <summary>
        /// The repeating-line and multi-image-trail switches start off; their tuning values below
        /// are stored separately and keep their defaults whether or not a switch is on.
        /// </summary>
        bool rejectDetectedRepeatingCandidates = false;
        int rejectDetectedRepeatingCandidateTimeWindowMinutes = 30;
        int rejectDetectedRepeatingCandidateMaxPointOverlapPixels = 10;
        bool rejectDetectedMultiImageTrails = false;
        int multiImageTrailRejectionMaxGapPixelNumber = 15;
        int multiMultiTrailRejectionMaxAngleChange = 15;
        /// <summary>
        /// Zero adds no extra seconds of tolerance between consecutive images beyond any pause
        /// already set between images.
        /// </summary>
        int multiImageTrailRejectionMaxImageTimeGapToleranceSeconds = 0;
        /// <summary>
        /// This flag and the next are hidden from the property grid and are false unless code sets
        /// them.
        /// </summary>
        bool usePreviousImageSubtraction = false;
        bool useAlternativeDetectionProcess = false;
        bool detectionPreviousNextImageHorizontal = true;
        bool doNotShowPreviousAndSubsequentImages = false;
        /// <summary>
        /// Has no initializer, so it stays null until it is assigned.
        /// </summary>
        string detectionImageTextTemplate;
        /// <summary>
        /// Matches the fallback in the DetectionImageTextFontSize getter, which also returns 18
        /// when the field holds 0.
        /// </summary>
        int detectionImageTextFontSize = 18;
        /// <summary>
        /// Same default as the getter's fallback for an all-zero color.
        /// </summary>
        Color detectionImageTextColor = Colors.White;
        /// <summary>
        /// Null until set; DetectionImageTextFontFamily falls back to Arial while this is null or
        /// whitespace, and DetectionImageTextFontFamilyString shares this field.
        /// </summary>
        string detectionImageTextFontFamilyString;
        bool detectionImageTextFontWeightBold = false;
        /// <summary>
        /// Fully qualified to the System.Windows TextAlignment enum; Left is the starting
        /// alignment.
        /// </summary>
        TextAlignment detectionImageTextAlignment = System.Windows.TextAlignment.Left;
        int detectionImageTextOriginX = 50;
        int detectionImageTextOriginY = 50;
        /// <summary>
        /// Same string as the fallback in the DetectionImageDateTimeFormatString getter, so a new
        /// entity and one whose field was blanked format dates the same way.
        /// </summary>
        string detectionImageDateTimeFormatString = "dd-MM-yyyy HH:mm:ss";
        /// <summary>
        /// Zero header and footer heights mean no extra space is added above or below the image.
        /// </summary>
        int detectionImageHeaderHeightPixel = 0;
        int detectionImageFooterHeightPixel = 0;
        bool checkStarBackground = false;
        bool reduceDetectionImageSize = false;
        /// <summary>
        /// Zero for width and height means the original image size is used, as the property
        /// descriptions state.
        /// </summary>
        int detectionImageOutputImageWidth = 0;
        int detectionImageOutputImageHeight = 0;

        /// <summary>
        /// True by default. According to its description, unticking this deletes the original files
        /// after processing, so this default keeps them.
        /// </summary>
        bool keepOriginalFiles = true;
        bool originalFilesKeepFolderCreateSubfoldersForDay = false;
        string originalFilesKeepFolderSubfoldersForDayPrefix = "";
        /// <summary>
        /// False, so copies into the FITS archive do not overwrite existing files unless this is
        /// turned on.
        /// </summary>
        bool allowOriginalFileCopyOverwrites = false;

        /// <summary>
        /// Null until set; the property description says that an empty folder makes output go to
        /// the folders where the images are.
        /// </summary>
        string imageProcessingOutputVideoSaveFolder;
        bool imageProcessingOutputDeleteImagesAfterVideoCreation = false;
        bool imageProcessingOutputCreateVideo = false;
        bool ftpProcessedImagesVideo = false;

        /// <summary>
        /// Placed at order 95 in the Detection category. When a DataAnnotations validator formats
        /// the Range message, it fills {1} with the minimum and {2} with the maximum, so this one
        /// reads "between 1 and 5000".
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Circular Mask Radius")]
        [Description("The radius of the circular mask.")]
        [PropertyOrder(95)]
        [Range(1, 5000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionCircularMaskRadius
        {
            get { return detectionCircularMaskRadius; }
            set
            {
                // SetProperty from BindableEntityBase gets the field by ref so that it can assign
                // the new value to it.
                SetProperty(ref detectionCircularMaskRadius, value);
            }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Detection Mask Circle Color")]
        [Description("The Mask Detection Circle Color.")]
        [PropertyOrder(100)]
        public Color DetectionMaskCircleColor {
            get
            {
                // Color channels are bytes, so a sum of zero means every channel is zero, as in
                // default(Color). Transparent black (0,0,0,0) gives white, while opaque black
                // (255,0,0,0) sums to 255 and is returned unchanged.
                if (detectionMaskCircleColor.A + detectionMaskCircleColor.R + detectionMaskCircleColor.G + detectionMaskCircleColor.B == 0)
                {
                    return Colors.White;
                }
                return detectionMaskCircleColor;
            }
            set { SetProperty(ref detectionMaskCircleColor, value); }
        }

        
        /// <summary>
        /// Orders 105, 110 and 115 keep this switch next to its two tuning values. The tuning
        /// values have indented display names and only matter when the switch is on.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Reject Repeating Lines")]
        [Description("Tick if you would like to exclude detected lines if similar lines have previously been detected wihtin a certain time span.")]
        [PropertyOrder(105)]
        public bool RejectDetectedRepeatingCandidates
        {
            get { return rejectDetectedRepeatingCandidates; }
            set { SetProperty(ref rejectDetectedRepeatingCandidates, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Reject Repeating Lines Time Window [m]")]
        [Description("The time window in minutes previously detected lines should be kept in memory to allow comparison and rejection of new lines if they are similar.")]
        [PropertyOrder(110)]
        [Range(0, 1440, ErrorMessage = "Value must be between {1} and {2}.")]
        public int RejectDetectedRepeatingCandidateTimeWindowMinutes
        {
            // The Range upper bound of 1440 equals 24 × 60, so the window can be at most one day.
            get { return rejectDetectedRepeatingCandidateTimeWindowMinutes; }
            set { SetProperty(ref rejectDetectedRepeatingCandidateTimeWindowMinutes, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Reject Repeating Lines Pixel Overlap")]
        [Description("The maximum distance a line can be separated from a previously recorded line and still be classed as a repeating line i.e. if the detected line is within this pixel distance from a previously detected line it will be a repeating line.")]
        [PropertyOrder(115)]
        [Range(0, 1000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int RejectDetectedRepeatingCandidateMaxPointOverlapPixels
        {
            // A Range of 0–1000 pixels. With the default of 10, a new line counts as repeating
            // when it lies within 10 pixels of one recorded earlier in the time window.
            get { return rejectDetectedRepeatingCandidateMaxPointOverlapPixels; }
            set { SetProperty(ref rejectDetectedRepeatingCandidateMaxPointOverlapPixels, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Reduce Airplane Trails")]
        [Description("Tick if you would like to reduce airplane trails. The application will reject detected lines if previous or subsequent images contain line which match the detected line.")]
        [PropertyOrder(120)]
        public bool RejectDetectedMultiImageTrails
        {
            // Orders 120 to 135 keep this switch together with its gap, angle and time-tolerance
            // settings.
            get { return rejectDetectedMultiImageTrails; }
            set { SetProperty(ref rejectDetectedMultiImageTrails, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Reduce Trails Max Pixel Gap")]
        [Description("The maximum distance in pixels a trail can be separated from one image to the next to still be classed as a continuous airplane trail.")]
        [PropertyOrder(125)]
        [Range(1, 1000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MultiImageTrailRejectionMaxGapPixelNumber
        {
            // The Range starts at 1, not 0, so the pixel gap allowed between images cannot be
            // configured as zero.
            get { return multiImageTrailRejectionMaxGapPixelNumber; }
            set { SetProperty(ref multiImageTrailRejectionMaxGapPixelNumber, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Reduce Trails Max Angle Change")]
        [Description("The maximum distance in degrees a trail change direction from one image to the next to still be classed as a continuous airplane trail.")]
        [PropertyOrder(130)]
        [Range(0, 90, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MultiMultiTrailRejectionMaxAngleChange
        {
            // A Range of 0–90 degrees. The default of 15 allows a trail to change direction by up
            // to 15 degrees from one image to the next.
            get { return multiMultiTrailRejectionMaxAngleChange; }
            set { SetProperty(ref multiMultiTrailRejectionMaxAngleChange, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Reduce Trails Max Time Gap [s]")]
        [Description("Sets the maximum number of seconds in between two images to count as consecutive images for detecting multi image trails. This is the time between previous image ending and next image starting. Please note that any set pause between images set above is already accounted for and should NOT be included into this figure.")]
        [PropertyOrder(135)]
        [Range(0, 60, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MultiImageTrailRejectionMaxImageTimeGapToleranceSeconds
        {
            // A Range of 0–60 seconds, added on top of any configured pause between images rather
            // than replacing it.
            get { return multiImageTrailRejectionMaxImageTimeGapToleranceSeconds; }
            set { SetProperty(ref multiImageTrailRejectionMaxImageTimeGapToleranceSeconds, value); }
        }

        /// <summary>
        /// The Range uses double bounds, 0.01 to 10, to match the double type of the property. The
        /// description suggests 0.2–2 in practice.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Line Fit Mean Error Max")]
        [Description("The maximum mean amount of pixel a detected line can vary from the calculated straight line before it gets rejected. Higher values allow more deviation from a straight line. Values usually range from 0.2 to 2.")]
        [PropertyOrder(137)]
        [Range(0.01, 10, ErrorMessage = "Value must be between {1} and {2}.")]
        public double LineFitRmse
        {
            // The getter and setter use the lineFitRmse field directly, with no fallback for zero.
            get { return lineFitRmse; }
            set { SetProperty(ref lineFitRmse, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Background Removal Scale")]
        [Description("A measure of what size objects will be retained when the image background is removed. Larger values mean that larger object on the image will be retained, smaller values mean that only very small objects will remain. Values usually range from 2 to 5.")]
        [PropertyOrder(139)]
        [Range(0, 10, ErrorMessage = "Value must be between {1} and {2}.")]
        public int BackgroundRemovalScale
        {
            // Declared as int with a Range of 0–10, so only whole-number scales can be stored.
            get { return backgroundRemovalScale; }
            set { SetProperty(ref backgroundRemovalScale, value); }
        }

        /// <summary>
        /// Browsable(false) keeps this out of the grid and EditorBrowsable(Never) hides it from
        /// code completion. The setter still works, so code and serialization can change it despite
        /// ReadOnly(true).
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool UsePreviousImageSubtraction
        {
            get { return usePreviousImageSubtraction; }
            set { SetProperty(ref usePreviousImageSubtraction, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool UseAlternativeDetectionProcess
        {
            get { return useAlternativeDetectionProcess; }
            set { SetProperty(ref useAlternativeDetectionProcess, value); }
        }

        /// <summary>
        /// This layout choice only matters when DoNotShowPreviousAndSubsequentImages is false.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Horizontal Prev/Next Image")]
        [Description("If ticked detection images will have the previous and next images appended horizontally. If unticked previous and next image will be above and below.")]
        [PropertyOrder(145)]
        public bool DetectionPreviousNextImageHorizontal
        {
            get { return detectionPreviousNextImageHorizontal; }
            set { SetProperty(ref detectionPreviousNextImageHorizontal, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Don't Include Prev/Next Image")]
        [Description("If ticked detection images will not include the previous and subsequent image.")]
        [PropertyOrder(150)]
        public bool DoNotShowPreviousAndSubsequentImages
        {
            get { return doNotShowPreviousAndSubsequentImages; }
            set { SetProperty(ref doNotShowPreviousAndSubsequentImages, value); }
        }

        /// <summary>
        /// Replacing the list goes through SetProperty. Adding, removing or editing items inside
        /// the list does not call this setter.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Text Overlays")]
        [Description("The text overlays to display on the detection images. Multiple separate text parts are possible.")]
        [PropertyOrder(155)]
        public System.Collections.Generic.List<TextOverlayEntity> DetectionImageTextOverlayEntities
        {
            get { return detectionImageTextOverlayEntities; }
            set { SetProperty(ref detectionImageTextOverlayEntities, value); }
        }
        
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string DetectionImageTextTemplate
        {
            // A hidden text template with no fallback: it returns null while it is unset.
            get { return detectionImageTextTemplate; }
            set { SetProperty(ref detectionImageTextTemplate, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int DetectionImageTextFontSize
        {
            get {
                // Zero is treated as unset and becomes 18. A negative size is returned as stored.
                if (detectionImageTextFontSize == 0) {
                    return 18;
                }
                return detectionImageTextFontSize;
            }
            set { SetProperty(ref detectionImageTextFontSize, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color DetectionImageTextColor
        {
            get {
                // Same all-zero check as DetectionMaskCircleColor: an unset color reads back as
                // white.
                if (detectionImageTextColor.A + detectionImageTextColor.R + detectionImageTextColor.G + detectionImageTextColor.B == 0)
                {
                    return Colors.White;
                }
                return detectionImageTextColor;
            }
            set { SetProperty(ref detectionImageTextColor, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Polenter.Serialization.ExcludeFromSerialization]
        public FontFamily DetectionImageTextFontFamily
        {
            // Builds a new FontFamily on every read from the stored name. A null or whitespace
            // name gives Arial.
            get { if (!string.IsNullOrWhiteSpace(detectionImageTextFontFamilyString)) {
                    return new FontFamily(detectionImageTextFontFamilyString);
                } else {
                    return new FontFamily("Arial");
                } }
            // Stores value.ToString(), which for a FontFamily gives its family name, in the same
            // string field that DetectionImageTextFontFamilyString exposes. The FontFamily
            // property is excluded from Polenter serialization, so the font persists only as that
            // string.
            set { SetProperty(ref detectionImageTextFontFamilyString, value.ToString()); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string DetectionImageTextFontFamilyString
        {
            // This string is the value that is actually persisted for the text font. Setting it
            // changes what DetectionImageTextFontFamily returns.
            get { return detectionImageTextFontFamilyString; }
            set { SetProperty(ref detectionImageTextFontFamilyString, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool DetectionImageTextFontWeightBold
        {
            get { return detectionImageTextFontWeightBold; }
            set { SetProperty(ref detectionImageTextFontWeightBold, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextAlignment DetectionImageTextAlignment
        {
            // The stored alignment is returned as is; there is no fallback.
            get { return detectionImageTextAlignment; }
            set { SetProperty(ref detectionImageTextAlignment, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int DetectionImageTextOriginX
        {
            // The text origin defaults to (50, 50) and has no Range, so any int can be stored.
            get { return detectionImageTextOriginX; }
            set { SetProperty(ref detectionImageTextOriginX, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int DetectionImageTextOriginY
        {
            get { return detectionImageTextOriginY; }
            set { SetProperty(ref detectionImageTextOriginY, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Date/Time Format String")]
        [Description("A 'Format String' determining the way the date and time information will be shown in text on the detection image e.g. dd-MM-yyyy HH:mm:ss")]
        [PropertyOrder(195)]
        public string DetectionImageDateTimeFormatString
        {
            get {
                // A null, empty or whitespace format falls back to "dd-MM-yyyy HH:mm:ss". Any
                // other string is returned without checking whether it is a valid format.
                if (string.IsNullOrWhiteSpace(detectionImageDateTimeFormatString))
                {
                    return "dd-MM-yyyy HH:mm:ss";
                }
                return detectionImageDateTimeFormatString;
                }
            set { SetProperty(ref detectionImageDateTimeFormatString, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Header height in Pixel")]
        [Description("The height of an empty header space added to the top of the image (can be used to display text above the image).")]
        [PropertyOrder(200)]
        public int DetectionImageHeaderHeightPixel{
            // This and the footer height have no Range attribute, so the grid declares no bounds
            // for them.
            get { return detectionImageHeaderHeightPixel; }
            set { SetProperty(ref detectionImageHeaderHeightPixel, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Footer height in Pixel")]
        [Description("The height of an empty footer space added to the bottom of the image (can be used to display text below the image).")]
        [PropertyOrder(205)]
        public int DetectionImageFooterHeightPixel
        {
            get { return detectionImageFooterHeightPixel; }
            set { SetProperty(ref detectionImageFooterHeightPixel, value); }
        }

        /// <summary>
        /// Order 210 places this after the header and footer settings in the Detection category.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Check Star Background")]
        [Description("If ticked the detection will check if a line feature has a background which contains stars. This option can be used to reduce false positives cause by clouds i.e. if a line feature is detected in a cloud layer it will be discarded because the background does not feature any stars. Pleae note that this option is not suitable for skies with heavy light pollution where stars cannot be detected throughout the imaging field of view.")]
        [PropertyOrder(210)]
        public bool CheckStarBackground
        {
            get { return checkStarBackground; }
            set { SetProperty(ref checkStarBackground, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Reduce detection image size")]
        [Description("If ticked the detection image will be downsampled to half the image width and height i.e. image resolution will be quarered. This can be used for higher resolution camera to reduce the processing time and memory consumption (at the cost of loss of resolution).")]
        [PropertyOrder(215)]
        public bool ReduceDetectionImageSize {
            // Per the description, halving both sides quarters the pixel count: a 4000 × 3000
            // image becomes 2000 × 1500, one quarter of the pixels.
            get { return reduceDetectionImageSize; }
            set { SetProperty(ref reduceDetectionImageSize, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Output Image Width")]
        [Description("Image width in pixel of created detection image. If set to 0 the original image width will be used, otherwise image will be scaled to this width.")]
        [PropertyOrder(220)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionImageOutputImageWidth
        {
            // Zero keeps the original width; the upper bound of 999999 is only declared through
            // Range.
            get { return detectionImageOutputImageWidth; }
            set { SetProperty(ref detectionImageOutputImageWidth, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Image Height")]
        [Description("Image height in pixel of created detection image. If set to 0 the original image height will be used, otherwise the image will be scaled to this height")]
        [PropertyOrder(225)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionImageOutputImageHeight
        {
            // Zero keeps the original height; width and height are stored separately, so setting
            // only one of them leaves the other at its own value.
            get { return detectionImageOutputImageHeight; }
            set { SetProperty(ref detectionImageOutputImageHeight, value); }
        }

        //Original Image archiving

        [Browsable(true)]
        [Category("Original Image Archiving")]
        [DisplayName("Archive Original FITS Files")]
        [Description("Tick this if you would like to keep your original FITS files. If this is un-ticked the original files WILL BE DELETED after processing is complete!")]
        [PropertyOrder(1)]
        public bool KeepOriginalFiles
        {
            // Orders 1, 3, 4 and 10 arrange the Original Image Archiving category; orders within a
            // category are independent of the Detection orders above.
            get { return keepOriginalFiles; }
            set { SetProperty(ref keepOriginalFiles, value); }
        }

        [Browsable(true)]
        [Category("Original Image Archiving")]
        [DisplayName("Create Subfolder for Days")]
        [Description("If enabled all images taken for a particular night will be stored in deparate subfolders named after the dates the images were taken.")]
        [PropertyOrder(3)]
        public bool OriginalFilesKeepFolderCreateSubfoldersForDay
        {
            // When on, images of each night go into a subfolder named after the date they were
            // taken.
            get { return originalFilesKeepFolderCreateSubfoldersForDay; }
            set { SetProperty(ref originalFilesKeepFolderCreateSubfoldersForDay, value); }
        }

        [Browsable(true)]
        [Category("Original Image Archiving")]
        [DisplayName("    Subfolder Prefix")]
        [Description("If set the created subfolder for the day will be prefixed with the set string. Only applies if 'Create Subfolder for Days' option is ticked.")]
        [PropertyOrder(4)]
        public string OriginalFilesKeepFolderSubfoldersForDayPrefix
        {
            // Only used when OriginalFilesKeepFolderCreateSubfoldersForDay is on; the getter
            // returns the stored string with no fallback.
            get { return originalFilesKeepFolderSubfoldersForDayPrefix; }
            set { SetProperty(ref originalFilesKeepFolderSubfoldersForDayPrefix, value); }
        }

        [Browsable(true)]
        [Category("Original Image Archiving")]
        [DisplayName("Allow FITS Archive Image Overwrites")]
        [Description("If ticked image files copied to FITS archive folder can overwrite existing files.")]
        [PropertyOrder(10)]
        public bool AllowOriginalFileCopyOverwrites
        {
            // The stored flag is returned as is; false is the default.
            get { return allowOriginalFileCopyOverwrites; }
            set { SetProperty(ref allowOriginalFileCopyOverwrites, value); }
        }

        // Auto Content Creation

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("Target/Save Folder")]
        [Description("The folder the video and/or star trails files should be created in. If left empty the files will be created in the same folders the images are located in.")]
        [PropertyOrder(0)]
        [EditorAttribute(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string ImageProcessingOutputVideoSaveFolder {
            // The PropertyGridFolderChooserEditor attribute gives this string a folder chooser in
            // the grid; the value is returned without any check.
            get { return imageProcessingOutputVideoSaveFolder; }
            set { SetProperty(ref imageProcessingOutputVideoSaveFolder, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("DELETE Converted Images")]
        [Description("If ticked ALL CONVERTED IMAGE FILES FOR THE NIGHT WILL BE DELETED after the video/star trail has been created i.e. ALL CONVERTED IMAGES WILL BE GONE (original images files and detection image files are unaffected).")]
        [PropertyOrder(1)]
        public bool ImageProcessingOutputDeleteImagesAfterVideoCreation
        {
            // Order 1 in Auto Content Creation. Per its description, turning this on deletes the
            // converted images for the night once the video or star trail has been created.
            get { return imageProcessingOutputDeleteImagesAfterVideoCreation; }
            set { SetProperty(ref imageProcessingOutputDeleteImagesAfterVideoCreation, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("Auto-Create Video")]
        [Description("If enabled all images taken for a particular night will be converted into a video file at the end of the acquisition session. Please note that this video auto-creation only works for 'Night Time' and 'Fixed Time' acquistion modes (and not for 'Continuous').")]
        [PropertyOrder(2)]
        public bool ImageProcessingOutputCreateVideo
        {
            // Per its description, the video is created at the end of the acquisition session and
            // only in 'Night Time' and 'Fixed Time' modes.
            get { return imageProcessingOutputCreateVideo; }
            set { SetProperty(ref imageProcessingOutputCreateVideo, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Transfer Video via FTP")]
        [Description("If ticked the created video will be transferred via FTP using the 'Processed Images FTP Settings'. Please note that depending on video creation settings video files can be large! Please ensure that the FTP timeout setting for video files is adjusted accordingly.")]
        [PropertyOrder(3)]
        public bool FtpProcessedImagesVideo
        {
            // Display name is indented under Auto-Create Video; per its description, transfer uses
            // the 'Processed Images FTP Settings'.
            get { return ftpProcessedImagesVideo; }
            set { SetProperty(ref ftpProcessedImagesVideo, value); }
        }

    }
}
