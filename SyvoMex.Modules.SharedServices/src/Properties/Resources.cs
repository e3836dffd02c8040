/*
 * Resources of the shared services part: the planets' orbital elements (embedded XML file
 * Properties/SolarSystemInfo.xml, read by AstroCalcService) and the message texts that
 * TriggerService puts together for its log entries and exceptions.
 */
using System.IO;
using System.Reflection;

namespace SyvoMex.Modules.SharedServices.Properties
{
    /// <summary>
    /// Hand-written resource access: the XML text is loaded from the assembly on first use, and
    /// each trigger text is a fixed string returned on every call.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Must equal the manifest name of the embedded file, which is the assembly's default
        /// namespace followed by the folder path and the file name. If it does not match,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws
        /// ArgumentNullException.
        /// </summary>
        private const string SolarSystemInfoResourceName = "SyvoMex.Modules.SharedServices.Properties.SolarSystemInfo.xml";

        /// <summary>
        /// Cache of the XML text; null until the first read of SolarSystemInfo.
        /// </summary>
        private static string solarSystemInfo;

        /// <summary>
        /// The XML text of the SolarSystemInfo data set.
        /// </summary>
        internal static string SolarSystemInfo
        {
            get
            {
                // The stream is read once and then kept; with no lock, first calls on two threads
                // can each read it, and both store the same text.
                if (solarSystemInfo == null)
                {
                    // The stream and reader are disposed right after ReadToEnd; StreamReader uses
                    // a byte order mark if there is one and otherwise reads UTF-8.
                    using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(SolarSystemInfoResourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        solarSystemInfo = reader.ReadToEnd();
                    }
                }

                return solarSystemInfo;
            }
        }

        // Trigger service texts (pieces joined with the trigger name and values by TriggerService)
        internal static string GeneralStringDelimeter => "; ";
        internal static string ExceptionMessageTriggerThreadException => "Trigger service error: ";
        internal static string LogMessageTriggerThreadException => "Trigger service: repeated or critical error in the trigger evaluation cycle: ";
        internal static string LogMessageTriggerServiceParameterUpdate => "Trigger service: trigger definitions and parameters updated from the settings.";
        /// <summary>
        /// Pieces that end with an opening quote, like this one, are followed by the trigger name
        /// and then by a piece that starts by closing the quote, such as "' is paused, ...", so the
        /// name appears quoted in the log.
        /// </summary>
        internal static string LogMessageTriggerServiceNewEvaluation => "Trigger '";
        internal static string LogMessageSecondsToNextCheckText => "' is paused, seconds since its last activation: ";
        internal static string LogMessageTriggerServiceEvalVariablesText => "' evaluated with trigger values: ";
        /// <summary>
        /// Starts with its own semicolon and space, so it can follow the trigger values directly
        /// without a delimiter in between.
        /// </summary>
        internal static string LogMessageTriggerServiceScriptVariablesText => "; expression variables: ";
        internal static string LogMessageTriggerChangeEvaluation => "' expression result: ";
        internal static string LogMessageTriggerServiceNoTriggerChange => "' result unchanged, no action executed.";
        internal static string LogMessageTriggerVariableNOTFound => "Trigger expression variable not found: ";
        internal static string LogMessageAstroTriggerVariableNOTFound => "Sunrise and sunset (AstroChange / AstroChangeEnd) could not be calculated for the observation location.";
        internal static string LogMessageTriggerActionMessage => "Trigger '";
        internal static string LogMessageTriggerActionExecutionSkipped => "': no action defined, action skipped for result ";
        internal static string LogMessageTriggerActionExecutionSuccessful => "': action executed for result ";
        internal static string LogMessageTriggerActionErrorMessage => "Trigger '";
        internal static string LogMessageTriggerActionExecutionFailed => "': action failed for result ";
        internal static string LogMessageTriggerActionExecutionErrorMessage => ", error: ";
        internal static string LogMessageLogFileExpressionParameterError => "The trigger action 'regex:' must be followed by the file path and the variable name, separated by a comma (regex:<file>,<variable>), and the arguments must hold the regular expression.";
        internal static string LogMessageLogFileExpressionErrorPartOne => "Trigger '";
        internal static string LogMessageLogFileExpressionErrorPartThree => "': the file to read the value from does not exist.";
        internal static string LogMessageLogFileExpressionErrorPartFour => "': the regular expression found no value (a capture group is required) in the file.";
        internal static string LogMessageLogFileParameterAction => "Trigger '";
        internal static string LogMessageLogFileOpenAttempt => "': reading key=value file ";
        internal static string LogMessageLogFileEncodingDetermined => "': file encoding ";
        internal static string LogMessageLogFileEncodingUndeterminable => "': unknown file encoding ";
        /// <summary>
        /// Begins with a comma, so it is appended after another piece rather than used on its own.
        /// </summary>
        internal static string LogMessageLogFileOpenErrorWithInfo => ", UTF-8 is used instead: ";
        /// <summary>
        /// Holds a {0} composite format placeholder for the line count, so it has to go through
        /// string.Format; plain concatenation would leave the literal {0} in the log text.
        /// </summary>
        internal static string LogMessageLogFileOpenSuccess => "': file read, {0} line(s).";
        internal static string LogMessageLogFileOpenError => "': the file could not be read: ";
        internal static string LogMessageLogFileExpressionUpdateKey => "': value updated ";
        internal static string LogMessageLogFileExpressionNewKey => "': value added ";
        internal static string LogMessageLogFileExpressionUpdateValue => " = ";
    }
}
