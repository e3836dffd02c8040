/*
 * Runs a Prism view model for the bad pixel map workflow: it captures dark frames, stacks them,
 * classifies cold and hot pixels, previews the result, and saves or loads the map and the dark
 * frame. Capturing is done through the event aggregator. OnAcquireImages publishes a request
 * tagged with a fresh Guid, and the completion event comes back on the UI thread, where replies
 * carrying another Guid are ignored before the service stacks the images. The service holds the
 * current map in BadPixelMapInUse, while the local imageAcquired flag and IsBusy decide which
 * commands are enabled. Because the command predicates read those values, the setters of IsBusy
 * and AcquisitionInProgress call RaiseCanExecuteChanged on the commands that depend on them.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace SyvoMex.Modules.Main.ViewModels
{
    public class BadPixelMapViewModel : BindableBase
    {
        /// <summary>
        /// Used both to publish capture requests and cancellation, and to receive status,
        /// completion and settings events.
        /// </summary>
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Holds the stacked image and the current map in BadPixelMapInUse, so several command
        /// predicates below read state owned by this service.
        /// </summary>
        private readonly IBadPixelMapService badPixelMapService;

        /// <summary>
        /// These three values go into the capture request tuple after the Guid, in the order count,
        /// exposure seconds, gain.
        /// </summary>
        private int numberOfImagesToCapture;
        private int exposureTimeSeconds;
        private int gain;
        /// <summary>
        /// Passed unchanged to ReEvaluateBadPixelsWithNewThresholds; the cold value comes first.
        /// </summary>
        private double coldPixelThresholdSigma;
        private double hotPixelThresholdSigma;

        private string acquiredImagesStatusText;
        private string evaluateImagesStatusText;
        /// <summary>
        /// Mirrors the global acquisition status from AcquisitionStatusChangedEvent, so a capture
        /// started elsewhere also disables AcquireImagesCommand here.
        /// </summary>
        private bool acquisitionInProgress = false;
        private bool isBusy;
        /// <summary>
        /// A plain field with no change notification, so each place that sets it must raise
        /// CanExecuteChanged itself for EvaluateThresholdsCommand and SaveDarkFrameImageCommand. It
        /// becomes true only after a successful stack or a successful dark frame load.
        /// </summary>
        private bool imageAcquired;

        private System.Windows.Media.ImageSource badPixelMapPreviewImage;
        private double stretchMidPoint;
        private bool showBadPixel;
        private double clipBlackPoint;
        private bool showStackedImage;
        /// <summary>
        /// Starts as the service snapshot and is replaced whenever SettingsUpdatedEvent fires; the
        /// code reads the multicore flag, the degree of parallelism and the FITS extension from it.
        /// </summary>
        private SettingsEntity settings;
        /// <summary>
        /// Identifies the capture request currently pending from this view, so completion events
        /// raised for other requesters are discarded.
        /// </summary>
        private Guid imageAcquisitionGuid;

        public BadPixelMapViewModel(IEventAggregator eventAggregator, IBadPixelMapService badPixelMapService, ISettingsService settingsService)
        {            
            this.eventAggregator = eventAggregator;
            this.badPixelMapService = badPixelMapService;

            // Any status other than Idle counts as in progress. Running the handler on the UI
            // thread lets the property setter raise CanExecuteChanged safely.
            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe((x) => { AcquisitionInProgress = !(x.Item1 == AcquisitionStatus.Idle); }, ThreadOption.UIThread);
            eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Subscribe(OnAcquireBadPixelMapImagesCompleted, ThreadOption.UIThread);
            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe((x) => { settings = x; }, ThreadOption.UIThread);

            // Read after subscribing, so a settings update published later still replaces this
            // snapshot.
            this.settings = settingsService.CurrentSettings;

            // Initialize fields
            this.AcquiredImagesStatusText = "Ready";
            // Defaults are a 5-frame capture at 15 seconds exposure and gain 0.
            this.NumberOfImagesToCapture = 5;
            this.ExposureTimeSeconds = 15;
            this.Gain = 0;

            this.StretchMidPoint = 0.09;
            this.ClipBlackPoint = 0.01;
            this.ShowBadPixel = true;
            this.ShowStackedImage = false;
            // These are set through their fields, so no PropertyChanged is raised for them during
            // construction.
            this.coldPixelThresholdSigma = 1.0;
            this.hotPixelThresholdSigma = 10.0;

            //initialize commands
            this.AcquireImagesCommand = new DelegateCommand(new Action(OnAcquireImages), () => !AcquisitionInProgress && !IsBusy);
            this.StopAcquireImagesCommand = new DelegateCommand(new Action(OnStopAcquireImages), () => AcquisitionInProgress);
            this.EvaluateThresholdsCommand = new DelegateCommand(new Action(OnEvaluateThresholds), () => !IsBusy && imageAcquired);
            // Enabled only once the service holds a map, which is why the handlers that can change
            // the map raise this command again.
            this.SaveBadPixelMapCommand = new DelegateCommand(new Action(OnSaveBadPixelMap), () => !IsBusy && this.badPixelMapService.BadPixelMapInUse != null);
            // Always enabled; ShowPreviewImage checks for a map itself and shows a message when
            // there is none.
            this.ApplyPreviewImageSettingsCommand = new DelegateCommand(new Action(OnApplyPreviewImageSettingsCommand), () => true);
            this.SaveDarkFrameImageCommand = new DelegateCommand(new Action(OnSaveDarkFrameImage), () => !IsBusy && imageAcquired);
            this.LoadDarkFrameImageCommand = new DelegateCommand(new Action(OnLoadDarkFrameImage), () => !IsBusy);
        }

        public ICommand LoadDarkFrameImageCommand { get; private set; }
        public ICommand SaveDarkFrameImageCommand { get; private set; }
        public ICommand AcquireImagesCommand { get; private set; }
        public ICommand StopAcquireImagesCommand { get; private set; }
        public ICommand EvaluateThresholdsCommand { get; private set; }
        public ICommand SaveBadPixelMapCommand { get; private set; }
        public ICommand ApplyPreviewImageSettingsCommand { get; private set; }              

        public bool AcquisitionInProgress
        {
            get { return this.acquisitionInProgress; }
            set
            {
                // SetProperty raises PropertyChanged only when the value actually changes, but the
                // command refreshes below run on every assignment.
                this.SetProperty(ref this.acquisitionInProgress, value);
                ((DelegateCommand)AcquireImagesCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)StopAcquireImagesCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)SaveDarkFrameImageCommand).RaiseCanExecuteChanged();
            }
        }

        public int NumberOfImagesToCapture
        {
            get { return this.numberOfImagesToCapture; }
            set { this.SetProperty(ref this.numberOfImagesToCapture, value); }
        }

        public int ExposureTimeSeconds
        {
            get { return this.exposureTimeSeconds; }
            set { this.SetProperty(ref this.exposureTimeSeconds, value); }
        }

        public int Gain
        {
            get { return this.gain; }
            set { this.SetProperty(ref this.gain, value); }
        }

        public double ColdPixelThresholdSigma
        {
            get { return this.coldPixelThresholdSigma; }
            set { this.SetProperty(ref this.coldPixelThresholdSigma, value); }
        }

        public double HotPixelThresholdSigma
        {
            get { return this.hotPixelThresholdSigma; }
            set { this.SetProperty(ref this.hotPixelThresholdSigma, value); }
        }

        public string AcquiredImagesStatusText
        {
            get { return this.acquiredImagesStatusText; }
            set { this.SetProperty(ref this.acquiredImagesStatusText, value); }
        }

        public string EvaluateImagesStatusText
        {
            get { return this.evaluateImagesStatusText; }
            set { this.SetProperty(ref this.evaluateImagesStatusText, value); }
        }

        public System.Windows.Media.ImageSource BadPixelMapPreviewImage
        {
            get { return this.badPixelMapPreviewImage; }
            set { this.SetProperty(ref this.badPixelMapPreviewImage, value); }
        }

        public double StretchMidPoint
        {
            get { return this.stretchMidPoint; }
            set { this.SetProperty(ref this.stretchMidPoint, value); }
        }

        public double ClipBlackPoint
        {
            get { return this.clipBlackPoint; }
            set { this.SetProperty(ref this.clipBlackPoint, value); }
        }

        public bool ShowBadPixel
        {
            get { return this.showBadPixel; }
            set { this.SetProperty(ref this.showBadPixel, value); }
        }

        public bool ShowStackedImage
        {
            get { return this.showStackedImage; }
            set { this.SetProperty(ref this.showStackedImage, value); }
        }

        /// <summary>
        /// True while a dialog or service call from this view is in progress; it disables every
        /// command except stop and preview.
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
            set
            {
                this.SetProperty(ref this.isBusy, value);
                ((DelegateCommand)AcquireImagesCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)EvaluateThresholdsCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)SaveBadPixelMapCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)SaveDarkFrameImageCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)LoadDarkFrameImageCommand).RaiseCanExecuteChanged();
            }
        }        

        /// <summary>
        /// Asks for confirmation first, and on OK clears the preview and evaluation status. It
        /// marks the view busy and publishes the capture request. IsBusy stays true until the
        /// matching completion event is handled.
        /// </summary>
        private void OnAcquireImages()
        {

            MessageBoxResult dlgResult = Xceed.Wpf.Toolkit.MessageBox.Show("This operation will capture multiple images with the exposure time settings provided and will take a long time. Are you sure you want to continue?",
                                            "Acquire Calibration Images",
                                            MessageBoxButton.OKCancel,
                                            MessageBoxImage.Information);

            //Check to continue with the image acquisition
            if (dlgResult == MessageBoxResult.OK)
            {
                this.BadPixelMapPreviewImage = null;
                this.EvaluateImagesStatusText = string.Empty;

                // Cleared before IsBusy is set, so the predicates refreshed by the IsBusy setter
                // already see that no image is available.
                this.imageAcquired = false;
                this.IsBusy = true;

                //use a different image acquisition unique id for the bad pixel map acquisition process to avoid conflicts with other image acquisitions
                this.imageAcquisitionGuid = Guid.NewGuid();

                // The tuple layout is Guid, image count, exposure seconds, gain.
                eventAggregator.GetEvent<AcquireAdHocImagesEvent>().Publish(new Tuple<Guid, int, int, int>(this.imageAcquisitionGuid, this.numberOfImagesToCapture, this.exposureTimeSeconds, this.gain));
            }
            
        }

        private void OnStopAcquireImages()
        {
            // Only publishes the cancellation; the status text and IsBusy are updated later, when
            // the completion event for this request is handled.
            eventAggregator.GetEvent<AcquireAdHocImagesCancellationEvent>().Publish(true);
        }

        /// <summary>
        /// The tuple carries the request Guid, a success flag, the captured images and a message.
        /// Because this method is async void, exceptions from the awaited service calls are not
        /// returned to the publisher.
        /// </summary>
        private async void OnAcquireBadPixelMapImagesCompleted(Tuple<Guid, bool, List<ImageEntity>, string> imageAcquisitionResult)
        {
            if (imageAcquisitionResult.Item1 != this.imageAcquisitionGuid)
                return; //the answer to another view's ad-hoc capture
            // On success the service stacks the images and returns a success flag with a text. For
            // example, 5 images with a result text of " ok" produce "Captured (5) ok", because the
            // text is appended without a separator.
            if (imageAcquisitionResult.Item1 == this.imageAcquisitionGuid && imageAcquisitionResult.Item2)
            {
                var acquisitionResult = await this.badPixelMapService.CreateStackedImageFromBadPixelMapImages(imageAcquisitionResult.Item3, this.settings.UseMultiCoreProcessing, this.settings.MaxDegreeOfParallelism);

                if (acquisitionResult.Item1)
                {
                    this.AcquiredImagesStatusText = "Captured (" + imageAcquisitionResult.Item3.Count.ToString() + ")" + acquisitionResult.Item2;
                    this.imageAcquired = true;
                }
                else
                {
                    this.AcquiredImagesStatusText = "Error - " + acquisitionResult.Item2;
                    this.imageAcquired = false;
                }                
            }
            else
            {
                // On failure or cancellation the service is still called, with an empty list.
                // imageAcquired stays false from OnAcquireImages, and the status text shows the
                // message from the completion event.
                await this.badPixelMapService.CreateStackedImageFromBadPixelMapImages(new List<ImageEntity>(), this.settings.UseMultiCoreProcessing, this.settings.MaxDegreeOfParallelism);
                this.AcquiredImagesStatusText = "Image Acquisition Aborted - " + imageAcquisitionResult.Item4;
            }
              
            // The preview is cleared in every outcome because it was drawn from the data before
            // this capture. Clearing IsBusy refreshes the dependent commands.
            this.BadPixelMapPreviewImage = null;
            this.IsBusy = false;
            ((DelegateCommand)EvaluateThresholdsCommand).RaiseCanExecuteChanged();            
            ((DelegateCommand)SaveBadPixelMapCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)SaveDarkFrameImageCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Re-runs the cold and hot pixel classification on the stacked data with the current sigma
        /// values, then reports the sizes of the ColdPixel and HotPixel lists of BadPixelMapInUse,
        /// for example "Done - Cold Pixels (12) and Hot Pixels (3)".
        /// </summary>
        private async void OnEvaluateThresholds()
        {
            this.BadPixelMapPreviewImage = null;
            this.IsBusy = true;            

            await this.badPixelMapService.ReEvaluateBadPixelsWithNewThresholds(this.ColdPixelThresholdSigma, this.HotPixelThresholdSigma);

            this.EvaluateImagesStatusText = "Done - Cold Pixels (" + this.badPixelMapService.BadPixelMapInUse.ColdPixel.Count.ToString() + ") and Hot Pixels (" + this.badPixelMapService.BadPixelMapInUse.HotPixel.Count.ToString() + ")";
            this.IsBusy = false;
            ((DelegateCommand)SaveBadPixelMapCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Shows a message when no map exists; otherwise it stays busy while the save dialog is
        /// open and while the service writes the file. The service's message is shown whether the
        /// save succeeds or fails.
        /// </summary>
        private async void OnSaveBadPixelMap()
        {
            if (this.badPixelMapService.BadPixelMapInUse == null)
                Xceed.Wpf.Toolkit.MessageBox.Show("Evaluate Bad Pixel Map first.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            else
            {
                this.IsBusy = true;

                // Opens in the user's Documents folder with no suggested name.
                var filePathToSave = GetSaveFilePath(null, Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".badpixelmap", "Bad Pixel Map Files (*.badpixelmap)|*.badpixelmap");

                // A cancelled dialog returns null, so nothing is saved, but IsBusy is still
                // cleared below.
                if (!String.IsNullOrWhiteSpace(filePathToSave))
                {
                    var saveResult = await this.badPixelMapService.SaveBadPixelMap(filePathToSave, this.badPixelMapService.BadPixelMapInUse);
                    
                    if (saveResult.Item1)
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show(saveResult.Item2, "Save Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show(saveResult.Item2, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                        
                }
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, so both a cancel and a null result give null;
        /// callers treat null or whitespace as a cancel.
        /// </summary>
        protected string GetSaveFilePath(string initialFileName, string initialDirectory, string defaultExtension, string filter)
        {
            Microsoft.Win32.SaveFileDialog save_file_dialog = new
                Microsoft.Win32.SaveFileDialog()
                {
                    InitialDirectory = initialDirectory,
                    FileName = initialFileName,
                    DefaultExt = defaultExtension,
                    Filter = filter,
                    CheckPathExists = true
                };
            if (save_file_dialog.ShowDialog() == true)
                return save_file_dialog.FileName;
            return null;
        }

        /// <summary>
        /// Same contract as GetSaveFilePath: it returns the chosen path, or null when the user does
        /// not confirm.
        /// </summary>
        protected string GetOpenFilePath(string initialDirectory, string defaultExtension, string filter)
        {
            Microsoft.Win32.OpenFileDialog open_file_dialog = new
                Microsoft.Win32.OpenFileDialog()
                {
                    InitialDirectory = initialDirectory,
                    DefaultExt = defaultExtension,
                    Filter = filter,
                    CheckPathExists = true
                };
            if (open_file_dialog.ShowDialog() == true)
                return open_file_dialog.FileName;
            return null;
        }

        /// <summary>
        /// Wraps the Task-returning method so a command can call it, because Action cannot return a
        /// Task.
        /// </summary>
        private async void OnApplyPreviewImageSettingsCommand()
        {
            await ShowPreviewImage();
        }

        /// <summary>
        /// Renders the current map using the black clip point, the stretch midpoint, the
        /// stacked-image toggle and the bad-pixel overlay toggle. When there is no map it shows a
        /// message and leaves IsBusy unchanged.
        /// </summary>
        private async Task ShowPreviewImage()
        {
            if (this.badPixelMapService.BadPixelMapInUse != null)
            {
                this.IsBusy = true;

                System.Windows.Media.ImageSource previewImage = await this.badPixelMapService.GetBadPixelMapImageSource(this.ClipBlackPoint, this.StretchMidPoint, this.ShowStackedImage, this.ShowBadPixel, this.badPixelMapService.BadPixelMapInUse);

                this.BadPixelMapPreviewImage = previewImage;
                this.IsBusy = false;
            }
            else
                Xceed.Wpf.Toolkit.MessageBox.Show("No preview image available.");
        }

        /// <summary>
        /// Requires a stacked or loaded dark frame. The filter is built from the configured FITS
        /// extension: an extension string of ".fits" would give "Dark Frame Image (*.fits)|*.fits".
        /// Only failures are reported to the user; a successful save shows nothing.
        /// </summary>
        private async void OnSaveDarkFrameImage()
        {
            if (!this.imageAcquired)
                Xceed.Wpf.Toolkit.MessageBox.Show("Acquire dark images first to create dark image.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            else
            {
                this.IsBusy = true;

                var filePathToSave = GetSaveFilePath(null, Environment.GetFolderPath(Environment.SpecialFolder.Personal), this.settings.FitsFileExtensionToUse.ToString(), "Dark Frame Image (*" + this.settings.FitsFileExtensionToUse.ToString() + ")|*" + this.settings.FitsFileExtensionToUse.ToString());

                if (!String.IsNullOrWhiteSpace(filePathToSave))
                {
                    var saveResult = await this.badPixelMapService.SaveDarkReferenceImage(filePathToSave);

                    if (!saveResult.Item1)
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("Save Error - " + saveResult.Item2, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Shows the open dialog before setting IsBusy. If the user cancels, the method still
        /// reaches the final block, which clears IsBusy and refreshes the commands.
        /// </summary>
        private async void OnLoadDarkFrameImage()
        {
            var fileNameToLoad = GetOpenFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal), this.settings.FitsFileExtensionToUse.ToString(), "Dark Frame Image (*" + this.settings.FitsFileExtensionToUse.ToString() + ")|*" + this.settings.FitsFileExtensionToUse.ToString());

            //check that the user hasn't cancelled the select file dialog then proceed with the loading file.
            if (!String.IsNullOrWhiteSpace(fileNameToLoad))
            {
                this.BadPixelMapPreviewImage = null;
                this.EvaluateImagesStatusText = string.Empty;

                // Resetting this first means a failed load leaves evaluation and dark frame saving
                // disabled. The earlier AcquiredImagesStatusText is kept, and the error is shown
                // in a message box.
                this.imageAcquired = false;
                this.IsBusy = true;

                var loadResult = await this.badPixelMapService.LoadAndSetDarkReferenceImage(fileNameToLoad);

                //Check if loading is successful
                if (loadResult.Item1)
                {
                    this.AcquiredImagesStatusText = "Dark Frame Image Loaded";
                    // A loaded dark frame counts as acquired, so thresholds can be evaluated
                    // without capturing new images.
                    this.imageAcquired = true;
                }
                else        //error loading file
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show("Load Error - " + loadResult.Item2, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Runs on every path, including a cancelled dialog, so the commands always reflect the
            // final value of imageAcquired.
            this.IsBusy = false;
            ((DelegateCommand)EvaluateThresholdsCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)SaveBadPixelMapCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)SaveDarkFrameImageCommand).RaiseCanExecuteChanged();
        }
    }
}
