/*
 * The batch fix of image files from the original Oculus capture software: every FITS file of a
 * folder is read and written again under this program's file name scheme (prefix and sortable
 * UTC date, which folder management and the processing read back), keeping its original header.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SyvoMex.Common.Infrastructure;

namespace SyvoMex.Modules.SharedServices.Services
{
    public partial class FitsService
    {
        /// <summary>
        /// Converts the FITS files directly inside a folder (not its sub-folders) and returns the
        /// number of files written. Files that already carry the target name are left alone.
        /// </summary>
        private int FixOriginalFilesInFolder(string folderName, bool deleteOriginalFiles, string filenamePrefix)
        {
            var numOfConvertedFiles = 0;
            var fitsExtensions = Enum.GetNames(typeof(FitsFileExtension)).Select(e => "." + e.ToLower()).ToList();
            var prefix = string.IsNullOrWhiteSpace(filenamePrefix) ? string.Empty : filenamePrefix.Trim() + "-";

            var files = new DirectoryInfo(folderName).GetFiles()
                .Where(f => fitsExtensions.Contains(f.Extension.ToLower()))
                .ToList();

            foreach (var file in files)
            {
                // Check to cancel
                if (_isShutdownInProgress)
                {
                    break;
                }

                var imageEntity = LoadFitsFile(file.FullName, false, 1).GetAwaiter().GetResult();

                if (imageEntity == null)
                {
                    continue;
                }

                var utcObservationDateTime = imageEntity.TryGetObservationUtcDateTime();

                if (utcObservationDateTime == DateTime.MinValue)
                {
                    utcObservationDateTime = file.LastWriteTimeUtc;
                }

                var newFileName = Path.Combine(folderName,
                    prefix + utcObservationDateTime.ToString("yyyy-MM-ddTHH-mm-ss-fff", CultureInfo.InvariantCulture) + "Z" + file.Extension.ToLower());

                if (string.Equals(newFileName, file.FullName, StringComparison.OrdinalIgnoreCase) || File.Exists(newFileName))
                {
                    continue;
                }

                CreateAndSaveFitsFile(imageEntity, newFileName, false, false, 1).GetAwaiter().GetResult();

                if (deleteOriginalFiles)
                {
                    file.Delete();
                }

                numOfConvertedFiles++;
            }

            return numOfConvertedFiles;
        }
    }
}
