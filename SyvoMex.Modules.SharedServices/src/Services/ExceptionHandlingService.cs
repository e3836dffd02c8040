/*
 * Turns exceptions into a critical log event, an optional error dialog, a detailed log-file entry,
 * and possibly process exit or a rethrow, depending on the ExceptionHandlingPolicy.
 * HandleException publishes the event and unwraps an AggregateException.
 * HandleExceptionUsingPolicy maps the policy to flags that choose among DisplayErrorMessage,
 * LogExceptionToFile, Environment.Exit and rethrowing. The log text is assembled by
 * BuildExceptionMessage from two parts: a per-level report of the inner-exception chain and a
 * header of machine and session context. The file loggers and version string are created once in
 * the constructor and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;
using Environment = System.Environment;

namespace SyvoMex.Modules.SharedServices.Services
{
    public class ExceptionHandlingService : IExceptionHandlingService
    {
        private readonly Prism.Events.IEventAggregator _eventAggregator;
        private readonly BitFactory.Logging.AsyncLogger _asyncFileLogger;
        private readonly BitFactory.Logging.FileLogger _fileLogger;
        private readonly Assembly _entryAssembly;
        private string _infrastructureVersion;

        public ExceptionHandlingService(Prism.Events.IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _infrastructureVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + " " + (Environment.Is64BitProcess ? " (64 bit)" : " (32 bit)");
            _entryAssembly = Assembly.GetEntryAssembly();

            var fullLogPath = System.IO.Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath,
                    GlobalConstants.InUseExceptionLogFileName);

            // The FileLogger writes synchronously and is also wrapped by the AsyncLogger. Both
            // therefore target the same log file, and the caller of LogExceptionToFile picks which
            // one to use.
            _fileLogger = new FileLogger(fullLogPath);
            _asyncFileLogger = new AsyncLogger(_fileLogger);
        }

        public void HandleException(Exception exception, ExceptionHandlingPolicy exceptionHandlingPolicy, MessageOrigin messageOrigin, Window callingWindow = null)
        {
            // The event is published before any policy check, so every call, RecoverOnly included,
            // raises a Critical LogMessageEvent carrying the unwrapped message and stack trace.
            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>("ExceptionHandlingPolicy=" + exceptionHandlingPolicy.ToString() + ". " + exception.Message + ". " + exception.StackTrace, messageOrigin, LogSeverity.Critical));

            if (exceptionHandlingPolicy == ExceptionHandlingPolicy.RecoverOnly)
                return;

            ///For a AggregateException we unpack the exception to extract the information inside.
            if (exception is AggregateException aggregateException)
            {
                // Only the first inner exception is kept, so details of any further inner
                // exceptions of the AggregateException are not passed on.
                exception = aggregateException.InnerException;
            }

            HandleExceptionUsingPolicy(exception, exceptionHandlingPolicy, callingWindow);
        }

        private void HandleExceptionUsingPolicy(Exception exception, ExceptionHandlingPolicy exceptionHandlingPolicy, Window callingWindow)
        {
            // Each policy sets at most one flag. Any policy value without a case leaves all four
            // flags false, which means the exception is both displayed and logged asynchronously.
            var shutdownApplicationAfterHandlingException = false;
            var notifyOnly = false;
            var logOnly = false;
            var rethrowException = false;

            switch (exceptionHandlingPolicy)
            {
                // This case is unreachable from HandleException, which has already returned for
                // RecoverOnly. It guards direct calls to this method.
                case ExceptionHandlingPolicy.RecoverOnly:
                    return;
                case ExceptionHandlingPolicy.LogRecover:
                    logOnly = true;
                    break;
                case ExceptionHandlingPolicy.NotifyRecover:
                    notifyOnly = true;
                    break;
                case ExceptionHandlingPolicy.LogNotifyShutdown:
                    shutdownApplicationAfterHandlingException = true;
                    break;
                case ExceptionHandlingPolicy.HandlerShouldRethrowException:
                    rethrowException = true;
                    break;
            }

            ///Display the error message if the policy indicates so.
            if (!logOnly)
                DisplayErrorMessage(exception, callingWindow);

            ///Log the exception to file unless the policy indicates otherwise.
            if (!notifyOnly)
                LogExceptionToFile(exception, logOnly, shutdownApplicationAfterHandlingException);

            ///Shutdown the application if the policy indicates so.
            if (shutdownApplicationAfterHandlingException)
                Environment.Exit(0);

            ///Hand the exception on to the caller if the policy indicates so.
            if (rethrowException)
                ExceptionDispatchInfo.Capture(exception).Throw();
        }






        /// <summary>
        /// Displays a message box on the UI warning the user of the exception.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="callingWindow"></param>
        private void DisplayErrorMessage(Exception exception, Window callingWindow)
        {
            ///In the event no calling window is passed, attempt to locate the main application window.
            if (callingWindow == null)
            {
                // The try covers two situations: Application.Current can be null outside a WPF
                // application, and reading MainWindow from a non-UI thread throws. In either case
                // callingWindow stays null and the unowned message box overload is used.
                try
                {
                    callingWindow = Application.Current.MainWindow;
                }
                catch (Exception) { }
            }

            ///An inner exception is typically much more informative, so locate it here and replace.
            if (exception is TargetInvocationException targetInvocationException)
            {
                exception = targetInvocationException.InnerException;
            }

            var messageToDisplay = string.Empty;

            // When an inner exception exists, the dialog shows both messages separated by a blank
            // line, for example "Outer failed" then "Inner cause". Deeper levels are not shown.
            if (exception.InnerException != null)
            {
                messageToDisplay = $"{exception.Message}{Environment.NewLine}{Environment.NewLine}{exception.InnerException.Message}";
            }
            else
            {
                messageToDisplay = exception.Message;
            }

            // This fixed preamble is shown for every policy that displays a message, including
            // NotifyRecover and HandlerShouldRethrowException.
            var finalMesssageToDisplay = $"SyvoMex encountered an unexpected error and must shutown.{Environment.NewLine}If this problem persists, contact the developer with the following information:{Environment.NewLine}{Environment.NewLine}{messageToDisplay}";
            var messageBoxTitle = "SyvoMex Error";

            if (callingWindow != null)
            {
                // Passing the owner window keeps the dialog attached to that window rather than
                // free-floating.
                MessageBox.Show(callingWindow, finalMesssageToDisplay, messageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show(finalMesssageToDisplay, messageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }


        }


        /// <summary>
        /// forceSynchronousFileLogging only reaches the header text. Whether logging is synchronous
        /// is decided solely by the shutdown flag.
        /// </summary>
        private void LogExceptionToFile(Exception exception, bool forceSynchronousFileLogging, bool shutDownApplicationAfterHandlingException)
        {
            var finalMessage = BuildExceptionMessage(exception, forceSynchronousFileLogging, shutDownApplicationAfterHandlingException);

            if (shutDownApplicationAfterHandlingException)
            {
                // The synchronous FileLogger is used here because HandleExceptionUsingPolicy calls
                // Environment.Exit right after this returns, leaving no later chance to write the
                // entry.
                _fileLogger.Log(LogSeverity.Critical, finalMessage);
            }
            else
            {
                _asyncFileLogger.Log(LogSeverity.Critical, finalMessage);
            }

        }
        #region Helpers

        /// <summary>
        /// The entry is the detail report, a blank line, then the context header, all enclosed
        /// between two "[Exception Tracking Log]" marker lines.
        /// </summary>
        private string BuildExceptionMessage(Exception exception, bool forceSynchronousFileLogging, bool shutDownApplicationAfterHandlingException)
        {
            var exceptionMessageBuilder = new StringBuilder();
            exceptionMessageBuilder.AppendLine($"{Environment.NewLine}[Exception Tracking Log]");
            exceptionMessageBuilder.AppendLine(BuildExceptionDetailsReport(exception));
            exceptionMessageBuilder.Append(Environment.NewLine);
            exceptionMessageBuilder.Append(BuildExceptionLogHeaderAndCallingContext(exception, forceSynchronousFileLogging, shutDownApplicationAfterHandlingException));
            exceptionMessageBuilder.AppendLine("[Exception Tracking Log]" + Environment.NewLine);
            return exceptionMessageBuilder.ToString();
        }

        /// <summary>
        ///  The message containing the exception information is formatted here and returned to the caller. For each
        ///  exception level, we use reflection to discover the exception type and all public properties. The values of the 
        ///  public properties are then obtained by way of reflection and added to a string included in the final log message.
        ///  
        ///  To aid with formatting an indentation counter is used to move the details of each inner exception out to the right.
        ///  
        /// 
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        private string BuildExceptionDetailsReport(Exception exception)
        {
            var exceptionDetailsMessageBuilder = new StringBuilder();

            // The counter doubles as the nesting depth: level 0 is the exception passed in, and
            // each inner level adds one leading space.
            int indentationCounter = 0;
            Exception workingException = exception;


            while (workingException != null)
            {
                ///Spaces are a simple way to indent inner exceptions.
                string indentationString = new string(' ', indentationCounter);

                ///Append a divider here between multiple exceptions.
                if (indentationCounter > 0)
                    exceptionDetailsMessageBuilder.AppendLine($"{indentationString}{Environment.NewLine}Inner Exception Details");

                // The lambda is created on each pass, so it reads the current workingException and
                // indentationString. A property name is looked up on the runtime type; a name the
                // type does not expose, or a null value, produces no line at all.
                Action<string> AppendExceptionProperty = (propertyName) =>
                    {
                        ///Fetch the property, but gracefully continue if not present.
                        var property = workingException.GetType().GetProperty(propertyName);

                        if (property != null)
                        {
                            var value = property.GetValue(workingException, null);

                            if (value != null)
                            {
                                exceptionDetailsMessageBuilder.AppendFormat("{0}{1}: {2}{3}", indentationString, propertyName, value.ToString(), Environment.NewLine);
                            }
                        }
                    };

                AppendExceptionProperty("Message");
                AppendExceptionProperty("Source");
                AppendExceptionProperty("ExceptionMethod");
                AppendExceptionProperty("HelpLink");
                AppendExceptionProperty("StackTrace");
                AppendExceptionProperty("TargetSite");
                // For an exception with one inner exception, the outer properties print
                // unindented, then an "Inner Exception Details" divider, then the inner properties
                // prefixed by one space.
                indentationCounter += 1;

                workingException = workingException.InnerException;

            }


            return exceptionDetailsMessageBuilder.ToString();


        }


        /// <summary>
        /// Builds a portion of the log message that contains heading and application contextual information.
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="forceSynchronousFileLogging"></param>
        /// <param name="shutDownApplicationAfterHandlingException"></param>
        /// <returns></returns>
        private string BuildExceptionLogHeaderAndCallingContext(Exception exception, bool forceSynchronousFileLogging, bool shutDownApplicationAfterHandlingException)
        {
            // Times are formatted in two different ways: Time uses the invariant culture, while
            // Process Startup Time uses the "g" short date and time pattern of the current
            // culture.
            var baseExceptionInformation = new Dictionary<string, string>()
            {
                { "Time",DateTime.Now.ToString(CultureInfo.InvariantCulture) },
                { "Forcing Synchronous File Logging?", forceSynchronousFileLogging.ToString() },
                { "Did Execution Stop?", shutDownApplicationAfterHandlingException.ToString() },
                { "Application Version", _infrastructureVersion },
                { "System OS Version",Environment.OSVersion?.ToString() + " 64 bit Operating System = " + Environment.Is64BitOperatingSystem},
                { "Process Startup Time", GlobalConstants.UtcSessionStart.ToString("g") },
                { "System Username", Environment.UserDomainName + " --> " + Environment.UserName},
                { "System Machine Name", Environment.MachineName },
                { "Startup Project", _entryAssembly.FullName }

            };


            string dataItems = string.Empty;
            var workingException = exception;

            // Only Data entries keyed "Message" are collected, walking the whole inner chain
            // outermost first. Outer "A" and inner "B" give "A.   B.   ". The value is cast to
            // string, so a non-string entry under that key throws.
            while (workingException != null)
            {
                if (workingException.Data.Contains("Message"))
                {
                    dataItems += (string)workingException.Data["Message"] + ".   ";
                }
                workingException = workingException.InnerException;
            }

            baseExceptionInformation.Add("Additional Exception Context Information", dataItems);


            // Each entry becomes one "Key: Value" line, and the header ends with a newline. A null
            // OSVersion still yields text, because the null-conditional result is concatenated.
            var logHeader = "[Exception Header and Context]" + Environment.NewLine +
                string.Join(Environment.NewLine, baseExceptionInformation.Select(b => b.Key.ToString(CultureInfo.InvariantCulture) + ": " + b.Value.ToString(CultureInfo.InvariantCulture)).ToArray()) + Environment.NewLine;

            return logHeader;
        }
        #endregion
    }


}
