/*
 * Holds one captured image as a flat, row-major int array together with its capture metadata, and
 * derives display and exposure data from it. GetHistogram makes one pass over the pixels. It skips
 * any pixel the ImageMaskEntity reports as masked, bins each value into 2^bitResolution buckets
 * and builds an ImageStatistics in the same pass. Both results are cached in the two public
 * dictionaries, and the writes go through cacheLock. GetImageStatistics returns a cached entry or
 * triggers that pass. CloneWithNewImageData carries all metadata onto new pixel data. The
 * observation times are kept as strings and parsed on demand, and JulianDay depends on the UTC
 * parse succeeding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Exceptions;
using nom.tam.fits;

namespace SyvoMex.Common.Infrastructure.Entities
{
  public class ImageEntity
  {
    /// <summary>
    /// Taken as a write lock at the end of GetHistogram, where several Task.Run scans may try to
    /// add the same cache keys at once.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim cacheLock = new System.Threading.ReaderWriterLockSlim();

    /// <summary>
    /// Null until GetImageDataTwoDimensional first runs; after that it holds a copy of ImageData
    /// indexed [x, y].
    /// </summary>
    private int[,] imageDataTwoDimensional;

    /// <summary>
    /// The bool in the key is true only when a mask was both requested and present, so a masked
    /// request on an unmasked image shares the unmasked entry.
    /// </summary>
    public Dictionary<Tuple<int, bool>, int[]> Histograms = new Dictionary<Tuple<int, bool>, int[]>();

    // keyed by bit resolution, mask use and saturation cut-off percent (the saturated percentage depends on the cut-off)
    public Dictionary<Tuple<int, bool, int>, ImageStatistics> ImageStatistics = new Dictionary<Tuple<int, bool, int>, ImageStatistics>();

    public ImageEntity(int[] imageData, int bitsPerPixel, int imageWidth, int imageHeight, float pixelWidth, float pixelHeight, string cameraName, CameraSensorType cameraSensorType, double exposureTime,
      bool? hasReachedMaxExposureTime, string observedObject, string creator, string telescope, string filter, string observer, string utcObservationDateTime, string observationDateTime, double observationLatitude,
      double observationLongitude, DateTime? sunriseDateTime, DateTime? sunsetDateTime, double? gain, double? cameraTemperature, Header fitsHeader = null, double imageCentreRa = Double.NaN, double imageCentreDec = Double.NaN,
      ObservingConditionsEntity observingConditions = null, string imageMarkerString = null, ImageMaskEntity imageMaskEntity = null, Dictionary<string, string> additionalData = null)
    {
      // Only these cases are rejected; the length of imageData is not compared with imageWidth ×
      // imageHeight.
      if ((bitsPerPixel < 8) || (imageData == null) || (imageHeight == 0) || (imageWidth == 0)) throw new CriticalImagingLoopException("Invalid Image Data");

      this.BitsPerPixel = bitsPerPixel;
      this.ImageData = imageData;
      this.ImageHeight = imageHeight;
      this.ImageWidth = imageWidth;
      this.PixelHeight = pixelHeight;
      this.PixelWidth = pixelWidth;
      this.CameraName = cameraName;
      this.ExposureTime = exposureTime;
      this.ObservedObject = observedObject;
      this.Creator = creator;
      this.Telescope = telescope;
      this.Filter = filter;
      this.Observer = observer;
      this.ObservationDateTime = observationDateTime;
      this.UtcObservationDateTime = utcObservationDateTime;
      this.FitsHeader = fitsHeader;
      this.ImageCentreRa = imageCentreRa;
      this.ImageCentreDec = imageCentreDec;
      this.SiteLatitude = observationLatitude;
      this.SiteLongitude = observationLongitude;
      this.CameraSensorType = cameraSensorType;
      this.Gain = gain;
      this.CameraTemperature = cameraTemperature;
      this.ImageObservingConditions = observingConditions;
      this.SunriseDateTime = sunriseDateTime;
      this.SunsetDateTime = sunsetDateTime;
      this.HasReachedMaxExposureTime = hasReachedMaxExposureTime;
      this.ImageMarkerString = imageMarkerString;
      this.ImageMaskEntity = imageMaskEntity;
      this.AdditionalData = additionalData;
    }

    public ImageMaskEntity ImageMaskEntity { get; set; }

    public int BitsPerPixel { get; set; }

    public int[] ImageData { get; }

    public int ImageHeight { get; }

    public int ImageWidth { get; }

    public float PixelHeight { get; }

    public float PixelWidth { get; }

    public string CameraName { get; }

    public double ExposureTime { get; }

    public string ObservedObject { get; }

    public string Creator { get; }

    public string Telescope { get; }

    public string Filter { get; }

    public string Observer { get; }

    public string ObservationDateTime { get; }

    public string UtcObservationDateTime { get; }

    public Header FitsHeader { get; }

    public double ImageCentreRa { get; set; }

    public double ImageCentreDec { get; set; }

    public double SiteLatitude { get; }

    public double SiteLongitude { get; }

    public CameraSensorType CameraSensorType { get; }

    public double? Gain { get; }

    public double? CameraTemperature { get; }

    public ObservingConditionsEntity ImageObservingConditions { get; }

    public DateTime? SunriseDateTime { get; private set; }

    public DateTime? SunsetDateTime { get; private set; }

    public bool? HasReachedMaxExposureTime { get; set; }

    /// <summary>
    /// Contains text data to be displayed on a text overlay ontop of an image.
    /// </summary>
    public string ImageMarkerString { get; set; }

    /// <summary>
    /// Recomputed on every read, which parses UtcObservationDateTime again each time.
    /// </summary>
    public double? JulianDay => GetJulianDay();

    public bool HasImageMask => this.ImageMaskEntity != null;

    /// <summary>
    /// Treats ImageCentreRa as degrees and divides by 15 to get hours, then formats the hours as a
    /// time of day; for example 97.5 gives 6.5 h and "06:30:00".
    /// </summary>
    public string SiderealTime
    {
      get
      {
        // no RA known (default NaN): no value, shown as N/A on text overlays
        if (double.IsNaN(this.ImageCentreRa)) return null;
        var siderealHours = 1f / 15 * this.ImageCentreRa;
        var siderealTime = DateTime.MinValue;
        siderealTime = siderealTime.AddHours(siderealHours);
        return siderealTime.ToString("HH:mm:ss");
      }
    }

    public Dictionary<string, string> AdditionalData { get; set; }

    public void SetSunriseAndSunsetTimes(DateTime? sunrise, DateTime? sunset)
    {
      this.SunriseDateTime = sunrise;
      this.SunsetDateTime = sunset;
    }

    /// <summary>
    /// Tries the sortable "s" pattern and the FITS format first, then a dash-separated time with
    /// milliseconds, and finally a culture-dependent general parse. DateTime.MinValue means every
    /// attempt failed.
    /// </summary>
    public DateTime TryGetObservationUtcDateTime()
    {
      DateTime.TryParseExact(this.UtcObservationDateTime, new[] { "s", GlobalConstants.FitsDateTimeFormat }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var observationDateTimeUtc);
      if (observationDateTimeUtc != DateTime.MinValue) return observationDateTimeUtc;
      DateTime.TryParseExact(this.UtcObservationDateTime, new[] { "s", "yyyy-MM-ddTHH-mm-ss.fff" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out observationDateTimeUtc);
      if (observationDateTimeUtc == DateTime.MinValue) DateTime.TryParse(this.UtcObservationDateTime, out observationDateTimeUtc);
      return observationDateTimeUtc;
    }

    /// <summary>
    /// Same fallback order as the UTC variant, applied to the local string; it also returns
    /// DateTime.MinValue when nothing parses.
    /// </summary>
    public DateTime TryGetObservationLocalDateTime()
    {
      DateTime.TryParseExact(this.ObservationDateTime, new[] { "s", GlobalConstants.FitsDateTimeFormat }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var observationDateTimeLocal);
      if (observationDateTimeLocal > DateTime.MinValue) return observationDateTimeLocal;
      DateTime.TryParseExact(this.ObservationDateTime, new[] { "s", "yyyy-MM-ddTHH-mm-ss.fff" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out observationDateTimeLocal);
      if (observationDateTimeLocal == DateTime.MinValue) DateTime.TryParse(this.ObservationDateTime, out observationDateTimeLocal);
      return observationDateTimeLocal;
    }

    /// <summary>
    /// A null width or height keeps the current size. The mask, FitsHeader, observing conditions
    /// and AdditionalData references are handed over as they are, so the clone shares them. The
    /// caches are not copied, so the clone builds its own histograms, and the constructor
    /// validation applies to the new data.
    /// </summary>
    public ImageEntity CloneWithNewImageData(int[] newImageData, int? newImageWidth = null, int? newImageHeight = null)
    {
      var width = newImageWidth != null ? (int)newImageWidth : this.ImageWidth;
      var height = newImageHeight != null ? (int)newImageHeight : this.ImageHeight;

      return new ImageEntity(newImageData, this.BitsPerPixel, width, height, this.PixelWidth, this.PixelHeight, this.CameraName, this.CameraSensorType, this.ExposureTime, this.HasReachedMaxExposureTime,
        this.ObservedObject, this.Creator, this.Telescope, this.Filter, this.Observer, this.UtcObservationDateTime, this.ObservationDateTime, this.SiteLatitude, this.SiteLongitude, this.SunriseDateTime,
        this.SunsetDateTime, this.Gain, this.CameraTemperature, this.FitsHeader, this.ImageCentreRa, this.ImageCentreDec, this.ImageObservingConditions, this.ImageMarkerString, this.ImageMaskEntity, this.AdditionalData);
    }

    public async Task<int[]> GetHistogram(int bitResolution, bool useImageMask, int pixelSaturationCutoffPercent = 100)
    {
      return await Task.Run(async () =>
      {
        // The histogram key omits the cut-off and the statistics key includes it, because only the
        // saturated percentage depends on the cut-off.
        var dictionaryKey = new Tuple<int, bool>(bitResolution, useImageMask && this.HasImageMask);
        var statisticsKey = new Tuple<int, bool, int>(bitResolution, useImageMask && this.HasImageMask, pixelSaturationCutoffPercent);

        // Both entries must exist. A new cut-off forces a full rescan even when the histogram is
        // already cached.
        if (this.Histograms.ContainsKey(dictionaryKey) && this.ImageStatistics.ContainsKey(statisticsKey))
          return this.Histograms[dictionaryKey];

        // bitDifference is the right shift that maps a raw value into a bin; for example a 16-bit
        // pixel of 40000 with bitResolution 8 shifts by 8 into bin 156 of 256.
        var histogramResolution = (int)Math.Pow(2, bitResolution);
        var minImageValue = Int32.MaxValue;
        var maxImageValue = 0;
        double totalValue = 0;
        var histogramBuilder = new int[histogramResolution];
        var bitDifference = this.BitsPerPixel - bitResolution;
        var numberOfPixelsInActiveArea = 0;
        var numberOfSaturatedPixels = 0;

        var maxValueAtImageBitResolution = (int)Math.Pow(2, this.BitsPerPixel) - 1;
        // The cut-off is in raw pixel units and uses integer division; for example 16 bits gives a
        // maximum of 65535, and 95% gives 62258.
        var saturationCutoffPointAtImageBitResolution = (maxValueAtImageBitResolution * pixelSaturationCutoffPercent) / 100;

        for (var tempCounter = 0; tempCounter < this.ImageData.Length; tempCounter++)
        {
          var baseHistogramValue = this.ImageData[tempCounter];

          // Stops at the first out-of-range value. The whole array is then scanned once more with
          // Max to report the actual peak.
          if (baseHistogramValue > maxValueAtImageBitResolution)
          {
            var actualImageMaxValue = this.ImageData.Max();
            throw new CriticalImagingLoopException($"The image bit resolution was determined as: {this.BitsPerPixel}bit which equates to a maximum image value of: {maxValueAtImageBitResolution}. However the maximum value of the returned image exceeds this value: {actualImageMaxValue}. If required the 'bits per pixel' value can be set manually within the advanced settings.");
          }

          var histogramIndex = baseHistogramValue >> bitDifference;

          // add to rolling total
          var addToHistogram = false;
          if (useImageMask && this.ImageMaskEntity != null)
          {
            // Recovers the coordinates from the flat index; for example index 1005 at width 1000
            // gives y 1 and x 5.
            var imageYPosition = (int)Math.Truncate(tempCounter / (double)this.ImageWidth);
            var imageXPosition = tempCounter - (imageYPosition * this.ImageWidth);
            if (!this.ImageMaskEntity.IsMasked(imageXPosition, imageYPosition))
              addToHistogram = true;
          }
          else
          {
            addToHistogram = true;
          }

          if (addToHistogram)
          {
            histogramBuilder[histogramIndex]++;
            numberOfPixelsInActiveArea++;
            // The total, minimum and maximum are kept in bin units rather than raw values, while
            // the saturation test below uses the raw value.
            totalValue += histogramIndex;
            if (histogramIndex > maxImageValue) maxImageValue = histogramIndex;
            if (histogramIndex < minImageValue) minImageValue = histogramIndex;
            if (baseHistogramValue >= saturationCutoffPointAtImageBitResolution) numberOfSaturatedPixels++;
          }
        }

        // Normalises to 0–1 by dividing by the top bin index; for example an 8-bit mean bin of
        // 127.5 gives 0.5. If the mask excludes every pixel, the mean and the saturated percentage
        // become NaN.
        var mean = totalValue / numberOfPixelsInActiveArea / (histogramResolution - 1);
        var normalisedMedian = await GetNormalisedMedian(histogramBuilder, bitResolution, numberOfPixelsInActiveArea);
        var normalisedMin = (double)minImageValue / (histogramResolution - 1);
        var normalisedMax = (double)maxImageValue / (histogramResolution - 1);
        var saturatedPercentage = ((double)numberOfSaturatedPixels / numberOfPixelsInActiveArea) * 100;

        using (var lockManager = new ReaderWriterLockSlimManager(this.cacheLock))
        {
          lockManager.EnterWriteLock();
          // Only missing keys are added, so entries from a concurrent scan that finished first are
          // kept. The array returned here may then differ from the one that was cached.
          if (!this.Histograms.ContainsKey(dictionaryKey)) this.Histograms.Add(dictionaryKey, histogramBuilder);
          if (!this.ImageStatistics.ContainsKey(statisticsKey))
          {
            this.ImageStatistics.Add(statisticsKey, new ImageStatistics(bitResolution, normalisedMedian, mean, normalisedMin, normalisedMax, this.ExposureTime,
              this.Gain, saturatedPercentage));
          }

          return histogramBuilder;
        }
      });
    }

    /// <summary>
    /// Reduces the mask flag in the same way as GetHistogram. On a cache miss it runs that scan,
    /// which stores the statistics under this same key before the read below.
    /// </summary>
    public async Task<ImageStatistics> GetImageStatistics(int bitResolution, bool useImageMask, int pixelSaturationCutoffPercent = 100)
    {
      var dictionaryKey = new Tuple<int, bool, int>(bitResolution, useImageMask && this.HasImageMask, pixelSaturationCutoffPercent);

      if (this.ImageStatistics.ContainsKey(dictionaryKey))
        return this.ImageStatistics[dictionaryKey];

      await GetHistogram(bitResolution, useImageMask, pixelSaturationCutoffPercent);
      return this.ImageStatistics[dictionaryKey];
    }

    /// <summary>
    /// Later calls return the cached array. The first call walks ImageData row by row into [x, y].
    /// </summary>
    public async Task<int[,]> GetImageDataTwoDimensional()
    {
      if (this.imageDataTwoDimensional != null) return this.imageDataTwoDimensional;

      return await Task.Run(() =>
      {
        var tempTwoDimensionalArray = new int[this.ImageWidth, this.ImageHeight];
        var counter = 0;
        for (var y = 0; y < this.ImageHeight; y++)
        {
          for (var x = 0; x < this.ImageWidth; x++)
          {
            tempTwoDimensionalArray[x, y] = this.ImageData[counter];
            counter++;
          }
        }

        this.imageDataTwoDimensional = tempTwoDimensionalArray;
        return tempTwoDimensionalArray;
      });
    }

    /// <summary>
    /// Walks the cumulative counts until they exceed half the total and divides that bin by the bin
    /// count, not by the top index. For example, bins 10, 20, 30 and 40 with one pixel each give
    /// 30/256. The value 1.0 is reached only when the histogram holds no pixels.
    /// </summary>
    private async Task<double> GetNormalisedMedian(int[] histogram, int bitResolution, int histogramSum)
    {
      return await Task.Run(() =>
      {
        var histogramSize = (int)Math.Pow(2, bitResolution);
        var medianIndex = histogramSum / 2.0;
        var currentSum = 0;

        for (var counter = 0; counter < histogram.Length; counter++)
        {
          currentSum += histogram[counter];
          if (currentSum > medianIndex)
            return counter / (double)histogramSize;
        }

        return 1.0;
      });
    }

    /// <summary>
    /// Uses raw values and ignores the mask. It divides by N, giving the population deviation, and
    /// returns Item1 as the deviation and Item2 as the mean.
    /// </summary>
    public async Task<Tuple<double, double>> CalculateStandardDeviationAndMean()
    {
      return await Task.Run(() =>
      {
        var numberOfPixels = this.ImageWidth * this.ImageHeight;
        double sum = 0;
        // Iterative computation of mean and standard deviation
        for (var i = 0; i < numberOfPixels; i++)
          sum += this.ImageData[i];

        double mean = sum / numberOfPixels;
        double sumVarianceSquared = 0;
        for (var i = 0; i < numberOfPixels; i++)
          sumVarianceSquared += (this.ImageData[i] - mean) * (this.ImageData[i] - mean);

        return new Tuple<double, double>(Math.Sqrt(sumVarianceSquared / numberOfPixels), mean);
      });
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed; a point exactly on the radius
    /// counts as inside.
    /// </summary>
    private bool IsInsideAutoExposureCalculationCircle(Point pointToCheck, Point centrePoint, int radius)
    {
      var dx = Math.Abs(pointToCheck.X - centrePoint.X);
      var dy = Math.Abs(pointToCheck.Y - centrePoint.Y);
      var dSquared = dx * dx + dy * dy;
      var radiusSquared = radius * radius;

      return dSquared <= radiusSquared;
    }

    /// <summary>
    /// ToOADate counts days from the OLE Automation epoch, which lies at Julian Day 2415018.5, so
    /// the sum is a Julian Day. The result is null when the UTC string does not parse.
    /// </summary>
    private double? GetJulianDay()
    {
      var utcDateTime = TryGetObservationUtcDateTime();
      if (utcDateTime > DateTime.MinValue)
        return utcDateTime.ToOADate() + 2415018.5;

      return null;
    }
  }
}
