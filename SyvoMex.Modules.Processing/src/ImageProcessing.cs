/*
 * Static helpers for raw sensor images: picking image files by timestamp, scaling Bayer colour
 * sites by per-channel gains, subtracting arrays with a floor of zero, converting between flat and
 * two-dimensional layouts, mirror padding, statistics, smoothing, single-pixel demosaicing and a
 * running median. No state is shared between calls; GetBayerPhase turns a sensor pattern plus
 * flips into a (column, row) parity pair that ApplySensorGains, ApplySensorGainsParallel and
 * SampleBayerPixel use to find colour sites. Two-dimensional arrays are indexed [x, y] with
 * dimension 0 as width, and flat arrays are row-major, so pixel (x, y) sits at y * width + x. Each
 * parallel variant computes the same values as its sequential twin, and every iteration writes
 * only its own output slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Exceptions;

internal static class ImageProcessing
{
    /// <summary>
    /// Returns files whose extension matches the format's enum name (case-insensitive, e.g.
    /// ".png"), keyed and sorted ascending by the timestamp from HelperMethods. Both range ends are
    /// inclusive. When two files share a timestamp, the first one met in GetFiles order is kept and
    /// later ones are dropped.
    /// </summary>
    internal static SortedList<DateTime, FileInfo> GetImagesByDateRange(DirectoryInfo directoryWithImages,
        ImageOutputFormat extension, DateTime startDateTime, DateTime endDateTime)
    {
        // get good file names
        var fileInfosList = directoryWithImages.GetFiles()
            .Where(
                s =>
                    s.Extension.ToLowerInvariant() ==
                    "." + extension.ToString().ToLowerInvariant())
            .ToList();

        var dateFileDictionary = new SortedList<DateTime, FileInfo>();

        // populate the gathering dictionary
        foreach (var fileInfo in fileInfosList)
        {
            // The range test uses this value as returned, so startDateTime and endDateTime must
            // use the same clock (UTC by the helper's name) for the comparison to mean anything.
            var imageDate = HelperMethods.GetUtcDateTimeFromFileInfo(fileInfo);
            if ((imageDate >= startDateTime) && (imageDate <= endDateTime) &&
                !dateFileDictionary.ContainsKey(imageDate))
            {
                dateFileDictionary.Add(imageDate,
                    fileInfo);
            }
        }
        return dateFileDictionary;
    }

    /// <summary>
    /// Gains are percentages: a factor is 1 + gain / 100, so 50 gives 1.5 and -100 gives 0. Each
    /// scaled value has the pedestal subtracted and is clamped to [0, 2^bitDepth - 1]. Example with
    /// bitDepth 12: 1000 * 1.5 = 1500, minus pedestal 100 gives 1400, which is within 4095.
    /// </summary>
    internal static int[] ApplySensorGains(int[] imageData, int width, int bitDepth,
        CameraSensorType cameraSensorType, int redGain, int greenGain, int blueGain, int pedestal,
        bool flipHorizontal, bool flipVertical)
    {
        // Monochrome input is returned as the same array instance, not a new one, so callers that
        // change the result also change the input.
        if (cameraSensorType == CameraSensorType.Monochrome)
            return imageData;

        var phase = GetBayerPhase(cameraSensorType, flipHorizontal, flipVertical);
        var columnPhase = phase.Item1;
        var rowPhase = phase.Item2;
        const int minValue = 0;
        var maxValue = (int)(Math.Pow(2d, bitDepth) - 1d);
        var redFactor = 1f + redGain / 100f;
        var blueFactor = 1f + blueGain / 100f;
        var greenFactor = 1f + greenGain / 100f;
        var result = new int[imageData.Length];

        for (var i = 0; i < imageData.Length; i++)
        {
            // Row and column come from the flat index. With width 640, i = 1285 gives row 2 and
            // column 5.
            var row = (int)Math.Truncate((double)i / width);
            var column = i - row * width;
            var rowEven = row % 2 == 0;
            var columnEven = column % 2 == 0;
            // A phase of 1 shifts the pattern by one site, so parity flips. With phase (0, 0), red
            // sits at even column and even row, and blue at odd/odd.
            if (columnPhase == 1)
                columnEven = !columnEven;
            if (rowPhase == 1)
                rowEven = !rowEven;

            // The three tests are mutually exclusive and together cover all four parity cases, so
            // every result element is written exactly once. The two mixed-parity sites are green.
            if (columnEven && rowEven)
                result[i] = ClampToRange((int)(imageData[i] * redFactor), minValue, maxValue, pedestal);
            if (!columnEven && !rowEven)
                result[i] = ClampToRange((int)(imageData[i] * blueFactor), minValue, maxValue, pedestal);
            if ((!columnEven && rowEven) || (columnEven && !rowEven))
                result[i] = ClampToRange((int)(imageData[i] * greenFactor), minValue, maxValue, pedestal);
        }
        return result;
    }

    internal static int[] ApplySensorGainsParallel(int[] imageData, int width, int bitDepth,
        CameraSensorType cameraSensorType, int redGain, int greenGain, int blueGain, int pedestal,
        bool flipHorizontal, bool flipVertical, int maxThreads)
    {
        if (cameraSensorType == CameraSensorType.Monochrome)
            return imageData;

        var phase = GetBayerPhase(cameraSensorType, flipHorizontal, flipVertical);
        var columnPhase = phase.Item1;
        var rowPhase = phase.Item2;
        const int minValue = 0;
        var maxValue = (int)(Math.Pow(2d, bitDepth) - 1d);
        var output = new int[imageData.Length];

        // MaxDegreeOfParallelism of -1 means no limit, and 0 makes ParallelOptions throw. The
        // factors are recomputed per pixel, but the values match the sequential version.
        Parallel.For(0, imageData.Length, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, i =>
        {
            var row = (int)Math.Truncate((double)i / width);
            var column = i - row * width;
            var rowEven = row % 2 == 0;
            var columnEven = column % 2 == 0;
            if (columnPhase == 1)
                columnEven = !columnEven;
            if (rowPhase == 1)
                rowEven = !rowEven;

            if (columnEven && rowEven)
                output[i] = ClampToRange((int)(imageData[i] * (1f + redGain / 100f)), minValue, maxValue, pedestal);
            if (!columnEven && !rowEven)
                output[i] = ClampToRange((int)(imageData[i] * (1f + blueGain / 100f)), minValue, maxValue, pedestal);
            if ((!columnEven && rowEven) || (columnEven && !rowEven))
                output[i] = ClampToRange((int)(imageData[i] * (1f + greenGain / 100f)), minValue, maxValue, pedestal);
        });
        return output;
    }

    /// <summary>
    /// Element-wise difference with negatives raised to 0. For example, 100 - 130 gives 0 rather
    /// than -30. The length comes from the minuend, so the subtrahend must be at least as long or
    /// indexing throws.
    /// </summary>
    internal static int[] SubtractArrays(int[] minuend, int[] subtrahend)
    {
        var difference = new int[minuend.Length];
        for (var i = 0; i < minuend.Length; i++)
        {
            var value = minuend[i] - subtrahend[i];
            difference[i] = value < 0 ? 0 : value;
        }
        return difference;
    }

    internal static int[] SubtractArraysParallel(int[] minuend, int[] subtrahend, int maxThreads)
    {
        var difference = new int[minuend.Length];
        Parallel.For(0, minuend.Length, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, i =>
        {
            var value = minuend[i] - subtrahend[i];
            value = value < 0 ? 0 : value;
            difference[i] = value;
        });
        return difference;
    }

    /// <summary>
    /// Reads the matrix row by row, so the output is row-major: matrix[x, y] lands at y * width +
    /// x. ReshapeToMatrix is the inverse.
    /// </summary>
    internal static int[] FlattenMatrix(int[,] matrix)
    {
        var width = matrix.GetLength(0);
        var height = matrix.GetLength(1);
        var flat = new int[width * height];
        var index = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                flat[index] = matrix[x, y];
                index++;
            }
        }
        return flat;
    }

    internal static int[] FlattenMatrixParallel(int[,] matrix, int maxThreads)
    {
        var width = matrix.GetLength(0);
        var height = matrix.GetLength(1);
        var flat = new int[width * height];
        var count = width * height;
        Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, i =>
        {
            // Recovers (x, y) from the flat index, so each iteration needs no shared counter. With
            // width 4, i = 9 gives y = 2 and x = 1.
            var y = (int)Math.Truncate((double)i / width);
            var x = i - y * width;
            flat[i] = matrix[x, y];
        });
        return flat;
    }

    internal static int[,] ReshapeToMatrix(int[] flat, int width, int height)
    {
        var matrix = new int[width, height];
        var index = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                matrix[x, y] = flat[index];
                index++;
            }
        }
        return matrix;
    }

    internal static int[,] ReshapeToMatrixParallel(int[] flat, int width, int height, int maxThreads)
    {
        var matrix = new int[width, height];
        var count = width * height;
        Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, i =>
        {
            var y = (int)Math.Truncate((double)i / width);
            var x = i - y * width;
            matrix[x, y] = flat[i];
        });
        return matrix;
    }

    /// <summary>
    /// Copies the image into a double array grown by border on every side, then fills the margin by
    /// reflection. The image occupies padded columns border..border + width - 1 and rows
    /// border..border + height - 1.
    /// </summary>
    public static double[,] PadImage(int[] imageData, int width, int height, int border)
    {
        var padded = new double[width + 2 * border, height + 2 * border];
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                padded[x + border, y + border] = imageData[x + y * width];
            }
        }
        // Mirroring has to follow the copy, because it reads the interior pixels just written.
        MirrorPadBorders(padded, width, height, border);
        return padded;
    }

    /// <summary>
    /// Reflection excludes the edge pixel itself. With border 2, padded row 1 gets image row 1 and
    /// row 0 gets image row 2. Edges are filled before corners, and each corner reflects through
    /// its corner image pixel into the interior. Sources stay inside the image only while border is
    /// smaller than both width and height. The side loops run i up to border inclusive, so i = 0
    /// rewrites the edge column onto itself.
    /// </summary>
    public static void MirrorPadBorders(double[,] padded, int width, int height, int border)
    {
        // bottom edge
        for (var x = 0; x < width; x++)
            for (var j = 1; j <= border; j++)
                padded[x + border, border - 1 + height + j] = padded[x + border, border - 1 + height - j];

        // top edge
        for (var x = 0; x < width; x++)
            for (var j = 1; j <= border; j++)
                padded[x + border, border - j] = padded[x + border, border + j];

        // right edge
        for (var i = 0; i <= border; i++)
            for (var y = 0; y < height; y++)
                padded[border - 1 + width + i, border + y] = padded[border - 1 + width - i, border + y];

        // left edge
        for (var i = 0; i <= border; i++)
            for (var y = 0; y < height; y++)
                padded[border - i, border + y] = padded[border + i, border + y];

        // top left corner
        for (var i = 0; i <= border; i++)
            for (var j = 0; j <= border; j++)
                padded[i, j] = padded[2 * border - i, 2 * border - j];

        // bottom right corner
        for (var i = 0; i <= border; i++)
            for (var j = 0; j <= border; j++)
                padded[i + width + border - 1, j + height + border - 1] =
                    padded[width + border - 1 - i, height + border - 1 - j];

        // top right corner
        for (var i = 0; i <= border; i++)
            for (var j = 0; j <= border; j++)
                padded[i + width + border - 1, j] = padded[border - 1 + width - i, border * 2 - j];

        // bottom left corner
        for (var i = 0; i <= border; i++)
            for (var j = 0; j <= border; j++)
                padded[i, j + height + border - 1] = padded[2 * border - i, height + border - 1 - j];
    }

    /// <summary>
    /// Item1 is the standard deviation and Item2 the mean, which is the reverse of the name's
    /// order. This is the population form, dividing by width * height: values 2, 4, 4, 6 give mean
    /// 4 and deviation sqrt(8 / 4) ≈ 1.414. An empty area gives NaN for both.
    /// </summary>
    public static Tuple<double, double> ComputeMeanStdDev(int[,] matrix, int width, int height)
    {
        double count = width * height;
        var sum = 0d;
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                sum += matrix[x, y];

        // The two-pass form (mean first, then squared deviations) is needed because the second
        // loop measures each value against the finished mean.
        var mean = sum / count;
        var variance = 0d;
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                variance += (matrix[x, y] - mean) * (matrix[x, y] - mean);

        return new Tuple<double, double>(Math.Sqrt(variance / count), mean);
    }

    /// <summary>
    /// Same statistics and tuple order as ComputeMeanStdDev, over only the first width * height
    /// elements of the flat array.
    /// </summary>
    public static Tuple<double, double> ComputeMeanStdDevFlat(int[] imageData, int width, int height)
    {
        double count = width * height;
        var sum = 0d;
        for (var i = 0; i < count; i++)
            sum += imageData[i];

        var mean = sum / count;
        var variance = 0d;
        for (var i = 0; i < count; i++)
            variance += (imageData[i] - mean) * (imageData[i] - mean);

        return new Tuple<double, double>(Math.Sqrt(variance / count), mean);
    }

    /// <summary>
    /// A symmetric 3x3 weighted average whose weights sum to about 1.000003, so flat areas keep
    /// their level. Results are truncated toward zero by the int cast. The outermost row and column
    /// on every side are never written and stay 0.
    /// </summary>
    public static int[,] SmoothImage(int[,] matrix, int width, int height)
    {
        var result = new int[width, height];
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                result[x, y] = (int)(matrix[x - 1, y - 1] * 0.102059 + matrix[x, y - 1] * 0.115349 +
                                     matrix[x + 1, y - 1] * 0.102059 + matrix[x - 1, y] * 0.115349 +
                                     matrix[x, y] * 0.130371 + matrix[x + 1, y] * 0.115349 +
                                     matrix[x - 1, y + 1] * 0.102059 + matrix[x, y + 1] * 0.115349 +
                                     matrix[x + 1, y + 1] * 0.102059);
            }
        }
        return result;
    }

    /// <summary>
    /// Finds the source pixel for output (x, y) by scaling and rounding, then rebuilds RGB from its
    /// 3x3 neighbourhood. Example: x = 10 with scaleX = 2.5 reads source column 25. The phase is
    /// expected to be the tuple from GetBayerPhase.
    /// </summary>
    public static Tuple<int, int, int> SampleBayerPixel(int x, int y, int[] imageData, int width, int height,
        float scaleX, float scaleY, int reserved, CameraSensorType cameraSensorType, int redGain, int greenGain,
        int blueGain, int minValue, int maxValue, Tuple<int, int> phase)
    {
        var red = 0;
        var green = 0;
        var blue = 0;
        var sourceX = (int)Math.Round(x * scaleX);
        var sourceY = (int)Math.Round(y * scaleY);

        // Monochrome returns the raw value in all three channels, with no gains or clamping and no
        // edge check.
        if (cameraSensorType == CameraSensorType.Monochrome)
        {
            var index = sourceY * width + sourceX;
            red = imageData[index];
            green = imageData[index];
            blue = imageData[index];
            return new Tuple<int, int, int>(red, green, blue);
        }

        // Colour sites on the outer frame return black (0, 0, 0), because the neighbour indexing
        // below needs one pixel on every side.
        if (sourceX == 0 || sourceX == width - 1 || sourceY == 0 || sourceY == height - 1)
            return new Tuple<int, int, int>(red, green, blue);

        var columnPhase = phase.Item1;
        var rowPhase = phase.Item2;
        var rowEven = sourceY % 2 == 0;
        var columnEven = sourceX % 2 == 0;
        if (columnPhase == 1)
            columnEven = !columnEven;
        if (rowPhase == 1)
            rowEven = !rowEven;

        var center = sourceY * width + sourceX;
        var above = (sourceY - 1) * width + sourceX;
        var below = (sourceY + 1) * width + sourceX;

        // At a red site, green is the mean of the four orthogonal neighbours and blue the mean of
        // the four diagonal ones. The blue site mirrors this.
        if (columnEven && rowEven)
        {
            red = imageData[center];
            green = (int)((imageData[center - 1] + imageData[above] + imageData[center + 1] + imageData[below]) / 4f);
            blue = (int)((imageData[above - 1] + imageData[below - 1] + imageData[above + 1] + imageData[below + 1]) / 4f);
        }
        if (!columnEven && !rowEven)
        {
            blue = imageData[center];
            green = (int)((imageData[center - 1] + imageData[above] + imageData[center + 1] + imageData[below]) / 4f);
            red = (int)((imageData[above - 1] + imageData[below - 1] + imageData[above + 1] + imageData[below + 1]) / 4f);
        }
        // At a green site in a red row, red neighbours lie left and right and blue neighbours
        // above and below. The next case swaps them for a green site in a blue row.
        if (!columnEven && rowEven)
        {
            green = imageData[center];
            blue = (int)((imageData[above] + imageData[below]) / 2f);
            red = (int)((imageData[center - 1] + imageData[center + 1]) / 2f);
        }
        if (columnEven && !rowEven)
        {
            green = imageData[center];
            red = (int)((imageData[above] + imageData[below]) / 2f);
            blue = (int)((imageData[center - 1] + imageData[center + 1]) / 2f);
        }

        // Gains here use no pedestal, and the caller sets the clamping range.
        red = ClampToRange((int)(red * (1f + redGain / 100f)), minValue, maxValue, 0);
        green = ClampToRange((int)(green * (1f + greenGain / 100f)), minValue, maxValue, 0);
        blue = ClampToRange((int)(blue * (1f + blueGain / 100f)), minValue, maxValue, 0);

        return new Tuple<int, int, int>(red, green, blue);
    }

    /// <summary>
    /// Subtracts the pedestal, then caps at maxValue and floors at minValue. With a 12-bit range,
    /// 5000 becomes 4095, and 50 with pedestal 100 becomes 0.
    /// </summary>
    private static int ClampToRange(int value, int minValue, int maxValue, int pedestal = 0)
    {
        value = value - pedestal;
        var limited = value > maxValue ? maxValue : value;
        return limited >= minValue ? limited : minValue;
    }

    /// <summary>
    /// Returns how far the colour pattern is shifted from RGGB, as parity flips for column and row.
    /// GRBG puts red on an odd column, so its column phase is 1. Monochrome is given RGGB's phase.
    /// Any other value throws CriticalImagingLoopException.
    /// </summary>
    public static Tuple<int, int> GetBayerPhase(CameraSensorType cameraSensorType, bool flipHorizontal,
        bool flipVertical)
    {
        int columnPhase;
        int rowPhase;
        switch (cameraSensorType)
        {
            case CameraSensorType.Monochrome:
            case CameraSensorType.RGGB:
                columnPhase = 0;
                rowPhase = 0;
                break;
            case CameraSensorType.GRBG:
                columnPhase = 1;
                rowPhase = 0;
                break;
            case CameraSensorType.GBRG:
                columnPhase = 0;
                rowPhase = 1;
                break;
            case CameraSensorType.BGGR:
                columnPhase = 1;
                rowPhase = 1;
                break;
            default:
                throw new CriticalImagingLoopException(MessageResources.avp(12687));
        }

        // Each flip toggles its own axis phase, independently of the other flip.
        if (flipHorizontal)
            columnPhase = columnPhase != 0 ? 0 : 1;
        if (flipVertical)
            rowPhase = rowPhase != 0 ? 0 : 1;

        return new Tuple<int, int>(columnPhase, rowPhase);
    }

    /// <summary>
    /// Median filter over a (2r+1)-square window, using a value histogram that is updated
    /// incrementally. The window walks a serpentine path: left to right on even passes and right to
    /// left on the next, stepping down one row at each end. This lets every move change only one
    /// column or row of the window. Pixel values must lie in [0, 2^bitDepth), or histogram indexing
    /// throws. Pixels beyond the image repeat the nearest edge pixel.
    /// </summary>
    internal static int[,] ApplyRunningMedian(int[,] image, int bitDepth, int width, int height, int radius)
    {
        var windowSize = radius * 2 + 1;
        var result = new int[width, height];
        var levels = (int)Math.Pow(2d, bitDepth);
        var histogram = new int[levels];
        var direction = 1;
        var halfWidth = windowSize / 2;
        var halfHeight = windowSize / 2;
        // Median rank for an odd count. With radius 1 the window holds 9 pixels, so the median is
        // the 5th smallest.
        var medianRank = (windowSize * windowSize + 1) / 2;

        // fill the histogram for the first window
        for (var dy = -halfHeight; dy <= halfHeight; dy++)
            for (var dx = -halfWidth; dx <= halfWidth; dx++)
                histogram[GetClampedElement(image, dx, dy, width, height)]++;

        // The median is the smallest level whose cumulative count reaches the rank. belowMedian
        // then counts window pixels strictly below it, and both are carried through every later
        // move.
        var median = 0;
        var cumulative = 0;
        for (; median < levels; median++)
        {
            cumulative += histogram[median];
            if (cumulative >= medianRank)
                break;
        }
        var belowMedian = cumulative - histogram[median];
        result[0, 0] = median;

        var x = 1;
        var y = 0;
        while (y < height)
        {
            if (x >= 0 && x < width)
            {
                // slide the window one column along the current row
                var removedColumn = x - direction * (halfWidth + 1);
                var addedColumn = x + direction * halfWidth;
                for (var row = y - halfHeight; row <= y + halfHeight; row++)
                {
                    var removed = GetClampedElement(image, removedColumn, row, width, height);
                    var added = GetClampedElement(image, addedColumn, row, width, height);
                    // Equal values leave both the histogram and belowMedian unchanged, so the pair
                    // is skipped.
                    if (removed == added)
                        continue;
                    histogram[removed]--;
                    if (removed < median)
                        belowMedian--;
                    histogram[added]++;
                    if (added < median)
                        belowMedian++;
                }

                // The median is restored to the smallest level with belowMedian < rank <=
                // belowMedian + histogram[median]. It walks up if too few pixels lie at or below
                // it, otherwise down until fewer than rank lie below.
                if (belowMedian < medianRank)
                {
                    while (belowMedian + histogram[median] < medianRank)
                    {
                        if (histogram[median] > 0)
                            belowMedian += histogram[median];
                        median++;
                    }
                }
                else
                {
                    while (belowMedian >= medianRank)
                    {
                        median--;
                        if (histogram[median] > 0)
                            belowMedian -= histogram[median];
                    }
                }

                result[x, y] = median;
                x += direction;
                continue;
            }

            // Reached once x has left the image. Example with width 3: row 0 fills x = 0, 1, 2,
            // then x = 3 steps back to 2, the direction reverses and (2, 1) is computed. After the
            // last row, y++ simply ends the loop.
            if (y < height - 1)
            {
                // step back inside, reverse direction and slide the window one row down
                x -= direction;
                direction *= -1;
                var removedRow = y - halfHeight;
                var addedRow = y + halfHeight + 1;
                for (var column = x - halfWidth; column <= x + halfWidth; column++)
                {
                    var removed = GetClampedElement(image, column, removedRow, width, height);
                    var added = GetClampedElement(image, column, addedRow, width, height);
                    if (removed == added)
                        continue;
                    histogram[removed]--;
                    if (removed < median)
                        belowMedian--;
                    histogram[added]++;
                    if (added < median)
                        belowMedian++;
                }

                if (belowMedian < medianRank)
                {
                    while (belowMedian + histogram[median] < medianRank)
                    {
                        if (histogram[median] > 0)
                            belowMedian += histogram[median];
                        median++;
                    }
                }
                else
                {
                    while (belowMedian >= medianRank)
                    {
                        median--;
                        if (histogram[median] > 0)
                            belowMedian -= histogram[median];
                    }
                }

                // This pixel comes from the vertical slide, so the next horizontal move starts
                // from the following column.
                result[x, y + 1] = median;
                x += direction;
            }
            y++;
        }
        return result;
    }

    /// <summary>
    /// Clamps coordinates into the image so out-of-range reads repeat the nearest edge pixel. For
    /// example, (-2, 5) reads (0, 5).
    /// </summary>
    public static int GetClampedElement(int[,] image, int x, int y, int width, int height)
    {
        if (y < 0)
            y = 0;
        else if (y >= height)
            y = height - 1;

        if (x < 0)
            x = 0;
        else if (x >= width)
            x = width - 1;

        return image[x, y];
    }
}
