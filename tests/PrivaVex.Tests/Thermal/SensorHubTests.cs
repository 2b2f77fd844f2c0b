/*
 * Checks that SensorHub polls its providers and rates each reading against the category
 * thresholds. It stores the latest list and raises Updated with a snapshot whose alerts are the
 * readings that are not Ok. A failing provider becomes an unavailable placeholder reading instead
 * of an exception. FakeProvider returns, or throws from, its delegate on every read.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class SensorHubTests
{
    private sealed class FakeProvider(string name, Func<IReadOnlyList<SensorReading>> read) : ISensorProvider
    {
        public string Name { get; } = name;

        public Task<IReadOnlyList<SensorReading>> ReadAsync(CancellationToken ct = default) => Task.FromResult(read());
    }

    private static SensorReading Reading(string label, SensorCategory category, double? celsius) =>
        new() { Source = "Fake", Label = label, Category = category, Celsius = celsius };

    [Fact]
    public async Task PollOnce_RatesEveryReadingAndRaisesTheSnapshot()
    {
        // CPU 96 passes crit 95, GPU 40 stays Ok, and disk 56 passes the disk warn of 55 but not
        // its crit of 65. That makes CPU and Disk the alerts.
        var provider = new FakeProvider("Fake", () =>
        [
            Reading("CPU", SensorCategory.Cpu, 96),
            Reading("GPU", SensorCategory.Gpu, 40),
            Reading("Disk", SensorCategory.Disk, 56),
        ]);
        using var hub = new SensorHub([provider], new TemperatureOptions());
        SensorHubSnapshot? snapshot = null;
        hub.Updated += (_, s) => snapshot = s;

        var readings = await hub.PollOnceAsync();

        Assert.Equal([SensorStatus.Critical, SensorStatus.Ok, SensorStatus.Warning], readings.Select(r => r.Status));
        Assert.NotNull(snapshot);
        Assert.Equal(["CPU", "Disk"], snapshot!.Alerts.Select(r => r.Label));
        // Latest must hold the same list instance that PollOnceAsync returned, not a copy.
        Assert.Same(readings, hub.Latest);
    }

    [Theory]
    [InlineData(SensorCategory.Cpu, 79.9, SensorStatus.Ok)]
    [InlineData(SensorCategory.Cpu, 80.0, SensorStatus.Warning)]
    [InlineData(SensorCategory.Cpu, 95.0, SensorStatus.Critical)]
    [InlineData(SensorCategory.Disk, 55.0, SensorStatus.Warning)]
    [InlineData(SensorCategory.Disk, 65.0, SensorStatus.Critical)]
    [InlineData(SensorCategory.Other, 85.0, SensorStatus.Warning)]
    [InlineData(SensorCategory.Gpu, null, SensorStatus.Unknown)]
    public void ThresholdEvaluator_RatesAtTheConfiguredThresholds(SensorCategory category, double? celsius, SensorStatus expected)
    {
        var rated = ThresholdEvaluator.Evaluate(Reading("S", category, celsius), new TemperatureAlertOptions());

        Assert.Equal(expected, rated.Status);
    }

    [Fact]
    public async Task PollOnce_FailingProvider_KeepsAPlaceholderAndReportsTheErrorOnce()
    {
        var failing = new FakeProvider("Broken", () => throw new InvalidOperationException("no driver"));
        using var hub = new SensorHub([failing], new TemperatureAlertOptions(), TimeSpan.FromSeconds(1));
        var errors = new List<bool>();
        hub.Updated += (_, s) => errors.Add(s.Error?.HasError == true);

        var first = await hub.PollOnceAsync();
        await hub.PollOnceAsync();

        // The placeholder uses the provider name as both source and label, giving the key
        // Broken|Broken, and is marked unavailable.
        var placeholder = Assert.Single(first);
        Assert.Equal("Broken|Broken", SensorKey.For(placeholder));
        Assert.False(placeholder.IsAvailable);
        // Both polls fail, but only the first snapshot carries an error; the repeated failure on
        // the second poll reports none.
        Assert.Equal([true, false], errors);
    }
}
