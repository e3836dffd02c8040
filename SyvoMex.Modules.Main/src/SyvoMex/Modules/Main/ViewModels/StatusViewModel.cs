/*
 * Turns status events from the Prism event aggregator into bindable strings, flags and brushes for
 * a status display. Each handler is subscribed with ThreadOption.UIThread, so handlers and
 * property changes run on the UI thread. So does the one-second DispatcherTimer, which counts
 * seconds while an acquisition is exposing or pausing. OnOperationStatusChanged stores the latest
 * operation status and appendix in fields, and OnAquisitionStatusChanged reads them to build its
 * message. Exception details arrive through one event and are cleared by any non-stopped operation
 * status. The two commands either show those details or publish a restart-cancel event.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace SyvoMex.Modules.Main.ViewModels
{
    public class StatusViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Created on the application dispatcher, so Application.Current must exist when this view
        /// model is built. Ticks arrive on the UI thread.
        /// </summary>
        private readonly DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Seconds counted by TimerTick since the last acquisition status change.
        /// </summary>
        private double elapsedTime;
        private bool hasException;
        private string exceptionInfo;
        private bool isRunningOk;
        /// <summary>
        /// Starts at the enum's default value until the first OperationStatusChangedEvent arrives.
        /// It is compared against Stopped to detect a new run starting.
        /// </summary>
        private OperationStatus operationStatus;
        /// <summary>
        /// Suffix added to every acquisition status message. It is null before the first operation
        /// status event, and concatenating null adds nothing.
        /// </summary>
        private string operationStatusAppendix;
        private bool restartInProgress;
        private string restartMessage;
        /// <summary>
        /// These starting texts match what the handlers write for the idle states, so the display
        /// reads the same before the first event as after an Idle status.
        /// </summary>
        private string acquisitionStatusMessage = @"Catcher is idle";
        private string acquisitionCurrentTaskMessage = @"no current task";
        private string latestImageMessage;
        private string latestImageToolTip;
        private Brush latestImageMessageForegroundBrush;
        private string cameraCoolingInfo;
        private string cameraTemperatureInfo;
        private string acquisitionsStartStopTimesMessage = "";
        private string acquisitionsPauseStartStopTimesMessage = "";
        private string imageProcessingStatusMessage = @"Processor is idle";
        private string imageProcessingFileName = "";
        private string exposureTimeString = "";

        public StatusViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            this.eventAggregator = eventAggregator;
            this.settingsService = settingsService;

            dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            dispatcherTimer.Tick += TimerTick;
            // Both commands are always executable, so CanExecute never disables the bound
            // controls.
            ShowExeptionInfoCommand = new DelegateCommand(ShowExeptionInfo, () => true);
            CancelRestartCommand = new DelegateCommand(OnCancelRestart, () => true);

            // ThreadOption.UIThread makes Prism call each handler on the UI thread, so the
            // handlers can set bound properties and start or stop the timer directly.
            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe(x => OnAquisitionStatusChanged(x.Item1, x.Item2), ThreadOption.UIThread);
            eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Subscribe(OnImageProcessingStatusChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<AcquisitionStopStartTimeChangedEvent>().Subscribe(OnAcquisitionStartStopTimeChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ExposureTimeChangedEvent>().Subscribe(OnExposureTimeChanged, ThreadOption.UIThread);

            eventAggregator.GetEvent<OperationStopDueExceptionEvent>().Subscribe(OperationStopDueException, ThreadOption.UIThread);
            eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(OnOperationStatusChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ApplicationRestartingEvent>().Subscribe(OnApplicationRestarting, ThreadOption.UIThread);

            eventAggregator.GetEvent<LatestImageUpdatedEvent>().Subscribe(OnLatestImageUpdated, ThreadOption.UIThread);
            eventAggregator.GetEvent<CameraCoolingUpdateEvent>().Subscribe(OnCameraCoolingUpdate, ThreadOption.UIThread);
            eventAggregator.GetEvent<CameraTemperatureUpdateEvent>().Subscribe(OnCameraTemperatureUpdate, ThreadOption.UIThread);
        }


        public ICommand ShowExeptionInfoCommand { get; private set; }


        public ICommand CancelRestartCommand { get; private set; }

        public string AcquisitionStatusMessage
        {
            get { return acquisitionStatusMessage; }
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one; every property below follows the same pattern.
            set { SetProperty(ref acquisitionStatusMessage, value, "AcquisitionStatusMessage"); }
        }

        public string AcquisitionCurrentTaskMessage
        {
            get { return acquisitionCurrentTaskMessage; }
            set { SetProperty(ref acquisitionCurrentTaskMessage, value, "AcquisitionCurrentTaskMessage"); }
        }

        public string CameraCoolingInfo
        {
            get { return cameraCoolingInfo; }
            set { SetProperty(ref cameraCoolingInfo, value, "CameraCoolingInfo"); }
        }

        public string CameraTemperatureInfo
        {
            get { return cameraTemperatureInfo; }
            set { SetProperty(ref cameraTemperatureInfo, value, "CameraTemperatureInfo"); }
        }

        public string AcquisitionsStartStopTimesMessage
        {
            get { return acquisitionsStartStopTimesMessage; }
            set { SetProperty(ref acquisitionsStartStopTimesMessage, value, "AcquisitionsStartStopTimesMessage"); }
        }

        public string AcquisitionsPauseStartStopTimesMessage
        {
            get { return acquisitionsPauseStartStopTimesMessage; }
            set { SetProperty(ref acquisitionsPauseStartStopTimesMessage, value, "AcquisitionsPauseStartStopTimesMessage"); }
        }

        public string ImageProcessingStatusMessage
        {
            get { return imageProcessingStatusMessage; }
            set { SetProperty(ref imageProcessingStatusMessage, value, "ImageProcessingStatusMessage"); }
        }

        public string ImageProcessingFileName
        {
            get { return imageProcessingFileName; }
            set { SetProperty(ref imageProcessingFileName, value, "ImageProcessingFileName"); }
        }

        public string ExposureTimeString
        {
            get { return exposureTimeString; }
            set { SetProperty(ref exposureTimeString, value, "ExposureTimeString"); }
        }


        private string elapsedTimeString = "";
        public string ElapsedTimeString
        {
            get { return elapsedTimeString; }
            set { SetProperty(ref elapsedTimeString, value, "ElapsedTimeString"); }
        }

        public bool HasException
        {
            get { return hasException; }
            set { SetProperty(ref hasException, value, "HasException"); }
        }

        public bool IsRunningOk
        {
            get { return isRunningOk; }
            set { SetProperty(ref isRunningOk, value, "IsRunningOk"); }
        }

        public string ExceptionInfo
        {
            get { return exceptionInfo; }
            set { SetProperty(ref exceptionInfo, value, "ExceptionInfo"); }
        }

        public bool RestartInProgress
        {
            get { return restartInProgress; }
            set { SetProperty(ref restartInProgress, value, "RestartInProgress"); }
        }

        public string RestartMessage
        {
            get { return restartMessage; }
            set { SetProperty(ref restartMessage, value, "RestartMessage"); }
        }

        public string LatestImageMessage
        {
            get { return latestImageMessage; }
            set { SetProperty(ref latestImageMessage, value, "LatestImageMessage"); }
        }

        public string LatestImageToolTip
        {
            get { return latestImageToolTip; }
            set { SetProperty(ref latestImageToolTip, value, "LatestImageToolTip"); }
        }

        public Brush LatestImageMessageForegroundBrush
        {
            get { return latestImageMessageForegroundBrush; }
            set { SetProperty(ref latestImageMessageForegroundBrush, value, "LatestImageMessageForegroundBrush"); }
        }

        /// <summary>
        /// The counter is stopped and reset on every call before deciding whether to restart it, so
        /// the seconds shown always count from the latest status change. For example, going from
        /// Exposing to Pausing restarts the count at 0 when the pause begins.
        /// </summary>
        private void OnAquisitionStatusChanged(AcquisitionStatus status, double seconds)
        {
            dispatcherTimer.Stop();
            ElapsedTimeString = string.Empty;
            elapsedTime = 0;

            if (status == AcquisitionStatus.Exposing || status == AcquisitionStatus.Pausing)
                dispatcherTimer.Start();

            // Idle clears the task, times and exposure texts and returns early. It leaves
            // HasException untouched, so an error reported before going idle stays visible.
            if (status == AcquisitionStatus.Idle)
            {
                AcquisitionStatusMessage = @"Catcher is idle" + operationStatusAppendix;
                AcquisitionCurrentTaskMessage = @"no current task";
                AcquisitionsStartStopTimesMessage = string.Empty;
                AcquisitionsPauseStartStopTimesMessage = string.Empty;
                ExposureTimeString = string.Empty;
                return;
            }
            else
            {
                // Any non-idle status clears the exception flag. The task text is the enum
                // member's name, such as Exposing.
                HasException = false;
                var newAcquisitionCurrentTaskMessage = status.ToString();
                AcquisitionCurrentTaskMessage = newAcquisitionCurrentTaskMessage;
            }

            // The headline depends on the operation status received earlier.
            // RunningAcquisitionIdle reads as paused and Terminating as terminating; any other
            // value, including the default one, reads as active.
            if (operationStatus == OperationStatus.RunningAcquisitionIdle)
                AcquisitionStatusMessage = @"Catcher is paused" + operationStatusAppendix;
            else if (operationStatus == OperationStatus.Terminating)
                AcquisitionStatusMessage = @"Catcher is terminating" + operationStatusAppendix;
            else //Running etc.
                AcquisitionStatusMessage = @"Catcher is active" + operationStatusAppendix;
        }

        /// <summary>
        /// Times use the 24-hour HH:mm:ss format. Pause start and end times that are equal are
        /// treated as no pause at all.
        /// </summary>
        private void OnAcquisitionStartStopTimeChanged(AcquisitionStopStartTimes stopStartDateTimes)
        {
            var acqStSpMessage = @"Catcher started : " + stopStartDateTimes.AcquisitionStartTime.ToString("HH:mm:ss") +
                        "   terminated: " + stopStartDateTimes.AcquisitionEndTime.ToString("HH:mm:ss");
            AcquisitionsStartStopTimesMessage = acqStSpMessage;

            if (stopStartDateTimes.AcquisitionPauseStartTime != stopStartDateTimes.AcquisitionPauseEndTime)
                AcquisitionsPauseStartStopTimesMessage = @"Catcher last paused : " + stopStartDateTimes.AcquisitionPauseStartTime.ToString("HH:mm:ss") +
                                                         "   resumed: " + stopStartDateTimes.AcquisitionPauseEndTime.ToString("HH:mm:ss");
            else
                AcquisitionsPauseStartStopTimesMessage = @"Catcher was not paused";
        }

        private void OnImageProcessingStatusChanged(Tuple<ImageProcessingStatus, string> status)
        {
            // Only the Processing state clears the exception flag. The message set on the next
            // line is overwritten in both branches below.
            if (status.Item1 == ImageProcessingStatus.Processing)
                HasException = false;
            ImageProcessingStatusMessage = status.Item1.ToString();

            // Idle keeps the last file name shown; any other state replaces it with the tuple's
            // second item.
            if (status.Item1 == ImageProcessingStatus.Idle)
            {
                ImageProcessingStatusMessage = @"Processor is idle";
            }
            else
            {
                ImageProcessingFileName = status.Item2;
                ImageProcessingStatusMessage = status.Item1.ToString();
            }
        }

        /// <summary>
        /// Precision shrinks as the value grows: 0.5 gives "0.500 sec", 2.25 gives "2.25 sec" and
        /// 12.34 gives "12.3 sec". Values below 1, including zero and negatives, use three
        /// decimals.
        /// </summary>
        private void OnExposureTimeChanged(double exposureTime)
        {
            if (exposureTime >= 1 && exposureTime < 10)
                ExposureTimeString = exposureTime.ToString("0.00") + @" sec";
            else if (exposureTime >= 10)
                ExposureTimeString = exposureTime.ToString("0.0") + @" sec";
            else
                ExposureTimeString = exposureTime.ToString(@"0.000") + @" sec";
        }
        
        /// <summary>
        /// Adds one per tick, so after three ticks the text reads "3 sec". The count follows ticks,
        /// not measured wall time.
        /// </summary>
        private void TimerTick(object sender, EventArgs eventArgs)
        {
            elapsedTime += 1;
            ElapsedTimeString = elapsedTime.ToString() + @" sec";
        }

        /// <summary>
        /// A null, empty or whitespace message ends restart mode, so this one event both starts and
        /// clears it.
        /// </summary>
        private void OnApplicationRestarting(string message)
        {
            RestartMessage = message;
            RestartInProgress = !string.IsNullOrWhiteSpace(message);
        }

        /// <summary>
        /// Only a change from Stopped to any other status resets the latest-image text, brush and
        /// tooltip, clearing what the previous run showed. The new appendix is only stored here;
        /// AcquisitionStatusMessage picks it up at the next acquisition status change.
        /// </summary>
        private void OnOperationStatusChanged(Tuple<OperationStatus, string> newOperationStatus)
        {
            if (operationStatus == OperationStatus.Stopped && newOperationStatus.Item1 != OperationStatus.Stopped)
            {
                LatestImageMessage = string.Empty;
                LatestImageMessageForegroundBrush = new SolidColorBrush(Colors.LimeGreen);
                LatestImageToolTip = "Latest image time";
            }
            operationStatus = newOperationStatus.Item1;
            operationStatusAppendix = newOperationStatus.Item2;
            // Any non-stopped status marks the operation as running and clears the exception flag
            // and text. Stopped only clears IsRunningOk, so an exception reported with the stop
            // stays visible.
            if (newOperationStatus.Item1 != OperationStatus.Stopped)
            {
                IsRunningOk = true;
                HasException = false;

                ExceptionInfo = String.Empty;
            }
            else
                IsRunningOk = false;
        }

        /// <summary>
        /// Concatenating a Type gives its full name, as in "System.InvalidOperationException:
        /// message". Only the first inner exception's type and message are added; deeper inner
        /// exceptions are left out.
        /// </summary>
        private void OperationStopDueException(Exception exception)
        {
            HasException = true;
            if (exception.InnerException == null)
                ExceptionInfo = exception.GetType() + ": " + exception.Message;
            else
                ExceptionInfo = exception.GetType() + ": " + exception.Message + @": " + exception.InnerException.GetType() + @": " +  exception.InnerException.Message;
        }

        /// <summary>
        /// Shows whatever OperationStopDueException last captured. Before any exception this is
        /// null, so only the prefix appears.
        /// </summary>
        private void ShowExeptionInfo()
        {
            Xceed.Wpf.Toolkit.MessageBox.Show(@"Exception information: " + ExceptionInfo, @"SyvoMex Exception");
        }


        /// <summary>
        /// When Item2 is true, the red style is used with Item3 as the tooltip, and the method
        /// returns before the green style is applied. When Item2 is false, the stacked-image time
        /// is shown in green with the default tooltip.
        /// </summary>
        private void OnLatestImageUpdated(Tuple<DateTime, bool, string> dataTuple)
        {
            if (dataTuple.Item2)
            {
                LatestImageMessage = @"Latest image at " + dataTuple.Item1.ToString("HH:mm:ss");
                LatestImageMessageForegroundBrush = new SolidColorBrush(Colors.Red);
                LatestImageToolTip = dataTuple.Item3;
                return;
            }
            else
            {
                LatestImageMessage = @"Latest stacked image at "+ dataTuple.Item1.ToString("HH:mm:ss");
            }
            LatestImageMessageForegroundBrush = new SolidColorBrush(Colors.LimeGreen);
            LatestImageToolTip = "Latest image time";
        }

        /// <summary>
        /// With no cooler state, only the text is shown. With a state and some text, they are
        /// joined, so state string X and text Y give "X: Y". With a state and null text, only the
        /// state string is shown.
        /// </summary>
        private void OnCameraCoolingUpdate(Tuple<CoolerState, string> coolingInfo)
        {
            if (coolingInfo.Item1 == null)
                CameraCoolingInfo = coolingInfo.Item2;
            else
                CameraCoolingInfo = coolingInfo.Item2 == null ? coolingInfo.Item1.CoolerStateString : coolingInfo.Item1.CoolerStateString + @": " + coolingInfo.Item2;
        }

        /// <summary>
        /// Formatted with one decimal place, so -10.04 gives "-10.0". A null value shows the
        /// no-sensor text instead.
        /// </summary>
        private void OnCameraTemperatureUpdate(double? temperature)
        {
            if (temperature.HasValue)
                CameraTemperatureInfo = temperature.Value.ToString("F1");
            else
                CameraTemperatureInfo = @"No temperature sensor";
        }
        
        /// <summary>
        /// Publishes an empty string as the payload. RestartInProgress is not changed here; only a
        /// later ApplicationRestartingEvent with a blank message clears it.
        /// </summary>
        private void OnCancelRestart()
        {
            eventAggregator.GetEvent<ApplicationRestartingCancelledEvent>().Publish("");
        }
    }
}
