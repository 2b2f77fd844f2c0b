namespace PrivaVex.Core.Configuration;

/// <summary>
/// The unit temperatures are displayed in; they are stored in Celsius.
/// </summary>
public enum TemperatureUnit
{
    Celsius,
    Fahrenheit
}
