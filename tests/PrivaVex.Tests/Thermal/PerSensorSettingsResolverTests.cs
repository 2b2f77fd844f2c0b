/*
 * Checks how per-sensor overrides, keyed by Source|Label, are merged over the defaults for a
 * reading, and how the merged settings rate its temperature.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class PerSensorSettingsResolverTests
{
    private static readonly SensorReading Cpu = new() { Source = "WMI", Label = "CPU", Category = SensorCategory.Cpu, Celsius = 72 };

    [Fact]
    public void Resolve_OverrideReplacesOnlyTheFieldsItSets()
    {
        // When two overrides share a key, the later one wins. Fields it leaves unset keep their
        // defaults: enabled stays true and crit stays 95, while the name, the warn of 70 and the
        // visibility come from the override.
        var index = PerSensorSettingsResolver.Index(
        [
            new PerSensorOptions { Key = "WMI|CPU", DisplayName = "Old" },
            new PerSensorOptions { Key = "WMI|CPU", DisplayName = "Package", WarnC = 70, Visible = false },
        ]);

        var resolved = PerSensorSettingsResolver.Resolve(Cpu, index, new TemperatureAlertOptions());

        Assert.Equal(new ResolvedSensorSettings("WMI|CPU", true, false, "Package", 70, 95), resolved);
        // 72 °C is at or above the overridden warn of 70, so the reading rates Warning.
        Assert.Equal(SensorStatus.Warning, PerSensorSettingsResolver.Evaluate(Cpu, resolved));
    }

    [Fact]
    public void Resolve_WithoutOverride_UsesLabelAndCategoryThresholds()
    {
        // Key matching is case-sensitive: wmi|cpu does not match WMI|CPU, so the label CPU and the
        // CPU thresholds 80 and 95 apply.
        var sensors = new SensorOptions { PerSensor = [new PerSensorOptions { Key = "wmi|cpu", DisplayName = "Case differs" }] };

        var resolved = PerSensorSettingsResolver.Resolve(Cpu, sensors, new TemperatureAlertOptions());

        Assert.Equal(new ResolvedSensorSettings("WMI|CPU", true, true, "CPU", 80, 95), resolved);
    }

    [Fact]
    public void Evaluate_DisabledSensor_IsUnknownEvenWhenHot()
    {
        // Being disabled outranks a crit of 50 that 72 °C would exceed.
        var sensors = new SensorOptions { PerSensor = [new PerSensorOptions { Key = "WMI|CPU", Enabled = false, CritC = 50 }] };

        Assert.Equal(SensorStatus.Unknown, PerSensorSettingsResolver.Evaluate(Cpu, sensors, new TemperatureAlertOptions()));
    }
}
