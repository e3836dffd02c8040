/*
 * Holds one point that pairs an image pixel position with its Alt and Az values and its polar
 * position from the image centre: a distance in pixels and an angle measured anticlockwise from
 * vertical. All properties are set only in the constructor.
 */
namespace SyvoMex.Common.Infrastructure
{
    public class ImageAltAzMappingPoint
    {
        public int X { get; }
        public int Y { get; }
        public double Alt { get; }
        public double Az { get; }
        public double PixelDistanceFromCenter { get; }
        public double AngleAntiClockwiseFromVertical { get; }

        public ImageAltAzMappingPoint(int x, int y, double alt, double az, double pixelDistanceFromCenter, double angleAntiClockwiseFromVertical)
        {
            X = x;
            Y = y;
            Alt = alt;
            Az = az;
            PixelDistanceFromCenter = pixelDistanceFromCenter;
            AngleAntiClockwiseFromVertical = angleAntiClockwiseFromVertical;
        }
    }
}
