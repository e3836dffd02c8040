using System;
using System.Collections.Generic;
using System.Windows;
using ImageMagick;

namespace SyvoMex.Common.Infrastructure.Entities
{
  /// <summary>
  /// The below is a memory efficient way of handling almost any possible  image mask.
  /// </summary>
  public class ImageMaskEntity
  {
    private HashSet<int> validArea; // contains a list of all valid co-ordinates as a one-dimensional index
    private int maskWidth;
    private double internalMaskReductionFactor = 1;

    public ImageMaskEntity(int circularMaskRadius, int circularMaskCenterX, int circularMaskCenterY, int internalMaskImageWidth)
    {
      CreateValidAreaFromCircularMask(circularMaskRadius, new Point(circularMaskCenterX, circularMaskCenterY), internalMaskImageWidth);
    }

    public ImageMaskEntity(string maskImageFullFileName, int internalMaskImageWidth)
    {
      CreateValidAreaFromImageFile(maskImageFullFileName, internalMaskImageWidth);
    }

    public bool IsMasked(int x, int y)
    {
      // Check if x is out of range.
      if (x >= this.maskWidth) return true;
      var oneDimensionalIndex = (int)((((y * this.maskWidth) + x) / this.internalMaskReductionFactor));

      return !this.validArea.Contains(oneDimensionalIndex);
    }

    public List<Point> GetAllValidPoints()
    {
      var pointsList = new List<Point>();
      foreach (var indexValue in this.validArea)
      {
        var actualIndexValue = (int)(indexValue * this.internalMaskReductionFactor);
        var y = actualIndexValue / this.maskWidth;
        var x = actualIndexValue - (y * this.maskWidth);
        pointsList.Add(new Point(x, y));
      }

      return pointsList;
    }

    private void CreateValidAreaFromCircularMask(int circularMaskRadius, Point centerPoint, int internalMaskImageWidth)
    {
      // Note: Simply using a HashSet<Point> is extremely memory intensive so instead we map the x and y point to a one dimensional value by multiplying y*width and adding x to that sum.
      // When the mask is wider than internalMaskImageWidth, the index is divided by the ratio of the two widths to keep the range smaller.
      this.maskWidth = (int)centerPoint.X + circularMaskRadius;
      var maskHeight = (int)centerPoint.Y + circularMaskRadius;

      this.internalMaskReductionFactor = this.maskWidth > internalMaskImageWidth ? this.maskWidth / (double)internalMaskImageWidth : 1;

      this.validArea = new HashSet<int>();
      for (var y = 0; y < maskHeight; y++)
      {
        for (var x = 0; x < this.maskWidth; x++)
        {
          if (!this.IsInsideCircle(new Point(x, y), centerPoint, circularMaskRadius))
            continue;

          this.validArea.Add((int)(((y * this.maskWidth) + x) / this.internalMaskReductionFactor));
        }
      }

      this.validArea.TrimExcess();
    }

    private void CreateValidAreaFromImageFile(string imageFileFullPath, int internalMaskImageWidth)
    {
      // Note: Simply using a HashSet<Point> is extremely memory intensive so instead we map the x and y point to a one dimensional value by multiplying y*width and adding x to that sum.
      // When the mask is wider than internalMaskImageWidth, the index is divided by the ratio of the two widths to keep the range smaller.
      try
      {
        using (var magickImage = new MagickImage(imageFileFullPath))
        {
          this.validArea = new HashSet<int>();
          this.maskWidth = (int)magickImage.Width;
          this.internalMaskReductionFactor = this.maskWidth > internalMaskImageWidth ? this.maskWidth / (double)internalMaskImageWidth : 1;

          // step by the image's channel count (grey, grey+alpha, RGB, RGBA); grey images use the one colour channel three times
          var channels = (int)magickImage.ChannelCount;
          var colourOffset = channels > 2 ? 1 : 0;
          using (var pixels = magickImage.GetPixels())
          {
            for (var y = 0; y < magickImage.Height; y++)
            {
              var rowPixels = pixels.GetArea(0, y, magickImage.Width, 1); // extracting pixels this way seems fastest.
              for (var i = 0; i < rowPixels.Length; i += channels)
              {
                if ((rowPixels[i] + rowPixels[i + colourOffset] + rowPixels[i + colourOffset * 2]) == 0)
                  continue;

                this.validArea.Add((int)(((y * this.maskWidth) + (i / channels)) / this.internalMaskReductionFactor));
              }
            }
          }

          this.validArea.TrimExcess();
        }
      }
      catch (Exception exception)
      {
        throw new ApplicationException("Could not create mask from mask image file: " + exception.Message, exception);
      }
    }

    private bool IsInsideCircle(Point pointToCheck, Point centrePoint, int radius)
    {
      double dx = Math.Abs(pointToCheck.X - centrePoint.X);
      double dy = Math.Abs(pointToCheck.Y - centrePoint.Y);
      double dSquared = dx * dx + dy * dy;
      double radiusSquared = radius * radius;

      return dSquared <= radiusSquared;
    }
  }
}
