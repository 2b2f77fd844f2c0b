/*
 * Reads GPU temperatures through IGCL's ControlLib.dll, which is bound at run time rather than
 * linked. The constructor first checks the marshaled struct sizes, then loads the first library
 * candidate that opens, binds seven exports to delegates and calls ctlInit, recording each outcome
 * in ProbeState. IsAvailable is true only when all of that succeeded. ReadGpus then enumerates
 * devices, keeps graphics adapters whose PCI vendor is the Intel ID or is unreported, and asks
 * ReadTemperature for each one's best sensor value. Native enumeration uses two calls: a null
 * buffer to learn the count, then an unmanaged handle array of that size. Dispose closes the API
 * handle and frees the library, after which reads return empty lists.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Runtime binding to the Intel Graphics Control Library exposed by the installed driver.
/// No copy of the library ships with OBLAVIO Toolkit; every export is resolved on the user's PC.
/// Display-adapter temperature sensors are OEM/display-controller specific, so a missing
/// driver, missing export, unsupported device or device-specific read failure safely yields
/// the installed-but-unavailable state with an explicit reason.
/// </summary>
internal sealed class IgclApi : IDisposable
{
    /// <summary>
    /// IGCL result code for success; any other value is a failure and is passed to DescribeResult
    /// for the reason text.
    /// </summary>
    private const int CtlResultSuccess = 0;
    /// <summary>
    /// Expected marshaled sizes of the three structs. Each is also written into its struct's Size
    /// field before the struct is handed to the library, and the constructor stops if
    /// Marshal.SizeOf disagrees with any of them.
    /// </summary>
    private const int InitArgsSize = 36;
    private const int DevicePropertiesSize = 320;
    private const int TemperaturePropertiesSize = 24;
    /// <summary>
    /// Lengths of the fixed byte arrays in CtlDeviceAdapterProperties. The arrays must be allocated
    /// at exactly these lengths to match the SizeConst used for ByValArray marshaling.
    /// </summary>
    private const int DeviceNameLength = 100;
    private const int DeviceReservedLength = 124;
    /// <summary>
    /// Byte size of the unmanaged buffer passed through DeviceId; ReadGpus allocates one such
    /// buffer and reuses it for every device.
    /// </summary>
    private const int DeviceIdSize = 16;
    private const int DeviceTypeGraphics = 1;
    /// <summary>
    /// Sensor Type values that ReadTemperature ranks: a global sensor is preferred over a GPU
    /// sensor, and any other type counts only as a fallback.
    /// </summary>
    private const int TemperatureSensorGlobal = 0;
    private const int TemperatureSensorGpu = 1;
    /// <summary>
    /// Compared with PciVendorId; ReadGpus still accepts a reported vendor of zero.
    /// </summary>
    private const int IntelPciVendorId = 0x8086;
    private const uint UseLevelZeroFlag = 0x0000_0001;

    /// <summary>
    /// ctlInit argument sets, tried in this order by TryInitialize until one returns success with a
    /// non-null handle; each pair fills AppVersion and Flags.
    /// </summary>
    private static readonly (uint AppVersion, uint Flags)[] InitAttempts =
    [
        (0x0001_0000, UseLevelZeroFlag),
        (0x0001_0000, 0),
        (0x0001_0001, UseLevelZeroFlag),
    ];

    /// <summary>
    /// Fixed driver-store locations, tried after the bare library name and before the directory
    /// scan.
    /// </summary>
    private static readonly string[] KnownDriverStorePaths =
    [
        @"C:\Windows\System32\DriverStore\FileRepository\iigd_dch.inf_amd64_7bee8b32df4bfc59\ControlLib.dll",
        @"C:\Windows\System32\DriverStore\FileRepository\iigd_dch.inf_amd64_51f685305808e3a5\ControlLib.dll",
    ];

    /// <summary>
    /// Module handle from NativeLibrary. It is nonzero once a candidate loads, even if binding the
    /// exports or init fails later, and it is released only by Dispose.
    /// </summary>
    private nint _library;
    /// <summary>
    /// Handle returned by ctlInit and passed to ctlEnumerateDevices and ctlClose; it is meaningful
    /// only while _initialized is true.
    /// </summary>
    private nint _apiHandle;
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Bound exports, each null if its export is missing; the library must stay loaded for as long
    /// as any of them is called.
    /// </summary>
    private InitDelegate? _init;
    private CloseDelegate? _close;
    private EnumerateDevicesDelegate? _enumerateDevices;
    private GetDevicePropertiesDelegate? _getDeviceProperties;
    private EnumTemperatureSensorsDelegate? _enumTemperatureSensors;
    private TemperatureGetPropertiesDelegate? _temperatureGetProperties;
    private TemperatureGetStateDelegate? _temperatureGetState;

    public IgclApi()
    {
        // Set before anything can fail, so every early return leaves a reason.
        ProbeState = "not installed";
        try
        {
            // The device struct holds a pointer-sized field, so its marshaled size follows the
            // process bitness. If any size differs from its constant the library is never touched,
            // because a mismatched buffer would be read or written at the wrong offsets.
            if (Marshal.SizeOf<CtlInitArgs>() != InitArgsSize ||
                Marshal.SizeOf<CtlDeviceAdapterProperties>() != DevicePropertiesSize ||
                Marshal.SizeOf<CtlTemperatureProperties>() != TemperaturePropertiesSize)
            {
                ProbeState = "struct layout mismatch";
                return;
            }

            // TryLoadLibrary walks its candidates lazily and stops at the first one that loads.
            if (!TryLoadLibrary(out nint library))
            {
                ProbeState = "not installed";
                return;
            }

            _library = library;
            _init = Load<InitDelegate>(library, "ctlInit");
            _close = Load<CloseDelegate>(library, "ctlClose");
            _enumerateDevices = Load<EnumerateDevicesDelegate>(library, "ctlEnumerateDevices");
            _getDeviceProperties = Load<GetDevicePropertiesDelegate>(library, "ctlGetDeviceProperties");
            _enumTemperatureSensors = Load<EnumTemperatureSensorsDelegate>(library, "ctlEnumTemperatureSensors");
            _temperatureGetProperties = Load<TemperatureGetPropertiesDelegate>(library, "ctlTemperatureGetProperties");
            _temperatureGetState = Load<TemperatureGetStateDelegate>(library, "ctlTemperatureGetState");

            // All seven exports are required. A library missing any of them stays loaded until
            // Dispose, but IsAvailable remains false.
            if (_init is null || _close is null || _enumerateDevices is null ||
                _getDeviceProperties is null || _enumTemperatureSensors is null ||
                _temperatureGetProperties is null || _temperatureGetState is null)
            {
                ProbeState = "ControlLib.dll is missing IGCL temperature exports";
                return;
            }

            // On failure, the reason carries the result code of the first ctlInit attempt that
            // failed.
            _initialized = TryInitialize(out string failure);
            ProbeState = _initialized ? "available" : failure;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or
                                   BadImageFormatException or MarshalDirectiveException or ArgumentException)
        {
            // Exceptions from loading or marshaling become a failure state instead of escaping the
            // constructor; other exception types still propagate.
            _initialized = false;
            ProbeState = "load failed (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Installed and initialized, but availability of temperature data is still only known
    /// per read: a sensor may be unsupported on a given Intel GPU generation.
    /// </summary>
    public bool IsAvailable => _initialized;

    /// <summary>
    /// Starts as the probe result but is overwritten by each ReadGpus call, so after a read it
    /// describes the latest read.
    /// </summary>
    public string ProbeState { get; private set; }

    /// <summary>
    /// Returns an empty list when the API is not initialized or an enumeration call fails. A device
    /// whose properties cannot be read is skipped, while one whose temperature cannot be read is
    /// still listed, with a null temperature and a reason.
    /// </summary>
    public IReadOnlyList<GpuSensorInfo> ReadGpus()
    {
        var gpus = new List<GpuSensorInfo>();
        // The delegates are copied to locals and null-checked, so the calls below use exactly the
        // references that passed the check.
        var enumerateDevices = _enumerateDevices;
        var getDeviceProperties = _getDeviceProperties;
        if (!_initialized || enumerateDevices is null || getDeviceProperties is null ||
            _enumTemperatureSensors is null || _temperatureGetProperties is null || _temperatureGetState is null)
        {
            return gpus;
        }

        try
        {
            uint count = 0;
            // The first call passes a null buffer and only asks for the device count.
            int result = enumerateDevices(_apiHandle, ref count, IntPtr.Zero);
            if (result != CtlResultSuccess)
            {
                ProbeState = "ctlEnumerateDevices failed (" + DescribeResult(result) + ")";
                return gpus;
            }
            if (count == 0)
            {
                ProbeState = "available, no Intel graphics devices";
                return gpus;
            }

            // checked turns a count too large for int into an OverflowException, which the filter
            // below reports as a read failure. For example, a count of 2 in a 64-bit process
            // allocates 16 bytes.
            nint handles = Marshal.AllocHGlobal(checked((int)count) * nint.Size);
            // A single scratch buffer for the DeviceId out pointer, shared by every device in the
            // loop.
            nint deviceId = Marshal.AllocHGlobal(DeviceIdSize);
            try
            {
                // The second call fills the handle array; count may come back lower, and the loop
                // uses the updated value.
                result = enumerateDevices(_apiHandle, ref count, handles);
                if (result != CtlResultSuccess)
                {
                    ProbeState = "ctlEnumerateDevices failed (" + DescribeResult(result) + ")";
                    return gpus;
                }

                for (uint index = 0; index < count; index++)
                {
                    // Reads the index-th pointer-sized handle from the array.
                    nint device = Marshal.ReadIntPtr(handles, checked((int)index) * nint.Size);
                    if (device == IntPtr.Zero)
                    {
                        continue;
                    }

                    // Size and Version tell the library which layout is supplied, and the byte
                    // arrays are allocated at their exact SizeConst lengths for marshaling.
                    var properties = new CtlDeviceAdapterProperties
                    {
                        Size = DevicePropertiesSize,
                        Version = 0,
                        DeviceId = deviceId,
                        DeviceIdSize = DeviceIdSize,
                        Name = new byte[DeviceNameLength],
                        Reserved = new byte[DeviceReservedLength],
                    };
                    if (getDeviceProperties(device, ref properties) != CtlResultSuccess)
                    {
                        continue;
                    }
                    if (properties.DeviceType != DeviceTypeGraphics)
                    {
                        continue;
                    }
                    // Only Intel adapters are read through this integration; other vendors keep
                    // their existing display-adapter sensor paths untouched.
                    if (properties.PciVendorId != 0 && properties.PciVendorId != IntelPciVendorId)
                    {
                        continue;
                    }

                    // A null temperature still produces an entry, so the adapter is shown along
                    // with the reason it has no reading.
                    double? temperature = ReadTemperature(device, out string reason);
                    gpus.Add(new GpuSensorInfo
                    {
                        Vendor = "Intel",
                        Name = DecodeName(properties.Name),
                        TemperatureCelsius = temperature,
                        UnavailableReason = temperature.HasValue ? null : reason,
                    });
                }
            }
            finally
            {
                // Freed in finally, so early returns and exceptions inside the loop do not leak
                // either buffer.
                Marshal.FreeHGlobal(handles);
                Marshal.FreeHGlobal(deviceId);
            }

            // A successful pass overwrites any earlier failure text.
            ProbeState = gpus.Count > 0 ? "available" : "available, no Intel graphics devices";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or
                                   BadImageFormatException or MarshalDirectiveException or
                                   AccessViolationException or ArgumentException or OverflowException)
        {
            // AccessViolationException and OverflowException are caught too, because the
            // per-device sensor reads run inside this try. Any devices gathered before the failure
            // are still returned.
            ProbeState = "read failed (" + ex.GetType().Name + ")";
        }

        return gpus;
    }

    /// <summary>
    /// Prefers sensors measuring the device as a whole and otherwise accepts the first
    /// plausible reading; a sensor this device reports but cannot read yields no value.
    /// </summary>
    private double? ReadTemperature(nint device, out string reason)
    {
        // This default reason covers missing delegates; every later failure path replaces it.
        reason = "IGCL did not report a GPU temperature.";
        var enumTemperatureSensors = _enumTemperatureSensors;
        var temperatureGetProperties = _temperatureGetProperties;
        var temperatureGetState = _temperatureGetState;
        if (enumTemperatureSensors is null || temperatureGetProperties is null || temperatureGetState is null)
        {
            return null;
        }

        uint count = 0;
        // Uses the same two-call count-then-fill pattern as device enumeration, here for one
        // device's sensors.
        int result = enumTemperatureSensors(device, ref count, IntPtr.Zero);
        if (result != CtlResultSuccess)
        {
            reason = "ctlEnumTemperatureSensors failed (" + DescribeResult(result) + ")";
            return null;
        }
        if (count == 0)
        {
            reason = "IGCL reported no temperature sensors.";
            return null;
        }

        nint handles = Marshal.AllocHGlobal(checked((int)count) * nint.Size);
        try
        {
            result = enumTemperatureSensors(device, ref count, handles);
            if (result != CtlResultSuccess)
            {
                reason = "ctlEnumTemperatureSensors failed (" + DescribeResult(result) + ")";
                return null;
            }

            // Three candidates kept in priority order; ??= means each one keeps the first value of
            // its kind.
            double? wholeDevice = null;
            double? gpuSensor = null;
            double? firstPlausible = null;
            for (uint index = 0; index < count; index++)
            {
                nint temperature = Marshal.ReadIntPtr(handles, checked((int)index) * nint.Size);
                if (temperature == IntPtr.Zero)
                {
                    continue;
                }

                var properties = new CtlTemperatureProperties { Size = TemperaturePropertiesSize, Version = 0 };
                // A sensor whose properties or state cannot be read, or whose value fails
                // IsPlausible, is ignored rather than failing the whole device.
                if (temperatureGetProperties(temperature, ref properties) != CtlResultSuccess)
                {
                    continue;
                }
                if (temperatureGetState(temperature, out double value) != CtlResultSuccess || !IsPlausible(value))
                {
                    continue;
                }

                firstPlausible ??= value;
                if (properties.Type == TemperatureSensorGlobal)
                {
                    wholeDevice ??= value;
                }
                else if (properties.Type == TemperatureSensorGpu)
                {
                    gpuSensor ??= value;
                }
            }

            // Example: readings of type 2 at 61, type 1 at 57 and type 0 at 59 give 59. Without
            // the type 0 sensor the result is 57, and with only the type 2 sensor it is 61.
            double? chosen = wholeDevice ?? gpuSensor ?? firstPlausible;
            if (chosen.HasValue)
            {
                // An empty reason marks success; ReadGpus discards the reason anyway when a value
                // is present.
                reason = string.Empty;
                return chosen.Value;
            }

            reason = "IGCL sensors did not report a usable temperature.";
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(handles);
        }
    }

    /// <summary>
    /// Accepts finite readings in the range (0, 150] degrees. Zero and negative values are
    /// rejected, so 150 passes and 150.1 does not.
    /// </summary>
    private static bool IsPlausible(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value > 0 && value <= 150;

    private static string DecodeName(byte[] buffer)
    {
        if (buffer is null || buffer.Length == 0)
        {
            return "Intel GPU";
        }
        // The name ends at the first zero byte, or uses the whole buffer if there is none. For
        // example, bytes 'A','B',0,'X' decode to "AB"; a blank result falls back to the generic
        // name.
        int end = Array.IndexOf(buffer, (byte)0);
        if (end < 0)
        {
            end = buffer.Length;
        }
        string name = Encoding.ASCII.GetString(buffer, 0, end).Trim();
        return name.Length == 0 ? "Intel GPU" : name;
    }

    private bool TryInitialize(out string failure)
    {
        failure = "ctlInit failed";
        var init = _init;
        if (init is null)
        {
            return false;
        }

        // Keeps the result of the first failed attempt, because ??= never replaces it; the zero
        // fallback below applies only if the attempt list were empty.
        int? lastResult = null;
        foreach (var (appVersion, flags) in InitAttempts)
        {
            var args = new CtlInitArgs
            {
                Size = InitArgsSize,
                Version = 0,
                AppVersion = appVersion,
                Flags = flags,
            };
            int result = init(ref args, out nint handle);
            // A success code with a null handle counts as a failure, and the next argument set is
            // tried.
            if (result == CtlResultSuccess && handle != IntPtr.Zero)
            {
                _apiHandle = handle;
                return true;
            }
            lastResult ??= result;
        }

        failure = "ctlInit failed (" + DescribeResult(lastResult ?? 0) + ")";
        return false;
    }

    private static string DescribeResult(int result)
    {
        // Formats the code as eight hex digits, so a negative code shows its two's-complement
        // bits. For example, 0x4000_0009 gives "0x40000009: unsupported API version", and a code
        // not listed comes back as bare hex.
        string hex = "0x" + result.ToString("X8", CultureInfo.InvariantCulture);
        return result switch
        {
            0x4000_0003 => hex + ": device lost",
            0x4000_0008 => hex + ": not initialized",
            0x4000_0009 => hex + ": unsupported API version",
            0x4000_000A => hex + ": unsupported feature",
            0x4000_000B => hex + ": invalid argument",
            0x4000_0020 => hex + ": platform not supported",
            0x4000_0021 => hex + ": unknown application UID",
            _ => hex,
        };
    }

    private static bool TryLoadLibrary(out nint library)
    {
        library = IntPtr.Zero;
        // Iteration is lazy, so the driver-store scan runs only if the bare name and every fixed
        // path fail to load.
        foreach (string candidate in EnumerateLibraryCandidates())
        {
            try
            {
                // TryLoad reports a missing file by returning false. The exceptions caught below
                // cover invalid paths and images built for the wrong architecture, and in both
                // cases the scan moves on.
                if (NativeLibrary.TryLoad(candidate, out library))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or DllNotFoundException or BadImageFormatException)
            {
                // Keep scanning.
            }
        }
        return false;
    }

    private static IEnumerable<string> EnumerateLibraryCandidates()
    {
        // The bare name lets the OS loader search its usual locations first.
        yield return "ControlLib.dll";
        foreach (string known in KnownDriverStorePaths)
        {
            yield return known;
        }
        foreach (string copy in FindDriverStoreCopies())
        {
            yield return copy;
        }
    }

    private static IReadOnlyList<string> FindDriverStoreCopies()
    {
        var paths = new List<string>();
        string repository = @"C:\Windows\System32\DriverStore\FileRepository";
        try
        {
            if (!Directory.Exists(repository))
            {
                return paths;
            }
            // Only packages matching the pattern are searched, at most eight and in the order
            // returned, and each can yield both file names. A path already tried above may be
            // yielded again.
            string[] packages = Directory.GetDirectories(repository, "iigd_dch*");
            int examined = 0;
            foreach (string package in packages)
            {
                if (examined >= 8)
                {
                    break;
                }
                examined++;
                foreach (string file in new[] { "ControlLib.dll", "IntelControlLib.dll" })
                {
                    string candidate = Path.Combine(package, file);
                    if (File.Exists(candidate))
                    {
                        paths.Add(candidate);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Store scan is best-effort.
        }
        return paths;
    }

    /// <summary>
    /// Returns null for a missing export instead of throwing, and the constructor treats that as an
    /// incomplete library.
    /// </summary>
    private static T? Load<T>(nint library, string export) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(library, export, out nint address))
        {
            return null;
        }
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    /// <summary>
    /// Calling Dispose more than once does nothing after the first call. ctlClose runs only if init
    /// succeeded, and the library is freed afterwards so the close delegate still points into
    /// loaded code. Clearing _initialized makes later ReadGpus calls return empty lists.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_initialized && _close is not null)
        {
            try { _close(_apiHandle); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        }
        _apiHandle = IntPtr.Zero;
        _initialized = false;

        if (_library != IntPtr.Zero)
        {
            NativeLibrary.Free(_library);
            _library = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Sequential layouts mirror the native structs field by field with natural alignment; the size
    /// check in the constructor guards these definitions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CtlDeviceAdapterProperties
    {
        public uint Size;
        public byte Version;
        public nint DeviceId;
        public uint DeviceIdSize;
        public int DeviceType;
        public uint SupportedSubfunctionFlags;
        public ulong DriverVersion;
        public ulong FirmwareMajorVersion;
        public ulong FirmwareMinorVersion;
        public ulong FirmwareBuildNumber;
        public uint PciVendorId;
        public uint PciDeviceId;
        public uint RevId;
        public uint NumEusPerSubSlice;
        public uint NumSubSlicesPerSlice;
        public uint NumSlices;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DeviceNameLength)]
        public byte[] Name;
        public uint GraphicsAdapterProperties;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DeviceReservedLength)]
        public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CtlInitArgs
    {
        public uint Size;
        public byte Version;
        public uint AppVersion;
        public uint Flags;
        public uint SupportedVersion;
        public uint ApplicationUid0;
        public uint ApplicationUid1;
        public uint ApplicationUid2;
        public uint ApplicationUid3;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CtlTemperatureProperties
    {
        public uint Size;
        public byte Version;
        public int Type;
        public double MaxTemperature;
    }

    /// <summary>
    /// Cdecl exports, each returning an IGCL result code in which zero means success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CloseDelegate(nint apiHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumTemperatureSensorsDelegate(nint device, ref uint count, nint handles);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumerateDevicesDelegate(nint apiHandle, ref uint count, nint handles);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetDevicePropertiesDelegate(nint device, ref CtlDeviceAdapterProperties properties);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitDelegate(ref CtlInitArgs initArgs, out nint apiHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TemperatureGetPropertiesDelegate(nint temperature, ref CtlTemperatureProperties properties);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TemperatureGetStateDelegate(nint temperature, out double value);
}
