/*
 * Subtracts a dark frame from the original image element by element, either sequentially or in
 * parallel. It stores a clone of the original entity carrying the subtracted data as the process
 * result.
 */
using System;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class DarkFrameSubtraction : IImageProcess
    {
        #region constructor

        public DarkFrameSubtraction() { }

        #endregion

        //private fields
        private readonly string _processName = "Dark frame subtraction";

        //properties
        public static int Id = 2;

        public int ProcessId
        {
            get { return Id; }
        }

        public string ProcessName
        {
            get { return _processName; }
        }

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            ImageEntity result = await Task.Run(() =>
            {
                // The parameter stored under the dark-frame path id holds an already loaded
                // ImageEntity, not a path string; the cast throws if it holds anything else.
                ImageEntity imageEntity = (ImageEntity)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.DarkFrameImagePath.Id);
                ImageEntity darkFrame = imageEntity;
                int[] subtractedImageData;
                if (useMultiCoreProcessing)
                {
                    subtractedImageData = ImageProcessing.SubtractArraysParallel(imageProcessEntity.OriginalImageEntity.ImageData, darkFrame.ImageData, maxDegreeOfParallelism);
                }
                else
                {
                    subtractedImageData = ImageProcessing.SubtractArrays(imageProcessEntity.OriginalImageEntity.ImageData, darkFrame.ImageData);
                }
                // The result is cloned from the original entity, not from the dark frame, and is
                // given the subtracted array.
                ImageEntity subtractedImageEntity = imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(subtractedImageData);
                return subtractedImageEntity;
            });
            imageProcessEntity.SetResult(result, null, null);
        }
    }
}
