/*
 * Contract for one image processing step with a numeric id and a name. RunProcess works on an
 * ImageProcessEntity using a multicore switch and a parallelism limit.
 */
using SyvoMex.Common.Infrastructure.Entities;
using System.Threading.Tasks;

namespace SyvoMex.Common.Infrastructure.Interfaces
{
    /// <summary>
    /// Generic contract for an image process
    /// </summary>
    public interface IImageProcess
    {
        int ProcessId { get; }
        string ProcessName { get; }
        Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism);
    }
}
