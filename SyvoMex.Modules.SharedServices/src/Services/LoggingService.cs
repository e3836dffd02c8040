/*
 * Writes log messages to one text file per message origin and can email Critical and Fatal
 * entries. Settings are read in UpdateLogger, which runs from the constructor and again on each
 * SettingsUpdatedEvent. UpdateLogger rebuilds the file loggers and re-subscribes to
 * LogMessageEvent, whose handler runs on a background thread and forwards to LogEvent. LogEvent
 * filters by severity, trims oversized files, writes the entry and may send an email. The email
 * logger is built lazily on the first qualifying message and dropped on every settings update.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace SyvoMex.Modules.SharedServices.Services
{
    public class LoggingService : ILoggingService
    {
        // Internal State
        private readonly IEventAggregator _eventAggregator;
        private readonly IExceptionHandlingService _exceptionHandlingService;
        /// <summary>
        /// Rebuilt by UpdateLogger and read by LogEvent under _loggerLock. Both dictionaries stay
        /// empty while logging is disabled.
        /// </summary>
        private Dictionary<MessageOrigin, AsyncLogger> _loggers;
        private Dictionary<MessageOrigin, string> _loggerPaths;
        private readonly object _loggerLock = new object();
        private bool _loggingEnabled;
        private bool _loggingVerbose;
        private int _maxLoggingFileBytes;
        /// <summary>
        /// Null until the first Critical or Fatal message needs it. It is also null after each
        /// settings update, so the next email uses the new SMTP settings.
        /// </summary>
        private AsyncLogger _emailingAsyncLogger;
        private EmailLogger _emailLogger;
        private bool _emailNotificationsEnabled;
        private string _emailNotificationSMTPMailServer;
        private int _emailNotificationsPort;
        private string _emailNotificationAddress;
        private bool _outgoingSmtpUseDefaultCredentials;
        private string _outgoingSmtpCredentialsAccessPlain;
        private string _outgoingSmtpCredentialsUserName;
        private string _outgoingSmtpFromAddress;

        public LoggingService(SettingsEntity settings, IEventAggregator eventAggregator, IExceptionHandlingService exceptionHandlingService)
        {
            _eventAggregator = eventAggregator;
            _exceptionHandlingService = exceptionHandlingService;
            // Runs before the subscription below so the fields are filled before any settings
            // event can arrive.
            UpdateLogger(settings);

            // Cool, now we've got this stuff set up let's subscribe to the Settings Updated Event
            _eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(UpdateLogger);
        }

        public void UpdateLogger(SettingsEntity settings)
        {
            lock (_loggerLock)
            {
            // Unsubscribe
            _eventAggregator.GetEvent<LogMessageEvent>().Unsubscribe(LogMessageEventArgs);

            // reset our dictionaries
            _loggers = new Dictionary<MessageOrigin, AsyncLogger>();
            _loggerPaths = new Dictionary<MessageOrigin, string>();

            _loggingEnabled = settings.EnableLogging;
            _loggingVerbose = settings.LogVerbose;
            _maxLoggingFileBytes = settings.LogFileMaxBytes;

            // optionally set up the mailer
            _emailNotificationsEnabled = settings.SendEmailNotificationsForCriticalLogEntries;
            _emailNotificationAddress = settings.NotificationEmailAddress;
            _emailNotificationsPort = settings.OutgoingSmtpMailServerPort;
            _emailNotificationSMTPMailServer = settings.NotificationSmtpMailServer;
            _outgoingSmtpUseDefaultCredentials = settings.OutgoingSmtpUseDefaultCredentials;
            _outgoingSmtpCredentialsAccessPlain = settings.OutgoingSmtpCredentialsAccessPlain;
            _outgoingSmtpCredentialsUserName = settings.OutgoingSmtpCredentialsUserName;
            _outgoingSmtpFromAddress = settings.OutgoingSmtpFromAddress;
            // Forces SendEmailNotification to rebuild the SMTP client from the values just read.
            _emailingAsyncLogger = null;

            // When logging is disabled, no LogMessageEvent subscription is made. Direct calls to
            // LogEvent can still send emails.
            if (_loggingEnabled)
            {
                // Delete the log file if the size is over the max
                foreach (MessageOrigin messageOrigin in Enum.GetValues(typeof(MessageOrigin)))
                {
                    // get directory from settings and assemble path                
                    var partialDir = settings.LoggingDirectory;
                    if (string.IsNullOrWhiteSpace(partialDir))
                    {
                        partialDir = GlobalConstants.SettingsFileDirectoryFullPath;
                    }
                    // For example, an origin named General gives "LogGeneral.txt" in the chosen
                    // directory.
                    var loggingFilePath = Path.Combine(partialDir, "Log" + messageOrigin.ToString() + ".txt");

                    // Trims the file before the logger for it is created.
                    CheckFileSize(loggingFilePath, settings.LogFileMaxBytes);

                    // Reset Loggers
                    _loggers.Add(messageOrigin, new AsyncLogger(new FileLogger(loggingFilePath)));
                    _loggerPaths.Add(messageOrigin, loggingFilePath);
                }

                // Now subscribe
                _eventAggregator.GetEvent<LogMessageEvent>().Subscribe(LogMessageEventArgs, ThreadOption.BackgroundThread);
            }
            }
        }


        public void LogEvent(string eventToLog, MessageOrigin messageOrigin, LogSeverity logSeverity)
        {
            try
            {
                //If logging is Disabled, or it is not verbose and the Severity is Info, skip logging
                lock (_loggerLock)
                if (_loggingEnabled && (_loggingVerbose || logSeverity != LogSeverity.Info))
                {
                    // Indexing throws for an origin with no entry. The catch below passes that
                    // exception to the exception handler.
                    var existingLogger = _loggerPaths[messageOrigin];
                    // The size check runs before every write, so a file is discarded as soon as it
                    // grows past the limit.
                    CheckFileSize(existingLogger, _maxLoggingFileBytes);
                    var messageOriginString = messageOrigin.ToString();
                    if (_loggingVerbose)
                    {
                        // The "O" format writes the session start in round-trip ISO 8601 form, so
                        // verbose lines can be grouped by session.
                        messageOriginString += ":" + GlobalConstants.UtcSessionStart.ToString("O") + "->";
                    }
                    // If no entry matches, FirstOrDefault returns a pair whose Value is null, and
                    // the ?. below skips the write.
                    var loggerToUse = _loggers.FirstOrDefault(x => x.Key == messageOrigin);
                    loggerToUse.Value?.Log(logSeverity, messageOriginString + ": " + eventToLog);
                }
            }
            catch (Exception e)
            {
                _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);
            }

            // This check runs outside the lock and the first try. A file-logging failure does not
            // stop the email, and emailing does not depend on _loggingEnabled.
            if (_emailNotificationsEnabled && (logSeverity == LogSeverity.Critical || logSeverity == LogSeverity.Fatal))
            {
                try
                {
                    SendEmailNotification(eventToLog, messageOrigin);
                }
                catch (Exception e)
                {
                    _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);
                }

            }
        }

        /// <summary>
        /// Handler for LogMessageEvent. Item1 is the text, Item2 the origin and Item3 the severity.
        /// </summary>
        private void LogMessageEventArgs(Tuple<string, MessageOrigin, LogSeverity> logMessageEventArgs)
        {
            LogEvent(logMessageEventArgs.Item1, logMessageEventArgs.Item2, logMessageEventArgs.Item3);
        }

        private void CheckFileSize(string loggingFilePath, int maxLoggingFileBytes)
        {
            var attemptedPath = new FileInfo(loggingFilePath);
            // The file is deleted only when it is strictly larger than the limit. With a limit of
            // 1000, a 1000-byte file stays and a 1001-byte file is deleted. Old entries are
            // discarded, not moved elsewhere. A missing file is left alone.
            if (attemptedPath.Exists && attemptedPath.Length > maxLoggingFileBytes)
            {
                attemptedPath.Delete();
            }
        }

        private void SendEmailNotification(string eventToLog, MessageOrigin messageOrigin)
        {
            var existingEmaillogger = _emailingAsyncLogger;
            if (existingEmaillogger == null)
            {
                // If setup returns early or fails, the field stays null. Setup is then tried again
                // on the next critical message.
                SetupEmailNotifications();
            }
            // Fatal messages are also sent with Critical severity.
            _emailingAsyncLogger?.LogCritical(LogSeverity.Critical, eventToLog);
        }

        private void SetupEmailNotifications()
        {
            if (_emailNotificationsEnabled)
            {
                try
                {
                    // Without a server or a recipient, no email logger is created and
                    // notifications are silently skipped.
                    if (string.IsNullOrWhiteSpace(_emailNotificationSMTPMailServer) || string.IsNullOrWhiteSpace(_emailNotificationAddress))
                    {
                        return;
                    }
                    var smtpClient = new SmtpClient();

                    smtpClient.Host = _emailNotificationSMTPMailServer;
                    smtpClient.Port = _emailNotificationsPort;

                    // Uses either the process's default credentials or the configured user name
                    // and password, never both.
                    if (_outgoingSmtpUseDefaultCredentials)
                    {
                        smtpClient.UseDefaultCredentials = true;
                    }
                    else
                    {
                        var password = _outgoingSmtpCredentialsAccessPlain;
                        smtpClient.Credentials = new NetworkCredential(_outgoingSmtpCredentialsUserName, password);
                    }

                    _emailLogger = new EmailLogger(smtpClient, _outgoingSmtpFromAddress, _emailNotificationAddress, "SyvoMex Critical Message");
                    _emailLogger.Application = "SyvoMex Sky Camera";
                    // The email body contains only the event description.
                    _emailLogger.Formatter = new LogEntryFormatStringFormatter("{EventDescription}");
                    _emailingAsyncLogger = new AsyncLogger(_emailLogger);
                    _emailingAsyncLogger.Application = "SyvoMex Sky Camera";
                }
                catch (Exception e)
                {
                    // Clearing both fields keeps a half-built logger from being used and lets the
                    // next critical message try setup again.
                    _emailingAsyncLogger = null;
                    _emailLogger = null;

                    _exceptionHandlingService.HandleException(e, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);
                }
            }
        }
    }
}
