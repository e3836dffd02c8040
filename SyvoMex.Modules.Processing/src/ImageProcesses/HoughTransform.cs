using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    /// <summary>
    /// Performs a Hough transform. 
    /// </summary>

    public class HoughTransform : IImageProcess
    {
        /// <summary>
        /// Bin count for angle
        /// </summary>
        int _thetaBins;

        /// <summary>
        /// Bin count for radial distance
        /// </summary>
        int _rhoBins;

        /// <summary>
        /// Horizontal image center in pixels
        /// </summary>
        double _centerX;

        /// <summary>
        /// Vertical image center in pixels
        /// </summary>
        double _centerY;

        /// <summary>
        /// Angle step in radians
        /// </summary>
        double _thetaStep;

        /// <summary>
        /// Radius step in pixels
        /// </summary>
        double _rhoStep;

        /// <summary>
        /// Radial distance offset in bins
        /// </summary>
        int _rhoBinOffset;

        /// <summary>
        /// Index map height
        /// </summary>
        int _heightIndexMap;

        /// <summary>
        /// Index map width
        /// </summary>
        int _widthIndexMap;

        /// <summary>
        /// Parameter space for line detection
        /// </summary>
        int[,] _parameterSpace;

        /// <summary>
        /// Parameter space used for peak detection
        /// </summary>
        int[,] _peakMatrix;

        /// <summary>
        /// Cosine lookup table
        /// </summary>
        double[] _lutCos;

        /// <summary>
        /// Sine lookup table
        /// </summary>
        double[] _lutSin;

        public int ProcessId => Id;

        public string ProcessName => _processName;

        /// <summary>
        /// Id of this process instance
        /// </summary>
        public static int Id = 7;

        /// <summary>
        /// Name of this process
        /// </summary>
        private readonly string _processName = "Hough Transform";
        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public HoughTransform()
        {

        }
        #endregion
        /// <summary>
        /// Runs the image process
        /// </summary>
        /// <param name="imageProcessEntity"><see cref="ImageProcessEntity"/> of the image process</param>
        /// <param name="useMultiCoreProcessing">bool, indicates wether to use multicore processing</param>
        /// <param name="maxDegreeOfPrallelism">int, sets the maximum degree of parallelism</param>
        public async Task RunProcess(ImageProcessEntity imageProcessEntity, bool useMultiCoreProcessing, int maxDegreeOfPrallelism)
        {
            // compute accumulator
            var lines = await Task.Run(async () =>
            {
                int accumulatorMinimum = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HoughTransformMinimumAccumulator.Id);

                int maxLines = (int)imageProcessEntity.GetInputParameterById(ImageProcessingParameters.HoughTransformMaximumLines.Id);

                int[,] inputImageArray = await imageProcessEntity.OriginalImageEntity.GetImageDataTwoDimensional();

                return HoughLinesAccumulate(inputImageArray, accumulatorMinimum, maxLines, imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight);
            });

            imageProcessEntity.SetResult(imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(imageProcessEntity.OriginalImageEntity.ImageData), new Dictionary<int, object> { { ImageProcessingParameters.HoughTransformOutput.Id, lines.ToList() } }, null);
        }

        /// <summary>
        /// Computes a Hough transform to detect lines in images
        /// </summary>
        /// <param name="inputImage">Input image</param>
        /// <param name="accumulatorMinimum">Minimum value of the accumulator for a line to be detected</param>
        /// <param name="maxLines">Maximum lines to be returned</param>
        /// <param name="width">Input image width</param>
        /// <param name="height">Input image height</param>
        /// <returns>A List of HoughLineEntities</returns>
        private List<HoughLineEntity> HoughLinesAccumulate(int[,] inputImage, int accumulatorMinimum, int maxLines, int width, int height)
        {
            _centerX = width / 2d;
            _centerY = height / 2d;

            _thetaBins = 360;
            _rhoBins = 500;

            _thetaStep = Math.PI / _thetaBins;
            _rhoStep = Math.Sqrt((double)(width * width + height * height)) / _rhoBins; //Pixels
            _rhoBinOffset = _rhoBins / 2;


            _heightIndexMap = _thetaBins;
            _widthIndexMap = _rhoBins;
            _parameterSpace = new int[_heightIndexMap, _widthIndexMap];
            _peakMatrix = new int[_heightIndexMap, _widthIndexMap];

            //Populate LUT
            _lutCos = LutCos();
            _lutSin = LutSin();

            ComputeParameterSpace(inputImage);

            FindPeak(1);

            return FilterLines(maxLines, accumulatorMinimum);
        }
        /// <summary>
        /// Collects the strongest lines from the peak matrix, merging lines that lie close together
        /// </summary>
        /// <param name="maxLines">Maximum lines to be returned</param>
        /// <param name="accumulatorMinimum">Minimum value of the accumulator for a line to be detected</param>
        /// <returns>A List of HoughLineEntities</returns>
        private List<HoughLineEntity> FilterLines(int maxLines, int accumulatorMinimum)
        {
            var lines = new HoughLineEntity[maxLines];
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = new HoughLineEntity();
            }

            for (int rho = 0; rho < _widthIndexMap; rho++)
            {
                for (int theta = 0; theta < _heightIndexMap; theta++)
                {
                    int value = _peakMatrix[theta, rho];
                    if (value >= accumulatorMinimum)
                    {
                        double angle = theta * _thetaStep;
                        double radius = (rho - _rhoBinOffset) * _rhoStep;

                        int matchIndex = -1;
                        for (int k = 0; k < lines.Length; k++)
                        {
                            var line = lines[k];
                            if (line.PointCount > -1 && Math.Abs(angle - line.Angle) < 0.7 && Math.Abs(radius - line.Radius) < 100d)
                            {
                                matchIndex = k;
                                break;
                            }
                        }

                        var target = matchIndex > -1 ? lines[matchIndex] : lines[lines.Length - 1];
                        if (value > target.PointCount)
                        {
                            target.Angle = angle;
                            target.Radius = radius;
                            target.PointCount = value;
                            Array.Sort(lines);
                        }
                    }
                }
            }

            return lines.Where(l => l.PointCount > 0).ToList();
        }
        /// <summary>
        /// Calculates the parameter space for a given image
        /// </summary>
        /// <param name="inputImage">Input image</param>
        private void ComputeParameterSpace(int[,] inputImage)
        {
            for (int y = 0; y < inputImage.GetLength(1); y++)
            {
                for (int x = 0; x < inputImage.GetLength(0); x++)
                {
                    int element = inputImage[x, y];
                    //Exclude black
                    if (element > 0) { ProcessCenter(x, y); }
                }
            }
        }
        /// <summary>
        /// Find peaks in the parameter space
        /// </summary>
        /// <param name="boxSize">Size of the box to find the peak in</param>
        private void FindPeak(int boxSize)
        {
            for (var x = 0; x < _thetaBins; x++)
            {
                for (var y = 0; y < _rhoBins; y++)
                {
                    var houghValue = _parameterSpace[x, y];

                    if (houghValue > 0)
                    {
                        bool isPeak = true;
                        for (int i = -boxSize; i <= boxSize; i++)
                        {
                            for (int j = -boxSize; j <= boxSize; j++)
                            {
                                var indI = x + i;
                                var indJ = y + j;

                                if ((indI >= 0) && (indI < _thetaBins) && (indJ >= 0) && (indJ < _rhoBins))
                                {
                                    if ((i != 0) || (j != 0))
                                    {
                                        var v = _parameterSpace[indI, indJ];
                                        if (v == houghValue)
                                        {
                                            v--;
                                            _parameterSpace[indI, indJ] = v;
                                        }

                                        if (houghValue < v)
                                        {
                                            isPeak = false;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!isPeak)
                            {
                                break;
                            }
                        }
                        if (isPeak)
                        {
                            _peakMatrix[x, y] = houghValue;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// LUT for sin
        /// </summary>
        /// <returns>A double[] containing the sin LUT</returns>
        private double[] LutSin()
        {
            var tmp = new double[_thetaBins];
            for (var i = 0; i < _thetaBins; i++)
            {
                tmp[i] = Math.Sin(_thetaStep * i);
            }
            return tmp;
        }
        /// <summary>
        /// LUT for cos
        /// </summary>
        /// <returns>A double[] containing the cos LUT</returns>
        private double[] LutCos()
        {
            var tmp = new double[_thetaBins];
            for (var i = 0; i < _thetaBins; i++)
            {
                tmp[i] = Math.Cos(_thetaStep * i);
            }
            return tmp;
        }
        /// <summary>
        /// Draw output
        /// </summary>
        /// <param name="lines">List of HoughLineEntities</param>
        /// <returns>Line-only image</returns>
        private int[,] DrawLines(ImageProcessEntity imageProcessEntity, List<HoughLineEntity> lines)
        {
            int LucentColor = (int)Math.Pow(2, imageProcessEntity.OriginalImageEntity.BitsPerPixel) - 1;
            int[,] outImage = new int[imageProcessEntity.OriginalImageEntity.ImageWidth, imageProcessEntity.OriginalImageEntity.ImageHeight];
            var filteredHeight = imageProcessEntity.OriginalImageEntity.ImageHeight / 2 - 1;
            var filteredWidth = imageProcessEntity.OriginalImageEntity.ImageWidth / 2 - 1;
            foreach (var hough in lines)
            {

                for (int x = -(filteredWidth); x < (filteredWidth); x++)
                {
                    int y = (int)Math.Round(((hough.Radius - (x * Math.Cos(hough.Angle))) / Math.Sin(hough.Angle)), 0);
                    if ((y > (-filteredHeight)) && (y < (filteredHeight)))
                    {

                        outImage[x + filteredWidth, y + filteredHeight] = LucentColor;
                    }
                }
                for (int y = -(filteredHeight); y < (filteredHeight); y++)
                {
                    int x = (int)Math.Round(((hough.Radius - (y * Math.Sin(hough.Angle))) / Math.Cos(hough.Angle)), 0);
                    if ((x > (-filteredWidth)) && (x < (filteredWidth)))
                    {

                        outImage[x + filteredWidth, y + filteredHeight] = LucentColor;
                    }
                }
            }

            return outImage;
        }

        /// <summary>
        /// Calculates the plot for a given point in the parameter space
        /// </summary>
        /// <param name="x">Original image x coordinate</param>
        /// <param name="y">Original image y coordinate</param>
        private void ProcessCenter(int x, int y)
        {
            var X = x - _centerX;
            var Y = y - _centerY;

            for (var angle = 0; angle < _thetaBins; angle++)
            {
                var tempRadius = (X * _lutCos[angle] + Y * _lutSin[angle]);

                var radiusBinIndex = _rhoBinOffset + (int)Math.Round((tempRadius / _rhoStep), 0);

                if (radiusBinIndex >= 0 && radiusBinIndex < _rhoBins)
                {
                    _parameterSpace[angle, radiusBinIndex] += 1;
                }
            }
        }
    }
}
