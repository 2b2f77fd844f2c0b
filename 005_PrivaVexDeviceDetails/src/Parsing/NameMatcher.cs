using System.Text;

namespace PrivaVex.DeviceDetails.Parsing;

/// <summary>
/// Tolerant, case-insensitive matching between a device name reported by one
/// source and the name carried by a catalog entry, where the sources do not
/// spell a device identically.
/// </summary>
public static class NameMatcher
{
    /// <summary>
    /// Lower-cases, trims, and collapses whitespace runs to a single space — the
    /// normalization applied to every name before comparison.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        bool previousWasSpace = false;
        // Trimming first means leading or trailing whitespace never turns into a space.
        string trimmed = value.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasSpace)
                {
                    builder.Append(' ');
                    previousWasSpace = true;
                }
            }
            else
            {
                // Invariant lower-casing keeps results independent of the current culture.
                builder.Append(char.ToLowerInvariant(c));
                previousWasSpace = false;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Finds the index in <paramref name="candidates"/> that best matches
    /// <paramref name="name"/>: an exact normalized match wins outright; otherwise
    /// the first candidate whose normalized form contains the normalized name, or
    /// which is contained by it, is returned. Returns -1 when nothing matches.
    /// </summary>
    /// <param name="name">The name to look up (e.g. from WMI). A null/blank name returns -1.</param>
    /// <param name="candidates">The catalog names to match against.</param>
    public static int FindBestIndex(string? name, IReadOnlyList<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        if (string.IsNullOrWhiteSpace(name))
        {
            return -1;
        }

        string normalized = Normalize(name);
        if (normalized.Length == 0)
        {
            return -1;
        }

        // The exact pass covers every candidate before any containment test. An exact match late
        // in the list therefore beats an earlier partial one.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (Normalize(candidates[i]) == normalized)
            {
                return i;
            }
        }

        // Containment works in both directions, and the first match in list order wins rather than
        // the closest. Example: "nvidia geforce rtx 3060" matches a candidate "RTX 3060", and so
        // does the reverse.
        for (int i = 0; i < candidates.Count; i++)
        {
            string candidate = Normalize(candidates[i]);
            // Blank candidates are skipped because an empty string is contained in every string
            // and would match anything.
            if (candidate.Length > 0
                && (candidate.Contains(normalized, StringComparison.Ordinal)
                    || normalized.Contains(candidate, StringComparison.Ordinal)))
            {
                return i;
            }
        }

        return -1;
    }
}
