/*
 * Holds the latest-image, application appearance, image mirroring and cardinal-marker settings of
 * SettingsEntity as bindable properties. Each property is a getter over a private backing field
 * and a setter that stores through the base class's SetProperty. A few members carry
 * Browsable(true) with a Category, DisplayName, Description and PropertyOrder, so the Xceed
 * property grid lists and orders them. The rest are hidden from the grid and from IntelliSense but
 * remain public for code to set. Several getters substitute defaults when the stored value is
 * zero, blank or all-zero (font size 18, white, Arial, a day-month-year time format), so callers
 * never see those empty values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using BitFactory.Logging;
using Expressive;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using DateTime = System.DateTime;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Controls;
using SyvoMex.Common.Infrastructure.Entities;
using System.Xml.XPath;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {

        /// <summary>
        /// Nullable, so an unset value is distinct from 0. RangeAttribute treats null as valid, so
        /// only a set number is checked. For example, 150000 fails with "Value must be between 0
        /// and 100000." once {1} and {2} are filled with the minimum and maximum. The setter itself
        /// stores any value, negatives included, because the range only applies where
        /// DataAnnotations validation is run.
        /// </summary>
        [Browsable(true)]
        [Category("Latest Image")]
        [DisplayName("    Keogram Startpoint Y")]
        [Description("The Y coordinate of the point where the keogram slice should be taken from.  If left empty the slice will be taken from the middle of the image.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(30)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int? LatestImageKeogramStartPointY
        {
            get { return latestImageKeogramStartPointY; }
            set
            {
                SetProperty(ref latestImageKeogramStartPointY, value);
            }
        }

        /// <summary>
        /// PropertyOrder 35 is higher than the keogram setting's 30, so the grid lists this after
        /// it within the Latest Image category. The setter replaces the whole list reference, so
        /// adding or removing items in place never passes through SetProperty.
        /// </summary>
        [Browsable(true)]
        [Category("Latest Image")]
        [DisplayName("Latest Image Settings")]
        [Description("Click to setup latest image settings.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(35)]
        public List<LatestImageSettingsEntity> LatestImageSettingsEntities
        {
            get { return latestImageSettingsEntities; }
            set
            {
                SetProperty(ref latestImageSettingsEntities, value);
            }
        }

        /// <summary>
        /// From here down to LatestImageShowImageCenter, every property is hidden. Browsable(false)
        /// keeps it out of the property grid, ReadOnly(true) blocks editing if a grid does show it,
        /// and EditorBrowsable(Never) hides it from IntelliSense. This quality value has no Range
        /// attribute, unlike ImageProcessingJpgOutputQuality, so any int is kept.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageJpgQuality
        {
            get { return latestImageJpgQuality; }
            set
            {
                SetProperty(ref latestImageJpgQuality, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SaveLatestImage
        {
            get { return saveLatestImage; }
            set
            {
                SetProperty(ref saveLatestImage, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFileSaveName
        {
            get { return latestImageFileSaveName; }
            set
            {
                SetProperty(ref latestImageFileSaveName, value);
            }
        }

        /// <summary>
        /// A separate flag from the file name; the name above is stored exactly as given, and
        /// nothing in this class appends a time stamp to it.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageFileSaveNameAddTimeStamp
        {
            get { return latestImageFileSaveNameAddTimeStamp; }
            set
            {
                SetProperty(ref latestImageFileSaveNameAddTimeStamp, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageSaveDirectory
        {
            get { return latestImageSaveDirectory; }
            set
            {
                SetProperty(ref latestImageSaveDirectory, value);
            }
        }

        /// <summary>
        /// These hidden FTP members for the latest image parallel the visible ProcessedImages FTP
        /// settings in the other part of the class. They carry no Range limits and no password
        /// conversion.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool FtpLatestImage
        {
            get { return ftpLatestImage; }
            set
            {
                SetProperty(ref ftpLatestImage, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpServer
        {
            get { return latestImageFtpServer; }
            set
            {
                SetProperty(ref latestImageFtpServer, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageUseSftpTransfer
        {
            get { return latestImageUseSftpTransfer; }
            set
            {
                SetProperty(ref latestImageUseSftpTransfer, value);
            }
        }

        /// <summary>
        /// Null means no port was stored, which is distinct from an explicit 0.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int? LatestImageFtpPort
        {
            get { return latestImageFtpPort; }
            set
            {
                SetProperty(ref latestImageFtpPort, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpDirectory
        {
            get { return latestImageFtpDirectory; }
            set
            {
                SetProperty(ref latestImageFtpDirectory, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpUserName
        {
            get { return latestImageFtpUserName; }
            set
            {
                SetProperty(ref latestImageFtpUserName, value);
            }
        }

        /// <summary>
        /// Stored and returned as the raw string, with no conversion step like the one
        /// ProcessedImagesFtpAccessPlain performs.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpPassword
        {
            get { return latestImageFtpPassword; }
            set
            {
                SetProperty(ref latestImageFtpPassword, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpFileName
        {
            get { return latestImageFtpFileName; }
            set
            {
                SetProperty(ref latestImageFtpFileName, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageFtpFileNameAddTimeStamp
        {
            get { return latestImageFtpFileNameAddTimeStamp; }
            set
            {
                SetProperty(ref latestImageFtpFileNameAddTimeStamp, value);
            }
        }

        /// <summary>
        /// No bound is declared here, whereas ProcessedImagesFtpTimeOutSeconds is limited to 5 to
        /// 1800 when validated.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageFtpTimeOutSeconds
        {
            get { return latestImageFtpTimeOutSeconds; }
            set
            {
                SetProperty(ref latestImageFtpTimeOutSeconds, value);
            }
        }

        /// <summary>
        /// Both clip adjustments are plain doubles with no fallback and no range, so 0 is returned
        /// as 0.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double LatestImageAutoClipSettingBlackPointAdjustment
        {
            get { return latestImageAutoClipSettingBlackPointAdjustment; }
            set
            {
                SetProperty(ref latestImageAutoClipSettingBlackPointAdjustment, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double LatestImageAutoClipSettingMidPointAdjustment
        {
            get { return latestImageAutoClipSettingMidPointAdjustment; }
            set
            {
                SetProperty(ref latestImageAutoClipSettingMidPointAdjustment, value);
            }
        }

        /// <summary>
        /// Like LatestImageSettingsEntities, this list is replaced as a whole by the setter.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<TextOverlayEntity> LatestImageTextOverlayEntities
        {
            get { return latestImageTextOverlayEntities; }
            set
            {
                SetProperty(ref latestImageTextOverlayEntities, value);
            }
        }

        /// <summary>
        /// Unlike the font and color getters below, the template has no fallback and can return
        /// null or empty.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageTextTemplate
        {
            get { return latestImageTextTemplate; }
            set
            {
                SetProperty(ref latestImageTextTemplate, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextFontSize
        {
            // A stored 0 reads back as 18, so a field that was never set yields 18. Any non-zero
            // value, negatives included, passes through unchanged. Storing 0 on purpose cannot be
            // told apart from the default.
            get { return latestImageTextFontSize == 0 ? 18 : latestImageTextFontSize; }
            set
            {
                SetProperty(ref latestImageTextFontSize, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color LatestImageTextColor
        {
            get
            {
                var color = latestImageTextColor;

                // Color channels are bytes, so their sum is 0 only when A, R, G and B are all 0,
                // which is default(Color), fully transparent black. That case reads as white.
                // Opaque black (A 255, RGB 0) sums to 255 and is returned unchanged.
                if (color.A + color.R + color.G + color.B == 0)
                {
                    return Colors.White;
                }

                return latestImageTextColor;

            }
            set
            {
                SetProperty(ref latestImageTextColor, value);
            }
        }

        /// <summary>
        /// Excluded from serialization. The family name persists through
        /// LatestImageTextFontFamilyString, which shares the same backing field.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [Polenter.Serialization.ExcludeFromSerialization]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public FontFamily LatestImageTextFontFamily
        {
            get
            {
                // Builds a new FontFamily from the shared string on every read. It falls back to
                // Arial when the string is null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(latestImageTextFontFamilyString))
                {
                    return new FontFamily(latestImageTextFontFamilyString);
                }
                else
                {
                    return new FontFamily("Arial");
                }


            }
            set
            {
                // Stores the family's ToString text into the field LatestImageTextFontFamilyString
                // also reads, so setting either property changes what both return.
                SetProperty(ref latestImageTextFontFamilyString, value.ToString());
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageTextFontFamilyString
        {
            // Returns the raw field, so it yields null or blank where LatestImageTextFontFamily
            // would give Arial.
            get { return latestImageTextFontFamilyString; }
            set
            {
                SetProperty(ref latestImageTextFontFamilyString, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageTextFontWeightBold
        {
            get { return latestImageTextFontWeightBold; }
            set
            {
                SetProperty(ref latestImageTextFontWeightBold, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextAlignment LatestImageTextAlignment
        {
            get { return latestImageTextAlignment; }
            set
            {
                SetProperty(ref latestImageTextAlignment, value);
            }
        }

        /// <summary>
        /// The origin coordinates are plain ints with no range, so negative positions are stored as
        /// given.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextOriginX
        {
            get { return latestImageTextOriginX; }
            set
            {
                SetProperty(ref latestImageTextOriginX, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextOriginY
        {
            get { return latestImageTextOriginY; }
            set
            {
                SetProperty(ref latestImageTextOriginY, value);
            }
        }

        /// <summary>
        /// The TextTwo properties repeat the first text block member for member with their own
        /// fields. They have the same defaults: 18 for a zero size, white for an all-zero color and
        /// Arial for a blank family.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageTextTwoTemplate
        {
            get { return latestImageTextTwoTemplate; }
            set
            {
                SetProperty(ref latestImageTextTwoTemplate, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextTwoFontSize
        {
            // Same rule as the first block: 0 reads as 18, anything else passes through.
            get { return latestImageTextTwoFontSize == 0 ? 18 : latestImageTextTwoFontSize; }
            set
            {
                SetProperty(ref latestImageTextTwoFontSize, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color LatestImageTextTwoColor
        {
            get
            {
                var color = latestImageTextTwoColor;

                // Only the all-zero color (transparent black) is replaced by white.
                if (color.A + color.R + color.G + color.B == 0)
                {
                    return Colors.White;
                }

                return latestImageTextTwoColor;
            }
            set
            {
                SetProperty(ref latestImageTextTwoColor, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [Polenter.Serialization.ExcludeFromSerialization]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public FontFamily LatestImageTextTwoFontFamily
        {
            get
            {
                // A blank second family string falls back to Arial independently of the first
                // block.
                if (!string.IsNullOrWhiteSpace(latestImageTextTwoFontFamilyString))
                {
                    return new FontFamily(latestImageTextTwoFontFamilyString);
                }
                else
                {
                    return new FontFamily("Arial");
                }
            }
            set
            {
                // Writes into the field read by LatestImageTextTwoFontFamilyString, not the first
                // block's field.
                SetProperty(ref latestImageTextTwoFontFamilyString, value.ToString());
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageTextTwoFontFamilyString
        {
            get { return latestImageTextTwoFontFamilyString; }
            set
            {
                SetProperty(ref latestImageTextTwoFontFamilyString, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageTextTwoFontWeightBold
        {
            get { return latestImageTextTwoFontWeightBold; }
            set
            {
                SetProperty(ref latestImageTextTwoFontWeightBold, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TextAlignment LatestImageTextTwoAlignment
        {
            get { return latestImageTextTwoAlignment; }
            set
            {
                SetProperty(ref latestImageTextTwoAlignment, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextTwoOriginX
        {
            get { return latestImageTextTwoOriginX; }
            set
            {
                SetProperty(ref latestImageTextTwoOriginX, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageTextTwoOriginY
        {
            get { return latestImageTextTwoOriginY; }
            set
            {
                SetProperty(ref latestImageTextTwoOriginY, value);
            }
        }
        
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageDateTimeFormatString
        {
            get
            {
                // A null, empty or whitespace format reads as day-month-year with 24-hour hours,
                // minutes and seconds. Any other text is returned unchecked, so a malformed custom
                // format only surfaces wherever it is applied.
                if (string.IsNullOrWhiteSpace(latestImageDateTimeFormatString))
                {
                    return "dd-MM-yyyy HH:mm:ss";
                }
                else
                {
                    return latestImageDateTimeFormatString;
                }
            }
            set
            {
                SetProperty(ref latestImageDateTimeFormatString, value);
            }
        }

        /// <summary>
        /// Header and footer heights are plain ints with no fallback or range, so 0 stays 0.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageHeaderHeightPixel
        {
            get { return latestImageHeaderHeightPixel; }
            set
            {
                SetProperty(ref latestImageHeaderHeightPixel, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageFooterHeightPixel
        {
            get { return latestImageFooterHeightPixel; }
            set
            {
                SetProperty(ref latestImageFooterHeightPixel, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageShowCardinalMarkers
        {
            get { return latestImageShowCardinalMarkers; }
            set
            {
                SetProperty(ref latestImageShowCardinalMarkers, value);
            }
        }

        /// <summary>
        /// Width and height are independent values with no range or fallback; this class does not
        /// relate one to the other.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageOutputImageWidth
        {
            get { return latestImageOutputImageWidth; }
            set
            {
                SetProperty(ref latestImageOutputImageWidth, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageOutputImageHeight
        {
            get { return latestImageOutputImageHeight; }
            set
            {
                SetProperty(ref latestImageOutputImageHeight, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageOverlayImageFilePath
        {
            get { return latestImageOverlayImageFilePath; }
            set
            {
                SetProperty(ref latestImageOverlayImageFilePath, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageOverlayStars
        {
            get { return latestImageOverlayStars; }
            set
            {
                SetProperty(ref latestImageOverlayStars, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageShowImageCenter
        {
            get { return latestImageShowImageCenter; }
            set
            {
                SetProperty(ref latestImageShowImageCenter, value);
            }
        }


        /// <summary>
        /// Visible in the Application Appearance category. Order 1 puts it before
        /// MainWindowFontSize at 2.
        /// </summary>
        [Browsable(true)]
        [Category("Application Appearance")]
        [DisplayName("Use 'Light' App Color Scheme")]
        [Description("If ticked the SyvoMex application will be shown in a white colour scheme instead of the default dark scheme.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public bool UseLightColorScheme
        {
            get { return useLightColorScheme; }
            set
            {
                SetProperty(ref useLightColorScheme, value);
            }
        }


        /// <summary>
        /// Unlike the overlay text sizes, this has no fallback and no Range, so 0 is returned as 0.
        /// </summary>
        [Browsable(true)]
        [Category("Application Appearance")]
        [DisplayName("Application Main Font Size")]
        [Description("The font size used for text displayed within the application.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(2)]
        public double MainWindowFontSize
        {
            get { return mainWindowFontSize; }
            set
            {
                SetProperty(ref mainWindowFontSize, value);
            }
        }

        /// <summary>
        /// The two mirror flags are independent booleans, shown at orders 10 and 11, so either or
        /// both can be set.
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Mirror Vertical")]
        [Description("Vertically mirrors latest image and conversion images / movies (but not detection images or any FITS files).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(10)]
        public bool ImageOrientationMirrorVertical
        {
            get { return imageOrientationMirrorVertical; }
            set
            {
                SetProperty(ref imageOrientationMirrorVertical, value);
            }
        }

        [Browsable(true)]
        [Category("Acquisition Settings - Additional")]
        [DisplayName("Mirror Horizontal")]
        [Description("Horizontally mirrors latest image and conversion images / movies (but not detection images or any FITS files).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(11)]
        public bool ImageOrientationMirrorHorizontal
        {
            get { return imageOrientationMirrorHorizontal; }
            set
            {
                SetProperty(ref imageOrientationMirrorHorizontal, value);
            }
        }



        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color ImageOverlayCardinalMarkerColor
        {
            get
            {
                var color = imageOverlayCardinalMarkerColor;

                // Same transparent-black test as the text colors, so an unset marker color reads
                // as white.
                if (color.A + color.R + color.G + color.B == 0)
                {
                    return Colors.White;
                }

                return imageOverlayCardinalMarkerColor;

            }
            set
            {
                SetProperty(ref imageOverlayCardinalMarkerColor, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double ImageOverlayCardinalMarkerScaleFactor
        {
            get
            {
                // Exactly 0 reads as 1, so an unset factor gives 1.0. The comparison is exact, so
                // a value such as 0.0001 or a negative is returned unchanged.
                return imageOverlayCardinalMarkerScaleFactor == 0 ? 1 : imageOverlayCardinalMarkerScaleFactor;
            }
            set
            {
                SetProperty(ref imageOverlayCardinalMarkerScaleFactor, value);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ImageOverlayCardinalMarkerFlipEastWest
        {
            // Plain flag with no default substitution.
            get { return imageOverlayCardinalMarkerFlipEastWest; }
            set
            {
                SetProperty(ref imageOverlayCardinalMarkerFlipEastWest, value);
            }
        }


    }

}
