/*
 * Holds the run screen's state, commands and event wiring. That includes services, one selector
 * per camera vendor, the camera lists, per-kind camera flags and the acquisition, processing and
 * restart flags. The constructor builds the selectors and every DelegateCommand with its
 * CanExecute predicate, applies settings, prepares the restart timer, window wrapper and
 * AcquisitionController, and then subscribes to events. Property setters raise CanExecuteChanged
 * on commands whose predicates depend on that state, so the commands must exist before any such
 * setter runs. Events that update bound state are delivered on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.Unity;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Dispatcher = System.Windows.Threading.Dispatcher;
using Timer = System.Threading.Timer;
using Application = System.Windows.Application;
using SyvoMex.Modules.Main.Model.CameraSelectors;

namespace SyvoMex.Modules.Main.ViewModels
{
    public partial class RunViewModel : BindableBase
    {

        #region Private Members
        /// <summary>
        /// Runs the acquisitions. It is built in the constructor and is the only holder of the
        /// FITS, image processing, FTP, container and bad pixel map services.
        /// </summary>
        private readonly AcquisitionController aquisitionRunner;
        private readonly SxCameraSelector sxCameraSelector;
        private readonly ZwoCameraSelector zwoCameraSelector;
        private readonly QhyCameraSource qhyCameraSelector;
        private readonly SvBonyCameraSelector svBonyCameraSelector;
        private readonly AltairCameraSource altairCameraSelector;
        private readonly IEventAggregator eventAggregator;
        private readonly IAstroCalcService astroCalcService;
        private readonly ISettingsService settingsService;
        private readonly IExceptionHandlingService exceptionHandlingService;
        private readonly ILoggingService loggingService;
        private readonly IObservingConditionsService observingConditionsService;
        private readonly IExternalProcessService externalProcessService;

        private int selectedZwoCameraId = -1;
        private string selectedQhyCameraId = string.Empty;
        private int selectedSvBonyCameraId = -1;

        private bool aquisitionInProgress;

        /// <summary>
        /// The SX list is keyed by nint, the same type as selectedSxCameraHandle. ZWO and SvBony
        /// use integer ids, and QHY and Altair use string ids.
        /// </summary>
        private Dictionary<nint, string> availableSxCameras;
        private Dictionary<int, CameraSelectionInfo> availableZwoCameras;
        private Dictionary<string, CameraSelectionInfo> availableQhyCameras;
        private Dictionary<int, CameraSelectionInfo> availableSvBonyCameras;
        private Dictionary<string, string> availableAltairCameras;
        /// <summary>
        /// Two separate sources exist so that AcquireAdHocImagesCancellationEvent cancels only the
        /// ad-hoc run and leaves the main acquisition token untouched.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationTokenSource cancellationTokenSourceAdHocImages;
        private bool isBusy;
        private bool saveImages;

        /// <summary>
        /// Starts as an empty dictionary rather than null, until SelectIndiGoCamera replaces it
        /// with the modes returned by the connector.
        /// </summary>
        private Dictionary<string, string> indiGoCameraCaptureModes = new Dictionary<string, string>();
        private string selectedIndiGoCameraCaptureMode = string.Empty;
        /// <summary>
        /// CameraTypeInUse sets at most one of these camera-kind flags at a time.
        /// </summary>
        private bool isAscomCamera;
        private bool isRawFileReaderCamera;
        private bool isZwoCamera;
        private bool isQhyCamera;
        private bool isSvBonyCamera;
        private bool isAltairCamera;
        private bool isSxCamera;
        private nint? selectedSxCameraHandle;
        private string selectedAscomCameraName;
        private string selectedAltairCameraId;
        /// <summary>
        /// Taken from CurrentSettings in the constructor and replaced through the Settings property
        /// when SettingsUpdatedEvent arrives.
        /// </summary>
        private SettingsEntity settings;
        private string settingsFileName;
        private string pauseIntervalLabel;
        private string systemOperationMessage;
        /// <summary>
        /// Marked volatile so a read on another thread sees the latest value written.
        /// </summary>
        private volatile bool stopLoopAquisition;
        private bool processingInProgress;
        private bool systemIsRunning;
        /// <summary>
        /// Checked first by RestartApplication, which sets it during its countdown. The cancel
        /// paths reset it.
        /// </summary>
        private bool restartInProgress;

        private AcquisitionStopStartTimes currentAcquisitionStopStartTimes;

        private string lastUsedCameraInfo;
        /// <summary>
        /// Written into the critical log entries produced by RestartApplication.
        /// </summary>
        private string lastException;

        private bool operationStoppedDueToUnknownExceptions;
        /// <summary>
        /// Created with only a callback, so it stays disarmed until Change schedules it. When it
        /// fires, it calls RestartApplication on a thread-pool thread. The cancel paths disarm it
        /// again with Timeout.Infinite.
        /// </summary>
        private readonly Timer restartApplicationAfterSystemFailureTimer;
        private bool systemHasBeenRestartedDueToExceptions;
        private string restartMessage;
        /// <summary>
        /// Replaced at the start of each restart or recovery attempt. Cancelling it ends the
        /// current countdown or the polling wait.
        /// </summary>
        private CancellationTokenSource restartApplicationCancellationTokenSource;

        private bool isIndiGoCamera;
        private string selectedIndiGoCameraName;
        /// <summary>
        /// Held as object. Whatever the IndiGo connector returns as Item1 is stored here and passed
        /// back to it on the next connect.
        /// </summary>
        private object indigoCamera;
        /// <summary>
        /// Wraps the WPF main window's handle so it can be passed to
        /// IndigoCameraConnector.ConnectIndigoCamera.
        /// </summary>
        private NativeWindow mainWindow;
        private CameraType cameraTypeInUse;
        private bool indigoCameraForceReconnect;

        #endregion

        #region Ctors
        /// <summary>
        /// Order matters here. Commands are created before PauseIntervalLabel, OnSettingsUpdated or
        /// any later setter runs, and the event subscriptions are registered after the timer, the
        /// window wrapper and the controller exist. Application.Current.MainWindow must already be
        /// set when this runs.
        /// </summary>
        public RunViewModel(ISettingsService settingsService, IEventAggregator eventAggregator,
            IFitsService fitsService, IAstroCalcService astroCalcService,
            IImageProcessingService imageProcessingService, IExceptionHandlingService exceptionHandlingService,
            IFtpService ftpService, ILoggingService loggingService, IUnityContainer container, IBadPixelMapService badPixelMapService,
            IObservingConditionsService observingConditionsService, IExternalProcessService externalProcessService)
        {
            this.exceptionHandlingService = exceptionHandlingService;
            this.loggingService = loggingService;
            this.observingConditionsService = observingConditionsService;
            this.externalProcessService = externalProcessService;
            this.settingsService = settingsService;
            // A single read here. Afterwards the SettingsUpdatedEvent handler swaps in the new
            // settings.
            this.settings = this.settingsService.CurrentSettings;
            this.eventAggregator = eventAggregator;
            this.astroCalcService = astroCalcService;
            sxCameraSelector = new SxCameraSelector(exceptionHandlingService);
            zwoCameraSelector = new ZwoCameraSelector(exceptionHandlingService);
            qhyCameraSelector = new QhyCameraSource(eventAggregator, exceptionHandlingService);
            altairCameraSelector = new AltairCameraSource(exceptionHandlingService);
            svBonyCameraSelector = new SvBonyCameraSelector(eventAggregator, exceptionHandlingService);
            
            // The run, single and loop commands share CanStartAcquisition as their predicate. The
            // search and select commands are enabled only while no acquisition runs, and abort
            // only while one does.
            RunAquisitionCommand = new DelegateCommand(() => OnStartAquisition(false), CanStartAcquisition);
            RunOneAquisitionCommand = new DelegateCommand(() => RunSingle(SaveImages, null), CanStartAcquisition);
            SearchForConnectedSxCamerasCommand = new DelegateCommand(SearchForSxCamerasOnLoad, () => !aquisitionInProgress);
            SearchForConnectedZwoCamerasCommand = new DelegateCommand(SearchForZwoCamerasOnLoad, () => !aquisitionInProgress);
            SearchForConnectedSvBonyCamerasCommand = new DelegateCommand(SearchForSvBonyCamerasOnLoad, () => !aquisitionInProgress);
            SearchForConnectedQhyCamerasCommand = new DelegateCommand(SearchForQhyCamerasOnLoad, () => !aquisitionInProgress);
            SearchForConnectedAltairCamerasCommand = new DelegateCommand(SearchForAltairCamerasOnLoad, () => !aquisitionInProgress);
            SelectAscomCameraCommand = new DelegateCommand(OnSelectAscomCameraCommand, () => !aquisitionInProgress);
            SelectIndiGoCameraCommand = new DelegateCommand(RunSubSystemsConnect, () => !aquisitionInProgress);
            AbortAquisitionCommand = new DelegateCommand(OnAbortAquisition, () => aquisitionInProgress);
            // Starts acquisition when run by an auto-start shortcut or by RestartApplication; otherwise only selects the last used camera.
            AutoStartCommand = new DelegateCommand(async () => await StartApplicationAutostart(Environment.GetCommandLineArgs().Any(x => x.ToLower().Contains(GlobalConstants.CommandLineStartAquisitionSplitParamater) || x.Equals("/restartedAfterAutoRestart", StringComparison.OrdinalIgnoreCase))), () => !aquisitionInProgress);
            LoopSingleAcquisitionsCommand = new DelegateCommand(() => RunContinuous(null, SaveImages), CanStartAcquisition);
            // Stopping single acquisitions is offered only during an acquisition and only when
            // SystemIsRunning is false.
            StopSingleAcquisitionsCommand = new DelegateCommand(OnStopSingleAcquisitions, () => aquisitionInProgress && !SystemIsRunning);
            ShowFoldersInUseCommand = new DelegateCommand(OnShowFoldersInUse, () => true);
            ShowCameraInfoCommand = new DelegateCommand(OnShowCameraInfo, () => true);
            // Enabled only with a valid license and the web server turned on in settings.
            OpenStatusWebPageCommand = new DelegateCommand(LaunchStatusWebpage, () => this.settingsService.HasValidLicense && settings.WebServerEnable);
            PauseIntervalLabel = settings.FixedIntervalMode ? "Task interval" : "Task pause";
            OnSettingsUpdated();
            // The callback is an async void lambda, so the timer thread returns at the first await
            // inside RestartApplication.
            restartApplicationAfterSystemFailureTimer = new Timer(async x => await RestartApplication());
            mainWindow = new NativeWindow();
            mainWindow.AssignHandle(new WindowInteropHelper(Application.Current.MainWindow).Handle);

            aquisitionRunner = new AcquisitionController(this.eventAggregator, fitsService, astroCalcService,
                imageProcessingService, this.exceptionHandlingService, ftpService, settingsService, container,
                badPixelMapService);

            // Only Item1 of the status tuple is passed on to the handler.
            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe(
                x => OnAquisitionStatusChanged(x.Item1), ThreadOption.UIThread);

            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(
                x =>
                {
                    Settings = x;
                    OnSettingsUpdated();
                }, ThreadOption.UIThread);


            eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Subscribe(
                x => OnImageProcessingStatusChanged(x.Item1), ThreadOption.UIThread);

            eventAggregator.GetEvent<AcquisitionStopStartTimeChangedEvent>().Subscribe(OnAcquisitionStartStopTimeChanged, ThreadOption.UIThread);

            // PublisherThread invokes this handler on whichever thread publishes the event, not on
            // the UI thread.
            eventAggregator.GetEvent<OperationStopDueExceptionEvent>().Subscribe(OnOperationStopDueException, ThreadOption.PublisherThread);

            eventAggregator.GetEvent<ExposureTimeExceededEvent>().Subscribe(OnExposureTimeExceededEvent, ThreadOption.UIThread);

            eventAggregator.GetEvent<NewImageCreatedEvent>().Subscribe(OnNewImageCreated, ThreadOption.UIThread);

            eventAggregator.GetEvent<AcquireAdHocImagesEvent>().Subscribe(AquireAdHocImages, ThreadOption.UIThread);
            // The null-conditional call ignores a cancellation request when no ad-hoc token source
            // has been created yet.
            eventAggregator.GetEvent<AcquireAdHocImagesCancellationEvent>().Subscribe(_ => cancellationTokenSourceAdHocImages?.Cancel(), ThreadOption.UIThread);

            eventAggregator.GetEvent<ApplicationRestartingCancelledEvent>().Subscribe(_ => OnCancelRestart(), ThreadOption.UIThread);

            // Also delivered on the publisher thread, so the handler runs before Publish returns
            // to the sender.
            eventAggregator.GetEvent<SystemShutdownEvent>().Subscribe(OnSystemShutdown, ThreadOption.PublisherThread);

            eventAggregator.GetEvent<RequestSingleAcquisitionsEvent>().Subscribe(OnRequestStartSingleAcquisition, ThreadOption.UIThread);
            eventAggregator.GetEvent<RequestStopSingleAcquisitionsEvent>().Subscribe(OnRequestStopSingleAcquisition, ThreadOption.UIThread);

            SaveImages = false;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is assigned once in the constructor; the private setters keep outside code
        /// from replacing it.
        /// </summary>
        public DelegateCommand OpenStatusWebPageCommand
        {
            get;
            private set;
        }

        public DelegateCommand AbortAquisitionCommand
        {
            get;
            private set;
        }
        public DelegateCommand RunAquisitionCommand
        {
            get;
            private set;
        }
        public DelegateCommand RunOneAquisitionCommand
        {
            get;
            private set;
        }
        public DelegateCommand LoopSingleAcquisitionsCommand
        {
            get;
            private set;
        }
        public DelegateCommand StopSingleAcquisitionsCommand
        {
            get;
            private set;
        }
        public DelegateCommand ShowFoldersInUseCommand
        {
            get;
            private set;
        }
        public DelegateCommand ShowCameraInfoCommand
        {
            get;
            private set;
        }
        public DelegateCommand SearchForConnectedSxCamerasCommand
        {
            get;
            private set;
        }
        public DelegateCommand SearchForConnectedZwoCamerasCommand
        {
            get;
            private set;
        }
        public DelegateCommand SearchForConnectedSvBonyCamerasCommand
        {
            get;
            private set;
        }
        public DelegateCommand SearchForConnectedQhyCamerasCommand
        {
            get;
            private set;
        }
        public DelegateCommand SearchForConnectedAltairCamerasCommand
        {
            get;
            private set;
        }
        public DelegateCommand SelectAscomCameraCommand
        {
            get;
            private set;
        }
        public DelegateCommand SelectIndiGoCameraCommand
        {
            get;
            private set;
        }
        public DelegateCommand AutoStartCommand
        {
            get;
            private set;
        }

        #endregion
        #region Properties

        /// <summary>
        /// SetProperty runs first, so the predicates re-queried below see the new value. The list
        /// covers every command whose predicate reads aquisitionInProgress, plus the run, single
        /// and loop commands.
        /// </summary>
        public bool AquisitionInProgress
        {
            get => aquisitionInProgress;
            set
            {
                SetProperty(ref aquisitionInProgress, value);
                AutoStartCommand.RaiseCanExecuteChanged();
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                AbortAquisitionCommand.RaiseCanExecuteChanged();
                SearchForConnectedSxCamerasCommand.RaiseCanExecuteChanged();
                SearchForConnectedZwoCamerasCommand.RaiseCanExecuteChanged();
                SearchForConnectedSvBonyCamerasCommand.RaiseCanExecuteChanged();
                SearchForConnectedQhyCamerasCommand.RaiseCanExecuteChanged();
                SearchForConnectedAltairCamerasCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
                StopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
                SelectAscomCameraCommand.RaiseCanExecuteChanged();
                SelectIndiGoCameraCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Raises a subset of what AquisitionInProgress raises. It leaves AutoStart and the ZWO,
        /// SvBony, QHY and Altair search commands alone.
        /// </summary>
        public bool ProcessingInProgress
        {
            get => processingInProgress;
            set
            {
                SetProperty(ref processingInProgress, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                AbortAquisitionCommand.RaiseCanExecuteChanged();
                SearchForConnectedSxCamerasCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
                StopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
                SelectAscomCameraCommand.RaiseCanExecuteChanged();
                SelectIndiGoCameraCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// SetProperty compares with the default equality comparer, which for a Dictionary means
        /// reference equality. Only assigning a different instance raises PropertyChanged; editing
        /// the existing dictionary does not.
        /// </summary>
        public Dictionary<nint, string> AvailableSxCameras
        {
            get => availableSxCameras;
            set => SetProperty(ref availableSxCameras, value);
        }

        public Dictionary<int, CameraSelectionInfo> AvailableZwoCameras
        {
            get => availableZwoCameras;
            set => SetProperty(ref availableZwoCameras, value);
        }

        public Dictionary<int, CameraSelectionInfo> AvailableSvBonyCameras
        {
            get => availableSvBonyCameras;
            set => SetProperty(ref availableSvBonyCameras, value);
        }

        public Dictionary<string, CameraSelectionInfo> AvailableQhyCameras
        {
            get => availableQhyCameras;
            set => SetProperty(ref availableQhyCameras, value);
        }

        public Dictionary<string, string> AvailableAltairCameras
        {
            get => availableAltairCameras;
            set => SetProperty(ref availableAltairCameras, value);
        }

        /// <summary>
        /// Replaced by SelectIndiGoCamera with the modes reported by the connector after each
        /// successful connect.
        /// </summary>
        public Dictionary<string, string> IndiGoCameraCaptureModes
        {
            get => indiGoCameraCaptureModes;
            set => SetProperty(ref indiGoCameraCaptureModes, value);
        }

        /// <summary>
        /// Raised around the IndiGo connection in RunSubSystemsConnect.
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        /// <summary>
        /// Read by the StopSingleAcquisitionsCommand predicate.
        /// </summary>
        public bool SystemIsRunning
        {
            get => systemIsRunning;
            set => SetProperty(ref systemIsRunning, value);
        }

        /// <summary>
        /// Clears all eight camera-kind flags, then sets the one matching the new value. A
        /// CameraType without a case here leaves all eight false. The flags are cleared and set
        /// again even when the same type is assigned.
        /// </summary>
        public CameraType CameraTypeInUse
        {
            get => cameraTypeInUse;
            set
            {
                SetProperty(ref cameraTypeInUse, value);
                IsAscomCamera = false;
                IsSxCamera = false;
                IsZwoCamera = false;
                IsSvBonyCamera = false;
                IsAltairCamera = false;
                IsIndiGoCamera = false;
                IsRawFileReaderCamera = false;
                IsQhyCamera = false;

                switch (value)
                {
                    case CameraType.AltairAstro:
                        IsAltairCamera = true;
                        break;
                    case CameraType.StarlightXpress:
                        IsSxCamera = true;
                        break;
                    case CameraType.AsiZwo:
                        IsZwoCamera = true;
                        break;
                    case CameraType.Ascom:
                        IsAscomCamera = true;
                        break;
                    case CameraType.Indigo:
                        IsIndiGoCamera = true;
                        break;
                    case CameraType.RawFileReader:
                        IsRawFileReaderCamera = true;
                        break;
                    case CameraType.Qhy:
                        IsQhyCamera = true;
                        break;
                    case CameraType.SvBony:
                        IsSvBonyCamera = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Each camera-kind setter in this file re-raises the run, single and loop commands, which
        /// share CanStartAcquisition as their predicate. Changing CameraTypeInUse therefore
        /// triggers several re-queries.
        /// </summary>
        public bool IsAscomCamera
        {
            get => isAscomCamera;
            set
            {
                SetProperty(ref isAscomCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }
        public bool IsRawFileReaderCamera
        {
            get => isRawFileReaderCamera;
            set
            {
                SetProperty(ref isRawFileReaderCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsIndiGoCamera
        {
            get => isIndiGoCamera;
            set
            {
                SetProperty(ref isIndiGoCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Read by SelectIndiGoCamera and cleared after a successful connect. While it is true, the
        /// next connect asks the client to reconnect even when directConnect is false.
        /// </summary>
        public bool IndigoCameraForceReconnect
        {
            get => indigoCameraForceReconnect;
            set => SetProperty(ref indigoCameraForceReconnect, value);
        }

        public bool IsSxCamera
        {
            get => isSxCamera;
            set
            {
                SetProperty(ref isSxCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsZwoCamera
        {
            get => isZwoCamera;
            set
            {
                SetProperty(ref isZwoCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsSvBonyCamera
        {
            get => isSvBonyCamera;
            set
            {
                SetProperty(ref isSvBonyCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Becomes true only through CameraTypeInUse when the type is Qhy.
        /// </summary>
        public bool IsQhyCamera
        {
            get => isQhyCamera;
            set
            {
                SetProperty(ref isQhyCamera, value);
                RunAquisitionCommand.RaiseCanExecuteChanged();
                RunOneAquisitionCommand.RaiseCanExecuteChanged();
                LoopSingleAcquisitionsCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion
    }
}
