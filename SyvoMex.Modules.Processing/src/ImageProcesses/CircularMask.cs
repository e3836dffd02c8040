/*
 * Replaces every pixel outside a circle with a fixed fill brightness and keeps the rest.
 * RunProcess reads the radius, centre and fill from the process parameters on a worker thread. It
 * always stores a cloned entity holding the new pixel data. ApplyCircularMask converts the flat
 * pixel array to a matrix indexed by x and y, tests each pixel, then flattens it back.
 */
namespace SyvoMex.Modules.Processing.ImageProcesses
{
    using System;
    using System.Threading.Tasks;
    using SyvoMex.Common.Infrastructure;
    using SyvoMex.Common.Infrastructure.Entities;
    using SyvoMex.Common.Infrastructure.Interfaces;

    /// <seealso cref="SyvoMex.Common.Infrastructure.Interfaces.IImageProcess" />
    public class CircularMask : IImageProcess
    {
        /// <summary>
        /// ProcessId returns this static value shared by all instances.
        /// </summary>
        public static int Id = 13;

        private readonly string processName = MessageResources.avp(12776);

        public int ProcessId => Id;

        public string ProcessName => processName;

        /// <summary>
        /// Runs the process.
        /// </summary>
        /// <param name="imageProcessEntity">The image process entity.</param>
        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            int[] newImageData = await Task.Run(() =>
            {
                int circularMaskRadius = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CircularMaskRadius.Id);
                int circularMaskCentreX = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CircularMaskCentreX.Id);
                int circularMaskCentreY = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CircularMaskCentreY.Id);
                int circularMaskFillBrightness = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.CircularMaskFillBrightness.Id);

                // The centre X and Y parameters are passed as gapX and gapY, the circle's centre.
                return ApplyCircularMask(imageProcessEntity.OriginalImageEntity, circularMaskRadius, circularMaskCentreX, circularMaskCentreY, circularMaskFillBrightness);
            });

            imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(newImageData), null, null);
        }

        /// <summary>
        /// Applies the circular mask.
        /// </summary>
        /// <param name="imageEntity">The image entity.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="gapX">The gap x.</param>
        /// <param name="gapY">The gap y.</param>
        internal int[] ApplyCircularMask(ImageEntity imageEntity, int radius, int gapX, int gapY, int fillBrightness)
        {
            int height = imageEntity.ImageHeight;
            int width = imageEntity.ImageWidth;

            // Comparing squared distances avoids a square root per pixel.
            double cornerdist = radius * radius;

            // The matrix is indexed [x, y], matching the writes below.
            int[,] imgTmp = ImageProcessing.ReshapeToMatrix(imageEntity.ImageData, width, height);

            for (int y = 0;
                y < height;
                y++)
            {
                for (int x = 0;
                    x < width;
                    x++)
                {
                    int xdist = Math.Abs(x - gapX);
                    int ydist = Math.Abs(y - gapY);

                    double dist = (xdist * xdist) + (ydist * ydist);
                    // Pixels exactly on the circle are kept. Example: centre (100,100) with radius
                    // 50 keeps (130,140), since 900+1600 = 2500. It fills (131,140), since
                    // 961+1600 = 2561.
                    if (dist > cornerdist)
                    {
                        imgTmp[x, y] = fillBrightness;
                    }
                }
            }

            int[] newimagedata = ImageProcessing.FlattenMatrix(imgTmp);

            return newimagedata;
        }
    }
}
