/*
 * Provides a one-shot location lookup behind a watcher-style API. StartAsync first asks the
 * Windows Geolocator for a position. Only when that attempt returns false does it query an IP
 * geolocation web service. Whichever succeeds writes Latitude and Longitude into the shared
 * Position object and raises StatusChanged with Ready, while failures raise NoData. Results arrive
 * only through StatusChanged and Position, so handlers must be attached before StartAsync is
 * called.
 */
using api.Services;
using Microsoft.AspNetCore.Connections.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace api
{
    public class GeoCoordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatus Status { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPosition<T> Position { get; set; }
    }

    public class GeoCoordinateWatcher
    {
        /// <summary>
        /// Created with a zeroed coordinate, so readers see 0, 0 until a lookup succeeds. Both
        /// lookups overwrite the fields of this same instance instead of assigning a new one, so a
        /// reference taken earlier sees the update.
        /// </summary>
        public GeoPosition<GeoCoordinate> Position { get; set; } = new GeoPosition<GeoCoordinate> { Location = new GeoCoordinate() };
        public int MovementThreshold { get; set; } = 50;

        public GeoCoordinateWatcher(GeoPositionAccuracy accuracy)
        {
        }

        public async Task StartAsync()
        {
            try
            {
                // First try Windows-specific WiFi positioning
                bool success = await TryWindowsWifiPositioning();
                // TryWindowsWifiPositioning catches its own exceptions, so a Geolocator failure
                // arrives here as false and triggers the IP lookup rather than the NoData branch
                // below.
                if (!success)
                {
                    // If that fails, fall back to IP-based location
                    await GetIpBasedLocationAsync();
                }
            }
            catch
            {
                // Fail silently - no location data available
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs
                {
                    Status = GeoPositionStatus.NoData
                });
            }
        }

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        /// <summary>
        /// Returns true only after both coordinates are stored and Ready is raised. Any exception
        /// is swallowed and yields false, whether it comes from the Geolocator (for example denied
        /// location access) or from a StatusChanged handler, so a throwing handler also sends
        /// StartAsync on to the IP lookup.
        /// </summary>
        private async Task<bool> TryWindowsWifiPositioning()
        {
            try
            {
                // Initialize the geolocator
                var geolocator = new Geolocator
                {
                    DesiredAccuracy = PositionAccuracy.High,
                    DesiredAccuracyInMeters = 10
                };

                // Get the current position - this will use WiFi positioning if available
                Geoposition position = await geolocator.GetGeopositionAsync();

                // Update the position data
                Position.Location.Latitude = position.Coordinate.Point.Position.Latitude;
                Position.Location.Longitude = position.Coordinate.Point.Position.Longitude;

                // Raised after both fields are written, so handlers read a matching latitude and
                // longitude.
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs
                {
                    Status = GeoPositionStatus.Ready
                });

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Never throws. A non-success status, a timeout, unparsable JSON or a missing coordinate
        /// all end in NoData, through either the else branch or the catch.
        /// </summary>
        private async Task GetIpBasedLocationAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Bounds the request at five seconds; expiry surfaces as an exception and is
                    // reported as NoData by the catch.
                    client.Timeout = TimeSpan.FromSeconds(5);

                    var response = await client.GetStringAsync("http://ip-api.com/json/");
                    var json = JObject.Parse(response);

                    // The ?. yields null when the status field is absent, which compares unequal
                    // and leads to NoData.
                    if (json["status"]?.ToString() == "success")
                    {
                        Position.Location.Latitude = (double)json["lat"];
                        Position.Location.Longitude = (double)json["lon"];

                        StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs
                        {
                            Status = GeoPositionStatus.Ready
                        });
                    }
                    else
                    {
                        StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs
                        {
                            Status = GeoPositionStatus.NoData
                        });
                    }
                }
            }
            catch
            {
                // If API call fails, fail silently
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs
                {
                    Status = GeoPositionStatus.NoData
                });
            }
        }
        public void Stop()
        {
        }
    }
}
