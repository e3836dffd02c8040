/*
 * FTP/SFTP upload settings of one latest-image output (shown expanded in the latest image
 * setting). The password is kept encrypted in FtpAccess; FtpAccessPlain is the clear text shown in
 * the password editor and is not saved.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Polenter.Serialization;
using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    /// <summary>
    /// Every property setter ends in SetProperty, directly or through FtpAccessPlain, so the grid
    /// receives change notices and error notices.
    /// </summary>
    [Serializable]
    [DisplayName("FTP Settings")]
    public class FtpSettingsEntity : BindableEntityBase
    {
        private string ftpServer = string.Empty;
        private bool useSftpTransfer;
        private int? ftpPort;
        private string ftpDirectory = string.Empty;
        private string ftpUserName = string.Empty;
        /// <summary>
        /// ftpAccess holds the converted form that is saved, and ftpAccessPlain holds the readable
        /// form; the two setters below keep them in step.
        /// </summary>
        private string ftpAccess = string.Empty;
        private string ftpAccessPlain = string.Empty;
        private string ftpFileName = string.Empty;
        private bool ftpFileNameAddTimeStamp;
        /// <summary>
        /// The default of 60 lies inside the Range(5, 1800) on FtpTimeOutSeconds, the only
        /// validated property here, so a new entity has no errors.
        /// </summary>
        private int ftpTimeOutSeconds = 60;
        private bool ftpDoNoteDeleteFileBeforeReplace;

        /// <summary>
        /// The text is stored as entered; no trimming or check for slashes happens here.
        /// </summary>
        [Browsable(true)]
        [DisplayName("FTP Server")]
        [Description("The FTP server to transfer the latest image to. No trailing slashes.")]
        [PropertyOrder(1)]
        public string FtpServer { get { return this.ftpServer; } set { SetProperty(ref this.ftpServer, value); } }

        [Browsable(true)]
        [DisplayName("Use SFTP")]
        [Description("Tick if 'Secure File Transfer Protocol' should be used.")]
        [PropertyOrder(2)]
        public bool UseSftpTransfer { get { return this.useSftpTransfer; } set { SetProperty(ref this.useSftpTransfer, value); } }

        /// <summary>
        /// No Range applies, so GetErrors reports no error for any int, including 0 or a negative
        /// number.
        /// </summary>
        [Browsable(true)]
        [DisplayName("FTP/SFTP Port")]
        [Description("The port to use for FTP/SFTP transfers. If not set, 21 will be used for FTP transfers and 22 for SFTP transfers.")]
        [PropertyOrder(3)]
        public int? FtpPort { get { return this.ftpPort; } set { SetProperty(ref this.ftpPort, value); } }

        [Browsable(true)]
        [DisplayName("FTP Directory")]
        [Description("The directory on the FTP server where the image should be transferred to. Leave blank to transfer to the root directory.")]
        [PropertyOrder(4)]
        public string FtpDirectory { get { return this.ftpDirectory; } set { SetProperty(ref this.ftpDirectory, value); } }

        [Browsable(true)]
        [DisplayName("FTP User Name")]
        [Description("The user name to use when authenticating with the FTP server.")]
        [PropertyOrder(5)]
        public string FtpUserName { get { return this.ftpUserName; } set { SetProperty(ref this.ftpUserName, value); } }

        /// <summary>
        ///     The FTP password in plain text - only exposes the password to the UI, never saved
        /// </summary>
        [Browsable(true)]
        [DisplayName("FTP Password")]
        [Description("The password to use when authenticating with the FTP server.")]
        [PropertyOrder(6)]
        [Editor(typeof(PasswordEditor), typeof(PasswordEditor))]
        [ExcludeFromSerialization]
        public string FtpAccessPlain
        {
            get { return this.ftpAccessPlain; }
            // Converts first and then stores the plain text. ftpAccess is written directly without
            // a notice of its own, and only FtpAccessPlain is announced.
            set
            {
                this.ftpAccess = ValueConverters.StringConverter.Convert(value);
                SetProperty(ref this.ftpAccessPlain, value);
            }
        }

        /// <summary>
        ///     The encoded FTP password
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string FtpAccess
        {
            get { return this.ftpAccess; }
            // Setting the converted value, as a load does, fills the plain text through
            // FtpAccessPlain. That setter then writes ftpAccess again from Convert of the decoded
            // text.
            set
            {
                this.ftpAccess = value;

                FtpAccessPlain = ValueConverters.StringConverter.ConvertBack(value);
            }
        }

        /// <summary>
        /// No validation attribute applies, so an empty file name passes GetErrors.
        /// </summary>
        [Browsable(true)]
        [DisplayName("FTP File Name")]
        [Description("The file name of the latest image on the FTP server.")]
        [PropertyOrder(7)]
        public string FtpFileName { get { return this.ftpFileName; } set { SetProperty(ref this.ftpFileName, value); } }

        [Browsable(true)]
        [DisplayName("FTP File Name: Add Time Stamp")]
        [Description("Tick to add the image time stamp to the file name on the FTP server.")]
        [PropertyOrder(8)]
        public bool FtpFileNameAddTimeStamp { get { return this.ftpFileNameAddTimeStamp; } set { SetProperty(ref this.ftpFileNameAddTimeStamp, value); } }

        /// <summary>
        /// GetErrors formats the message with the range, so 3 or 2000 gives 'Value must be between
        /// 5 and 1800.', which also makes HasErrors true.
        /// </summary>
        [Browsable(true)]
        [DisplayName("FTP Timeout [s]")]
        [Description("The timeout in seconds to use when transferring the image to the FTP server.")]
        [PropertyOrder(9)]
        [Range(5, 1800, ErrorMessage = "Value must be between {1} and {2}.")]
        public int FtpTimeOutSeconds { get { return this.ftpTimeOutSeconds; } set { SetProperty(ref this.ftpTimeOutSeconds, value); } }

        [Browsable(true)]
        [DisplayName("FTP: Do not delete existing file")]
        [Description("When UN-ticked, an existing file of the same name on the FTP server is deleted before the upload. Tick if the server does not allow deleting files.")]
        [PropertyOrder(10)]
        public bool FtpDoNoteDeleteFileBeforeReplace { get { return this.ftpDoNoteDeleteFileBeforeReplace; } set { SetProperty(ref this.ftpDoNoteDeleteFileBeforeReplace, value); } }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(FtpServer) ? "(not set)" : (UseSftpTransfer ? "sftp://" : "ftp://") + FtpServer;
        }
    }
}
