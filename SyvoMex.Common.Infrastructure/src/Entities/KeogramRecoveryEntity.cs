/*
 * A serializable record of keogram slice geometry, overall image size, time bar size, timing and
 * output file name. The constructor only assigns values and does no validation.
 */
using System;
namespace SyvoMex.Common.Infrastructure.Entities
{
  [Serializable]
  public class KeogramRecoveryEntity
  {
    /// <summary>
    /// Leaves every value at its default (false, zero, DateTime.MinValue or null) for the public
    /// setters to fill.
    /// </summary>
    public KeogramRecoveryEntity()
    {
    }

    /// <summary>
    /// No relation between the slice area and the total image size is checked.
    /// </summary>
    public KeogramRecoveryEntity(bool isVerticalSlice, DateTime firstSliceDateTime, int totalNumberOfSlices, int minutesPerSlice, int sliceStartX, int sliceStartY, int sliceWidth, int sliceHeight,
      int totalImageWidth, int totalImageHeight, int timeBarSize, string keogramImageFileName)
    {
      this.IsVerticalSlice = isVerticalSlice;
      this.FirstSliceDateTime = firstSliceDateTime;
      this.TotalNumberOfSlices = totalNumberOfSlices;
      this.MinutesPerSlice = minutesPerSlice;
      this.SliceStartX = sliceStartX;
      this.SliceStartY = sliceStartY;
      this.SliceWidth = sliceWidth;
      this.SliceHeight = sliceHeight;
      this.TotalImageWidth = totalImageWidth;
      this.TotalImageHeight = totalImageHeight;
      this.TimeBarSize = timeBarSize;
      this.KeogramImageFileName = keogramImageFileName;
    }

    public bool IsVerticalSlice { get; set; }

    public DateTime FirstSliceDateTime { get; set; }

    public int TotalNumberOfSlices { get; set; }

    public int MinutesPerSlice { get; set; }

    public int SliceStartX { get; set; }

    public int SliceStartY { get; set; }

    public int SliceWidth { get; set; }

    public int SliceHeight { get; set; }

    public int TotalImageWidth { get; set; }

    public int TotalImageHeight { get; set; }

    public int TimeBarSize { get; set; }

    public string KeogramImageFileName { get; set; }
  }
}
