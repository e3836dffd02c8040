/*
 * Drives folder image processing for the run view by starting and stopping an
 * ImageProcessingRunner, either from the view's commands or automatically when the system's
 * operation status changes. Status events from processing set ProcessingInProgress and
 * ProcessingIsStopping, and the setters of these flags re-evaluate which commands are enabled.
 * Each start creates a new CancellationTokenSource, and the stop and shutdown paths stop the
 * runner and then cancel that token. Settings arrive from SettingsUpdatedEvent, so each start
 * validates the most recent settings before the runner is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.Processing.Models;
using BitFactory.Logging;
using Polenter.Serialization;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Xceed.Wpf.Toolkit;

namespace SyvoMex.Modules.Processing.ViewModels
{
    public class ImageProcessingRunViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Does the actual folder work and is built in the constructor from the same services that
        /// were injected here.
        /// </summary>
        private readonly ImageProcessingRunner _runner;
        private readonly IEventAggregator _eventAggregator;
        private readonly IFitsService _fitsService;
        private readonly IExceptionHandlingService _exceptionHandler;
        private readonly IFtpService _ftpService;
        private readonly ILoggingService _logger;
        private readonly IImageProcessingService _imageProcessingService;
        private readonly IAstroCalcService _astroCalcMethods;

        private string _fileToProcessFullName;
        private bool _processingInProgress;
        private bool _processingIsStopping;
        private SettingsEntity _settingsEntity;
        /// <summary>
        /// Replaced at every successful start; stop and shutdown cancel the token of the most
        /// recent run.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Becomes true on the first operation status other than Terminating or Stopped, and false
        /// only on Stopped; while true, the manual start and stop commands are disabled.
        /// </summary>
        private bool _systemIsRunning;

        #endregion Fields

        public ImageProcessingRunViewModel(IEventAggregator eventAggregator, IFitsService fitsService,
            IImageProcessingService imageProcessingService, IAstroCalcService astroCalcService,
            ISettingsService settingsService, IExceptionHandlingService exceptionHandlingService, 
            IFtpService ftpService, ILoggingService loggingService)
        {
            _exceptionHandler = exceptionHandlingService;
            _ftpService = ftpService;
            _logger = loggingService;
            // Initial snapshot only; UpdateSettings replaces it whenever the settings change.
            SettingsEntity = settingsService.CurrentSettings;
            _eventAggregator = eventAggregator;
            _fitsService = fitsService;
            _imageProcessingService = imageProcessingService;
            _astroCalcMethods = astroCalcService;
            _runner = new ImageProcessingRunner(astroCalcService, settingsService, imageProcessingService, eventAggregator, fitsService, exceptionHandlingService, ftpService);

            #region Button and event commands and event subscriptions

            StartFolderProcessingCommand = new DelegateCommand(StartFolderProcessing, CanStart);
            StopFolderProcessingCommand = new DelegateCommand(StopFolderProcessing, CanStop);
            // Passes true so that validation errors are shown in a message box as well as logged.
            AutoStartCommand = new DelegateCommand(() => AutoStart(true), CanAutoStart);

            // UIThread delivery lets these handlers set bound properties and raise
            // CanExecuteChanged on the dispatcher.
            eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Subscribe(UpdateImageProcessingStatus,
                ThreadOption.UIThread);
            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(UpdateSettings, ThreadOption.UIThread);
            eventAggregator.GetEvent<OperationStatusChangedEvent>()
                .Subscribe(OperationStatusChanged, ThreadOption.UIThread);
            // Subscribed without a thread option, so the handler runs on the default thread Prism
            // uses for that event.
            eventAggregator.GetEvent<SystemShutdownEvent>().Subscribe(SystemShutdown);

            #endregion Button and event commands and event subscriptions
        }
        
        #region Public properties

        public ICommand StartFolderProcessingCommand { get; private set; }
        public ICommand StopFolderProcessingCommand { get; private set; }

        public ICommand AutoStartCommand { get; private set; }

        /// <summary>
        /// Property for holding name of file currently being processed.
        /// </summary>
        public string FileToProcessFullName
        {
            get { return _fileToProcessFullName; }
            set { SetProperty(ref _fileToProcessFullName, value, "FileToProcessFullName"); }
        }

        /// <summary>
        /// Property for holding whether the image generation and processing is currently in progress
        /// </summary>
        public bool ProcessingInProgress
        {
            get { return _processingInProgress; }
            private set
            {
                // CanExecuteChanged is raised after the value is stored, so bound buttons re-query
                // against the new state.
                SetProperty(ref _processingInProgress, value, "ProcessingInProgress");
                ((DelegateCommand)StartFolderProcessingCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)StopFolderProcessingCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Whether the processing operation is still stopping
        /// </summary>
        public bool ProcessingIsStopping
        {
            get { return _processingIsStopping; }
            private set
            {
                SetProperty(ref _processingIsStopping, value, "ProcessingIsStopping");
                ((DelegateCommand)StopFolderProcessingCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Is the overall system running? (as in, images being generated)
        /// </summary>
        public bool SystemIsRunning
        {
            get { return _systemIsRunning; }
            private set
            {
                SetProperty(ref _systemIsRunning, value, "SystemIsRunning");
                ((DelegateCommand)StopFolderProcessingCommand).RaiseCanExecuteChanged();
                ((DelegateCommand) StartFolderProcessingCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Property of current settings
        /// </summary>
        public SettingsEntity SettingsEntity
        {
            get { return _settingsEntity; }
            private set
            {
                SetProperty(ref _settingsEntity, value, "SettingsEntity");
            }
        }

        #endregion Public properties

        /// <summary>
        /// The private procedure responsible for stopping the file processing
        /// </summary>
        private void StopFolderProcessing()
        {
            // Tells the runner to stop first and then cancels the token that was passed to the
            // running task.
            _runner.StopProcessingFolder();
            _tokenSource.Cancel();
        }

        /// <summary>
        /// The private procedure responsible for starting the file processing
        /// </summary>
        private async void AutoStart(bool autoStart)
        {
            //ensure all conditions to start are met (FTP, folder exists, etc)
            List<string> errors;
            // A failed check leaves at least one message in errors, so the Aggregate below always
            // has input.
            if (!CheckIfStartImageProcessingConditionsMet(SettingsEntity, out errors))
            {
                // Joins the messages with "; ", for example two errors give "The folder to process
                // path needs to have a valid value.; ..." as one line.
                var error = $"Error(s) attempting to start image processing: {errors.Aggregate((i, j) => i + "; " + j)}";
                _eventAggregator.GetEvent<LogMessageEvent>()
                        .Publish(new Tuple<string, MessageOrigin, LogSeverity>(error,
                        MessageOrigin.Processing, LogSeverity.Warning));
                // False comes from the operation-status path, which only logs; true comes from the
                // commands and also shows a dialog.
                if (autoStart)
                    Xceed.Wpf.Toolkit.MessageBox.Show(error, "Image processing start error(s).", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                _tokenSource = new CancellationTokenSource();
                // Awaiting returns control to the UI thread while processing runs; the completion
                // message is logged once the runner's task finishes, whether it ended normally or
                // after a stop.
                await _runner.RunImageProcessingForFolder(_settingsEntity, _tokenSource.Token);
                _logger.LogEvent("Image processing complete.", MessageOrigin.Processing, LogSeverity.Warning);                
            }
        }

        private ImageProcessChainInstructionsEntity ImportInstructions(string filePath)
        {
            //https://github.com/polenter/SharpSerializer
            using (var fs = File.OpenRead(filePath))
            {
                var serializer = new SharpSerializer();
                // Returns null if the stream deserializes to an object of another type.
                return serializer.Deserialize(fs) as ImageProcessChainInstructionsEntity;
            }
        }

        /// <summary>
        /// Event triggered when image processing status changes (started, stopping, stopped)
        /// </summary>
        /// <param name="status"></param>
        private void UpdateImageProcessingStatus(Tuple<ImageProcessingStatus, string> status)
        {
            // Started gives in progress true and stopping false, Stopping gives both true, and
            // Stopped gives both false.
            ProcessingInProgress = status.Item1 != ImageProcessingStatus.Stopped;
            ProcessingIsStopping = status.Item1 == ImageProcessingStatus.Stopping;
            FileToProcessFullName = status.Item2;
        }

        private void OperationStatusChanged(OperationStatus status)
        {
            // The default branch covers every status except Terminating and Stopped, which are
            // handled as generation ending.
            switch (status)
            {
                //image generation
                default:
                    // SystemIsRunning is set before AutoStart, so later statuses during the same
                    // system run do not start processing again.
                    if ((ProcessingInProgress == false) && (SystemIsRunning == false))
                    {
                        SystemIsRunning = true;
                        AutoStart(false);
                    }
                    break;
                case OperationStatus.Terminating:
                case OperationStatus.Stopped:
                    // Skips the stop when processing is idle or a stop is already under way.
                    if ((ProcessingInProgress) && (ProcessingIsStopping == false))
                        StopFolderProcessing();
                    break;
            }

            // Runs after the switch, so on Stopped the stop is requested before SystemIsRunning is
            // cleared; Terminating leaves it true.
            if (status == OperationStatus.Stopped)
                SystemIsRunning = false;
        }

        /// <summary>
        /// Checks if all conditions to start image processing are satisified
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="errors"></param>
        private bool CheckIfStartImageProcessingConditionsMet(SettingsEntity settings, out List<string> errors)
        {
            var result = true;

            // A fresh list is assigned on every call, so callers never see errors from an earlier
            // check.
            errors = new List<string>();

            //the folder to process must exist
            if (string.IsNullOrWhiteSpace(settings.FolderToProcessPath))
            {
                errors.Add("The folder to process path needs to have a valid value.");
                result = false;
            }
            else
            {
                // Only a path that is not blank reaches this point; DirectoryInfo.Exists is false
                // for a missing folder.
                var folderToProcess = new DirectoryInfo(settings.FolderToProcessPath);
                if (!folderToProcess.Exists)
                {
                    errors.Add("The folder to process must exist.");
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// The private procedure for starting file processing
        /// </summary>
        private void StartFolderProcessing()
        {
            AutoStart(true);
        }

        private bool CanStart()
        {
            // A manual start is possible only while the system itself is not running.
            return ((ProcessingInProgress == false) && (SystemIsRunning == false));
        }

        private bool CanStop()
        {
            // A manual stop needs a running, not-yet-stopping job and an idle system; while the
            // system runs, stopping follows its operation status.
            return ((ProcessingInProgress) && (ProcessingIsStopping == false) && (SystemIsRunning == false));
        }

        private bool CanAutoStart()
        {
            // Unlike CanStart, this ignores SystemIsRunning.
            return (ProcessingInProgress == false);
        }

        private void UpdateSettings(SettingsEntity settings)
        {
            SettingsEntity = settings;
        }

        /// <summary>
        /// Overload for the tuple payload of OperationStatusChangedEvent; the string part is not
        /// used.
        /// </summary>
        private void OperationStatusChanged(Tuple<OperationStatus, string> status)
        {
            OperationStatusChanged(status.Item1);
        }

        /// <summary>
        /// Event handler when system shutdown event is received
        /// </summary>
        /// <param name="initiator"></param>
        private void SystemShutdown(string initiator)
        {
            //if the module is executing, stop it
            if (ProcessingInProgress)
            {
                // Only logs and stops when a job is in progress; otherwise the shutdown request is
                // ignored here.
                _logger.LogEvent("System shutdown request received from " + initiator, MessageOrigin.Processing, LogSeverity.Warning);
            
                _runner.StopProcessingFolder();
                _tokenSource.Cancel();
            }

        }
    }
}
