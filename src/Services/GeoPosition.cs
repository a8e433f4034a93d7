/*
 * Declares accuracy and status enums with explicit integer values starting at zero.
 */
namespace api.Services;

public enum GeoPositionAccuracy : int
{
    Default = 0,
    High = 1,
}

public enum GeoPositionStatus : int
{
    Ready = 0,
    Initializing = 1,
    NoData = 2,
    Disabled = 3,
}
