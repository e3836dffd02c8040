/*
 * Holds a named solar system object's right ascension and declination in decimal degrees and its
 * heliocentric X, Y and Z coordinates, all set once by the constructor and read-only afterwards.
 */
namespace SyvoMex.Common.Infrastructure.Entities
{
    public class SolarSystemObjectEntity
    {
        public SolarSystemObjectEntity(string name, double raDecimalDegrees, double decDecimalDegrees,
                double heliocentricX, double heliocentricY, double heliocentricZ)
        {
            Name = name;
            RaDecimalDegrees = raDecimalDegrees;
            DecDecimalDegrees = decDecimalDegrees;
            HeliocentricX = heliocentricX;
            HeliocentricY = heliocentricY;
            HeliocentricZ = heliocentricZ;
        }

        public string Name { get; }

        public double RaDecimalDegrees { get; }

        public double DecDecimalDegrees { get; }

        public double HeliocentricX { get; }

        public double HeliocentricY { get;  }

        public double HeliocentricZ { get; }
    }
}
