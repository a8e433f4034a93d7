/*
 * Describes a scan's machine and moment: its addresses, operating system, date as text, and a
 * latitude and longitude.
 */
namespace api.Models;

public class ScanDetails
{
   public string IpAddress { get; set; } = string.Empty;
   public string MacAddress { get; set; } = string.Empty;
   public string OperatingSystem { get; set; } = string.Empty;
   public string ScanDate { get; set; } = string.Empty;
   public string ExternalIPAddress { get; set; } = string.Empty;
   public double GeoLat { get; set; }
   public double GeoLon { get; set; }
}
