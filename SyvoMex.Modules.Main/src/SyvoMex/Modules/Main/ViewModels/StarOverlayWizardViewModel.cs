/*
 * Lets the user take or load one sky image, pair catalog stars with points clicked on it, fit a
 * pixel-to-Alt/Az mapping, preview the star overlay it gives, and save the fitted values into the
 * settings. An image comes either from an ad-hoc acquisition, whose completion event is matched by
 * GUID, or from a FITS file, and UpdateImage renders it through the current OutputImageCreator on
 * a worker thread. Each star match is turned into Alt/Az for the image's observation time and
 * collected in MatchedStars. A successful fit writes its results into a shallow-cloned settings
 * object and re-renders with the overlay, and saving copies those values into the current
 * settings. IsBusy is the shared gate that most command predicates read, and imageAltAzMapper is
 * replaced with a fresh instance whenever the set of matches changes.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Common.Infrastructure.OutputImage;
using ImageMagick;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using Color = System.Windows.Media.Color;

namespace SyvoMex.Modules.Main.ViewModels
{
    /// <summary>
    /// Every setter goes through SetProperty so the view gets change notifications, and several
    /// setters also re-query command CanExecute because the command predicates read these values.
    /// </summary>
    public class StarOverlayWizardViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IAstroCalcService astroCalcService;
        public ICommand SaveParametersToSettingsCommand { get; private set; }
        private readonly ISettingsService settingsService;
        private readonly IFitsService fitsService;
        private int exposureTimeSeconds;
        private int gain;
        private bool isBusy;
        /// <summary>
        /// Becomes true once an image has been acquired or loaded, and is not reset anywhere here.
        /// CanMatchStar requires it.
        /// </summary>
        private bool imageAcquired = false;
        private ImageSource starOverlayImage;
        /// <summary>
        /// The image being mapped. It supplies the image dimensions for the optical-center
        /// defaults, the observation time, and the site latitude and longitude used in OnMatchStar.
        /// </summary>
        private ImageEntity? starOverlayImageEntity;
        /// <summary>
        /// The latest settings received through SettingsUpdatedEvent. They are used for plain
        /// re-renders, the catalog path and the FITS extension.
        /// </summary>
        private SettingsEntity settings;
        private bool acquisitionInProgress;
        /// <summary>
        /// Correlation id of this view's latest acquisition request. It stays Guid.Empty until the
        /// first request.
        /// </summary>
        private Guid imageAcquisitionGuid = Guid.Empty;
        /// <summary>
        /// Rebuilt on every settings update and after every successful fit with the temporary
        /// settings. Each UpdateImage call uses whichever creator was built last, whatever settings
        /// object is passed to it.
        /// </summary>
        private OutputImageCreator? outputImageCreator;
        /// <summary>
        /// Holds at most one entry per name, because every add first removes any entry with the
        /// same name.
        /// </summary>
        private ObservableCollection<MatchStarEntity> matchedStars = [];
        private ObservableCollection<StarEntity> starList;
        private StarEntity selectedStar;
        /// <summary>
        /// Null disables filtering. Otherwise catalog stars with a magnitude above this value are
        /// skipped when the catalog is loaded.
        /// </summary>
        private double? starListMagnitudeLimit;
        public ICommand AcquireImageCommand { get; private set; }
        public ICommand StopAcquireImageCommand { get; private set; }
        public ICommand MatchStarCommand { get; private set; }
        public ICommand ReloadStarsCommand { get; private set; }
        public ICommand DeleteSelectedMatchedStarsCommand { get; private set; }
        public ICommand LoadFitsImageCommand { get; private set; }
        public ICommand CalculateParametersAndPreviewOverlayCommand { get; private set; }
        public ICommand LoadMatchesFromSettingsCommand { get; private set; }
        /// <summary>
        /// Holds "x,y" image pixel coordinates, which OnMatchStar splits on the comma and parses as
        /// integers.
        /// </summary>
        private string? selectedPoint;
        private int opticalCenterX;
        private int opticalCenterY;
        private int opticalCircleRadius;
        /// <summary>
        /// Null until the first match, load or calculation. Edits to the matches replace it with a
        /// new, unfitted instance, so a save has to follow a fresh preview.
        /// </summary>
        private ImageAltAzMapper imageAltAzMapper;
        /// <summary>
        /// Only the change of this value matters, not the value itself. Toggling it raises
        /// PropertyChanged each time the matches change.
        /// </summary>
        private bool updateCanvasItemsFlag = false;
        public ICommand ClearStarOverlayCommand { get; private set; }
        /// <summary>
        /// Raises CanExecute for both acquire commands because their predicates read this value.
        /// </summary>
        public bool AcquisitionInProgress
        {
            get { return acquisitionInProgress; }
            set
            {
                SetProperty(ref acquisitionInProgress, value);
                (AcquireImageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (StopAcquireImageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool UpdateCanvasItemsFlag
        {
            get { return updateCanvasItemsFlag; }
            set { SetProperty(ref updateCanvasItemsFlag, value); }
        }

        public int ExposureTimeSeconds
        {
            get { return exposureTimeSeconds; }
            set { SetProperty(ref exposureTimeSeconds, value); }
        }

        public int Gain
        {
            get { return gain; }
            set { SetProperty(ref gain, value); }
        }

        public double? StarListMagnitudeLimit
        {
            get { return starListMagnitudeLimit; }
            set { SetProperty(ref starListMagnitudeLimit, value); }
        }

        /// <summary>
        /// Assigning null hides the current image. The commands are refreshed here because
        /// CanMatchStar reads imageAcquired, which is set just before this property is assigned
        /// after a load.
        /// </summary>
        public ImageSource StarOverlayImage
        {
            get { return starOverlayImage; }
            set
            {
                SetProperty(ref starOverlayImage, value);
                (MatchStarCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (DeleteSelectedMatchedStarsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (CalculateParametersAndPreviewOverlayCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Refreshes the enabled state of the commands listed, since most of their predicates read
        /// IsBusy.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
                (AcquireImageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (StopAcquireImageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (MatchStarCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (DeleteSelectedMatchedStarsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (LoadFitsImageCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (CalculateParametersAndPreviewOverlayCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (LoadMatchesFromSettingsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (ClearStarOverlayCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (this.SaveParametersToSettingsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<StarEntity> StarList
        {
            get { return starList; }
            set { SetProperty(ref starList, value); }
        }



        public StarEntity SelectedStar
        {
            get { return selectedStar; }
            set
            {
                SetProperty(ref selectedStar, value);
                (MatchStarCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<MatchStarEntity> MatchedStars
        {
            get { return matchedStars; }
            set { SetProperty(ref matchedStars, value); }
        }

        /// <summary>
        /// Feeds CanMatchStar, so changing it re-evaluates MatchStarCommand.
        /// </summary>
        public string? SelectedPoint
        {
            get { return selectedPoint; }
            set
            {
                SetProperty(ref selectedPoint, value);
                (MatchStarCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        public int OpticalCenterX
        {
            get { return opticalCenterX; }
            set { SetProperty(ref opticalCenterX, value); }
        }

        public int OpticalCenterY
        {
            get { return opticalCenterY; }
            set { SetProperty(ref opticalCenterY, value); }
        }

        public int OpticalCircleRadius
        {
            get { return opticalCircleRadius; }
            set { SetProperty(ref opticalCircleRadius, value); }
        }

        /// <summary>
        /// Holds the fitted values from the last successful calculation. OnSaveParametersToSettings
        /// copies them from here.
        /// </summary>
        private SettingsEntity? tempSettingsEntity;
        /// <summary>
        /// The magnitude limit that the current StarList was built with. The calculation compares
        /// it with StarListMagnitudeLimit to detect a change.
        /// </summary>
        private double? lastLoadedMagnitudeLimit;

        /// <summary>
        /// The order matters. OnSettingsUpdated must run before LoadStarCatalog because the catalog
        /// path comes from this.settings, and the 2.5 limit is set before the first load so the
        /// initial list is already filtered. The commands are created last, so property setters
        /// that run earlier see null commands and the ?. calls skip them.
        /// </summary>
        public StarOverlayWizardViewModel(IEventAggregator eventAggregator, IAstroCalcService astroCalcService, ISettingsService settingsService,
            IFitsService fitsService)
        {
            this.eventAggregator = eventAggregator;
            this.astroCalcService = astroCalcService;
            this.settingsService = settingsService;
            this.fitsService = fitsService;

            // Any status other than Idle counts as an acquisition in progress. The handler runs on
            // the UI thread because it updates bound state.
            this.eventAggregator.GetEvent<AcquisitionStatusChangedEvent>().Subscribe(n =>
            {
                AcquisitionInProgress = (n.Item1 != AcquisitionStatus.Idle);
            }, ThreadOption.UIThread);

            this.eventAggregator.GetEvent<AcquireAdHocImagesCompletedEvent>().Subscribe(OnAcquireImageCompleted, ThreadOption.UIThread);
            eventAggregator!.GetEvent<SettingsUpdatedEvent>().Subscribe(OnSettingsUpdated, ThreadOption.UIThread);
            // Seeds this.settings and the output image creator straight away instead of waiting
            // for the first update event.
            OnSettingsUpdated(this.settingsService.CurrentSettings);

            ExposureTimeSeconds = 15;
            Gain = 0;
            this.StarListMagnitudeLimit = 2.5;
            LoadStarCatalog();

            AcquireImageCommand = new DelegateCommand(OnAcquireImages, () => !AcquisitionInProgress && !IsBusy);
            StopAcquireImageCommand = new DelegateCommand(OnStopAcquireImages, () => AcquisitionInProgress);
            ReloadStarsCommand = new DelegateCommand(OnReloadStars, () => !IsBusy);
            MatchStarCommand = new DelegateCommand(OnMatchStar, CanMatchStar);
            DeleteSelectedMatchedStarsCommand = new DelegateCommand(OnDeleteSelectedMatchedStars, () => !IsBusy);
            SaveParametersToSettingsCommand = new DelegateCommand(OnSaveParametersToSettings, () => !IsBusy);

            LoadFitsImageCommand = new DelegateCommand(OnLoadFitsImage, () => !IsBusy);
            CalculateParametersAndPreviewOverlayCommand = new DelegateCommand(OnCalculateOverlayParametersAndPreviewOverlay, () => !IsBusy);
            LoadMatchesFromSettingsCommand = new DelegateCommand(OnLoadMatchesFromSettings, () => !IsBusy);
            ClearStarOverlayCommand = new DelegateCommand(OnClearStarOverlay, () => !IsBusy);
        }

        /// <summary>
        /// Requires no work in progress, an image, a selected star and a non-blank clicked point.
        /// Any one of them missing disables matching.
        /// </summary>
        private bool CanMatchStar()
        {
            if (!IsBusy && imageAcquired && selectedStar != null)
                return !String.IsNullOrWhiteSpace(SelectedPoint);
            return false;
        }

        /// <summary>
        /// Re-renders without the overlay using this.settings. That also resets the optical center
        /// and radius to the saved values or their image-size defaults. IsBusy is cleared after the
        /// catch, so an error does not leave the view locked.
        /// </summary>
        private async void OnClearStarOverlay()
        {
            this.IsBusy = true;
            try
            {
                await UpdateImage(false, this.settings);
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Error while updating image: " + ex.Message, "Error");
            }
            this.IsBusy = false;
        }

        /// <summary>
        /// Builds a separate mapper from the saved mapping points and radius, and turns each point
        /// into a match named from its Alt/Az values. For example, Alt 45 and Az 120 give the name
        /// "Alt/Az 45/120".
        /// </summary>
        private void OnLoadMatchesFromSettings()
        {
            var imageAltAzMapper = new ImageAltAzMapper();
            imageAltAzMapper.SetMappingData(this.settingsService.CurrentSettings.ImageAltAzMappingPoints, this.settingsService.CurrentSettings.ImageOpticalCircleRadius);
            if (!imageAltAzMapper.IsInvalid)
            {
                foreach (var p in imageAltAzMapper.AltAzMappingPointsList)
                {
                    var newMatch = new MatchStarEntity(
                            p.Alt,
                            p.Az,
                            $"Alt/Az {p.Alt}/{p.Az}",
                            new Point(p.X, p.Y));
                    // When no entry has this name, Remove receives null and returns false, leaving
                    // the collection unchanged.
                    var foundItem = matchedStars.FirstOrDefault(x => x.Name == newMatch.Name);
                    MatchedStars.Remove(foundItem!); //Remove from observable collection first
                    MatchedStars.Add(newMatch);
                }

                UpdateCanvasItemsFlag = !UpdateCanvasItemsFlag;
                // The local mapper above is separate from the field. The field is replaced so that
                // an earlier fit cannot be saved against the changed matches.
                this.imageAltAzMapper = new ImageAltAzMapper();
            }
            else
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Could not load mapping points from current config. Error: " + imageAltAzMapper.IsInvalidString, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Does nothing when no image is shown. Otherwise it reloads the catalog if the limit
        /// changed, fits the mapping, and on success previews the overlay with temporary settings.
        /// </summary>
        private async void OnCalculateOverlayParametersAndPreviewOverlay()
        {
            try
            {
                if (StarOverlayImage != null)
                {
                    this.IsBusy = true;

                    // Keeps the limit that goes into the temporary settings consistent with the
                    // star list actually loaded.
                    if (this.starListMagnitudeLimit != this.lastLoadedMagnitudeLimit)
                    {
                        this.OnReloadStars(); //Trigger reload when limit changed
                    }

                    this.imageAltAzMapper = new ImageAltAzMapper();
                    // More than 3 matches means at least 4 are needed. With 3 matches, or a zero
                    // center coordinate or radius, the error below is shown instead.
                    if (this.matchedStars.Count > 3 && OpticalCircleRadius > 0 && this.opticalCenterX > 0 && this.opticalCenterY > 0)
                    {
                        var inputPoints = this.ConvertMatchedStarsToInputPoints();
                        // Both out results are assigned inside the worker lambda and read only
                        // after the await.
                        Point fittedZenithPoint = new Point(0.0, 0.0);
                        string altAzMappingPointsString = string.Empty;
                        // The fit runs 100000 iterations, so it runs off the UI thread.
                        var success = await Task.Run(() =>
                            this.imageAltAzMapper.CreateAltAzMapping(
                                new Point(this.opticalCenterX, this.opticalCenterY),
                                this.OpticalCircleRadius,
                                inputPoints,
                                iterationCount: 100000,
                                out fittedZenithPoint,
                                out altAzMappingPointsString)
                        );
                        if (success)
                        {
                            // The clone keeps the current settings untouched until the user saves
                            // explicitly.
                            this.tempSettingsEntity = this.settings.GetShallowClone();
                            this.tempSettingsEntity.ImageAltAzMappingPoints = altAzMappingPointsString;
                            // The fitted zenith point is rounded to whole pixels. For example,
                            // 960.6 and 539.4 give 961 and 539.
                            this.tempSettingsEntity.ImageAltAzMappingCenterPointX = (int)Math.Round(fittedZenithPoint.X);
                            this.tempSettingsEntity.ImageAltAzMappingCenterPointY = (int)Math.Round(fittedZenithPoint.Y);
                            this.tempSettingsEntity.ImageOpticalCenterX = this.OpticalCenterX;
                            this.tempSettingsEntity.ImageOpticalCenterY = this.OpticalCenterY;
                            this.tempSettingsEntity.ImageOpticalCircleRadius = this.OpticalCircleRadius;
                            this.tempSettingsEntity.LimitingApparentMagnitude = this.StarListMagnitudeLimit!.Value;
                            this.tempSettingsEntity.UseProStarOverlay = true;
                            // A creator built from the temporary settings makes the overlay render
                            // with the newly fitted mapping.
                            this.outputImageCreator = new OutputImageCreator(this.eventAggregator, this.astroCalcService, this.settingsService, null, null, 0, 0, ImageOutputFormat.Png, 90, this.tempSettingsEntity);
                            await this.UpdateImage(addStarOverlay: true, this.tempSettingsEntity);
                        }
                        else
                        {
                            Xceed.Wpf.Toolkit.MessageBox.Show("Could not calculate mapping points. Error: " + imageAltAzMapper.IsInvalidString, "Error");
                            this.IsBusy = false;
                        }
                    }
                    else
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show("Insufficient Match Points. Need at least 4 Point Matches to fit spherical coordinates.", "Error");
                        this.IsBusy = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Error: " + ex.Message, "Error");
                this.IsBusy = false;
            }
            // Reached on every path, including after handled errors.
            this.IsBusy = false;
        }



        /// <summary>
        /// There are three outcomes: no preview yet, a preview the mapper reports as invalid, or
        /// user confirmation followed by the copy. The copied values are the ones stored in
        /// tempSettingsEntity by the last successful calculation.
        /// </summary>
        private async void OnSaveParametersToSettings()
        {
            if (this.imageAltAzMapper == null)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Please preview mapping points first.");
            }
            else if (this.imageAltAzMapper.IsInvalid)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Parameters are not valid: " + this.imageAltAzMapper.IsInvalidString + "\rPlease adjust/fix mapping points.", "Error saving mapping points", MessageBoxButton.OK);
            }
            else if (Xceed.Wpf.Toolkit.MessageBox.Show("Overwrite current mapping points with preview?", "Overwrite settings", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // The fitted fields are written into the CurrentSettings object itself and then
                // persisted.
                var saveSettings = this.settingsService.CurrentSettings;
                saveSettings.ImageAltAzMappingPoints = this.tempSettingsEntity!.ImageAltAzMappingPoints;
                saveSettings.ImageAltAzMappingCenterPointX = this.tempSettingsEntity.ImageAltAzMappingCenterPointX;
                saveSettings.ImageAltAzMappingCenterPointY = this.tempSettingsEntity.ImageAltAzMappingCenterPointY;
                saveSettings.ImageOpticalCenterX = this.tempSettingsEntity.ImageOpticalCenterX;
                saveSettings.ImageOpticalCenterY = this.tempSettingsEntity.ImageOpticalCenterY;
                saveSettings.ImageOpticalCircleRadius = this.tempSettingsEntity.ImageOpticalCircleRadius;
                saveSettings.LimitingApparentMagnitude = this.tempSettingsEntity.LimitingApparentMagnitude;
                saveSettings.UseProStarOverlay = this.tempSettingsEntity.UseProStarOverlay;
                await this.settingsService.SaveSettingsAsync(saveSettings, true);
            }
        }

        /// <summary>
        /// Each tuple is (x, y, altitude, azimuth). The casts truncate pixel coordinates, so 120.7
        /// becomes 120.
        /// </summary>
        private List<Tuple<int, int, double, double>> ConvertMatchedStarsToInputPoints()
        {
            List<Tuple<int, int, double, double>> points = new List<Tuple<int, int, double, double>>();
            foreach (var ms in this.MatchedStars)
            {
                points.Add(new Tuple<int, int, double, double>((int)ms.ImageLocation.X, (int)ms.ImageLocation.Y, ms.Altitude, ms.Azimuth));
            }
            return points;
        }

        /// <summary>
        /// Parses the clicked point, moves the star's RA/Dec to the image's observation time,
        /// converts it to Alt/Az for the image's site, and replaces any earlier match for the same
        /// star. For example, the point "512,384" becomes Point(512, 384).
        /// </summary>
        private void OnMatchStar()
        {
            if (!String.IsNullOrWhiteSpace(selectedPoint) && SelectedStar is not null)
            {
                var p = selectedPoint.Split(',');
                Point imageLocation = new Point(Convert.ToInt32(p[0]), Convert.ToInt32(p[1]));
                // Observation time comes from the image entity, so the mapping is only valid for
                // the sky at the moment this image was taken.
                var observationUtc = this.starOverlayImageEntity!.TryGetObservationUtcDateTime();
                Tuple<double, double> altAz = astroCalcService.CalculateAltAzFromRaDec(selectedStar.GetRaForDate(observationUtc), selectedStar.GetDecForDate(observationUtc), this.starOverlayImageEntity.SiteLatitude, this.starOverlayImageEntity.SiteLongitude, observationUtc);

                //Remove entry for same star first
                var foundItem = matchedStars.FirstOrDefault(x => x.Name == selectedStar.DisplayName);
                // Removing first keeps one match per star, so picking the same star again moves
                // its point instead of adding a duplicate.
                MatchedStars.Remove(foundItem!); //Remove from observable collection first

                //Add new one
                var newMatch = new MatchStarEntity(
                    altAz.Item1,
                    altAz.Item2,
                    selectedStar.DisplayName,
                    imageLocation);
                MatchedStars.Add(newMatch);
                UpdateCanvasItemsFlag = !UpdateCanvasItemsFlag;
                // Any earlier fit no longer matches the points, so the mapper is replaced.
                this.imageAltAzMapper = new ImageAltAzMapper();
            }
        }

        private void OnReloadStars()
        {
            this.LoadStarCatalog();
        }

        private void OnSettingsUpdated(SettingsEntity settings)
        {
            this.settings = settings;
            // The creator is rebuilt so that later renders use the new settings.
            this.outputImageCreator = new OutputImageCreator(this.eventAggregator, this.astroCalcService, this.settingsService, null, null, 0, 0, ImageOutputFormat.Png, 90, this.settings);
        }

        /// <summary>
        /// Selected entries are collected first and removed in a second pass, because removing from
        /// a collection while enumerating it throws.
        /// </summary>
        private void OnDeleteSelectedMatchedStars()
        {
            bool anyDeleted = false;
            var toDelete = new List<MatchStarEntity>();
            foreach (var p in MatchedStars)
            {
                if (p.IsSelected)
                {
                    toDelete.Add(p);
                }
            }

            foreach (var p in toDelete)
            {
                MatchedStars.Remove(p);
                anyDeleted = true;
            }


            // The mapper is replaced and the canvas signalled only when at least one match was
            // actually removed.
            if (anyDeleted)
            {
                this.imageAltAzMapper = new ImageAltAzMapper();
                UpdateCanvasItemsFlag = !UpdateCanvasItemsFlag;
            }
        }

        private void OnAcquireImages()
        {
            // Clearing the image also re-queries the match-dependent commands through the
            // StarOverlayImage setter.
            StarOverlayImage = null; //Hide as soon as new capture is triggered
            IsBusy = true;
            // The new GUID lets OnAcquireImageCompleted ignore completions for requests from other
            // views.
            imageAcquisitionGuid = Guid.NewGuid(); //Request GUID for eventhandler
            this.eventAggregator.GetEvent<AcquireAdHocImagesEvent>().Publish(new Tuple<Guid, int, int, int>(imageAcquisitionGuid, 1, exposureTimeSeconds, gain));
        }

        private void OnStopAcquireImages()
        {
            this.eventAggregator.GetEvent<AcquireAdHocImagesCancellationEvent>().Publish(true);
        }

        /// <summary>
        /// Sets the isBusy field directly, so no change notification or CanExecute refresh happens
        /// until IsBusy is assigned at the end.
        /// </summary>
        private async void OnAcquireImageCompleted(Tuple<Guid, bool, List<ImageEntity>, string> imageAcquisitionResult)
        {
            if (imageAcquisitionResult.Item1 != imageAcquisitionGuid)
                return; //the answer to another view's ad-hoc capture
            this.isBusy = true;

            try
            {
                // Needs the success flag and at least one image. Only the first image is used.
                if (imageAcquisitionResult.Item1 == imageAcquisitionGuid && imageAcquisitionResult.Item2 && imageAcquisitionResult.Item3.Count > 0)
                {
                    this.starOverlayImageEntity = imageAcquisitionResult.Item3[0];
                    this.imageAcquired = true;
                    await this.UpdateImage(false, this.settings);
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Error while updating image: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            this.IsBusy = false;
        }

        /// <summary>
        /// Does nothing when no image is loaded. Non-positive optical values fall back to
        /// image-based defaults: a 1920x1080 image with zeros in the settings gives center (960,
        /// 540) and radius 540.
        /// </summary>
        private async Task UpdateImage(bool addStarOverlay, SettingsEntity settingsToUse)
        {
            if (this.starOverlayImageEntity != null)
            {
                this.OpticalCenterX = settingsToUse.ImageOpticalCenterX > 0 ? settingsToUse.ImageOpticalCenterX : this.starOverlayImageEntity.ImageWidth / 2;
                this.OpticalCenterY = settingsToUse.ImageOpticalCenterY > 0 ? settingsToUse.ImageOpticalCenterY : this.starOverlayImageEntity.ImageHeight / 2;
                this.OpticalCircleRadius = settingsToUse.ImageOpticalCircleRadius > 0 ? settingsToUse.ImageOpticalCircleRadius : this.starOverlayImageEntity.ImageHeight / 2;
                // Rendering runs on a worker thread. The conversion below runs after the await,
                // back on the calling context.
                var magickImage = await Task.Run(() => this.outputImageCreator!.CreateMagickImageWithOverlay(
                    this.starOverlayImageEntity,
                    null,
                    0,
                    0, false, false, null,
                    out _,
                    false,
                    out _,
                    out _,
                    addStarOverlay,
                    false,
                    null,
                    settingsToUse.ApplyCosmeticCorrection ? settingsToUse.CosmeticCorrectionHotSigmaThreshold : null,
                    settingsToUse.ApplyColorCosmeticCorrection ? settingsToUse.ColorCosmeticCorrectionFactor : null,
                    settingsToUse.ApplyColorSmoothing ? settingsToUse.ColorSmoothingFactor : null,
                    settingsToUse.CameraAutoWhiteBalanceEnable,
                    wbList: [settingsToUse.WhiteBalanceRed, settingsToUse.WhiteBalanceGreen, settingsToUse.WhiteBalanceBlue],
                    addTelescopeMarker: false,
                    addZenithMarker: true,
                    true,
                    null,
                    null,
                    null,
                    null,
                    out _));
                var bitmap = magickImage.ToBitmapSource();
                // Freezing makes the bitmap immutable before it is bound. The Magick image is
                // disposed only after conversion, because the bitmap is built from it.
                bitmap.Freeze();
                magickImage.Dispose();
                this.StarOverlayImage = bitmap;
            }
        }

        /// <summary>
        /// Reads a comma-separated catalog with columns 0 fallback name, 1 name, 2 RA, 3 Dec, 4 and
        /// 5 proper motions, and 6 magnitude. It filters by the magnitude limit and publishes the
        /// list sorted by name. With limit 2.5, a star of magnitude 3.1 is skipped and one of 1.2
        /// is kept.
        /// </summary>
        private void LoadStarCatalog()
        {
            try
            {
                string settingsFile = this.settings.StarCatalogFileName;
                // A blank configured file name falls back to the default catalog next to the
                // application.
                string fileToUse = !String.IsNullOrWhiteSpace(settingsFile) ? settingsFile :
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GlobalConstants.DefaultStarCatalogFileName); //Fallback

                using (var sr = new StreamReader(fileToUse))
                {
                    var starList = new ObservableCollection<StarEntity>();

                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine()!.Split(',');
                        var magnitude = Convert.ToDouble(line[6]);
                        if (this.starListMagnitudeLimit.HasValue && magnitude > this.starListMagnitudeLimit)
                        {
                            continue;
                        }
                        // Shows the name column, or the fallback column when it is blank, with RA
                        // and Dec appended so that stars sharing a name stay distinct.
                        string starName = String.IsNullOrWhiteSpace(line[1]) ? line[0] : line[1];
                        starName += $" (RA: {Convert.ToDouble(line[2])} / Dec: {Convert.ToDouble(line[3])})";
                        starList.Add(new StarEntity(
                            starName,
                            line[1],
                            Convert.ToDouble(line[6]),
                            Convert.ToDouble(line[2]),
                            Convert.ToDouble(line[3]),
                            Convert.ToDouble(line[4]), //Ra proper motion mas/year
                            Convert.ToDouble(line[5]), //Dec proper motion mas/year
                            new DateTime(2000, 1, 1) //Catalog epoch date
                            ));
                    }

                    // lastLoadedMagnitudeLimit is updated only after a complete read. On an
                    // exception, the previous list and limit remain and a message is shown.
                    this.StarList = new ObservableCollection<StarEntity>(starList.OrderBy(x => x.Name));
                    this.lastLoadedMagnitudeLimit = this.starListMagnitudeLimit;
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Could not load star catalog: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled.
        /// </summary>
        protected string? GetOpenFilePath(string initialDirectory, string defaultExtension, string filter)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = initialDirectory;
            openFileDialog.DefaultExt = defaultExtension;
            openFileDialog.Filter = filter;
            openFileDialog.CheckPathExists = true;
            if (openFileDialog.ShowDialog() == true)
            {
                return openFileDialog.FileName;
            }
            return null;
        }

        /// <summary>
        /// Builds a filter from the configured extension, so "fits" gives "Fits File
        /// (*.fits)|*.fits". Cancelling the dialog leaves the current image in place.
        /// </summary>
        private async void OnLoadFitsImage()
        {
            this.IsBusy = true;

            try
            {
                string fitsFileExtension = settings.FitsFileExtensionToUse.ToString();
                string filter = "Fits File (*." + fitsFileExtension + ")|*." + fitsFileExtension;
                string initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string? file = GetOpenFilePath(initialDirectory, fitsFileExtension, filter);
                if (!String.IsNullOrWhiteSpace(file))
                {
                    ImageEntity imageEntity = await this.fitsService.LoadFitsFile(file, false, -1);
                    this.starOverlayImageEntity = imageEntity;
                    this.imageAcquired = true;
                    // Like an acquisition, a loaded file enables matching and is shown without the
                    // overlay.
                    await this.UpdateImage(false, this.settings);
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show("Error while loading FITs file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            this.IsBusy = false;
        }
    }
}
