using PrivaVex.BootRepair.Models;

namespace PrivaVex.BootRepair.Parsing;

/// <summary>
/// Parses the output of <c>bcdedit /store /enum all</c> into typed objects.
///
/// The command prints one BCD object per block:
/// <code>
/// Windows Boot Manager
/// --------------------
/// identifier              {bootmgr}
/// device                  partition=\Device\HarddiskVolume1
/// path                    \EFI\Microsoft\Boot\bootmgfw.efi
/// description             Windows Boot Manager
///
/// Windows Boot Loader
/// -------------------
/// identifier              {current}
/// device                  partition=C:
/// path                    \Windows\system32\winload.efi
/// osdevice                partition=C:
/// </code>
///
/// The parser is deliberately tolerant: unknown elements are carried along in
/// <see cref="BcdEntry.Elements"/>, and lines outside a recognised block are
/// skipped rather than failing the whole enumeration.
/// </summary>
public static class BcdParser
{
    /// <summary>
    /// Never returns null: null, empty or whitespace-only input yields an empty store whose IsEmpty
    /// is true.
    /// </summary>
    public static BcdStore Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new BcdStore();
        }

        // Line endings are normalised first, so CRLF, lone CR and LF input all split the same way.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var entries = new List<BcdEntry>();

        int i = 0;
        while (i < lines.Length)
        {
            var line = lines[i].Trim();
            // A block starts only at a non-blank line directly followed by a dash ruler; every
            // other line is skipped one at a time.
            if (line.Length == 0 || i + 1 >= lines.Length || !IsUnderline(lines[i + 1]))
            {
                i++;
                continue;
            }

            var kind = line;
            var elements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            i += 2;  // skip the kind line and its underline

            while (i < lines.Length)
            {
                var element = lines[i];
                // A blank line ends the block and is consumed with it.
                if (element.Trim().Length == 0)
                {
                    i++;
                    break;
                }
                // The current line is the next block's heading, so it is left for the outer loop
                // instead of being read as an element.
                if (i + 1 < lines.Length && IsUnderline(lines[i + 1]))
                {
                    break;  // next block begins without a blank separator
                }

                // A line that starts with whitespace yields an empty key and is dropped.
                var (key, value) = SplitElement(element);
                if (key.Length > 0)
                {
                    // Duplicate keys keep the last value seen.
                    elements[key] = value;
                }
                i++;
            }

            entries.Add(BuildEntry(kind, elements));
        }

        return new BcdStore
        {
            Entries = entries,
            BootManager = entries.FirstOrDefault(e => e.IsBootManager),
            OsLoaders = entries.Where(e => e.IsOsLoader).ToList(),
            FirmwareEntries = entries.Where(e => e.IsFirmwareEntry).ToList(),
        };
    }

    private static BcdEntry BuildEntry(string kind, Dictionary<string, string> elements) => new()
    {
        Kind = kind,
        Identifier = elements.TryGetValue("identifier", out var id) ? id : string.Empty,
        Description = elements.TryGetValue("description", out var desc) ? desc : string.Empty,
        Elements = elements,
    };

    /// <summary>Matches the dash ruler bcdedit prints directly below a kind line.</summary>
    private static bool IsUnderline(string line)
    {
        var trimmed = line.Trim();
        // Needs at least four dashes: "-----" counts as a ruler, "--" does not.
        return trimmed.Length >= 4 && trimmed.All(character => character == '-');
    }

    /// <summary>
    /// Splits "device   partition=C:" into ("device", "partition=C:").
    /// Keys are padded to a fixed column by bcdedit, so the key ends at the
    /// first whitespace rather than using fixed-width slicing.
    /// </summary>
    private static (string Key, string Value) SplitElement(string line)
    {
        var trimmed = line.TrimEnd();
        int split = 0;
        while (split < trimmed.Length && !char.IsWhiteSpace(trimmed[split]))
        {
            split++;
        }

        var key = trimmed[..split];
        var value = trimmed[split..].Trim();
        return (key, value);
    }
}
