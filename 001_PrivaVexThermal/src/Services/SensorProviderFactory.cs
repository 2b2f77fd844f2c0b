using System;
using System.Collections.Generic;
using PrivaVex.Core.Configuration;
using PrivaVex.DiskHealth.Services;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Builds the monitor's provider chain from the sensor configuration. SMART and the native sources are always added; LibreHardwareMonitor joins only when it
/// was asked for and its provider could be created.
/// </summary>
public static class SensorProviderFactory
{
    /// <summary>
    /// Returns the providers to poll, in order: SMART, native, then LibreHardwareMonitor when enabled.
    /// </summary>
    /// <param name="sensors">The sensor configuration; must not be null.</param>
    /// <param name="log">Receives one line when the optional LibreHardwareMonitor provider fails to start.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sensors"/> is null.</exception>
    public static IReadOnlyList<ISensorProvider> Create(SensorOptions sensors, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(sensors);
        // The order is fixed: SMART, native, then LibreHardwareMonitor. SensorHub polls in list
        // order, so the reading order and the first-error choice follow it.
        List<ISensorProvider> providers = new()
        {
            new SmartProvider(new SmartService()),
            new NativeProvider(),
        };
        if (sensors.UseLibreHardwareMonitor)
        {
            // A constructor failure is logged as one line holding only the message, and the chain
            // continues with two providers. The returned list is then the only sign
            // LibreHardwareMonitor is absent.
            try
            {
                providers.Add(new LhmProvider());
            }
            catch (Exception ex)
            {
                log?.Invoke("LibreHardwareMonitor is enabled but could not start; falling back to the native providers. " + ex.Message);
            }
        }
        return providers;
    }
}
