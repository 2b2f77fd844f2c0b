// Stand-in for LibreHardwareMonitorLib (which is not served here): one Linux hwmon device.
using System.Globalization;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// A hwmon device: its <c>temp*_input</c> files (millidegrees Celsius) and <c>fan*_input</c>
/// files (rpm), named by their <c>*_label</c> files when present.
/// </summary>
internal sealed partial class HwmonHardware : IHardware
{
    private readonly List<HwmonSensor> _sensors = new();

    public HwmonHardware(string directory, string driver, HardwareType type)
    {
        HardwareType = type;
        Name = ReadText(Path.Combine(directory, "device", "model")) ?? driver;
        foreach (string input in Directory.GetFiles(directory, "*_input").Order(StringComparer.Ordinal))
        {
            Match match = InputName().Match(Path.GetFileName(input));
            if (!match.Success)
            {
                continue;
            }

            bool isFan = match.Groups[1].Value == "fan";
            string number = match.Groups[2].Value;
            string label = ReadText(Path.Combine(directory, match.Groups[1].Value + number + "_label"))
                           ?? (isFan ? "Fan " + number : number == "1" ? "Temperature" : "Temperature " + number);
            _sensors.Add(new HwmonSensor(input, label, isFan ? SensorType.Fan : SensorType.Temperature));
        }
    }

    public string Name { get; }

    public HardwareType HardwareType { get; }

    public IReadOnlyList<ISensor> Sensors => _sensors;

    /// <summary>
    /// This stub never reports sub-hardware, unlike LibreHardwareMonitor, where a motherboard lists
    /// its Super I/O chips as sub-hardware.
    /// </summary>
    public IReadOnlyList<IHardware> SubHardware => Array.Empty<IHardware>();

    public void Update()
    {
        foreach (HwmonSensor sensor in _sensors)
        {
            sensor.Read();
        }
    }

    /// <summary>The trimmed first line of a file, or null when it is missing, unreadable or blank.</summary>
    internal static string? ReadText(string path)
    {
        try
        {
            string text = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^(temp|fan)(\d+)_input$")]
    private static partial Regex InputName();

    private sealed class HwmonSensor(string path, string name, SensorType type) : ISensor
    {
        public string Name { get; } = name;

        public SensorType SensorType { get; } = type;

        public float? Value { get; private set; }

        public void Read()
        {
            Value = long.TryParse(ReadText(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out long raw)
                ? SensorType == SensorType.Temperature ? raw / 1000f : raw
                : null;
        }
    }
}
