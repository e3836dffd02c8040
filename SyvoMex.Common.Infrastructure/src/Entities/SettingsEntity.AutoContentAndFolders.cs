using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    public partial class SettingsEntity : BindableEntityBase
    {
        #region Auto Content Creation - VIDEO / STAR TRAIL

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("     Video Filename (no extension)")]
        [Description("The file name to use for the auto created video without extension. To create unique video file names for created video files please use 'Add Date Info to Viedo Filename' option, otherwise all created video files will be created with the same name and overwrite each other (unless image conversion images are created in subfolders for each session).")]
        [PropertyOrder(4)]
        public string ImageProcessingOutputVideoName
        {
            get { return imageProcessingOutputVideoName; }
            set { SetProperty(ref imageProcessingOutputVideoName, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Add Date Info to Video Filename")]
        [Description("If ticked the created video file name will have the session dates appended to the file name. This will create unique file names for each session.")]
        [PropertyOrder(5)]
        public bool ImageProcessingOutputVideoNameAppendDateInfo
        {
            get { return imageProcessingOutputVideoNameAppendDateInfo; }
            set { SetProperty(ref imageProcessingOutputVideoNameAppendDateInfo, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Video Format")]
        [Description("The video format the video file will be created in. Please note that irrespective of the chosen video format the video will be encoded via the x264 encoder i.e. file sizes will be similar.")]
        [PropertyOrder(6)]
        public VideoOutputFormat ImageProcessingOutputVideoFormat
        {
            get { return imageProcessingOutputVideoFormat; }
            set { SetProperty(ref imageProcessingOutputVideoFormat, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Frames per Second")]
        [Description("The number of frames to display per second of video.")]
        [PropertyOrder(7)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingOutputVideoFramesPerSecond
        {
            get { return imageProcessingOutputVideoFramesPerSecond; }
            set { SetProperty(ref imageProcessingOutputVideoFramesPerSecond, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Video Quality")]
        [Description("The output quality of the video in range 0 to 51 where 0 is best and 51 is worst. File size varies greatly with this setting! The default is 23 and the recommended range is 18 to 28. A video created with this setting at 18 will be almost lossless in appearance and any further reduction will not yield much gain but create very large files.")]
        [PropertyOrder(8)]
        [Range(0, 51, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingOutputVideoQuality
        {
            get { return imageProcessingOutputVideoQuality; }
            set { SetProperty(ref imageProcessingOutputVideoQuality, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Output Width - Scaling")]
        [Description("If left empty the video resolution will the same as the image resolution (no scaling). To scale the video resolution please enter the desired output width in pixel (the aspect ratio will be maintained). The set output width MUST be an 'Even' number, larger than 200 and smaller than the input image width.")]
        [PropertyOrder(9)]
        [Range(200, 99999, ErrorMessage = "Value must be between {1} and {2}.")]
        public int? ImageProcessingOutputVideoWidth
        {
            get { return imageProcessingOutputVideoWidth; }
            set { SetProperty(ref imageProcessingOutputVideoWidth, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    DELETE Video File After FTP Transfer")]
        [Description("If ticked the created video file will be DELETED after the ftp transfer has been completed successfully. If the transfer fails the file will not be deleted and remain in the folder.")]
        [PropertyOrder(10)]
        public bool ImageProcessingOutputVideoDeleteAfterFtp
        {
            get { return imageProcessingOutputVideoDeleteAfterFtp; }
            set { SetProperty(ref imageProcessingOutputVideoDeleteAfterFtp, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Video Codec Name")]
        [Description("If left empty the video will be created with the libx264 codec which should be suitable for most uses. If you would like to use a different codec then please enter the codec identifier here. Please note that the code identifier must be compatible with ffmpeg framework command line parameters.")]
        [PropertyOrder(11)]
        public string ImageProcessingOutputVideoCodec
        {
            get { return imageProcessingOutputVideoCodec; }
            set { SetProperty(ref imageProcessingOutputVideoCodec, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Video Pixel Format")]
        [Description("If left empty the video will be created with the yuv420p format which should be suitable for most uses. If you would like to use a different codec then please enter the format identifier here. Please note that the code identifier must be compatible with ffmpeg framework command line parameters.")]
        [PropertyOrder(12)]
        public string ImageProcessingOutputVideoPixelFormat
        {
            get { return imageProcessingOutputVideoPixelFormat; }
            set { SetProperty(ref imageProcessingOutputVideoPixelFormat, value); }
        }


        /* STAR TRAIL */
        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("Auto-Create Star Trail")]
        [Description("If enabled all images taken for a particular night will be converted into a star trail file at the end of the acquisition session. Please note that this video auto-creation only works for 'Night Time' and 'Fixed Time' acquistion modes (and not for 'Continuous').")]
        [PropertyOrder(15)]
        public bool ImageProcessingOutputCreateStarTrail
        {
            get { return imageProcessingOutputCreateStarTrail; }
            set { SetProperty(ref imageProcessingOutputCreateStarTrail, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Star Trail Start-time Offset")]
        [Description("The number of minutes after imaging starts at which the images should be included in the star trail image. For example if you are imaging night time mode and set this value to 60 then images will be included in the star trail from 1h after imaging for the night has started.")]
        [PropertyOrder(17)]
        [Range(0, 720, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingOutputStarTrailStartOffsetMinutes
        {
            get { return starTrailStartOffsetMinutes; }
            set { SetProperty(ref starTrailStartOffsetMinutes, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Star Trail End-time Offset")]
        [Description("The number of minutes before imaging ends up to which images should be included in the star trail image. For example if you are imaging in night time mode and set this value to 60 then images will be included in the star trail until 1h before imaging stops.")]
        [PropertyOrder(18)]
        [Range(0, 720, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingOutputStarTrailEndOffsetMinutes
        {
            get { return starTrailEndOffsetMinutes; }
            set { SetProperty(ref starTrailEndOffsetMinutes, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Transfer StarTrail via FTP")]
        [Description("If ticked the created star trail will be transferred via FTP using the 'Processed Images FTP Settings'.")]
        [PropertyOrder(20)]
        public bool FtpProcessedImagesStarTrail
        {
            get { return ftpProcessedImagesStarTrail; }
            set { SetProperty(ref ftpProcessedImagesStarTrail, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    StarTrail Filename (no extension)")]
        [Description("The file name to use for the auto created star trail without extension. To create unique file names for created star trails please use 'Add Date Info to StarTrail Filename' option, otherwise all created star trail files will be created with the same name and overwrite each other (unless image conversion images are created in subfolders for each session).")]
        [PropertyOrder(25)]
        public string ImageProcessingOutputStarTrailName
        {
            get { return imageProcessingOutputStarTrailName; }
            set { SetProperty(ref imageProcessingOutputStarTrailName, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    Add Date Info to StarTrail Filename")]
        [Description("If ticked the created star trail file name will have the session dates appended to the file name. This will create unique file names for each session.")]
        [PropertyOrder(30)]
        public bool ImageProcessingOutputStarTrailNameAppendDateInfo
        {
            get { return imageProcessingOutputStarTrailNameAppendDateInfo; }
            set { SetProperty(ref imageProcessingOutputStarTrailNameAppendDateInfo, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    StarTrail Image Output Format")]
        [Description("The format the star trail images should be created as.")]
        [PropertyOrder(35)]
        public ImageOutputFormat ImageProcessingOutputStarTrailImageFormat
        {
            get { return imageProcessingOutputStarTrailImageFormat; }
            set { SetProperty(ref imageProcessingOutputStarTrailImageFormat, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    StarTrail Jpg Quality")]
        [Description("The JPG output quality to used when creating star trail images. Range is 1 to 100. Will only be used if output format is set to JPG.")]
        [PropertyOrder(40)]
        [Range(1, 100, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ImageProcessingOutputStarTrailJpgQuality
        {
            get { return imageProcessingOutputStarTrailJpegQuality; }
            set { SetProperty(ref imageProcessingOutputStarTrailJpegQuality, value); }
        }

        [Browsable(true)]
        [Category("Auto Content Creation")]
        [DisplayName("    DELETE StarTrail File After FTP Transfer")]
        [Description("If ticked the created star trail file will be DELETED after the ftp transfer has been completed successfully. If the transfer fails the file will not be deleted and remain in the folder.")]
        [PropertyOrder(45)]
        public bool ImageProcessingOutputStarTrailDeleteAfterFtp
        {
            get { return imageProcessingOutputStarTrailDeleteAfterFtp; }
            set { SetProperty(ref imageProcessingOutputStarTrailDeleteAfterFtp, value); }
        }

        #endregion

        #region Folder Management - ORIGINAL FITS - FolderSize / ExpiryDate Strategy

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("Manage FITS Archive Folder")]
        [Description("If ticked the folder chosen to archive original FITS images will be managed.")]
        [PropertyOrder(1)]
        public bool ManageOriginalsFolder
        {
            get { return manageOriginalsFolder; }
            set { SetProperty(ref manageOriginalsFolder, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    FITS Archive Strategy")]
        [Description("The folder management strategy to use for original FITS file archive folder. FolderSize -> keeps folder under specified maximum size by deleteing old image/video if required. ExpiryDate -> deletes image/video files if they have been taken earlier than a specified expiry date.")]
        [PropertyOrder(2)]
        public FolderManagementStrategy OriginalsFolderManagementStrategy
        {
            get { return originalsFolderManagementStrategy; }
            set { SetProperty(ref originalsFolderManagementStrategy, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    FITS Archive Max Folder Size [MB]")]
        [Description("The maximum folder size in MEGABYTE. If the folder size is exceeded image and video files will be deleted (oldest first) to bring the folder size within limits. Only applies if 'FolderSize' strategy has been selected.")]
        [PropertyOrder(3)]
        [Range(100, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int OriginalsFolderManagementMaxSizeMegabyte
        {
            get { return originalsFolderManagementMaxSizeMegabyte; }
            set { SetProperty(ref originalsFolderManagementMaxSizeMegabyte, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    FITS Archive File Expiry Days")]
        [Description("The number of days an image file will be retained within the folder i.e. any image or video file that has been taken the set number of days before the current date will be deleted. Only applies if 'Expiry' strategy has been selected.")]
        [PropertyOrder(4)]
        [Range(1, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int OriginalsFolderManagementNumberOfDaysToExpiry
        {
            get { return originalsFolderManagementNumberOfDaysToExpiry; }
            set { SetProperty(ref originalsFolderManagementNumberOfDaysToExpiry, value); }
        }

        #endregion

        #region Folder Management - DETECTION - FolderSize / ExpiryDate Strategy

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("Manage Detection Folder")]
        [Description("If ticked the folder chosen to save detection images will be managed.")]
        [PropertyOrder(5)]
        public bool ManageDetectionFolder
        {
            get { return manageDetectionFolder; }
            set { SetProperty(ref manageDetectionFolder, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Detection Folder Strategy")]
        [Description("The folder management strategy to use for detection folder. FolderSize -> keeps folder under specified maximum size by deleteing old image/video if required. ExpiryDate -> deletes image/video files if they have been taken earlier than a specified expiry date.")]
        [PropertyOrder(6)]
        public FolderManagementStrategy DetectionFolderManagementStrategy
        {
            get { return detectionFolderManagementStrategy; }
            set { SetProperty(ref detectionFolderManagementStrategy, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Detection Folder Max Size [MB]")]
        [Description("The maximum detection folder size in megabyte. If the folder size is exceeded image and video files will be deleted (oldest first) to bring the folder size within limits. Only applies if 'FolderSize' strategy has been selected.")]
        [PropertyOrder(7)]
        [Range(100, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionFolderManagementMaxSizeMegabyte
        {
            get { return detectionFolderManagementMaxSizeMegabyte; }
            set { SetProperty(ref detectionFolderManagementMaxSizeMegabyte, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Detection Folder File Expiry Days")]
        [Description("The number of days an image file will be retained within the folder i.e. any image or video file that has been taken the set number of days before the current date will be deleted. Only applies if 'Expiry' strategy has been selected.")]
        [PropertyOrder(8)]
        [Range(1, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DetectionFolderManagementNumberOfDaysToExpiry
        {
            get { return detectionFolderManagementNumberOfDaysToExpiry; }
            set { SetProperty(ref detectionFolderManagementNumberOfDaysToExpiry, value); }
        }

        #endregion

        #region Folder Management - IMAGE CONVERSIONS - FolderSize / ExpiryDate Strategy

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("Manage Image Conversion Folder")]
        [Description("If ticked the folder chosen to save images conversions and auto-created videos will be managed.")]
        [PropertyOrder(9)]
        public bool ManageProcessingFolder
        {
            get { return manageProcessingFolder; }
            set { SetProperty(ref manageProcessingFolder, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Conversion Folder Strategy")]
        [Description("The folder management strategy to use for conversion folder. FolderSize -> keeps folder under specified maximum size by deleteing old image/video if required. ExpiryDate -> deletes image/video files if they have been taken earlier than a specified expiry date.")]
        [PropertyOrder(10)]
        public FolderManagementStrategy ProcessingFolderManagementStrategy
        {
            get { return processingFolderManagementStrategy; }
            set { SetProperty(ref processingFolderManagementStrategy, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Conversion Folder Max Size [MB]")]
        [Description("The maximum conversion folder size in megabyte. If the folder size is exceeded image and video files will be deleted (oldest first) to bring the folder size within limits. Only applies if 'FolderSize' strategy has been selected.")]
        [PropertyOrder(11)]
        [Range(100, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessingFolderManagementMaxSizeMegabyte
        {
            get { return processingFolderManagementMaxSizeMegabyte; }
            set { SetProperty(ref processingFolderManagementMaxSizeMegabyte, value); }
        }

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("    Conversion Folder File Expiry Days")]
        [Description("The number of days an image file will be retained within the folder i.e. any image or video file that has been taken the set number of days before the current date will be deleted. Only applies if 'Expiry' strategy has been selected.")]
        [PropertyOrder(12)]
        [Range(1, 10000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int ProcessingFolderManagementNumberOfDaysToExpiry
        {
            get { return processingFolderManagementNumberOfDaysToExpiry; }
            set { SetProperty(ref processingFolderManagementNumberOfDaysToExpiry, value); }
        }

        #endregion

        [Browsable(true)]
        [Category("Folder Management")]
        [DisplayName("Folder Management Cycle [s]")]
        [Description("The number of seconds after which each managed folder should be inspected again.")]
        [PropertyOrder(15)]
        [Range(30, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int FolderManagementCycleSeconds
        {
            get { return folderManagementCycleSeconds; }
            set { SetProperty(ref folderManagementCycleSeconds, value); }
        }

        [Browsable(true)]
        [Category("Star Overlay")]
        [DisplayName("Use Star Overlay Setup Tab")]
        [Description("If ticked the star overlay setup tab will be used to setup the star overlay. Using the star overlay tab is highly recommended and should be used for all new setups! This will automatically be ticked if the star overlay tab is used to setup the overlay.")]
        [PropertyOrder(1)]
        public bool UseProStarOverlay
        {
            get { return useProStarOverlay; }
            set { SetProperty(ref useProStarOverlay, value); }
        }

        [Browsable(true)]
        [Category("Star Overlay")]
        [DisplayName("Mapping Points")]
        [Description("Do NOT edit these settings manually. Please use the Star Overlay Tab to setup the PRO star overlay.")]
        [PropertyOrder(2)]
        public string ImageAltAzMappingPoints
        {
            get { return imageAltAzMappingPoints; }
            set { SetProperty(ref imageAltAzMappingPoints, value); }
        }

        [Browsable(true)]
        [Category("Star Overlay")]
        [DisplayName("Center X")]
        [Description("Do NOT edit these settings manually. Please use the Star Overlay Tab to setup the PRO star overlay.")]
        [PropertyOrder(3)]
        public int ImageAltAzMappingCenterPointX
        {
            get { return imageAltAzMappingCenterPointX; }
            set { SetProperty(ref imageAltAzMappingCenterPointX, value); }
        }

        [Browsable(true)]
        [Category("Star Overlay")]
        [DisplayName("Center Y")]
        [Description("Do NOT edit these settings manually. Please use the Star Overlay Tab to setup the PRO star overlay.")]
        [PropertyOrder(4)]
        public int ImageAltAzMappingCenterPointY
        {
            get { return imageAltAzMappingCenterPointY; }
            set { SetProperty(ref imageAltAzMappingCenterPointY, value); }
        }
    }
}
