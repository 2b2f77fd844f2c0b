using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace PrivaVex.DeviceDetails.Collectors;

/// <summary>One-shot WMI snapshot covering CPU / memory /
/// motherboard / BIOS / OS / GPU metadata.</summary>
/// <remarks>
///     Each WMI query is <em>independently</em> wrapped in a
///     try / catch so a missing class (some hypervisors,
///     stripped-down Windows editions, or sandbox environments
///     don't expose every WMI provider) does not abort the
///     entire snapshot.  Failed queries leave their fields
///     <see langword="null" /> rather than propagating.
///
///     <para>
///         <list type="bullet">
///             <item>
///                 <description>
///                     All queries scope to
///                     <c>root\CIMV2</c> explicitly.
///                 </description>
///             </item>
///             <item>
///                 <description>
///                     Properties are projected
///                     server-side via the
///                     <c>SELECT</c> list.
///                 </description>
///             </item>
///             <item>
///                 <description>
///                     Each per-query <see cref="ManagementObjectSearcher" />
///                     is wrapped in <c>using</c> so the
///                     underlying COM connection is
///                     released immediately.
///                 </description>
///             </item>
///         </list>
///     </para>
/// </remarks>
public sealed class WmiSnapshot
{
    /// <summary>
    /// Every query in this class runs against this one namespace.
    /// </summary>
    private const string CimV2 = "root\\CIMV2";

    /// <summary>Manufacturer (e.g. “Dell Inc.”, “Lenovo”, “HP”).</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Model string (e.g. “Latitude 5440”).</summary>
    public string? Model { get; init; }

    /// <summary>Total physical memory installed (bytes). Source: Win32_ComputerSystem.</summary>
    public long? TotalPhysicalMemoryBytes { get; init; }

    /// <summary>BIOS serial number — equivalent to the chassis service tag on Dell / Lenovo / HP.</summary>
    public string? BiosSerialNumber { get; init; }

    /// <summary>SMBIOS-asset-tag (chassis asset number, when the OEM populates it).</summary>
    public string? AssetTag { get; init; }

    /// <summary>OS caption (e.g. “Microsoft Windows 11 Enterprise”).</summary>
    public string? OsCaption { get; init; }

    /// <summary>OS version (e.g. “10.0.26100”).</summary>
    public string? OsVersion { get; init; }

    /// <summary>OS build number (e.g. “26100”).</summary>
    public string? OsBuildNumber { get; init; }

    /// <summary>OS architecture (e.g. “64-bit”).</summary>
    public string? OsArchitecture { get; init; }

    /// <summary>Motherboard / baseboard manufacturer.</summary>
    public string? BaseBoardManufacturer { get; init; }

    /// <summary>Motherboard SKU / model.</summary>
    public string? BaseBoardProduct { get; init; }

    /// <summary>Primary CPU. Null when the WMI provider returned zero rows.</summary>
    public CpuWmiInfo? Cpu { get; init; }

    /// <summary>Maximum capacity (KB) for the host's physical memory array, as declared by SMBIOS. Source: Win32_PhysicalMemoryArray.</summary>
    public long? MemoryArrayMaxCapacityKb { get; init; }

    /// <summary>Number of memory slots (device count from Win32_PhysicalMemoryArray).</summary>
    public int? MemoryArrayDeviceCount { get; init; }

    /// <summary>Installed DIMMs / SODIMMs. Empty when Win32_PhysicalMemory is unavailable.</summary>
    public IReadOnlyList<PhysicalMemoryWmiInfo> PhysicalMemory { get; init; } = Array.Empty<PhysicalMemoryWmiInfo>();

    /// <summary>Video controllers (iGPU + dGPU). Empty when Win32_VideoController is unavailable.</summary>
    public IReadOnlyList<VideoControllerWmiInfo> VideoControllers { get; init; } = Array.Empty<VideoControllerWmiInfo>();

    /// <summary>Run the snapshot. All WMI provider failures are caught per-query.</summary>
    /// <returns>Populated <see cref="WmiSnapshot" />.</returns>
    public static WmiSnapshot Load()
    {
        // FirstOrDefault keeps the first row only; when the query fails or returns nothing, the
        // result is null and Manufacturer, Model and total memory all stay null.
        var computerSystem = Query(CimV2,
                                   "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem",
                                   item => new
                                   {
                                       Manufacturer = ReadString(item, "Manufacturer"),
                                       Model        = ReadString(item, "Model"),
                                       Total        = ReadLong(item, "TotalPhysicalMemory")
                                   })
            .FirstOrDefault();

        // Takes the first non-blank serial; with no rows, only blank rows, or a failed query, this
        // is null.
        var biosSerialNumber = Query(CimV2,
                                     "SELECT SerialNumber FROM Win32_BIOS",
                                     item => ReadString(item, "SerialNumber"))
            .FirstOrDefault();

        // Same rule as the BIOS serial: the first non-blank asset tag, otherwise null.
        var assetTag = Query(CimV2,
                             "SELECT SMBIOSAssetTag FROM Win32_SystemEnclosure",
                             item => ReadString(item, "SMBIOSAssetTag"))
            .FirstOrDefault();

        var os = Query(CimV2,
                       "SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem",
                       item => new
                       {
                           Caption      = ReadString(item, "Caption"),
                           Version      = ReadString(item, "Version"),
                           Build        = ReadString(item, "BuildNumber"),
                           Architecture = ReadString(item, "OSArchitecture")
                       })
            .FirstOrDefault();

        var baseBoard = Query(CimV2,
                              "SELECT Manufacturer, Product FROM Win32_BaseBoard",
                              item => new
                              {
                                  Manufacturer = ReadString(item, "Manufacturer"),
                                  Product      = ReadString(item, "Product")
                              })
            .FirstOrDefault();

        // Only the first Win32_Processor row is kept, so on a multi-socket host Cpu describes one
        // socket, not the whole machine.
        var proc = Query(CimV2,
                         "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, CurrentClockSpeed, LoadPercentage, SocketDesignation FROM Win32_Processor",
                         item => new CpuWmiInfo(ReadString(item, "Name"),
                                                ReadInt(item, "NumberOfCores"),
                                                ReadInt(item, "NumberOfLogicalProcessors"),
                                                ReadInt(item, "MaxClockSpeed"),
                                                ReadInt(item, "CurrentClockSpeed"),
                                                ReadDouble(item, "LoadPercentage"),
                                                ReadString(item, "SocketDesignation")))
            .FirstOrDefault();

        // MaxCapacity is stored as read, in kilobytes, not converted to bytes; a 64 GB ceiling
        // comes through as 67108864.
        var memArray = Query(CimV2,
                             "SELECT MaxCapacity, MemoryDevices FROM Win32_PhysicalMemoryArray",
                             item => new
                             {
                                 MaxCapacity = ReadLong(item, "MaxCapacity"),
                                 MemoryDevices = ReadInt(item, "MemoryDevices")
                             })
            .FirstOrDefault();

        // Kept as a full list with one entry per row rather than reduced to the first, so an empty
        // list means no rows or a failed query.
        var physicalMemory = Query(CimV2,
                                   "SELECT Capacity, Speed, ConfiguredClockSpeed, FormFactor, PartNumber, DeviceLocator, DataWidth FROM Win32_PhysicalMemory",
                                   item => new PhysicalMemoryWmiInfo(ReadLong(item, "Capacity"),
                                                                     ReadInt(item, "Speed"),
                                                                     ReadInt(item, "ConfiguredClockSpeed"),
                                                                     ReadUshort(item, "FormFactor"),
                                                                     ReadString(item, "PartNumber"),
                                                                     ReadString(item, "DeviceLocator"),
                                                                     ReadInt(item, "DataWidth")));

        var videoControllers = Query(CimV2,
                                     "SELECT Name, DriverVersion, DriverDate, AdapterRAM, PNPDeviceID FROM Win32_VideoController",
                                     item => new VideoControllerWmiInfo(ReadString(item, "Name"),
                                                                        ReadString(item, "DriverVersion"),
                                                                        ReadDateTime(item, "DriverDate"),
                                                                        ReadLong(item, "AdapterRAM"),
                                                                        ReadString(item, "PNPDeviceID")));

        // Objects that came back null leave every property drawn from them null; the two lists are
        // never null because Query always returns a list, empty on failure.
        return new WmiSnapshot
               {
                   Manufacturer           = computerSystem?.Manufacturer,
                   Model                  = computerSystem?.Model,
                   TotalPhysicalMemoryBytes = computerSystem?.Total,
                   BiosSerialNumber       = biosSerialNumber,
                   AssetTag               = assetTag,
                   OsCaption              = os?.Caption,
                   OsVersion              = os?.Version,
                   OsBuildNumber          = os?.Build,
                   OsArchitecture         = os?.Architecture,
                   BaseBoardManufacturer  = baseBoard?.Manufacturer,
                   BaseBoardProduct       = baseBoard?.Product,
                   Cpu                    = proc,
                   MemoryArrayMaxCapacityKb = memArray?.MaxCapacity,
                   MemoryArrayDeviceCount = memArray?.MemoryDevices,
                   PhysicalMemory         = physicalMemory,
                   VideoControllers       = videoControllers
               };
    }

    // ----------------------------------------------------------------
    // Internals.
    // ----------------------------------------------------------------

    /// <summary>
    ///     Runs a WMI query, projects each result through the
    ///     supplied factory, and swallows any
    ///     <see cref="ManagementException" /> /
    ///     <see cref="COMException" /> /
    ///     <see cref="UnauthorizedAccessException" /> that
    ///     surfaces (provider missing, service stopped,
    ///     permissions blocked).  On failure the returned list
    ///     is empty rather than null so callers can use one
    ///     consistent code path.
    /// </summary>
    private static List<T> Query<T>(string scope, string wql, Func<ManagementBaseObject, T> project)
    {
        // The list is created outside the try so a failure still returns it: empty when the search
        // fails to start, or holding the rows already projected when enumeration throws partway
        // through.
        var results = new List<T>();

        try
        {
            // Both the searcher and the collection are disposed when the try block exits,
            // including when enumeration throws.
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var collection = searcher.Get();

            // An error thrown while moving to the next row is outside the per-row guard, so it
            // ends the loop and is handled by the outer catch.
            foreach (ManagementBaseObject item in collection)
            {
                // Per-row guard: a conversion error in one row skips that row only, and the rest
                // of the collection is still read.
                try
                {
                    var projected = project(item);
                    // Null projections are dropped, so for the string-valued queries a row whose
                    // value is blank never reaches FirstOrDefault, and the first row with a
                    // non-blank value wins. Anonymous-type and record projections are never null
                    // and are always kept.
                    if (projected is not null)
                    {
                        results.Add(projected);
                    }
                }
                catch (Exception ex) when (ex is InvalidCastException or
                                               FormatException or
                                               OverflowException or
                                               ArgumentException)
                {
                    // Skip malformed rows — never abort the whole query.
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or
                                       UnauthorizedAccessException or
                                       COMException or
                                       PlatformNotSupportedException or
                                       NotSupportedException or
                                       InvalidOperationException)
        {
            // Provider missing / service stopped / permission denied — return empty.
        }

        return results;
    }

    private static string? ReadString(ManagementBaseObject item, string property)
    {
        try
        {
            // The as-cast turns a non-string value into null rather than throwing, so a numeric or
            // array property read through this helper yields null.
            var raw = item[property] as string;

            // Blank or whitespace-only values collapse to null and others are trimmed, so "
            // Lenovo " becomes "Lenovo".
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or COMException)
        {
            return null;
        }
    }

    private static long? ReadLong(ManagementBaseObject item, string property)
    {
        try
        {
            var raw = item[property];

            // Convert accepts any boxed integer width, signed or unsigned; a value above
            // long.MaxValue throws OverflowException and reads as null rather than wrapping
            // negative.
            return raw is null ? null : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException or OverflowException or COMException)
        {
            return null;
        }
    }

    private static int? ReadInt(ManagementBaseObject item, string property)
    {
        try
        {
            var raw = item[property];

            // Values outside the int range read as null instead of being truncated; 3000000000,
            // for example, does not fit and gives null.
            return raw is null ? null : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException or OverflowException or COMException)
        {
            return null;
        }
    }

    private static ushort? ReadUshort(ManagementBaseObject item, string property)
    {
        try
        {
            var raw = item[property];

            // Anything outside 0 to 65535, including a negative value, reads as null.
            return raw is null ? null : Convert.ToUInt16(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException or OverflowException or COMException)
        {
            return null;
        }
    }

    private static double? ReadDouble(ManagementBaseObject item, string property)
    {
        try
        {
            var raw = item[property];

            // Integer values are widened to double here, so a whole-number percentage such as 42
            // becomes 42.0.
            return raw is null ? null : Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException or OverflowException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Reads a CIM DATETIME as a string. A
    ///     <see cref="DateTime" /> value is formatted as
    ///     <c>yyyy-MM-dd</c>; any other value is returned raw
    ///     for the consumer to parse.
    /// </summary>
    private static string? ReadDateTime(ManagementBaseObject item, string property)
    {
        try
        {
            var raw = item[property];

            if (raw is null)
            {
                return null;
            }

            // Pass DateTimes through with a simple ISO format, and
            // let raw strings ride to the consumer for parsing.
            if (raw is DateTime cim)
            {
                // Only the date part survives; the time of day is dropped.
                return cim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // Any value that is not a DateTime, such as a CIM DATETIME string, is passed on
            // through ToString without parsing.
            return raw.ToString();
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or COMException)
        {
            return null;
        }
    }
}
