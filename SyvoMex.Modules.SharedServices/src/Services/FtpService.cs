/*
 * Uploads a stream or a local file to a remote server, over SFTP through WinSCP or over plain FTP
 * through FluentFTP, and publishes each step as a LogMessageEvent through the Prism event
 * aggregator. Both public overloads run the transfer on the thread pool and choose the protocol
 * from useSftp. The private methods upload under a name prefixed with "_" and then rename it to
 * the final name, deleting older copies first unless the caller opts out. Errors are published and
 * rethrown, so callers get either true or an exception. The one mutable field records whether
 * FluentFTP's static file tracing is switched on, and every FTP call on the instance shares it.
 */
namespace SyvoMex.Modules.SharedServices.Services
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Common.Infrastructure;
    using Common.Infrastructure.Events;
    using Common.Infrastructure.Interfaces;

    using FluentFTP;
    using Prism.Events;
    using WinSCP;

    public class FtpService : IFtpService
    {
        /// <summary>
        /// Every step sends its progress and error messages through this aggregator, as a
        /// LogMessageEvent with origin Ftp and severity Status, exceptions included.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// The FluentFTP trace file path is fixed at construction from the settings directory and
        /// is only used when a plain FTP call asks for logging.
        /// </summary>
        private readonly string _ftpLogFileFullName;

        /// <summary>
        /// Tracks whether FtpTrace.LogToFile currently points at the log file, so the static trace
        /// setting is only changed when the requested logging state differs from the current one.
        /// </summary>
        private bool _ftpLogFileTraceListenerIsActive;

        public FtpService(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _ftpLogFileFullName = Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.InUseFtpLogFileName);
        }
        #region Implementation of IFtpService

        /// <summary>
        /// The caller keeps ownership of the MemoryStream, which is not disposed here. The private
        /// methods rewind it to position 0, so content the caller has just written is sent from the
        /// start. Task.Run moves the blocking WinSCP and FluentFTP calls off the caller's thread.
        /// </summary>
        public virtual async Task<bool> TransferFileFtp(MemoryStream streamToUpload, string newFileName, string ftpServer, bool useSftp, int? ftpPort, string ftpDirectory, string userName, string userAuthentication, int ftpTimeoutSeconds, bool logFtpOperation, bool doNoteDeleteFileBeforeReplace)
        {
            return await Task.Run(
                async () =>
                    {
                        if (useSftp)
                        {
                            return await SftpAsync(streamToUpload, newFileName, ftpServer, ftpPort, ftpDirectory, userName, userAuthentication, ftpTimeoutSeconds, logFtpOperation, doNoteDeleteFileBeforeReplace);
                        }

                        return await FtpAsync(streamToUpload, newFileName, ftpServer, ftpPort, ftpDirectory, userName, userAuthentication, ftpTimeoutSeconds, logFtpOperation, doNoteDeleteFileBeforeReplace);
                    });
        }

        /// <summary>
        /// The file is opened read-only and stays open until the awaited transfer finishes, because
        /// the await sits inside the using block. A missing file makes File.OpenRead throw before
        /// any connection is made, and that exception surfaces through the returned task.
        /// </summary>
        public virtual async Task<bool> TransferFileFtp(string fileToUploadFullName, string newFileName, string ftpServer, bool useSftp, int? ftpPort, string ftpDirectory, string userName, string userAuthentication,
            int ftpTimeoutSeconds, bool logFtpOperation, bool doNoteDeleteFileBeforeReplace)
        {
            return await Task.Run(
                async () =>
                    {
                        using (var uploadStream = File.OpenRead(fileToUploadFullName))
                        {
                            if (useSftp)
                            {
                                return await SftpAsync(uploadStream, newFileName, ftpServer, ftpPort, ftpDirectory, userName, userAuthentication, ftpTimeoutSeconds, logFtpOperation, doNoteDeleteFileBeforeReplace);
                            }

                            return await FtpAsync(uploadStream, newFileName, ftpServer, ftpPort, ftpDirectory, userName, userAuthentication, ftpTimeoutSeconds, logFtpOperation, doNoteDeleteFileBeforeReplace);
                        }
                    });
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Uploads to a temporary "_" name, removes any existing target, and then moves the
        /// temporary file onto the final name. The logFtpOperation argument is accepted for a
        /// signature matching FtpAsync.
        /// </summary>
        private async Task<bool> SftpAsync(Stream stream, string fileToUpload, string ftpServer, int? port, string destinationDirName, string userName, string userAuthentication, int ftpTimeoutSeconds, bool logFtpOperation, bool doNotDeleteExistingtFileBeforeUpload)
        {
            try
            {
                stream.Position = 0;

                // Example: ftpServer "host/" becomes HostName "host", a 30-second timeout becomes
                // 30000 ms, and a null port falls back to 22.
                var sessionOptions = new SessionOptions
                {
                    Protocol = WinSCP.Protocol.Sftp,
                    HostName = ftpServer.TrimEnd('/'),
                    UserName = userName,
                    Password = userAuthentication,
                    TimeoutInMilliseconds = ftpTimeoutSeconds * 1000,
                    PortNumber = port ?? 22,
                    GiveUpSecurityAndAcceptAnySshHostKey = true
                };

                // Example: fileToUpload "report.csv" with destinationDirName " /data/ " gives the
                // temporary path "/data/_report.csv" and the final path "/data/report.csv". With
                // no directory, the paths are "_report.csv" and "report.csv", relative to the
                // session's starting directory.
                var newFileToUploadName = "_" + fileToUpload;
                var newFileToUploadPath = newFileToUploadName;
                var newFileToUploadCompletePath = fileToUpload;

                if (!string.IsNullOrWhiteSpace(destinationDirName))
                {
                    var newFtpDirectory = destinationDirName.Trim().TrimEnd('/');
                    newFileToUploadPath = $"{newFtpDirectory}/{newFileToUploadName}";
                    newFileToUploadCompletePath = $"{newFtpDirectory}/{fileToUpload}";
                }

                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Start transfer sftp from:" + sessionOptions.HostName, MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));

                using (var session = new Session())
                {
                    // Connect
                    session.Open(sessionOptions);

                    var transferOptions = new TransferOptions
                    {
                        TransferMode = TransferMode.Binary
                    };

                    // Clears a temporary file left over from an earlier transfer before uploading.
                    // It is checked with FileExists first, so an absent file causes no error.
                    if (!doNotDeleteExistingtFileBeforeUpload)
                    {
                        if (session.FileExists(newFileToUploadPath))
                        {
                            await Task.Delay(100);
                            session.RemoveFile(newFileToUploadPath);
                            _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                                new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("SFTP deleted existing file: " + newFileToUploadName + ".", MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                            await Task.Delay(100);
                        }
                    }

                    // The whole stream is written to the temporary path in binary mode, so the
                    // final name never holds partial content while the upload is running.
                    session.PutFile(stream, newFileToUploadPath, transferOptions);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                        new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("SFTP uploaded file: " + newFileToUploadName + ".", MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));

                    // The old final file is removed only when the caller allows deletion. With
                    // doNotDeleteExistingtFileBeforeUpload set to true, MoveFile is attempted
                    // whatever already exists at the target.
                    if (!doNotDeleteExistingtFileBeforeUpload && session.FileExists(newFileToUploadCompletePath))
                    {
                        await Task.Delay(100);
                        session.RemoveFile(newFileToUploadCompletePath);
                        _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                            new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Deleted existing file: " + fileToUpload + ".", MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    }

                    await Task.Delay(100);
                    session.MoveFile(newFileToUploadPath, newFileToUploadCompletePath);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                        new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Renamed during sftp transfer:" + newFileToUploadName +
                            " to: " + fileToUpload + ".", MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                }

                return true;
            }
            catch (Exception exception)
            {
                // The Session has already been disposed by its using block when this runs. The
                // message is published and the original exception is rethrown unchanged.
                _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Sftp exception:" + exception.Message, MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                throw;
            }
        }

        /// <summary>
        /// Follows the same temp-then-rename sequence as SftpAsync, but through FluentFTP with a
        /// working-directory change and relative names. Failures in the two delete steps are
        /// tolerated, and the client is disconnected on both the success path and the failure path.
        /// </summary>
        private async Task<bool> FtpAsync(Stream stream, string fileToUpload, string ftpServer, int? port, string destinationDirName, string userName, string userAuthentication, int ftpTimeoutSeconds, bool logFtpOperation, bool doNotDeleteExistingtFileBeforeUpload)
        {
            using (var ftp = new FtpClient(ftpServer.TrimEnd('/')))
            {
                try
                {
                    stream.Position = 0;
                    ftp.Credentials = new System.Net.NetworkCredential(userName, userAuthentication);
                    // Only the connect timeout is set from ftpTimeoutSeconds (30 becomes 30000
                    // ms). A null port falls back to 21.
                    ftp.ConnectTimeout = ftpTimeoutSeconds * 1000;
                    ftp.Port = port ?? 21;
                    // FtpTrace is static, so turning tracing on or off affects every FluentFTP
                    // client in the process. User name, password and IP are excluded from the
                    // trace file.
                    if (logFtpOperation)
                    {
                        if (!_ftpLogFileTraceListenerIsActive)
                        {
                            // FluentFTP (.NET Standard build) traces to a file given by name
                            FtpTrace.LogToFile = _ftpLogFileFullName;
                            FtpTrace.LogUserName = false;
                            FtpTrace.LogPassword = false;
                            FtpTrace.LogIP = false;
                            _ftpLogFileTraceListenerIsActive = true;
                        }
                    }
                    else
                    {
                        if (_ftpLogFileTraceListenerIsActive)
                        {
                            FtpTrace.LogToFile = null;
                            _ftpLogFileTraceListenerIsActive = false;
                        }
                    }

                    _ftpLogFileTraceListenerIsActive = logFtpOperation;

                    // The name has no directory part; it resolves against the working directory
                    // set below. "report.csv" gives "_report.csv".
                    var tempFileName = "_" + fileToUpload;

                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Start transfer ftp to:" + ftp.Host, MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    ftp.Connect();
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Connected to:" + ftp.Host + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));

                    await Task.Delay(100);
                    // Unlike the SFTP path, the directory is only trimmed of whitespace and keeps
                    // any trailing slash. Later file names resolve relative to it.
                    if (!string.IsNullOrWhiteSpace(destinationDirName))
                    {
                        ftp.SetWorkingDirectory(destinationDirName.Trim());
                        _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Changed ftp directory to:" + destinationDirName.Trim() + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    }

                    await Task.Delay(100);

                    // Any exception from this delete is logged together with the last server reply
                    // and then swallowed, so the upload still goes ahead.
                    try
                    {
                        if (!doNotDeleteExistingtFileBeforeUpload)
                        {
                            ftp.DeleteFile(tempFileName);
                            _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                                new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Deleted temp ftp file:" + tempFileName + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception deleteException)
                    {
                        _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                            new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Could not delete ftp file:" + tempFileName + ", " + ReplyToString(ftp.LastReply) + ", error: " + deleteException.Message, MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    }

                    // FtpRemoteExists.Overwrite replaces a temporary file even when the delete
                    // above was skipped or failed. The false argument asks FluentFTP not to create
                    // missing remote directories.
                    ftp.Upload(stream, tempFileName, FtpRemoteExists.Overwrite, false);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                        new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Uploaded temp ftp file: " + tempFileName + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));

                    await Task.Delay(100);

                    // Deletes the existing final file so that the rename below has no target to
                    // clash with. As with the temporary file, a failure here is only logged.
                    try
                    {
                        if (!doNotDeleteExistingtFileBeforeUpload)
                        {
                            ftp.DeleteFile(fileToUpload);
                            _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                                new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Deleted ftp file: " + fileToUpload + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception deleteException)
                    {
                        _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                            new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Could not delete ftp file:" + fileToUpload + ", " + ReplyToString(ftp.LastReply) + ", error: " + deleteException.Message, MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    }

                    // The rename is not guarded separately. If it throws, the outer catch
                    // disconnects and rethrows, and the uploaded temporary file stays on the
                    // server under its "_" name.
                    ftp.Rename(tempFileName, fileToUpload);
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                        new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Renamed during ftp transfer:" + tempFileName +
                            " to: " + fileToUpload + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));

                    await Task.Delay(100);
                    ftp.Disconnect();
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(
                        new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Disconnected from:" + ftp.Host + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    return true;
                }
                catch (Exception exception)
                {
                    // The connection is closed before the failure is published and rethrown. The
                    // using block then disposes the client.
                    ftp.Disconnect();
                    _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, BitFactory.Logging.LogSeverity>("Ftp exception:" + exception.Message + ", " + ReplyToString(ftp.LastReply), MessageOrigin.Ftp, BitFactory.Logging.LogSeverity.Status));
                    throw;
                }
            }
        }

        /// <summary>
        /// Joins the reply's message, code, error message, info messages, success flag and type
        /// into one comma-separated string, using each value's ToString form. Every FTP log message
        /// appends this string after the server's latest response.
        /// </summary>
        private string ReplyToString(FtpReply reply)
        {
            return reply.Message + ", " + reply.Code + ", " + reply.ErrorMessage + ", " + reply.InfoMessages + ", " + reply.Success + ", " + reply.Type;
        }
        #endregion
    }
}
