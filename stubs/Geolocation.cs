// Stand-in for Windows.Devices.Geolocation, a Windows device API that does not run here. It answers
// with the position given in the settings GEOLOCATOR_LATITUDE and GEOLOCATOR_LONGITUDE and, when
// they are not set, refuses as a Geolocator does on a machine with location access denied.
using System.Globalization;

namespace Windows.Devices.Geolocation;

public enum PositionAccuracy
{
    Default = 0,
    High = 1,
}

public class Geolocator
{
    public PositionAccuracy DesiredAccuracy { get; set; }
    public uint? DesiredAccuracyInMeters { get; set; }

    public Task<Geoposition> GetGeopositionAsync()
    {
        string? latitude = Environment.GetEnvironmentVariable("GEOLOCATOR_LATITUDE");
        string? longitude = Environment.GetEnvironmentVariable("GEOLOCATOR_LONGITUDE");
        if (string.IsNullOrEmpty(latitude) || string.IsNullOrEmpty(longitude))
        {
            throw new UnauthorizedAccessException("Access is denied.");
        }

        var position = new BasicGeoposition
        {
            Latitude = double.Parse(latitude, CultureInfo.InvariantCulture),
            Longitude = double.Parse(longitude, CultureInfo.InvariantCulture)
        };
        return Task.FromResult(new Geoposition { Coordinate = new Geocoordinate { Point = new Geopoint { Position = position } } });
    }
}

public class Geoposition
{
    public Geocoordinate Coordinate { get; init; } = new();
}

public class Geocoordinate
{
    public Geopoint Point { get; init; } = new();
}

public class Geopoint
{
    public BasicGeoposition Position { get; init; }
}

public struct BasicGeoposition
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
