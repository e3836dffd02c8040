/*
 * Holds the application's user-editable settings as bindable properties that an Xceed WPF Toolkit
 * PropertyGrid displays and edits. Every property except DummyPropertyForGetLatLong stores its
 * value through SetProperty from BindableEntityBase. Attributes on each property decide whether
 * the grid shows it, in which category, with what label, help text, position and editor, and which
 * DataAnnotations range a validator checks. Rows marked Browsable(false) stay readable and
 * writable from code but are hidden from the grid. Getters return the stored value unchanged,
 * except TemporaryDirectory, which substitutes the system temp path, and
 * DummyPropertyForGetLatLong, which stores nothing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using SyvoMex.Common.Infrastructure.CustomAttributes;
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

        
        /// <summary>
        /// Heads the "Camera" category with PropertyOrder 1. Rows in a category are sorted by
        /// PropertyOrder, not by where they appear in this file, so every driver-specific row below
        /// sits beneath this one. Changing the Category text moves a row into a different group.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Camera Type")]
        [Description("The type of camera (driver) to use for image acquisition. The camera specific settings below are shown for the selected camera type.")]
        [PropertyOrder(1)]
        public CameraType CameraTypeInUse
        {
            // Returns the stored enum value unchanged; the getter does no mapping or defaulting.
            get { return cameraTypeInUse; }
            // Every plain setter in this class follows the same pattern: it passes the backing
            // field by reference and the new value to SetProperty, so every write goes through one
            // path.
            set { SetProperty(ref cameraTypeInUse, value); }
        }

        /// <summary>
        /// PropertyOrder 2 is followed by 5. Orders 3 and 4 are unused, so a new row can be placed
        /// between the sensor type and the white balance rows without renumbering anything.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Camera Sensor Type")]
        [Description("The sensor type of the camera i.e. monochrome or the bayer pattern of a colour sensor. The colour settings below are only used for colour sensors.")]
        [PropertyOrder(2)]
        public CameraSensorType CameraSensorType
        {
            get { return cameraSensorType; }
            set { SetProperty(ref cameraSensorType, value); }
        }

        /// <summary>
        /// The leading spaces in DisplayName are part of the label text and indent it under the
        /// sensor type row in the grid. No Range is declared and the setter does not clamp, so any
        /// int, including a negative one, is stored.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    White Balance Red")]
        [Description("Colour sensors only. The red white balance adjustment in percent applied to the acquired image (0 = no adjustment).")]
        [PropertyOrder(5)]
        public int WhiteBalanceRed
        {
            get { return whiteBalanceRed; }
            set { SetProperty(ref whiteBalanceRed, value); }
        }

        /// <summary>
        /// Orders 5, 6 and 7 keep the red, green and blue adjustments next to each other in the
        /// grid. Like red, the value is unbounded here.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    White Balance Green")]
        [Description("Colour sensors only. The green white balance adjustment in percent applied to the acquired image (0 = no adjustment).")]
        [PropertyOrder(6)]
        public int WhiteBalanceGreen
        {
            get { return whiteBalanceGreen; }
            set { SetProperty(ref whiteBalanceGreen, value); }
        }

        /// <summary>
        /// Same unbounded int pattern as red and green, at order 7.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    White Balance Blue")]
        [Description("Colour sensors only. The blue white balance adjustment in percent applied to the acquired image (0 = no adjustment).")]
        [PropertyOrder(7)]
        public int WhiteBalanceBlue
        {
            get { return whiteBalanceBlue; }
            set { SetProperty(ref whiteBalanceBlue, value); }
        }

        /// <summary>
        /// Order 8 places this row after the three balance values. No Range is declared, so any int
        /// is stored, including one larger than the pixel values it is subtracted from.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Remove Pedestal Value")]
        [Description("Colour sensors only. The pedestal (offset) value that will be removed from the pixel values during the white balance adjustment.")]
        [PropertyOrder(8)]
        public int RemovePedestalValue
        {
            get { return removePedestalValue; }
            set { SetProperty(ref removePedestalValue, value); }
        }

        /// <summary>
        /// Order 9 puts this toggle directly above its adjustment-point row at order 10. That row's
        /// label uses eight leading spaces instead of four, which shows it as a child of this
        /// toggle.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Auto White Balance")]
        [Description("Colour sensors only. If ticked the white balance of the output images will be adjusted automatically and the fixed white balance values above will not be used.")]
        [PropertyOrder(9)]
        public bool CameraAutoWhiteBalanceEnable
        {
            get { return cameraAutoWhiteBalanceEnable; }
            set { SetProperty(ref cameraAutoWhiteBalanceEnable, value); }
        }

        /// <summary>
        /// RangeAttribute fills {1} and {2} with its minimum and maximum, so the message reads
        /// "Value must be between 1 and 100." Zero is outside this range, unlike the fixed white
        /// balance values above. The setter does not clamp, so a value such as 150 is still stored
        /// and only reported where DataAnnotations validation runs.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("        Auto White Balance Adjustment Point %")]
        [Description("The percentage of the histogram used as the reference point for the automatic white balance adjustment.")]
        [PropertyOrder(10)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int CameraAutoWhiteBalanceAdjustmentPointPercent
        {
            get { return cameraAutoWhiteBalanceAdjustmentPointPercent; }
            set { SetProperty(ref cameraAutoWhiteBalanceAdjustmentPointPercent, value); }
        }

        /// <summary>
        /// Order 15 follows a gap after order 10. The monochrome cosmetic correction toggle heads
        /// its own small group of indented rows at orders 16 and 17.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Apply Cosmetic Correction")]
        [Description("Monochrome sensors only. If ticked hot pixels will be removed from the images (cosmetic correction).")]
        [PropertyOrder(15)]
        public bool ApplyCosmeticCorrection
        {
            get { return applyCosmeticCorrection; }
            set { SetProperty(ref applyCosmeticCorrection, value); }
        }

        /// <summary>
        /// A double with no Range attribute, so fractional thresholds such as 2.5 are stored as
        /// given and nothing here rejects zero or negative values.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Hot Pixel Sigma Threshold")]
        [Description("A pixel is treated as a hot pixel if its value exceeds the mean of its surrounding pixels by this number of standard deviations.")]
        [PropertyOrder(16)]
        public double CosmeticCorrectionHotSigmaThreshold
        {
            get { return cosmeticCorrectionHotSigmaThreshold; }
            set { SetProperty(ref cosmeticCorrectionHotSigmaThreshold, value); }
        }

        /// <summary>
        /// The radius is an int with no Range, so zero and negative values are stored unchanged.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Hot Pixel Sigma Radius")]
        [Description("The radius in pixel of the surrounding area used for the hot pixel detection.")]
        [PropertyOrder(17)]
        public int CosmeticCorrectionHotSigmaRadius
        {
            get { return cosmeticCorrectionHotSigmaRadius; }
            set { SetProperty(ref cosmeticCorrectionHotSigmaRadius, value); }
        }

        /// <summary>
        /// Order 20 starts the colour-only processing toggles. Smoothing and colour cosmetic
        /// correction each pair a bool at an even order with an indented factor row at the next odd
        /// order.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Apply Color Smoothing")]
        [Description("Colour sensors only. If ticked colour noise will be smoothed in the output images.")]
        [PropertyOrder(20)]
        public bool ApplyColorSmoothing
        {
            get { return applyColorSmoothing; }
            set { SetProperty(ref applyColorSmoothing, value); }
        }

        /// <summary>
        /// An unbounded double; the strength is stored exactly as entered.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Color Smoothing Factor")]
        [Description("The strength of the colour smoothing.")]
        [PropertyOrder(21)]
        public double ColorSmoothingFactor
        {
            get { return colorSmoothingFactor; }
            set { SetProperty(ref colorSmoothingFactor, value); }
        }

        /// <summary>
        /// Order 22 sits between the smoothing factor at 21 and this toggle's own factor at 23.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Apply Color Cosmetic Correction")]
        [Description("Colour sensors only. If ticked hot pixels will be removed from the colour images (cosmetic correction).")]
        [PropertyOrder(22)]
        public bool ApplyColorCosmeticCorrection
        {
            get { return applyColorCosmeticCorrection; }
            set { SetProperty(ref applyColorCosmeticCorrection, value); }
        }

        /// <summary>
        /// An unbounded double, like the smoothing factor.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("    Color Cosmetic Correction Factor")]
        [Description("The strength of the colour cosmetic correction.")]
        [PropertyOrder(23)]
        public double ColorCosmeticCorrectionFactor
        {
            get { return colorCosmeticCorrectionFactor; }
            set { SetProperty(ref colorCosmeticCorrectionFactor, value); }
        }

        /// <summary>
        /// Orders 30 to 35 form the ZWO block. Gain, offset and USB limit are plain ints with no
        /// Range, so the setters accept any value.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO Gain")]
        [Description("The gain value used by the ZWO camera driver.")]
        [PropertyOrder(30)]
        public int ZwoCameraGain
        {
            get { return zwoCameraGain; }
            set { SetProperty(ref zwoCameraGain, value); }
        }

        /// <summary>
        /// Order 31 within the ZWO block; the int is stored without range checks.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO Offset")]
        [Description("The offset value used by the ZWO camera driver.")]
        [PropertyOrder(31)]
        public int ZwoCameraOffset
        {
            get { return zwoCameraOffset; }
            set { SetProperty(ref zwoCameraOffset, value); }
        }

        /// <summary>
        /// Order 32; unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO USB Limit")]
        [Description("The USB bandwidth limit used by the ZWO camera driver.")]
        [PropertyOrder(32)]
        public int ZwoCameraUsbLimit
        {
            get { return zwoCameraUsbLimit; }
            set { SetProperty(ref zwoCameraUsbLimit, value); }
        }

        /// <summary>
        /// The ZWO driver's own balance values at orders 33 and 34 are separate from the
        /// percentage-based WhiteBalanceRed/Green/Blue rows higher in the category.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO Red Balance")]
        [Description("The red balance value used by the ZWO camera drivers own white balance mechanism.")]
        [PropertyOrder(33)]
        public int ZwoCameraRedBalance
        {
            get { return zwoCameraRedBalance; }
            set { SetProperty(ref zwoCameraRedBalance, value); }
        }

        /// <summary>
        /// Order 34; unbounded int, like the red balance.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO Blue Balance")]
        [Description("The blue balance value used by the ZWO camera drivers own white balance mechanism.")]
        [PropertyOrder(34)]
        public int ZwoCameraBlueBalance
        {
            get { return zwoCameraBlueBalance; }
            set { SetProperty(ref zwoCameraBlueBalance, value); }
        }

        /// <summary>
        /// A single bool selects between two sample formats: true means RAW8 and false means RAW16.
        /// The property name is kept exactly as spelled.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("ZWO Use 8bit instead of 16bit")]
        [Description("If ticked the ZWO camera will take 8 bit (RAW8) images. If unticked the camera will take 16 bit (RAW16) images.")]
        [PropertyOrder(35)]
        public bool ZwoCameraUseRaw8InstedOfRaw16
        {
            get { return zwoCameraUseRaw8InstedOfRaw16; }
            set { SetProperty(ref zwoCameraUseRaw8InstedOfRaw16, value); }
        }

        /// <summary>
        /// A nullable double, where null means no lower boundary. RangeAttribute treats null as
        /// valid, so an empty row passes validation, while a set value must lie within 0 to 999999.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Exposure Time Exclusion Lower Boundary [ms]")]
        [Description("Leave empty if not required. Exposure times between this value and the upper boundary below will not be used (e.g. exposure times at which the camera fails to take images).")]
        [PropertyOrder(37)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public double? ExposureTimeExclusionLowerBoundaryMilliseconds
        {
            // Returns null unchanged when no boundary is set; callers must handle the null case
            // themselves.
            get { return exposureTimeExclusionLowerBoundaryMilliseconds; }
            set { SetProperty(ref exposureTimeExclusionLowerBoundaryMilliseconds, value); }
        }

        /// <summary>
        /// Independent of the lower boundary. Neither setter compares the two values, and no
        /// attribute requires lower to be less than or equal to upper.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Exposure Time Exclusion Upper Boundary [ms]")]
        [Description("Leave empty if not required. Exposure times between the lower boundary above and this value will not be used (e.g. exposure times at which the camera fails to take images).")]
        [PropertyOrder(38)]
        [Range(0, 999999, ErrorMessage = "Value must be between {1} and {2}.")]
        public double? ExposureTimeExclusionUpperBoundaryMilliseconds
        {
            get { return exposureTimeExclusionUpperBoundaryMilliseconds; }
            set { SetProperty(ref exposureTimeExclusionUpperBoundaryMilliseconds, value); }
        }

        /// <summary>
        /// Orders 50 to 55 form the QHY block. Unlike ZWO, QHY has red, green and blue balance
        /// rows, and all six values are unbounded ints.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY Gain")]
        [Description("The gain value used by the QHY camera driver.")]
        [PropertyOrder(50)]
        public int QhyCameraGain
        {
            get { return qhyCameraGain; }
            set { SetProperty(ref qhyCameraGain, value); }
        }

        /// <summary>
        /// Order 51; unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY Red Balance")]
        [Description("The red balance value used by the QHY camera drivers own white balance mechanism.")]
        [PropertyOrder(51)]
        public int QhyCameraRedBalance
        {
            get { return qhyCameraRedBalance; }
            set { SetProperty(ref qhyCameraRedBalance, value); }
        }

        /// <summary>
        /// Order 52. QHY is the only driver block before the SvBony rows with its own green
        /// balance.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY Green Balance")]
        [Description("The green balance value used by the QHY camera drivers own white balance mechanism.")]
        [PropertyOrder(52)]
        public int QhyCameraGreenBalance
        {
            get { return qhyCameraGreenBalance; }
            set { SetProperty(ref qhyCameraGreenBalance, value); }
        }

        /// <summary>
        /// Order 53; unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY Blue Balance")]
        [Description("The blue balance value used by the QHY camera drivers own white balance mechanism.")]
        [PropertyOrder(53)]
        public int QhyCameraBlueBalance
        {
            get { return qhyCameraBlueBalance; }
            set { SetProperty(ref qhyCameraBlueBalance, value); }
        }

        /// <summary>
        /// Order 54; unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY Offset")]
        [Description("The offset value used by the QHY camera driver.")]
        [PropertyOrder(54)]
        public int QhyCameraOffset
        {
            get { return qhyCameraOffset; }
            set { SetProperty(ref qhyCameraOffset, value); }
        }

        /// <summary>
        /// Order 55 closes the QHY block; the USB traffic value is stored without range checks.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("QHY USB Traffic")]
        [Description("The USB traffic value used by the QHY camera driver.")]
        [PropertyOrder(55)]
        public int QhyCameraUsbTraffic
        {
            get { return qhyCameraUsbTraffic; }
            set { SetProperty(ref qhyCameraUsbTraffic, value); }
        }

        /// <summary>
        /// Order 60 starts the Altair block. The property and its enum type share the same name,
        /// AltairCameraOperationMode.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Altair Operation Mode")]
        [Description("The mode used to get images from the Altair camera driver (Pull or Push).")]
        [PropertyOrder(60)]
        public AltairCameraOperationMode AltairCameraOperationMode
        {
            get { return altairCameraOperationMode; }
            set { SetProperty(ref altairCameraOperationMode, value); }
        }

        /// <summary>
        /// Order 61. True forces 8 bit and false leaves the bit depth at the maximum the camera
        /// offers.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Altair Use 8bit instead of max available")]
        [Description("If ticked the Altair camera will take 8 bit images. If unticked the camera will take images at maximum bit depth.")]
        [PropertyOrder(61)]
        public bool AltairCameraForce8Bit
        {
            get { return altairCameraForce8Bit; }
            set { SetProperty(ref altairCameraForce8Bit, value); }
        }

        /// <summary>
        /// Order 62; an unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Altair Offset")]
        [Description("The offset (black level) value used by the Altair camera driver.")]
        [PropertyOrder(62)]
        public int AltairCameraOffset
        {
            get { return altairCameraOffset; }
            set { SetProperty(ref altairCameraOffset, value); }
        }

        /// <summary>
        /// ExpandableObject makes the grid show this entity's own properties as nested child rows
        /// under this one. The stored reference may be null, which the description ties to
        /// automatic server discovery.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("INDIGO Server Connection")]
        [Description("Leave empty to discover the INDIGO server automatically. Otherwise the IP address and port of the INDIGO server to connect to.")]
        [PropertyOrder(70)]
        [ExpandableObject]
        public IndigoServerConnectionEntity IndigoServerConnectionOverrideEntity
        {
            get { return indigoServerConnectionOverrideEntity; }
            set { SetProperty(ref indigoServerConnectionOverrideEntity, value); }
        }

        /// <summary>
        /// The unit is given only by the name (seconds). No Range is declared, so zero and negative
        /// timeouts are stored as entered.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("INDIGO Connection Timeout")]
        [Description("The time to wait for the INDIGO server to respond.")]
        [PropertyOrder(71)]
        public int IndigoServerConnectionTimeoutSeconds
        {
            get { return indigoServerConnectionTimeoutSeconds; }
            set { SetProperty(ref indigoServerConnectionTimeoutSeconds, value); }
        }

        /// <summary>
        /// The extension string is stored exactly as given. This setter does not normalise case or
        /// strip a leading dot, so "NEF", "nef" and ".NEF" remain distinct values.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Raw File Extension")]
        [Description("The file name extension of the raw image files read by the raw file reader camera e.g. NEF, FIT or CR2.")]
        [PropertyOrder(75)]
        public string RawFileReaderCameraRawfileExtension
        {
            get { return rawFileReaderCameraRawfileExtension; }
            set { SetProperty(ref rawFileReaderCameraRawfileExtension, value); }
        }

        /// <summary>
        /// Order 76. The bit depth is an unbounded int, stored independently of the
        /// BitsPerPixelOverride rows further down.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Raw File Bit Depth")]
        [Description("The bit depth of the raw image files read by the raw file reader camera.")]
        [PropertyOrder(76)]
        public int RawFileReaderCameraBitDepth
        {
            get { return rawFileReaderCameraBitDepth; }
            set { SetProperty(ref rawFileReaderCameraBitDepth, value); }
        }

        /// <summary>
        /// Order 77; an enum that selects where the image time comes from, stored unchanged.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Raw File Date/Time Source")]
        [Description("Where the raw file reader camera takes the image date and time from: the camera time or the creation time of the file on the PC.")]
        [PropertyOrder(77)]
        public RawFileReaderCameraCreationDateTimeSource RawFileReaderCameraCreationDateTimeSource
        {
            get { return rawFileReaderCameraCreationDateTimeSource; }
            set { SetProperty(ref rawFileReaderCameraCreationDateTimeSource, value); }
        }

        /// <summary>
        /// Order 78. The archive destination is OriginalFilesKeepFolder, which lives in the
        /// "Original Image Archiving" category.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Archive Original Raw Files")]
        [Description("If ticked the raw files read by the raw file reader camera will be copied to the folder set for archiving original files.")]
        [PropertyOrder(78)]
        public bool RawFileReaderCameraArchiveOriginal
        {
            get { return rawFileReaderCameraArchiveOriginal; }
            set { SetProperty(ref rawFileReaderCameraArchiveOriginal, value); }
        }

        /// <summary>
        /// Order 79 closes the raw file reader block. No Range is declared, so a blackpoint larger
        /// than the pixel values is still stored.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("Raw File Blackpoint")]
        [Description("The value that will be subtracted from every pixel of the raw image files read by the raw file reader camera.")]
        [PropertyOrder(79)]
        public int RawFileReaderCameraRawBlackpoint
        {
            get { return rawFileReaderCameraRawBlackpoint; }
            set { SetProperty(ref rawFileReaderCameraRawBlackpoint, value); }
        }

        /// <summary>
        /// Orders 85 to 87 start the SvBony block. Gain, offset and frame speed mode are unbounded
        /// ints.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Gain")]
        [Description("The gain value used by the SvBony camera driver.")]
        [PropertyOrder(85)]
        public int SvBonyCameraGain
        {
            get { return svBonyCameraGain; }
            set { SetProperty(ref svBonyCameraGain, value); }
        }

        /// <summary>
        /// Order 86; unbounded int.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Offset")]
        [Description("The offset (black level) value used by the SvBony camera driver.")]
        [PropertyOrder(86)]
        public int SvBonyCameraOffset
        {
            get { return svBonyCameraOffset; }
            set { SetProperty(ref svBonyCameraOffset, value); }
        }

        /// <summary>
        /// The frame speed mode is a plain int, not an enum, so any integer is stored.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Frame Speed Mode")]
        [Description("The frame speed mode used by the SvBony camera driver.")]
        [PropertyOrder(87)]
        public int SvBonyCameraFrameSpeed
        {
            get { return svBonyCameraFrameSpeed; }
            set { SetProperty(ref svBonyCameraFrameSpeed, value); }
        }

        /// <summary>
        /// Range(0, 511) is inclusive at both ends, so 0 and 511 pass and 512 fails. The SvBony
        /// green and blue balance rows carry the same range but are declared further down the file.
        /// They still sort after this row because of their orders, 95 and 100.
        /// </summary>
        [Browsable(true)]
        [Category("Camera")]
        [DisplayName("SvBony Red Balance")]
        [Description("The red balance value used by the SvBony camera drivers own white balance mechanism.")]
        [PropertyOrder(90)]
        [Range(0, 511, ErrorMessage = "Value must be between {1} and {2}.")]
        public int SvBonyCameraRedBalance
        {
            get { return svBonyCameraRedBalance; }
            set { SetProperty(ref svBonyCameraRedBalance, value); }
        }

        /// <summary>
        /// The Editor attribute makes the grid use PropertyGridFolderChooserEditor for this row
        /// instead of a plain text box. All five folder properties in this class use this same
        /// editor. Order 1 puts the save folder first in "Acquisition Settings - Main".
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Acquisition Save Folder")]
        [Description("The folder the acquired images (FITS files) will be saved to.")]
        [PropertyOrder(1)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string AcquisitionFileDirectory
        {
            // Returns the stored path as is. No existence check or trailing-separator
            // normalisation happens here.
            get { return acquisitionFileDirectory; }
            set { SetProperty(ref acquisitionFileDirectory, value); }
        }

        /// <summary>
        /// This row is in its own "Image Conversions" category. Its PropertyOrder 2 ranks it only
        /// within that category, so it does not compete with order 2 rows elsewhere.
        /// </summary>
        [Browsable(true)]
        [Category("Image Conversions")]
        [DisplayName("Image Conversions Output Folder")]
        [Description("The folder the converted images (jpg or png) will be saved to.")]
        [PropertyOrder(2)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string ProcessingOutputFolderPath
        {
            get { return processingOutputFolderPath; }
            set { SetProperty(ref processingOutputFolderPath, value); }
        }

        /// <summary>
        /// The only row shown in "Detection", at order 5.
        /// </summary>
        [Browsable(true)]
        [Category("Detection")]
        [DisplayName("Detection Output Folder")]
        [Description("The folder the images with detected meteors (line features) will be saved to.")]
        [PropertyOrder(5)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string DetectionOutputFolder
        {
            get { return detectionOutputFolder; }
            set { SetProperty(ref detectionOutputFolder, value); }
        }

        /// <summary>
        /// The only row shown in "Original Image Archiving". It is also the destination referenced
        /// by RawFileReaderCameraArchiveOriginal.
        /// </summary>
        [Browsable(true)]
        [Category("Original Image Archiving")]
        [DisplayName("Original Files Archive Folder")]
        [Description("The folder the original FITS files will be copied to when archiving of original files is enabled.")]
        [PropertyOrder(2)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string OriginalFilesKeepFolder
        {
            get { return originalFilesKeepFolder; }
            set { SetProperty(ref originalFilesKeepFolder, value); }
        }

        /// <summary>
        /// The only row shown in "Logging". The path is stored unvalidated, like every other folder
        /// property in this class.
        /// </summary>
        [Browsable(true)]
        [Category("Logging")]
        [DisplayName("Logging Folder")]
        [Description("The folder the log files will be written to.")]
        [PropertyOrder(2)]
        [Editor(typeof(PropertyGridFolderChooserEditor), typeof(PropertyGridFolderChooserEditor))]
        public string LoggingDirectory
        {
            get { return loggingDirectory; }
            set { SetProperty(ref loggingDirectory, value); }
        }

        /// <summary>
        /// Browsable(false) hides the row from the grid, ReadOnly(true) marks it read-only for any
        /// grid that does show it, and EditorBrowsable(Never) hides it from code completion. The
        /// property is still public, and code can read and set it normally.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string TemporaryDirectory
        {
            // When the stored value is null, empty or whitespace, the getter returns
            // Path.GetTempPath() instead. For example, after setting "   " the getter yields the
            // system temp folder, not "   ". A caller therefore always gets a usable path, but
            // cannot read back a blank value it stored.
            get { return string.IsNullOrWhiteSpace(temporaryDirectory) ? Path.GetTempPath() : temporaryDirectory; }
            // Stores the raw value, including null or whitespace. The fallback is applied only
            // when the value is read, so the stored field can differ from what the getter returns.
            set { SetProperty(ref temporaryDirectory, value); }
        }

        /// <summary>
        /// A hidden int that code reads and writes. Nothing here checks that the id refers to an
        /// existing camera.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int LastUsedCameraId
        {
            get { return lastUsedCameraId; }
            set { SetProperty(ref lastUsedCameraId, value); }
        }

        /// <summary>
        /// One of four hidden per-driver debayer quality flags for ZWO, QHY, SvBony and Altair.
        /// Each is a separate bool, so setting one leaves the others unchanged.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ZwoDebayerHighQuality
        {
            get { return zwoDebayerHighQuality; }
            set { SetProperty(ref zwoDebayerHighQuality, value); }
        }

        /// <summary>
        /// The QHY counterpart of the ZWO debayer flag.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool QhyDebayerHighQuality
        {
            get { return qhyDebayerHighQuality; }
            set { SetProperty(ref qhyDebayerHighQuality, value); }
        }

        /// <summary>
        /// The SvBony counterpart, hidden from the grid like the others.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SvBonyDebayerHighQuality
        {
            get { return svBonyDebayerHighQuality; }
            set { SetProperty(ref svBonyDebayerHighQuality, value); }
        }

        /// <summary>
        /// The Altair counterpart, and the last of the four debayer flags.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool AltairDebayerHighQuality
        {
            get { return altairDebayerHighQuality; }
            set { SetProperty(ref altairDebayerHighQuality, value); }
        }

        /// <summary>
        /// A hidden bool stored like any other. It is not grouped with the camera rows because it
        /// never appears in the grid.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ExternalSoftwareUseBacklash
        {
            get { return externalSoftwareUseBacklash; }
            set { SetProperty(ref externalSoftwareUseBacklash, value); }
        }

        /// <summary>
        /// Order 95. It is declared after the hidden properties, but it still appears right after
        /// the SvBony red balance (90) because the grid sorts by PropertyOrder. Same inclusive 0 to
        /// 511 range as red.
        /// </summary>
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


        /// <summary>
        /// Order 100; same inclusive 0 to 511 range as red and green.
        /// </summary>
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


        /// <summary>
        /// Order 105 closes the SvBony block. It mirrors AltairCameraForce8Bit: true forces 8 bit,
        /// false uses the maximum available depth.
        /// </summary>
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


        /// <summary>
        /// Order 115 places this toggle last in the "Camera" category, directly above its indented
        /// value row at 120.
        /// </summary>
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

        /// <summary>
        /// An unbounded int, stored whether or not UseBitsPerPixelOverride is ticked. The toggle
        /// and the value are independent properties.
        /// </summary>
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


        /// <summary>
        /// Order 6 follows AcquisitionFileDirectory (1). The indented rows at orders 7 to 10 hold
        /// settings that apply to only one mode each.
        /// </summary>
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

        /// <summary>
        /// A signed int with no Range, so both positive and negative minute offsets are accepted
        /// and stored as entered.
        /// </summary>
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

        /// <summary>
        /// Same signed, unbounded pattern as the start adjustment, applied to the sunrise end of
        /// the window.
        /// </summary>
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

        /// <summary>
        /// Range(0, 1439) covers every minute of one day: 1439 = 24 * 60 - 1, which is 23:59. For
        /// example, 22:30 gives 22 * 60 + 30 = 1350. A value of 1440 would be the next midnight and
        /// fails validation.
        /// </summary>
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

        /// <summary>
        /// Each bound is validated on its own, so a start of 1350 with an end of 390 is accepted
        /// even though the window then crosses midnight. No attribute relates the start to the end.
        /// </summary>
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

        /// <summary>
        /// The upper bound of 999999 ms is just under 16 minutes 40 seconds (999999 / 60000 ≈ 16.67
        /// minutes). The same number is read as a pause or as an interval depending on
        /// FixedIntervalMode at order 13.
        /// </summary>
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

        /// <summary>
        /// A single bool selects how PauseBetweenAquisitionsMilliseconds is read. The two rows are
        /// independent properties, and neither setter touches the other.
        /// </summary>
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

        /// <summary>
        /// Exists only to host PropertyGridGetLocationEditor in a grid row. Order 16 puts that row
        /// directly above longitude (17) and latitude (18).
        /// </summary>
        [Browsable(true)]
        [Category("Acquisition Settings - Main")]
        [DisplayName("Get Current Location")]
        [Description("The app will attempt to get the current location from your computer.")]
        [PropertyOrder(16)]
        [Editor(typeof(Common.Infrastructure.PropertyGridCustomEditors.PropertyGridGetLocationEditor), typeof(Common.Infrastructure.PropertyGridCustomEditors.PropertyGridGetLocationEditor))]
        public string DummyPropertyForGetLatLong
        {
            // Always returns an empty string, whatever was set before.
            get { return string.Empty; }
            // Discards the value. Unlike every other setter in this class, it never calls
            // SetProperty, so writes to this row change no stored state.
            set { }
        }

        /// <summary>
        /// Range(-180, 180) is inclusive, so 58.4059 passes and 200 fails. The sign carries the
        /// hemisphere, so the value is stored without conversion.
        /// </summary>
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

        /// <summary>
        /// Range(-90, 90) is inclusive, so 23.5859 passes and -91 fails. The property name is kept
        /// exactly as spelled.
        /// </summary>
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

        /// <summary>
        /// The prefix is stored without validation. Characters that are not allowed in file names
        /// are not filtered by this setter.
        /// </summary>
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

        /// <summary>
        /// A single bool selects which of two timestamps becomes the image time, and that time also
        /// feeds the file name.
        /// </summary>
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

        /// <summary>
        /// A nullable short, where null means gain is not set. The upper bound 32767 equals
        /// short.MaxValue, so the range allows every non-negative short. RangeAttribute treats null
        /// as valid, while a negative value fails.
        /// </summary>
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

        /// <summary>
        /// Same nullable short and range as the daytime gain. The two gains are independent, and
        /// null in one does not affect the other.
        /// </summary>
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

        /// <summary>
        /// Range(-180, 180) minutes lets the transition move up to three hours to either side of
        /// sunrise or sunset. Zero is inside the range.
        /// </summary>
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

        /// <summary>
        /// Range(0, 180) rejects negative periods. Zero is valid and is described as an instant
        /// switch.
        /// </summary>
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

        /// <summary>
        /// Order 90 places this toggle well below the acquisition timing rows in the same category.
        /// </summary>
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

        /// <summary>
        /// Range(1, 8) rejects 0. For example, 3 means 3x3 binning.
        /// </summary>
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

        /// <summary>
        /// The only property in this class that carries AdvancedSetting(true); every other row
        /// lacks that attribute.
        /// </summary>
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


        /// <summary>
        /// Uses the same 0 to 1439 minutes-after-midnight scale as the fixed acquisition times. For
        /// example, 22:30 gives 1350.
        /// </summary>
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

        /// <summary>
        /// Validated separately from the pause start, so a start of 1350 with an end of 270 (04:30)
        /// is accepted even though the pause then spans midnight.
        /// </summary>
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


        /// <summary>
        /// A plain bool stored unchanged. The property name is kept exactly as spelled.
        /// </summary>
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

        /// <summary>
        /// Range(1, 60) rejects 0 and caps the idle check at once per hour. For example, 5 means a
        /// check every five minutes.
        /// </summary>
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

        /// <summary>
        /// Order 2 here is below ExposureTimeMilliseconds (order 1), so the time row appears above
        /// the mode row even though it is declared after it.
        /// </summary>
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

        /// <summary>
        /// A double, so fractional values such as 0.01 ms can be stored. With ExposureMode set to
        /// median tracker, this value is read as the starting exposure time.
        /// </summary>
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

        /// <summary>
        /// A fraction from 0 to 1, not a percentage: 15 % is entered as 0.15. This differs from
        /// CameraAutoWhiteBalanceAdjustmentPointPercent, which uses 1 to 100.
        /// </summary>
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

        /// <summary>
        /// The lower bound is 0, so a minimum exposure of zero passes validation.
        /// </summary>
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

        /// <summary>
        /// This Range uses the double overload with a lower bound of 0.001, so a maximum of 0 fails
        /// while the minimum row accepts 0. No attribute requires the minimum to be at most the
        /// maximum.
        /// </summary>
        [Browsable(true)]
        [Category("Exposure Time: Fixed / Auto")]
        [DisplayName("    Maximum Exposure Time [ms]")]
        [Description("The maximum exposure time (in milliseconds) that will be auto-set i.e. even if the required target has not been reached the exposure time will not be increased beyond this value.")]
        [PropertyOrder(5)]
        [Range(0.001, 999999d, ErrorMessage = "Value must be between {1} and {2}.")]
        public double AutoExposureTimeMaxValueMilliseconds
        {
            // Returns the stored bound unchanged. Enforcing it against the chosen exposure time is
            // left to the code that reads it.
            get { return autoExposureTimeMaxValueMilliseconds; }
            set { SetProperty(ref autoExposureTimeMaxValueMilliseconds, value); }
        }
        #endregion
    }
}
