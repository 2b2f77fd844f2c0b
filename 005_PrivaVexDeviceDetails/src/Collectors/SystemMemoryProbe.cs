using System.Runtime.InteropServices;
using System.Runtime.Versioning;



namespace PrivaVex.DeviceDetails.Collectors;





/// <summary>
/// Probe that returns system-wide physical memory statistics via
/// kernel32's <c>GlobalMemoryStatusEx</c>.
/// </summary>
/// <remarks>
/// The probe is intentionally tiny: one P/Invoke to
/// <c>GlobalMemoryStatusEx</c>, a few field reads off the kernel-written buffer,
/// and a translation into a success/failure outcome. All interop lives here.
/// </remarks>
[SupportedOSPlatform("windows")]
internal static class SystemMemoryProbe {

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);





    /// <summary>
    /// Queries kernel32's <c>GlobalMemoryStatusEx</c> for the OS-wide physical
    /// memory totals and memory load.
    /// </summary>
    /// <returns>
    /// A <see cref="SystemMemoryStatus"/> on success, or <c>null</c> when the kernel32
    /// entry point cannot be resolved or the call returns <c>false</c>.
    /// </returns>
    public static SystemMemoryStatus? TryRead() {
        try {
            // GlobalMemoryStatusEx requires Length to hold the struct size before the call; left
            // at zero, the call fails and the probe returns null.
            var buffer = new MemoryStatusEx {
                Length = (uint)Marshal.SizeOf<MemoryStatusEx>()
            };

            if (!GlobalMemoryStatusEx(ref buffer)) {
                return null;
            }

            // Both counts are clamped rather than cast, so a value above long.MaxValue becomes
            // long.MaxValue instead of wrapping negative.
            long totalPhysical = ClampToLong(buffer.TotalPhys);
            long availPhysical = ClampToLong(buffer.AvailPhys);
            // Used is never negative: when available meets or exceeds total it reports 0. Example:
            // 16 GiB total and 6 GiB available give 10 GiB used.
            long usedPhysical = totalPhysical > availPhysical
                ? totalPhysical - availPhysical
                : 0L;

            return new SystemMemoryStatus(
                totalPhysical,
                availPhysical,
                usedPhysical,
                buffer.MemoryLoad);

        } catch (DllNotFoundException) {
            return null;

        } catch (EntryPointNotFoundException) {
            return null;

        } catch (BadImageFormatException) {
            return null;

        }
    }





    /// <summary>
    /// Clamps a <c>ulong</c> value into the <c>0..long.MaxValue</c> range.
    /// </summary>
    private static long ClampToLong(ulong value) {
        return value <= (ulong)long.MaxValue ? (long)value : long.MaxValue;
    }





    /// <summary>
    /// Mirrors the Win32 <c>MEMORYSTATUSEX</c> struct layout exactly.
    /// </summary>
    private struct MemoryStatusEx {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
