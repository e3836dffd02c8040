// Stands in for the BitFactory.Logging library (not served by any registry): the severity enum, the log entry,
// its format-string formatter and the loggers LoggingService and ExceptionHandlingService build
// (file logger, asynchronous wrapper, e-mail logger sending through System.Net.Mail SMTP).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BitFactory.Logging
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Status,
        Warning,
        Error,
        Critical,
        Fatal
    }

    /// <summary>One logged event.</summary>
    public class LogEntry
    {
        public LogEntry(LogSeverity severity, string application, object category, object description)
        {
            Date = DateTime.Now;
            Severity = severity;
            Application = application;
            Category = category;
            EventDescription = description;
        }

        public DateTime Date { get; set; }
        public LogSeverity Severity { get; set; }
        public string Application { get; set; }
        public object Category { get; set; }
        public object EventDescription { get; set; }
    }

    /// <summary>Turns a log entry into text by filling {Name} or {Name:format} placeholders with the entry's values.</summary>
    public class LogEntryFormatStringFormatter
    {
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)(?::([^}]*))?\}");

        public LogEntryFormatStringFormatter(string formatString)
        {
            FormatString = formatString;
        }

        public string FormatString { get; set; }

        public virtual string AsString(LogEntry entry)
        {
            return Placeholder.Replace(FormatString ?? string.Empty, m =>
            {
                object value;
                switch (m.Groups[1].Value)
                {
                    case "Date": value = entry.Date; break;
                    case "Severity": value = entry.Severity; break;
                    case "Application": value = entry.Application; break;
                    case "Category": value = entry.Category; break;
                    case "EventDescription": value = entry.EventDescription; break;
                    default: return m.Value;
                }
                var format = m.Groups[2].Success ? m.Groups[2].Value : null;
                return value is IFormattable f && format != null ? f.ToString(format, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            });
        }
    }

    /// <summary>Base of all loggers: builds the entry and hands it to the concrete writer.</summary>
    public abstract class Logger
    {
        public string Application { get; set; }

        public LogEntryFormatStringFormatter Formatter { get; set; } =
            new LogEntryFormatStringFormatter("[{Date:yyyy-MM-dd HH:mm:ss.fff}] {Severity}: {EventDescription}");

        public bool Log(LogSeverity severity, object eventDescription)
        {
            return Log(new LogEntry(severity, Application, null, eventDescription));
        }

        public bool LogCritical(object category, object eventDescription)
        {
            return Log(new LogEntry(LogSeverity.Critical, Application, category, eventDescription));
        }

        public bool Log(LogEntry entry)
        {
            if (entry.Application == null)
            {
                entry.Application = Application;
            }
            return WriteEntry(entry);
        }

        protected abstract bool WriteEntry(LogEntry entry);
    }

    /// <summary>Appends each formatted entry as one line to a text file.</summary>
    public class FileLogger : Logger
    {
        private static readonly Dictionary<string, object> Locks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public FileLogger(string fileName)
        {
            FileName = Path.GetFullPath(fileName);
        }

        public string FileName { get; }

        protected override bool WriteEntry(LogEntry entry)
        {
            object fileLock;
            lock (Locks)
            {
                if (!Locks.TryGetValue(FileName, out fileLock))
                {
                    Locks[FileName] = fileLock = new object();
                }
            }
            lock (fileLock)
            {
                var directory = Path.GetDirectoryName(FileName);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.AppendAllText(FileName, Formatter.AsString(entry) + Environment.NewLine);
            }
            return true;
        }
    }

    /// <summary>Passes entries to another logger on a background task, one after another in their order.</summary>
    public class AsyncLogger : Logger
    {
        private readonly Logger _logger;
        private readonly object _sync = new object();
        private Task _tail = Task.CompletedTask;

        public AsyncLogger(Logger logger)
        {
            _logger = logger;
        }

        protected override bool WriteEntry(LogEntry entry)
        {
            lock (_sync)
            {
                _tail = _tail.ContinueWith(_ =>
                {
                    try
                    {
                        _logger.Log(entry);
                    }
                    catch (Exception)
                    {
                        // a failed write must not stop the entries queued behind it
                    }
                }, TaskScheduler.Default);
            }
            return true;
        }
    }

    /// <summary>Sends each formatted entry as an e-mail through the given SMTP client.</summary>
    public class EmailLogger : Logger
    {
        private readonly SmtpClient _smtpClient;

        public EmailLogger(SmtpClient smtpClient, string from, string to, string subject)
        {
            _smtpClient = smtpClient;
            From = from;
            To = to;
            Subject = subject;
        }

        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }

        protected override bool WriteEntry(LogEntry entry)
        {
            using (var message = new MailMessage(From, To, Subject, Formatter.AsString(entry)))
            {
                _smtpClient.Send(message);
            }
            return true;
        }
    }
}
