/*
 * Loads, migrates, validates and saves the per-user settings entity, and decides from a license
 * check which pro features stay switched on. At construction GetSettings reads the settings file,
 * falling back to a backup or to first-start popups. The constructor then merges the theme
 * resources, creates the license provider and, for pro settings without a valid license, runs the
 * evaluation dialog until the user evaluates, installs a license or exits. Every load passes the
 * entity through HandleSettingsUpgrades before PreserveInitialValues, and
 * HandleBasicVersionUpgrades switches pro options off in memory when unlicensed. SaveSettings
 * writes XML, keeps an optional backup, replaces CurrentSettings and maintains a Startup-folder
 * shortcut through the shell link COM interface. CheckSettingsValid collects user-readable rule
 * violations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Infralution.Licensing.WPF;
using Polenter.Serialization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.SharedServices.Popups;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;


namespace SyvoMex.Modules.SharedServices.Services
{
  /// <summary>
  /// Reads and writes the per-user application settings for the current Windows user. 
  /// An instance of settings are kept in the CurrentSettings property after application start. 
  /// </summary>
  public partial class SettingsService : BindableBase, ISettingsService
  {
    #region Fields

    /// <summary>
    /// Receives failures this class does not want to rethrow, such as a failed backup restore, a
    /// failed copy of an imported settings file or a failed write of upgraded settings, and a fatal
    /// read error before the process exits.
    /// </summary>
    private readonly IExceptionHandlingService _exceptionHandlingService;
    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Backing field of CurrentSettings. The constructor assigns it straight from GetSettings, so
    /// it is null when the outer catch in GetSettings returned null.
    /// </summary>
    private SettingsEntity _currentSettings;

    /// <summary>
    /// Colour scheme last merged into the application resources. It is null until the first
    /// ApplySettingsToResources call, which forces the first merge. Afterwards the dictionaries are
    /// only rebuilt when UseLightColorScheme differs from the stored value.
    /// </summary>
    private bool? _loggedInitialResourceChange;
    private string _licenseFilePath;
    /// <summary>
    /// License last returned by the provider or by the install form. HasValidLicense does not read
    /// this field but asks the provider again on each access.
    /// </summary>
    private AuthenticatedLicense _authenticatedLicense;
    /// <summary>
    /// Created in the constructor only after GetSettings has returned, so it is still null while
    /// the settings are first loaded. Nothing reached from GetSettings may read HasValidLicense,
    /// which dereferences this field.
    /// </summary>
    private AuthenticatedLicenseProvider licenseProvider;
    /// <summary>
    /// Parameter XML handed both to the license provider and to the install form, so that both
    /// check and install licenses with the same parameters.
    /// </summary>
    private const string licenseProviderParameterXml =
      @"<AuthenticatedLicenseParameters>
	  <EncryptedLicenseParameters>
	    <ProductName>SyvoMexPro</ProductName>
	    <RSAKeyValue>
	      <Modulus>LICENSE_RSA_MODULUS_PLACEHOLDER</Modulus>
	      <Exponent>AQAB</Exponent>
	    </RSAKeyValue>
	    <DesignSignature>LICENSE_DESIGN_SIGNATURE_PLACEHOLDER</DesignSignature>
	    <RuntimeSignature>LICENSE_RUNTIME_SIGNATURE_PLACEHOLDER</RuntimeSignature>
	    <KeyStrength>7</KeyStrength>
	    <TextEncoding>Base32</TextEncoding>
	  </EncryptedLicenseParameters>
	  <BlockTerminalServices>False</BlockTerminalServices>
	  <DisableExpiredLicenses>True</DisableExpiredLicenses>
	  <AuthenticationServerURL>https://license-server.example/authenticate/AuthenticationService.asmx</AuthenticationServerURL>
	  <ServerRSAKeyValue>
	    <Modulus>SERVER_RSA_MODULUS_PLACEHOLDER</Modulus>
	    <Exponent>AQAB</Exponent>
	  </ServerRSAKeyValue>
	</AuthenticatedLicenseParameters>";

    /// <summary>
    /// Created at field initialisation, so SessionState is never null. CorrectExposureTimeReached
    /// replaces its exposure tuple in place instead of replacing the entity.
    /// </summary>
    private SessionStateEntity _sessionState = new SessionStateEntity();
    /// <summary>
    /// Set only when the user picks Evaluate in the evaluation dialog. The setter is private and
    /// nothing sets it back to false, so it stays true for the rest of the process.
    /// </summary>
    private bool _isEvaluation;

    #endregion


    #region Ctors and Destructors

    /// <summary>
    /// Creates a new instance of his class. Is designed to be Unity instantiated within Prism framework. 
    /// </summary>
    /// <param name="exceptionHandlingService">GUI independed error handling service. Errors will appear as MessageBox popups.</param>
    /// <param name="eventAggregator"></param>
    public SettingsService(IExceptionHandlingService exceptionHandlingService, IEventAggregator eventAggregator)
    {
      _exceptionHandlingService = exceptionHandlingService;
      this._eventAggregator = eventAggregator;

      // Reads, upgrades or creates the settings, possibly showing the license agreement, restore
      // prompts or first-start popups, and may end the process when the user declines. The direct
      // field assignment raises no PropertyChanged, and nothing is bound to this instance yet.
      _currentSettings = GetSettings();


      // Needs a non-null _currentSettings and an existing Application.Current.MainWindow, because
      // the method also sets that window's font size.
      ApplySettingsToResources();  //Call this so that the resources are merged even if this was not written before.

      // The provider must exist before HasValidLicense is read below. Because it is created only
      // after GetSettings, the first load cannot apply the basic-version restrictions itself, and
      // the constructor does it at the end instead.
      licenseProvider = new AuthenticatedLicenseProvider(licenseProviderParameterXml, GlobalConstants.LicenseFileFullPath);
      // Kept so that ShowLicenseInstallForm can pass the current license to the install form and
      // store the one it returns.
      _authenticatedLicense = licenseProvider.GetLicense();

      //Subscribe to correct exposure time event to update the session state
      eventAggregator.GetEvent<CorrectExposureTimeReachedEvent>().Subscribe(CorrectExposureTimeReached);

      // Only pro settings trigger the evaluation dialog, and unlicensed basic settings start
      // directly. Example: IsProVersion true and no license shows the dialog. After Evaluate,
      // IsEvaluation makes HasValidLicense true, so the basic-version step below is skipped and
      // pro values stay in memory.
      if (_currentSettings.IsProVersion && !HasValidLicense)
        ShowEvaluationDialog();

      //The licence is known only now: without it the settings loaded above lose their pro values, as on every other load
      if (!HasValidLicense)
        HandleBasicVersionUpgrades(_currentSettings);
    }

    #endregion


    #region Properites

    /// <summary>
    /// Holds the  current user scope settings for this application.
    /// Use ResetToLastSavedSettings to discard unsaved changes.
    /// Is a read only property, you must use SaveSettings to update.
    /// </summary>
    public SettingsEntity CurrentSettings
    {
      get
      {
        return _currentSettings;
      }

      private set
      {
        // SetProperty raises PropertyChanged only when the new value is not equal to the stored
        // one. Bindings therefore hear about replacing the entity, not about property edits made
        // inside the same entity.
        SetProperty(ref _currentSettings, value, nameof(CurrentSettings));
      }
    }

    /// <summary>
    /// Holds the state of the current session.
    /// </summary>
    public SessionStateEntity SessionState
    {
      get
      {
        return _sessionState;
      }
      private set
      {
        // Only the private setter notifies. Code that changes values inside the session state,
        // such as CorrectExposureTimeReached, raises no SessionState change here.
        SetProperty(ref _sessionState, value, nameof(SessionState));
      }
    }


    /// <summary>
    /// True if there is a valid license for this installation or if this is an evaluation version. 
    /// </summary>
    public bool HasValidLicense
    {
      get
      {
        // Queries the provider on every read instead of using _authenticatedLicense, so a license
        // installed through the install form counts at once. An evaluation session also counts as
        // licensed. Reading this before the constructor has created licenseProvider throws,
        // because the field is still null.
        return licenseProvider.IsValid(licenseProvider.GetLicense()) || IsEvaluation;
      }
    }

    /// <summary>
    /// True if this is an evaluation version
    /// </summary>
    public bool IsEvaluation
    {
      get
      {
        return _isEvaluation;
      }
      private set
      {
        _isEvaluation = value;
      }
    }


    #endregion



    #region additional methods 

    /// <summary>
    /// Loops until a license is valid or the user leaves. Exit shuts the application down, first
    /// saving IsProVersion false if the evaluation period is used up. Evaluate marks the session as
    /// evaluation. ShowInstallForm opens the install form and then re-checks the license at the top
    /// of the loop. Any other result shows a new dialog.
    /// </summary>
    private void ShowEvaluationDialog()
    {
      while (!HasValidLicense)
      {
        // Serves as trial length, extended trial length and the limit for the downgrade on Exit.
        // For example, DaysInUse 31 is greater than 30 and downgrades to basic, while 30 does not.
        const int evaluationDays = 30;

        //Show a evaluation dialog 
        EvaluationDialog evaluationDialog = new EvaluationDialog(
            new RegistryEvaluationMonitor("EVALUATION_MONITOR_KEY_PLACEHOLDER", false, false),
          $"{evaluationDays} day evaluation time is over. Buy a license for the PRO version with a 50% launch discount or continue with the limited functionality basic version."
          );

        evaluationDialog.TrialDays = evaluationDays;
        evaluationDialog.ExtendedTrialDays = evaluationDays;
        // Owned by the main window and centred on it, so MainWindow must already exist when the
        // constructor runs.
        evaluationDialog.Owner = System.Windows.Application.Current.MainWindow;
        evaluationDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var evaluationResult = evaluationDialog.ShowDialog();

        switch (evaluationResult)
        {
          case EvaluationDialogResult.Exit:
            {
              // Only a user past the evaluation period is switched to basic on Exit. The flag is
              // changed on the live CurrentSettings object and saved, and the constructor shows
              // this dialog only for pro settings, so the next start opens as basic without it.
              if (evaluationDialog.EvaluationMonitor.DaysInUse > evaluationDays)
              {
                // The information box is shown before the flag is changed and saved, so the user
                // sees the switch announced even if the save then throws.
                MessageBox.Show("Switching to Basic Version which has limited functionality", "Switch Version",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                CurrentSettings.IsProVersion = false;
                SaveSettings(CurrentSettings, false);
              }
              // Shutdown is requested but the return only leaves this loop. The constructor still
              // continues after this call, and without a valid license it applies the
              // basic-version restrictions to the in-memory settings.
              Application.Current.Shutdown();
              return;
            }

          case EvaluationDialogResult.Evaluate:
            {
              // Makes HasValidLicense true for the rest of the process, so both the loop condition
              // and the constructor's later license check pass.
              IsEvaluation = true;
              return;
            }

          case EvaluationDialogResult.ShowInstallForm:
            {
              // The install form updates _authenticatedLicense. The loop then asks the provider
              // again and leaves only if the newly installed license is valid. Otherwise the
              // evaluation dialog appears again.
              ShowLicenseInstallForm();
              break;
            }
        }

        // Reached only after ShowInstallForm or an unlisted result, because Exit and Evaluate
        // return first. The HasShutdownStarted check avoids calling InvokeShutdown on a dispatcher
        // that is already stopping.
        if (evaluationDialog.Dispatcher != null && !evaluationDialog.Dispatcher.HasShutdownStarted)
          evaluationDialog.Dispatcher.InvokeShutdown();
      }
    }


    /// <summary>
    /// Shows the dialog to enter and download a license to use Pro features. 
    /// </summary>
    public void ShowLicenseInstallForm()
    {
      // Foreground and background are set explicitly on the form instead of coming from the merged
      // theme dictionaries. The form is owned by and centred on the main window like the other
      // popups.
      var authLicenseDialog = new AuthenticatedLicenseInstallForm
      {
        Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Foreground = new SolidColorBrush(Colors.White),
        Background = new SolidColorBrush(Color.FromArgb(255, 130, 130, 130))
      };

      // The form receives the provider, the current license and the same parameter XML. Its return
      // value replaces _authenticatedLicense, while HasValidLicense keeps reading through the
      // provider.
      _authenticatedLicense = authLicenseDialog.ShowDialog(licenseProvider, _authenticatedLicense, licenseProviderParameterXml);
    }



    /// <summary>
    /// Returns a file info for an older version settings file from a location chosen by the user. 
    /// Returns null if the user cancels the popup. 
    /// </summary>
    /// <returns></returns>
    public FileInfo GetOlderVersionSettingsFileInfoFromUser()
    {
      // Lists settings files found in folders named after the application under local application
      // data, then lets the user pick one. A null result means the user cancelled or picked a file
      // that no longer exists.
      var olderVersions = GetOlderVersionSettingsFiles();
      var oldVersionSettingsFileInfo = ShowImportOldVersionSettingsPopup(olderVersions);
      return oldVersionSettingsFileInfo;
    }



    /// <summary>
    /// Changes style resources and other initial settings according to current settings.
    /// Should be called at start and after styles are changed via settings.
    /// </summary>
    private void ApplySettingsToResources()
    {
      // True on the first call, when the field is null, and whenever the scheme flag changed since
      // the last merge. Example: dark applied (false) and the user switches to light (true) gives
      // true != false, so everything is cleared and the light dictionary merged. Font size and
      // FITS format below apply on every call.
      if (_loggedInitialResourceChange == null || _loggedInitialResourceChange != _currentSettings.UseLightColorScheme)
      {
        // Both the top-level resources and the merged dictionaries are cleared, so any resource
        // added to Application.Current.Resources elsewhere is gone after a scheme switch.
        Application.Current.Resources.Clear();
        Application.Current.Resources.MergedDictionaries.Clear();

        // Registers a generic parser for the pack scheme only when it is not yet known, so that
        // pack resource URIs can still be parsed if WPF has not registered the scheme by this
        // point.
        if (!UriParser.IsKnownScheme("pack"))
          UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);


        if (_currentSettings.UseLightColorScheme)
        {
          // The light scheme is a single dictionary, loaded from this module's own assembly.
          Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/SyvoMex.Modules.SharedServices;component/Resources/LightSchemeSyle.xaml", UriKind.RelativeOrAbsolute) });
        }
        else //use standard dark scheme
        {
          // The dark scheme is three dictionaries merged in this order. In WPF the later merged
          // dictionary wins on duplicate keys, so reordering them can change which style applies.
          Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Prism.DarkBlue;component/SourceContent/Prism.Container.Wpf.DarkBlue.standalone.xaml", UriKind.RelativeOrAbsolute) });
          Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Prism.DarkBlue;component/SourceContent/Prism.Controls.DarkBlue.xaml", UriKind.RelativeOrAbsolute) });
          Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Prism.DarkBlue;component/SourceContent/Prism.DarkBlue.xaml", UriKind.RelativeOrAbsolute) });
        }
        // Recorded only after the merge has finished, so an exception during the merge leaves the
        // old value and the next call tries again.
        _loggedInitialResourceChange = _currentSettings.UseLightColorScheme;


      }

      // Applied on every call, so a font size change takes effect without a scheme switch. It
      // requires MainWindow to be set.
      Application.Current.MainWindow.FontSize = _currentSettings.MainWindowFontSize;

      //initialize the FITS date time format
      if (!string.IsNullOrWhiteSpace(_currentSettings.FitsHeaderCustomDateTimeFormat))
        GlobalConstants.FitsDateTimeFormat = _currentSettings.FitsHeaderCustomDateTimeFormat;
      else
        GlobalConstants.FitsDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
    }


    /// <summary>
    /// Returns all settings files of previous versions, 
    /// sorted by the name of their directory. 
    /// </summary>
    /// <returns></returns>
    private SortedDictionary<string, FileInfo> GetOlderVersionSettingsFiles()
    {
      // Wildcard pattern for GetDirectories. Any folder whose name starts with the application
      // name matches, whatever suffix follows.
      string beginningOfPath = "SyvoMex*";

      // Only direct children of the local application data folder are searched, not nested
      // folders.
      var applicationDataDirectory = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

      var applicationDirectories = applicationDataDirectory.GetDirectories(beginningOfPath);

      // SortedDictionary orders the keys with the default string comparer. For example, folders
      // ending in A and B appear as A then B in the popup, independent of the order in which the
      // file system returns them.
      var sortedAvailableSettings = new SortedDictionary<string, FileInfo>(); //Key will be the directory name

      foreach (var directory in applicationDirectories)
      {
        // Matches only files with exactly the in-use settings file name, so each folder
        // contributes at most one file. A folder without such a file adds no entry.
        var files = directory.GetFiles(GlobalConstants.InUseSettingsFileName);

        if (files.Length > 0 && !sortedAvailableSettings.ContainsKey(directory.Name))
          sortedAvailableSettings.Add(directory.Name, files[0]);
      }

      // Returns an empty dictionary when no matching folder holds a settings file, and the popups
      // then offer nothing to import.
      return sortedAvailableSettings;
    }




    /// <summary>
    /// Shows a pop up with all available settings from previous SyvoMex versions.
    /// </summary>
    /// <param name="availableSettings"></param>
    /// <returns></returns>
    private FileInfo ShowImportOldVersionSettingsPopup(SortedDictionary<string, FileInfo> availableSettings)
    {
      // The popup receives the sorted dictionary and exposes the user's choice as
      // SelectedSettingsFile once ShowDialog returns.
      var popup = new ImportOldVersionSettingsPopup(availableSettings)
      {
        Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };

      popup.ShowDialog();

      // A null selection means the user cancelled. The existence check below treats a file removed
      // after listing the same way.
      if (popup.SelectedSettingsFile == null)
        return null;

      if (!popup.SelectedSettingsFile.Exists)
        return null;

      return popup.SelectedSettingsFile;

    }

    /// <summary>
    /// Shows the license key agreement dialog. Returns true if the user has accepted the license. 
    /// </summary>
    /// <returns></returns>
    private bool ShowFirstStartDialogs()
    {
      // Shown on first start and whenever a loaded file has HasAcceptedLicense false. It only
      // reports the click, and the caller persists the acceptance.
      var popupLicense = new LicenseAgreementPopup
      {
        Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };

      popupLicense.ShowDialog();

      return popupLicense.LicenseAccepted;
    }


    /// <summary>
    /// First-start path: the license agreement must be accepted, otherwise the process exits. The
    /// user then either imports an older settings file, which is copied to targetFile and read back
    /// through GetSettings, or gets defaults. In both branches acceptance, the pro choice and auto
    /// start are saved before the entity is returned.
    /// </summary>
    private SettingsEntity ShowStartOptionsPopup(FileInfo targetFile)
    {
      if (!ShowFirstStartDialogs())
      {
        Environment.Exit(0);
        return null;
      }

      // The same folder scan as the import popup, so the user can start from any older version
      // found under local application data.
      var sortedAvailableSettings = GetOlderVersionSettingsFiles();

      //Show start options popup (will return null if user chose to create new settings)
      var popup = new FirstStartOptionsPopup(sortedAvailableSettings)
      {
        Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };

      popup.ShowDialog();

      // Both a null choice, meaning create new settings, and a file that no longer exists fall
      // through to the defaults below.
      if ((popup.SelectedSettingsFile != null) && (popup.SelectedSettingsFile.Exists))
      {
        try
        {
          // The settings directory does not exist yet on a true first start, and the copy below
          // needs it.
          if(!targetFile.Directory.Exists)
            targetFile.Directory.Create();
          
          // Overwrite is false, so an existing target file makes CopyTo throw. The catch then
          // falls through to default settings; this is the path taken when GetSettings arrives
          // here with an unreadable file.
          popup.SelectedSettingsFile.CopyTo(targetFile.FullName, false);
          // Re-enters GetSettings, which now finds the copied file and runs the normal path:
          // deserialize, show the agreement if the imported file has not recorded acceptance,
          // upgrade with a save, snapshot initial values. A null result makes the next line throw,
          // which the catch turns into default settings.
          var newSettings =  this.GetSettings();
          newSettings.HasAcceptedLicense = true;
          newSettings.IsProVersion = popup.ProVersionSelected;
          newSettings.AutoStartOnOsStart = popup.AutoStartOnOsStart;
          
          // The suppress flag is the inverse of the popup choice. With auto start on, the shortcut
          // is created. With it off, nothing is created and an existing shortcut is not removed by
          // this save.
          SaveSettings(newSettings, false, suppressAutoStartShortcutFunction: !popup.AutoStartOnOsStart );

          return newSettings;
        }
        catch (Exception ex)
        {
          // Handled without rethrowing, and execution continues with default settings below
          // instead of the imported file.
          _exceptionHandlingService.HandleException(new ApplicationException("Could not copy settings file from user selection:", ex), ExceptionHandlingPolicy.RecoverOnly, MessageOrigin.General);
        }
      }

      //Create new settings since user chose to or the file selected is invalid
      var settings = CreateDefaultSettings(popup.ProVersionSelected);
      // Acceptance is set because the agreement was accepted at the start of this method. The
      // defaults already took the pro choice from the popup.
      settings.HasAcceptedLicense = true;
      settings.AutoStartOnOsStart = popup.AutoStartOnOsStart;
      // updateCurrentSettings is false because the caller, GetSettings and then the constructor,
      // assigns the returned entity itself.
      SaveSettings(settings, false, suppressAutoStartShortcutFunction: !popup.AutoStartOnOsStart);
      return settings;

    }


    /// <summary>
    /// Copys file from source (if it exists) to dest, overwriting existing dest file. 
    /// Catches any exceptions and handels via ExceptionHandlingService, never re-throws. 
    /// </summary>
    /// <param name="destinationFile"></param>
    /// <param name="sourceFile"></param>
    private void CopyBackupFileIfExisting(FileInfo destinationFile, FileInfo sourceFile)
    {
      // A missing source leaves the destination untouched and reports nothing.
      if (!sourceFile.Exists) return;

      try
      {
        // The destination is deleted first because the copy below does not overwrite. Any failure
        // in delete or copy is handled and not rethrown.
        if (destinationFile.Exists)
          destinationFile.Delete();

        sourceFile.CopyTo(destinationFile.FullName, false);
      }
      catch (Exception ex)
      {
        _exceptionHandlingService.HandleException(new ApplicationException("Could not restore backup file as destination file due to:", ex), ExceptionHandlingPolicy.RecoverOnly, MessageOrigin.General);
      }
    }
    #endregion





    #region Loading and Saving Settings
    /// <summary>
    /// Returns the persisted settings. 
    /// Throws a FileNotFoundException if there is no settings file. 
    /// </summary>  
    public Task<SettingsEntity> LoadSettingsAsync()
    {
      // Runs the synchronous load on the thread pool. A missing file surfaces as a faulted task
      // carrying the FileNotFoundException.
      return Task.Run(() =>
      {
        return LoadSettings();
      });
    }

    /// <summary>
    /// Returns the persisted settings from the provided file. 
    /// Throws a FileNotFoundException if the file does not exist. 
    /// </summary>  
    public Task<SettingsEntity> LoadSettingsAsync(string fullSettingsFileName)
    {
      // Same steps as LoadSettings, but for any path, such as an older file chosen through
      // GetOlderVersionSettingsFileInfoFromUser. Upgrades are not written back, so the source file
      // stays unchanged.
      return Task.Run(() =>
      {
        string settingsFile = fullSettingsFileName;

        if (new FileInfo(settingsFile).Exists)
        {
          // A file that deserializes to another type yields null here, and null is returned
          // without upgrades or snapshot.
          var settings = GetSharpSerializer().Deserialize(settingsFile) as SettingsEntity;

          if (settings != null)
          {
            // Upgrades run before PreserveInitialValues, so the snapshot holds the migrated values
            // and not the legacy ones.
            HandleSettingsUpgrades(settings, false);
            settings.PreserveInitialValues();

            // Basic-version restrictions are applied after the snapshot, so the initial values
            // still hold the pro options as stored in the file. Reads HasValidLicense, which needs
            // the license provider created by the constructor.
            if (!HasValidLicense && !IsEvaluation)
              HandleBasicVersionUpgrades(settings);
          }

          return settings;
        }

        //throw here, serialize works on FileInfo level, i.e. will not throw if file does not exist 
        throw new FileNotFoundException("The selected settings file could not be found.");
      });
    }


    /// <summary>
    /// Saves settings to the settings file 
    /// </summary>
    /// <param name="settingsEntity">The modified settings entity to save to file<</param>
    /// <param name="updateCurrentSettings">If true, CurrentSettings will be replaced by the saved settings entity.</param>
    /// <param name="targetDirectory">Specifies the directory, where the settings file should be saved.
    /// If null or empty the global settings file directory will be used.</param>
    /// <param name="raiseSettingsChanged">If true, the SettingsUpdatedEvent will be published. It is also published
    /// whenever the saved entity becomes the current settings, so that the running services see the change.</param>
    public async Task SaveSettingsAsync(SettingsEntity settingsEntity, bool updateCurrentSettings, bool updateAppResources = false, string targetDirectory = null, bool createBackupFile = false, bool raiseSettingsChanged = false)
    {
      // Only the file write runs on the thread pool, with every follow-up step switched off inside
      // SaveSettings. CurrentSettings, resources and the event are handled after the await, which
      // resumes on the caller's synchronization context when there is one. The shortcut update
      // inside SaveSettings still runs on the pool thread.
      await Task.Run(() =>
      {
        SaveSettings(settingsEntity: settingsEntity,
                         updateCurrentSettings: false,
                         updateAppResources: false,
                         targetDirectory: targetDirectory,
                         createBackupFile: createBackupFile);
      });

      // The same entity instance becomes CurrentSettings, so later edits through the caller's
      // reference also change the current settings.
      if (updateCurrentSettings)
        CurrentSettings = settingsEntity;

      // Runs after the await because it touches Application resources and the main window.
      if (updateAppResources)
        ApplySettingsToResources();


      // Replacing CurrentSettings always publishes. Example: updateCurrentSettings true and
      // raiseSettingsChanged false still publishes, while both false publishes nothing.
      if (raiseSettingsChanged || updateCurrentSettings)
        _eventAggregator.GetEvent<SettingsUpdatedEvent>().Publish(settingsEntity);
    }


    /// <summary>
      /// Saves settings to the settings file 
      /// </summary>
      /// <param name="settingsEntity">The modified settings entity to save to file<</param>
      /// <param name="updateCurrentSettings">If true, CurrentSettings will be replaced by the saved settings entity.</param>
      /// <param name="targetDirectory">Specifies the directory, where the settings file should be saved.
      /// If null or empty the global settings file directory will be used.</param>
      /// <param name="suppressAutoStartShortcutFunction">If true the auto start shortcut will neither be
      /// created nor removed.</param>
    public void SaveSettings(SettingsEntity settingsEntity, bool updateCurrentSettings, bool updateAppResources = false, string targetDirectory = null, bool createBackupFile = false, bool suppressAutoStartShortcutFunction = false)
    {
      DirectoryInfo targetDirInfo;

      // A blank target means the global settings directory, created if missing. A given directory
      // is used as it is and is not created.
      if (string.IsNullOrWhiteSpace(targetDirectory))
        targetDirInfo = Directory.CreateDirectory(GlobalConstants.SettingsFileDirectoryFullPath);
      else
        targetDirInfo = new DirectoryInfo(targetDirectory);


      // The file name is always the in-use settings name, whichever directory is chosen, so a save
      // to another folder produces a file the start-up scan can also list.
      string settingsFile = Path.Combine(targetDirInfo.FullName, GlobalConstants.InUseSettingsFileName);

      // Uses the same serializer configuration as every load, so files written here can be read
      // back by the load methods.
      SharpSerializer serializer = GetSharpSerializer();

      var settings = settingsEntity; //do not try to serialize an Entity in a try/catch block

      //Entries added in the settings tab hold their own FTP settings: the upgrade from the legacy fields at the next load must pass them by
      settings.LatestImageSettingsEntities?.ForEach(latestImageSettings => latestImageSettings.FtpSettingsUpgradeComplete = true);

      // The backup keeps the previous settings file, so it is copied before the file is overwritten
      if (createBackupFile)
      {
        // The backup copy overwrites, so only the most recent previous file is kept. An empty file
        // is not copied, so an empty file never replaces an existing backup.
        var existingSettingsFile = new FileInfo(settingsFile);

        if (existingSettingsFile.Exists && existingSettingsFile.Length > 0)
        {
          existingSettingsFile.CopyTo(Path.Combine(targetDirInfo.FullName, GlobalConstants.InUseSettingsFileName + GlobalConstants.BackUpFileSuffix), true);
        }
      }

      // Not inside a try/catch. Serializer errors reach the caller after the backup step but
      // before CurrentSettings, resources or the shortcut change.
      serializer.Serialize(settings, settingsFile);

      // The caller's entity itself becomes CurrentSettings, no copy is made.
      if (updateCurrentSettings)
        CurrentSettings = settingsEntity;


      // Applied after the write, so a failed write leaves the resources unchanged.
      if (updateAppResources)
        ApplySettingsToResources();



      // Runs on every save unless suppressed. A save with AutoStartOnOsStart false therefore
      // deletes an existing Startup shortcut even when nothing else about auto start changed.
      if (!suppressAutoStartShortcutFunction)
      {
        // The shortcut is placed in the current user's Startup folder and named after the
        // application, so create and delete below refer to the same file.
        string shortcutName = GlobalConstants.InUseApplicationName + GlobalConstants.LnkExtension;
        string startUpFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        string shortcutDescription;

        if (settingsEntity.AutoStartOnOsStart)
        {
          // The description combines the autostart text with the application name and version.
          shortcutDescription = GlobalConstants.AutostartDescription + GlobalConstants.InUseApplicationName + GlobalConstants.InUseVersion;

          Exception exception;

          // The settings file name passed is always the in-use name, and acquisition start is
          // always requested. The returned flag and the exception are not examined, so a failed
          // shortcut does not fail the save.
          CreateStartShortcut(linkFileName: shortcutName,
                                     folderPath: startUpFolder,
                                     settingsFileName: GlobalConstants.InUseSettingsFileName,
                                     autoStartAcquisition: true,
                                     shortcutDescription: shortcutDescription,
                                     exception: out exception);
        }
        else
        {
          // Deleting is skipped when there is no shortcut, so turning auto start off twice does
          // nothing the second time.
          var linkFile = new FileInfo(Path.Combine(startUpFolder, shortcutName));
          if (linkFile.Exists)
            linkFile.Delete();
        }
      }
    }


    /// <summary>
    /// Returns a serializer for the settings files.
    /// </summary>
    private SharpSerializer GetSharpSerializer()
    {
      // Type names are written without assembly version, public key token or culture, so a file
      // written by one build can still resolve its types in a build with another assembly version.
      var serializerSettings = new SharpSerializerXmlSettings();
      serializerSettings.IncludeAssemblyVersionInTypeName = false;
      serializerSettings.IncludePublicKeyTokenInTypeName = false;
      serializerSettings.IncludeCultureInTypeName = false;
      return new SharpSerializer(serializerSettings);
    }


    /// <summary>
    /// Creates a settings entity with default values.
    /// </summary>
    /// <param name="isProVersion">True if the settings are for the pro version.</param>
    public SettingsEntity CreateDefaultSettings(bool isProVersion = false)
    {
      // Values for a new installation. The overlay, image-settings and trigger lists start empty
      // but not null, and CheckSettingsValid depends on that when it walks the processed and
      // detection overlay lists without a null check.
      var settings = new SettingsEntity();
      settings.CameraSensorType = CameraSensorType.Monochrome;
      settings.ZwoCameraGain = 90;
      settings.ZwoCameraOffset = 20;
      settings.ZwoCameraUsbLimit = 40;
      settings.ZwoCameraBlueBalance = 94;
      settings.ZwoCameraRedBalance = 86;
      settings.ContinuousAcquisitionMode = ContinuousAcquisitionMode.Continuous;
      settings.NightTimeAquisitionStartMinutes = 30;
      settings.NightTimeAquisitionEndMinutes = -30;
      // 1080 minutes is 18 hours and 360 is 6 hours. The start must exceed the end (1080 > 360) to
      // pass CheckSettingsValid, which treats the end as falling on the next day.
      settings.FixedTimeAquisitionStartMinutes = 1080;
      settings.FixedTimeAquisitionEndMinutes = 360;
      // 10000 ms, i.e. 10 seconds between acquisitions.
      settings.PauseBetweenAquisitionsMilliseconds = 10000;
      settings.FixedIntervalMode = true;
      settings.BinningFactor = 1;
      settings.ExposureTimeMilliseconds = 1000d;
      settings.ExposureMode = ExposureMode.MedianTracker;
      settings.AutoExposureMedianTarget = 0.3;
      settings.AutoExposureTimeMinValueMilliseconds = 1d;
      // The defaults keep the minimum time (1 ms) below the maximum (45000 ms, i.e. 45 s), and the
      // minimum step (1) below the maximum step (5000), which CheckSettingsValid requires.
      settings.AutoExposureTimeMaxValueMilliseconds = 45000d;
      settings.AutoExposureRegulationThreshold = 0.05;
      settings.AutoExposureRegulationStartStepMilliseconds = 500d;
      settings.AutoExposureRegulationMinStepMilliseconds = 1d;
      settings.AutoExposureRegulationMaxStepMilliseconds = 5000d;
      settings.AutoExposureRegulationStartStepMaxExpTimePercent = 10;
      settings.AutoExposureSampleSize = 1;
      settings.CoolingActivationMode = CoolingActivationMode.NoCooling;
      settings.CoolingControlMode = CoolingControlMode.TargetTemperature;
      settings.CoolingTurnOffAtSystemStop = true;
      settings.MainWindowFontSize = 12d;
      settings.SuspendAutoClipStretchTarget = 0.5;
      settings.FitsFileExtensionToUse = FitsFileExtension.fits;
      settings.LatestImageAutoClipSettingBlackPointAdjustment = 0.002;
      settings.LatestImageAutoClipSettingMidPointAdjustment = 0.008;
      settings.LatestImageProcessingFrequencySeconds = 60;
      settings.LatestImageSettingsEntities = new List<LatestImageSettingsEntity>();
      // Marks fresh settings as already migrated, so HandleSettingsUpgrades never runs the legacy
      // latest-image migration on them.
      settings.LatestImageAndTextOverlayEntitiesUpgradeComplete = true;
      settings.FitsTelescope = "All Sky Camera";
      settings.FitsFilter = "None";
      settings.FitsObject = "Sky";
      settings.ImageProcessingMode = ImageProcessingMode.AutoClipStretch;
      settings.ImageProcessingAutoClipSettingBlackPointAdjustment = 0d;
      settings.ImageProcessingAutoClipSettingMidPointAdjustment = 0d;
      settings.ImageProcessingFixedClipSettingBlackPointAdjustment = 0.02;
      settings.ImageProcessingFixedClipSettingMidPointAdjustment = 0.3;
      settings.LatestImageTextOverlayEntities = new List<TextOverlayEntity>();
      settings.ProcessedImagesFtpTimeOutSeconds = 60;
      settings.ProcessedImagesVideoFtpTimeOutSeconds = 600;
      settings.ProcessedImagesDeleteCorruptedImages = true;
      settings.ImageProcessingOutputCreateFolderForDay = true;
      settings.ImageProcessingOutputFormat = ImageOutputFormat.Jpg;
      settings.ImageProcessingJpgOutputQuality = 70;
      settings.ProcessedImageDateTimeFormatString = "yyyy-MM-dd HH:mm:ss";
      settings.DetectionImageTextOverlayEntities = new List<TextOverlayEntity>();
      settings.DetectionOutputCreateFolderForDay = true;
      settings.DetectionImageOutputFormat = ImageOutputFormat.Png;
      settings.DetectionImageJpgOutputQuality = 70;
      settings.PreventMeteorDetectionForDaytimeImages = true;
      settings.MeteorDetectionSunriseOffsetMinutes = -30;
      settings.MeteorDetectionSunsetOffsetMinutes = 30;
      settings.DrawDetectionCircle = true;
      settings.DetectionCircleColor = Colors.White;
      settings.DetectionAgressiveness = 8;
      settings.DetectionMinimumLineLength = 40;
      settings.DetectionAllowedLineBreakOccurances = 1;
      settings.DetectionCircularMaskCentreX = 1;
      settings.DetectionCircularMaskCentreY = 1;
      settings.DetectionCircularMaskRadius = 1;
      settings.DetectionMaskCircleColor = Colors.White;
      settings.RejectDetectedRepeatingCandidates = true;
      settings.RejectDetectedRepeatingCandidateTimeWindowMinutes = 10;
      settings.RejectDetectedRepeatingCandidateMaxPointOverlapPixels = 40;
      settings.RejectDetectedMultiImageTrails = true;
      settings.MultiImageTrailRejectionMaxGapPixelNumber = 150;
      settings.MultiMultiTrailRejectionMaxAngleChange = 30;
      settings.MultiImageTrailRejectionMaxImageTimeGapToleranceSeconds = 8;
      settings.DetectionImageDateTimeFormatString = "yyyy-MM-dd HH:mm:ss";
      settings.KeepOriginalFiles = true;
      settings.OriginalFilesKeepFolderCreateSubfoldersForDay = true;
      settings.ImageProcessingOutputVideoFormat = VideoOutputFormat.Mp4;
      settings.ImageProcessingOutputVideoFramesPerSecond = 15;
      settings.ImageProcessingOutputVideoQuality = 23;
      settings.OriginalsFolderManagementStrategy = FolderManagementStrategy.FolderSize;
      // Each managed folder (originals, detection and processing) gets the same defaults:
      // folder-size strategy, 1000 MB limit and 365-day expiry.
      settings.OriginalsFolderManagementMaxSizeMegabyte = 1000;
      settings.OriginalsFolderManagementNumberOfDaysToExpiry = 365;
      settings.DetectionFolderManagementStrategy = FolderManagementStrategy.FolderSize;
      settings.DetectionFolderManagementMaxSizeMegabyte = 1000;
      settings.DetectionFolderManagementNumberOfDaysToExpiry = 365;
      settings.ProcessingFolderManagementStrategy = FolderManagementStrategy.FolderSize;
      settings.ProcessingFolderManagementMaxSizeMegabyte = 1000;
      settings.ProcessingFolderManagementNumberOfDaysToExpiry = 365;
      settings.LimitingApparentMagnitude = 4d;
      settings.StarLabelTextFontSize = 8;
      settings.StarLabelTextColor = Colors.White;
      settings.StarLabelTextFontFamilyString = "Arial";
      settings.TriggerManagementCycleSeconds = 30;
      settings.TriggerEntities = new List<TriggerEntity>();
      settings.WeatherInfoSource = WeatherInfoSource.None;
      settings.WeatherUpdateFrequencySeconds = 300;
      settings.OpenWeatherMapApiUrl = "https://api.openweathermap.org/data/2.5/weather";
      settings.OutgoingSmtpMailServerPort = 25;
      settings.EnableLogging = true;
      // 100000000 bytes is about 100 MB per log file.
      settings.LogFileMaxBytes = 100000000;
      settings.MaxContinuousExceptionCount = 3;
      settings.MaxContinuousTaskFailuresCount = 10;
      settings.RestartSystemIfExposureTimeIsExceededSeconds = 60;
      settings.RestartApplicationAfterRestartSystemFailsSeconds = 60;
      settings.PreventMultipleRestartsRangeSeconds = 120;
      settings.MaxDegreeOfParallelism = -1;
      settings.FolderManagementCycleSeconds = 1800;
      settings.AllowImageAcquisitionyOverwrites = true;
      settings.AllowOriginalFileCopyOverwrites = true;
      settings.AllowProcessedFileCreateOverwrites = true;
      // 720 minutes after midnight is noon.
      settings.DayCutoffMinutesFromMidnight = 720;
      settings.CheckAquisitionRequiredMinutes = 1;
      settings.BitsPerPixelOverride = 16;
      // Only the pro flag depends on the argument, and every other default is the same for basic
      // and pro.
      settings.IsProVersion = isProVersion;
      return settings;
    }


    #endregion



    #region Additional Private Methods


    /// <summary>
    /// Handles properties changes for an single imag settings entity
    /// </summary>
    private void HandleLatestImageSettingsEntityUpgrades(SettingsEntity settingsEntity)
    {

      // Runs while LatestImageAndTextOverlayEntitiesUpgradeComplete is false. It turns the flat
      // legacy latest-image fields into a single entry named Original Source, and the legacy
      // processed and detection text fields into overlay lists. Existing lists are replaced, not
      // merged.
      List<LatestImageSettingsEntity> settingsEntities = new List<LatestImageSettingsEntity>();

      var entity = new LatestImageSettingsEntity();

      entity.LatestImageTextOverlayEntities = new List<TextOverlayEntity>();


      entity.LatestImageSettingName = "Original Source";
      entity.LatestImageJpgQuality = settingsEntity.LatestImageJpgQuality;
      entity.SaveLatestImage = settingsEntity.SaveLatestImage;
      entity.LatestImageFileSaveName = settingsEntity.LatestImageFileSaveName;
      entity.LatestImageFileSaveNameAddTimeStamp = settingsEntity.LatestImageFileSaveNameAddTimeStamp;
      entity.LatestImageSaveDirectory = settingsEntity.LatestImageSaveDirectory;
      entity.FtpLatestImage = settingsEntity.FtpLatestImage;
      entity.LatestImageFtpServer = settingsEntity.LatestImageFtpServer;
      entity.LatestImageUseSftpTransfer = settingsEntity.LatestImageUseSftpTransfer;
      entity.LatestImageFtpPort = settingsEntity.LatestImageFtpPort;
      // A null legacy directory becomes empty, while the other copied strings keep whatever value
      // they had, null included.
      entity.LatestImageFtpDirectory = settingsEntity.LatestImageFtpDirectory ?? String.Empty;
      entity.LatestImageFtpUserName = settingsEntity.LatestImageFtpUserName;
      // The legacy plain password moves into the entry's AccessPlain property, like the
      // processed-image and SMTP passwords in HandleSettingsUpgrades.
      entity.LatestImageFtpAccessPlain = settingsEntity.LatestImageFtpPassword;

      // Cleared only after the copy above, so the new entry keeps the values. Reordering these
      // lines would migrate empty credentials. Afterwards the file no longer holds them in the
      // legacy fields.
      settingsEntity.LatestImageFtpPassword = String.Empty;
      settingsEntity.LatestImageFtpServer = String.Empty;
      settingsEntity.LatestImageFtpDirectory = String.Empty;
      settingsEntity.LatestImageFtpUserName = String.Empty;

      entity.LatestImageFtpFileName = settingsEntity.LatestImageFtpFileName;
      entity.LatestImageFtpFileNameAddTimeStamp = settingsEntity.LatestImageFtpFileNameAddTimeStamp;
      entity.LatestImageFtpTimeOutSeconds = settingsEntity.LatestImageFtpTimeOutSeconds;
      entity.LatestImageDateTimeFormatString = settingsEntity.LatestImageDateTimeFormatString;
      entity.LatestImageHeaderHeightPixel = settingsEntity.LatestImageHeaderHeightPixel;
      entity.LatestImageFooterHeightPixel = settingsEntity.LatestImageFooterHeightPixel;
      entity.LatestImageOutputImageWidth = settingsEntity.LatestImageOutputImageWidth;
      entity.LatestImageOutputImageHeight = settingsEntity.LatestImageOutputImageHeight;
      entity.LatestImageOverlayImageFilePath = settingsEntity.LatestImageOverlayImageFilePath;
      entity.LatestImageOverlayStars = settingsEntity.LatestImageOverlayStars;
      entity.LatestImageShowImageCenter = settingsEntity.LatestImageShowImageCenter;

      // Each of the two legacy text slots becomes an overlay only if its template is not blank.
      // For example, template one set and template two empty yields one overlay.
      if (!String.IsNullOrWhiteSpace(settingsEntity.LatestImageTextTemplate))
      {
        var overlayEntity = new TextOverlayEntity
        {
          TextTemplate = settingsEntity.LatestImageTextTemplate,
          FontSize = settingsEntity.LatestImageTextFontSize,
          TextColor = settingsEntity.LatestImageTextColor,
          FontFamily = settingsEntity.LatestImageTextFontFamily,
          FontWeightBold = settingsEntity.LatestImageTextFontWeightBold,
          TextAlignment = settingsEntity.LatestImageTextAlignment,
          TextOriginX = settingsEntity.LatestImageTextOriginX,
          TextOriginY = settingsEntity.LatestImageTextOriginY
        };
        entity.LatestImageTextOverlayEntities.Add(overlayEntity);
      }

      if (!String.IsNullOrWhiteSpace(settingsEntity.LatestImageTextTwoTemplate))
      {
        var overlayEntity = new TextOverlayEntity
        {
          TextTemplate = settingsEntity.LatestImageTextTwoTemplate,
          FontSize = settingsEntity.LatestImageTextTwoFontSize,
          TextColor = settingsEntity.LatestImageTextTwoColor,
          FontFamily = settingsEntity.LatestImageTextTwoFontFamily,
          FontWeightBold = settingsEntity.LatestImageTextTwoFontWeightBold,
          TextAlignment = settingsEntity.LatestImageTextTwoAlignment,
          TextOriginX = settingsEntity.LatestImageTextTwoOriginX,
          TextOriginY = settingsEntity.LatestImageTextTwoOriginY
        };
        entity.LatestImageTextOverlayEntities.Add(overlayEntity);

      }

      settingsEntities.Add(entity);
      // Replaces any existing list with the single migrated entry.
      settingsEntity.LatestImageSettingsEntities = settingsEntities;



      List<TextOverlayEntity> processedImageTextOverlays = new List<TextOverlayEntity>();
      if (!String.IsNullOrWhiteSpace(settingsEntity.ProcessedImageTextTemplate))
      {
        var overlayEntity = new TextOverlayEntity
        {
          TextTemplate = settingsEntity.ProcessedImageTextTemplate,
          FontSize = settingsEntity.ProcessedImageTextFontSize,
          TextColor = settingsEntity.ProcessedImageTextColor,
          FontFamily = settingsEntity.ProcessedImageTextFontFamily,
          FontWeightBold = settingsEntity.ProcessedImageTextFontWeightBold,
          TextAlignment = settingsEntity.ProcessedImageTextAlignment,
          TextOriginX = settingsEntity.ProcessedImageTextOriginX,
          TextOriginY = settingsEntity.ProcessedImageTextOriginY
        };
        processedImageTextOverlays.Add(overlayEntity);
      }

      if (!String.IsNullOrWhiteSpace(settingsEntity.ProcessedImageTextTwoTemplate))
      {
        var overlayEntity = new TextOverlayEntity
        {
          TextTemplate = settingsEntity.ProcessedImageTextTwoTemplate,
          FontSize = settingsEntity.ProcessedImageTextTwoFontSize,
          TextColor = settingsEntity.ProcessedImageTextTwoColor,
          FontFamily = settingsEntity.ProcessedImageTextTwoFontFamily,
          FontWeightBold = settingsEntity.ProcessedImageTextTwoFontWeightBold,
          TextAlignment = settingsEntity.ProcessedImageTextTwoAlignment,
          TextOriginX = settingsEntity.ProcessedImageTextTwoOriginX,
          TextOriginY = settingsEntity.ProcessedImageTextTwoOriginY
        };
        processedImageTextOverlays.Add(overlayEntity);
      }
      // Processed images get up to two overlays and detection images at most one, one per legacy
      // text slot.
      settingsEntity.ProcessedImageTextOverlayEntities = processedImageTextOverlays;


      var detectionImageTextOverlays = new List<TextOverlayEntity>();
      if (!String.IsNullOrWhiteSpace(settingsEntity.DetectionImageTextTemplate))
      {
        var overlayEntity = new TextOverlayEntity
        {
          TextTemplate = settingsEntity.DetectionImageTextTemplate,
          FontSize = settingsEntity.DetectionImageTextFontSize,
          TextColor = settingsEntity.DetectionImageTextColor,
          FontFamily = settingsEntity.DetectionImageTextFontFamily,
          FontWeightBold = settingsEntity.DetectionImageTextFontWeightBold,
          TextAlignment = settingsEntity.DetectionImageTextAlignment,
          TextOriginX = settingsEntity.DetectionImageTextOriginX,
          TextOriginY = settingsEntity.DetectionImageTextOriginY
        };
        detectionImageTextOverlays.Add(overlayEntity);
      }
      settingsEntity.DetectionImageTextOverlayEntities = detectionImageTextOverlays;

      // Set last, so an exception in the middle leaves the flag false and the migration runs again
      // on the next load.
      settingsEntity.LatestImageAndTextOverlayEntitiesUpgradeComplete = true;
    }

    /// <summary>
    /// Upgrades settings of older versions to the current settings structure, e.g. multiple latest image settings,
    /// FTP settings, camera type and encrypted passwords. 
    /// </summary>
    /// <param name="settingsEntity"></param>
    /// <param name="saveSettings">If true, the upgraded settings are written to the settings file.</param>
    private void HandleSettingsUpgrades(SettingsEntity settingsEntity, bool saveSettings)
    {
      // Runs on every load, so after loading FolderToProcessPath always equals
      // AcquisitionFileDirectory, whatever the file held.
      settingsEntity.FolderToProcessPath = settingsEntity.AcquisitionFileDirectory;

      // Runs before the FTP loop below, so that loop also sees the entry created here.
      if (!settingsEntity.LatestImageAndTextOverlayEntitiesUpgradeComplete)
        HandleLatestImageSettingsEntityUpgrades(settingsEntity);

      if (settingsEntity.LatestImageSettingsEntities != null)
      {
        foreach (var latestImageSettings in settingsEntity.LatestImageSettingsEntities)
        {
          // SaveSettings flags every entry as complete before writing, so only entries read from
          // files written without the flag are migrated here.
          if (!latestImageSettings.FtpSettingsUpgradeComplete)
          {
            // A new FtpSettingsEntity replaces any existing one, and each legacy value is then
            // copied into it.
            latestImageSettings.FtpSettingsEntity = new FtpSettingsEntity();
            latestImageSettings.FtpSettingsEntity.FtpAccess = latestImageSettings.LatestImageFtpAccess;
            latestImageSettings.FtpSettingsEntity.FtpDirectory = latestImageSettings.LatestImageFtpDirectory;
            latestImageSettings.FtpSettingsEntity.FtpDoNoteDeleteFileBeforeReplace = latestImageSettings.LatestImageFtpDoNoteDeleteFileBeforeReplace;
            latestImageSettings.FtpSettingsEntity.FtpFileName = latestImageSettings.LatestImageFtpFileName;
            latestImageSettings.FtpSettingsEntity.FtpFileNameAddTimeStamp = latestImageSettings.LatestImageFtpFileNameAddTimeStamp;
            latestImageSettings.FtpSettingsEntity.FtpPort = latestImageSettings.LatestImageFtpPort;
            latestImageSettings.FtpSettingsEntity.FtpServer = latestImageSettings.LatestImageFtpServer;
            latestImageSettings.FtpSettingsEntity.FtpTimeOutSeconds = latestImageSettings.LatestImageFtpTimeOutSeconds;
            latestImageSettings.FtpSettingsEntity.FtpUserName = latestImageSettings.LatestImageFtpUserName;
            latestImageSettings.FtpSettingsEntity.UseSftpTransfer = latestImageSettings.LatestImageUseSftpTransfer;


            // After the copy, the legacy fields are reset to neutral values (port 21, timeout 60
            // s). The flag then stops a second migration from overwriting the new entity with
            // these blanks.
            latestImageSettings.LatestImageFtpAccess = String.Empty;
            latestImageSettings.LatestImageFtpDirectory = String.Empty;
            latestImageSettings.LatestImageFtpDoNoteDeleteFileBeforeReplace = false;
            latestImageSettings.LatestImageFtpFileName = String.Empty;
            latestImageSettings.LatestImageFtpFileNameAddTimeStamp = false;
            latestImageSettings.LatestImageFtpPort = 21;
            latestImageSettings.LatestImageFtpServer = String.Empty;
            latestImageSettings.LatestImageFtpTimeOutSeconds = 60;
            latestImageSettings.LatestImageFtpUserName = String.Empty;
            latestImageSettings.LatestImageUseSftpTransfer = false;

            latestImageSettings.FtpSettingsUpgradeComplete = true;
          }
        }
      }

      // Inferred only when no camera type is set. The flags are tested in this order and the first
      // true one wins; for example, Altair and ZWO flags both true gives AltairAstro. With no flag
      // set the type stays None.
      if (settingsEntity.CameraTypeInUse == CameraType.None)
      {
        if (settingsEntity.LastUsedCameraIsAltairCamera)
          settingsEntity.CameraTypeInUse = CameraType.AltairAstro;
        else if (settingsEntity.LastUsedCameraIsAscomCamera)
          settingsEntity.CameraTypeInUse = CameraType.Ascom;
        else if (settingsEntity.LastUsedCameraIsIndiGoCamera)
          settingsEntity.CameraTypeInUse = CameraType.Indigo;
        else if (settingsEntity.LastUsedCameraIsSxCamera)
          settingsEntity.CameraTypeInUse = CameraType.StarlightXpress;
        else if (settingsEntity.LastUsedCameraIsZwoCamera)
          settingsEntity.CameraTypeInUse = CameraType.AsiZwo;
      }


      // this passes all legacy ftp credentials passwords to the encripted field 
      if (!String.IsNullOrWhiteSpace(settingsEntity.ProcessedImagesFtpPassword))
      {
        // Only non-blank legacy passwords are moved, so an existing AccessPlain value is never
        // overwritten with an empty one.
        settingsEntity.ProcessedImagesFtpAccessPlain = settingsEntity.ProcessedImagesFtpPassword;
        settingsEntity.ProcessedImagesFtpPassword = String.Empty;
      }

      if (!String.IsNullOrWhiteSpace(settingsEntity.OutgoingSmtpCredentialsPassword))
      {
        settingsEntity.OutgoingSmtpCredentialsAccessPlain = settingsEntity.OutgoingSmtpCredentialsPassword;
        settingsEntity.OutgoingSmtpCredentialsPassword = String.Empty;
      }

      // Written with the serializer directly instead of SaveSettings, so there is no backup,
      // CurrentSettings change or shortcut update. A failed write is handled, and the upgraded
      // entity is still used in memory.
      if (saveSettings)
      {
        try
        {
          // Always targets the global settings file, creating its directory if missing, regardless
          // of where the entity was read from.
          string settingsFile = Path.Combine(Directory.CreateDirectory(GlobalConstants.SettingsFileDirectoryFullPath).FullName, GlobalConstants.InUseSettingsFileName);
          GetSharpSerializer().Serialize(settingsEntity, settingsFile);
        }
        catch (Exception ex)
        {
          _exceptionHandlingService.HandleException(new ApplicationException("Could not write out updated settings with multiple latest image settigns due to:", ex), ExceptionHandlingPolicy.RecoverOnly, MessageOrigin.General);
        }
      }
    }


    /// <summary>
    /// Fixex some settings when the application is not pro
    /// </summary>
    private void HandleBasicVersionUpgrades(SettingsEntity settingsEntity)
    {
      // Changes only the passed entity in memory and does not save it. The file keeps the pro
      // values, so a later load with a license gets them back, unless the entity was saved in the
      // meantime.
      settingsEntity.CoolingActivationMode = CoolingActivationMode.NoCooling;
      settingsEntity.ImageProcessingOutputCreateStarTrail = false;


      //Reset camera type if raw file was used
      if (settingsEntity.CameraTypeInUse == CameraType.RawFileReader)
          settingsEntity.CameraTypeInUse = CameraType.None;

      //Switch off pro settings
      settingsEntity.AutoStartPreviewOnAutoStart = false;
      settingsEntity.WebServerEnable = false;
      settingsEntity.TelescopePositionMarkerEnable = false;
      settingsEntity.PreviewImageShowTelescopeMarker = false;
      settingsEntity.ProcessedImageShowTelescopeMarker = false;
      settingsEntity.CameraAutoWhiteBalanceEnable = false;

      //Latest image pro settings
      settingsEntity.LatestImageEnableKeograms = false;
      // Main switches for latest-image pro features go off together with the per-entry flags
      // below.
      settingsEntity.LatestImageEnableHorizontProjection = false;
      settingsEntity.LatestImageEnableImageStacking = false;

      // Per-entry keogram, horizon projection and telescope-marker flags are switched off too, so
      // the CheckSettingsValid rules comparing entries with these main switches do not fire.
      // Per-entry stacking is not changed here.
      if (settingsEntity.LatestImageSettingsEntities != null)
      {
        foreach (var entity in settingsEntity.LatestImageSettingsEntities)
        {
          entity.CreateHorizontProjection = false;
          entity.LatestImageCreateKeogram = false;
          entity.LatestImageShowTelescopeMarker = false;
        }
      }
    }


    /// <summary>
    /// Uses reflection to overwrite the private browsable field of the BrowsableAttribute found for
    /// propertyName, changing that attribute instance in place for every reader of it. With
    /// isBrowsable null, the current value is read and written back unchanged. propertyName must
    /// exist in the collection, since a missing name makes the indexer return null and the call
    /// throw.
    /// </summary>
    private void TurnOfPropertyBrowsablity(string propertyName, System.ComponentModel.PropertyDescriptorCollection propertyDescriptors, bool? isBrowsable)
    {
      //This sets the browsable attribute of the property
      BrowsableAttribute attribute = (BrowsableAttribute)propertyDescriptors[propertyName].Attributes[typeof(BrowsableAttribute)];

      if (!isBrowsable.HasValue)
        isBrowsable = (bool)attribute.GetType().GetField("browsable", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase).GetValue(attribute);

      attribute.GetType().GetField("browsable", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase).SetValue(attribute, isBrowsable);
    }

    #endregion



    #region Validate Settings, Additional Properties




    /// <summary>
    /// Creates a link file, e.g. to have a start action on windows boot.
    /// </summary>
    /// <param name="linkFileName">The file name of the shortcut</param>
    /// <param name="folderPath">The path in which to create the shortcut</param>
    /// <param name="settingsFileName"></param>
    /// <param name="autoStartAcquisition">If true the shortcut starts the acquisition</param>
    /// <param name="shortcutDescription"></param>
    /// <returns>false if there was an exception</returns>
    public bool CreateStartShortcut(string linkFileName, string folderPath, string settingsFileName, bool autoStartAcquisition, string shortcutDescription, out Exception exception)
    {
      // On success returns true with a null exception. Every failure, COM errors included, is
      // returned through the out parameter rather than thrown.
      try
      {

        FileInfo lnkFile = new FileInfo(Path.Combine(folderPath, linkFileName));

        // An existing shortcut is deleted first, so the new one fully replaces it.
        if (lnkFile.Exists)
          lnkFile.Delete();


        // Creates the shell's link object through COM and uses it through the IShellLinkW
        // interface declared at the end of this class.
        IShellLink ipl = (IShellLink)new ShellLink();

        ipl.SetDescription(shortcutDescription);
        // The target is the running executable, so the shortcut starts the build that was running
        // when it was last saved.
        ipl.SetPath(Environment.ProcessPath);

        string arguments = string.Empty;

        // The settings file argument is added only for a non-default file name. Example: file B
        // with auto start gives B, the split marker, then the start marker. The default name with
        // auto start gives only the start marker, and without it the arguments stay empty.
        if (settingsFileName != GlobalConstants.DefaultInitialSettingsFileName)
          arguments = arguments + settingsFileName + GlobalConstants.CommandLineSplitParamater;
        if (autoStartAcquisition)
          arguments = arguments + GlobalConstants.CommandLineStartAquisitionSplitParamater;

        ipl.SetArguments(arguments);

        ((System.Runtime.InteropServices.ComTypes.IPersistFile)ipl).Save(Path.Combine(folderPath, linkFileName), false);


        // The link file is written by the IPersistFile Save call just before this point, so
        // reaching here means it exists on disk.
        exception = null;
        return true;
      }
      catch (Exception ex)
      {
        // The caller decides what to do with the exception; SaveSettings does not examine it.
        exception = ex;
        return false;
      }
    }



    /// <summary>
    /// Correct exposure time was reached by the camera, refreshes the UtcLAstCorrectly... on the SessionState
    /// </summary>
    /// <param name="exposureTimeSeconds"></param>
    private void CorrectExposureTimeReached(double exposureTimeSeconds)
    {
      // A new tuple replaces the old one in one reference assignment, so readers see either the
      // old or the new pair, never the time of one and the seconds of another. It runs on the
      // thread that publishes the event.
      _sessionState.UtcLatestCorrectExposureTimeSeconds = new Tuple<DateTime, double>(DateTime.UtcNow, exposureTimeSeconds);
    }
    /// <summary>
    /// Returns the persisted settings. If the settings file is missing or cannot be read, offers to restore the backup file
    /// or creates new settings via the start options popup. 
    /// </summary>
    /// <returns>A settings entity, null if the settings could not be loaded.</returns>
    private SettingsEntity GetSettings()
    {
      // Order of attempts: read the settings file; if it is missing or unreadable, offer the
      // backup, which is restored and retried recursively or skipped; finally fall back to the
      // first-start popups, which also handle no file and no backup at all. Any exception escaping
      // these steps is handled and null returned.
      try
      {
        //Load initial settings
        string settingsFile = Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.InUseSettingsFileName);
        // The backup name is the settings file name plus the suffix, matching the file
        // SaveSettings writes when createBackupFile is set.
        string backupSettingsFile = settingsFile + GlobalConstants.BackUpFileSuffix;

        FileInfo settingsFileInfo = new FileInfo(settingsFile);
        FileInfo backupSettingsFileInfo = new FileInfo(backupSettingsFile);

        if (settingsFileInfo.Exists)
        {
          try
          {
            // A file holding another type yields null, and null is returned without prompts or
            // upgrades.
            var settings = GetSharpSerializer().Deserialize(settingsFile) as SettingsEntity;

            if (settings != null)
            {
              // A file without recorded acceptance shows the agreement again, and refusing ends
              // the process.
              if (!settings.HasAcceptedLicense)
              {
                if (!ShowFirstStartDialogs())
                {
                  Environment.Exit(0);
                  return null;
                }

                // Stored with the upgrade save below, so the agreement is not asked again
                settings.HasAcceptedLicense = true;
              }

              // Writes the migrated fields back to the file before the snapshot below. A failed
              // write is only reported, and the in-memory settings are still used.
              HandleSettingsUpgrades(settings, true);
              settings.PreserveInitialValues();
            }

            return settings;
          }
          catch (Exception ex)
          {
            // Without a backup the user may quit here. Answering Yes, or having a backup, falls
            // through to the backup prompt or the first-start path below.
            if (!backupSettingsFileInfo.Exists &&
                MessageBox.Show("The settings file could not be read due to: " + ex.Message + ". Do you want to continue and create new settings?",
                                "Settings Problem", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes) == MessageBoxResult.No)
            {
              _exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.NotifyRecover, MessageOrigin.General);
              Environment.Exit(0);
            }
          }
        }

        // Reached when the file is missing or unreadable. Restoring copies the backup over the
        // settings file and starts over. If the backup is unreadable too, the catch finds a backup
        // and asks again, and this repeats as long as the user chooses restore.
        if (backupSettingsFileInfo.Exists)
        {
          if (MessageBox.Show("The settings file is missing or could not be read. There is a backup of the settings from " + backupSettingsFileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + ". Do you want to restore the backup?",
                              "Settings Problem", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes) == MessageBoxResult.Yes)
          {
            // CopyBackupFileIfExisting handles its own failures, so a failed copy means the retry
            // reads the old file again instead of throwing.
            CopyBackupFileIfExisting(settingsFileInfo, backupSettingsFileInfo);
            return GetSettings();
          }

          // Declining the restore still lets the user continue to fresh settings through the
          // first-start popups.
          if (MessageBox.Show("Do you want to continue and create new settings?",
                              "Settings Problem", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes) == MessageBoxResult.No)
          {
            Environment.Exit(0);
            return null;
          }
        }

        // For a missing file, ShowStartOptionsPopup creates the directory and the file. For an
        // unreadable file, its import copy fails because the target exists, so defaults are
        // created and SaveSettings writes them over the broken file.
        return ShowStartOptionsPopup(settingsFileInfo);
      }
      catch (Exception ex)
      {
        _exceptionHandlingService.HandleException(ex, ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
      }

      return null;
    }




    /// <summary>
    /// Returns the persisted settings from the settings file. 
    /// Throws a FileNotFoundException if the settings file does not exist. 
    /// </summary>
    private SettingsEntity LoadSettings()
    {
      // The same steps as the path-based LoadSettingsAsync, fixed to the global settings file.
      string settingsFile = Path.Combine(GlobalConstants.SettingsFileDirectoryFullPath, GlobalConstants.InUseSettingsFileName);

      if (new FileInfo(settingsFile).Exists)
      {
        var settings = GetSharpSerializer().Deserialize(settingsFile) as SettingsEntity;

        if (settings != null)
        {
          HandleSettingsUpgrades(settings, false);
          settings.PreserveInitialValues();

          // Reads HasValidLicense, so this must run after the constructor has created the license
          // provider.
          if (!HasValidLicense && !IsEvaluation)
            HandleBasicVersionUpgrades(settings);
        }

        return settings;
      }

      //throw here, serialize works on FileInfo level, i.e. will not throw if file does not exist 
      throw new FileNotFoundException("The settings file could not be found. The program need to terminate");
    }





    /// <summary>
    /// Represents all rules on settings values that enforce valid input. 
    /// Put validation here. 
    /// For latest images settings entities, do not forget to add attributes in the view
    /// </summary>
    /// <returns>A list of validation violations. Returns an empty list if the passed settings are valid.</returns>
    private List<string> ValidateLatestImageSettingsEntity(LatestImageSettingsEntity latestImageSettingsEntity)
    {
      // Every rule is checked independently and all messages are collected. A blank save name
      // fails the first rule only when saving is on, and it skips the invalid-character check.
      List<string> valiatationViolations = new List<string>();

      if (latestImageSettingsEntity.SaveLatestImage)
      {
        if (string.IsNullOrWhiteSpace(latestImageSettingsEntity.LatestImageFileSaveName))
          valiatationViolations.Add("The file name to save the latest image cannot be empty.");
      }

      // Checks the file name inside FtpSettingsEntity, the target of the FTP migration in
      // HandleSettingsUpgrades, not the legacy LatestImageFtpFileName.
      if (latestImageSettingsEntity.FtpLatestImage && string.IsNullOrWhiteSpace(latestImageSettingsEntity.FtpSettingsEntity.FtpFileName))
        valiatationViolations.Add("The file name to save the latest image at the FTP server cannot be empty. Please enter an unique file name for the FTP Server");

      if (!string.IsNullOrWhiteSpace(latestImageSettingsEntity.LatestImageFileSaveName))
      {
        if (latestImageSettingsEntity.LatestImageFileSaveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
          valiatationViolations.Add("The file name to save the latest images contains invalid characters: " + latestImageSettingsEntity.LatestImageFileSaveName + ". Please change the details under Settings | Latest Image & Text");
      }

      if (latestImageSettingsEntity.CreateHorizontProjection)
      {
        // Equal radii also fail: inner 200 with radius 200 is a violation, while inner 199 passes.
        if (latestImageSettingsEntity.HorizontProjectionInnerRadius >= latestImageSettingsEntity.HorizontProjectionRadius)
          valiatationViolations.Add("The horizont projection width that you entered does not exceed the inner radius. You need to increase the projection radius or decrease the inner radius.");
      }

      if (latestImageSettingsEntity.LatestImageCreateStackedImage)
      {
        // Example: 5 images to stack with 10 concurrent stacked images is a violation, while 10
        // and 10 passes.
        if (latestImageSettingsEntity.LatestImageNumberOfImagesToStack < latestImageSettingsEntity.LatestIMageNumberOfConcurrentStackedImages)
          valiatationViolations.Add("The number of latest images used for stacking must be equal or larger than the number of latest images the latest image stacking image should be based on. Currently it is stacking " + latestImageSettingsEntity.LatestIMageNumberOfConcurrentStackedImages + " latest images to create one latest stacked image and the latest image stacking image will be based on only " + latestImageSettingsEntity.LatestImageNumberOfImagesToStack + " latest images. Please correct this in the settings under latest image stacking.");
      }

      if (latestImageSettingsEntity.SaveLatestImage)
      {
        try
        {
          // A null or malformed path makes DirectoryInfo throw, which is reported as invalid
          // rather than missing.
          if (!new DirectoryInfo(latestImageSettingsEntity.LatestImageSaveDirectory).Exists)
          {
            valiatationViolations.Add("The directory for latest images does not exist. Please create the directory and make it available or change the directory name in the settings in the save latest image settings");
          }
        }
        catch (Exception)
        {
          valiatationViolations.Add("The directory for latest images is invalid. Please correct the directory in the settings in the save latest image settings");
        }
      }
      return valiatationViolations;
    }


    private List<string> ValidateTriggerEntity(TriggerEntity triggerEntity)
    {
      // Only the expression is checked here. Empty and duplicate trigger names are checked by the
      // caller.
      var triggerViolations = new List<string>();

      if (String.IsNullOrWhiteSpace(triggerEntity.TriggerExpression))
        triggerViolations.Add("The trigger entity with name " + triggerEntity.TriggerName + " does not have any trigger expression. Please create at least one trigger expression for each trigger.");

      return triggerViolations;
    }


    /// <summary>
    /// Removes invisible formatting characters from browsable string properties and returns the validation errors of the entity. 
    /// </summary>
    /// <param name="allprops"></param>
    /// <returns></returns>
    private List<string> ValidateSettingsSyntax(PropertyInfo[] allprops, BindableEntityBase @entity)
    {
      // Side effect: invisible format characters are removed from the entity's browsable string
      // properties before its errors are read, so validation can change the settings being
      // checked.
      var validationViolations = new List<string>();

      foreach (var prop in allprops)
      {
        if (prop.PropertyType == typeof(string))
        {
          string stringValue = (string)prop.GetValue(@entity);

          // The Format category covers invisible characters such as the zero-width space or the
          // soft hyphen. For example, a path followed by a zero-width space is rewritten to the
          // path alone.
          if (stringValue != null && stringValue.Any(c => Char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
          {  //String evaluated here is never empty
            try
            {
              //remove formatting chars (chars are not displayed anyway)
              var browseableAttribute = prop.GetCustomAttributes(typeof(BrowsableAttribute), true).Cast<BrowsableAttribute>().FirstOrDefault();
              // Properties without a Browsable attribute count as browsable. Properties explicitly
              // marked not browsable are left as they are.
              if (browseableAttribute == null || browseableAttribute.Browsable)
              {
                System.Text.StringBuilder stringValueWithoutFormatting = new System.Text.StringBuilder();

                foreach (char letter in stringValue)
                {
                  if (Char.GetUnicodeCategory(letter) != System.Globalization.UnicodeCategory.Format)
                    stringValueWithoutFormatting.Append(letter);
                }
                // SetValue throws for properties without a setter, and the catch below skips those
                // properties.
                prop.SetValue(@entity, stringValueWithoutFormatting.ToString());
              }
            }
            catch (Exception)
            {
              //there may be exceptions when attributes do not have setters, we can ignore then
            }
          }
        }

        // Errors are collected for every property, not only strings, through the entity's
        // per-property GetErrors.
        foreach (var msg in @entity.GetErrors(prop.Name))
          validationViolations.Add(msg.ToString());
      }
      return validationViolations;
    }


    /// <summary>
    /// Checks wether or not an integer is an even number, i.e. is divisable by 2
    /// </summary>
    /// <param name="integerToCheck"></param>
    /// <returns>true if the integer is an even number</returns>
    public static bool IsEven(int integerToCheck)
    {
      // Negative values work as well: -4 % 2 is 0, so it is even, and -3 % 2 is -1, so it is not.
      // 0 counts as even, so sizes left at 0 pass.
      return (integerToCheck % 2 == 0);
    }



    /// <summary>
    /// Checks provided settings for syntax and logical correctness and potential conflits, e.g. Wait to long for exposure end vs camera cycle length 
    /// </summary>
    /// <param name="settings">The settings to be validated</param>
    /// <param name="validationViolations">A list of validations that failed. Empty list if the provided settings pass validation. </param>
    /// <param name="showWarningMessages">Set to true if warning messages should be shown</param>
    /// <returns>True if there are no validation errors </returns>
    public bool CheckSettingsValid(SettingsEntity settings, out System.Collections.Generic.List<string> validationViolations, bool showWarningMessages)
    {

      // Collects all violations rather than stopping at the first, except for a missing camera
      // type without warnings, which returns at once. showWarningMessages also decides whether the
      // informational message boxes near the end are shown.
      validationViolations = new List<string>();

      // With warnings on, the missing camera is still added as a violation, so the result is
      // false, but every other rule is still evaluated and reported.
      if (settings.CameraTypeInUse == CameraType.None)
      {
        if (showWarningMessages)
        {
          validationViolations.Add("No camera type is selected. Please select a camera type in the settings.");
        }
        else
        {
          validationViolations.Add("No camera type is selected. Please select a camera type in the settings before starting.");
          return false;
        }
      }

      // Evaluation counts as licensed here, because HasValidLicense includes IsEvaluation.
      if (settings.CameraTypeInUse == CameraType.RawFileReader && !HasValidLicense)
      {
        validationViolations.Add("The camera type raw file reader is only available in the pro version");
      }

      // Syntax pass over the top-level settings, then over each latest-image entry and its
      // overlays. It also strips format characters from those objects.
      validationViolations.AddRange(ValidateSettingsSyntax(typeof(SettingsEntity).GetProperties(), settings));

      if (settings.LatestImageSettingsEntities != null)
      {
        foreach (var latestImageSettingsEntity in settings.LatestImageSettingsEntities)
        {
          validationViolations.AddRange(ValidateSettingsSyntax(typeof(LatestImageSettingsEntity).GetProperties(), latestImageSettingsEntity));

          if (latestImageSettingsEntity.LatestImageTextOverlayEntities != null)
          {
            foreach (var overlayEntity in latestImageSettingsEntity.LatestImageTextOverlayEntities)
            {
              validationViolations.AddRange(ValidateSettingsSyntax(typeof(TextOverlayEntity).GetProperties(), overlayEntity));
            }
          }
        }
      }

      // Unlike the latest-image list, these two lists are walked without a null check, so they
      // must not be null. CreateDefaultSettings and the legacy migration both set them.
      foreach (var processedImageTextOverlayEntity in settings.ProcessedImageTextOverlayEntities)
      {
        validationViolations.AddRange(ValidateSettingsSyntax(typeof(TextOverlayEntity).GetProperties(), processedImageTextOverlayEntity));
      }

      foreach (var detectionImageTextOverlayEntity in settings.DetectionImageTextOverlayEntities)
      {
        validationViolations.AddRange(ValidateSettingsSyntax(typeof(TextOverlayEntity).GetProperties(), detectionImageTextOverlayEntity));
      }


      if (settings.CameraTypeInUse == CameraType.RawFileReader)
      {
        if (String.IsNullOrWhiteSpace(settings.RawFileReaderCameraRawfileExtension))
        {
          validationViolations.Add("For camera type raw file reader, the file name extension of the raw image files is a mandatory setting. Please enter the file name extensions of the raw image files, e.g. NEF, FIT or CR2");
        }
        if (settings.RawFileReaderCameraArchiveOriginal && String.IsNullOrWhiteSpace(settings.OriginalFilesKeepFolder))
        {
          validationViolations.Add("The camera type raw file reader has been activated for archiving original images.  You need to also specify a folder in the settings for archiving original images where the copies of the orignals will be stored.");
        }
      }


      ImageTransferFunction imageTransferFunction = null;
      if (!String.IsNullOrWhiteSpace(settings.ImageOpticsTransferFunction))
      {
        // The function is parsed only when a transfer function string is set, and its result is
        // used only for the message below.
        imageTransferFunction = new ImageTransferFunction(settings.ImageOpticsTransferFunction, settings.ImageOpticsCorrectionFunction, settings.ImageOverlayNorthDegrees);

        if (imageTransferFunction.IsInvalid)
        {
          validationViolations.Add("The image transfer function set in the settings could not be parsed. " + imageTransferFunction.IsInvalidString);
        }
      }

      // Equal times fail too. Example: start 1080 with end 360 passes, start 360 with end 1080
      // fails.
      if (settings.FixedTimeAquisitionStartMinutes <= settings.FixedTimeAquisitionEndMinutes)
      {
        validationViolations.Add("In the settings the start time for image aquisition is earlier than the final ending time which is on the same day. The start time for image aquisition must be later than the end time, because the later time will be on the next day. Please correct this in the settings.");
      }

      if (!string.IsNullOrWhiteSpace(settings.FileNamePrefix))
      {
        // The import prefix is checked against file-name characters, while the two day-folder
        // prefixes below use the looser path-character set.
        if (settings.FileNamePrefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
          validationViolations.Add("The file name set for import contains invalid characters: " + settings.FileNamePrefix + ". Please change the details under Settings | Image Aquisition.");
      }

      if (!string.IsNullOrWhiteSpace(settings.ImageProcessingOutputFolderForDayPrefix))
      {
        if (settings.ImageProcessingOutputFolderForDayPrefix.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
          validationViolations.Add("The processing output folder name for day set contains invalid characters: " + settings.ImageProcessingOutputFolderForDayPrefix + ". Please change the details under Settings | Image Processing.");
      }

      if (!string.IsNullOrWhiteSpace(settings.OriginalFilesKeepFolderSubfoldersForDayPrefix))
      {
        if (settings.OriginalFilesKeepFolderSubfoldersForDayPrefix.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
          validationViolations.Add("The subfolder name for day set contains invalid characters: " + settings.OriginalFilesKeepFolderSubfoldersForDayPrefix + ". Please change the details under Settings | Image Processing.");
      }

      // Equal minimum and maximum steps pass here, while equal minimum and maximum exposure times
      // below fail.
      if (settings.AutoExposureRegulationMinStepMilliseconds > settings.AutoExposureRegulationMaxStepMilliseconds)
      {
        validationViolations.Add("Minimum exposure regulation step is larger than the maximum. Please correct min / max exposure adjustmenet step in the setting under image aquisition.");
      }

      if (settings.AutoExposureTimeMinValueMilliseconds >= settings.AutoExposureTimeMaxValueMilliseconds)
      {
        validationViolations.Add("The maxmum exposure time cannot be below the minmum exposure time in auto exposure settings. Please correct auto exposure min / max in the setting under image aquisition.");
      }

      if (settings.AutoExposurePixelSaturationAreaLowerLimitPercent >= settings.AutoExposurePixelSaturationAreaUpperLimitPercent)
      {
        validationViolations.Add("Saturation area lower limit is not below the Saturtation area upper limit in auto exposure settings. Please correct this in the setting under image aquisition.");
      }

      // Both exclusion bounds are optional, and their order is checked only when both are set.
      if (settings.ExposureTimeExclusionLowerBoundaryMilliseconds != null &&
          settings.ExposureTimeExclusionUpperBoundaryMilliseconds != null &&
          settings.ExposureTimeExclusionLowerBoundaryMilliseconds >= settings.ExposureTimeExclusionUpperBoundaryMilliseconds)
      {
        validationViolations.Add("The lower boundary for exposure time is not below the upper limit, check the settings on the Image Aquisition page.");
      }


      if (!settings.UseProStarOverlay)
      {
        // && binds tighter than ||, so this reads: (an entry overlays stars, or the processed or
        // preview image does) and no transfer function is set. With a null entry list only the
        // processed and preview flags count.
        if ((settings.LatestImageSettingsEntities != null
          && settings.LatestImageSettingsEntities.Any(l => l.LatestImageOverlayStars) ||
             settings.ProcessedImageOverlayStars ||
             settings.PreviewImageOverlayStars)
             && String.IsNullOrWhiteSpace(settings.ImageOpticsTransferFunction))
        {
          validationViolations.Add("You selected to overlay stars but did not enter an image optics transfer function.");
        }
      }

      // The pro overlay needs mapping points instead of a transfer function, so the
      // transfer-function rule above is skipped for it.
      if (settings.UseProStarOverlay && String.IsNullOrWhiteSpace(settings.ImageAltAzMappingPoints))
      {
        validationViolations.Add("You selected to use the pro version star overlay function but you have not mapped an sky image to a plate solved star field. " +
                                 "Please use the start recognition function and input the necessary data.");
      }

      if (!IsEven(settings.ProcessedImageOutputImageHeight))
      {
        validationViolations.Add("The processed image output height is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing/improt.");
      }

      // Circular mask and mask image exclude each other, and each also has its own completeness
      // check below.
      if (settings.ActiveImageAreaApplyCircularMask && settings.ActiveImageAreaApplyMaskImage)
      {
        validationViolations.Add("You selected to apply both a circle mask image, this is not possible. Please use either the circle mask or the masking by mask file. Change the details under Settings | Image Aquisition | Displayed Image Part.");
      }
      if (settings.ActiveImageAreaApplyMaskImage && String.IsNullOrWhiteSpace(settings.ActiveImageAreaApplyMaskImageFileFullName))
      {
        validationViolations.Add("You selected mask an image but did not selected a file containing the mask. Change the details under Settings | Image Aquisition | Displayed Image Part.");
      }

      // A radius of exactly 0 is rejected, and no other range is checked here.
      if (settings.ActiveImageAreaApplyCircularMask && settings.ActiveImageAreaCircularMaskRadius == 0)
      {
        validationViolations.Add("You selected to use a circular mask to cut out an active part of the image but the radius of the circle is set to 0, this is not allowed. Please correct this in the settings under Settings | Image Aquisition | Displayed Image Part.");
      }

      // Telescope tracking needs a source file and both regular expressions, and each missing part
      // gives its own message.
      if (settings.TelescopePositionMarkerEnable)
      {
        if (String.IsNullOrWhiteSpace(settings.TelescopePositionMarkerFullFileName))
        {
          validationViolations.Add("You selected to mark the position of the telescope in the images but the file name to retrieve the position is empty. Please correct this in the settings under Settings | Image Aquisition | Telescope Position Tracking.");
        }
        if (String.IsNullOrWhiteSpace(settings.TelescopePositionMarkerAltitudeRegex) || String.IsNullOrWhiteSpace(settings.TelescopePositionMarkerAzimuthRegex))
        {
          validationViolations.Add("You selected to mark the position of the telescope in the images but the regular expressions to retrieve the position are empty. Please correct this in the settings under Settings | Image Aquisition | Telescope Position Tracking.");
        }
      }

      if (settings.PreviewImageShowTelescopeMarker && !settings.TelescopePositionMarkerEnable)
      {
        validationViolations.Add("You selected to mark the position of the telescope in the preview image but the telescope position tracking is switched off. Please correct this in the settings under Settings | Image Aquisition | Telescope Position Tracking.");
      }

      if (settings.ProcessedImageShowTelescopeMarker && !settings.TelescopePositionMarkerEnable)
      {
        validationViolations.Add("You selected to mark the position of the telescope in the processed image but the telescope position tracking is switched off. Please correct this in the settings under Settings | Image Aquisition | Telescope Position Tracking.");
      }


      // Names are compared exactly, case-sensitive, through List.Contains. Names A, B, A give one
      // duplicate message. A blank name gives a message for each blank entry and is not added to
      // the list.
      if (settings.LatestImageSettingsEntities != null)
      {

        var settingsNames = new List<string>();

        bool containsDuplicateNames = false;
        bool horizonProjectionEnabled = false;
        bool containsKeogram = false;
        bool containsStackedImage = false;
        bool containsTelescopeMarkersOnLatestImage = false;

        foreach (var latestImageSettings in settings.LatestImageSettingsEntities)
        {
          validationViolations.AddRange(ValidateLatestImageSettingsEntity(latestImageSettings));

          if (string.IsNullOrWhiteSpace(latestImageSettings.LatestImageSettingName))
          {
            validationViolations.Add("One of the latest / processed image settings does not have a unique name to be displayed in the latest image tabs. Please enter unique names for each latest image settings. ");
          }
          else if (settingsNames.Contains(latestImageSettings.LatestImageSettingName))
          {
            containsDuplicateNames = true;
          }
          else
          {
            settingsNames.Add(latestImageSettings.LatestImageSettingName);
          }

          if (latestImageSettings.CreateHorizontProjection)
            horizonProjectionEnabled = true;

          if (latestImageSettings.LatestImageCreateKeogram)
            containsKeogram = true;

          if (latestImageSettings.LatestImageShowTelescopeMarker)
            containsTelescopeMarkersOnLatestImage = true;

          if (latestImageSettings.LatestImageCreateStackedImage)
            containsStackedImage = true;
        }

        if (containsDuplicateNames)
        {
          validationViolations.Add("One of the latest / processed image settings has the same name as another setting which is not allowed. Please enter unique names for each latest image and processed image settings.");
        }

        // Each flag above is set if any entry uses the feature. A message is added only when the
        // matching main switch is off.
        if (!settings.LatestImageEnableKeograms && containsKeogram)
          validationViolations.Add("You defined at least one latest image or processed image setting which should include a keogram but need to restart SyvoMex for the settings to take effect. Or deiable keograms in the settings for all latest image and processed image settings.");

        if (!settings.LatestImageEnableHorizontProjection && horizonProjectionEnabled)
          validationViolations.Add("You defined at least one latest image or processed image setting with horizont projection but the main settingis off. Please restart SyvoMex. Or deactivate horizonz projection for all latest image and processed image settings.");

        if (!settings.LatestImageEnableImageStacking && containsStackedImage)
          validationViolations.Add("You defined at least one latest image or processed image setting with latest image stacking enabled which is not active. Please restart SyvoMex. Or deactivate latest image stacking for all latest images.");

        if (containsTelescopeMarkersOnLatestImage && !settings.TelescopePositionMarkerEnable)
          validationViolations.Add("You defined at least one latest image setting which should include the position of the telescope but the main setting is off. Please restart SyvoMex or deactivate the showing of the telescope position on the latest images.");

      }


      // Same name rules as for the latest-image entries, applied to triggers, plus each trigger's
      // own expression check.
      if (settings.TriggerEntities != null)
      {
        var triggerNames = new List<string>();

        bool containsDuplicateNames = false;

        foreach (var triggerSettings in settings.TriggerEntities)
        {
          validationViolations.AddRange(ValidateTriggerEntity(triggerSettings));

          if (string.IsNullOrWhiteSpace(triggerSettings.TriggerName))
          {
            validationViolations.Add("One of the trigger settings does not have a unique name to be displayed in the trigger settings tab. Please enter unique names for each trigger settings. ");
          }
          else if (triggerNames.Contains(triggerSettings.TriggerName))
          {
            containsDuplicateNames = true;
          }
          else
          {
            triggerNames.Add(triggerSettings.TriggerName);
          }
        }

        if (containsDuplicateNames)
        {
          validationViolations.Add("One of the trigger settings has the same name as another setting which is not allowed. Please enter unique names for each setting under the trigger settings.");
        }

      }



      // Output size, header, footer and subframe geometry must all be even, and IsEven lets 0
      // through.
      if (!IsEven(settings.ProcessedImageOutputImageWidth))
      {
        validationViolations.Add("The processed image output width is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }

      if (!IsEven(settings.ProcessedImageHeaderHeightPixel))
      {
        validationViolations.Add("The processed image output header height is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }

      if (!IsEven(settings.ProcessedImageFooterHeightPixel))
      {
        validationViolations.Add("The processed image output footer height is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }

      if (!IsEven(settings.SubframeWidth))
      {
        validationViolations.Add("The size of the subframe width is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }

      if (!IsEven(settings.SubframeHeight))
      {
        validationViolations.Add("The size of the subframe height is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }
      if (!IsEven(settings.SubframeTopLeftX))
      {
        validationViolations.Add("The size of the subframe top left x is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }
      if (!IsEven(settings.SubframeTopLeftY))
      {
        validationViolations.Add("The size of the subframe top left y is set to an uneven integer. Only even integers can be entered here. Please change the settings under image processing.");
      }


      // The message boxes in this block only inform and add no violations.
      if (showWarningMessages)
      {
        //  Note that GetInitialValue would return null if the sessing was started with no pre-existing settings.
        //  I.e this will only trigger for persisted warning messages.
        object initialValue = settings.GetInitialValue(nameof(settings.ExternalSoftwareUseBacklash));
        // Compares with the value as loaded, not the current one, so changing the backlash option
        // during the session does not change whether this message appears.
        if (settings.CaptureSubframe && initialValue != null &&
        (bool)initialValue == false)
        {
          MessageBox.Show(
              "You are using subframes with Sharpcap or Autostakkert. Please make sure that at least one Processed or Latest Image setttings is activate and creates an image with " + settings.ProcessedImageOutputImageWidth + "x" + settings.ProcessedImageOutputImageHeight + " (width x height in the settings under processed / latest images). Enable FITS header creation before and disable afterwards",
              "Settings potentially incompatible",
              MessageBoxButton.OK,
              MessageBoxImage.Information);
        }

        // Shown on every call with warnings while raw array logging is on.
        if (settings.LogRawImageArray)
        {

          MessageBox.Show("You selected to log the raw image pixel values. The log file will become very large really fast. It is not recomended to switch this on for normal usage, only for brief periods of development and afterwards delete the log files.",
                                   "Potential Performance Issue",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Warning);
        }


        // Null for a session started without pre-existing settings (see above)
        var initialHorizontProjectionValue = settings.GetInitialValue(nameof(settings.LatestImageEnableHorizontProjection)) as bool?;

        // A missing snapshot turns into null through the bool? cast, and null == false is false,
        // so the keogram warning is skipped for sessions without loaded settings.
        if (settings.LatestImageEnableKeograms && initialHorizontProjectionValue == false)
        {
          //this condition will warn for every single save, but only when pressing apply and having this feature seleceted
          bool keogramDefinedInLatestSettings = false;

          // A keogram counts only on an entry that also saves its latest image.
          if (settings.LatestImageSettingsEntities != null)
            keogramDefinedInLatestSettings = settings.LatestImageSettingsEntities.Any(l => l.LatestImageCreateKeogram && l.SaveLatestImage);

          if (!keogramDefinedInLatestSettings)
          {
            MessageBox.Show(
                "You chose to create keograms in the setting but did not select to create the keogram from any of the latest images or the processed image. Keograms will not be created",
                "Settings potentially incompatible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
          }
        }

        // Only exactly 0 for both coordinates counts as unset; any other pair passes.
        if ((settings.ObservationLattitude == 0 && settings.ObservationLongitude == 0))
        {
          MessageBox.Show("You have not set a valid observation location used to calculate for example azimuth and altitude corrdinates of the field of view center, meteor positions or to show the horizon. Please check the settings.",
                                  "Settings potentially incompatible",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Warning);
        }

      }



      // The acquisition folder is always required. A null path throws in DirectoryInfo and is
      // reported as invalid rather than missing.
      try
      {
        if (!new DirectoryInfo(settings.AcquisitionFileDirectory).Exists)
        {
          validationViolations.Add("The path where the acquisition assumes incoming camera files is not existing. Please select a directory to import image files from the currently selected camera.");
        }
      }
      catch (Exception)
      {
        validationViolations.Add("The name of folder in which the acquisition assumes incoming camera files is not valid. Please select a directory to import image files from the currently selected camera.");
      }

      // Output folders are checked only for enabled stages, so a disabled stage may keep a stale
      // path.
      if (settings.RunProcessing)
      {
        try
        {
          if (!new DirectoryInfo(settings.ProcessingOutputFolderPath).Exists)
          {
            validationViolations.Add("The process processsing has been activated, but the output folder does not exist. Please select an existing processing output folder.");
          }
        }
        catch (Exception)
        {
          validationViolations.Add("The output folder for image processing is not valid. Please select a valid directory.");
        }
      }

      if (settings.RunDetection)
      {

        try
        {
          if (!new DirectoryInfo(settings.DetectionOutputFolder).Exists)
          {
            validationViolations.Add("The process detection has been activated, but the output folder does not exist. Please select an existing processing output folder.");
          }
        }
        catch (Exception)
        {
          validationViolations.Add("The output folder for image detection is not valid. Please select a valid directory.");
        }
      }

      // Originals need an existing folder when they are kept, or archived by the raw file reader.
      if ((settings.KeepOriginalFiles) ||
          ((settings.CameraTypeInUse == CameraType.RawFileReader) && settings.RawFileReaderCameraArchiveOriginal))
      {
        try
        {
          if (!new DirectoryInfo(settings.OriginalFilesKeepFolder).Exists)
          {
            validationViolations.Add("The process saving original files has been activated, but the output folder does not exist. Please select an existing output folder for original files.");
          }
        }
        catch (Exception)
        {
          validationViolations.Add("The output folder for original files is not valid. Please select a valid directory.");
        }
      }

      // An empty logging directory means the settings folder (see LoggingService)
      if (settings.EnableLogging && !string.IsNullOrWhiteSpace(settings.LoggingDirectory))
      {
        try
        {
          if (!new DirectoryInfo(settings.LoggingDirectory).Exists)
          {
            validationViolations.Add("The logging is switched on and a logging directory has been selected, but directory does not exist. Please select an existing directory to keep the logs.");
          }
        }
        catch (Exception)
        {
          validationViolations.Add("The output folder for logging files is not valid. Please select a valid directory.");
        }
      }

      // The video folder is optional and only checked when set.
      if (string.IsNullOrWhiteSpace(settings.ImageProcessingOutputVideoSaveFolder) == false)
      {
        try
        {
          if (!new DirectoryInfo(settings.ImageProcessingOutputVideoSaveFolder).Exists)
          {
            validationViolations.Add("The directory where videos will be saved does not exist. Please select an existing directory to keep the videos.");
          }
        }
        catch (Exception)
        {
          validationViolations.Add("The output folder for videos files is not valid. Please select a valid directory.");
        }
      }

      // These only require the paths to be set. Existence is checked above only for stages that
      // run.
      if (settings.ManageProcessingFolder && string.IsNullOrWhiteSpace(settings.ProcessingOutputFolderPath))
      {
        validationViolations.Add("Folder management has been activated for the out put folder but no directory is set for the processed images. Please uncheck manage folders or select a directory.");
      }

      if (settings.ManageDetectionFolder && string.IsNullOrWhiteSpace(settings.DetectionOutputFolder))
      {
        validationViolations.Add("Folder management has been activated for the detection folder but no directory is set for the detection images. Please uncheck manage folders or select a directory.");
      }

      if (settings.ManageOriginalsFolder && string.IsNullOrWhiteSpace(settings.OriginalFilesKeepFolder))
      {
        validationViolations.Add("Folder management has been activated for the original files folder but no directory is set for the originals. Please uncheck manage folders or select a directory.");
      }



      // Video creation needs processing to run and a non-Continuous acquisition mode. Since the
      // defaults use Continuous, enabling videos fails until the mode is changed.
      if (settings.RunProcessing == false && settings.ImageProcessingOutputCreateVideo)
      {
        validationViolations.Add("You have not selected to execute image processing but created videos. This is not a possible combination, since videos are created by image processing. Please select to run image processing or turn of the creation of videos.");
      }

      if (settings.ContinuousAcquisitionMode == ContinuousAcquisitionMode.Continuous)
      {
        if (settings.ImageProcessingOutputCreateVideo)
          validationViolations.Add("Creation of videos is not allowed when video aquisition is set to many clips. Creation of videos requires one continues aquisition of unlimited length and there needs to be a stopping time in the settings. Please either switch off creation of videos or change the settings for continous aquisition to allow the creation of videos.");

      }


      // True only when no violations were collected, and the message boxes never affect the
      // result.
      return validationViolations.Count == 0;
    }


    #endregion


    /// <summary>
    /// COM interop declaration of the shell link interface. The methods must stay in this exact
    /// order, because calls are dispatched by vtable slot, not by name. CreateStartShortcut calls
    /// SetDescription, SetPath and SetArguments.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLink
    {
      /// <summary>
      /// Out strings are written into the caller's StringBuilder, whose capacity must cover the
      /// length argument passed with it.
      /// </summary>
      void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, out IntPtr findData, int flags);
      void GetIDList(out IntPtr idList);
      void SetIDList(IntPtr idList);
      void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
      void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
      void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
      void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
      void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
      void GetHotkey(out short hotkey);
      void SetHotkey(short hotkey);
      void GetShowCmd(out int showCmd);
      void SetShowCmd(int showCmd);
      void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int iconPathLength, out int iconIndex);
      void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
      void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
      void Resolve(IntPtr windowHandle, int flags);
      /// <summary>
      /// SetPath is declared last because it is the last slot of the interface, and moving it up
      /// would make calls reach a different native method.
      /// </summary>
      void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

  }
}
