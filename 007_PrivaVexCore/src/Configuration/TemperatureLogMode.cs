namespace PrivaVex.Core.Configuration;

/// <summary>
/// Where logged sensor rows go.
/// </summary>
public enum TemperatureLogMode
{
    /// <summary>Rows are kept in the in-memory buffer only.</summary>
    KeepAllRecorded,

    /// <summary>Offered by the Settings page; kept in memory like <see cref="KeepAllRecorded"/>.</summary>
    StopWhenTempNormalises,

    /// <summary>Rows are also written to a CSV file.</summary>
    File
}
