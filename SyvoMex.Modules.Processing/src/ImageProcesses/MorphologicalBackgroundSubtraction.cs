/*
 * Estimates a smooth sky background and subtracts it from the image. RunProcess reads the radii
 * and tile step. ComputeBackgroundAsync then runs ring-shaped minimum filters for each radius in
 * order, followed by maximum filters in reverse order; each pass builds a fresh array from the
 * previous one. The result is flattened and subtracted from the original pixels, and the
 * difference is stored on the process entity together with the brightness grid. The sequential and
 * parallel paths compute identical values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class MorphologicalBackgroundSubtraction : IImageProcess
    {
        private readonly string processName = "Morphological background subtraction";
        Tuple<double, double>[,] gridBrightness;

        public static int Id = 4;
        public int ProcessId
        {
            get { return Id; }
        }

        public string ProcessName
        {
            get
            {
                return processName;
            }
        }

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfParallelism)
        {
            ImageEntity resultImageEntity = await Task.Run(async() => { 
                int[] radiusSizes = (int[])imageProcessEntity.GetInputParameterById(ImageProcessingParameters.MorphologicalBackgroundSubtractionRadii.Id);
                double tileStep = ((double)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.MorphologicalBackgroundTileStep.Id));
                // The grid has one cell per tile step along each axis, plus one; for example, a
                // 1000 by 800 image with tile step 100 gives 11 by 9.
                gridBrightness = new Tuple<double, double>[(int)Math.Truncate(imageProcessEntity.OriginalImageEntity.ImageWidth / tileStep) + 1, (int)Math.Truncate(imageProcessEntity.OriginalImageEntity.ImageHeight / tileStep) + 1];
                    
                int[] modifiedImageData = await ComputeBackgroundAsync(imageProcessEntity.OriginalImageEntity, radiusSizes, useMultiCoreProcessing, tileStep, maxDegreeOfParallelism);

                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(modifiedImageData);
            });

            imageProcessEntity.SetResult(resultImageEntity, 
                new Dictionary<int, object>() { { ImageProcessingParameters.MorphologicalBackgroundBrightnessOutputGrid.Id, gridBrightness } }, null);
        }


        internal async Task<int[]> ComputeBackgroundAsync(ImageEntity imageEntity, int[] radiusSizes, bool useMultiCoreProcessing, double tileStep, int maxDegreeOfParallelism)
        {
            // The array is indexed [x, y], so dimension 0 is the width and dimension 1 is the
            // height.
            int[,] modifiedImageData = await imageEntity.GetImageDataTwoDimensional();

            int width = modifiedImageData.GetLength(0);
            int height = modifiedImageData.GetLength(1);

            // Forward passes take the ring minimum, which removes small bright features, and each
            // pass reads the previous pass's output.
            for (int i = 0; i < radiusSizes.Length; i++)
            {
                if (useMultiCoreProcessing)
                    modifiedImageData = this.RankFilterParallel(modifiedImageData, width, height, radiusSizes[i], PassDirection.Forward, maxDegreeOfParallelism);
                else
                    modifiedImageData = this.RankFilter(modifiedImageData, width, height, radiusSizes[i], PassDirection.Forward);
            }
            // Backward passes then take the ring maximum with the radii reversed, so the largest
            // minimum is undone first; running minimum before maximum keeps the broad background
            // level.
            for (int i = radiusSizes.Length - 1; i >= 0; i--)
            {
                if (useMultiCoreProcessing)
                    modifiedImageData = this.RankFilterParallel(modifiedImageData, width, height, radiusSizes[i], PassDirection.Backward, maxDegreeOfParallelism);
                else
                    modifiedImageData = this.RankFilter(modifiedImageData, width, height, radiusSizes[i], PassDirection.Backward);
            }

            // The background is subtracted from the untouched original ImageData, not from the
            // filtered array.
            if (useMultiCoreProcessing)
                return ImageProcessing.SubtractArraysParallel(imageEntity.ImageData, ImageProcessing.FlattenMatrixParallel(modifiedImageData, maxDegreeOfParallelism), maxDegreeOfParallelism);

            return ImageProcessing.SubtractArrays(imageEntity.ImageData, ImageProcessing.FlattenMatrix(modifiedImageData));
        }

        /// <summary>
        /// Results go into a new array so every pixel reads unfiltered neighbours; updating in
        /// place would feed already filtered values into later pixels.
        /// </summary>
        private int[,] RankFilter(int[,] twoDimensionalImageData, int imageWidth, int imageHeight, int radius, PassDirection mode)
        {
            int[,] newImageData = new int[imageWidth, imageHeight];
            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    Tuple<int, int> minMaxValues = this.GetMinMaxValuesFromNeighbourPixels(twoDimensionalImageData, x, y, radius, imageWidth, imageHeight);
                    switch (mode)
                    {
                        case PassDirection.Forward:
                            newImageData[x, y] = minMaxValues.Item1;
                            break;
                        case PassDirection.Backward:
                            newImageData[x, y] = minMaxValues.Item2;
                            break;
                    }
                }
            }
            return newImageData;
        }

        private int[,] RankFilterParallel(int[,] twoDimensionalImageData, int imageWidth, int imageHeight, int radius, PassDirection mode, int maxDegreeOfParallelism)
        {
            int[,] newImageData = new int[imageWidth, imageHeight];
            // Each flat index maps to exactly one cell, so iterations write disjoint slots and
            // only read the input.
            System.Threading.Tasks.Parallel.For(0, imageWidth * imageHeight, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism }, i =>
            {
                // For example, with width 4, index 9 gives y = 2 and x = 1.
                int y = (int)Math.Truncate((double)i / imageWidth);
                int x = i - y * imageWidth;
                Tuple<int, int> minMaxValues = this.GetMinMaxValuesFromNeighbourPixels(twoDimensionalImageData, x, y, radius, imageWidth, imageHeight);
                switch (mode)
                {
                    case PassDirection.Forward:
                        newImageData[x, y] = minMaxValues.Item1;
                        break;
                    case PassDirection.Backward:
                        newImageData[x, y] = minMaxValues.Item2;
                        break;
                }
                
            });
            return newImageData;
        }

        /// <summary>
        /// Only the square ring at distance radius is sampled, not the filled square: radius 1
        /// gives 8 pixels, and radius 2 gives the 16 on the border of a 5 by 5 block. Ring cells
        /// outside the image are dropped, so edge pixels use fewer samples.
        /// </summary>
        public Tuple<int, int> GetMinMaxValuesFromNeighbourPixels(int[,] twoDimensionalImageData, int targetXIndex, int targetYIndex, int radius, int imageWidth, int imageHeight)
        {
            List<int> pixels = new List<int>();
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    // A cell is kept only when x or y equals plus or minus radius.
                    if ((x != -radius && x != radius) && (y != -radius && y != radius))
                    {
                        continue;
                    }
                    int newX = targetXIndex + x;
                    int newY = targetYIndex + y;
                    // The centre test matters only at radius 0, where the ring is the centre
                    // itself; nothing is then added, and Min throws InvalidOperationException on
                    // the empty list.
                    if((x != 0 || y != 0) && newX >= 0 && newX < imageWidth && newY >= 0 && newY < imageHeight)
                    {
                        pixels.Add(twoDimensionalImageData[newX, newY]);
                    }
                }
            }
            return new Tuple<int, int>(pixels.Min(), pixels.Max());
        }

        /// <summary>
        /// Forward selects the ring minimum and Backward the ring maximum.
        /// </summary>
        private enum PassDirection
        {
            Forward = 0, Backward = 1
        }
    }
}
