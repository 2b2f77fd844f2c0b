namespace PrivaVex.BootRepair.Models;

/// <summary>
/// One BCD object from a store. bcdedit prints these as blocks with a kind
/// heading, a dash ruler, and "&lt;key&gt; &lt;value&gt;" pairs.
/// </summary>
public sealed class BcdEntry
{
    /// <summary>Section heading as printed, e.g. "Windows Boot Loader" or "Firmware Boot Manager".</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>identifier element, e.g. "{bootmgr}" or a GUID.</summary>
    public string Identifier { get; init; } = string.Empty;

    /// <summary>
    /// Empty when the block has no description element.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>All elements of the block, keyed case-insensitively (bcdedit pads keys with spaces).</summary>
    public IReadOnlyDictionary<string, string> Elements { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? Device => GetElement("device");

    public string? OsDevice => GetElement("osdevice");

    public string? Path => GetElement("path");

    /// <summary>
    /// Recognised by identifier alone, whatever the heading says.
    /// </summary>
    public bool IsBootManager => Identifier.Equals("{bootmgr}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched on the heading text, case-insensitively, as a substring.
    /// </summary>
    public bool IsOsLoader => Kind.Contains("Boot Loader", StringComparison.OrdinalIgnoreCase);

    public bool IsFirmwareEntry => Kind.StartsWith("Firmware", StringComparison.OrdinalIgnoreCase);

    public bool HasOsDevice => !string.IsNullOrWhiteSpace(OsDevice);

    /// <summary>
    /// False when the block has no path element.
    /// </summary>
    public bool HasWinLoad => Path?.Contains("winload", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The non-empty device, osdevice and path elements, checked for unresolved references.</summary>
    public IReadOnlyList<string> DeviceReferences
    {
        get
        {
            var references = new List<string>(3);
            // Kept in device, osdevice, path order; equal values are not merged.
            foreach (var key in new[] { "device", "osdevice", "path" })
            {
                if (Elements.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    references.Add(value);
                }
            }
            return references;
        }
    }

    /// <summary>
    /// Null means the key is absent, which differs from a present but empty value.
    /// </summary>
    private string? GetElement(string key) => Elements.TryGetValue(key, out var value) ? value : null;
}

/// <summary>A parsed BCD store: every object plus the conventional highlights.</summary>
public sealed class BcdStore
{
    public IReadOnlyList<BcdEntry> Entries { get; init; } = Array.Empty<BcdEntry>();

    /// <summary>
    /// Null when no {bootmgr} block was parsed.
    /// </summary>
    public BcdEntry? BootManager { get; init; }

    public IReadOnlyList<BcdEntry> OsLoaders { get; init; } = Array.Empty<BcdEntry>();

    public IReadOnlyList<BcdEntry> FirmwareEntries { get; init; } = Array.Empty<BcdEntry>();

    public bool IsEmpty => Entries.Count == 0;
}

/// <summary>A BCD store file on disk and the outcome of enumerating it.</summary>
public sealed class BcdStoreInfo
{
    public string? VolumePath { get; init; }

    /// <summary>EFI, System32Config, or Recovery.</summary>
    public string Kind { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool Exists { get; init; }

    /// <summary>
    /// Separate from Exists: a store can exist yet fail to enumerate.
    /// </summary>
    public bool ReadFailed { get; init; }

    public string? Error { get; init; }

    /// <summary>Null when the store is missing or could not be enumerated.</summary>
    public BcdStore? Store { get; init; }
}
