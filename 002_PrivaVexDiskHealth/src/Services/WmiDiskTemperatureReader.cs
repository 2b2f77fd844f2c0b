using System.Globalization;
using System.Management;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Reads drive temperature (Celsius) from <c>root\Microsoft\Windows\Storage</c>'s
/// <c>MSFT_StorageReliabilityCounter</c> class, keyed by each row's <c>DeviceId</c> parsed as
/// the disk number. Used as a fallback only when no other temperature source reported one.
/// Every WMI failure mode (privilege, missing provider, COM error) returns an empty result -
/// this is an optional fallback source, never worth failing disk enumeration over.
/// </summary>
public sealed class WmiDiskTemperatureReader
{
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    public IReadOnlyDictionary<int, double> Read()
    {
        var result = new Dictionary<int, double>();

        // Only the listed exception types are absorbed. Any other type propagates to the caller. A
        // cast or overflow failure on a single row also exits through this catch, so rows after it
        // are not read.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                StorageNamespace,
                "SELECT DeviceId, Temperature FROM MSFT_StorageReliabilityCounter");

            using var collection = searcher.Get();
            // Each row is disposed in the finally, including rows skipped by continue.
            foreach (ManagementObject row in collection)
            {
                try
                {
                    var deviceIdRaw = row["DeviceId"];
                    var temperatureRaw = row["Temperature"];
                    if (deviceIdRaw is null || temperatureRaw is null)
                    {
                        continue;
                    }

                    // DeviceId is read as text and must parse as an integer disk number. Rows that
                    // do not parse are skipped.
                    if (!int.TryParse(Convert.ToString(deviceIdRaw, CultureInfo.InvariantCulture),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var driveNumber))
                    {
                        continue;
                    }

                    var celsius = Convert.ToInt32(temperatureRaw, CultureInfo.InvariantCulture);
                    // Only 1 to 149 °C is accepted. 0 and anything from 150 upward are treated as
                    // no reading.
                    if (celsius is > 0 and < 150)
                    {
                        // If two rows share a disk number, the later row overwrites the earlier
                        // one.
                        result[driveNumber] = celsius;
                    }
                }
                finally
                {
                    row.Dispose();
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException or InvalidCastException
                                       or FormatException or OverflowException or PlatformNotSupportedException)
        {
            // Optional fallback source only: never fail disk enumeration over WMI.
        }

        return result;
    }
}
