/*
 * Holds one named set of options for building and publishing the latest image as an object that a
 * property grid edits and that the Polenter serializer persists. Property setters store values
 * through SetProperty from BindableEntityBase, except the encoded-password and OutputImageCreator
 * setters, which also write fields directly. The encoded and plain FTP password properties update
 * each other, so loading either one fills in both. A set of hidden flat FTP properties sits
 * alongside a nested FtpSettingsEntity and an upgrade flag. SanitiseSettings overwrites the stored
 * credentials in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using SyvoMex.Common.Infrastructure.OutputImage;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using SyvoMex.Common.Infrastructure.ValueConverters;
using Polenter.Serialization;

namespace SyvoMex.Common.Infrastructure.Entities
{
    /// <summary>
    ///     Entity class encapsulating all latest image settings
    /// </summary>
    [Serializable]
    [DisplayName("Latest Image Setting")]
    public class LatestImageSettingsEntity : BindableEntityBase
    {
        #region Fields

        /// <summary>
        /// The default of 70 lies inside the 1 to 100 Range declared on the property, so a new
        /// entity passes that check without being edited.
        /// </summary>
        private int latestImageJpgQuality = 70;
        private string latestImageFileSaveName = string.Empty;
        private string latestImageSaveDirectory = string.Empty;
        private string latestImageFtpServer = string.Empty;
        private string latestImageOverlayImageFilePath = string.Empty;
        private int latestImageFtpTimeOutSeconds = 60;
        private string latestImageFtpFileName = string.Empty;
        /// <summary>
        /// Holds the encoded password that is persisted. The plain-text field below is filled from
        /// it through ConvertBack when this value is loaded.
        /// </summary>
        private string latestImageFtpAccess = string.Empty;
        private string latestImageFtpUserName = string.Empty;
        private string latestImageFtpDirectory = string.Empty;
        /// <summary>
        /// A runtime helper reached only through a property marked ExcludeFromSerialization, so it
        /// is not restored with the settings and has to be assigned again after loading.
        /// </summary>
        private SyvoMex.Common.Infrastructure.OutputImage.OutputImageCreator outputImageCreator;
        private string latestImageDateTimeFormatString = string.Empty;
        private string latestImageSettingName = string.Empty;
        /// <summary>
        /// The plain-text counterpart of latestImageFtpAccess. Each of the two setters rewrites the
        /// other field, so they should not be assigned directly anywhere else.
        /// </summary>
        private string latestImageFtpAccessPlain = string.Empty;
        /// <summary>
        /// Has no initializer, so it stays null until a list is assigned. Code that enumerates
        /// LatestImageTextOverlayEntities must handle null.
        /// </summary>
        private List<TextOverlayEntity> latestImageTextOverlayEntities;
        private bool saveLatestImage;
        private bool latestImageFileSaveNameAddTimeStamp;
        private bool ftpLatestImage;
        private bool latestImageUseSftpTransfer;
        /// <summary>
        /// Nullable so that "no port given" can be told apart from a port number. Null is stored
        /// and returned unchanged.
        /// </summary>
        private int? latestImageFtpPort;
        private bool latestImageShowImageCenter;
        private bool latestImageOverlayStars;
        private int latestImageOutputImageHeight;
        private int latestImageOutputImageWidth;
        private int latestImageFooterHeightPixel;
        private int latestImageHeaderHeightPixel;
        private bool latestImageFtpFileNameAddTimeStamp;
        private bool latestImageFtpDoNoteDeleteFileBeforeReplace;
        private bool latestImageCreateKeogram;
        /// <summary>
        /// The default of 6 hours lies inside the 1 to 48 Range on LatestImageKeogramHours.
        /// </summary>
        private int latestImageKeogramHours = 6;
        private bool latestImageKeogramShowTimebar = true;
        /// <summary>
        /// Created eagerly so a new entity always has nested FTP settings. The public setter can
        /// still replace it with null, and SanitiseSettings would then fail on it.
        /// </summary>
        private FtpSettingsEntity ftpSettingsEntity = new FtpSettingsEntity();
        private bool ftpSettingsUpgradeComplete;
        private bool createHorizontProjection;
        /// <summary>
        /// Null means no outer radius was set. This class computes no fallback for it.
        /// </summary>
        private int? horizontProjectionRadius;
        private int horizontProjectionInnerRadius;
        private bool latestImageShowZenith;
        private bool latestImageShowTelescopeMarker;
        private bool latestImageCreateStackedImage;
        /// <summary>
        /// The default of 2 equals the lowest value the Range attribute allows, since a stack needs
        /// at least two images.
        /// </summary>
        private int latestImageNumberOfImagesToStack = 2;
        private int latestIMageNumberOfConcurrentStackedImages = 1;
        #endregion

        #region Properties

        /// <summary>
        /// PropertyOrder sorts the grid rows in ascending order. The numbers on these properties
        /// leave gaps and in two places repeat a value.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Name")]
        [Description("A name that describes the latest image setting.")]
        [PropertyOrder(1)]
        public string LatestImageSettingName
        {
            get { return this.latestImageSettingName; }
            // Null passes through as null because of the ?. operator; otherwise surrounding
            // whitespace is removed, so " Roof cam " is stored as "Roof cam". The getter can
            // therefore return null even though the field starts as an empty string.
            set { SetProperty( ref this.latestImageSettingName , value?.Trim() ); }
        }

        /// <summary>
        /// A DataAnnotations Range only declares limits. The setter does not check it, so 0 or 150
        /// is stored as given unless something validates the attribute.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Latest Image Jpg Quality")]
        [Description("The jpg quality (1-100) to use when creating the latest image.")]
        [PropertyOrder(2)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestImageJpgQuality { get { return this.latestImageJpgQuality; } set { SetProperty( ref this.latestImageJpgQuality , value ); } }

        [Browsable(true)]
        [DisplayName("Save Latest Image")]
        [Description("Tick if the latest image should be saved to a folder location.")]
        [PropertyOrder(3)]
        public bool SaveLatestImage { get { return this.saveLatestImage; } set { SetProperty( ref this.saveLatestImage , value ); } }

        [Browsable(true)]
        [DisplayName("Latest Image Save Name (no ext.)")]
        [Description("The name to use when saving the latest image. No file extension should be added. ")]
        [PropertyOrder(4)]
        public string LatestImageFileSaveName { get { return this.latestImageFileSaveName; } set { SetProperty( ref this.latestImageFileSaveName , value ); } }

        [Browsable(true)]
        [DisplayName("Add DateTimeStamp to Save Filename")]
        [Description("When ticked date/time data will be added to the file name when saving the latest image. PLEASE NOTE THAT THIS WILL CREATE A NEW FILE EVERY TIME THE LATEST IMAGE IS UPDATED (and fill up your drive unless you have some other mechanism to delete these files)!")]
        [PropertyOrder(5)]
        public bool LatestImageFileSaveNameAddTimeStamp
        {
            get { return this.latestImageFileSaveNameAddTimeStamp; }
            set { SetProperty( ref this.latestImageFileSaveNameAddTimeStamp , value ); }
        }

        /// <summary>
        /// The custom editor attribute makes the grid show a folder chooser for this string instead
        /// of a plain text box. The value itself is stored exactly as chosen or typed.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Latest Image Save Folder")]
        [Description("The folder the latest image should be saved to.")]
        [PropertyOrder(6)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string LatestImageSaveDirectory { get { return this.latestImageSaveDirectory; } set { SetProperty( ref this.latestImageSaveDirectory , value ); } }

        [Browsable(true)]
        [DisplayName("Create Keogram Image")]
        [Description("If ticked SyvoMex will create a keogram image alongside the latest image.")]
        [PropertyOrder(7)]
        public bool LatestImageCreateKeogram { get { return this.latestImageCreateKeogram; } set { SetProperty( ref this.latestImageCreateKeogram , value ); } }

        /// <summary>
        /// The leading spaces are part of the displayed name, which indents this row under the
        /// keogram checkbox. The same spacing is used on the other dependent settings below.
        /// </summary>
        [Browsable(true)]
        [DisplayName("    Hours to Show")]
        [Description("The number of past hours to show on the keogram.")]
        [PropertyOrder(8)]
        [Range(1, 48, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestImageKeogramHours { get { return this.latestImageKeogramHours; } set { SetProperty( ref this.latestImageKeogramHours , value ); } }

        [Browsable(true)]
        [DisplayName("    Show Timebar")]
        [Description("If ticked the keogram image will display an hourly time bar alongside the image.")]
        [PropertyOrder(8)]
        public bool LatestImageKeogramShowTimebar { get { return this.latestImageKeogramShowTimebar; } set { SetProperty( ref this.latestImageKeogramShowTimebar , value ); } }

        [Browsable(true)]
        [DisplayName("Create Horizont Projection")]
        [Description("If ticked SyvoMex will create a horizon projection image alongside the latest image.")]
        [PropertyOrder(9)]
        public bool CreateHorizontProjection { get { return this.createHorizontProjection; } set { SetProperty( ref this.createHorizontProjection , value ); } }

        /// <summary>
        /// This property has no Browsable attribute, and the grid shows public properties by
        /// default. DataAnnotations treats a null value as passing the Range check, so only a
        /// non-null radius is limited to 1 to 100000.
        /// </summary>
        [DisplayName("    Outer Radius")]
        [Description("The radius from the image optical center (if set) determining how much of the all sky image will be used for the projection. If left empty the radius will be set to half the output image height. If the image optical center has not been set then the image center X and Y coordiantes will be used.")]
        [PropertyOrder(10)]
        [Range(1, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int? HorizontProjectionRadius
        {
            get { return this.horizontProjectionRadius; }
            set { SetProperty( ref this.horizontProjectionRadius , value ); }
        }

        /// <summary>
        /// Unlike the outer radius, this value is a plain int whose Range starts at 0, so 0 is
        /// accepted and is also the default.
        /// </summary>
        [Browsable(true)]
        [DisplayName("    Inner Radius")]
        [Description("The radius from the image optical center (if set) determining how much of the all sky image center will be cut out from the projection projection. Please note that if this setting is set to 0 then the quality of the top of the projection image will be severely degraded to the large stretch required. Please also note that if the image optical center has not been set then the image center X and Y coordiantes will be used.")]
        [PropertyOrder(10)]
        [Range(0, 100000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int HorizontProjectionInnerRadius
        {
            get { return this.horizontProjectionInnerRadius; }
            set { SetProperty( ref this.horizontProjectionInnerRadius , value ); }
        }

        [Browsable(true)]
        [DisplayName("Create Stacked Image")]
        [Description("If ticked SyvoMex will create a stacked image alongside the latest image.")]
        [PropertyOrder(11)]
        public bool LatestImageCreateStackedImage
        {
            get { return this.latestImageCreateStackedImage; }
            set { SetProperty( ref this.latestImageCreateStackedImage , value ); }
        }

        /// <summary>
        /// The lower bound of 2 matches the field's initial value. The setter itself accepts any
        /// integer.
        /// </summary>
        [DisplayName("    Number of Images to Stack")]
        [Description("The number of images to stack before saving the image to file.")]
        [PropertyOrder(12)]
        [Range(2, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestImageNumberOfImagesToStack
        {
            get { return this.latestImageNumberOfImagesToStack; }
            set { SetProperty( ref this.latestImageNumberOfImagesToStack , value ); }
        }

        [DisplayName("    Concurrent Stacked Images")]
        [Description("The number of stacked images that are being created at the same time. For example if 'Number of Images to Stack' above is set to 8 and this setting is set to two then the app will generate stack to images at the same time but offset by 4 images i.e. a stacked image generated from 8 images will be created every 4th image. Increasing the number of concurrent image stacks will increase the required compute resources.")]
        [PropertyOrder(13)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestIMageNumberOfConcurrentStackedImages { get { return this.latestIMageNumberOfConcurrentStackedImages; } set { SetProperty( ref this.latestIMageNumberOfConcurrentStackedImages , value ); } }

        /// <summary>
        /// ExpandableObject lets the grid open the nested FtpSettingsEntity and edit its own
        /// properties in place. Replacing the whole object goes through SetProperty like the other
        /// values.
        /// </summary>
        [Browsable(true)]
        [ExpandableObject]
        [DisplayName("The FTP Settings")]
        [PropertyOrder(19)]
        public FtpSettingsEntity FtpSettingsEntity { get { return this.ftpSettingsEntity; } set { SetProperty( ref this.ftpSettingsEntity , value ); } }

        [Browsable(true)]
        [DisplayName("FTP Latest Image")]
        [Description("Tick if the latest image should be transferred via ftp.")]
        [PropertyOrder(20)]
        public bool FtpLatestImage { get { return this.ftpLatestImage; } set { SetProperty( ref this.ftpLatestImage , value ); } }

        /// <summary>
        /// Browsable(false) hides these FTP properties from the property grid and
        /// EditorBrowsable(Never) hides them from code completion. They stay public and writable,
        /// so the serializer still saves and restores them next to the nested FtpSettingsEntity.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpServer { get { return this.latestImageFtpServer; } set { SetProperty( ref this.latestImageFtpServer , value ); } }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageUseSftpTransfer { get { return this.latestImageUseSftpTransfer; } set { SetProperty( ref this.latestImageUseSftpTransfer , value ); } }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int? LatestImageFtpPort { get { return this.latestImageFtpPort; } set { SetProperty( ref this.latestImageFtpPort , value ); } }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpDirectory
        {
            get { return this.latestImageFtpDirectory; }
            set
            {
                SetProperty( ref this.latestImageFtpDirectory , value );
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpUserName { get { return this.latestImageFtpUserName; } set { SetProperty( ref this.latestImageFtpUserName , value ); } }

        /// <summary>
        ///     The FTP password in plain text - this property remains non browsable and only serves to expose the property to the
        ///     UI
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Editor(typeof(PasswordEditor), typeof(PasswordEditor))]
        [ExcludeFromSerialization]
        public string LatestImageFtpAccessPlain
        {
            // This getter only returns the field. The encoded form is kept up to date by the
            // setter below, not computed here.
            get { return this.latestImageFtpAccessPlain; }
            set
            {
                // The encoded field is written directly before SetProperty runs, so by the time
                // the plain value is stored, the persisted encoded value already matches it.
                this.latestImageFtpAccess = ValueConverters.StringConverter.Convert( value );
                SetProperty( ref this.latestImageFtpAccessPlain , value );
            }
        }

        /// <summary>
        ///     The encoded FTP password
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpAccess
        {
            // This is the persisted form of the password. Its setter is the path by which the
            // excluded plain-text property gets its value back when settings are loaded.
            get { return this.latestImageFtpAccess; }
            set
            {
                // Stores the incoming value first. The next line then reaches the plain-text
                // setter, which writes latestImageFtpAccess again as Convert(ConvertBack(value)),
                // so the field ends up holding that round-tripped value.
                this.latestImageFtpAccess = value;

                // Going through the property rather than the field keeps both password fields in
                // step from a single assignment.
                LatestImageFtpAccessPlain = ValueConverters.StringConverter.ConvertBack( value );
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LatestImageFtpFileName { get { return this.latestImageFtpFileName; } set { SetProperty( ref this.latestImageFtpFileName , value ); } }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageFtpFileNameAddTimeStamp { get { return this.latestImageFtpFileNameAddTimeStamp; } set { SetProperty( ref this.latestImageFtpFileNameAddTimeStamp , value ); } }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LatestImageFtpTimeOutSeconds
        {
            get { return this.latestImageFtpTimeOutSeconds; }
            set
            {
                SetProperty( ref this.latestImageFtpTimeOutSeconds , value );
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LatestImageFtpDoNoteDeleteFileBeforeReplace { get { return this.latestImageFtpDoNoteDeleteFileBeforeReplace; } set { SetProperty( ref this.latestImageFtpDoNoteDeleteFileBeforeReplace , value ); } }

        /// <summary>
        /// The list reference itself is passed to SetProperty. Adding or removing items changes the
        /// list in place and does not go through this setter.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Text Overlays")]
        [Description("The text overlays to display on the latest image. Multiple separate text parts are possible.")]
        [PropertyOrder(21)]
        public List<TextOverlayEntity> LatestImageTextOverlayEntities { get { return this.latestImageTextOverlayEntities; } set { SetProperty( ref this.latestImageTextOverlayEntities , value ); } }

        /// <summary>
        /// A null, empty or whitespace-only stored value makes the getter return "dd-MM-yyyy
        /// HH:mm:ss" without writing it back. For example, a stored "  " still serializes as "  "
        /// but reads as the default pattern.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Date/Time Format String")]
        [Description("A 'Format String' determining the way the date and time information will be shown in text on the latest image e.g. dd-MM-yyyy HH:mm:ss")]
        [PropertyOrder(34)]
        public string LatestImageDateTimeFormatString { get { return string.IsNullOrWhiteSpace( this.latestImageDateTimeFormatString ) ? "dd-MM-yyyy HH:mm:ss" : this.latestImageDateTimeFormatString; } set { SetProperty( ref this.latestImageDateTimeFormatString , value ); } }

        /// <summary>
        /// Header and footer heights have no Range attribute, so any integer, including a negative
        /// one, is stored as given.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Header height in Pixel")]
        [Description("Th height of an empty header space added to the top of the image (can be used to display text above the image).")]
        [PropertyOrder(35)]
        public int LatestImageHeaderHeightPixel { get { return this.latestImageHeaderHeightPixel; } set { SetProperty( ref this.latestImageHeaderHeightPixel , value ); } }

        [Browsable(true)]
        [DisplayName("Footer height in Pixel")]
        [Description("Th height of an empty footer space added to the bottom of the image (can be used to display text below the image).")]
        [PropertyOrder(36)]
        public int LatestImageFooterHeightPixel { get { return this.latestImageFooterHeightPixel; } set { SetProperty( ref this.latestImageFooterHeightPixel , value ); } }

        /// <summary>
        /// Width and height each take 0 to 999999, with 0 being the default for both.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Output Image Width")]
        [Description("Image width in pixel of created latest image. If set to 0 the original image width will be used, otherwise image will be scaled to this width.")]
        [PropertyOrder(38)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestImageOutputImageWidth { get { return this.latestImageOutputImageWidth; } set { SetProperty( ref this.latestImageOutputImageWidth , value ); } }

        [Browsable(true)]
        [DisplayName("Output Image Height")]
        [Description("Image height in pixel of created latest image. If set to 0 the original image height will be used, otherwise the image will be scaled to this height")]
        [PropertyOrder(39)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LatestImageOutputImageHeight { get { return this.latestImageOutputImageHeight; } set { SetProperty( ref this.latestImageOutputImageHeight , value ); } }

        /// <summary>
        /// A plain string with no editor attribute, so the full path has to be typed. It is not
        /// checked for existence here.
        /// </summary>
        [Browsable(true)]
        [DisplayName("Overlay File")]
        [Description("The file name inlcuding full path and extension of the overlay file to use for the latest image.")]
        [PropertyOrder(40)]
        public string LatestImageOverlayImageFilePath { get { return this.latestImageOverlayImageFilePath; } set { SetProperty( ref this.latestImageOverlayImageFilePath , value ); } }

        [Browsable(true)]
        [DisplayName("Add Star Overlay")]
        [Description("When ticked stars contained in the star catalog file will be highlighted in the image.")]
        [PropertyOrder(41)]
        public bool LatestImageOverlayStars { get { return this.latestImageOverlayStars; } set { SetProperty( ref this.latestImageOverlayStars , value ); } }

        [Browsable(true)]
        [DisplayName("Show Image Center")]
        [Description("When ticked the image center (i.e. Width/2 and Height/2) will be marked on the image.")]
        [PropertyOrder(42)]
        public bool LatestImageShowImageCenter { get { return this.latestImageShowImageCenter; } set { SetProperty( ref this.latestImageShowImageCenter , value ); } }

        [Browsable(true)]
        [DisplayName("Show Zenith Marker")]
        [Description("When ticked the image Zenith will be marked on the image.")]
        [PropertyOrder(43)]
        public bool LatestImageShowZenith { get { return this.latestImageShowZenith; } set { SetProperty( ref this.latestImageShowZenith , value ); } }

        [Browsable(true)]
        [DisplayName("Show Telescope Marker")]
        [Description("When ticked the Telescope Marker will be shown on the image. Must be setup in star overlay settings.")]
        [PropertyOrder(44)]
        public bool LatestImageShowTelescopeMarker { get { return this.latestImageShowTelescopeMarker; } set { SetProperty( ref this.latestImageShowTelescopeMarker , value ); } }

        /// <summary>
        /// A hidden persisted flag that nothing in this class reads or sets. It travels with the
        /// settings so code outside the class can test it.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool FtpSettingsUpgradeComplete { get { return this.ftpSettingsUpgradeComplete; } set { SetProperty( ref this.ftpSettingsUpgradeComplete , value ); } }

        /// <summary>
        /// Marked ExcludeFromSerialization, so it is neither saved nor restored with the other
        /// settings.
        /// </summary>
        [ExcludeFromSerialization]
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public OutputImageCreator OutputImageCreator
        {
            get { return this.outputImageCreator; }
            set
            {
                // Assigns the backing field directly instead of calling SetProperty like the other
                // properties.
                outputImageCreator = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Overwrites FTP credentials in place on this object and keeps no copy of the old values.
        /// It requires FtpSettingsEntity to be non-null, because the nested object is dereferenced
        /// without a check.
        /// </summary>
        public void SanitiseSettings()
        {
            // Only non-blank values are replaced with "Sanitised". A field that was null, empty or
            // whitespace keeps that value, so it stays visible which credentials had been filled
            // in.
            if( !string.IsNullOrWhiteSpace( this.latestImageFtpDirectory ) )
                this.latestImageFtpDirectory = "Sanitised";
            // Writes the encoded field directly, so the LatestImageFtpAccess setter and its
            // ConvertBack call are not run and latestImageFtpAccessPlain is not touched by this
            // line.
            if( !string.IsNullOrWhiteSpace( this.latestImageFtpAccess ) )
                this.latestImageFtpAccess = "Sanitised";
            if( !string.IsNullOrWhiteSpace( this.latestImageFtpUserName ) )
                this.latestImageFtpUserName = "Sanitised";
            if( !string.IsNullOrWhiteSpace( this.latestImageFtpServer ) )
                this.latestImageFtpServer = "Sanitised";

            // the settings upgrade moved the FTP server, user name and password into the FTP settings
            if( !string.IsNullOrWhiteSpace( this.ftpSettingsEntity.FtpDirectory ) )
                this.ftpSettingsEntity.FtpDirectory = "Sanitised";
            // These nested values are assigned through FtpSettingsEntity's own properties rather
            // than through fields.
            if( !string.IsNullOrWhiteSpace( this.ftpSettingsEntity.FtpUserName ) )
                this.ftpSettingsEntity.FtpUserName = "Sanitised";
            if( !string.IsNullOrWhiteSpace( this.ftpSettingsEntity.FtpServer ) )
                this.ftpSettingsEntity.FtpServer = "Sanitised";
            // The nested plain-text password is cleared every time, whether or not it held a
            // value, and it is set to empty rather than "Sanitised".
            this.ftpSettingsEntity.FtpAccessPlain = string.Empty;
        }

        #endregion
    }
}
