/*
 * Builds one GpuInfo per graphics adapter by joining DXGI adapter data, WMI video controllers,
 * registry memory sizes, sensor readings and PDH utilization. Collect walks the DXGI adapters in
 * order, pairs each with the best name-matched WMI controller, then appends the controllers no
 * adapter claimed. Build resolves VRAM through ResolveStaticVram, and utilization and temperature
 * through ResolveSensors. The DXGI, registry and PDH readers sit behind Lazy fields, so each runs
 * at most once per collector instance and only when first needed. Any exception in Collect
 * discards partial results and returns a single Unavailable entry.
 */
namespace PrivaVex.DeviceDetails.Collectors
{
    using PrivaVex.DeviceDetails.Models;
    using PrivaVex.DeviceDetails.Parsing;
    using PrivaVex.Thermal.Models;

    /// <summary>
    /// Graphics card: DXGI adapters are enumerated first and matched by name onto
    /// Win32_VideoController; adapters reported only by WMI follow. Every missing value carries a
    /// reviewer-facing reason instead of a silent 0.
    /// </summary>
    public sealed class GpuCollector
    {
        private readonly WmiSnapshot _wmi;
        private readonly IReadOnlyList<GpuSensorInfo> _sensors;
        private readonly Lazy<PdhGpuUtilization?> _pdh;
        private readonly Lazy<IReadOnlyList<DxgiAdapterInfo>> _dxgi;
        private readonly Lazy<IReadOnlyList<GpuRegistryVramInfo>> _registry;

        public GpuCollector(WmiSnapshot wmi, IReadOnlyList<GpuSensorInfo>? sensors = null)
        {
            _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
            _sensors = sensors ?? [];
            // LazyThreadSafetyMode.None leaves these cached reads unsynchronized, so one instance
            // should be driven from a single thread.
            _pdh = new Lazy<PdhGpuUtilization?>(PdhGpuUtilizationReader.TryRead, LazyThreadSafetyMode.None);
            _dxgi = new Lazy<IReadOnlyList<DxgiAdapterInfo>>(DxgiVideoMemoryReader.Read, LazyThreadSafetyMode.None);
            _registry = new Lazy<IReadOnlyList<GpuRegistryVramInfo>>(GpuRegistryVramReader.Read, LazyThreadSafetyMode.None);
        }

        public IReadOnlyList<GpuInfo> Collect()
        {
            var now = DateTime.Now;
            try
            {
                // Touching _dxgi.Value here triggers the DXGI read; the registry and PDH reads
                // happen later, inside Build, and only if needed.
                var controllers = _wmi.VideoControllers;
                var dxgiAdapters = _dxgi.Value;

                if (controllers.Count == 0 && dxgiAdapters.Count == 0)
                {
                    return [GpuInfo.Unavailable("No video adapter was reported by WMI or DXGI.", now)];
                }

                var controllerNames = controllers.Select(c => c.Name).ToList();
                // Parallel to controllers; it marks which WMI entries a DXGI adapter took, so the
                // second loop emits only the rest.
                var matchedControllers = new bool[controllers.Count];
                var result = new List<GpuInfo>();

                foreach (var dxgi in dxgiAdapters)
                {
                    var matchIndex = NameMatcher.FindBestIndex(dxgi.Description, controllerNames);
                    VideoControllerWmiInfo? controller = null;
                    if (matchIndex >= 0)
                    {
                        matchedControllers[matchIndex] = true;
                        // A claimed controller is not offered to later DXGI adapters.
                        controllerNames[matchIndex] = null!;
                        controller = controllers[matchIndex];
                    }

                    // result.Count before the add is the zero-based position this adapter gets in
                    // the output list.
                    result.Add(Build(dxgi, controller, result.Count, now));
                }

                // Adapters reported only by WMI.
                for (var i = 0; i < controllers.Count; i++)
                {
                    if (!matchedControllers[i])
                    {
                        result.Add(Build(null, controllers[i], result.Count, now));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                return [GpuInfo.Unavailable($"GPU information could not be read: {ex.Message}", now)];
            }
        }

        private GpuInfo Build(DxgiAdapterInfo? dxgi, VideoControllerWmiInfo? controller, int ordinal, DateTime collectedAt)
        {
            // WMI's controller name wins over the DXGI description; both are trimmed, and blank
            // values are skipped.
            var name = FirstNonEmpty(controller?.Name, dxgi?.Description);

            // Static VRAM: DXGI (accurate) -> registry qwMemorySize (exact, no 4 GB cap) -> AdapterRAM (uint32).
            var (staticVram, vramSource) = ResolveStaticVram(dxgi, controller, name);
            var budget = dxgi?.BudgetBytes;
            var total = VramHeuristics.ResolveTotal(budget, staticVram);
            // A positive DXGI budget labels the total as DXGI even when the static size came from
            // the registry or AdapterRAM; a null total always reports Unavailable.
            var effectiveSource = total is null
                ? VramSource.Unavailable
                : budget is > 0 ? VramSource.Dxgi : vramSource;

            var approximate = VramHeuristics.IsApproximate(budget, staticVram);
            // The AdapterRAM cap flag is raised only when the static size fell through to
            // AdapterRAM.
            var hasAdapterRamLimit = vramSource == VramSource.AdapterRam
                                     && VramHeuristics.IsAdapterRamCapped(controller?.AdapterRamBytes);

            string? vramReason = total is null
                ? "No VRAM size is available (DXGI, the registry and AdapterRAM all failed)."
                : null;

            var (utilization, temperature, utilizationReason, temperatureReason) =
                ResolveSensors(name, dxgi, ordinal);

            return new GpuInfo
            {
                Name = name,
                DriverVersion = FirstNonEmpty(controller?.DriverVersion),
                DriverDate = FirstNonEmpty(controller?.DriverDate),

                StaticVramBytes = staticVram,
                BudgetBytes = budget,
                VramTotalBytes = total,
                VramUsedBytes = dxgi?.LocalUsageBytes,   // Dedicated counter only.
                VramSharedBytes = dxgi?.NonLocalUsageBytes,
                VramSource = effectiveSource,
                IsVramApproximate = approximate,
                HasAdapterRamLimit = hasAdapterRamLimit,

                UtilizationPercent = utilization,
                TemperatureCelsius = temperature,
                UtilizationUnavailableReason = utilizationReason,
                VramUnavailableReason = vramReason,
                TemperatureUnavailableReason = temperatureReason,

                CollectedAt = collectedAt,
                UnavailableReason = name is null && total is null
                    ? "The adapter could not be identified."
                    : null,
            };
        }

        /// <summary>
        /// Tries the sources in order and returns the first positive size with its source tag: DXGI
        /// dedicated memory, then the registry entry matched by the adapter's resolved name, then
        /// WMI AdapterRAM. A zero or negative value falls through to the next source.
        /// </summary>
        private (long? VramBytes, VramSource Source) ResolveStaticVram(
            DxgiAdapterInfo? dxgi,
            VideoControllerWmiInfo? controller,
            string? name)
        {
            if (dxgi is not null && dxgi.DedicatedVideoMemoryBytes > 0)
            {
                return (dxgi.DedicatedVideoMemoryBytes, VramSource.Dxgi);
            }

            var registryBytes = FindRegistryVram(name);
            if (registryBytes is > 0)
            {
                return (registryBytes, VramSource.Registry);
            }

            if (controller?.AdapterRamBytes is > 0)
            {
                return (controller.AdapterRamBytes, VramSource.AdapterRam);
            }

            return (null, VramSource.Unavailable);
        }

        /// <summary>
        /// Matches the adapter name against registry DriverDesc values. With no match, a lone
        /// registry entry is still used, while two or more unmatched entries give null.
        /// </summary>
        private long? FindRegistryVram(string? name)
        {
            var adapters = _registry.Value;
            if (adapters.Count == 0)
            {
                return null;
            }

            var matchIndex = NameMatcher.FindBestIndex(name, adapters.Select(a => a.Description).ToList());
            if (matchIndex >= 0)
            {
                return adapters[matchIndex].MemoryBytes;
            }

            // A single display adapter is unambiguous even if WMI's name does not resurface in the registry.
            return adapters.Count == 1 ? adapters[0].MemoryBytes : null;
        }

        private (double? Utilization, double? Temperature, string? UtilizationReason, string? TemperatureReason)
            ResolveSensors(string? name, DxgiAdapterInfo? dxgi, int ordinal)
        {
            // Sensors: match by name, fall back to the only sensor when there is exactly one.
            GpuSensorInfo? sensor = null;
            // Example: with sensors named for two cards and an adapter whose name matches neither,
            // no sensor is chosen, so utilization may still come from PDH but temperature stays
            // null.
            if (_sensors.Count > 0)
            {
                var sensorIndex = NameMatcher.FindBestIndex(name, _sensors.Select(s => s.Name).ToList());
                sensor = sensorIndex >= 0 ? _sensors[sensorIndex] : _sensors.Count == 1 ? _sensors[0] : null;
            }

            var utilization = sensor?.UtilizationPercent;
            var temperature = sensor?.TemperatureCelsius;

            // PDH is slot-scoped through the adapter LUID. The total counter is only
            // used when it cannot be misattributed.
            if (utilization is null && _pdh.Value is { } pdh)
            {
                // PDH is read only when the sensor gave no utilization. A per-LUID value is
                // clamped to 0–100. The unclamped total is used only when DXGI lists at most one
                // adapter or this entry is WMI-only. Example: two DXGI adapters and a LUID absent
                // from PerLuid leave utilization null.
                if (dxgi is not null && pdh.PerLuid.TryGetValue(dxgi.AdapterLuid, out var perLuid))
                {
                    utilization = Math.Clamp(perLuid, 0, 100);
                }
                else if (_dxgi.Value.Count <= 1 || dxgi is null)
                {
                    utilization = pdh.TotalPercent;
                }
            }

            // Each reason is set exactly when its value is still null, so a value and its reason
            // are never both present.
            var utilizationReason = utilization is null
                ? "No GPU utilization source reported a value (NVML, ADL and the PDH GPU-engine counter)."
                : null;

            var temperatureReason = temperature is null
                ? "No GPU temperature source reported a value (NVIDIA NVML or AMD ADL)."
                : null;

            return (utilization, temperature, utilizationReason, temperatureReason);
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or null when none
        /// qualifies.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
