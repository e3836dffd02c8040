/*
 * Holds the user-editable settings for the star overlay drawn on images, the action trigger cycle,
 * the weather data source and logging, as bindable properties on one settings object. Every setter
 * passes its backing field by reference, the new value and a hand-typed property name to
 * SetProperty from BindableEntityBase, so change handling is shared rather than written per
 * property. The attributes on each property drive an Xceed WPF PropertyGrid: Category groups the
 * entries, PropertyOrder sorts them, DisplayName and Description label them, and Editor swaps in a
 * file chooser or an ASCOM picker. A few getters turn an unset backing value (zero, an all-zero
 * colour, a blank string) into a fallback. The label font is persisted through a hidden string
 * twin, because the FontFamily property itself is excluded from serialization.
 */
using Polenter.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;



namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {

        /// <summary>
        /// The grid shows this with the custom file-chooser editor, but the property only stores
        /// the path text. Its getter returns the string as is, so null and empty both come back
        /// unchanged, and any choice between this file and a built-in catalog is made by the code
        /// that reads it.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Star Catalog File Name")]
        [Description("Only required if you do not want to use the built in catalog (leave empty otherwise). The full file name (including path) of the data file containing the star catalog to use for image overlays.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(10)]
        [Editor(typeof(PropertyGridCustomEditors.PropertyGridFileChooserEditor), typeof(PropertyGridCustomEditors.PropertyGridFileChooserEditor))]
        public string StarCatalogFileName
        {
            get
            {
                return this.starCatalogFileName;
            }
            set
            {
                // The name string is typed by hand in each setter in this class, so renaming a
                // property also means editing this literal, or the name handed to SetProperty
                // stops matching the property.
                SetProperty(ref this.starCatalogFileName, value, "StarCatalogFileName");
            }
        }
        private string starCatalogFileName;



        /// <summary>
        /// The DataAnnotations Range only describes the 0 to 359.99 window. The setter stores
        /// whatever it is given, so 360 or -5 is kept unless something that reads the attribute
        /// rejects it. The range admits 0 but not 360, although both would name the same clockwise
        /// direction.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image North Degrees")]
        [Description("The angle between a vertical line running through the image zenith and the line describing the north direction measured in a clockwise direction.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(11)]
        [System.ComponentModel.DataAnnotations.Range(0.0, 359.99, ErrorMessage = "Value must be between {1} and {2}.")]
        public double ImageOverlayNorthDegrees
        {
            get
            {
                return this.imageOverlayNorthDegrees;
            }
            set
            {
                SetProperty(ref this.imageOverlayNorthDegrees, value, "ImageOverlayNorthDegrees");
            }
        }
        private double imageOverlayNorthDegrees;



        /// <summary>
        /// The radius is in pixels and has no range and no fallback. An unset radius therefore
        /// reads back as 0.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image Optical Circle Radius")]
        [Description("The radius of the optical image circle in pixel.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(12)]
        public int ImageOpticalCircleRadius
        {
            get
            {
                return this.imageOpticalCircleRadius;
            }
            set
            {
                SetProperty(ref this.imageOpticalCircleRadius, value, "ImageOpticalCircleRadius");
            }
        }
        private int imageOpticalCircleRadius;



        /// <summary>
        /// The origin is the top-left corner of the image, so X grows to the right. Together with
        /// ImageOpticalCenterY this gives the image circle centre that ImageOpticalCircleRadius
        /// describes.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image Optical Center X")]
        [Description("The X coordinate in pixels (meaure from the top left left corner) to the point that descibes the optical center on the image (i.e. the center of the image circle that that is produced on your camera sensor.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(13)]
        public int ImageOpticalCenterX
        {
            get
            {
                return this.imageOpticalCenterX;
            }
            set
            {
                SetProperty(ref this.imageOpticalCenterX, value, "ImageOpticalCenterX");
            }
        }
        private int imageOpticalCenterX;



        /// <summary>
        /// Y is measured down from the top edge. That is the opposite sign convention from
        /// ZenithYPixelOffset, where up is positive.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image Optical Center Y")]
        [Description("The Y coordinate in pixels (meaure from the top left left corner) to the point that descibes the optical center on the image (i.e. the center of the image circle that that is produced on your camera sensor.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(14)]
        public int ImageOpticalCenterY
        {
            get
            {
                return this.imageOpticalCenterY;
            }
            set
            {
                SetProperty(ref this.imageOpticalCenterY, value, "ImageOpticalCenterY");
            }
        }
        private int imageOpticalCenterY;



        /// <summary>
        /// The string is kept as raw text with no parsing or validation here, so its point format
        /// is interpreted only by the code that consumes it. Null or empty passes through
        /// unchanged.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image Optics Altitude Transfer Function String")]
        [Description("A string containing points describing the relationship between altitude and pixel values in the image. Please see manual for full details.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(15)]
        public string ImageOpticsTransferFunction
        {
            get
            {
                return this.imageOpticsTransferFunction;
            }
            set
            {
                SetProperty(ref this.imageOpticsTransferFunction, value, "ImageOpticsTransferFunction");
            }
        }
        private string imageOpticsTransferFunction;



        /// <summary>
        /// This gets the same raw-text handling as ImageOpticsTransferFunction: the setter keeps
        /// the string exactly as given.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Image Optics Correction Function String")]
        [Description("A string containing data to correct the image optics. Please see manual for full details.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(16)]
        public string ImageOpticsCorrectionFunction
        {
            get
            {
                return this.imageOpticsCorrectionFunction;
            }
            set
            {
                SetProperty(ref this.imageOpticsCorrectionFunction, value, "ImageOpticsCorrectionFunction");
            }
        }
        private string imageOpticsCorrectionFunction;




        /// <summary>
        /// It is hidden from the grid and from IntelliSense and marked read-only, yet the public
        /// setter still works. Code can therefore update it and still route the change through
        /// SetProperty, while users never edit it in the grid.
        /// </summary>
        [Browsable(false)]
        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        public double ImageCenterAltitude
        {
            get
            {
                return this.imageCenterAltitude;
            }
            set
            {
                SetProperty(ref this.imageCenterAltitude, value, "ImageCenterAltitude");
            }
        }



        /// <summary>
        /// This gets the same hidden, code-set treatment as ImageCenterAltitude.
        /// </summary>
        [Browsable(false)]
        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        public double ImageCenterAzimuth
        {
            get
            {
                return this.imageCenterAzimuth;
            }
            set
            {
                SetProperty(ref this.imageCenterAzimuth, value, "ImageCenterAzimuth");
            }
        }
        private double imageCenterAzimuth;



        /// <summary>
        /// The offset is signed, with right positive. For example, a zenith found 12 pixels left of
        /// the image centre is entered as -12, and 0 (the default) means the two points coincide
        /// horizontally.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Zenith X Pixel Offset")]
        [Description("The horizontal distance in pixel between the image center point and the Zenith point (right positive / left negative). In an ideal world the image center would be identical to the zenith point, however due to mounting inaccuracies the image center point is usually slightly offset. To determine the offset look at an image and find the location of the image center point. In an astronomical application look up the location of the Zenith point for the location and time the image was taken and try to identify it on your image. Once you have located both the center and zenith point determine the number of horizontal pixels from the center to the zenith point (right is positive, left negative).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(17)]
        public int ZenithXPixelOffset
        {
            get
            {
                return this.zenithXPixelOffset;
            }
            set
            {
                SetProperty(ref this.zenithXPixelOffset, value, "ZenithXPixelOffset");
            }
        }
        private int zenithXPixelOffset;



        /// <summary>
        /// Up is positive here, while image Y coordinates such as ImageOpticalCenterY grow
        /// downward. A zenith 5 pixels above the centre is therefore entered as +5, even though its
        /// image Y is 5 smaller than the centre's.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Zenith Y Pixel Offset")]
        [Description("The vertical distance in pixel between the image center point and the Zenith point (up positive / down negative). In an ideal world the image center would be identical to the zenith point, however due to mounting inaccuracies the image center point is usually slightly offset. To determine the offset look at an image and find the location of the image center point. In an astronomical application look up the location of the Zenith point for the lcoation and time the image was taken and try to identify it on your image. Once you have located both the center and zenith point determine the number of vertical pixels from the center to the zenith point (up is positive, down negative).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(18)]
        public int ZenithYPixelOffset
        {
            get
            {
                return this.zenithYPixelOffset;
            }
            set
            {
                SetProperty(ref this.zenithYPixelOffset, value, "ZenithYPixelOffset");
            }
        }
        private int zenithYPixelOffset;



        /// <summary>
        /// Larger magnitudes are fainter, so raising this limit from 3.0 to 5.0 admits more stars.
        /// No range and no fallback apply, so an unset value reads as 0.0.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Magnitude Limit")]
        [Description("Stars equal or brighter than this apparent magnitude limit will be shown on the star overlay.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(19)]
        public double LimitingApparentMagnitude
        {
            get
            {
                return this.limitingApparentMagnitude;
            }
            set
            {
                SetProperty(ref this.limitingApparentMagnitude, value, "LimitingApparentMagnitude");
            }
        }



        /// <summary>
        /// Range metadata limits the size to 1 through 100. The getter below also keeps a stored 0
        /// from ever reaching callers.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Star Label Font Size")]
        [Description("The font size of the displayed star names.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(20)]
        [System.ComponentModel.DataAnnotations.Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int StarLabelTextFontSize
        {
            // A stored 0 counts as unset and reads back as 8, so a fresh settings object shows
            // 8-point labels. Writing 0 through the setter still makes the getter report 8, while
            // 12 reads back as 12.
            get
            {
                if (this.starLabelTextFontSize == 0) return 8;
                else return this.starLabelTextFontSize;
            }
            set
            {
                SetProperty(ref this.starLabelTextFontSize, value, "StarLabelTextFontSize");
            }
        }
        private int starLabelTextFontSize;



        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Star Label Text Color")]
        [Description("The color of the displayed star label text.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(21)]
        public Color StarLabelTextColor
        {
            get
            {
                // The byte channels are summed as ints, so the total is 0 only when A, R, G and B
                // are all 0, which is the default Color, and that value reads back as White. Fully
                // transparent black (#00000000) is therefore never returned, while transparent
                // white #00FFFFFF sums to 765 and is returned as stored.
                if (this.starLabelTextColor.A + this.starLabelTextColor.R + this.starLabelTextColor.G + this.starLabelTextColor.B == 0) 
                    return Colors.White;
                else 
                    return this.starLabelTextColor;
            }
            set
            {
                SetProperty(ref this.starLabelTextColor, value, "StarLabelTextColor");
            }
        }
        private Color starLabelTextColor;



        /// <summary>
        /// ExcludeFromSerialization makes the Polenter serializer skip the FontFamily object. The
        /// font is saved only through StarLabelTextFontFamilyString, which uses the same backing
        /// field.
        /// </summary>
        [Browsable(true)]
        [ExcludeFromSerialization]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Star Label Font Family")]
        [Description("The font family of the displayed star labels.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(22)]
        public FontFamily StarLabelTextFontFamily
        {
            // A new FontFamily is built from the stored name on every read. A null, empty or
            // whitespace-only name falls back to Arial.
            get
            {
                if (!string.IsNullOrWhiteSpace(this.starLabelTextFontFamilyString))
                    return new FontFamily(this.starLabelTextFontFamilyString);
                else
                    return new FontFamily("Arial");
            }
            // The chosen FontFamily is converted to its string form and stored in the shared
            // string field, and a null value would throw on ToString before SetProperty runs. The
            // change is reported under the name StarLabelTextFontFamily, not
            // StarLabelTextFontFamilyString, even though that string property reads the same
            // field.
            set
            {
                SetProperty(ref this.starLabelTextFontFamilyString, value.ToString(), "StarLabelTextFontFamily");
            }
        }

        /// <summary>
        /// This is the hidden string form of the label font that gets persisted. Setting it also
        /// changes what StarLabelTextFontFamily returns on its next read, since both go through
        /// starLabelTextFontFamilyString.
        /// </summary>
        [Browsable(false)]
        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        public string StarLabelTextFontFamilyString
        {
            get
            {
                return this.starLabelTextFontFamilyString;
            }
            set
            {
                SetProperty(ref this.starLabelTextFontFamilyString, value, "StarLabelTextFontFamilyString");
            }
        }
        private string starLabelTextFontFamilyString;



        /// <summary>
        /// A plain flag with no fallback: it defaults to false, so no star marker is requested
        /// until it is ticked.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Star Label Show Marker")]
        [Description("If ticked a small marker will be shown at the calculated star position.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(23)]
        public bool StarLabelShowMarker
        {
            get
            {
                return this.starLabelShowMarker;
            }
            set
            {
                SetProperty(ref this.starLabelShowMarker, value, "StarLabelShowMarker");
            }
        }
        private bool starLabelShowMarker;



        /// <summary>
        /// Star labels and solar-system labels have separate daytime switches. Both default to
        /// false, so daytime images get neither kind of label until each is ticked.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Daytime Star Labels")]
        [Description("If ticked, star labels will be shown for daytime images.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(24)]
        public bool ShowStarLabelsForDaytimeImages
        {
            get
            {
                return this.showStarLabelsForDaytimeImages;
            }
            set
            {
                SetProperty(ref this.showStarLabelsForDaytimeImages, value, "ShowStarLabelsForDaytimeImages");
            }
        }
        private bool showStarLabelsForDaytimeImages;



        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Daytime Planet Labels")]
        [Description("If ticked, solar system object labels will be shown for daytime images.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(25)]
        public bool ShowSolarSystemLabelsForDaytimeImages
        {
            get
            {
                return this.showSolarSystemLabelsForDaytimeImages;
            }
            set
            {
                SetProperty(ref this.showSolarSystemLabelsForDaytimeImages, value, "ShowSolarSystemLabelsForDaytimeImages");
            }
        }
        private bool showSolarSystemLabelsForDaytimeImages;



        /// <summary>
        /// PropertyOrder values in this category jump from 24 to 30, then 32, 35 and onward. Only
        /// their relative order matters for sorting, so new entries can be slotted into the gaps
        /// without renumbering the others.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Show Zenith Marker")]
        [Description("If ticked a small marker will be shown at the calculated zenith position.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(30)]
        public bool StarOverlayShowZenithMarker
        {
            get
            {
                return this.starOverlayShowZenithMarker;
            }
            set
            {
                SetProperty(ref this.starOverlayShowZenithMarker, value, "StarOverlayShowZenithMarker");
            }
        }



        /// <summary>
        /// This is the master switch for the telescope marker. The six entries that follow, whose
        /// display names start with four spaces, hold the file, label, altitude pattern, azimuth
        /// pattern, number format and colour that go with it.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("Enable Telescope Position Marker")]
        [Description("If ticked, a marker can be shown to show telescope position (from text file with telescope alt and az values).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(32)]
        public bool TelescopePositionMarkerEnable
        {
            get
            {
                return this.telescopePositionMarkerEnable;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerEnable, value, "TelescopePositionMarkerEnable");
            }
        }
        private bool telescopePositionMarkerEnable;



        /// <summary>
        /// The field holds the full path including extension, chosen through the file-chooser
        /// editor. This property only stores the text and does not check that the file exists.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Position File")]
        [Description("If you would like to display a telescope position marker on the overlay then enter the full file name (including path and extension) of the file containing the position data here.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(35)]
        [Editor(typeof(PropertyGridCustomEditors.PropertyGridFileChooserEditor), typeof(PropertyGridCustomEditors.PropertyGridFileChooserEditor))]
        public string TelescopePositionMarkerFullFileName
        {
            get
            {
                return this.telescopePositionMarkerFullFileName;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerFullFileName, value, "TelescopePositionMarkerFullFileName");
            }
        }
        private string telescopePositionMarkerFullFileName;



        /// <summary>
        /// The label text is stored exactly as entered. Null or empty is returned unchanged, with
        /// no fallback text supplied here.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Label")]
        [Description("The text to display alongside the telescope position marker.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(37)]
        public string TelescopePositionMarkerLabel
        {
            get
            {
                return this.telescopePositionMarkerLabel;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerLabel, value, "TelescopePositionMarkerLabel");
            }
        }



        /// <summary>
        /// The pattern is kept as text only. It is not compiled or checked here, so an invalid
        /// expression is stored without complaint.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Altitude RegEx")]
        [Description("The RegEx expression to extract altitude information from the telescope position text file. Please see documentation for details.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(39)]
        public string TelescopePositionMarkerAltitudeRegex
        {
            get
            {
                return this.telescopePositionMarkerAltitudeRegex;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerAltitudeRegex, value, "TelescopePositionMarkerAltitudeRegex");
            }
        }



        /// <summary>
        /// The azimuth pattern is handled like the altitude one: it is stored as entered, and any
        /// matching or error handling happens in the code that reads the telescope file.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Azimuth RegEx")]
        [Description("The RegEx expression to extract azimuth information from the telescope position text file. Please see documentation for details.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(40)]
        public string TelescopePositionMarkerAzimuthRegex
        {
            get
            {
                return this.telescopePositionMarkerAzimuthRegex;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerAzimuthRegex, value, "TelescopePositionMarkerAzimuthRegex");
            }
        }



        /// <summary>
        /// This flag picks how the extracted numbers are to be read. For reference, the DMS example
        /// 180° 28' 36.65 equals 180 + 28/60 + 36.65/3600, about 180.4768 decimal degrees, while
        /// decimal input such as 45.367 needs no conversion.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Data is DMS Format")]
        [Description("If unticked the app assumes that the altitude and azimuth data is in decimal format (e.g. 45.367). If ticked then the app will assume a degree, minute and second format (e.g. 180° 28' 36.65).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(42)]
        public bool TelescopePositionMarkerDataIsDmsFormat
        {
            get
            {
                return this.telescopePositionMarkerDataIsDmsFormat;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerDataIsDmsFormat, value, "TelescopePositionMarkerDataIsDmsFormat");
            }
        }



        [Browsable(true)]
        [System.ComponentModel.Category("Star Overlay")]
        [DisplayName("    Telescope Marker Color")]
        [Description("The color of the displayed telescope position marker.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(45)]
        public Color TelescopePositionMarkerColor
        {
            // This uses the same all-channels-zero test as StarLabelTextColor, but the fallback is
            // Magenta, so an unset marker colour differs from the white label text.
            get
            {
                if (this.telescopePositionMarkerColor.A + this.telescopePositionMarkerColor.R + this.telescopePositionMarkerColor.G + this.telescopePositionMarkerColor.B == 0)
                    return Colors.Magenta;
                else
                    return this.telescopePositionMarkerColor;
            }
            set
            {
                SetProperty(ref this.telescopePositionMarkerColor, value, "TelescopePositionMarkerColor");
            }
        }



        /// <summary>
        /// Range metadata asks for 30 to 1,000,000 seconds. The getter adds no fallback, however,
        /// so an unset value reads as 0 and anything reading it as a cycle length gets 0 until a
        /// value is set.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Action Triggers")]
        [DisplayName("Trigger Management Cycle [s]")]
        [Description("The number of seconds after which each trigger should be inspected again.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        [System.ComponentModel.DataAnnotations.Range(30, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int TriggerManagementCycleSeconds
        {
            get
            {
                return this.triggerManagementCycleSeconds;
            }
            set
            {
                SetProperty(ref this.triggerManagementCycleSeconds, value, "TriggerManagementCycleSeconds");
            }
        }



        /// <summary>
        /// SetProperty only sees whole-list replacement through this setter. Calling Add or Remove
        /// on the list returned by the getter changes its contents in place without passing through
        /// SetProperty.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Action Triggers")]
        [DisplayName("Triggers (please be patient, opens slow)")]
        [Description("The triggers to evaluate in the applications trigger mechanism. To edit triggers please click the drop down button on the right. Please be patient the trigger edit window is very slow to open an operate!")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(2)]
        public List<TriggerEntity> TriggerEntities
        {
            get
            {
                return this.triggerEntities;
            }
            set
            {
                SetProperty(ref this.triggerEntities, value, "TriggerEntities");
            }
        }



        /// <summary>
        /// There is no range and no fallback, so an unset value reads as 0 seconds.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("Update Frequency Seconds")]
        [Description("Determines after how many seconds the weather data will be updated again.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public int WeatherUpdateFrequencySeconds
        {
            get
            {
                return this.weatherUpdateFrequencySeconds;
            }
            set
            {
                SetProperty(ref this.weatherUpdateFrequencySeconds, value, "WeatherUpdateFrequencySeconds");
            }
        }



        /// <summary>
        /// Changing the source does not touch the OpenWeatherMap or ASCOM settings below. Each
        /// setter here stores only its own field, so the values for the unselected provider stay as
        /// they were.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("Source of Weather Information")]
        [Description("Determines where the weather information is taken from. Currently OpenWeatherMap and ASCOM Observation Conditions are supported.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(2)]
        public WeatherInfoSource WeatherInfoSource
        {
            get
            {
                return this.weatherInfoSource;
            }
            set
            {
                SetProperty(ref this.weatherInfoSource, value, "WeatherInfoSource");
            }
        }
        private WeatherInfoSource weatherInfoSource;


        /// <summary>
        /// DefaultValueAttribute is metadata only and does not assign the value to
        /// openWeatherMapApiUrl by itself. The grid can use it to tell a changed value from the
        /// default and to offer a reset.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("    OpenWeatherMap API Url")]
        [Description("Do not change this. Only needs changing if in the future OpenWeatherMap would decide to change the API Url. If you have mistakenly change this please reset to: http://api.openweathermap.org/data/2.5/weather for the 2.5 API and https://api.openweathermap.org/data/3.0/onecall for the 3.0 API")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(3)]
        [DefaultValue("http://api.openweathermap.org/data/2.5/weather")]
        public string OpenWeatherMapApiUrl
        {
            get
            {
                return this.openWeatherMapApiUrl;
            }
            set
            {
                SetProperty(ref this.openWeatherMapApiUrl, value, "OpenWeatherMapApiUrl");
            }
        }


        /// <summary>
        /// The key is stored exactly as entered with no trimming, so spaces pasted along with it
        /// are kept.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("    OpenWeatherMap API Key")]
        [Description("If you are using OpenWeatherMap as your weather source you have to sign up to the open weather map website and create an API key there (https://openweathermap.org/appid). Once created you need to save the API key here.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(4)]
        public string OpenWeatherMapApiKey
        {
            get
            {
                return this.openWeatherMapApiKey;
            }
            set
            {
                SetProperty(ref this.openWeatherMapApiKey, value, "OpenWeatherMapApiKey");
            }
        }
        private string openWeatherMapApiKey;



        /// <summary>
        /// The custom ASCOM observing-conditions editor fills in this string. The property itself
        /// treats it as opaque text and passes it through unchanged.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("    ASCOM Obs Conditions Source")]
        [Description("Here you can select and configure the ASCOM weather source to use for weather information.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(5)]
        [Editor(typeof(PropertyGridCustomEditors.PropertyGridAscomObservingConditionsEditor), typeof(PropertyGridCustomEditors.PropertyGridAscomObservingConditionsEditor))]
        public string AscomObservationConditionsSource
        {
            get
            {
                return this.ascomObservationConditionsSource;
            }
            set
            {
                SetProperty(ref this.ascomObservationConditionsSource, value, "AscomObservationConditionsSource");
            }
        }
        private string ascomObservationConditionsSource;



        /// <summary>
        /// This flag gates the two entries that follow. When it is false those entries may still
        /// hold values, since nothing here clears them.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("Use Alternative ASCOM Observing Conditions Source")]
        [Description("Only tick if you need to retrieve some weather data (e.g. sky conditions) from a different source than the main weather information. If left un-ticked all weather information will be taken from the main weather source.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(6)]
        public bool UseAlternativeAscomObservingConditionsSource
        {
            get
            {
                return this.useAlternativeAscomObservingConditionsSource;
            }
            set
            {
                SetProperty(ref this.useAlternativeAscomObservingConditionsSource, value, "UseAlternativeAscomObservingConditionsSource");
            }
        }
        private bool useAlternativeAscomObservingConditionsSource;


        /// <summary>
        /// This holds the same kind of value as AscomObservationConditionsSource and is picked with
        /// the same ASCOM editor. It is stored independently of it and of the flag above.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("    Alternative ASCOM Observing Conditions Source")]
        [Description("Only set if you need to retrieve some weather data (e.g. sky conditions) from a different source than the main weather information.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(7)]
        [Editor(typeof(PropertyGridCustomEditors.PropertyGridAscomObservingConditionsEditor), typeof(PropertyGridCustomEditors.PropertyGridAscomObservingConditionsEditor))]
        public string AlternativeAscomObservingConditionsSource
        {
            get
            {
                return this.alternativeAscomObservingConditionsSource;
            }
            set
            {
                SetProperty(ref this.alternativeAscomObservingConditionsSource, value, "AlternativeAscomObservingConditionsSource");
            }
        }
        private string alternativeAscomObservingConditionsSource;



        /// <summary>
        /// One string holds the property names to take from the alternative source. No splitting or
        /// separator is applied here, so the list format is defined by the code that reads it.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Weather Information")]
        [DisplayName("    Alternative ASCOM Obs Cond Properties to Use")]
        [Description("The observing condition properties to pull from alternative ASCOM weather source.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(8)]
        public string AlternativeAscomObservingConditionsSourcePropertiesToUse
        {
            get
            {
                return this.alternativeAscomObservingConditionsSourcePropertiesToUse;
            }
            set
            {
                SetProperty(ref this.alternativeAscomObservingConditionsSourcePropertiesToUse, value, "AlternativeAscomObservingConditionsSourcePropertiesToUse");
            }
        }
        private string alternativeAscomObservingConditionsSourcePropertiesToUse;


        /// <summary>
        /// Defaults to false, so logging stays off until it is ticked.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Logging")]
        [DisplayName("Enable Logging")]
        [Description("If ticked logging files will be created.")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public bool EnableLogging
        {
            get
            {
                return this.enableLogging;
            }
            set
            {
                SetProperty(ref this.enableLogging, value, "EnableLogging");
            }
        }
        private bool enableLogging;



        /// <summary>
        /// The 1,000 to 100,000,000 byte range, about 95 MiB at the top, fits easily in an int. The
        /// setter does not enforce the range, and an unset value reads as 0.
        /// </summary>
        [Browsable(true)]
        [System.ComponentModel.Category("Logging")]
        [DisplayName("Max Logfile Size [Bytes]")]
        [Description("The maximum size of an individual logging file in BYTES. If the size is exceeded the old file will be deleted and a new file will be created (i.e. the data will be lost).")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(3)]
        [System.ComponentModel.DataAnnotations.Range(1000, 100000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int LogFileMaxBytes
        {
            get
            {
                return this.logFileMaxBytes;
            }
            set
            {
                SetProperty(ref this.logFileMaxBytes, value, "LogFileMaxBytes");
            }
        }
        private int logFileMaxBytes;
    }
}
