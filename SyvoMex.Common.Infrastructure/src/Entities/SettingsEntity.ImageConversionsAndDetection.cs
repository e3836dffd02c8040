/*
 * Holds the image-conversion and line-detection settings of SettingsEntity as properties that each
 * read and write one backing field through SetProperty from BindableEntityBase. Properties marked
 * Browsable(true) carry Category, DisplayName, Description and PropertyOrder attributes so a
 * property grid can group, label and order them, and several also carry DataAnnotations Range
 * limits. The remaining properties are hidden from the grid and from IntelliSense but stay
 * publicly settable. A few getters return a default when the stored value is zero, all-zero color
 * or blank text. The second text's font family is exposed twice over one string field, and only
 * the string form takes part in Polenter serialization.
 */
using Polenter.Serialization;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{

    public partial class SettingsEntity : BindableEntityBase
    {

        /// <summary>
        /// Hidden settings like this one have no Category or DisplayName and are marked
        /// Browsable(false), so the grid never lists them. ReadOnly(true) is only metadata for
        /// designers and does not stop code from calling the setter.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ProcessedImageTextFontWeightBold
        {
            get { return this.processedImageTextFontWeightBold; }
            // The backing field is passed by ref so SetProperty can assign it in place. Every
            // setter in this class follows the same pattern.
            set { this.SetProperty(ref processedImageTextFontWeightBold, value); }
        }

        /// <summary>
        /// An unassigned field reads as TextAlignment.Left, the enum's zero value, because this
        /// getter applies no default.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextAlignment ProcessedImageTextAlignment
        {
            get { return this.processedImageTextAlignment; }
            set { this.SetProperty(ref processedImageTextAlignment, value); }
        }

        /// <summary>
        /// Unlike the font size getter further down, the origin getters return zero as stored, so
        /// 0,0 is a position the caller can actually use.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextOriginX
        {
            get { return this.processedImageTextOriginX; }
            set { this.SetProperty(ref processedImageTextOriginX, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextOriginY
        {
            get { return this.processedImageTextOriginY; }
            set { this.SetProperty(ref processedImageTextOriginY, value); }
        }

        /// <summary>
        /// The template text is returned exactly as stored and can be null when it was never
        /// assigned.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImageTextTwoTemplate
        {
            get { return this.processedImageTextTwoTemplate; }
            set { this.SetProperty(ref processedImageTextTwoTemplate, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextTwoFontSize
        {
            get
            {
                // Zero is treated as "not set". For example, a stored 0 reads as 18, while a
                // stored 24 reads as 24. Negative values are not caught here and pass straight
                // through.
                if (this.processedImageTextTwoFontSize == 0)
                    return 18;

                return processedImageTextTwoFontSize;
            }
            // The setter stores the raw value, including 0, so assigning 0 still makes the getter
            // report 18 afterwards.
            set { this.SetProperty(ref processedImageTextTwoFontSize, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color ProcessedImageTextTwoColor
        {
            get
            {
                // Each channel is a byte from 0 to 255, and the sum is computed as an int, so it
                // is zero only when A, R, G and B are all zero, which is the default Color value.
                // Opaque black (A=255, R=G=B=0) sums to 255 and is returned unchanged, not
                // replaced by White.
                if ((this.processedImageTextTwoColor.A + this.processedImageTextTwoColor.R + this.processedImageTextTwoColor.G + this.processedImageTextTwoColor.B) == 0)
                    return Colors.White;

                return processedImageTextTwoColor;
            }
            // Assigning a color whose four channels are all zero does store it, but the getter
            // keeps reporting White.
            set { this.SetProperty(ref processedImageTextTwoColor, value); }
        }

        /// <summary>
        /// Polenter skips this property, so the family name is persisted only through
        /// ProcessedImageTextTwoFontFamilyString, which shares the same backing field.
        /// </summary>
        [Polenter.Serialization.ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public FontFamily ProcessedImageTextTwoFontFamily
        {
            get
            {
                // Null, empty and whitespace-only names all fall back to Arial. For example, a
                // stored "   " yields an Arial FontFamily.
                if (!string.IsNullOrWhiteSpace(this.processedImageTextTwoFontFamilyString))
                    return new FontFamily(this.processedImageTextTwoFontFamilyString);

                return new FontFamily("Arial");
            }
            // The setter calls ToString on the assigned value, so it needs a non-null FontFamily.
            // The resulting string lands in the field read by
            // ProcessedImageTextTwoFontFamilyString.
            set { this.SetProperty(ref processedImageTextTwoFontFamilyString, value.ToString()); }
        }

        /// <summary>
        /// The string property is the raw, serializable form of the family name. It returns null or
        /// blank text as stored, whereas the FontFamily getter replaces those with Arial.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ProcessedImageTextTwoFontFamilyString
        {
            get { return this.processedImageTextTwoFontFamilyString; }
            set { this.SetProperty(ref processedImageTextTwoFontFamilyString, value); }
        }

        /// <summary>
        /// The bold flag has no default substitution, so an unassigned value reads as false.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ProcessedImageTextTwoFontWeightBold
        {
            get { return this.processedImageTextTwoFontWeightBold; }
            set { this.SetProperty(ref processedImageTextTwoFontWeightBold, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextAlignment ProcessedImageTextTwoAlignment
        {
            get { return this.processedImageTextTwoAlignment; }
            set { this.SetProperty(ref processedImageTextTwoAlignment, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextTwoOriginX
        {
            get { return this.processedImageTextTwoOriginX; }
            set { this.SetProperty(ref processedImageTextTwoOriginX, value); }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ProcessedImageTextTwoOriginY
        {
            get { return this.processedImageTextTwoOriginY; }
            set { this.SetProperty(ref processedImageTextTwoOriginY, value); }
        }

        /// <summary>
        /// The evenness rule is stated only in the Description. Neither this setter nor any Range
        /// attribute checks it, so odd or negative heights are stored as given.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Header height in Pixel")]
        [Description("Th height of an empty header space added to the top of the image (can be used to display text above the image). This MUST be an even number.")]
        [PropertyOrder(24)]
        public int ProcessedImageHeaderHeightPixel
        {
            get { return this.processedImageHeaderHeightPixel; }
            set { this.SetProperty(ref processedImageHeaderHeightPixel, value); }
        }

        /// <summary>
        /// PropertyOrder 25 places the footer height directly after the header height (24) in the
        /// Image Conversions category.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Footer height in Pixel")]
        [Description("Th height of an empty footer space added to the bottom of the image (can be used to display text below the image). This MUST be an even number.")]
        [PropertyOrder(25)]
        public int ProcessedImageFooterHeightPixel
        {
            get { return this.processedImageFooterHeightPixel; }
            set { this.SetProperty(ref processedImageFooterHeightPixel, value); }
        }

        /// <summary>
        /// This marker toggle is hidden from the grid, while the center, zenith and telescope
        /// marker toggles below are visible.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ProcessedImageShowCardinalMarkers
        {
            get { return this.processedImageShowCardinalMarkers; }
            set { this.SetProperty(ref processedImageShowCardinalMarkers, value); }
        }

        /// <summary>
        /// The Range attribute is only evaluated when a DataAnnotations validator runs. The setter
        /// itself stores any int, so the documented meaning of 0 and the evenness rule depend on
        /// the code that reads the value. For example, 0 passes the range check and -1 fails it.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Output Image Width")]
        [Description("Image width in pixel of created image. If set to 0 the original image width will be used, otherwise image will be scaled to this width. This MUST be an even number.")]
        [PropertyOrder(28)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessedImageOutputImageWidth
        {
            get { return this.processedImageOutputImageWidth; }
            set { this.SetProperty(ref processedImageOutputImageWidth, value); }
        }

        /// <summary>
        /// This uses the same limits and the same meaning of 0 as the width setting above. The
        /// width and height are stored independently, so setting only one leaves the other at
        /// whatever it holds.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Output Image Height")]
        [Description("Image height in pixel of created image. If set to 0 the original image height will be used, otherwise the image will be scaled to this height. This MUST be an even number.")]
        [PropertyOrder(29)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessedImageOutputImageHeight
        {
            get { return this.processedImageOutputImageHeight; }
            set { this.SetProperty(ref processedImageOutputImageHeight, value); }
        }

        /// <summary>
        /// The path is stored verbatim, and nothing here checks that the file exists or that the
        /// value is non-empty.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Overlay File")]
        [Description("The file name (including full path and extensio)n of the overlay file to use for processed images.")]
        [PropertyOrder(30)]
        public string ProcessedImageOverlayImageFilePath
        {
            get { return this.processedImageOverlayImageFilePath; }
            set { this.SetProperty(ref processedImageOverlayImageFilePath, value); }
        }

        /// <summary>
        /// The four overlay and marker toggles use PropertyOrder 31 to 34, so they are listed
        /// together after the overlay file path (30).
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Add Star Overlay")]
        [Description("When ticked stars contained in the star catalog file will be highlighted in the image.")]
        [PropertyOrder(31)]
        public bool ProcessedImageOverlayStars
        {
            get { return this.processedImageOverlayStars; }
            set { this.SetProperty(ref processedImageOverlayStars, value); }
        }

        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Show Image Center")]
        [Description("When ticked the image center (i.e. Width/2 and Height/2) will be marked on the image.")]
        [PropertyOrder(32)]
        public bool ProcessedImageShowImageCenter
        {
            get { return this.processedImageShowImageCenter; }
            set { this.SetProperty(ref processedImageShowImageCenter, value); }
        }

        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Show Zenith Marker")]
        [Description("When ticked the image Zenith will be marked on the image.")]
        [PropertyOrder(33)]
        public bool ProcessedImageShowZenith
        {
            get { return this.processedImageShowZenith; }
            set { this.SetProperty(ref processedImageShowZenith, value); }
        }

        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Show Telescope Marker")]
        [Description("When ticked the Telescope Marker will be shown on the image. Must be setup in star overlay settings.")]
        [PropertyOrder(34)]
        public bool ProcessedImageShowTelescopeMarker
        {
            get { return this.processedImageShowTelescopeMarker; }
            set { this.SetProperty(ref processedImageShowTelescopeMarker, value); }
        }

        /// <summary>
        /// PropertyOrder 40 only has to be larger than 34 to sort last in Image Conversions,
        /// because the order values do not need to be consecutive.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Allow Image Conversion Overwrites")]
        [Description("If ticked created converted image files can overwrite existing files.")]
        [PropertyOrder(40)]
        public bool AllowProcessedFileCreateOverwrites
        {
            get { return this.allowProcessedFileCreateOverwrites; }
            set { this.SetProperty(ref allowProcessedFileCreateOverwrites, value); }
        }

        /// <summary>
        /// PropertyOrder 1 is the lowest value in the Detection category, so this switch is listed
        /// first there, ahead of the options it governs.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Run Line Detection")]
        [Description("Tick if you would like to run the line detection mechanism to detect possible Meteors. Please note that this is computationally expensive i.e. expect high CPU loads! To run the detection on one image can take 10 to 20 seconds.")]
        [PropertyOrder(1)]
        public bool RunDetection
        {
            get { return this.runDetection; }
            set { this.SetProperty(ref runDetection, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Create Subfolder for Night")]
        [Description("If ticked a subfolder will be created for detections from each imaging night.")]
        [PropertyOrder(10)]
        public bool DetectionOutputCreateFolderForDay
        {
            get { return this.detectionOutputCreateFolderForDay; }
            set { this.SetProperty(ref detectionOutputCreateFolderForDay, value); }
        }

        /// <summary>
        /// The leading spaces in the DisplayName indent the label in the grid so it appears beneath
        /// its parent option. The prefix string is stored as given and can be null or empty.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    'Subfolder for Night' Prefix")]
        [Description("If set the created subfolder for the night will be prefixed with the set string. Only applies if 'Create Subfolder for Night' option is ticked.")]
        [PropertyOrder(15)]
        public string DetectionOutputFolderForDayPrefix
        {
            get { return this.detectionOutputFolderForDayPrefix; }
            set { this.SetProperty(ref detectionOutputFolderForDayPrefix, value); }
        }

        /// <summary>
        /// The chosen format decides whether DetectionImageJpgOutputQuality matters, so the two
        /// properties are kept next to each other with orders 17 and 18.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Image Output Format")]
        [Description("The format detection images should be created as.")]
        [PropertyOrder(17)]
        public ImageOutputFormat DetectionImageOutputFormat
        {
            get { return this.detectionImageOutputFormat; }
            set { this.SetProperty(ref detectionImageOutputFormat, value); }
        }

        /// <summary>
        /// Valid values run from 1 to 100 inclusive. An unassigned field holds 0, which lies
        /// outside this range and would fail validation if it were checked.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    JPG Output Quality")]
        [Description("The JPG output quality to used when creating detection images. Range is 1 to 100. Will only be used if output format is set to JPG.")]
        [PropertyOrder(18)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionImageJpgOutputQuality
        {
            get { return this.detectionImageJpgOutputQuality; }
            set { this.SetProperty(ref detectionImageJpgOutputQuality, value); }
        }

        /// <summary>
        /// This switch decides whether the two offset settings that follow take effect, according
        /// to their descriptions.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Prevent Meteor Detection During Daylight")]
        [Description("If ticked meteor detection will only run during nightime (+- offsets set below).")]
        [PropertyOrder(20)]
        public bool PreventMeteorDetectionForDaytimeImages
        {
            get { return this.preventMeteorDetectionForDaytimeImages; }
            set { this.SetProperty(ref preventMeteorDetectionForDaytimeImages, value); }
        }

        /// <summary>
        /// The value is a signed number of minutes. For example, -30 means 30 minutes before
        /// sunrise and 15 means 15 minutes after. There is no Range attribute, so any int is
        /// accepted.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Meteor Detection Sunrise Offset")]
        [Description("The number of minutes before (negative values) or after (positive values) sunrise where the meteor detection will be stopped.")]
        [PropertyOrder(25)]
        public int MeteorDetectionSunriseOffsetMinutes
        {
            get { return this.meteorDetectionSunriseOffsetMinutes; }
            set { this.SetProperty(ref meteorDetectionSunriseOffsetMinutes, value); }
        }

        /// <summary>
        /// This uses the same sign convention as the sunrise offset. For example, 45 means
        /// detection starts 45 minutes after sunset.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Meteor Detection Sunset Offset")]
        [Description("The number of minutes before (negative values) or after (positive values) sunset where the meteor detection will be started.")]
        [PropertyOrder(30)]
        public int MeteorDetectionSunsetOffsetMinutes
        {
            get { return this.meteorDetectionSunsetOffsetMinutes; }
            set { this.SetProperty(ref meteorDetectionSunsetOffsetMinutes, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Play Detection Sound Alert")]
        [Description("If ticked a short sound will be played if the software detects a line feature. Please note that this alert can be much delayed because of the need to finish exposures and processing.")]
        [PropertyOrder(35)]
        public bool PlaySoundWhenLineFeatureIsDetected
        {
            get { return this.playSoundWhenLineFeatureIsDetected; }
            set { this.SetProperty(ref playSoundWhenLineFeatureIsDetected, value); }
        }

        /// <summary>
        /// The file path is stored as given. A null or empty value is the case the Description ties
        /// to the generic system sound.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Sound Alert To Play")]
        [Description("The sound file to play when 'Play Detection Sound Alert' is enabled. If left empty a generic system sound will be played.")]
        [PropertyOrder(40)]
        public string SoundFileToPlay
        {
            get { return this.soundFileToPlay; }
            set { this.SetProperty(ref soundFileToPlay, value); }
        }

        /// <summary>
        /// Only the flag lives here. The FTP connection details are separate settings that must
        /// also be filled in, according to the Description.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("FTP Detection Images")]
        [Description("Tick if you would like to transfer the created detection images via FTP (not the original FITS images). If ticked the Image Processing FTP Details must also be set.")]
        [PropertyOrder(45)]
        public bool FtpDetectionImages
        {
            get { return this.ftpDetectionImages; }
            set { this.SetProperty(ref ftpDetectionImages, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Copy Original Files")]
        [Description("Tick if you would like to copy the original FITS files to the detection output folder if a line has been detected within that image.")]
        [PropertyOrder(50)]
        public bool CopyOriginalToDetectionFolder
        {
            get { return this.copyOriginalToDetectionFolder; }
            set { this.SetProperty(ref copyOriginalToDetectionFolder, value); }
        }

        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Draw Detection Circle")]
        [Description("If ticked an indicator circle will be drawn around a detected line.")]
        [PropertyOrder(55)]
        public bool DrawDetectionCircle
        {
            get { return this.drawDetectionCircle; }
            set { this.SetProperty(ref drawDetectionCircle, value); }
        }

        /// <summary>
        /// The leading spaces in the DisplayName indent this entry beneath Draw Detection Circle.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Detection Circle Color")]
        [Description("The Detection Circle Color.")]
        [PropertyOrder(60)]
        public Color DetectionCircleColor
        {
            get
            {
                // This uses the same rule as ProcessedImageTextTwoColor: the sum of the four
                // channel bytes is zero only for all-zero ARGB, and in that case White is
                // returned. Opaque black keeps its value.
                if ((this.detectionCircleColor.A + this.detectionCircleColor.R + this.detectionCircleColor.G + this.detectionCircleColor.B) == 0)
                    return Colors.White;

                return detectionCircleColor;
            }
            set { this.SetProperty(ref detectionCircleColor, value); }
        }

        /// <summary>
        /// Valid values run from 1 to 20 inclusive, where a lower value means more aggressive
        /// detection. For example, 8 passes validation, while 0 (the unassigned value) and 21 fail
        /// it.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Agressiveness")]
        [Description("A value corresponding to how aggressively the application will look for line features i.e. at what light level. The value must be between 1 and 20 where 1 is most aggressive. A lower value will find fainter line features at the expense of processing time and an increase in 'false positives'. A good value is 8.")]
        [PropertyOrder(65)]
        [Range(1, 20, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionAgressiveness
        {
            get { return this.detectionAgressiveness; }
            set { this.SetProperty(ref detectionAgressiveness, value); }
        }

        /// <summary>
        /// Valid values run from 10 to 5000 pixels inclusive. For example, 20 passes validation and
        /// 5 fails it, even though the setter would store both.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Min Length [px]")]
        [Description("The minimum length (in pixel) a detected line feature must reached to be reported. A low number will lead to increased false positives and processing time. A value of 20 pixel or more is recommended.")]
        [PropertyOrder(70)]
        [Range(10, 5000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionMinimumLineLength
        {
            get { return this.detectionMinimumLineLength; }
            set { this.SetProperty(ref detectionMinimumLineLength, value); }
        }

        /// <summary>
        /// Unlike most ranges here, this one starts at 0, so "no breaks allowed" is a valid
        /// setting. Values up to 100 pass validation.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Max Line Break Occurance")]
        [Description("The number of times a detected line feature can be broken by a dimmer pixel value before the feature is rejected. Increasing this number should yield fainter line features but will significantly increase the number of 'false positives'. A range of 0 to 3 is recommended.")]
        [PropertyOrder(75)]
        [Range(0, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionAllowedLineBreakOccurances
        {
            get { return this.detectionAllowedLineBreakOccurances; }
            set { this.SetProperty(ref detectionAllowedLineBreakOccurances, value); }
        }

        /// <summary>
        /// The circle's centre is given by the two properties below. This file has no radius
        /// property.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Apply Circular Mask")]
        [Description("If ticked only the part of the image inside the given circle will be looked at for line detection. This is useful if you have terrestrial light sources and features showing on your images which are picked up as lines.")]
        [PropertyOrder(80)]
        public bool DetectionApplyCircularMask
        {
            get { return this.detectionApplyCircularMask; }
            set { this.SetProperty(ref detectionApplyCircularMask, value); }
        }

        /// <summary>
        /// The centre coordinates are in image pixels and are valid from 1 to 10000. An unassigned
        /// coordinate is 0, which lies outside the range, so the centre should be set whenever the
        /// mask is enabled.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Circular Mask Centre X")]
        [Description("The X pixel value of the circular mask centre point.")]
        [PropertyOrder(85)]
        [Range(1, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionCircularMaskCentreX
        {
            get { return this.detectionCircularMaskCentreX; }
            set { this.SetProperty(ref detectionCircularMaskCentreX, value); }
        }

        /// <summary>
        /// This uses the same 1 to 10000 limits as the X coordinate. Both coordinates are validated
        /// independently and are not checked against the actual image size.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("    Circular Mask Centre Y")]
        [Description("The Y pixel value of the circular mask centre point.")]
        [PropertyOrder(90)]
        [Range(1, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionCircularMaskCentreY
        {
            get { return this.detectionCircularMaskCentreY; }
            set { this.SetProperty(ref detectionCircularMaskCentreY, value); }
        }

    }
}
