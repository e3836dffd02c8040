/*
 * Drives the live image preview: it listens on the event aggregator for new captured images,
 * settings changes and acquisition, processing and operation status, and turns the latest image,
 * captured or loaded from a FITS file, into a bitmap plus histogram plots. It shows these in the
 * main view and in an optional external preview window. ProcessAndShowImage is the one rendering
 * path: it reads the clip and stretch controls, runs OutputImageCreator on a worker thread, then
 * builds the histograms and sets LastImage back on the UI thread. PreviewUpdateInProgress stops
 * renders from overlapping and, with the status flags, feeds the CanExecute of most commands.
 * Acquisition requests carry one shared override entity that the Gain, ExposureTimeMs and
 * ShowActiveImageArea setters keep up to date.
 */
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.OutputImage;
using SyvoMex.Modules.Main.Views;
using ImageMagick;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SyvoMex.Modules.Main.ViewModels
{
    /// <summary>
    /// Bindable state for the preview panel and the external preview window; both views bind to
    /// this same instance, because OnLaunchExternalPreview passes this to the window.
    /// </summary>
    public class ImagePreviewViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IImageProcessingService imageProcessingService;
        private readonly ISettingsService settingsService;
        private readonly IAstroCalcService astroCalcService;
        private readonly IExceptionHandlingService exceptionHandlingService;
        private readonly IFitsService fitsService;

        private double fixedBlackPoint;
        private bool createPreviewImage;
        private PlotModel histogramPlotModel;
        private PlotModel histogramPlotModelExternalPreview;
        private ImageSource lastImage;
        private double fixedMidPoint;
        private bool rejectSaturatedPixelForHistogram;
        private bool stretchPreviewImage;
        private double fixedWhitePoint;
        private bool isAutoClipStretch;
        private double autoBlackPointAdjustment;
        private double autoStretchTarget;
        private ImageStatistics previewImageStatistics;
        private ImageStatistics originalImageStatistics;
        private bool showActiveImageArea;
        private bool previewUpdateInProgress;
        private bool previewHasException;
        private string previewExceptionMessage;
        /// <summary>
        /// Replaced with a new instance on every settings update; ProcessAndShowImage sets its
        /// WhitePoint before each render and then uses it from a worker thread.
        /// </summary>
        private OutputImageCreator outputImageCreator;
        private bool showStarOverlay;
        private bool showImageCenter;
        private bool showZenith;
        private bool showTelescopeMarker;
        /// <summary>
        /// Null until the external preview is first launched, and set back to null by
        /// OnExternalPreviewClosed when that window closes.
        /// </summary>
        private ExternalPreviewView externalPreviewWindow;
        private bool hideControls;
        private bool saveImages;
        private bool aquisitionInProgress;
        private bool systemIsRunning;
        private bool processingInProgress;
        /// <summary>
        /// Nullable so that an empty field can be passed through to the acquisition override entity
        /// as null.
        /// </summary>
        private int? gain;
        private bool overrideWhiteBalance;
        private int redWhiteBalance;
        private int greenWhiteBalance;
        private int blueWhiteBalance;
        /// <summary>
        /// Held in milliseconds for the UI, while the override entity receives the value in
        /// seconds.
        /// </summary>
        private double? exposureTimeMs;
        private bool isEvaluation;
        private bool hasValidLicense;

        #region Constructor

        /// <summary>
        /// Commands must be created before any setter that calls ReEvaluateCommandCanExecute runs
        /// (CreatePreviewImage below), because that method casts and uses every command.
        /// CreateOutputImageCreator and SetControlValues both read settingsService.CurrentSettings.
        /// </summary>
        public ImagePreviewViewModel(IEventAggregator eventAggregator, IImageProcessingService imageProcessingService, ISettingsService settingsService, IAstroCalcService astroCalcService, IExceptionHandlingService exceptionHandlingService, IFitsService fitsService)
        {
            this.eventAggregator = eventAggregator;
            this.imageProcessingService = imageProcessingService;
            this.settingsService = settingsService;
            this.astroCalcService = astroCalcService;
            this.exceptionHandlingService = exceptionHandlingService;
            this.fitsService = fitsService;

            // Re-rendering is allowed whenever no render is running; UpdateExistingImage itself
            // does nothing when no image has been shown yet.
            ReApplyClipAndStretchCommand = new DelegateCommand(UpdateExistingImage, () => !PreviewUpdateInProgress);
            // A single or looped acquisition needs everything idle: no acquisition, no running
            // system, no processing and no preview render.
            RunOneAquisitionCommand = new DelegateCommand(OnRunOneAcquisition, () => !AquisitionInProgress && !SystemIsRunning && !ProcessingInProgress && !PreviewUpdateInProgress);
            LoopSingleAcquisitionsCommand = new DelegateCommand(OnLoopSingleAcquisitions, () => !AquisitionInProgress && !SystemIsRunning && !ProcessingInProgress && !PreviewUpdateInProgress);
            // Stop is enabled only while an acquisition runs outside a running system and outside
            // processing; a preview render in progress does not block it.
            StopSingleAcquisitionsCommand = new DelegateCommand(OnStopSingleAcquisitions, () => AquisitionInProgress && !SystemIsRunning && !ProcessingInProgress);
            LaunchExternalPreviewCommand = new DelegateCommand(OnLaunchExternalPreview, () => true);
            CloseExternalPreviewCommand = new DelegateCommand(OnCloseExternalPreview, () => true);

            // Loading a FITS file is allowed when preview creation is off, or when neither an
            // acquisition nor the system is running, and never during a render. For example, with
            // createPreviewImage true and an acquisition active, the command is disabled. It reads
            // the createPreviewImage field rather than the property.
            LoadFitsImageCommand = new DelegateCommand(OnLoadFitsImage, () => (!createPreviewImage || (!AquisitionInProgress && !SystemIsRunning)) && !PreviewUpdateInProgress);
            ClearPreviewCommand = new DelegateCommand(OnClearPreview, () => !previewUpdateInProgress);

            // task to create the output image creator with initial values
            CreateOutputImageCreator();

            // subscribe to captured images from the image capture service
            eventAggregator.GetEvent<NewImageCreatedEvent>().Subscribe(OnNewImageCreated, ThreadOption.UIThread);

            // subscribe to the settings updated event
            eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(OnSettingsUpdated, ThreadOption.UIThread);

            // Subscribe to the acquisition status (if true then acquisition is in progress)
            eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe(x => OnAquisitionStatusChanged(x.Item1), ThreadOption.UIThread);

            // Subscribe to the processing status (if true then the processing service is processing the image)
            eventAggregator.GetEvent<ImageProcessingStatusChangedEvent>().Subscribe(x => ProcessingInProgress = (x.Item1 != ImageProcessingStatus.Idle && x.Item1 != ImageProcessingStatus.Stopped), ThreadOption.UIThread);

            // Subscribe to the operation status (if true then the system is running)
            eventAggregator.GetEvent<OperationStatusChangedEvent>().Subscribe(x => SystemIsRunning = (x.Item1 != OperationStatus.Stopped), ThreadOption.UIThread);

            // close the preview window
            eventAggregator.GetEvent<SystemShutdownEvent>().Subscribe(x => OnCloseExternalPreview(), ThreadOption.UIThread);

            // Values from settings
            SetControlValues();

            // Stretch starts off, so the first render passes null clip and stretch parameters and
            // a white point of 1.
            StretchPreviewImage = false;

            // License flags are read once here; OnSettingsUpdated does not refresh them.
            HasValidLicense = this.settingsService.HasValidLicense;
            IsEvaluation = this.settingsService.IsEvaluation;

            // This setter also raises CanExecuteChanged on all gated commands, which relies on the
            // commands created above.
            CreatePreviewImage = true;

            // Auto start needs a valid license or evaluation mode, loaded settings and the
            // auto-start option, plus a command-line argument.
            if ((HasValidLicense || IsEvaluation) && this.settingsService.CurrentSettings != null && this.settingsService.CurrentSettings.AutoStartPreviewOnAutoStart)
            {
                // The argument match is case-insensitive and uses Contains, so any argument
                // holding the text matches, not only an exact one.
                if (Environment.GetCommandLineArgs().Any(x => x.ToLower().Contains("/autostart")))
                {
                    CreatePreviewImage = true;
                    // Hides the controls before the external window is shown so that it opens in
                    // its control-free layout.
                    HideControls = true;
                    OnLaunchExternalPreview();
                }
            }
        }
        #endregion

        /// <summary>
        /// Only sends the request; AquisitionInProgress changes later, through the status event,
        /// when the acquisition side reports back.
        /// </summary>
        private void OnStopSingleAcquisitions()
        {
            eventAggregator.GetEvent<RequestStopSingleAcquisitionsEvent>().Publish(true);
        }

        /// <summary>
        /// The true flag asks for a looped acquisition. Turning ShowActiveImageArea off also clears
        /// addImageMask on the override entity through its setter, so looped frames are requested
        /// without a mask.
        /// </summary>
        private void OnLoopSingleAcquisitions()
        {
            CreatePreviewImage = true;
            ShowActiveImageArea = false;
            eventAggregator.GetEvent<RequestSingleAcquisitionsEvent>().Publish(new RequestSingleAcquisitionsEventArgs(true, saveImages, acquisitionOverrideSettingsEntity));
        }

        /// <summary>
        /// The false flag asks for one frame. Unlike the loop, this keeps the current
        /// ShowActiveImageArea choice, so the mask request on the override entity is left as the
        /// user set it.
        /// </summary>
        private void OnRunOneAcquisition()
        {
            CreatePreviewImage = true;
            eventAggregator.GetEvent<RequestSingleAcquisitionsEvent>().Publish(new RequestSingleAcquisitionsEventArgs(false, saveImages, acquisitionOverrideSettingsEntity));
        }

        #region Commands

        public ICommand ReApplyClipAndStretchCommand { get; private set; }

        /// <summary>
        /// Get-only, unlike the others, but still cast to DelegateCommand in
        /// ReEvaluateCommandCanExecute.
        /// </summary>
        public ICommand LoadFitsImageCommand { get; }

        public ICommand RunOneAquisitionCommand { get; private set; }

        public ICommand LoopSingleAcquisitionsCommand { get; private set; }

        public ICommand StopSingleAcquisitionsCommand { get; private set; }

        public ICommand LaunchExternalPreviewCommand { get; private set; }

        public ICommand CloseExternalPreviewCommand { get; private set; }

        public ICommand ClearPreviewCommand { get; private set; }

        #endregion

        #region Bindings
        /// <summary>
        /// The status setters re-evaluate all gated commands even when the value did not change,
        /// because the SetProperty result is ignored.
        /// </summary>
        public bool AquisitionInProgress
        {
            get { return aquisitionInProgress; }
            set
            {
                SetProperty(ref aquisitionInProgress, value);
                ReEvaluateCommandCanExecute();
            }
        }

        public bool ProcessingInProgress
        {
            get { return processingInProgress; }
            set
            {
                SetProperty(ref processingInProgress, value);
                ReEvaluateCommandCanExecute();
            }
        }

        public bool SystemIsRunning
        {
            get { return systemIsRunning; }
            set
            {
                SetProperty(ref systemIsRunning, value);
                ReEvaluateCommandCanExecute();
            }
        }

        /// <summary>
        /// Read when a request is published, so a change only affects later requests.
        /// </summary>
        public bool SaveImages
        {
            get { return saveImages; }
            set { SetProperty(ref saveImages, value); }
        }

        /// <summary>
        /// Set true and false only by ProcessAndShowImage. It also acts as the gate in ShowNewImage
        /// and UpdateExistingImage, so images that arrive mid-render are dropped, not queued.
        /// </summary>
        public bool PreviewUpdateInProgress
        {
            get { return previewUpdateInProgress; }
            set
            {
                SetProperty(ref previewUpdateInProgress, value);
                ReEvaluateCommandCanExecute();
            }
        }

        /// <summary>
        /// Bound by the views to hide controls; set to true on auto start.
        /// </summary>
        public bool HideControls
        {
            get { return hideControls; }
            set
            {
                SetProperty(ref hideControls, value);
            }
        }

        /// <summary>
        /// Every set, on or off and even with an unchanged value, first resets the three channel
        /// values to the current settings. For example, with a settings red of 120 and a typed red
        /// of 150, toggling the override brings red back to 120.
        /// </summary>
        public bool OverrideWhiteBalance
        {
            get { return overrideWhiteBalance; }
            set
            {
                RedWhiteBalance = settingsService.CurrentSettings.WhiteBalanceRed;
                GreenWhiteBalance = settingsService.CurrentSettings.WhiteBalanceGreen;
                BlueWhiteBalance = settingsService.CurrentSettings.WhiteBalanceBlue;
                SetProperty(ref overrideWhiteBalance, value);
            }
        }

        /// <summary>
        /// The three channel values are passed to the renderer as a list in red, green, blue order.
        /// OnSettingsUpdated overwrites them unless the override is on.
        /// </summary>
        public int RedWhiteBalance
        {
            get { return redWhiteBalance; }
            set { SetProperty(ref redWhiteBalance, value); }
        }

        public int GreenWhiteBalance
        {
            get { return greenWhiteBalance; }
            set { SetProperty(ref greenWhiteBalance, value); }
        }

        public int BlueWhiteBalance
        {
            get { return blueWhiteBalance; }
            set { SetProperty(ref blueWhiteBalance, value); }
        }

        /// <summary>
        /// Used as the clip parameter only when stretching is on in fixed mode.
        /// </summary>
        public double FixedBlackPoint
        {
            get { return fixedBlackPoint; }
            set { SetProperty(ref fixedBlackPoint, value); }
        }
        /// <summary>
        /// Converted to seconds for the override entity: 2500 ms becomes 2.5, and null stays null
        /// through lifted division.
        /// </summary>
        public double? ExposureTimeMs
        {
            get { return exposureTimeMs; }
            set
            {
                SetProperty(ref exposureTimeMs, value);
                acquisitionOverrideSettingsEntity.ExposureTime = value / 1000d;
            }
        }

        /// <summary>
        /// Copied unchanged into the override entity, null included.
        /// </summary>
        public int? Gain
        {
            get { return gain; }
            set { SetProperty(ref gain, value);
                acquisitionOverrideSettingsEntity.Gain = value;
            }
        }

        /// <summary>
        /// Gates whether captured images are rendered, and is part of the LoadFitsImageCommand
        /// condition.
        /// </summary>
        public bool CreatePreviewImage
        {
            get { return createPreviewImage; }
            set
            {
                SetProperty(ref createPreviewImage, value);
                ReEvaluateCommandCanExecute();
            }
        }

        /// <summary>
        /// Replaced as a whole by CreateHistogram rather than changed in place, so the view rebinds
        /// to a complete model.
        /// </summary>
        public PlotModel HistogramPlotModel
        {
            get { return histogramPlotModel; }
            set { SetProperty(ref histogramPlotModel, value); }
        }

        /// <summary>
        /// Kept apart from HistogramPlotModel because one OxyPlot PlotModel can be attached to only
        /// one plot view at a time. It is cleared when the external window closes.
        /// </summary>
        public PlotModel HistogramPlotModelExternalPreview
        {
            get { return histogramPlotModelExternalPreview; }
            set { SetProperty(ref histogramPlotModelExternalPreview, value); }
        }

        /// <summary>
        /// Holds a frozen bitmap produced by SetImage.
        /// </summary>
        public ImageSource LastImage
        {
            get { return lastImage; }
            set { SetProperty(ref lastImage, value); }
        }

        /// <summary>
        /// Used as the stretch parameter only when stretching is on in fixed mode.
        /// </summary>
        public double FixedMidPoint
        {
            get { return fixedMidPoint; }
            set { SetProperty(ref fixedMidPoint, value); }
        }

        /// <summary>
        /// Chooses between the auto pair (AutoBlackPointAdjustment, AutoStretchTarget) and the
        /// fixed pair (FixedBlackPoint, FixedMidPoint, FixedWhitePoint) at render time.
        /// </summary>
        public bool IsAutoClipStretch
        {
            get { return isAutoClipStretch; }
            set { SetProperty(ref isAutoClipStretch, value); }
        }

        public double AutoBlackPointAdjustment
        {
            get { return autoBlackPointAdjustment; }
            set { SetProperty(ref autoBlackPointAdjustment, value); }
        }

        public double AutoStretchTarget
        {
            get { return autoStretchTarget; }
            set { SetProperty(ref autoStretchTarget, value); }
        }

        /// <summary>
        /// Re-renders only on an actual change. The call is not awaited, which is acceptable
        /// because ProcessAndShowImage catches its own exceptions. If a render is already running,
        /// the toggle is stored but no new render happens.
        /// </summary>
        public bool RejectSaturatedPixelForHistogram
        {
            get { return rejectSaturatedPixelForHistogram; }
            set
            {
                // Computed before SetProperty, because SetProperty overwrites the field.
                var changed = (value != rejectSaturatedPixelForHistogram);
                SetProperty(ref rejectSaturatedPixelForHistogram, value);
                if (changed)
                {
                    _ = ProcessAndShowImage();
                }
            }
        }

        /// <summary>
        /// On change, the value is copied to the override entity so later acquisitions ask for the
        /// mask. It does not re-render; the next render picks it up through
        /// GetActiveImageMaskPoints.
        /// </summary>
        public bool ShowActiveImageArea
        {
            get { return showActiveImageArea; }
            set
            {
                bool changed = SetProperty(ref showActiveImageArea, value);

                if (changed)
                {
                    acquisitionOverrideSettingsEntity.addImageMask = value;
                    if (value)
                    {
                        // Only warns when turning it on while the current image has no mask;
                        // nothing happens when no image is loaded.
                        if (originalImage != null)
                        {
                            if (!originalImage.HasImageMask)
                            {
                                Xceed.Wpf.Toolkit.MessageBox.Show(StringConstants.InfoNoImageMaskTitle,
                                    StringConstants.InfoTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read only at render time; changing it has no effect until ReApplyClipAndStretchCommand
        /// or a new image triggers a render.
        /// </summary>
        public bool StretchPreviewImage
        {
            get { return stretchPreviewImage; }
            set { SetProperty(ref stretchPreviewImage, value); }
        }

        /// <summary>
        /// Applied as the creator's white point only in fixed stretch mode; otherwise the white
        /// point is 1. SetControlValues resets it to 1.
        /// </summary>
        public double FixedWhitePoint
        {
            get { return fixedWhitePoint; }
            set { SetProperty(ref fixedWhitePoint, value); }
        }

        /// <summary>
        /// Filled by CreateHistogram from the image being shown, and cleared by OnClearPreview.
        /// </summary>
        public ImageStatistics PreviewImageStatistics
        {
            get { return previewImageStatistics; }
            set { SetProperty(ref previewImageStatistics, value); }
        }

        public ImageStatistics OriginalImageStatistics
        {
            get { return originalImageStatistics; }
            set { SetProperty(ref originalImageStatistics, value); }
        }

        /// <summary>
        /// Set and cleared together with PreviewExceptionMessage at the end of each render attempt.
        /// </summary>
        public bool PreviewHasException
        {
            get { return previewHasException; }
            set { SetProperty(ref previewHasException, value); }
        }

        public string PreviewExceptionMessage
        {
            get { return previewExceptionMessage; }
            set { SetProperty(ref previewExceptionMessage, value); }
        }

        /// <summary>
        /// The overlay flags are read by the renderer when it runs; toggling them does not
        /// re-render by itself.
        /// </summary>
        public bool ShowStarOverlay
        {
            get { return showStarOverlay; }
            set { SetProperty(ref showStarOverlay, value); }
        }

        public bool ShowImageCenter
        {
            get { return showImageCenter; }
            set { SetProperty(ref showImageCenter, value); }
        }

        public bool ShowZenith
        {
            get { return showZenith; }
            set { SetProperty(ref showZenith, value); }
        }

        public bool ShowTelescopeMarker
        {
            get { return showTelescopeMarker; }
            set { SetProperty(ref showTelescopeMarker, value); }
        }

        /// <summary>
        /// Set once in the constructor from the settings service.
        /// </summary>
        public bool HasValidLicense
        {
            get { return hasValidLicense; }
            set { SetProperty(ref hasValidLicense, value); }
        }
        public bool IsEvaluation
        {
            get { return isEvaluation; }
            set { SetProperty(ref isEvaluation, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Covers the six gated commands; launch and close of the external preview are always
        /// executable, so they are left out. Each command must be a DelegateCommand for the cast to
        /// succeed.
        /// </summary>
        private void ReEvaluateCommandCanExecute()
        {
            ((DelegateCommand)RunOneAquisitionCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)LoopSingleAcquisitionsCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)StopSingleAcquisitionsCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ReApplyClipAndStretchCommand).RaiseCanExecuteChanged();

            ((DelegateCommand)LoadFitsImageCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ClearPreviewCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// An async void event handler. Errors in rendering are caught inside ProcessAndShowImage,
        /// and images are ignored while createPreviewImage is false.
        /// </summary>
        private async void OnNewImageCreated(ImageEntity newImage)
        {
            if (createPreviewImage)
            {
                await ShowNewImage(newImage);
            }
        }

        /// <summary>
        /// Setting the property, not the field, re-evaluates the acquisition commands.
        /// </summary>
        private void OnAquisitionStatusChanged(AcquisitionStatus acquisitionStatus)
        {
            AquisitionInProgress = (acquisitionStatus != AcquisitionStatus.Idle);
        }

        /// <summary>
        /// Builds matching histogram plots for the main view and the external preview from the
        /// per-channel bin counts returned by the renderer. Item1 is used for mono sensors; Item2,
        /// Item3 and Item4 are drawn red, green and blue.
        /// </summary>
        private async Task CreateHistogram(Tuple<int[], int[], int[], int[]> lrgbHistogram, ImageEntity image)
        {
            // Mono or colour is decided by the configured sensor type, not by the image itself.
            bool isMono = (settingsService.CurrentSettings.CameraSensorType == CameraSensorType.Monochrome);
            // The bin count is taken from Item1, and the other arrays are indexed with the same
            // count.
            var numberOfBins = lrgbHistogram.Item1.Length;

            // Statistics are computed from the image passed in, which is the unprocessed original,
            // not the rendered bitmap.
            PreviewImageStatistics = await image.GetImageStatistics(8, true, settingsService.CurrentSettings.AutoExposurePixelSaturationCutoffPercent);
            if (rejectSaturatedPixelForHistogram)
            {
                // Dropping the top bin removes it both from the y-axis maximum and from the
                // plotted points, so a spike of saturated pixels cannot flatten the rest of the
                // curve.
                numberOfBins--;
            }
            // For colour images the maximum is taken across all three channels, so they share one
            // y scale.
            var maxBin = 0;
            for (var i = 0; i < numberOfBins; i++)
            {
                if (isMono)
                {
                    if (lrgbHistogram.Item1[i] > maxBin)
                    {
                        maxBin = lrgbHistogram.Item1[i];
                    }
                }
                else
                {
                    if (lrgbHistogram.Item2[i] > maxBin)
                    {
                        maxBin = lrgbHistogram.Item2[i];
                    }
                    if (lrgbHistogram.Item3[i] > maxBin)
                    {
                        maxBin = lrgbHistogram.Item3[i];
                    }
                    if (lrgbHistogram.Item4[i] > maxBin)
                    {
                        maxBin = lrgbHistogram.Item4[i];
                    }
                }
            }
           
            // Colors to make sure graphs are legible
            Color graphColor = (Color)Application.Current.FindResource("GreyMediumLightColor");
            OxyColor oxyAxisColor = OxyColor.FromArgb(graphColor.A, graphColor.R, graphColor.G, graphColor.B);

            const double binMultipler = 1d;
            // The x axis is normalised to 0..1, with bin i at i/numberOfBins. For example, 256
            // bins with rejection off gives a spacing of 1/256, and the last bin sits at 255/256 ≈
            // 0.996. With rejection on it is 255 bins, a spacing of 1/255, and the last plotted
            // bin at 254/255.
            double xValueDistance = binMultipler / numberOfBins;

            var histogramPlotModel = new PlotModel
            {
                Title = StringConstants.HistogramLabel,
                TitleFontSize = 12,
                TextColor = oxyAxisColor,
                TitleColor = oxyAxisColor,
                LegendTitleColor = oxyAxisColor,
                LegendTextColor = oxyAxisColor,
                PlotAreaBorderColor = oxyAxisColor,
            };
            // A second, separate model with identical settings, since one model cannot be shared
            // by two plot views.
            var histogramExternalPreviewPlotModel = new PlotModel
            {
                Title = StringConstants.HistogramLabel,
                TitleFontSize = 12,
                TextColor = oxyAxisColor,
                TitleColor = oxyAxisColor,
                LegendTitleColor = oxyAxisColor,
                LegendTextColor = oxyAxisColor,
                PlotAreaBorderColor = oxyAxisColor,
            };

            // vertical labels on the left
            histogramPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                Maximum = maxBin * 1.05,
                Title = StringConstants.PixelCountLabel,
                AxislineColor = oxyAxisColor,
                TextColor = oxyAxisColor,
                ExtraGridlineColor = oxyAxisColor,
                MajorGridlineColor = oxyAxisColor,
                MinorGridlineColor = oxyAxisColor,
                TicklineColor = oxyAxisColor,
                TitleColor = oxyAxisColor
            });
            // horizontal labels on the bottom
            histogramPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = binMultipler,
                Title = StringConstants.PixelValueLabel,
                AxislineColor = oxyAxisColor,
                TextColor = oxyAxisColor,
                ExtraGridlineColor = oxyAxisColor,
                MajorGridlineColor = oxyAxisColor,
                MinorGridlineColor = oxyAxisColor,
                TicklineColor = oxyAxisColor,
                TitleColor = oxyAxisColor
            });
            // vertical labels on the left
            histogramExternalPreviewPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                Maximum = maxBin * 1.05,
                Title = StringConstants.PixelCountLabel,
                AxislineColor = oxyAxisColor,
                TextColor = oxyAxisColor,
                ExtraGridlineColor = oxyAxisColor,
                MajorGridlineColor = oxyAxisColor,
                MinorGridlineColor = oxyAxisColor,
                TicklineColor = oxyAxisColor,
                TitleColor = oxyAxisColor
            });
            // horizontal labels on the bottom
            histogramExternalPreviewPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = binMultipler,
                Title = StringConstants.PixelValueLabel,
                AxislineColor = oxyAxisColor,
                TextColor = oxyAxisColor,
                ExtraGridlineColor = oxyAxisColor,
                MajorGridlineColor = oxyAxisColor,
                MinorGridlineColor = oxyAxisColor,
                TicklineColor = oxyAxisColor,
                TitleColor = oxyAxisColor
            });

            // mono
            if (isMono)
            {
                // In mono, the main view draws the curve in black and the external preview draws
                // it in red.
                var lineSeries1 = new LineSeries
                {
                    Color = OxyColors.Black,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                histogramPlotModel.Series.Add(lineSeries1);

                var lineSeries2 = new LineSeries
                {
                    Color = OxyColors.Red,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor
                };
                histogramExternalPreviewPlotModel.Series.Add(lineSeries2);

                // Both series receive the same points, so the two views show the same data.
                for (var i = 0; i < numberOfBins; i++)
                {
                    double x = (i * xValueDistance);
                    lineSeries1.Points.Add(new DataPoint(x, lrgbHistogram.Item1[i]));
                    lineSeries2.Points.Add(new DataPoint(x, lrgbHistogram.Item1[i]));
                }
            }
            else
            {
                // rgb
                var lineSeries1 = new LineSeries
                {
                    Color = OxyColors.Red,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                var lineSeries2 = new LineSeries
                {
                    Color = OxyColors.Green,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                var lineSeries3 = new LineSeries
                {
                    Color = OxyColors.Blue,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                histogramPlotModel.Series.Add(lineSeries1);
                histogramPlotModel.Series.Add(lineSeries2);
                histogramPlotModel.Series.Add(lineSeries3);

                var lineSeries4 = new LineSeries
                {
                    Color = OxyColors.Red,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                var lineSeries5 = new LineSeries
                {
                    Color = OxyColors.Green,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                var lineSeries6 = new LineSeries
                {
                    Color = OxyColors.Blue,
                    StrokeThickness = 1,
                    TextColor = oxyAxisColor,
                    BrokenLineColor = oxyAxisColor,
                };
                histogramExternalPreviewPlotModel.Series.Add(lineSeries4);
                histogramExternalPreviewPlotModel.Series.Add(lineSeries5);
                histogramExternalPreviewPlotModel.Series.Add(lineSeries6);

                for (var i = 0; i < numberOfBins; i++)
                {
                    double x = (i * xValueDistance);
                    lineSeries1.Points.Add(new DataPoint(x, lrgbHistogram.Item2[i]));
                    lineSeries2.Points.Add(new DataPoint(x, lrgbHistogram.Item3[i]));
                    lineSeries3.Points.Add(new DataPoint(x, lrgbHistogram.Item4[i]));

                    lineSeries4.Points.Add(new DataPoint(x, lrgbHistogram.Item2[i]));
                    lineSeries5.Points.Add(new DataPoint(x, lrgbHistogram.Item3[i]));
                    lineSeries6.Points.Add(new DataPoint(x, lrgbHistogram.Item4[i]));
                }
            }
            // Assigned only after every series is filled, so bound views never see a partly built
            // model.
            HistogramPlotModel = histogramPlotModel;
            HistogramPlotModelExternalPreview = histogramExternalPreviewPlotModel;
        }

        /// <summary>
        /// The last image handed to the renderer; it is kept so the controls can re-render it, and
        /// cleared by OnClearPreview.
        /// </summary>
        ImageEntity originalImage;
        /// <summary>
        /// One instance shared by every acquisition request and changed in place by the Gain,
        /// ExposureTimeMs and ShowActiveImageArea setters.
        /// </summary>
        AcquisitionOverrideSettingsEntity acquisitionOverrideSettingsEntity = new AcquisitionOverrideSettingsEntity();

        /// <summary>
        /// Queued on the current dispatcher; the command runs on the UI thread, so the work runs
        /// there after the current handler. Clip and stretch controls are restored from settings,
        /// while overlay flags, white balance and the exception state are kept.
        /// </summary>
        private void OnClearPreview()
        {
            // do on UI thread
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                LastImage = null;
                originalImage = null;
                HistogramPlotModel = null;
                HistogramPlotModelExternalPreview = null;
                PreviewImageStatistics = null;
                SetControlValues();
            }));
        }

        /// <summary>
        /// Takes ownership of the MagickImage and disposes it even if conversion throws, so callers
        /// must not use it afterwards. Freezing makes the bitmap immutable so WPF can share it
        /// across threads.
        /// </summary>
        private void SetImage(MagickImage magickImage)
        {
            // The field is cleared without change notification so the old bitmap can be collected
            // before the new one is made; the view still shows the old image until LastImage is
            // set.
            lastImage = null;
            GC.Collect();
            BitmapSource x;
            BitmapSource image;
            try
            {
                x = magickImage.ToBitmapSource();
            }
            finally
            {
                magickImage.Dispose();
                GC.Collect();
            }
            image = x;
            image.Freeze();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            LastImage = image;
        }

        /// <summary>
        /// The file filter is built as "label|*.ext|label|*.*" with the extension from settings,
        /// and the dialog starts in the user's Documents folder. A null or blank path means the
        /// dialog was cancelled.
        /// </summary>
        private async void OnLoadFitsImage()
        {
            var extension = settingsService.CurrentSettings.FitsFileExtensionToUse.ToString();
            var fileName = GetOpenFilePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal), extension, StringConstants.FitsFiles + "|*." + extension + "|" + StringConstants.AllFiles + "|*.*");
            if(!string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    var fitsFileModel = await fitsService.LoadFitsFile(fileName, false, -1);
                    await ShowNewImage(fitsFileModel);
                }
                catch (Exception ex)
                {
                    // Only load failures reach this box; render failures are handled inside
                    // ProcessAndShowImage.
                    Xceed.Wpf.Toolkit.MessageBox.Show($"{StringConstants.CouldNotlLoadFitsFile}{ex.Message}", StringConstants.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// A null image is ignored. While a render is running, the new image is dropped and
        /// originalImage keeps the previous one.
        /// </summary>
        private async Task ShowNewImage(ImageEntity newImage)
        {
            if (newImage != null && !PreviewUpdateInProgress)
            {
                originalImage = newImage;
                await ProcessAndShowImage();
            }
        }

        /// <summary>
        /// Re-renders the stored image with the current clip, stretch, overlay and white balance
        /// settings.
        /// </summary>
        private async void UpdateExistingImage()
        {
            if (originalImage != null && !PreviewUpdateInProgress)
            {
                await ProcessAndShowImage();
            }
        }

        /// <summary>
        /// Adds the inner exception's full ToString, which includes its stack trace and any deeper
        /// inner exceptions.
        /// </summary>
        private string GetExceptionMessage(Exception e)
        {
            var result = "Error: " + e.Message;
            if (e.InnerException != null)
            {
                result += "\nInnerException: " + e.InnerException.ToString();
            }
            return result;
        }

        /// <summary>
        /// Renders originalImage with the current controls and shows the result. Every exit path
        /// clears PreviewUpdateInProgress, so the commands always become executable again.
        /// </summary>
        private async Task ProcessAndShowImage()
        {
            try
            {
                // Repeated here because the RejectSaturatedPixelForHistogram setter calls this
                // method without the checks done in ShowNewImage and UpdateExistingImage.
                if (originalImage == null || PreviewUpdateInProgress)
                {
                    return;
                }
                PreviewUpdateInProgress = true;
                // Captured once so the worker thread uses a single settings object for the whole
                // render.
                var settings = settingsService.CurrentSettings;

                // With stretch off, all four stay null and are passed to the renderer as null.
                bool? isFixedClip = null;
                bool? isFixedStretch = null;
                double? clipParameter = null;
                double? stretchParameter = null;
                if (stretchPreviewImage)
                {
                    // With auto mode on, isFixed is false and the parameters are
                    // AutoBlackPointAdjustment and AutoStretchTarget. In fixed mode, isFixed is
                    // true and the parameters are FixedBlackPoint and FixedMidPoint.
                    isFixedClip = isFixedStretch = !IsAutoClipStretch;
                    clipParameter = IsAutoClipStretch ? AutoBlackPointAdjustment : FixedBlackPoint;
                    stretchParameter = IsAutoClipStretch ? AutoStretchTarget : FixedMidPoint;
                }
                // Set on the shared creator before the worker starts, because the creator is used
                // inside the task.
                outputImageCreator.WhitePoint = (stretchPreviewImage && !IsAutoClipStretch) ? FixedWhitePoint : 1;
                // The heavy image work runs on the thread pool. The lambda reads originalImage and
                // the overlay fields when it runs, not when it is created.
                var imageTuple = await Task.Run(() =>
                {
                    // The creator returns the bin counts through an out parameter; they are packed
                    // with the image in a tuple to leave the task.
                    var magickImage = outputImageCreator.CreateMagickImageWithOverlay(originalImage,
                    GetActiveImageMaskPoints(originalImage),
                    settings.PreviewImageOutputImageWidth,
                    settings.PreviewImageOutputImageHeight,
                    settings.ImageOrientationMirrorHorizontal,
                    settings.ImageOrientationMirrorVertical,
                    settings.ApplyCosmeticCorrection ? settings.CosmeticCorrectionHotSigmaThreshold : (double?)null,
                    settings.ApplyColorCosmeticCorrection ? settings.ColorCosmeticCorrectionFactor : (double?)null,
                    settings.ApplyColorSmoothing ? settings.ColorSmoothingFactor : (double?)null,
                    settings.CameraAutoWhiteBalanceEnable,
                    new List<double> { RedWhiteBalance, GreenWhiteBalance, BlueWhiteBalance },
                    showStarOverlay, showImageCenter, showTelescopeMarker, showZenith,
                    settings.StarLabelShowMarker,
                    null, // no adu detection rect
                    isFixedClip,
                    clipParameter,
                    isFixedStretch,
                    stretchParameter,
                    out var histogramLrgb);
                    return new Tuple<MagickImage, Tuple<int[], int[], int[], int[]>>(magickImage, histogramLrgb);
                });
                // After the await, execution resumes on the UI context, so the bound properties
                // are set on the UI thread. The histogram is built before the image is shown.
                await CreateHistogram(imageTuple.Item2, originalImage);
                SetImage(imageTuple.Item1);
                PreviewHasException = false;
                PreviewExceptionMessage = string.Empty;
                // Cleared only after the new image is set, so no second render can start in
                // between.
                PreviewUpdateInProgress = false;
                imageTuple = null;
            }

            catch (Exception ex)
            {
                // Catches failures from rendering, histogram building and SetImage alike, and
                // stores the message for display.
                PreviewHasException = true;
                PreviewExceptionMessage = GetExceptionMessage(ex);
                PreviewUpdateInProgress = false;
                // The exception is logged, the user is notified, and the preview carries on with
                // its previous state.
                exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
            }
        }

        /// <summary>
        /// Returns one green outline of the image's valid mask points when the option is on and the
        /// image has a mask; otherwise null, which is passed to the renderer.
        /// </summary>
        private List<Tuple<List<Point>, Color>> GetActiveImageMaskPoints(ImageEntity imageEntity)
        {
            if (showActiveImageArea)
            {
                if(imageEntity.HasImageMask)
                {
                    return new List<Tuple<List<Point>, Color>>
                        {
                        new Tuple<List<Point>, Color>(imageEntity.ImageMaskEntity.GetAllValidPoints(), Colors.Green) // checked above
                    };
                }
            }
            return null;
        }

        private List<Point> GetCirclePoints(Point centre, int radius, int imageWidth, int imageHeight, bool bold)
        {
            var result = new List<Point>();
            for (var angle = 0; angle < 360; angle++)
            {
                var rad = (angle * Math.PI / 180d);
                var x = (int)(centre.X + radius * Math.Cos(rad));
                var y = (int)(centre.Y + radius * Math.Sin(rad));
                if (x >= 1 && x < imageWidth - 1 && y >= 1 && y < imageHeight - 1)
                {
                    result.Add(new Point(x, y));
                    if (bold)
                    {
                        result.Add(new Point(x + 1, y));
                        result.Add(new Point(x, y + 1));
                        result.Add(new Point(x + 1, y + 1));
                    }
                }
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Builds a fresh creator from the current settings, with an empty text overlay list and
        /// JPG output at the configured quality.
        /// </summary>
        private void CreateOutputImageCreator()
        {
            // Create the output image creator
            outputImageCreator = new OutputImageCreator(eventAggregator, astroCalcService, settingsService, new List<TextOverlayEntity>(), settingsService.CurrentSettings.ProcessedImageDateTimeFormatString, 0, 0,
                ImageOutputFormat.Jpg, settingsService.CurrentSettings.ImageProcessingJpgOutputQuality, settingsService.CurrentSettings);
        }

        /// <summary>
        /// Replacing the creator makes later renders use the new settings. Nothing is re-rendered
        /// here, and the clip and stretch controls keep their current values.
        /// </summary>
        private void OnSettingsUpdated(SettingsEntity obj)
        {
            // recreate the output image creator
            CreateOutputImageCreator();
            // apply camera white balance setting (calculated levels or camera settings)
            if (!overrideWhiteBalance)
            {
                RedWhiteBalance = settingsService.CurrentSettings.WhiteBalanceRed;
                GreenWhiteBalance = settingsService.CurrentSettings.WhiteBalanceGreen;
                BlueWhiteBalance = settingsService.CurrentSettings.WhiteBalanceBlue;
            }
        }

        /// <summary>
        /// Loads the clip and stretch controls from settings. The fixed white point always resets
        /// to 1, and auto mode is chosen for every processing mode except FixedClipStretch.
        /// </summary>
        private void SetControlValues()
        {
            AutoBlackPointAdjustment = settingsService.CurrentSettings.ImageProcessingAutoClipSettingBlackPointAdjustment;
            AutoStretchTarget = settingsService.CurrentSettings.AutoStretchOutputImagesTargetDay;
            FixedBlackPoint = settingsService.CurrentSettings.ImageProcessingFixedClipSettingBlackPointAdjustment;
            FixedMidPoint = settingsService.CurrentSettings.ImageProcessingFixedClipSettingMidPointAdjustment;
            FixedWhitePoint = 1;
            IsAutoClipStretch = (settingsService.CurrentSettings.ImageProcessingMode != ImageProcessingMode.FixedClipStretch);
        }

        /// <summary>
        /// Close raises the window's closed callback, which sets externalPreviewWindow to null; the
        /// null-conditional call makes this a no-op when no window exists.
        /// </summary>
        private void OnCloseExternalPreview()
        {
            // OnExternalPreviewClosed will be called if external preview was shown
            HistogramPlotModelExternalPreview = null;
            externalPreviewWindow?.Close();
        }

        /// <summary>
        /// Passed to the window when it is created, so the reference and the external histogram are
        /// dropped however the window closes.
        /// </summary>
        private void OnExternalPreviewClosed()
        {
            HistogramPlotModelExternalPreview = null;
            externalPreviewWindow = null;
        }

        /// <summary>
        /// The window is created once and reused. When hidden, it is shown, given a minimum size
        /// and maximised, then the method returns. When already visible, it is restored from
        /// minimised and activated.
        /// </summary>
        private void OnLaunchExternalPreview()
        {
            if (externalPreviewWindow == null)
            {
                externalPreviewWindow = new ExternalPreviewView(this, OnExternalPreviewClosed);
            }
            if (!externalPreviewWindow.IsVisible)
            {
                externalPreviewWindow.Show();
                // limit minimum size
                externalPreviewWindow.MinHeight = 500;
                externalPreviewWindow.MinWidth = 700;
                externalPreviewWindow.InvalidateVisual();
                externalPreviewWindow.UpdateLayout();
                // maximize view
                externalPreviewWindow.MaximizeRestoreClick();
                return;
            }
            else
            {
                if (externalPreviewWindow.WindowState == WindowState.Minimized)
                {
                    externalPreviewWindow.WindowState = WindowState.Normal;
                }
                externalPreviewWindow.Activate();
            }

            // Setting Topmost on and then off brings the window to the front without leaving it
            // always on top.
            externalPreviewWindow.Topmost = true;
            externalPreviewWindow.Topmost = false;
            externalPreviewWindow.Focus();
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled; ShowDialog returns a
        /// nullable bool, hence the comparison with true.
        /// </summary>
        protected string GetOpenFilePath(string initialDirectory, string defaultExtension, string filter)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                InitialDirectory = initialDirectory,
                DefaultExt = defaultExtension,
                Filter = filter,
                CheckPathExists = true
            };

            // Display open file dialog
            if (dlg.ShowDialog() == true)
            {
                return dlg.FileName;
            }
            return null;
        }
    }
}
