/*
 * Backs a WPF utilities screen with two jobs: batch-fixing image files in a chosen folder through
 * the FITS service, and turning a folder of images into either a video or a star-trail image
 * through the image-processing service. The folder pickers fill the folder-name properties and the
 * bindable properties collect options; each command handler reads them when it runs. Both
 * long-running handlers set IsBusy before awaiting a service and clear it afterwards. Any
 * exception goes to the exception-handling service, so the view model stays usable after a failed
 * run. License state is copied from the settings service once, in the constructor.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Mvvm;

namespace SyvoMex.Modules.Main.ViewModels
{
  public class UtilitiesViewModel : BindableBase
  {
    private readonly ISettingsService settingsService;

    private readonly IFitsService fitsService;
    private readonly IImageProcessingService imageProcessingService;
    private readonly IExceptionHandlingService exceptionHandlingService;
    private readonly IAstroCalcService astroCalcService;
    private readonly StarOverlayWizard starOverlayWizard;
    private string movieProcessFolderName;
    private string batchFixFolderName;
    /// <summary>
    /// Default quality passed to star-trail creation; it is not passed to video creation, which
    /// uses VideoQuality instead.
    /// </summary>
    private int jpgQuality = 90;
    private bool isBusy;
    private bool includeSubFolders;
    private bool deleteOriginalOculusFiles;
    private string movieName;
    private string conversionFileNamePrefix;
    private ImageOutputFormat imageInputFormat;
    private ImageOutputFormat imageOutputFormat;
    private VideoOutputFormat videoOutputFormat;
    /// <summary>
    /// Null means no width is requested: the even-width check in OnCreateMovie is skipped and null
    /// is passed on to the video service.
    /// </summary>
    private int? videoOutputWidth;
    private int videoFramesPerSecond;
    private int videoQuality;
    private string codecName;
    private string codecFormat;
    private bool createMovie;
    private bool createStartrails;
    /// <summary>
    /// Together with toDateTime this bounds which images are used; a null bound is widened to
    /// DateTime.MinValue or DateTime.MaxValue in OnCreateOutput, so leaving both empty takes every
    /// image.
    /// </summary>
    private DateTime? fromDateTime;
    private DateTime? toDateTime;
    private bool hasValidLicense;
    private bool isEvaluation;

    /// <summary>
    /// Defaults are assigned through the properties, so any view already bound sees change
    /// notifications. The prefix is written to its backing field directly and raises none.
    /// </summary>
    public UtilitiesViewModel(ISettingsService settingsService, IFitsService fitsService, IImageProcessingService imageProcessingService, IExceptionHandlingService exceptionHandlingService, IAstroCalcService astroCalcService)
    {
      this.settingsService = settingsService;
      this.fitsService = fitsService;
      this.imageProcessingService = imageProcessingService;
      this.exceptionHandlingService = exceptionHandlingService;
      this.astroCalcService = astroCalcService;

      this.starOverlayWizard = new StarOverlayWizard();

      // Every CanExecute returns true, so the buttons never disable themselves; the view has to
      // rely on IsBusy to block repeated runs.
      this.BatchFixOculusImagesCommand = new DelegateCommand(this.OnBatchFixOculusImages, () => true);
      this.SelectMovieProcessFolderCommand = new DelegateCommand(this.OnSelectMovieDirectory, () => true);
      this.SelectBatchFixFolderCommand = new DelegateCommand(this.OnSelectBatchFixDirectory, () => true);
      this.CreateOutputCommand = new DelegateCommand(this.OnCreateOutput, () => true);

      this.VideoFramesPerSecond = 5;
      this.ImageInputFormat = ImageOutputFormat.Jpg;
      this.ImageOutputFormat = ImageOutputFormat.Jpg;
      this.VideoOutputFormat = VideoOutputFormat.Mp4;
      this.VideoQuality = 23;

      this.conversionFileNamePrefix = ResourceStore.LookupString(48932);
      // Starting with CreateMovie on makes OnCreateOutput take the video path unless the user
      // clears it.
      this.CreateMovie = true;

      // A one-time snapshot: later license changes in the settings service are not reflected here
      // until a new view model is built.
      this.HasValidLicense = this.settingsService.HasValidLicense;
      this.IsEvaluation = this.settingsService.IsEvaluation;
    }

    public ICommand BatchFixOculusImagesCommand { get; private set; }

    public ICommand SelectMovieProcessFolderCommand { get; private set; }

    public ICommand SelectBatchFixFolderCommand { get; private set; }

    public ICommand CreateOutputCommand { get; private set; }

    public bool CreateMovie
    {
      get
      {
        return this.createMovie;
      }
      set
      {
        // BindableBase.SetProperty stores the value and raises PropertyChanged only when the value
        // actually differs, using the looked-up name as the property name; every setter below
        // follows the same pattern.
        this.SetProperty(ref this.createMovie, value, ResourceStore.LookupString(48958));
      }
    }

    public bool CreateStartrails
    {
      get
      {
        return this.createStartrails;
      }
      set
      {
        this.SetProperty(ref this.createStartrails, value, ResourceStore.LookupString(48906));
      }
    }

    public bool HasValidLicense
    {
      get
      {
        return this.hasValidLicense;
      }
      set
      {
        this.SetProperty(ref this.hasValidLicense, value, ResourceStore.LookupString(48923));
      }
    }

    public bool IsEvaluation
    {
      get
      {
        return this.isEvaluation;
      }
      set
      {
        this.SetProperty(ref this.isEvaluation, value, ResourceStore.LookupString(49003));
      }
    }

    public string MovieProcessFolderName
    {
      get
      {
        return this.movieProcessFolderName;
      }
      set
      {
        this.SetProperty(ref this.movieProcessFolderName, value, ResourceStore.LookupString(49016));
      }
    }

    public string ConversionFileNamePrefix
    {
      get
      {
        return this.conversionFileNamePrefix;
      }
      set
      {
        this.SetProperty(ref this.conversionFileNamePrefix, value, ResourceStore.LookupString(48975));
      }
    }

    public string BatchFixFolderName
    {
      get
      {
        return this.batchFixFolderName;
      }
      set
      {
        this.SetProperty(ref this.batchFixFolderName, value, ResourceStore.LookupString(48808));
      }
    }

    public bool IsBusy
    {
      get
      {
        return this.isBusy;
      }
      set
      {
        this.SetProperty(ref this.isBusy, value, ResourceStore.LookupString(48827));
      }
    }

    public bool IncludeSubFolders
    {
      get
      {
        return this.includeSubFolders;
      }
      set
      {
        this.SetProperty(ref this.includeSubFolders, value, ResourceStore.LookupString(48818));
      }
    }

    public bool DeleteOriginalOculusFiles
    {
      get
      {
        return this.deleteOriginalOculusFiles;
      }
      set
      {
        this.SetProperty(ref this.deleteOriginalOculusFiles, value, ResourceStore.LookupString(48772));
      }
    }

    public string MovieName
    {
      get
      {
        return this.movieName;
      }
      set
      {
        this.SetProperty(ref this.movieName, value, ResourceStore.LookupString(48878));
      }
    }

    public ImageOutputFormat ImageInputFormat
    {
      get
      {
        return this.imageInputFormat;
      }
      set
      {
        this.SetProperty(ref this.imageInputFormat, value, ResourceStore.LookupString(48888));
      }
    }

    public ImageOutputFormat ImageOutputFormat
    {
      get
      {
        return this.imageOutputFormat;
      }
      set
      {
        this.SetProperty(ref this.imageOutputFormat, value, ResourceStore.LookupString(48841));
      }
    }

    public VideoOutputFormat VideoOutputFormat
    {
      get
      {
        return this.videoOutputFormat;
      }
      set
      {
        this.SetProperty(ref this.videoOutputFormat, value, ResourceStore.LookupString(48859));
      }
    }

    public int? VideoOutputWidth
    {
      get
      {
        return this.videoOutputWidth;
      }
      set
      {
        this.SetProperty(ref this.videoOutputWidth, value, ResourceStore.LookupString(48685));
      }
    }

    public int VideoFramesPerSecond
    {
      get
      {
        return this.videoFramesPerSecond;
      }
      set
      {
        this.SetProperty(ref this.videoFramesPerSecond, value, ResourceStore.LookupString(48702));
      }
    }

    public int VideoQuality
    {
      get
      {
        return this.videoQuality;
      }
      set
      {
        this.SetProperty(ref this.videoQuality, value, ResourceStore.LookupString(48643));
      }
    }

    public string CodecName
    {
      get
      {
        return this.codecName;
      }
      set
      {
        this.SetProperty(ref this.codecName, value, ResourceStore.LookupString(48656));
      }
    }

    public string CodecFormat
    {
      get
      {
        return this.codecFormat;
      }
      set
      {
        this.SetProperty(ref this.codecFormat, value, ResourceStore.LookupString(48746));
      }
    }

    public DateTime? FromDateTime
    {
      get
      {
        return this.fromDateTime;
      }
      set
      {
        this.SetProperty(ref this.fromDateTime, value, ResourceStore.LookupString(48742));
      }
    }

    public DateTime? ToDateTime
    {
      get
      {
        return this.toDateTime;
      }
      set
      {
        this.SetProperty(ref this.toDateTime, value, ResourceStore.LookupString(48755));
      }
    }

    public int JpgQuality
    {
      get
      {
        return this.jpgQuality;
      }
      set
      {
        this.SetProperty(ref this.jpgQuality, value, ResourceStore.LookupString(48718));
      }
    }

    /// <summary>
    /// async void because it is a command handler: callers cannot await it, so all failures must be
    /// caught inside.
    /// </summary>
    private async void OnBatchFixOculusImages()
    {
      this.IsBusy = true;
      try
      {
        // Passes the backing fields rather than the properties; the values are the same, since the
        // setters only store them.
        int fixedFileCount = await this.fitsService.BatchFixOriginalOculusSoftwareImageFiles(this.batchFixFolderName, this.includeSubFolders, this.deleteOriginalOculusFiles, this.conversionFileNamePrefix);
        // A count of zero shows nothing, so an empty or already-fixed folder finishes silently.
        if (fixedFileCount > 0)
          Xceed.Wpf.Toolkit.MessageBox.Show(fixedFileCount.ToString() + ResourceStore.LookupString(48729), ResourceStore.LookupString(47548), MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      catch (Exception ex)
      {
        // Exceptions are logged and reported and the handler carries on, so execution always
        // reaches the IsBusy reset below.
        this.exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General, null);
      }
      this.IsBusy = false;
    }

    /// <summary>
    /// Checks run in this order: folder and name present, folder exists, date range ordered. The
    /// first failure shows a warning and returns before any processing starts.
    /// </summary>
    private async void OnCreateOutput()
    {
      if (string.IsNullOrWhiteSpace(this.MovieProcessFolderName) || string.IsNullOrWhiteSpace(this.MovieName))
      {
        Xceed.Wpf.Toolkit.MessageBox.Show(ResourceStore.LookupString(47540), ResourceStore.LookupString(47608), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        this.IsBusy = false;
        return;
      }

      DirectoryInfo directoryInfo = new DirectoryInfo(this.MovieProcessFolderName);
      if (!directoryInfo.Exists)
      {
        Xceed.Wpf.Toolkit.MessageBox.Show(ResourceStore.LookupString(47614), ResourceStore.LookupString(47608), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        this.IsBusy = false;
        return;
      }

      // Equal bounds are rejected too, because the test is >=. For example From 22:00 and To 22:00
      // is refused, while a range with only one bound set is accepted.
      if (this.FromDateTime.HasValue && this.ToDateTime.HasValue && this.FromDateTime.Value >= this.ToDateTime.Value)
      {
        Xceed.Wpf.Toolkit.MessageBox.Show(ResourceStore.LookupString(47577), ResourceStore.LookupString(47608), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        this.IsBusy = false;
        return;
      }

      this.IsBusy = true;
      try
      {
        // A missing bound becomes the widest possible value. With only From set to 20:00, the
        // range runs from 20:00 to DateTime.MaxValue.
        DateTime startDateTime = this.FromDateTime.HasValue ? this.FromDateTime.Value : DateTime.MinValue;
        DateTime endDateTime = this.ToDateTime.HasValue ? this.ToDateTime.Value : DateTime.MaxValue;
        // The movie wins when both CreateMovie and CreateStartrails are set, and nothing is
        // produced when neither is set.
        if (this.CreateMovie)
          await this.OnCreateMovie(directoryInfo, startDateTime, endDateTime);
        else if (this.CreateStartrails)
          await this.OnCreateStartrails(directoryInfo, startDateTime, endDateTime);
      }
      catch (Exception ex)
      {
        this.exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General, null);
      }
      this.IsBusy = false;
    }

    /// <summary>
    /// The source folder is also the output folder, and MovieName serves as the output name here as
    /// well.
    /// </summary>
    private async Task OnCreateStartrails(
      DirectoryInfo directoryInfo,
      DateTime startDateTime,
      DateTime endDateTime)
    {
      await this.imageProcessingService.CreateStartrailForDateRangeAndFolder(directoryInfo.FullName, directoryInfo.FullName, this.ImageInputFormat, this.ImageOutputFormat, startDateTime, endDateTime, this.MovieName, false, this.JpgQuality, null);
      // Reached only when the service call completes; an exception skips this message and is
      // handled by OnCreateOutput's catch.
      Xceed.Wpf.Toolkit.MessageBox.Show(ResourceStore.LookupString(47371), ResourceStore.LookupString(47466), MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }

    /// <summary>
    /// Returning early here still ends in OnCreateOutput, which clears IsBusy afterwards.
    /// </summary>
    private async Task OnCreateMovie(
      DirectoryInfo directoryInfo,
      DateTime startDateTime,
      DateTime endDateTime)
    {
      // Only an even width is allowed: 1280 % 2 == 0 passes, while 1281 % 2 == 1 shows the warning
      // and skips video creation.
      if (this.VideoOutputWidth.HasValue && this.VideoOutputWidth.Value % 2 > 0)
      {
        Xceed.Wpf.Toolkit.MessageBox.Show(ResourceStore.LookupString(47458), ResourceStore.LookupString(47449), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        this.IsBusy = false;
        return;
      }

      // Uses imageInputFormat for the frames. The returned pair is shown with Item2 first, then
      // the looked-up text, then Item1.
      Tuple<string, string> result = await this.imageProcessingService.CreateVideoForDateRangeAndFolder(directoryInfo.FullName, directoryInfo.FullName, this.imageInputFormat, startDateTime, endDateTime, this.VideoOutputFormat, this.VideoFramesPerSecond, this.MovieName, false, this.VideoQuality, this.VideoOutputWidth, null, this.CodecName, this.CodecFormat);
      Xceed.Wpf.Toolkit.MessageBox.Show(result.Item2 + ResourceStore.LookupString(47455) + result.Item1, ResourceStore.LookupString(47441), MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }

    /// <summary>
    /// Whether the user accepted is judged from SelectedPath rather than the dialog result. A blank
    /// path or a folder that no longer exists leaves MovieProcessFolderName unchanged.
    /// </summary>
    private void OnSelectMovieDirectory()
    {
      VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
      folderBrowserDialog.ShowDialog();
      if (string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath) || !new DirectoryInfo(folderBrowserDialog.SelectedPath).Exists)
        return;
      this.MovieProcessFolderName = folderBrowserDialog.SelectedPath;
    }

    /// <summary>
    /// Same acceptance rule as the movie picker, applied to BatchFixFolderName.
    /// </summary>
    private void OnSelectBatchFixDirectory()
    {
      VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
      folderBrowserDialog.ShowDialog();
      if (string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath) || !new DirectoryInfo(folderBrowserDialog.SelectedPath).Exists)
        return;
      this.BatchFixFolderName = folderBrowserDialog.SelectedPath;
    }
  }
}
