// Stands in for System.Device.Location (the .NET Framework System.Device.dll location API):
// a plain stand-in for the computer's location provider, which here never reports a position.
using System;

namespace System.Device.Location
{
    /// <summary>A latitude/longitude pair; IsUnknown when either is not a number.</summary>
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool IsUnknown => double.IsNaN(Latitude) || double.IsNaN(Longitude);
    }

    /// <summary>A position reading of the location provider.</summary>
    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; }
    }

    /// <summary>Watches the location provider. No location device exists here: starting fails and no position is ever reported.</summary>
    public class GeoCoordinateWatcher : IDisposable
    {
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        /// <summary>Tries to start the location provider within the timeout; returns false as there is no provider.</summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
