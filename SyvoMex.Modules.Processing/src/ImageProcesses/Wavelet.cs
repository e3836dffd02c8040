/*
 * Reduces noise with an à trous wavelet decomposition. The frame is padded and smoothed repeatedly
 * with a 5×5 kernel whose taps spread twice as far at each level, and each level's input minus its
 * smoothed copy is kept as one detail layer. Each layer is then clipped to the pixel range, cut to
 * zero below a threshold taken from its own statistics, scaled by its level multiplier and summed
 * into the output. The length of the multiplier array sets both the number of layers and the
 * padding width, so the two stay tied together. RunProcess does the whole chain on a worker thread
 * and returns a clone of the input carrying the new pixel data.
 */
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class Wavelet : IImageProcess
    {
        public static int Id = 12;

        public int ProcessId => Id;

        #region UI BINDING PROPERTIES

        private readonly string _name = ImageProcessingStrings.NoiseFilterWavelet;

        public string ProcessName => _name;

        #endregion

        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            var resultImageEntity = await Task.Run(() => {

                // These casts unbox the stored parameters, so they must be a double array and a
                // boxed int; any other stored type throws InvalidCastException.
                var levelMutliplicators = (double[])imageProcessEntity.GetInputParameterById(ImageProcessingParameters.WaveletLevelMultiplicators.Id);
                var thresholdMultiple = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.WaveletLevelThresholdSigmaMultiple.Id);

                var originalImageWidth = imageProcessEntity.OriginalImageEntity.ImageWidth;
                var originalImageHeight = imageProcessEntity.OriginalImageEntity.ImageHeight;
                // Padding on each side is 2^n for n layers, e.g. 4 layers give 16; the widest tap
                // of the last level reaches exactly 2^n from a pixel, so every read stays inside
                // the padded matrix.
                var extension = (int)Math.Pow(2, levelMutliplicators.Length);

                var waveletTransform = ATrousTransform(imageProcessEntity.OriginalImageEntity.ImageData, originalImageWidth, originalImageHeight, extension, levelMutliplicators.Length);
                var convertedImageData = CalculateWaveletTransform(waveletTransform, levelMutliplicators.Length, levelMutliplicators, originalImageWidth, originalImageHeight, extension,
                    imageProcessEntity.OriginalImageEntity.BitsPerPixel, thresholdMultiple);

                // The padding is dropped when the layers are split, so the new data has the
                // original width and height.
                return imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(convertedImageData);
            });

            imageProcessEntity.SetResult(resultImageEntity, null, null);
        }

        #region WAVELET METHODS

        /// <summary>
        /// The result is indexed [x, y, layer] over the padded size; layer i is the level-i input
        /// minus its smoothed copy, and that smoothed copy becomes the input for level i + 1.
        /// </summary>
        public double[,,] ATrousTransform(int[] imageData, int originalImageWidth, int originalImageHeight, int extension, int numberOfLayers)
        {
            int width = originalImageWidth + 2 * extension;
            int height = originalImageHeight + 2 * extension;
            double[,,] WaveletTransformData = new double[width, height, numberOfLayers];
            double[,] inputmatrix = ImageProcessing.PadImage(imageData, originalImageWidth, originalImageHeight, extension);

            for (int i = 0; i < numberOfLayers; i++)
            {
                // Level i places its taps at 2^i and 2^(i+1) from the centre, e.g. level 0 uses 1
                // and 2, and level 2 uses 4 and 8.
                double[,] convolutedMatrix = ConvoluteImageData(inputmatrix, (int)Math.Pow(2, (i)), (int)Math.Pow(2, (i + 1)), originalImageWidth, originalImageHeight, extension);
                for (int j = 0; j < width; j++)
                    for (int k = 0; k < height; k++)
                    {
                        // The convolution leaves the padding band at zero, so the band of each
                        // detail layer holds the raw input; only interior entries are read later.
                        WaveletTransformData[j, k, i] = inputmatrix[j, k] - convolutedMatrix[j, k];
                    }
                // This runs after the difference is taken and before the copy, so whatever it
                // changes in the matrix affects only the next level's input, not the detail layer
                // just stored.
                ImageProcessing.MirrorPadBorders(convolutedMatrix, originalImageWidth, originalImageHeight, extension);
                for (int j = 0; j < width; j++)
                    for (int k = 0; k < height; k++)
                        inputmatrix[j, k] = convolutedMatrix[j, k];
            }
            return WaveletTransformData;
        }//a trous wavelet transform


        /// <summary>
        /// Reads only the interior, skipping extension cells on each side, and lays each layer out
        /// row-major as j * width + i. Negative coefficients become 0 and large ones are capped,
        /// e.g. with 8 bits, -12.7 truncates to -12 and becomes 0, while 300.4 becomes 255.
        /// </summary>
        List<int[]> ApplyThresholdAndSplitImageDataInSingleLayers(double[,,] WaveletTransformData, int width, int height, int extension, int bitsPerPixel, int numberOfLayers)
        {
            List<int[]> ImageDataLayers = new List<int[]>();

            var maxImageData = (int)Math.Pow(2, bitsPerPixel) - 1;
           

            for (int k = 0; k < numberOfLayers; k++)
            {
                int[] imageDatalayer = new int[width * height];
                int counter = 0;
                for (int j = 0; j < height; j++)
                    for (int i = 0; i < width; i++)
                    {
                        int data = (int)WaveletTransformData[i + extension, j + extension, k];
                        data = data < 0 ? 0 : data;
                        data = data > maxImageData ? maxImageData : data;

                        imageDatalayer[counter] = data;
                        counter++;
                    }
                ImageDataLayers.Add(imageDatalayer);
            }
            return ImageDataLayers;

        }
        /// <summary>
        /// Here width is the original, unpadded width, so the output array matches the input frame
        /// size.
        /// </summary>
        int[] CalculateWaveletTransform(double[,,] WaveletTransformData, int numberOfLayers, double[] LevelMultiplicator, int width, int originalImageHeight, int extension, int bitsPerPixel, int thresholdMultiple)
        {
            List<int[]> ImageDataLayers = ApplyThresholdAndSplitImageDataInSingleLayers(WaveletTransformData, width, originalImageHeight, extension, bitsPerPixel, numberOfLayers);

            var convertedImageData = new int[width * originalImageHeight];

            //calculate image data
            var maxImageData = (int)Math.Pow(2, bitsPerPixel) - 1;
            // A multiplier of zero or less drops that layer entirely; the layer count equals the
            // multiplier array length, so the indexing stays in range.
            for (int layer = 0; layer < ImageDataLayers.Count; layer++)
                if (LevelMultiplicator[layer] > 0)
                {
                    var ImageDataLayer = ImageDataLayers[layer];
                    var imageDataLayerChanarkteristics = ImageProcessing.ComputeMeanStdDevFlat(ImageDataLayer, width, originalImageHeight);
                    // The threshold is computed per layer from the already clipped values: the
                    // tuple's second item plus its first item times the integer multiple.
                    var threshold = imageDataLayerChanarkteristics.Item2 + (imageDataLayerChanarkteristics.Item1 * thresholdMultiple);
                    for (int i = 0; i < ImageDataLayer.Length; i++)
                    {
                        var imageDatum = ImageDataLayer[i];
                        // Values strictly below the threshold are zeroed, e.g. with threshold 40.5
                        // a value of 40 becomes 0 and 41 is kept.
                        imageDatum = imageDatum < threshold ? 0 : imageDatum;
                        // Scaled values are truncated and capped per layer, e.g. 8 bits, 200 × 1.5
                        // = 300 → 255, and the running sum across layers is capped the same way.
                        var additionalImageData = (int)(imageDatum * LevelMultiplicator[layer]);
                        additionalImageData = additionalImageData > maxImageData ? maxImageData : additionalImageData;
                        convertedImageData[i] = Math.Min(convertedImageData[i] + additionalImageData, maxImageData);

                    }
                }

            return convertedImageData;
        }


        /// <summary>
        /// The weights are the outer product of (1, 4, 6, 4, 1)/16 with itself, e.g. 36/256 = 9/64
        /// at the centre; they total 1, so flat regions keep their value. Every division works on
        /// doubles, so nothing truncates. Only the interior is written and the band stays zero. The
        /// caller must keep extension at least radiusTwo, or the reads at ± radiusTwo leave the
        /// array.
        /// </summary>
        public double[,] ConvoluteImageData(double[,] imageData, int radiusOne, int radiusTwo, int width, int height, int extension)
        {

            double[,] tempArray = new double[width + (2 * extension), height + (2 * extension)];
            for (int WidthCount = extension; WidthCount < width + extension; WidthCount++)
            {
                for (int HeightCount = extension; HeightCount < height + extension; HeightCount++)
                {
                    tempArray[WidthCount, HeightCount] =
                        (imageData[WidthCount - radiusTwo, HeightCount - radiusTwo] / 256) +
                        (imageData[WidthCount - radiusTwo, HeightCount - radiusOne] / 64) +
                        (3 * imageData[WidthCount - radiusTwo, HeightCount] / 128) +
                        (imageData[WidthCount - radiusTwo, HeightCount + radiusOne] / 64) +
                        (imageData[WidthCount - radiusTwo, HeightCount + radiusTwo] / 256) +

                        (imageData[WidthCount - radiusOne, HeightCount - radiusTwo] / 64) +
                        (imageData[WidthCount - radiusOne, HeightCount - radiusOne] / 16) +
                        (3 * imageData[WidthCount - radiusOne, HeightCount] / 32) +
                        (imageData[WidthCount - radiusOne, HeightCount + radiusOne] / 16) +
                        (imageData[WidthCount - radiusOne, HeightCount + radiusTwo] / 64) +


                        (3 * imageData[WidthCount, HeightCount - radiusTwo] / 128) +
                        (3 * imageData[WidthCount, HeightCount - radiusOne] / 32) +
                        (9 * imageData[WidthCount, HeightCount] / 64) +
                        (3 * imageData[WidthCount, HeightCount + radiusOne] / 32) +
                        (3 * imageData[WidthCount, HeightCount + radiusTwo] / 128) +

                        (imageData[WidthCount + radiusOne, HeightCount - radiusTwo] / 64) +
                        (imageData[WidthCount + radiusOne, HeightCount - radiusOne] / 16) +
                        (3 * imageData[WidthCount + radiusOne, HeightCount] / 32) +
                        (imageData[WidthCount + radiusOne, HeightCount + radiusOne] / 16) +
                        (imageData[WidthCount + radiusOne, HeightCount + radiusTwo] / 64) +

                        (imageData[WidthCount + radiusTwo, HeightCount - radiusTwo] / 256) +
                        (imageData[WidthCount + radiusTwo, HeightCount - radiusOne] / 64) +
                        (3 * imageData[WidthCount + radiusTwo, HeightCount] / 128) +
                        (imageData[WidthCount + radiusTwo, HeightCount + radiusOne] / 64) +
                        (imageData[WidthCount + radiusTwo, HeightCount + radiusTwo] / 256);
                }
            }
            return tempArray;
        }

        #endregion WAVELET METHODS

    }
}
