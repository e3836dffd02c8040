using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using SyvoMex.Common.Infrastructure.PropertyGridCustomEditors;
using SyvoMex.Common.Infrastructure.ValueConverters;

using Polenter.Serialization;

using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyvoMex.Common.Infrastructure.Entities
{
    /// <summary>
    /// Defines all of the user configurable settings for the SyvoMex system.
    /// This class inherits from <see cref="BindableEntityBase"/> and the majority
    /// of properties must be accessed through encapsulation and the call of the
    /// SetProperty method which ensures that the bindings in the configuration
    /// views are updated correctly.
    /// </summary>
    public partial class SettingsEntity : BindableEntityBase
    {
        #region logging

        /// <summary>
        /// If ticked each operation is logged in the logging file. Please note that
        /// this will produce large logging files and maximum log file size must be 
        /// adjusted accordingly.
        /// </summary>
        [Browsable(true)]
        [Category("Logging")]
        [DisplayName("Log Verbose")]
        [Description("If ticked each operation will be logged to the logging files. Please note that this will produce large logging files and maximum log file size must be adjusted accordingly.")]
        [PropertyOrder(4)]
        public bool LogVerbose
        {
            get
            {
                return this.logVerbose;
            }
            set
            {
                this.SetProperty(ref this.logVerbose, value);
            }
        }

        /// <summary>
        /// If ticked commands and responses during the ftp transfer of files will be logged.
        /// </summary>
        [Browsable(true)]
        [Category("Logging")]
        [DisplayName("Log Ftp Transfer")]
        [Description("If ticked commands and responses during the ftp transfer of files will be logged.")]
        [PropertyOrder(5)]
        public bool LogFtpOperation
        {
            get
            {
                return this.logFtpOperation;
            }
            set
            {
                this.SetProperty(ref this.logFtpOperation, value);
            }
        }

        /// <summary>
        /// If ticked the raw image array returned from an ASCOM camera driver will
        /// be logged as a file containing ALL image data. Each acquired image will
        /// be logged in a separate file.
        /// </summary>
        [Browsable(true)]
        [Category("Logging")]
        [DisplayName("Log ASCOM Raw Image Array as File")]
        [Description("PLEASE NOTE: Only use to troubleshoot problems with ASCOM image acquisition, this option will create a large file in the logging folder for each image taken. If ticked the raw image data returned from an ASCOM camera driver will be logged as a file containing ALL image data. Each acquired image will be logged in a separate file.")]
        [PropertyOrder(6)]
        public bool LogRawImageArray
        {
            get
            {
                return this.logRawImageArray;
            }
            set
            {
                this.SetProperty(ref this.logRawImageArray, value);
            }
        }

        #endregion

        #region email notifications

        /// <summary>
        /// If ticked a notification email is sent for any critical errors.
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Send Email For Critical Messages")]
        [Description("If ticked email messages will be sent for any created critical log messages e.g. acquistion or processing has stopped due to exceptions.")]
        [PropertyOrder(1)]
        public bool SendEmailNotificationsForCriticalLogEntries
        {
            get
            {
                return this.sendEmailNotificationsForCriticalLogEntries;
            }
            set
            {
                this.SetProperty(ref this.sendEmailNotificationsForCriticalLogEntries, value);
            }
        }

        /// <summary>
        /// The mail server to user for notification emails.
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Smtp Mail Server")]
        [Description("The mail server to user for notification emails.")]
        [PropertyOrder(2)]
        public string NotificationSmtpMailServer
        {
            get
            {
                return this.notificationSmtpMailServer;
            }
            set
            {
                this.SetProperty(ref this.notificationSmtpMailServer, value);
            }
        }

        /// <summary>
        /// The port on which the mail server is accepting email  
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Mail Server Port")]
        [Description("The mail server port to user for notification emails.")]
        [PropertyOrder(3)]
        public int OutgoingSmtpMailServerPort
        {
            get
            {
                return this.outgoingSmtpMailServerPort;
            }
            set
            {
                this.SetProperty(ref this.outgoingSmtpMailServerPort, value);
            }
        }

        /// <summary>
        /// The email address used to send notifications to
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Notification Email Address")]
        [Description("The email address to send notifications to.")]
        [PropertyOrder(4)]
        public string NotificationEmailAddress
        {
            get
            {
                return this.notificationEmailAddress;
            }
            set
            {
                this.SetProperty(ref this.notificationEmailAddress, value);
            }
        }

        /// <summary>
        /// Indicates if the logged on Windows credentials should be used to authenticate with the mail server
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Use Default Credentials")]
        [Description("If ticked the Windows user default credentials will be used to autheticate with the email server. If un-ticked the user name and password provided here will be used.")]
        [PropertyOrder(5)]
        public bool OutgoingSmtpUseDefaultCredentials
        {
            get
            {
                return this.outgoingSmtpUseDefaultCredentials;
            }
            set
            {
                this.SetProperty(ref this.outgoingSmtpUseDefaultCredentials, value);
            }
        }

        /// <summary>
        /// The user name used to authenticate with the outgoing mail server
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Email Server User name")]
        [Description("The user name to use when authenticating with the email server. Only used if 'Use Default Credentials' is un-ticked.")]
        [PropertyOrder(6)]
        public string OutgoingSmtpCredentialsUserName
        {
            get
            {
                return this.outgoingSmtpCredentialsUserName;
            }
            set
            {
                this.SetProperty(ref this.outgoingSmtpCredentialsUserName, value);
            }
        }

        /// <summary>
        /// Need to have password getter for serialisation however hiding it in UI
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string OutgoingSmtpCredentialsPassword
        {
            get
            {
                return this.outgoingSmtpCredentialsPassword;
            }
            set
            {
                this.SetProperty(ref this.outgoingSmtpCredentialsPassword, value);
            }
        }

        /// <summary>
        /// The password used to authenticate with the outgoing mail server
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [Description("The user password to use when authenticating with the email server. Only used if 'Use Default Credentials' is un-ticked.")]
        [PropertyOrder(7)]
        [Editor(typeof(PasswordEditor), typeof(PasswordEditor))]
        [ExcludeFromSerialization]
        public string OutgoingSmtpCredentialsAccessPlain
        {
            get
            {
                return this.outgoingSmtpCredentialsAccessPlain;
            }
            set
            {
                this.outgoingSmtpCredentialsAccess = ValueConverters.StringConverter.Convert(value);

                this.SetProperty(ref this.outgoingSmtpCredentialsAccessPlain, value);
            }
        }

        /// <summary>
        /// Need to have password getter for serialisation however hiding it in UI.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string OutgoingSmtpCredentialsAccess
        {
            get
            {
                return this.outgoingSmtpCredentialsAccess;
            }
            set
            {
                this.outgoingSmtpCredentialsAccess = value;
                this.OutgoingSmtpCredentialsAccessPlain = ValueConverters.StringConverter.ConvertBack(value);
            }
        }

        /// <summary>
        /// The email address notification emails are sent from.
        /// </summary>
        [Browsable(true)]
        [Category("Email Notifications")]
        [DisplayName("Outgoing Email Address")]
        [Description("The email address the email is sent from.")]
        [PropertyOrder(8)]
        public string OutgoingSmtpFromAddress
        {
            get
            {
                return this.outgoingSmtpFromAddress;
            }
            set
            {
                this.SetProperty(ref this.outgoingSmtpFromAddress, value);
            }
        }

        #endregion

        #region recovery

        /// <summary>
        /// Indicates if the application should start when Windows starts.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Run SyvoMex when Windows starts")]
        [Description("If ticked, the application will start when Windows starts or restars and run the system.")]
        [PropertyOrder(0)]
        public bool AutoStartOnOsStart
        {
            get
            {
                return this.autoStartOnOsStart;
            }
            set
            {
                this.SetProperty(ref this.autoStartOnOsStart, value);
            }
        }

        /// <summary>
        /// Indicates if the preview window should be shown if the application 
        /// is started automatically (i.e. after an OS restart).
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Show Preview when app auto starts")]
        [Description("If ticked, the preview screen will be shown automatically when the application is automatically started.")]
        [PropertyOrder(1)]
        public bool AutoStartPreviewOnAutoStart
        {
            get
            {
                return this.autoStartPreviewOnAutoStart;
            }
            set
            {
                this.SetProperty(ref this.autoStartPreviewOnAutoStart, value);
            }
        }

        /// <summary>
        /// The number of times a non-critical task (such as updating the weather info)
        /// can fail before some action is required.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Max Tolerated Task Failure Count")]
        [Description("The maximum number of times a specific task can fail before some action (e.g. an email notiication) is taken. This is used for less critical operations such as updating the weather information which doesn't stop the acquisitions or processing but which the user should know about.")]
        [PropertyOrder(2)]
        [Range(1, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MaxContinuousTaskFailuresCount
        {
            get
            {
                return this.maxContinuousTaskFailuresCount;
            }
            set
            {
                this.SetProperty(ref this.maxContinuousTaskFailuresCount, value);
            }
        }

        /// <summary>
        /// The number of times a critical task (i.e. imaging or processing) can fail 
        /// before some action (e.g. notification email) is required.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Max Tolerated Error Count")]
        [Description("The maximum number of exceptions thrown in continuous order during image acquisition or processing before action is taken.")]
        [PropertyOrder(3)]
        [Range(1, 1000000, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MaxContinuousExceptionCount
        {
            get
            {
                return this.maxContinuousExceptionCount;
            }
            set
            {
                this.SetProperty(ref this.maxContinuousExceptionCount, value);
            }
        }


        /// <summary>
        /// If ticked the app will attempt to restart acquisitions and processing
        /// after error messages become continuous.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Restart system after multiple errors")]
        [Description("If ticked, the application will attempt to restart acquisitions and processing after continuous errors occur.")]
        [PropertyOrder(4)]
        public bool RestartSystemAfterExceptions
        {
            get
            {
                return this.restartSystemAfterExceptions;
            }
            set
            {
                this.SetProperty(ref this.restartSystemAfterExceptions, value);
            }
        }

        /// <summary>
        /// If ticked the app will attempt to restart acquisitions and processing
        /// if the allocated exposure time is exceeded.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Restart system after 'Exp Time' exceedance")]
        [Description("If ticked, the app will attempt to restart acquisitions and processing in case an exposure never stops. Please also set the number of seconds past current exposure time this mechanism should activate (see next setting).")]
        [PropertyOrder(5)]
        public bool RestartSystemIfExposureTimeIsExceeded
        {
            get
            {
                return this.restartSystemIfExposureTimeIsExceeded;
            }
            set
            {
                this.SetProperty(ref this.restartSystemIfExposureTimeIsExceeded, value);
            }
        }

        /// <summary>
        /// This is the number of seconds after the current exposure time is over
        /// at which the system restart if exposure time is exceeded should be activated.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("    Exp Time Exceed Threshold [s]")]
        [Description("The number of seconds after the current exposure time has finished where the 'Restart system after Exp Time exceedance' function should activate. For example, if this setting is set to 30s then the application will attempt to abort the current acquisition and restart imaging and processing 30s after the current expected exposure time has elapsed.")]
        [PropertyOrder(6)]
        [Range(10, 600, ErrorMessage = "Value must be between {1} and {2}.")]
        public int RestartSystemIfExposureTimeIsExceededSeconds
        {
            get
            {
                return this.restartSystemIfExposureTimeIsExceededSeconds;
            }
            set
            {
                this.SetProperty(ref this.restartSystemIfExposureTimeIsExceededSeconds, value);
            }
        }

        /// <summary>
        /// If ticked the app will attempt to restart itself
        /// if the 'system restart' fails.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Restart App after 'System Restart' failure")]
        [Description("If ticked, the app will attempt to restart itself if restarting the acquisition and processing has failed. This is a secondary fail safe mechanism in case 'stopping and starting' acquisitions and processing has not resolved the encountered errors.")]
        [PropertyOrder(7)]
        public bool RestartApplicationAfterRestartSystemFails
        {
            get
            {
                return this.restartApplicationAfterRestartSystemFails;
            }
            set
            {
                this.SetProperty(ref this.restartApplicationAfterRestartSystemFails, value);
            }
        }

        /// <summary>
        /// This is the number of seconds after the last 'restart system' call by this
        /// app before a 'restart application' should be called.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("    Application restart threshold [s]")]
        [Description("If 'Restart App after 'System Restart' failure' is enabled the application will wait for the set number of seconds to allow the application to resume imaging and processing. If the system does not resume after this time the application will restart itself to attempt to solve the problem that way.")]
        [PropertyOrder(8)]
        [Range(60, 600, ErrorMessage = "Value must be between {1} and {2}.")]
        public int RestartApplicationAfterRestartSystemFailsSeconds
        {
            get
            {
                return this.restartApplicationAfterRestartSystemFailsSeconds;
            }
            set
            {
                this.SetProperty(ref this.restartApplicationAfterRestartSystemFailsSeconds, value);
            }
        }

        /// <summary>
        /// This is a 'cool down' threshold to ensure that applications don't restart 
        /// in a continuous loop if 'restart system' never replies.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("    Prevent Multiple Restarts [s]")]
        [Description("If 'Restart App after System Restart failure' is enabled, this setting will limit the restarting of the application to one restart in the set period (to prevent continuous restart cycles). If set to 60s the app will only attempt to restart once in aperiod of 60 seconds.")]
        [PropertyOrder(9)]
        [Range(60, 600, ErrorMessage = "Value must be between {1} and {2}.")]
        public int PreventMultipleRestartsRangeSeconds
        {
            get
            {
                return this.preventMultipleRestartsRangeSeconds;
            }
            set
            {
                this.SetProperty(ref this.preventMultipleRestartsRangeSeconds, value);
            }
        }

        /// <summary>
        /// Indicates the path to an executable that should be started when the 
        /// app / system is restarted. This could be, for instance, a batch file that 
        /// should reset switches or power boxes.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("System/App Restart Run Action")]
        [Description("An executable or bat file that should be run if the system or application restarts due to exceptions.")]
        [PropertyOrder(10)]
        public string SystemOrApplicationRestartAction
        {
            get
            {
                return this.systemOrApplicationRestartAction;
            }
            set
            {
                this.SetProperty(ref this.systemOrApplicationRestartAction, value);
            }
        }

        /// <summary>
        /// The arguments that are passed to the restart application or batch file
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("System/App Restart Action Arguments")]
        [Description("Command line arguments to use for system or application restart action.")]
        [PropertyOrder(11)]
        public string SystemOrApplicationRestartActionArguments
        {
            get
            {
                return this.systemOrApplicationRestartActionArguments;
            }
            set
            {
                this.SetProperty(ref this.systemOrApplicationRestartActionArguments, value);
            }
        }

        /// <summary>
        /// Defines a number of seconds to wait between running the start action and
        /// restarting the application / system if restarting the app.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("System/App Restart Action Delay")]
        [Description("The number of seconds to wait until system or application is restarted (to allow action to take effect).")]
        [PropertyOrder(12)]
        public int SystemOrApplicationRestartActionWaitIntervalSeconds
        {
            get
            {
                return this.systemOrApplicationRestartActionWaitIntervalSeconds;
            }
            set
            {
                this.SetProperty(ref this.systemOrApplicationRestartActionWaitIntervalSeconds, value);
            }
        }

        /// <summary>
        /// Indicates the path to an executable that should be started if all attempts to recover 
        /// the application have failed. This could be, for instance, a batch file that 
        /// reboots a computer.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Failed Recovery Action")]
        [Description("An executable or bat file that should be run if the system or application fails to recover from an error (either by restarting imaging, restarting the app or both - as set above).")]
        [PropertyOrder(15)]
        public string FailedRecoveryAction
        {
            get
            {
                return this.failedRecoveryAction;
            }
            set
            {
                this.SetProperty(ref this.failedRecoveryAction, value);
            }
        }

        /// <summary>
        /// The arguments that are passed to the final application or batch file if
        /// all application and system restarts have failed.
        /// </summary>
        [Browsable(true)]
        [Category("Recovery / Auto Start")]
        [DisplayName("Failed Recovery Action Arguments")]
        [Description("Command line arguments to use for Failed Recovery Action.")]
        [PropertyOrder(16)]
        public string FailedRecoveryActionArguments
        {
            get
            {
                return this.failedRecoveryActionArguments;
            }
            set
            {
                this.SetProperty(ref this.failedRecoveryActionArguments, value);
            }
        }

        /// <summary>
        /// Indicates the time when the application was last restarted due to failure to
        /// resume imaging and processing.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public DateTime LatestApplicationAutoRestart
        {
            get
            {
                return this.latestApplicationAutoRestart;
            }
            set
            {
                this.SetProperty(ref this.latestApplicationAutoRestart, value);
            }
        }
        #endregion

        #region performance

        /// <summary>
        /// Indicates if the processing routines can run in parallel or only single
        /// threaded. If ticked processing will be faster as mupltiple cores are
        /// utilised, if unticked processing will be slower but less CPU resources
        /// are consumed.
        /// </summary>
        [Browsable(true)]
        [Category("Performance")]
        [DisplayName("Use Multi-Core Processing")]
        [Description("If enabled the application will attempt to utilise multiple processor cores to process images. This will shorted processing time however will also fully utilise the available processor capacity and possible impact other running applications.")]
        [PropertyOrder(14)]
        public bool UseMultiCoreProcessing
        {
            get
            {
                return this.useMultiCoreProcessing;
            }
            set
            {
                this.SetProperty(ref this.useMultiCoreProcessing, value);
            }
        }

        /// <summary>
        /// Defines the maximum number of parallel operations the application will be allowed
        /// to carry out (this is only applicable if 'UseMultiCoreProcessing' is enabled).
        /// Set -1 to allow the framework to use as many cores as necessary to maximise operation.
        /// Set 1 to 'number of CPU cores' to restrict multi core processing to only use a certain
        /// amount of cores at most.
        /// </summary>
        [Browsable(true)]
        [Category("Performance")]
        [DisplayName("    Max Parallel Operations")]
        [Description("Defines the maximum number of parallel operations the application will be allowed to carry out (this is only applicable if 'Multi Core Processing' is enabled). Set -1 to allow the framework to use as many cores as necessary to maximise operation. Set 1 to [maximum number of CPU cores] to restrict multi core processing to only use a certain amount of cores at most.")]
        [PropertyOrder(15)]
        [Range(-1, 60, ErrorMessage = "Value must be between {1} and {2}.")]
        public int MaxDegreeOfParallelism
        {
            get
            {
                if (this.maxDegreeOfParallelism == 0)
                {
                    return -1;
                }

                return this.maxDegreeOfParallelism;
            }
            set
            {
                this.SetProperty(ref this.maxDegreeOfParallelism, value);
            }
        }

        #endregion

        #region advanced 

        /// <summary>
        /// Indicates that a Pro version of the application is being used.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsProVersion
        {
            get
            {
                return this.isProVersion;
            }
            set
            {
                this.SetProperty(ref this.isProVersion, value);
            }
        }

        /// <summary>
        /// Indicates if corrupted images which cannot be loaded should be 
        /// deleted instead of raising an exception.
        /// </summary>
        [Browsable(true)]
        [Category("Advanced Settings")]
        [DisplayName("Delete Corrupted Images")]
        [Description("If ticke,d corrupted images that cannot be loaded will be deleted during processing. If left un-ticked processing will stop if a corrupted image is encountered.")]
        [PropertyOrder(8)]
        public bool ProcessedImagesDeleteCorruptedImages
        {
            get
            {
                return this.processedImagesDeleteCorruptedImages;
            }
            set
            {
                this.SetProperty(ref this.processedImagesDeleteCorruptedImages, value);
            }
        }

        /// <summary>
        /// Indicates if the application should be restarted after an out of memory exception.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool RestartApplicationAfterOutOfMemoryException
        {
            get
            {
                return this.restartApplicationAfterOutOfMemoryException;
            }
            set
            {
                this.SetProperty(ref this.restartApplicationAfterOutOfMemoryException, value);
            }
        }

        /// <summary>
        /// Defines the minutes after midnight that defines the end of a day (and the beginning  
        /// of another day, e.g. 12:00 = 60min * 12h = 720 would define that the separation
        /// between one day and the next is at midday).
        /// </summary>
        [Browsable(true)]
        [Category("Advanced Settings")]
        [DisplayName("Day Cut-Off [minutes]")]
        [Description("Defines the time of day at which one imaging session runs into the next by setting the minutes after midnight i.e. to set midday enter a value of 720 (60min*12h). This ensures that images taken in one night are grouped into one folder as long as they are taken between midday on the first day and midday the follwing day.")]
        [PropertyOrder(8)]
        [Range(0, 1439, ErrorMessage = "Value must be between {1} and {2}.")]
        public int DayCutoffMinutesFromMidnight
        {
            get
            {
                return this.dayCutoffMinutesFromMidnight;
            }
            set
            {
                this.SetProperty(ref this.dayCutoffMinutesFromMidnight, value);
            }
        }

        /// <summary>
        /// Indicates if the user has accepted the usage licence.
        /// </summary>
        [Browsable(true)]
        [Category("Advanced Settings")]
        [DisplayName("User Accepted License")]
        [Description("Indicates if the user has accepted the licensing agreement for the software. If un-ticked the licensing screen will be shown on application start.")]
        [PropertyOrder(10)]
        public bool HasAcceptedLicense
        {
            get
            {
                return this.hasAcceptedLicense;
            }
            set
            {
                this.SetProperty(ref this.hasAcceptedLicense, value);
            }
        }
        #endregion

        #region command line overrides

        /// <summary>
        /// If a call to the command line is made the file containing the instructions can be set here manually.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string DetectionProcessingInstructionsFile 
        {
            get => this.detectionProcessingInstructionsFile;
            set => this.SetProperty(ref this.detectionProcessingInstructionsFile, value);
        }

        /// <summary>
        /// If this setting is on it will force the detection algorithm to search through image in sequence.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ForceImagesInSequence 
        {
            get => this.forceImagesInSequence;
            set => this.SetProperty(ref this.forceImagesInSequence, value);
        }

        /// <summary>
        /// The last used camera was an ascom camera.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LastUsedCameraIsAscomCamera 
        {
            get => this.lastUsedCameraIsAscomCamera;
            set => this.SetProperty(ref this.lastUsedCameraIsAscomCamera, value);
        }

        /// <summary>
        /// The last used camera was an SX camera.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LastUsedCameraIsSxCamera 
        {
            get => this.lastUsedCameraIsSxCamera;
            set => this.SetProperty(ref this.lastUsedCameraIsSxCamera, value);
        }

        /// <summary>
        /// The last used camera was a Zwo camera.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LastUsedCameraIsZwoCamera 
        {
            get => this.lastUsedCameraIsZwoCamera;
            set => this.SetProperty(ref this.lastUsedCameraIsZwoCamera, value);
        }

        /// <summary>
        /// The last used camera was an altair camera.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LastUsedCameraIsAltairCamera 
        {
            get => this.lastUsedCameraIsAltairCamera;
            set => this.SetProperty(ref this.lastUsedCameraIsAltairCamera, value);
        }

        #endregion
    }
}
