/*
 * Bundles the options for managing one folder: the strategy, a size limit in megabytes, an age
 * limit in days, the folder path, whether subfolders are included, which file extensions count and
 * whether empty subfolders are removed. All of them are set once in the constructor and can only
 * be read afterwards.
 */
using System.Collections.Generic;

namespace SyvoMex.Common.Infrastructure
{
    public class FolderManagementSettings
    {
        public FolderManagementSettings(FolderManagementStrategy folderManagementStrategy, int maxFolderSizeMegabyte, int maxDays, string fullFolderName, bool includeSubFolders, List<string> fileExtensionsToInclude, bool deleteEmptySubFolders)
        {
            FolderManagementStrategy = folderManagementStrategy;
            MaxFolderSizeMegabyte = maxFolderSizeMegabyte;
            MaxDays = maxDays;
            FullFolderName = fullFolderName;
            IncludeSubFolders = includeSubFolders;
            FileExtensionsToInclude = fileExtensionsToInclude;
            DeleteEmptySubFolders = deleteEmptySubFolders;
        }

        public FolderManagementStrategy FolderManagementStrategy { get; }
        public int MaxFolderSizeMegabyte { get; }
        public int MaxDays { get; }
        public string FullFolderName { get; }
        public bool IncludeSubFolders { get; }
        /// <summary>
        /// Only the property is read-only; the list passed to the constructor is kept by reference,
        /// so its contents can still change.
        /// </summary>
        public List<string> FileExtensionsToInclude { get; }
        public bool DeleteEmptySubFolders { get; }
    }
}
