// Stand-in for Plugin.Geolocator (Xam.Plugin.Geolocator): the device's position is the one the host sets.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();

        /// <summary>Host hook: sets where the device is; listeners get PositionChanged.</summary>
        public static void SetPosition(double latitude, double longitude) =>
            ((GeolocatorImplementation)Current).Set(new Position { Latitude = latitude, Longitude = longitude });

        class GeolocatorImplementation : IGeolocator
        {
            Position position;
            public double DesiredAccuracy { get; set; } = 100;
            public bool IsGeolocationAvailable => true;
            public bool IsGeolocationEnabled => true;
            public bool IsListening { get; private set; }
            public event EventHandler<PositionEventArgs> PositionChanged;
            /// <summary>
            /// Handlers are dropped, so PositionError is never raised; the plugin raises it when
            /// listening fails.
            /// </summary>
            public event EventHandler<PositionErrorEventArgs> PositionError { add { } remove { } }

            public Task<Position> GetLastKnownLocationAsync() => Task.FromResult(position);
            /// <summary>
            /// Returns the host's last position at once, null before any is set; the plugin waits
            /// for a fix and honours the timeout and the token.
            /// </summary>
            public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false) => Task.FromResult(position);
            /// <summary>
            /// minimumTime and minimumDistance are ignored, so every Set while listening raises
            /// PositionChanged.
            /// </summary>
            public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false)
            {
                // A device that has a position gives it to a new listener, as its first update on the caller's loop.
                if (position != null) SynchronizationContext.Current?.Post(_ => Set(position), null);
                return Task.FromResult(IsListening = true);
            }
            public Task<bool> StopListeningAsync() { IsListening = false; return Task.FromResult(true); }

            public void Set(Position p)
            {
                position = p;
                if (IsListening) PositionChanged?.Invoke(this, new PositionEventArgs(p));
            }
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        bool IsListening { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler<PositionErrorEventArgs> PositionError;
        Task<Position> GetLastKnownLocationAsync();
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false);
        Task<bool> StopListeningAsync();
    }

    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;
        public Position Position { get; }
    }

    public class PositionErrorEventArgs : EventArgs { }
}
