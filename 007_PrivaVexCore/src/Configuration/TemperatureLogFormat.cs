namespace PrivaVex.Core.Configuration;

/// <summary>
/// The CSV layout of the sensor log file.
/// </summary>
public enum TemperatureLogFormat
{
    /// <summary>Offered by the Settings page; the file logger writes it as <see cref="Long"/>.</summary>
    Standard,

    /// <summary>Offered by the Settings page; the file logger writes it as <see cref="Long"/>.</summary>
    Ascii,

    /// <summary>One row per reading per poll.</summary>
    Long,

    /// <summary>One row per poll, one column per sensor.</summary>
    Wide
}
