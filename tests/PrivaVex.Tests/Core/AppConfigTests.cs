/*
 * Round-trips an AppConfig through a temporary config.json using the static Save, then reloads a
 * fresh instance from the same path. It checks each changed setting, one per-sensor override and
 * the derived log folder. The folder is removed in finally even when an assertion fails.
 */
using PrivaVex.Core.Configuration;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class AppConfigTests
{
    [Fact]
    public void SaveThenReload_RestoresTheSavedSettings()
    {
        string folder = Path.Combine(Path.GetTempPath(), "privavex-config-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "config.json");
        try
        {
            AppConfig saved = new() { FilePath = path };
            saved.Temperature.Logging.Mode = TemperatureLogMode.File;
            saved.Temperature.Logging.Format = TemperatureLogFormat.Wide;
            saved.Temperature.Alert.Disk.CritC = 70;
            saved.Sensors.PerSensor.Add(new PerSensorOptions { Key = "SMART|Disk 0", WarnC = 48 });
            saved.Ram.Patterns = ["RandomBlock"];
            saved.Clone.VerifyMode = CloneVerifyMode.Full;
            AppConfig.Save(saved);

            AppConfig loaded = new() { FilePath = path };
            loaded.Reload();

            Assert.Equal(TemperatureLogMode.File, loaded.Temperature.Logging.Mode);
            Assert.Equal(TemperatureLogFormat.Wide, loaded.Temperature.Logging.Format);
            Assert.Equal(70, loaded.Temperature.Alert.Disk.CritC);
            PerSensorOptions sensor = Assert.Single(loaded.Sensors.PerSensor);
            // Only WarnC was set, so CritC must come back as null, not as zero or a default
            // threshold.
            Assert.Equal(("SMART|Disk 0", 48, (int?)null), (sensor.Key, sensor.WarnC, sensor.CritC));
            Assert.Equal(["RandomBlock"], loaded.Ram.Patterns);
            Assert.Equal(CloneVerifyMode.Full, loaded.Clone.VerifyMode);
            // With no log path set in this test, the log folder resolves to a Logs folder beside
            // config.json.
            Assert.Equal(Path.Combine(folder, "Logs"), loaded.ResolveLoggingDirectory());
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
