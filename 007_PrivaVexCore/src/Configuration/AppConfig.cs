using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivaVex.Core.Configuration;

/// <summary>
/// The application settings, stored as one hand-editable JSON file (<c>config.json</c>) with
/// camel-case keys and enum values written by name. Each page reads the section it needs; the
/// Settings page edits and saves them all.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The settings file every page loads and saves: <c>%LocalAppData%\PrivaVex\config.json</c>.
    /// </summary>
    public static string ConfigPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaVex", "config.json");

    /// <summary>
    /// The file this instance reloads from and saves to; <see cref="ConfigPath"/> unless set.
    /// </summary>
    [JsonIgnore]
    public string FilePath { get; init; } = ConfigPath;

    /// <summary>Live temperature monitoring, alerts and sensor logging.</summary>
    public TemperatureOptions Temperature { get; set; } = new();

    /// <summary>Sensor sources and per-sensor overrides.</summary>
    public SensorOptions Sensors { get; set; } = new();

    /// <summary>RAM test defaults.</summary>
    public RamOptions Ram { get; set; } = new();

    /// <summary>Disk clone (migration) verification.</summary>
    public CloneOptions Clone { get; set; } = new();

    /// <summary>Operation log housekeeping.</summary>
    public LogOptions Log { get; set; } = new();

    /// <summary>Upgrade-analysis weights and bands.</summary>
    public UpgradeAnalysisOptions UpgradeAnalysis { get; set; } = new();

    /// <summary>Disk health caution thresholds.</summary>
    public HealthOptions Health { get; set; } = new();

    /// <summary>The OBLAVIO AI gateway and client token.</summary>
    public AiOptions Ai { get; set; } = new();

    /// <summary>The OBLAVIODesk download.</summary>
    public OblavioDeskOptions OblavioDesk { get; set; } = new();

    /// <summary>
    /// Reads <see cref="ConfigPath"/>. A missing file gives the defaults and is not created.
    /// </summary>
    /// <exception cref="JsonException">The file is not valid settings JSON.</exception>
    /// <exception cref="IOException">The file could not be read.</exception>
    public static AppConfig Load()
    {
        AppConfig config = new();
        config.Reload();
        return config;
    }

    /// <summary>Writes <paramref name="config"/> to its <see cref="FilePath"/>.</summary>
    public static void Save(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.Save();
    }

    /// <summary>
    /// Writes every section to <see cref="FilePath"/>, creating its folder when missing.
    /// </summary>
    public void Save()
    {
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, SerializerOptions));
    }

    /// <summary>
    /// Replaces every section with the contents of <see cref="FilePath"/>, discarding unsaved
    /// changes; a missing file restores the defaults. A section absent from the file keeps its
    /// defaults.
    /// </summary>
    /// <exception cref="JsonException">The file is not valid settings JSON.</exception>
    /// <exception cref="IOException">The file could not be read.</exception>
    public void Reload()
    {
        AppConfig loaded = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), SerializerOptions)
              ?? throw new JsonException($"{FilePath} holds no settings object.")
            : new AppConfig();

        Temperature = loaded.Temperature;
        Sensors = loaded.Sensors;
        Ram = loaded.Ram;
        Clone = loaded.Clone;
        Log = loaded.Log;
        UpgradeAnalysis = loaded.UpgradeAnalysis;
        Health = loaded.Health;
        Ai = loaded.Ai;
        OblavioDesk = loaded.OblavioDesk;
    }

    /// <summary>
    /// The folder sensor logs are written to: <see cref="TemperatureLoggingOptions.Directory"/>
    /// when set, otherwise a <c>Logs</c> folder beside the settings file.
    /// </summary>
    public string ResolveLoggingDirectory()
    {
        string configured = Temperature.Logging.Directory;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        return Path.Combine(Path.GetDirectoryName(FilePath) ?? string.Empty, "Logs");
    }
}
