using System.Globalization;
using System.Management;

using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Enumerates physical memory modules through the Win32_PhysicalMemory WMI class
/// and counts those whose data width indicates ECC capability. When the platform,
/// the WMI service or a driver cannot answer, the detector returns an "unavailable"
/// result instead of throwing.
/// </summary>
public sealed class EccDetector : IEccDetector
{
    /// <summary>ECC-capable modules report a 72-bit data width; 64-bit data plus 8 ECC bits.</summary>
    public const int EccDataWidthBits = 72;

    /// <inheritdoc />
    public EccInfo Detect()
    {
        // Any of the listed exceptions, including a width that cannot be converted, makes the
        // whole result "unavailable" instead of a partial count.
        try
        {
            int moduleCount = 0;
            int eccModules = 0;

            using ManagementObjectSearcher searcher = new("root\\CIMV2", "SELECT DataWidth FROM Win32_PhysicalMemory");
            using ManagementObjectCollection modules = searcher.Get();

            foreach (ManagementObject module in modules)
            {
                // Disposing each module releases its underlying WMI object now rather than at
                // finalization.
                using (module)
                {
                    object? rawWidth = module["DataWidth"];
                    // A module without a DataWidth counts toward neither total, so it cannot turn
                    // the result into "no ECC".
                    if (rawWidth is null)
                    {
                        continue;
                    }

                    moduleCount++;

                    if (Convert.ToInt32(rawWidth, CultureInfo.InvariantCulture) == EccDataWidthBits)
                    {
                        eccModules++;
                    }
                }
            }

            // No module reported gives null (unknown), not false.
            if (moduleCount == 0)
            {
                return new EccInfo(null, "ECC status is unavailable: no physical memory modules were reported.");
            }

            // One 72-bit module is enough: 1 of 4 modules reports ECC as true.
            return eccModules > 0
                ? new EccInfo(true, $"ECC-capable memory detected ({eccModules.ToString(CultureInfo.InvariantCulture)} of {moduleCount.ToString(CultureInfo.InvariantCulture)} modules report a 72-bit data width). Informational only.")
                : new EccInfo(false, "No ECC-capable memory detected (every reported module uses a 64-bit data width).");
        }
        catch (Exception ex) when (ex is ManagementException
            or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException
            or InvalidCastException
            or FormatException
            or PlatformNotSupportedException)
        {
            return new EccInfo(null, "ECC status is unavailable.");
        }
    }
}
