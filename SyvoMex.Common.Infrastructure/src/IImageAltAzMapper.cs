/*
 * Contract that converts between pixel offsets from the image centre and altitude/azimuth. The
 * reverse conversion returns a nullable Point, so it can yield no pixel.
 */
using System;
using System.Windows;

namespace SyvoMex.Common.Infrastructure
{
    public interface IImageAltAzMapper
    {
        bool IsInvalid { get; }
        string IsInvalidString { get; }
        Tuple<double, double> GetAltAzFromCenterPixelOffsets(int centerPixelOffsetX, int centerPixelOffsetY);
        Point? GetCenterPixelOffsetsFromAltAz(double altitude, double azimuth);
    }
}
