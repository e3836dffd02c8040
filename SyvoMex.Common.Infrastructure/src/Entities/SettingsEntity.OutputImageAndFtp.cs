/*
 * Holds the output image appearance, FTP and image conversion settings of SettingsEntity, grouped
 * into regions and laid out for the Xceed property grid with Category, DisplayName, Description
 * and PropertyOrder attributes. Each property wraps a private field and stores through
 * SetProperty. Visible numeric properties carry DataAnnotations Range limits that the setters do
 * not apply themselves. The FTP password is held as a pair: a plain-text property bound to a
 * password editor and excluded from serialization, and a converted property left serializable.
 * Each setter keeps the other's field in step through ValueConverters.StringConverter. Overlay
 * text getters fall back to 18, white, Arial and a default date format when their fields are
 * empty.
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
    using Polenter.Serialization;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    public partial class SettingsEntity : BindableEntityBase
    {
        #region Output Image Appearance

        /// <summary>
        /// Range(0.0, 0.99) rejects negatives and keeps the target below 1 when validated. For
        /// example, 1.0 fails with "Value must be between 0 and 0.99." The setter stores any
        /// double.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Target Day")]
        [Description("The target (between 0 and 1) the final image brightness should be stretched to during daylight hours i.e. if you find your images are too dark raise this value slightly and vice versa.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(15)]
        [Range(0.0, 0.99, ErrorMessage = "Value must be between {1} and {2}.")]
        public double AutoStretchOutputImagesTargetDay
        {
            get { return this.autoStretchOutputImagesTargetDay; }
            set
            {
                SetProperty(ref this.autoStretchOutputImagesTargetDay, value);
            }
        }

        /// <summary>
        /// A separate field with the same bounds as the day target, so the two targets are set
        /// independently; choosing between them does not happen in this class.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Target Night")]
        [Description("The target (between 0 and 1) the final image brightness should be stretched to during night time hours i.e. if you find your images are too dark raise this value slightly and vice versa.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(20)]
        [Range(0.0, 0.99, ErrorMessage = "Value must be between {1} and {2}.")]
        public double AutoStretchOutputImagesTargetNight
        {
            get { return this.autoStretchOutputImagesTargetNight; }
            set
            {
                SetProperty(ref this.autoStretchOutputImagesTargetNight, value);
            }
        }

        /// <summary>
        /// A plain flag with no range or default substitution.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Allow Negative Stretch")]
        [Description("If ticked, the auto stretch can also reduce the image brightness not just increase it. This can be used for daylight operations to keep image brightness rougly constant.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(21)]
        public bool AutoStretchAllowNegativeStretch
        {
            get { return this.autoStretchAllowNegativeStretch; }
            set
            {
                SetProperty(ref this.autoStretchAllowNegativeStretch, value);
            }
        }

        /// <summary>
        /// A plain flag; the mask itself is not held in this part of the class.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Use Act. Image Area Mask")]
        [Description("If ticked, the app will use the 'Active Image Area' mask that has been defined in the acquisition settings for the auto stretch. The stretch will then only consider the un-masked pixel to determine the correct image brightness.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(22)]
        public bool AutoStretchUseActiveImageAreaMask
        {
            get { return this.autoStretchUseActiveImageAreaMask; }
            set
            {
                SetProperty(ref this.autoStretchUseActiveImageAreaMask, value);
            }
        }

        /// <summary>
        /// Signed minutes from -180 to +180, up to three hours either side. PropertyOrder 60 lists
        /// it after the fixed stretch settings at 40 and 45, even though it is declared before
        /// them.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("Stretch Target Trans. Sunrise/Sunset Offset")]
        [Description("The point in time relative to sunset or sunrise where the app will transition from the day stretch target to the night target and vice versa (or in the case of a fixed stretch from 'no stretch' to the fixed stretch). A value of 0 will switch at exactly sunrise and sunset. A negative value will switch by the set amount of minutes after sunset and before sunrise (towards the dark period). A positive value will switch by the set amount of minutes after sunrise and before sunset.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(60)]
        [Range(-180, +180, ErrorMessage = "Must be between {1} and {2}.")]
        public int StretchTargetTransitionOffsetMinutes
        {
            get { return this.stretchTargetTransitionOffsetMinutes; }
            set
            {
                SetProperty(ref this.stretchTargetTransitionOffsetMinutes, value);
            }
        }

        /// <summary>
        /// Limited to 0 through 180 minutes when validated, so a negative period fails. 0 is inside
        /// the range.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("Stretch Target Trans. Time Period")]
        [Description("The time period over which the stretch target transition should be completed. The value will be reduced or increased in steps to reach the new target in the set period of minutes centered around the transition time set in the previous setting. For example if the 'Auto Stretch Target Transition Sunrise/Sunset Offset' settings is set to -30 and this setting is set to 20 then the transition will center around 30 minutes after sunset and start 10 minutes before that time and finish 10 minutes after. A value of 0 will switch the target instantly from day to night and vice versa without a transition.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(65)]
        [Range(0, +180, ErrorMessage = "Must be between {1} and {2}.")]
        public int StretchTargetTransitionPeriodMinutes
        {
            get { return this.stretchTargetTransitionPeriodMinutes; }
            set
            {
                SetProperty(ref this.stretchTargetTransitionPeriodMinutes, value);
            }
        }

        /// <summary>
        /// Order 35 places it between the mask option at 22 and the fixed blackpoint at 40. The
        /// Range admits every integer from 0 to 100, and the setter does not clamp.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Max Stretch %")]
        [Description("The maximum amount in percent the app can stretch an image. Values must be between 0 and 100.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(35)]
        [Range(0, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int AutoStretchMaxPercent
        {
            get { return this.autoStretchMaxPercent; }
            set
            {
                SetProperty(ref this.autoStretchMaxPercent, value);
            }
        }

        /// <summary>
        /// An int percentage from 0 to 100 when validated. For example, 5 is kept while 101 fails
        /// the range check.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Tolearance %")]
        [Description("The allowed tolerance when deciding if the stretch target has been reached or not. If the calculated stretch is within this percentage of the stretch target then the calculated stretch parameters will not change. Settings this correctly is important to avoid a flickering effect in the created videos where different stretch parameters will lead to different background brightness.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(36)]
        [Range(0, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int AutoStretchTolerancePercent
        {
            get { return this.autoStretchTolerancePercent; }
            set
            {
                SetProperty(ref this.autoStretchTolerancePercent, value);
            }
        }

        /// <summary>
        /// Nullable, and RangeAttribute treats null as valid, so leaving it unset passes. The
        /// minimum is 0.001, so 0 and 0.0005 fail, while 1.0 is the largest accepted value.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Auto Stretch Max Midpoint Change")]
        [Description("The maximum amount the stretch midpoint value can change in one stretch. In most cases you can leave this at 1 (any change is permitted). Values range from 0.001 to 1.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(37)]
        [Range(0.001, 1.0, ErrorMessage = "Value must be between {1} and {2}.")]
        public double? AutoStretchMaxMidpointChange
        {
            get { return this.autoStretchMaxMidpointChange; }
            set
            {
                SetProperty(ref this.autoStretchMaxMidpointChange, value);
            }
        }

        /// <summary>
        /// A normalised value where 0 is black and 1 is white. Validation rejects anything outside
        /// 0 to 1, such as 1.2.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Fixed Blackpoint Adjustment")]
        [Description("Sets the fixed blackpoint to apply to converted images. Blackpoint must be set as a 'normalised' value i.e. 0 equates to Black, 1 equates to White and values must be between 0 and 1.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(40)]
        [Range(0, 1, ErrorMessage = "Value must be between {1} and {2}.")]
        public double ImageProcessingFixedClipSettingBlackPointAdjustment
        {
            get { return this.imageProcessingFixedClipSettingBlackPointAdjustment; }
            set
            {
                SetProperty(ref this.imageProcessingFixedClipSettingBlackPointAdjustment, value);
            }
        }

        /// <summary>
        /// Also normalised from 0 to 1. The description treats 0.5 as no stretch, with lower values
        /// brightening.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("    Fixed Midpoint Stretch Adjustment")]
        [Description("Sets the fixed midpoint value to use when 'histogram stretching' images. Midpoint must be set as a 'normalised' value where 0.5 equates to 'no stretch' and values below 0.5 will increase image brightness. Values must be between 0 and 1.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(45)]
        [Range(0, 1, ErrorMessage = "Value must be between {1} and {2}.")]
        public double ImageProcessingFixedClipSettingMidPointAdjustment
        {
            get { return this.imageProcessingFixedClipSettingMidPointAdjustment; }
            set
            {
                SetProperty(ref this.imageProcessingFixedClipSettingMidPointAdjustment, value);
            }
        }

        /// <summary>
        /// A signed double from -100 to 100, so fractional changes such as 12.5 are accepted.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("Output Image Saturation Change")]
        [Description("Changes the output image saturation level.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(100)]
        [Range(-100, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public double OutputImageSaturationChange
        {
            get { return this.outputImageSaturationChange; }
            set
            {
                SetProperty(ref this.outputImageSaturationChange, value);
            }
        }

        /// <summary>
        /// The range check admits every integer from 8 to 16, including 9 or 11, not only the even
        /// values the description lists.
        /// </summary>
        [Browsable(true)]
        [Category("Output Image Appearance")]
        [DisplayName("Output Image Creation Histogram Bits per Pixel")]
        [Description("The resolution of the histograms used to generate the output image. Default is 8 but can be increase to 10, 12, 14 or 16.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(105)]
        [Range(8, 16, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImagePostProcessingHistogramBitsPerPixel
        {
            get { return this.imagePostProcessingHistogramBitsPerPixel; }
            set
            {
                SetProperty(ref this.imagePostProcessingHistogramBitsPerPixel, value);
            }
        }

        /// <summary>
        /// Hidden from the grid and IntelliSense in the same way as the hidden latest-image
        /// settings.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool AutoLevelOutputImages
        {
            get { return this.autoLevelOutputImages; }
            set
            {
                SetProperty(ref this.autoLevelOutputImages, value);
            }
        }

        #endregion Output Image Appearance

        #region FTP Settings

        /// <summary>
        /// Stored as typed; the setter does not trim trailing slashes.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("FTP Server")]
        [Description("The FTP server to used for processed images (from detection) and auto-created videos. No trailing slashes.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(10)]
        public string ProcessedImagesFtpServer
        {
            get { return this.processedImagesFtpServer; }
            set
            {
                SetProperty(ref this.processedImagesFtpServer, value);
            }
        }

        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    Use SFTP")]
        [Description("Tick if 'Secure File Transfer Protocol' should be used.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(11)]
        public bool ProcessedImagesUseSftpTransfer
        {
            get { return this.processedImagesUseSftpTransfer; }
            set
            {
                SetProperty(ref this.processedImagesUseSftpTransfer, value);
            }
        }

        /// <summary>
        /// Null means no port is set, which is distinct from an explicit port number.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    FTP/SFTP Port")]
        [Description("The port to use for FTP/SFTP transfers. If not set, 21 will be used for FTP transfers and 22 for SFTP transfers.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(12)]
        public int? ProcessedImagesFtpPort
        {
            get { return this.processedImagesFtpPort; }
            set
            {
                SetProperty(ref this.processedImagesFtpPort, value);
            }
        }

        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    FTP Directory")]
        [Description("The FTP transfer directory i.e. the directory on the FTP server where the files should be transferred to. Leave blank to transfer to the root directory.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(13)]
        public string ProcessedImagesFtpDirectory
        {
            get { return this.processedImagesFtpDirectory; }
            set
            {
                SetProperty(ref this.processedImagesFtpDirectory, value);
            }
        }

        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    FTP User Name")]
        [Description("The FTP transfer user name to use when authenticating with the ftp server.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(14)]
        public string ProcessedImagesFtpUserName
        {
            get { return this.processedImagesFtpUserName; }
            set
            {
                SetProperty(ref this.processedImagesFtpUserName, value);
            }
        }

        /// <summary>
        /// A separate hidden field. Neither password setter below reads or writes it.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImagesFtpPassword
        {
            get { return this.processedImagesFtpPassword; }
            set
            {
                SetProperty(ref this.processedImagesFtpPassword, value);
            }
        }

        /// <summary>
        /// Edited through the PasswordEditor from PropertyGridCustomEditors and excluded from
        /// serialization. The typed text therefore stays in memory, while ProcessedImagesFtpAccess
        /// holds the converted form.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    FTP Password")]
        [Description("The FTP transfer password to use when authenticating with the ftp server.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(15)]
        [ExcludeFromSerialization]
        [Editor(typeof(PropertyGridCustomEditors.PasswordEditor), typeof(PropertyGridCustomEditors.PasswordEditor))]
        public string ProcessedImagesFtpAccessPlain
        {
            get { return this.processedImagesFtpAccessPlain; }
            set
            {
                // Converts before storing, so ProcessedImagesFtpAccess immediately returns the
                // converted form of the same text. That backing field is assigned directly rather
                // than through SetProperty.
                processedImagesFtpAccess = ValueConverters.StringConverter.Convert(value);
                SetProperty(ref this.processedImagesFtpAccessPlain, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImagesFtpAccess
        {
            get
            {
                return this.processedImagesFtpAccess;
            }
            set
            {
                // Sets the converted field first, then assigns the plain property. That property's
                // setter converts the recovered text again and overwrites processedImagesFtpAccess
                // with the result, so the stored value ends as Convert(ConvertBack(value)).
                // Assigning this property, as happens when settings are loaded, is also what
                // refills the plain field, which is not serialized itself.
                processedImagesFtpAccess = value;
                ProcessedImagesFtpAccessPlain = ValueConverters.StringConverter.ConvertBack(value);
            }
        }

        /// <summary>
        /// From 5 to 1800 seconds when validated, that is, 5 seconds to 30 minutes.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    Image FTP Timeout [s]")]
        [Description("The timeout setting in seconds to use when transferring the images to the ftp server.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(16)]
        [Range(5, 1800, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessedImagesFtpTimeOutSeconds
        {
            get { return this.processedImagesFtpTimeOutSeconds; }
            set
            {
                SetProperty(ref this.processedImagesFtpTimeOutSeconds, value);
            }
        }

        /// <summary>
        /// Same 5 to 1800 second bound as the image timeout, but a separate field, so video uploads
        /// can be given a longer limit.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    Video FTP Timeout [s]")]
        [Description("The timeout setting in seconds to use when transferring the video files to the ftp server. Ensure that this value is large enough to allow transfer of file size.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(17)]
        [Range(5, 1800, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessedImagesVideoFtpTimeOutSeconds
        {
            get { return this.processedImagesVideoFtpTimeOutSeconds; }
            set
            {
                SetProperty(ref this.processedImagesVideoFtpTimeOutSeconds, value);
            }
        }

        /// <summary>
        /// The setter stores the flag as given.
        /// </summary>
        [Browsable(true)]
        [Category("FTP Settings")]
        [DisplayName("    FTP: Do not delete existing file")]
        [Description("When a file is uploaded and this box is UN-ticked, the app will try to delete any existing file of that same name on the ftp server. If the box is ticked then the app will not delete any existing file of the same name on the ftp server and the app will attempt to just replace the file. This does not work with all ftp servers so it's best to leave un-ticked unless there are issues.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(18)]
        public bool ProcessedImagesFtpDoNoteDeleteFileBeforeRename
        {
            get { return this.processedImagesFtpDoNoteDeleteFileBeforeRename; }
            set
            {
                SetProperty(ref this.processedImagesFtpDoNoteDeleteFileBeforeRename, value);
            }
        }

        #endregion FTP Settings

        #region Image Conversions

        /// <summary>
        /// Order 1 puts this flag first in the Image Conversions category.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Run Image Conversions")]
        [Description("If this is enabled the acquired images will be enhanced (clip/stretch), converted to either png or jpg format and saved. Processing is required to create movie files.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public bool RunProcessing
        {
            get { return this.runProcessing; }
            set
            {
                SetProperty(ref this.runProcessing, value);
            }
        }

        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Create Subfolder for Night")]
        [Description("If ticked a subfolder will be created for each imaging night.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(3)]
        public bool ImageProcessingOutputCreateFolderForDay
        {
            get { return this.imageProcessingOutputCreateFolderForDay; }
            set
            {
                SetProperty(ref this.imageProcessingOutputCreateFolderForDay, value);
            }
        }

        /// <summary>
        /// Any string is accepted, including null or whitespace; the setter does not validate it.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("    'Subfolder for Night' Prefix")]
        [Description("If set the created subfolder for the night will be prefixed with the set string. Only applies if 'Create Subfolder for Night' option is ticked.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(4)]
        public string ImageProcessingOutputFolderForDayPrefix
        {
            get { return this.imageProcessingOutputFolderForDayPrefix; }
            set
            {
                SetProperty(ref this.imageProcessingOutputFolderForDayPrefix, value);
            }
        }

        /// <summary>
        /// Stored as the enum value; an undefined numeric value of ImageOutputFormat would be kept
        /// as well.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Image Conversion Output Format")]
        [Description("The format converted images should be created as.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(5)]
        public ImageOutputFormat ImageProcessingOutputFormat
        {
            get { return this.imageProcessingOutputFormat; }
            set
            {
                SetProperty(ref this.imageProcessingOutputFormat, value);
            }
        }

        /// <summary>
        /// A range of 1 to 100, unlike the hidden LatestImageJpgQuality, which has no declared
        /// bound.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("    JPG Output Quality")]
        [Description("The JPG output quality to used when converting images. Range is 1 to 100. Will only be used if output format is set to JPG.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(6)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingJpgOutputQuality
        {
            get { return this.imageProcessingJpgOutputQuality; }
            set
            {
                SetProperty(ref this.imageProcessingJpgOutputQuality, value);
            }
        }

        /// <summary>
        /// Hidden and without a fallback, so it can return null or empty.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImageTextTemplate
        {
            get { return this.processedImageTextTemplate; }
            set
            {
                SetProperty(ref this.processedImageTextTemplate, value);
            }
        }

        /// <summary>
        /// The grid edits this list, but the setter only runs when the whole list reference is
        /// replaced.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Text Overlays")]
        [Description("The text overlays to display on the converted images. Multiple separate text parts are possible.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(7)]
        public List<TextOverlayEntity> ProcessedImageTextOverlayEntities
        {
            get { return this.processedImageTextOverlayEntities; }
            set
            {
                SetProperty(ref this.processedImageTextOverlayEntities, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextFontSize
        {
            get
            {
                // An unset 0 reads as 18, and any non-zero value passes through; this mirrors the
                // latest-image text sizes.
                if (this.processedImageTextFontSize == 0)
                {
                    return 18;
                }
                else
                {
                    return this.processedImageTextFontSize;
                }
            }
            set
            {
                SetProperty(ref this.processedImageTextFontSize, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public System.Windows.Media.Color ProcessedImageTextColor
        {
            get
            {
                // The sum of four byte channels is 0 only for default(Color), transparent black,
                // which reads as white. Any color with a non-zero channel is returned unchanged.
                if ((this.processedImageTextColor.A + this.processedImageTextColor.R + this.processedImageTextColor.G + this.processedImageTextColor.B) == 0)
                {
                    return System.Windows.Media.Colors.White;
                }
                else
                {
                    return this.processedImageTextColor;
                }
            }
            set
            {
                SetProperty(ref this.processedImageTextColor, value);
            }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public System.Windows.Media.FontFamily ProcessedImageTextFontFamily
        {
            get
            {
                // A new FontFamily is built on each read. A blank string falls back to Arial.
                if (!String.IsNullOrWhiteSpace(this.processedImageTextFontFamilyString))
                {
                    return new System.Windows.Media.FontFamily(this.processedImageTextFontFamilyString);
                }
                else
                {
                    return new System.Windows.Media.FontFamily("Arial");
                }
            }
            set
            {
                // Writes the ToString text into the field ProcessedImageTextFontFamilyString
                // returns, so both properties reflect one value.
                SetProperty(ref this.processedImageTextFontFamilyString, value.ToString());
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImageTextFontFamilyString
        {
            get
            {
                // Raw field, so it can be null where ProcessedImageTextFontFamily gives Arial.
                return this.processedImageTextFontFamilyString;
            }
            set
            {
                SetProperty(ref this.processedImageTextFontFamilyString, value);
            }
        }

        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Date/Time Format String")]
        [Description("A 'Format String' determining the way the date and time information will be shown in text on the converted image e.g. dd-MM-yyyy HH:mm:ss")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(8)]
        public string ProcessedImageDateTimeFormatString
        {
            get
            {
                // A visible counterpart of LatestImageDateTimeFormatString with its own field and
                // the same fallback for null, empty or whitespace. Custom text is returned without
                // checking.
                if (String.IsNullOrWhiteSpace(this.processedImageDateTimeFormatString))
                {
                    return "dd-MM-yyyy HH:mm:ss";
                }
                else
                {
                    return this.processedImageDateTimeFormatString;
                }
            }
            set
            {
                SetProperty(ref this.processedImageDateTimeFormatString, value);
            }
        }

        #endregion Image Conversions
    }
}
