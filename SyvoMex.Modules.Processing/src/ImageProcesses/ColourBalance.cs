/*
 * Applies per-channel red, green and blue gains and a pedestal removal to an image's raw sensor
 * data. RunProcess reads six inputs from the ImageProcessEntity and picks the parallel or
 * single-threaded ImageProcessing routine. It then stores, as the entity's result, a copy of the
 * original image carrying the new pixel data.
 */
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    /// <summary>
    /// Colour Balance
    /// </summary>
    public class ColourBalance : IImageProcess
    {
        /// <summary>
        /// Mutable static, so ProcessId returns whatever value it holds at the time of the call.
        /// </summary>
        public static int Id = 21;
        private readonly string _name = "Colour Balance";

        public ColourBalance()
        {
        }

        public int ProcessId => Id;

        public string ProcessName => _name;

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            // The work runs on a thread-pool thread, and the result is stored only after it
            // completes.
            ImageEntity result = await Task.Run(() =>
            {
                // These casts unbox, so a missing value or one stored as another type throws, the
                // task faults and SetResult is never reached.
                int red = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceRed.Id);
                int green = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceGreen.Id);
                int blue = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceBlue.Id);
                int removePrestalAmount = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceRemovePedestal.Id);
                bool imageMirroredHorizontal = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceImageMirroredHorizontal.Id);
                bool imageMirroredVertical = (bool)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.ColourBalanceImageMirroredVertical.Id);

                int[] processedData;
                // maxDegreeOfParallelism is used only in this parallel branch.
                if (useMultiCoreProcessing)
                {
                    processedData = ImageProcessing.ApplySensorGainsParallel(imageProcessEntity.OriginalImageEntity.ImageData, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.BitsPerPixel, imageProcessEntity.OriginalImageEntity.CameraSensorType, red, green, blue, removePrestalAmount, imageMirroredHorizontal, imageMirroredVertical, maxDegreeOfParallelism);
                }
                else
                {
                    processedData = ImageProcessing.ApplySensorGains(imageProcessEntity.OriginalImageEntity.ImageData, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.BitsPerPixel, imageProcessEntity.OriginalImageEntity.CameraSensorType, red, green, blue, removePrestalAmount, imageMirroredHorizontal, imageMirroredVertical);
                }

                // Pixels always come from OriginalImageEntity, together with its width, bit depth
                // and sensor type.
                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(processedData, null, null);
            });

            imageProcessEntity.SetResult(result, null, null);
        }
    }
}
