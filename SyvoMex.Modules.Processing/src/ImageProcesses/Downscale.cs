/*
 * Halves an image in both directions by turning each 2x2 block of input pixels into one output
 * pixel. For monochrome data the four values are averaged. For a colour mosaic, the parity of the
 * output position decides whether the block yields its red value, the mean of its two greens, or
 * its blue value, so the smaller image keeps the same mosaic layout. RunProcess computes the new
 * array on a worker thread, sequentially or with Parallel.For, and then clones the original entity
 * with half its width and height.
 */
using System;
using System.Threading.Tasks;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Exceptions;
using SyvoMex.Common.Infrastructure.Interfaces;

namespace SyvoMex.Modules.Processing.ImageProcesses
{
    public class Downscale : IImageProcess
    {
        #region constructor

        public Downscale() { }

        #endregion

        //exclusive types
        private enum PixelSlot { Unspecified = 0, First = 1, Second = 2, Third = 3 };
        
        //private fields
        private readonly string _processName = "Downscale image by 2";

        //properties
        public static int Id = 18;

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
            int[] downScaledData = await Task.Run(() => useMultiCoreProcessing ? DownscaleImageParallel(imageProcessEntity.OriginalImageEntity, maxDegreeOfParallelism) : DownscaleImage(imageProcessEntity.OriginalImageEntity));
            // Integer halving drops an odd last row or column, so 1001x751 becomes 500x375; this
            // matches the array length that both downscale methods allocate.
            ImageEntity downScaledImageEntity = imageProcessEntity.OriginalImageEntity.CloneWithNewImageData(downScaledData, imageProcessEntity.OriginalImageEntity.ImageWidth / 2, imageProcessEntity.OriginalImageEntity.ImageHeight / 2);
            imageProcessEntity.SetResult(downScaledImageEntity, null, null);
        }

        internal int[] DownscaleImage(ImageEntity inputImageEntity)
        {
            
            // The grid is indexed [x, y], column first, as every read below uses it.
            int[,] downscaledPixelValuesGrid = ImageProcessing.ReshapeToMatrix(inputImageEntity.ImageData, inputImageEntity.ImageWidth, inputImageEntity.ImageHeight);
            int[] downscaledData = new int[inputImageEntity.ImageHeight / 2 * (inputImageEntity.ImageWidth / 2)];
            int i = 0, rowIndex = 0;

            // Stopping before height - 1 keeps augY + 1 in range. With height 5 the loop runs for
            // augY 0 and 2, giving 2 rows, the same as 5 / 2.
            for (int augY = 0; augY < inputImageEntity.ImageHeight - 1; augY += 2)
            {
                int columnIndex = 0;
                for (int augX = 0; augX < inputImageEntity.ImageWidth - 1; augX += 2)
                {
                    // The channel comes from the output coordinates rowIndex and columnIndex, not
                    // the input ones. For RGGB, output (0,0) takes the block's red, (1,0) its
                    // green mean and (1,1) its blue.
                    downscaledData[i] = GetRawPixelScaledDownValue(downscaledPixelValuesGrid[augX, augY],
                                                            downscaledPixelValuesGrid[augX + 1, augY],
                                                            downscaledPixelValuesGrid[augX, augY + 1],                                                            
                                                            downscaledPixelValuesGrid[augX + 1, augY + 1],
                                                            inputImageEntity.CameraSensorType,
                                                            GetPixelChannel(rowIndex, columnIndex, inputImageEntity.CameraSensorType));
                    i += 1;
                    columnIndex += 1;
                }
                rowIndex += 1;
            }

            return downscaledData;
        }

        internal int[] DownscaleImageParallel(ImageEntity inputImageEntity, int maxDegreeOfParallelism)
        {
            int[,] downscaledPixelValuesGrid = ImageProcessing.ReshapeToMatrixParallel(inputImageEntity.ImageData, inputImageEntity.ImageWidth, inputImageEntity.ImageHeight, maxDegreeOfParallelism);
            int dataWidth = inputImageEntity.ImageWidth / 2, dataLength = inputImageEntity.ImageHeight / 2 * dataWidth;
            int[] downscaledData = new int[dataLength];

            Parallel.For(0, dataLength,
                new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                (x) =>
                {
                    // Converts the flat output index to output coordinates: with dataWidth 500, x
                    // = 1203 gives pixelY 2 and pixelX 203, which read input columns 406 to 407 of
                    // rows 4 to 5. Each iteration writes only its own element and only reads the
                    // grid, so iterations do not depend on each other.
                    int pixelY = (int)Math.Truncate((double)x / (double)dataWidth), pixelX = x - (pixelY * dataWidth);

                    downscaledData[x] = GetRawPixelScaledDownValue(downscaledPixelValuesGrid[pixelX * 2, pixelY * 2],
                                        downscaledPixelValuesGrid[pixelX * 2 + 1, pixelY * 2],
                                        downscaledPixelValuesGrid[pixelX * 2, pixelY * 2 + 1],
                                        downscaledPixelValuesGrid[pixelX * 2 + 1, pixelY * 2 + 1],
                                        inputImageEntity.CameraSensorType,
                                        GetPixelChannel(pixelY, pixelX, inputImageEntity.CameraSensorType));
                }
            );

            return downscaledData;
        }

        /// <summary>
        /// Maps the block's four raw values to red, green and blue according to the sensor layout,
        /// then returns the one the slot asks for. Green is the integer mean of the block's two
        /// green pixels.
        /// </summary>
        private int GetRawPixelScaledDownValue(int topLeft, int topRight, int bottomLeft, int bottomRight, CameraSensorType sensorType, PixelSlot slot)
        {
            if (slot == PixelSlot.Unspecified)
            {
                // Averaging path, truncated: for example, 10, 20, 30 and 41 give 101 / 4 = 25.
                return (topLeft + topRight + bottomLeft + bottomRight) / 4;
            }

            int red = 0, green = 0, blue = 0;

            switch (sensorType)
            {
                // RGGB block: red is top-left, the greens are top-right and bottom-left, and blue
                // is bottom-right. The other cases follow their own letter order in the same way.
                case CameraSensorType.RGGB:
                    red = topLeft;
                    green = (topRight + bottomLeft) / 2;
                    blue = bottomRight;
                    break;
                case CameraSensorType.GBRG:
                    red = bottomLeft;
                    green = (topLeft + bottomRight) / 2;
                    blue = topRight;
                    break;
                case CameraSensorType.BGGR:
                    red = bottomRight;
                    green = (topRight + bottomLeft) / 2;
                    blue = topLeft;
                    break;
                case CameraSensorType.GRBG:
                    red = topRight;
                    green = (topLeft + bottomRight) / 2;
                    blue = bottomLeft;
                    break;
            }

            switch (slot)
            {
                case PixelSlot.Third:
                    return blue;
                case PixelSlot.Second:
                    return green;
                case PixelSlot.First:
                    return red;
                default:
                    throw new CriticalImagingLoopException(ErrorHandlingConstants.PROCESSING_RUNTIME_ERROR + "pixel neither red, green or blue");
            }
        }

        /// <summary>
        /// Returns the slot for an output position (y is the row, x the column) from its row and
        /// column parity within the sensor's 2x2 pattern. Sensor types not listed, such as
        /// Monochrome, get Unspecified, so their blocks are averaged.
        /// </summary>
        private PixelSlot GetPixelChannel(int y, int x, CameraSensorType sensorType)
        {
            bool evenY = y % 2 == 0, evenX = x % 2 == 0;

            switch (sensorType)
            {
                case CameraSensorType.RGGB:
                    if(evenX & evenY)
                    {
                        return PixelSlot.First;
                    }
                    else
                    {
                        if(!evenX && !evenY)
                        {
                            return PixelSlot.Third;
                        }
                        else
                        {
                            return PixelSlot.Second;
                        }
                    }
                // GRBG: even row with odd column is red, odd row with even column is blue, and the
                // remaining two positions are green.
                case CameraSensorType.GRBG:
                    if (evenY && !evenX)
                    {
                        return PixelSlot.First;
                    }
                    else
                    {
                        if (!evenY & evenX)
                        {
                            return PixelSlot.Third;
                        }
                        else
                        {
                            return PixelSlot.Second;
                        }
                    }
                // GBRG swaps GRBG's red and blue: even row with odd column is blue, and odd row
                // with even column is red.
                case CameraSensorType.GBRG:
                    if (evenY && !evenX)
                    {
                        return PixelSlot.Third;
                    }
                    else
                    {
                        if (!evenY & evenX)
                        {
                            return PixelSlot.First;
                        }
                        else
                        {
                            return PixelSlot.Second;
                        }
                    }
                // BGGR swaps RGGB's red and blue: both even is blue and both odd is red.
                case CameraSensorType.BGGR:
                    if (evenX & evenY)
                    {
                        return PixelSlot.Third;
                    }
                    else
                    {
                        if (!evenX && !evenY)
                        {
                            return PixelSlot.First;
                        }
                        else
                        {
                            return PixelSlot.Second;
                        }
                    }
                default:
                    return PixelSlot.Unspecified;
            }            
        }
    }
}
