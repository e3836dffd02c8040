/*
 * Contract for reading and writing FITS image files and for batch-converting a folder of images,
 * where the batch task returns an int. Saving takes an overwrite flag, and image work takes a
 * multicore switch with a parallelism limit.
 */
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    public interface IFitsService
    {
        Task<int> BatchFixOriginalOculusSoftwareImageFiles(string folderName, bool includeSubFolders,
            bool deleteOriginalFiles, string filenamePrefix);

        Task CreateAndSaveFitsFile(ImageEntity imageEntity, string fileName, bool allowFileOverwrite,
            bool useMultiCoreProcessing, int maxDegreeOfParallelism);

        Task<ImageEntity> LoadFitsFile(string fileName, bool useMultiCoreProcessing, int maxDegreeOfParallelism);

    }
}
