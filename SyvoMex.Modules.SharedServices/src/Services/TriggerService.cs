using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.SharedServices.Properties;
using BitFactory.Logging;
using Expressive;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyvoMex.Modules.SharedServices.Services
{
    /// <summary>
    /// The class managing all trigger that were defined in the sky watching device settings.
    /// </summary>
    public class TriggerService : ITriggerService
    {
        #region Private Members
        // Object Lock
        private readonly object lastOpenImageFileLock = new object();

        //The event aggregator for global events
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// The exception handing service.
        /// </summary>
        private readonly IExceptionHandlingService exceptionHandlingService;

        /// <summary>
        /// The astro calculation service.
        /// </summary>
        private readonly IAstroCalcService astroCalcService;

        /// <summary>
        /// The process launching service.
        /// </summary>
        private readonly IExternalProcessService externalProcessService;

        /// <summary>
        /// The observing conditions service.
        /// </summary>
        private readonly IObservingConditionsService observingConditionsService;

        /// <summary>
        /// The current Application Settings.
        /// </summary>
        private SettingsEntity currentSettings;

        /// <summary>
        /// A control variable to check if application settings were updated.
        /// </summary>
        private bool bUpdateCachedParameters;

        /// <summary>
        /// The trigger monitor thread.
        /// </summary>
        private readonly System.Threading.Timer tTriggerMonitor;

        /// <summary>
        /// The time interval in milliseconds between two trigger evaluation cycles.
        /// </summary>
        private int nTriggerCheckInterval = 5000;

        /// <summary>
        /// A list holding all trigger that were defined for the current monitoring device.
        /// </summary>
        private List<TriggerEntity> lTriggers;

        /// <summary>
        /// A control variable to store whether the operation was running at the last operation status change.
        /// </summary>
        private bool bOperationRunning;

        /// <summary>
        /// The Last Astro Calc result.
        /// </summary>
        private Tuple<DateTime, Tuple<double,double>> currentAstroCalcTimes;

        /// <summary>
        /// Cycle control variable to store the number of continuous TriggerService task failures.
        /// </summary>
        private int nContinuousTriggerServiceCycleFailures;

        /// <summary>
        /// Variable for controlling logging of issues in the trigger service loop.
        /// </summary>
        private bool bLoggedTriggerServiceIssue;

        /// <summary>
        /// The last opened image file.
        /// </summary>
        private ImageEntity LastOpenImageFile;

        private const string RegexExtractionHandlerIndicatorString = "regex:";

        private const string FileReadExtractionHandlerIdicatorString = "readfile:";

        /// <summary>
        /// The current cached extracted values from any trigger action file that is associated with triggers.
        /// </summary>
        private readonly Dictionary<string, string> currentTriggerActionExtractedValues = new Dictionary<string, string>();

        /// <summary>
        /// A control varable indicating the first trigger evaluation on service start.
        /// </summary>
        private bool bFirstTriggerEvaluationAfterServiceStartDone = true; 

        #endregion

        #region Constructores

        /// <summary>
        /// Initializes a new instance of the <see cref="TriggerService"/> class.
        /// </summary>
        /// <param name="eventAggregator">The event aggregator reference.</param>
        /// <param name="exceptionHandlingService">The exception handling service.</param>
        /// <param name="astroCalcService">The astro calculation service.</param>
        /// <param name="externalProcessService">The process launching service reference.</param>
        /// <param name="observingConditionsService">The observing conditions service reference.</param>
        /// <param name="settings">The current Application Settings reference.</param>
        public TriggerService(IEventAggregator eventAggregator, IExceptionHandlingService exceptionHandlingService, IAstroCalcService astroCalcService, IExternalProcessService externalProcessService, IObservingConditionsService observingConditionsService, SettingsEntity settings)
        {
            this.eventAggregator = eventAggregator;
            this.exceptionHandlingService = exceptionHandlingService;
            this.astroCalcService = astroCalcService;
            this.externalProcessService = externalProcessService;
            this.observingConditionsService = observingConditionsService;
            currentSettings = settings;

            UpdateCachedTriggerService();

            // Bind the settings updated event to the local processing function.
            this.eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(UpdateSettings);

            //subscribe to the global operation change event
            this.eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(OnOperationStatusChanged);

            // subscribe the action for opened image file event
            this.eventAggregator.GetEvent<NewImageCreatedEvent>().Subscribe(ActionForOpenImageFile, ThreadOption.UIThread);

            //Instance the operation thread
            tTriggerMonitor = new System.Threading.Timer(OperateTriggers);
        }
        #endregion
 
        #region Public Member Functions
        /// <summary>
        /// Updates the current user settings. Called via Prism event aggregation.
        /// </summary>
        /// <param name="newSettings">The updated settings.</param>
        public void UpdateSettings(SettingsEntity newSettings)
        {
            currentSettings = newSettings;
            bUpdateCachedParameters = true;
        }

        /// <summary>
        /// A routine that is executed for automatically opened image file as response to the event from equipment management service (on the UI thread).
        /// </summary>
        /// <param name="newLastOpenImageFile">An object containing the current image taken.</param>
        internal void ActionForOpenImageFile(ImageEntity newLastOpenImageFile)
        {
            lock (lastOpenImageFileLock)
            {
                LastOpenImageFile = newLastOpenImageFile; 
            }
        }

        #endregion
 
        #region PrivateMemberFunctions
 
        private void UpdateCachedTriggerService()
        {
            nTriggerCheckInterval = currentSettings.TriggerManagementCycleSeconds * 1000;

            currentAstroCalcTimes = null;

            lTriggers = new List<TriggerEntity>();

            // Deep copy the trigger entities in case the test is interrupted by an settings update.
            if (currentSettings.TriggerEntities != null)
                foreach (TriggerEntity newTriggerEntity in currentSettings.TriggerEntities.OrderBy(x => x.TriggerSequenceNumber))
                    lTriggers.Add(newTriggerEntity.GetClone());

            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerServiceParameterUpdate, MessageOrigin.Triggers, LogSeverity.Info));

            bUpdateCachedParameters = false;
        }



        private void OperateTriggers(object o)
        {
            if (bUpdateCachedParameters)
            {
                UpdateCachedTriggerService();
            }

            bool bCycleFailure = false;

            // Clear all script generated  variables in Triggers
            currentTriggerActionExtractedValues.Clear();

            // First evaluate all triggers that extract values from files
            foreach (var trigger in lTriggers.Where(x => (x.TriggerActionFileName ?? string.Empty).ToLower().StartsWith(RegexExtractionHandlerIndicatorString) || (x.TriggerActionFileName ?? string.Empty).ToLower().StartsWith(FileReadExtractionHandlerIdicatorString)))
                try
                {
                    EvaluateTriggerCondition(trigger);
                }
                catch (Exception e)
                {
                    // Mark the cycle as failed
                    bCycleFailure = true;
                    HandleTriggerCycleException(e);
                }

            // Then evaluate all other triggers
            foreach (var trigger in lTriggers.Where(x => !(x.TriggerActionFileName ?? string.Empty).ToLower().StartsWith(RegexExtractionHandlerIndicatorString) && !(x.TriggerActionFileName ?? string.Empty).ToLower().StartsWith(FileReadExtractionHandlerIdicatorString)))
                try
                {
                    EvaluateTriggerCondition(trigger);
                }
                catch (Exception e)
                {
                    // Mark the cycle as failed
                    bCycleFailure = true;
                    HandleTriggerCycleException(e);
                }

            // The forced first evaluation after service start applies to every trigger of the first cycle
            bFirstTriggerEvaluationAfterServiceStartDone = false;

            // Publish Script input variables to UI for information / trouble shooting
            eventAggregator.GetEvent<TriggerServiceExtractedValuesUpdatedEvent>().Publish(currentTriggerActionExtractedValues);
            
            // Check if there was any error in the trigger evaluation
            if (!bCycleFailure)
            {
                nContinuousTriggerServiceCycleFailures = 0;
                bLoggedTriggerServiceIssue = false;
            }

             // Set the time for the next trigger evaluation cycle
            tTriggerMonitor.Change(nTriggerCheckInterval, -1);
        }

        /// <summary>
        /// Catches, handles, and publishes triggeg service exceptions.
        /// </summary>
        /// <param name="e">The exception that should be handled.</param>
        private void HandleTriggerCycleException(Exception e)
        {
            // Increase the cycle failure counter
            nContinuousTriggerServiceCycleFailures++;

            exceptionHandlingService.HandleException(new ApplicationException(Resources.ExceptionMessageTriggerThreadException + e.Message, e), ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.Triggers, null);

            // If exceptions appear continiously for more than the allowed count or a critical exception appears, log the issue once
            if (nContinuousTriggerServiceCycleFailures > currentSettings.MaxContinuousTaskFailuresCount || e is CriticalImagingLoopException)
            {
                if (!bLoggedTriggerServiceIssue)
                {
                    eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerThreadException + e.Message, MessageOrigin.Triggers, LogSeverity.Critical));

                    bLoggedTriggerServiceIssue = true;
                }
            }
        }

        /// <summary>
        /// Handler function to evaluate a trigger for execution.
        /// </summary>
        /// <param name="currentTriggerEntity">The trigger that should be evaluated.</param>
        private void EvaluateTriggerCondition(TriggerEntity currentTriggerEntity)
        {
            // Skip the evaluation while the trigger is within its pause interval.
            int iTriggerPauseInterval = currentTriggerEntity.TriggerPauseInterval;

            if (iTriggerPauseInterval > 0)
            {
                TimeSpan lTriggerDeltaTime = DateTime.UtcNow - currentTriggerEntity.LastTriggerActivationUtcDateTime;
                var lSecondsSinceLastTrigger = lTriggerDeltaTime.TotalSeconds;
                if (lSecondsSinceLastTrigger < currentTriggerEntity.TriggerPauseInterval)
                {
                    eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerServiceNewEvaluation + currentTriggerEntity.TriggerName + Resources.LogMessageSecondsToNextCheckText + lSecondsSinceLastTrigger.ToString(), MessageOrigin.Triggers, LogSeverity.Info));
                    return;
                }
            }

            // Get the evaluation expression from the trigger and its expressive service.
            Expression lTriggerTestExpression = new Expression(currentTriggerEntity.TriggerExpression, ExpressiveOptions.NoCache);

            // Build Variables Collection for Expression evaluation.
            var lTriggerVariables = new Dictionary<string, object>();
            foreach (string variableString in lTriggerTestExpression.ReferencedVariables)
            {
                lTriggerVariables.Add(variableString, GetTriggerVariableContent(variableString, currentTriggerEntity));
            }

            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerServiceNewEvaluation + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerServiceEvalVariablesText + string.Join(Resources.GeneralStringDelimeter, currentTriggerEntity.EntityPropertiesToStringDictionary().Select(x => x.Key + " = " + x.Value).ToList()) + Resources.LogMessageTriggerServiceScriptVariablesText + string.Join(Resources.GeneralStringDelimeter, lTriggerVariables.Select(x => x.Key + " = " + x.Value).ToList()), MessageOrigin.Triggers, LogSeverity.Info));

            // Evaluate the expression and store the result in a control variable
            var bInternalTriggerEvalResult = (bool)lTriggerTestExpression.Evaluate(lTriggerVariables);

            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerServiceNewEvaluation + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerChangeEvaluation + bInternalTriggerEvalResult.ToString(), MessageOrigin.Triggers, LogSeverity.Info));

            // Check if the trigger should be processed repeatedly and if the evlaluation expression was repeated; otherwise discard the event. If already evaluated as true after service start, do not discard the event (regardless of TriggerRepeatType)
            if (currentTriggerEntity.TriggerRepeatType == TriggerRepeatType.Change && currentTriggerEntity.LastTriggerStatus == bInternalTriggerEvalResult && (!currentTriggerEntity.AlwaysTreatFirstEvaluationAsChange || !bFirstTriggerEvaluationAfterServiceStartDone))
            {
                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerServiceNewEvaluation + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerServiceNoTriggerChange, MessageOrigin.Triggers, LogSeverity.Info));
            }
            else
            {
                // Evaluate the action
                EvaluateAction(currentTriggerEntity, bInternalTriggerEvalResult);
            }

            // Store the evaluation result in the trigger.
            currentTriggerEntity.LastTriggerStatus = bInternalTriggerEvalResult;
        }

        /// <summary>
        /// Returns the Higher level resource (Property of Observing Conditions or last processed image) that are referenced by the current variable from a trigger condition expression.
        /// </summary>
        /// <param name="VariableString">The trigger condition expression's variable to be evaluated.</param>
        /// <param name="CurrentTrigger">The trigger the condition expression belongs to.</param>
        /// <returns></returns>
        private object GetTriggerVariableContent(string VariableString, TriggerEntity CurrentTrigger)
        {
            switch (VariableString)
            {
                case @"now.Hour":
                    return DateTime.Now.TimeOfDay.TotalMinutes;
                case @"nowUtc.Hour":
                    return DateTime.UtcNow.TimeOfDay.TotalMinutes;
                case @"AstroChange":
                    return GetLastAstroCalc().Item1;
                case @"AstroChangeEnd":
                    return GetLastAstroCalc().Item2;
                case @"TriggerService":
                    return CurrentTrigger.LastTriggerStatus;
            }

            if (VariableString == @"NextCheckSecondsCount")
            {
                TimeSpan lTriggerDeltaTime = DateTime.UtcNow - CurrentTrigger.LastTriggerActivationUtcDateTime;
                return lTriggerDeltaTime.TotalSeconds;
            }
            // Get by reflection if matches an observing condition entity property
            var lReturnObject = GetObservingConditionPropertyContent(VariableString);
            if (lReturnObject != null)
                return lReturnObject;

            // The variable could not be resolved, stop the expression evaluation

            throw new CriticalImagingLoopException(Resources.LogMessageTriggerVariableNOTFound + VariableString);
        }

        /// <summary>
        /// Returns the content of an observing condition entity property referenced by the variable from a trigger condition expression by resolution of referencing propertiy names to entity types by reflection.
        /// </summary>
        /// <param name="VariableString">The trigger condition expression's variable to be evaluated.</param>
        /// <returns></returns>
        private object GetObservingConditionPropertyContent(string VariableString)
        {
            // Get the latest observing conditions
            var lCachedObservingConditions = observingConditionsService.GetCurrentObservingConditions();

            // Work with local variable for the last image
            ImageEntity lCachedImageEntity = LastOpenImageFile; 

            // try to find the software enumerated observing conditions entity first        
            if (lCachedObservingConditions != null)
            {
                var propertyInfoSelector = typeof (ObservingConditionsEntity).GetProperty(VariableString);

                if (propertyInfoSelector != null)
                    return propertyInfoSelector.GetValue(lCachedObservingConditions);
            }

            if (lCachedImageEntity != null)
            {
                var propertyInfoSelector = typeof(ImageEntity).GetProperty(VariableString);

                if (propertyInfoSelector != null)
                    return propertyInfoSelector.GetValue(lCachedImageEntity);
            }

            // Next, try to find in the trigger action extracted variables
            if (currentTriggerActionExtractedValues != null && currentTriggerActionExtractedValues.ContainsKey(VariableString))
                return currentTriggerActionExtractedValues[VariableString];
            
            // Nothing found.
            return null;
        }

        /// <summary>
        /// Returns the Beginning and end time as minutes past midnight of Astro Twilight after checking according to thresholds if a new Astro Twilight calc needs to be performed.
        /// </summary>
        /// <returns>Tuple with Beginning and end time as minutes past midnight of Astro Twilight .</returns>
        private Tuple<double,double> GetLastAstroCalc()
        {
            // Check if Astro calculation needs to be done
            if (currentAstroCalcTimes == null || ( currentAstroCalcTimes.Item1.Date != DateTime.UtcNow.Date ) )
                {
                    // While this might compromise prediction accuracy with 2000 ft high locations on the north pole, very 
                    // precise dates are not the objective in this software          
                    DateTime lAstroCalculationDate = DateTime.UtcNow;

                    // Declare a dummy var to prevent another overloading of method.
                    string dummyOutput;

                    // Access the astro calc service
                    var lAstroCalcResult = astroCalcService.GetTimeZoneSunriseAndSunsetMinutesPastMidnight(currentSettings.ObservationLattitude, currentSettings.ObservationLongitude, lAstroCalculationDate, out dummyOutput);

                if (lAstroCalcResult == null)
                {
                    throw new CriticalImagingLoopException(Resources.LogMessageAstroTriggerVariableNOTFound);
                }
                else
                {
                    currentAstroCalcTimes = new Tuple<DateTime, Tuple<double, double>>(lAstroCalculationDate.ToLocalTime(), lAstroCalcResult);
                }
            }
            

            // Returns a double indicating the time in minutes past the zero minute..
            return currentAstroCalcTimes.Item2;
        }

        /// <summary>
        /// Starts or stops the trigger evaluation when global operation status is changed.
        /// </summary>
        /// <param name="newOperationStatus">The new current operation status.</param>
        private void UpdateOperationStatus(OperationStatus newOperationStatus)
        {
            // Disable the trigger check process once the operation is stopped.
            if (bOperationRunning && newOperationStatus == OperationStatus.Stopped)
                tTriggerMonitor.Change(-1, -1);

            // Start the trigger check process once the operation is started.
            if (!bOperationRunning && newOperationStatus != OperationStatus.Stopped)
            {
                //RESET the variable controlling trigger check process timing.
                bFirstTriggerEvaluationAfterServiceStartDone = true;
                bUpdateCachedParameters = true;
                tTriggerMonitor.Change(0, -1);
            }
            
            // Store thte operation status indicator in a local variable reference
            bOperationRunning = newOperationStatus != OperationStatus.Stopped;
        }

        /// <summary>
        /// Executes the defined action from Trigger. Either a program or script is executed or values are extracted from a file.
        /// </summary>
        /// <param name="currentTriggerEntity">The trigger that should be executed.</param>
        /// <param name="bActionType">The action type indicating if the trigger should be evaluated as matched or unmatched.</param>
        /// <exception cref="System.ApplicationException"></exception>
        private void EvaluateAction(TriggerEntity currentTriggerEntity, bool bActionType)
        {
            var sActionFileName = currentTriggerEntity.TriggerActionFileName;
            var sActionArguments = currentTriggerEntity.TriggerActionArguments;

            // Choose unmatch script if applicable
            if (!bActionType)
            {
                sActionFileName = currentTriggerEntity.TriggerReverseActionFileName;
                sActionArguments = currentTriggerEntity.TriggerReverseActionArguments;
            }

            // Skip execution if no script is given
            if (String.IsNullOrWhiteSpace(sActionFileName))
            {
                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerActionMessage + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerActionExecutionSkipped + bActionType.ToString(), MessageOrigin.Triggers, LogSeverity.Status));
                return;
            }

            // Trying to execute action
            try
            {
                // first check for action task indicators in starting string to initiate parsing logic.
                if (sActionFileName.ToLower().StartsWith(RegexExtractionHandlerIndicatorString))
                    HandleRegexParametersFromFile(sActionFileName, sActionArguments, currentTriggerEntity);
                // first check for action task indicators in starting string to initiate parsing logic.
                else if (sActionFileName.ToLower().StartsWith(FileReadExtractionHandlerIdicatorString))
                    HandleKeyValueParametersFromFile(sActionFileName, sActionArguments, currentTriggerEntity);
                else
                    externalProcessService.LaunchProcess(new ProcessStartInfo(sActionFileName, sActionArguments));

                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageTriggerActionMessage + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerActionExecutionSuccessful + bActionType.ToString(), MessageOrigin.Triggers, LogSeverity.Status));
                // Set the new trigger activation time stamp
                currentTriggerEntity.LastTriggerActivationUtcDateTime = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                throw new ApplicationException(Resources.LogMessageTriggerActionErrorMessage + currentTriggerEntity.TriggerName + Resources.LogMessageTriggerActionExecutionFailed + bActionType.ToString() + Resources.LogMessageTriggerActionExecutionErrorMessage + e.Message,e);
            }
        }

        /// <summary>
        /// Extracts a value from a local text file by a regex expression. ( For internal variable generation of use in trigger evalutation )
        /// </summary>
        /// <param name="TriggerActionFileName">The action file string holding the file path and the variable name to be assigned with the extracted value.</param>
        /// <param name="TriggerActionArguments">The action arguemtns string holding the regex expression.</param>
        /// <param name="currentTriggerEntity">The Trigger that is active to handle any additional logging settings in its definition.</param>
        /// <exception cref="System.ApplicationException"></exception>
        private void HandleRegexParametersFromFile(string TriggerActionFileName, string TriggerActionArguments, TriggerEntity currentTriggerEntity)
        {
            var lArgumentParameter = TriggerActionFileName.Substring(RegexExtractionHandlerIndicatorString.Length).Split(',');
            var sRegexString = TriggerActionArguments;

            // The action file string has to hold exactly the file path and the variable name
            if (lArgumentParameter.Length != 2 || String.IsNullOrWhiteSpace(lArgumentParameter[0]) || String.IsNullOrWhiteSpace(lArgumentParameter[1]))
                throw new ApplicationException(Resources.LogMessageLogFileExpressionParameterError);

            // Invoke file handle
            FileInfo lLogFileInfo = new FileInfo(lArgumentParameter[0]);
            string variableName = lArgumentParameter[1];

            // Perform parse operations on the retireved file values. matching file handle name is done case insensitive per FileInfo logic.
            if (lLogFileInfo.Exists)
            {
                var sInputFileString = File.ReadAllText(lLogFileInfo.FullName);

                // Evaluate the expression and store the result in a control variable
                Match rxMatchResult = (new Regex(sRegexString)).Match(sInputFileString);

                // Evaluate the regular expression
                if (rxMatchResult.Success && rxMatchResult.Groups.Count > 1)
                {
                    if (currentTriggerActionExtractedValues.ContainsKey(variableName))
                        currentTriggerActionExtractedValues[variableName] = rxMatchResult.Groups[1].Value;
                    else
                        currentTriggerActionExtractedValues.Add(variableName, rxMatchResult.Groups[1].Value);
                    return;
                }

                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileExpressionErrorPartOne + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileExpressionErrorPartFour, MessageOrigin.Triggers, LogSeverity.Status));
            }
            else
            {
                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileExpressionErrorPartOne + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileExpressionErrorPartThree, MessageOrigin.Triggers, LogSeverity.Status));
            }

            // After error logging clear the variable to prevent stale use
            currentTriggerActionExtractedValues.Remove(variableName);
        }

        /// <summary>
        /// Extracts variable names and values for variable presentation from any key value style file. ( For internal variable generation of use in trigger evalutation )
        /// </summary>
        /// <param name="FileActionFileString">The action file string holding the text parameter file file path</param>
        /// <param name="StringEncodingCustomEncodingActionArguments">The action arguemtns string holding the variable text file encoding string</param>
        /// <param name="currentTriggerEntity">The Trigger that is active to handle any additional logging settings in its definition.</param>
        private void HandleKeyValueParametersFromFile(string FileActionFileString, string StringEncodingCustomEncodingActionArguments, TriggerEntity currentTriggerEntity )
        {
            // Get the text file real file path string
            var sFileActionInputFileString = FileActionFileString.Substring(FileReadExtractionHandlerIdicatorString.Length);

            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileOpenAttempt + FileActionFileString, MessageOrigin.Triggers, LogSeverity.Status));

            // Use UTF8 encoding as default.
            var lFileEncoding = Encoding.UTF8;

            // Setup encoding if given
            if (!String.IsNullOrWhiteSpace(StringEncodingCustomEncodingActionArguments))
            {
                try
                {
                    lFileEncoding = Encoding.GetEncoding(StringEncodingCustomEncodingActionArguments);
                    eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileEncodingDetermined + lFileEncoding.EncodingName, MessageOrigin.Triggers, LogSeverity.Status));
                }
                catch (Exception e)
                {
                    eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileEncodingUndeterminable + StringEncodingCustomEncodingActionArguments + Resources.LogMessageLogFileOpenErrorWithInfo + e.Message, MessageOrigin.Triggers, LogSeverity.Status));
                }
            }

            // Try up to 2 times reading the file in case of file BUSY or other transient issue.
            try
            {
                string[] lFileTextParts;
                try
                {
                    lFileTextParts = File.ReadAllLines(sFileActionInputFileString, lFileEncoding);
                }
                catch (Exception)
                {
                    // wait a little bit
                    Thread.Sleep(2000);

                    // second try will throw the exception for real.
                    lFileTextParts = File.ReadAllLines(sFileActionInputFileString, lFileEncoding);

                }

                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + String.Format(Resources.LogMessageLogFileOpenSuccess, lFileTextParts.Length), MessageOrigin.Triggers, LogSeverity.Info));

                foreach (var sCurrentFileLine in lFileTextParts)
                {
                    var sLineParts = sCurrentFileLine.Split('=');
                    // Only process lines that have exactly one equals sign.
                    if (sLineParts.Length== 2)
                    {
                        var sVariableName = sLineParts[0].Trim();
                        var sVariableValue = sLineParts[1].Trim();
                        if (currentTriggerActionExtractedValues.ContainsKey(sVariableName))
                        {
                            currentTriggerActionExtractedValues[sVariableName] = sVariableValue;
                            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileExpressionUpdateKey + sVariableName + Resources.LogMessageLogFileExpressionUpdateValue + sVariableValue, MessageOrigin.Triggers, LogSeverity.Info));
                        }
                        else
                        {
                            currentTriggerActionExtractedValues.Add(sVariableName, sVariableValue);
                            eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileExpressionNewKey + sVariableName + Resources.LogMessageLogFileExpressionUpdateValue + sVariableValue, MessageOrigin.Triggers, LogSeverity.Info));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(Resources.LogMessageLogFileParameterAction + currentTriggerEntity.TriggerName + Resources.LogMessageLogFileOpenError + e.Message, MessageOrigin.Triggers, LogSeverity.Status));
            }
        }

        /// <summary>
        /// Event Handler for Operation Status change.
        /// </summary>
        /// <param name="newOperationStatusChangedData">The event data of the newly announced operation status change.</param>
        private void OnOperationStatusChanged(Tuple<OperationStatus,string> newOperationStatusChangedData)
        {
 
            UpdateOperationStatus(newOperationStatusChangedData.Item1);
        }

        #endregion
    }
}
