/*
 * An immutable snapshot built by ImageEntity.GetHistogram. Median, mean, minimum and maximum are
 * normalised to 0–1 from histogram bins, and the saturation level is the 0–100 share of active
 * pixels at or above the cut-off.
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
  public class ImageStatistics
  {
    public ImageStatistics(int bitResolution, double normalisedMedian, double normalisedMean, double normalisedMin, double normalisedMax, double exposureTime, double? gain, double pixelSaturationLevelPercent)
    {
      this.BitResolution = bitResolution;
      this.NormalisedMedian = normalisedMedian;
      this.NormalisedMean = normalisedMean;
      this.NormalisedMin = normalisedMin;
      this.NormalisedMax = normalisedMax;
      this.ExposureTime = exposureTime;
      this.Gain = gain;
      this.PixelSaturationLevelPercent = pixelSaturationLevelPercent;
    }

    public double ExposureTime { get; }

    public double? Gain { get; }

    public int BitResolution { get; }

    /// <summary>
    /// Divided by the bin count rather than the top bin index, so at most (bins − 1) / bins; for
    /// example 255/256 at 8 bits.
    /// </summary>
    public double NormalisedMedian { get; }

    public double NormalisedMean { get; }

    public double NormalisedMin { get; }

    public double NormalisedMax { get; }

    /// <summary>
    /// NaN when a mask left no active pixels.
    /// </summary>
    public double PixelSaturationLevelPercent { get; }
  }
}
