/*
 * Saves an AppConfig to a temporary config.json and reloads it into a fresh instance. It then
 * reads the values back through the code that uses them: SensorHub's interval, PatternNames.Parse
 * and the clone verify mode. The temporary folder is deleted in finally, even when an assertion
 * fails.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.MemoryTest.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.App;

/// <summary>Values the Settings page saves, read back the way the pages that use them read them.</summary>
public sealed class SettingsValuesTests
{
    [Fact]
    public void SavedSettings_ReachMonitorRamTestAndMigration()
    {
        string folder = Path.Combine(Path.GetTempPath(), "privavex-settings-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "config.json");
        try
        {
            // As SettingsViewModel.Save writes them: milliseconds, BuildPatterns' names, the mode.
            AppConfig saved = new() { FilePath = path };
            saved.Temperature.PollIntervalMs = 2500;
            saved.Ram.Patterns = ["OwnAddress", "MovingInversions"];
            saved.Clone.VerifyMode = CloneVerifyMode.Full;
            saved.Save();

            AppConfig read = new() { FilePath = path };
            read.Reload();

            using var hub = new SensorHub([], read.Temperature);
            // The 2500 ms that was saved must come back as a 2.5 second poll interval on the hub.
            Assert.Equal(TimeSpan.FromMilliseconds(2500), hub.Interval);
            // Parse keeps the order of the saved names, so the enum list must match element by
            // element.
            Assert.Equal([MemoryTestPattern.OwnAddress, MemoryTestPattern.MovingInversions], PatternNames.Parse(read.Ram.Patterns));
            Assert.Equal(CloneVerifyMode.Full, read.Clone.VerifyMode);
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}
