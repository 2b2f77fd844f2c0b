/*
 * Scans the numbered device-instance subkeys under the class key in DisplayClassKey and collects
 * each one's DriverDesc and qwMemorySize into a list, which GpuCollector matches by name. The size
 * is read from the instance's HardwareInformation subkey first, and from the instance key itself
 * when that yields null. Security, access and IO errors on one instance skip only that instance;
 * the same errors on the class key return whatever was gathered so far.
 */
namespace PrivaVex.DeviceDetails.Collectors
{
    using System.Buffers.Binary;
    using System.IO;
    using System.Security;
    using Microsoft.Win32;

    /// <summary>
    /// Exact VRAM size for every adapter from the display-class registry, where qwMemorySize is a true
    /// 64-bit value with no 4 GB wrap. Empty when nothing is readable - the caller
    /// keeps AdapterRAM and flags the known uint32 cap.
    /// </summary>
    internal static class GpuRegistryVramReader
    {
        private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public static IReadOnlyList<GpuRegistryVramInfo> Read()
        {
            var results = new List<GpuRegistryVramInfo>();
            try
            {
                using var classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
                if (classKey is null)
                {
                    return results;
                }

                foreach (var subKeyName in classKey.GetSubKeyNames())
                {
                    // Device instances are 0000, 0001, ...; skip Properties, Configuration and friends.
                    if (subKeyName.Length != 4 || !int.TryParse(subKeyName, out _))
                    {
                        continue;
                    }

                    try
                    {
                        using var deviceKey = classKey.OpenSubKey(subKeyName);
                        if (deviceKey is null)
                        {
                            continue;
                        }

                        using var hardwareKey = deviceKey.OpenSubKey("HardwareInformation");
                        var memory = ReadMemorySize(hardwareKey) ?? ReadMemorySize(deviceKey);
                        // Instances without a positive size are left out, so every returned record
                        // has MemoryBytes above zero; a blank DriverDesc is kept as a null
                        // description.
                        if (memory is not > 0)
                        {
                            continue;
                        }

                        var description = deviceKey.GetValue("DriverDesc") as string;
                        results.Add(new GpuRegistryVramInfo(string.IsNullOrWhiteSpace(description)
                            ? null
                            : description.Trim(), memory.Value));
                    }
                    catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
                    {
                    }
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                return results;
            }

            return results;
        }

        /// <summary>qwMemorySize is REG_QWORD; some adapters ship it as REG_BINARY (little-endian).</summary>
        private static long? ReadMemorySize(RegistryKey? key)
        {
            if (key is null)
            {
                return null;
            }

            try
            {
                // A REG_DWORD arrives as int and is reinterpreted as unsigned, so -1 becomes
                // 4294967295. A blob of eight or more bytes is read as a signed 64-bit value from
                // its first eight bytes. A blob of four to seven bytes has only its first four
                // read, as unsigned. Shorter blobs and other types give null.
                return key.GetValue("qwMemorySize") switch
                {
                    long bytes => bytes,
                    int value => (uint)value,
                    byte[] blob when blob.Length >= 8 => BinaryPrimitives.ReadInt64LittleEndian(blob),
                    byte[] blob when blob.Length >= 4 => BinaryPrimitives.ReadUInt32LittleEndian(blob),
                    _ => null,
                };
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Description is null when DriverDesc was missing or blank; MemoryBytes is always positive,
    /// because Read filters out the rest.
    /// </summary>
    internal sealed record GpuRegistryVramInfo(string? Description, long MemoryBytes);
}
