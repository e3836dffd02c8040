/*
 * Periodically prunes up to three configured output folders. It deletes matching files either by
 * age or until their total size fits a limit, and can then remove subdirectories left empty. The
 * constructor builds one rule per folder from the settings and starts a one-shot timer. Each timer
 * callback applies any pending settings, runs ManageFolder for every rule, publishes a
 * notification and re-arms the timer. ManageFolder lists matching files by timestamp through
 * GetFilesInFolder and hands them to DeleteExpiredFiles or DeleteSpaceHoggingFiles. Both pass the
 * directories they touched to DeleteEmptySubFolders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using BitFactory.Logging;
using Prism.Events;

namespace SyvoMex.Modules.SharedServices.Services
{
    public class FolderManagementService : IFolderManagementService
    {
        #region -- Member variables and Constructor --
        private readonly IEventAggregator _eventAggregator;
        private readonly IExceptionHandlingService _exceptionHandlingService;
        /// <summary>
        /// One entry per managed folder, rebuilt from scratch by InitializeSettings. The timer
        /// callback iterates it in order, one ManageFolder call per entry.
        /// </summary>
        private List<FolderManagementSettings> _folderManagementSettings = new List<FolderManagementSettings>();

        #region Default Settings

        private SettingsEntity _settings;
        /// <summary>
        /// Raised by UpdateSettings and cleared by InitializeSettings. The timer callback uses it
        /// to rebuild the folder rules at the start of its next run rather than when the event
        /// arrives.
        /// </summary>
        private bool _updateFolderManagementSettings;
        /// <summary>
        /// Running total since construction, fed by ManageFolder results, so it counts deleted
        /// directories as well as deleted files.
        /// </summary>
        private int _deletedFilesSinceStartup;
        /// <summary>
        /// The 5000 default is never used as a due time, because the constructor calls
        /// InitializeSettings before creating the timer and that call overwrites this value.
        /// </summary>
        private int _checkFolderPeriodicityInMilliseconds = 5000;

        #endregion

        /// <summary>
        /// Created with an infinite period, so it fires once per arming; the callback re-arms it at
        /// its end, which keeps two cycles from running at once.
        /// </summary>
        private readonly Timer _folderManagementCyclicTimer;

        public FolderManagementService(IEventAggregator eventAggregator, IExceptionHandlingService exceptionHandlingService, SettingsEntity settings)
        {
            _eventAggregator = eventAggregator;
            _exceptionHandlingService = exceptionHandlingService;
            _settings = settings;

            // Must run before the timer is created on the next line, since it sets the due time
            // the timer starts with.
            InitializeSettings(settings);
            _eventAggregator.GetEvent<SettingsUpdatedEvent>().Subscribe(UpdateSettings);

            _folderManagementCyclicTimer = new Timer(FolderManagementCyclicCallback, null, _checkFolderPeriodicityInMilliseconds, Timeout.Infinite);
        }

        #endregion

        #region -- Public methods --

        /// <summary>
        /// Called through the SettingsUpdatedEvent subscription. It only stores the settings and
        /// raises the flag, so folders are not touched until the next timer cycle picks them up.
        /// </summary>
        public void UpdateSettings(SettingsEntity newSettings)
        {
            _settings = newSettings;
            _updateFolderManagementSettings = true;
        }

        #endregion

        #region -- Private methods --

        private void InitializeSettings(SettingsEntity settings)
        {
            // Cycle length comes from _settings rather than the parameter; the two are the same
            // object in both callers. For example, 60 seconds becomes a 60000 ms due time, and 0
            // makes the next cycle start immediately.
            _checkFolderPeriodicityInMilliseconds = _settings.FolderManagementCycleSeconds * 1000;

            #region Save original files folder management settings

            // Clearing first means a folder that is no longer enabled, or whose path became blank,
            // drops out of management entirely.
            _folderManagementSettings.Clear();

            if (settings.ManageOriginalsFolder)
            {
                if (!string.IsNullOrWhiteSpace(settings.OriginalFilesKeepFolder))
                {
                    // Each enum member name becomes a lowercase extension with a leading dot, so a
                    // member named Abc matches files ending in ".abc". GetFilesInFolder lowercases
                    // file extensions before comparing, so matching ignores case.
                    var saveOriginalFilesExtensions = Enum.GetNames(typeof(FitsFileExtension)).Select(e => @"." + e.ToLower()).ToList();
                    _folderManagementSettings.Add(new FolderManagementSettings(
                        settings.OriginalsFolderManagementStrategy,
                        settings.OriginalsFolderManagementMaxSizeMegabyte,
                        settings.OriginalsFolderManagementNumberOfDaysToExpiry,
                        settings.OriginalFilesKeepFolder,
                        true,
                        saveOriginalFilesExtensions,
                        true
                        ));
                }
            }

            #endregion

            #region Save image processing result files folder management settings

            if (settings.ManageDetectionFolder)
            {
                if (!string.IsNullOrWhiteSpace(settings.DetectionOutputFolder))
                {
                    var saveProcessingResultFilesExtensions = Enum.GetNames(typeof(FitsFileExtension)).Select(e => @"." + e.ToLower()).ToList();
                    // The detection folder matches both the FitsFileExtension and the
                    // ImageOutputFormat extensions; the processing folder below uses image and
                    // video formats instead.
                    saveProcessingResultFilesExtensions.AddRange(Enum.GetNames(typeof(ImageOutputFormat)).Select(e => @"." + e.ToLower()));
                    _folderManagementSettings.Add(new FolderManagementSettings(
                        settings.DetectionFolderManagementStrategy,
                        settings.DetectionFolderManagementMaxSizeMegabyte,
                        settings.DetectionFolderManagementNumberOfDaysToExpiry,
                        settings.DetectionOutputFolder,
                        true,
                        saveProcessingResultFilesExtensions,
                        true
                        ));
                }
            }

            #endregion

            #region Save video processing result files folder management settings

            if (settings.ManageProcessingFolder)
            {
                if (!string.IsNullOrWhiteSpace(settings.ProcessingOutputFolderPath))
                {
                    var saveProcessingResultFilesExtensions = Enum.GetNames(typeof(ImageOutputFormat)).Select(e => @"." + e.ToLower()).ToList();
                    saveProcessingResultFilesExtensions.AddRange(Enum.GetNames(typeof(VideoOutputFormat)).Select(e => @"." + e.ToLower()));

                    _folderManagementSettings.Add(new FolderManagementSettings(
                        settings.ProcessingFolderManagementStrategy,
                        settings.ProcessingFolderManagementMaxSizeMegabyte,
                        settings.ProcessingFolderManagementNumberOfDaysToExpiry,
                        settings.ProcessingOutputFolderPath,
                        true,
                        saveProcessingResultFilesExtensions,
                        true
                        ));
                }
            }

            #endregion

            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>(@"FolderManagementService: settings have been updated", MessageOrigin.General, LogSeverity.Debug));
            // Cleared only after the rebuild, so a callback that sees the flag rebuilds once and
            // later cycles reuse the list.
            _updateFolderManagementSettings = false;
        }

        private void FolderManagementCyclicCallback(Object stateObj)
        {
            var message = "";
            try
            {
                // If necessary, initialize the service with updated settings
                if (_updateFolderManagementSettings)
                {
                    // Rebuilding inside the callback keeps the list from being replaced while the
                    // foreach below is walking it.
                    InitializeSettings(_settings);
                }

                // Apply folder management to the directories
                var deletedFilesInCycle = 0;
                // The loop sits inside the try, so an exception in one folder skips the remaining
                // folders for this cycle but still reaches the notification and the timer reset.
                foreach (var folderParameters in _folderManagementSettings)
                {
                    var deletedFilesInFolder = ManageFolder(folderParameters);
                    deletedFilesInCycle += deletedFilesInFolder;
                    _deletedFilesSinceStartup += deletedFilesInFolder;
                }

                // Create message to show
                message = $"{"Performed folder management check: "}{DateTime.Now.ToString("u", CultureInfo.CurrentCulture)}, {deletedFilesInCycle} item(s) deleted during this check.  Since startup a total of {_deletedFilesSinceStartup}";
            }
            catch (Exception ex)
            {
                // The exception is wrapped and handed on with the LogNotifyRecover policy instead
                // of being rethrown. That keeps the callback alive so the timer below is still
                // re-armed.
                _exceptionHandlingService.HandleException(new ApplicationException($"{@"FolderManagementService exception: "}{ex.Message}", ex), ExceptionHandlingPolicy.LogNotifyRecover, MessageOrigin.General);
                message = $"{"Performed folder management check failed: "}{DateTime.Now.ToString("u", CultureInfo.CurrentCulture)}{@". See messages log for details."}";
            }

            // Published on every cycle, with either the summary or the failure text.
            _eventAggregator.GetEvent<NotificationEvent>().Publish(new Tuple<string, string>(message, ""));

            // Reset timer
            _folderManagementCyclicTimer.Change(_checkFolderPeriodicityInMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Returns the number of files plus directories removed from one folder. An unknown
        /// strategy throws, and the callback's catch handles it.
        /// </summary>
        private int ManageFolder(FolderManagementSettings folderManagementSettings)
        {
            // Get all the files in the folder that match the settings
            var folderFiles = GetFilesInFolder(folderManagementSettings.FullFolderName, folderManagementSettings.FileExtensionsToInclude, folderManagementSettings.IncludeSubFolders);

            // Execute the desired folder management strategy
            switch (folderManagementSettings.FolderManagementStrategy)
            {
                case FolderManagementStrategy.ExpiryDate:
                    return DeleteExpiredFiles(folderFiles, folderManagementSettings.MaxDays, folderManagementSettings.DeleteEmptySubFolders, folderManagementSettings.FullFolderName);

                case FolderManagementStrategy.FolderSize:
                    return DeleteSpaceHoggingFiles(folderFiles, folderManagementSettings.MaxFolderSizeMegabyte, folderManagementSettings.DeleteEmptySubFolders, folderManagementSettings.FullFolderName);

                default:
                    throw new ApplicationException(@"Wrong enumeration value in FolderManagementService.ManageFolder()");
            }
        }

        /// <summary>
        /// Walks the list from its last key back to its first, adding each file's size to a running
        /// total. Every file that pushes the total over the limit is deleted, and so is every file
        /// after it, because deleted sizes stay in the total. For example, with a 10 MB limit and
        /// files of 4, 4 and 4 MB from the end, the first two are kept and the third (total 12 MB)
        /// is deleted. Only files matching the folder's extensions count toward the size.
        /// </summary>
        private int DeleteSpaceHoggingFiles(SortedList<DateTime, FileInfo> sortedDictionaryWithFiles, int maxFolderSizeMegabyte, bool deleteEmptySubFolders, string folderName)
        {
            // Convert max folder size in megabytes to size in bytes: 
            var maxFolderSizeBytes = maxFolderSizeMegabyte * 1024d * 1024d;

            // Delete files exceeding the max folder size
            long folderSizeInBytes = 0;
            // Distinct directories of deleted files, collected so only those are checked for
            // emptiness afterwards.
            var directoriesWithFilesDeleted = new List<string>();
            var deletedFilesInFolder = 0;
            foreach (var file in sortedDictionaryWithFiles.Reverse())
            {
                folderSizeInBytes += file.Value.Length;
                if (folderSizeInBytes > maxFolderSizeBytes)
                {
                    var directoryName = file.Value.DirectoryName;
                    if (directoryName != null && !directoriesWithFilesDeleted.Contains(directoryName))
                    {
                        directoriesWithFilesDeleted.Add(file.Value.DirectoryName);
                    }
                    file.Value.Delete();
                    deletedFilesInFolder++;
                }
            }

            // Remove sub-directories that are empty if desired to do so:
            var deletedDirectoriesInFolder = 0;
            if (deleteEmptySubFolders)
            {
                deletedDirectoriesInFolder = DeleteEmptySubFolders(directoriesWithFilesDeleted, folderName);
            }

            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>($"Folder size management @ {folderName}: {deletedFilesInFolder} file(s) deleted and {deletedDirectoriesInFolder} subdirectories(s) deleted", MessageOrigin.General, LogSeverity.Debug));

            return deletedFilesInFolder + deletedDirectoriesInFolder;
        }

        /// <summary>
        /// Walks keys in list order and stops at the first key at or after the cutoff. Every
        /// earlier file is deleted, so this depends on the list being in ascending date order.
        /// </summary>
        private int DeleteExpiredFiles(SortedList<DateTime, FileInfo> sortedDictionaryWithFiles, int maxDays, bool deleteEmptySubFolders, string folderName)
        {
            // Calculate the earliest valid date:
            var earliestValidDate = DateTime.UtcNow.AddDays(-maxDays);

            // Delete all files older than the earliest valid date
            var directoriesWithFilesDeleted = new List<string>();

            var deletedFilesInFolder = 0;
            foreach (var fileInfo in sortedDictionaryWithFiles)
            {
                if (fileInfo.Key >= earliestValidDate) break;

                var directoryName = fileInfo.Value.DirectoryName;
                if (directoryName != null && !directoriesWithFilesDeleted.Contains(directoryName))
                {
                    directoriesWithFilesDeleted.Add(fileInfo.Value.DirectoryName);
                }
                fileInfo.Value.Delete();
                deletedFilesInFolder++;
            }

            // Remove sub-directories that are empty if desired to do so:
            var deletedDirectoriesInFolder = 0;
            if (deleteEmptySubFolders)
            {
                deletedDirectoriesInFolder = DeleteEmptySubFolders(directoriesWithFilesDeleted, folderName);
            }

            _eventAggregator.GetEvent<LogMessageEvent>().Publish(new Tuple<string, MessageOrigin, LogSeverity>($"Time retention management @ {folderName}: {deletedFilesInFolder} file(s) deleted, {deletedDirectoriesInFolder} subdirectories(s) deleted", MessageOrigin.General, LogSeverity.Debug));

            return deletedFilesInFolder + deletedDirectoriesInFolder;
        }

        /// <summary>
        /// Only directories that directly held a deleted file are considered, so parents that
        /// become empty as a result stay in place. The managed root is excluded by exact string
        /// match.
        /// </summary>
        private int DeleteEmptySubFolders(List<string> subDirectoriesWithFilesBeingDeleted, string uppermostDirectory)
        {
            var deletedDirectoriesInFolder = 0;
            // Deferred query, evaluated when the foreach below walks it.
            var               folderNamesToCheck = from d in subDirectoriesWithFilesBeingDeleted where d != uppermostDirectory select d;
            foreach (var dirName in folderNamesToCheck)
            {
                var dirInfo = new DirectoryInfo(dirName);
                // A directory may already be gone, for example removed externally, so it is
                // skipped rather than failing.
                if (dirInfo.Exists)
                {
                    // If there are any files left, go to the next subdirectory with files being deleted...
                    var anyFilesLeft = dirInfo.EnumerateFiles("*.*", SearchOption.AllDirectories).Any();
                    if (anyFilesLeft) continue;

                    // If there are no files left but there are still subdirectories left, 
                    // go to the next subdirectory with files being deleted
                    var anySubFoldersLeft = dirInfo.EnumerateDirectories("*.*", SearchOption.AllDirectories).Any();
                    // The two checks above leave Delete(false) only directories with no files or
                    // subdirectories at any depth.
                    if (anySubFoldersLeft) continue;

                    // If neither files nor subdirectories are left, delete the subdirectory, albeit non-recursively ;-)
                    dirInfo.Delete(false);
                    deletedDirectoriesInFolder++;
                }
            }
            return deletedDirectoriesInFolder;
        }

        /// <summary>
        /// Returns the folder's files keyed by the timestamp from GetUtcDateTimeFromFileInfo. A
        /// blank or missing folder yields an empty list, so the strategies delete nothing.
        /// </summary>
        private SortedList<DateTime, FileInfo> GetFilesInFolder(string fullFolderName, List<string> fileExtensionsToInclude, bool includeSubFolders)
        {
            // SortedList.Add throws when its comparer reports two keys as equal, so files sharing
            // a timestamp can only both be added through this DuplicateKeyComparer.
            var sortedDictionaryWithFiles = new SortedList<DateTime, FileInfo>(new DuplicateKeyComparer<DateTime>());
            if (string.IsNullOrWhiteSpace(fullFolderName))
            {
                return sortedDictionaryWithFiles;
            }

            var dirInfo = new DirectoryInfo(fullFolderName);
            // Acts as an if: the break below ends it after one pass.
            while (dirInfo.Exists)
            {
                // Files without an extension have an empty Extension and never match the list.
                var files = dirInfo.EnumerateFiles("*.*", includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => fileExtensionsToInclude.Contains(f.Extension.ToLower()));
                foreach (var file in files)
                {
                    sortedDictionaryWithFiles.Add(file.GetUtcDateTimeFromFileInfo(), file);
                }
                break;
            }
            return sortedDictionaryWithFiles;
        }

        #endregion
    }
}
