using System;
using System.Collections.Generic;

namespace PrivaVex.MemoryTest.Models;

/// <summary>
/// Stress pattern used to fill and verify a buffer.
/// </summary>
public enum MemoryTestPattern
{
    OwnAddress,
    WalkingOnesZeros,
    MovingInversions,
    RandomBlock,
    Sequential,
    ModuloN,
}

/// <summary>
/// Parser and default set for the stress patterns.
/// </summary>
public static class PatternNames
{
    private static readonly MemoryTestPattern[] DefaultPatterns =
    {
        MemoryTestPattern.OwnAddress,
        MemoryTestPattern.WalkingOnesZeros,
        MemoryTestPattern.MovingInversions,
        MemoryTestPattern.RandomBlock,
    };

    private static readonly MemoryTestPattern[] SelectablePatterns =
    {
        MemoryTestPattern.OwnAddress,
        MemoryTestPattern.WalkingOnesZeros,
        MemoryTestPattern.MovingInversions,
        MemoryTestPattern.RandomBlock,
        MemoryTestPattern.Sequential,
        MemoryTestPattern.ModuloN,
    };

    /// <summary>Default set of patterns to test, in display order.</summary>
    public static IReadOnlyList<MemoryTestPattern> All { get; } = Array.AsReadOnly(DefaultPatterns);

    /// <summary>Every value an operator may select, in display order.</summary>
    public static IReadOnlyList<MemoryTestPattern> Selectable { get; } = Array.AsReadOnly(SelectablePatterns);

    /// <summary>
    /// Parses a pattern name case-insensitively and tolerantly, accepting compact, underscored
    /// and hyphenated spellings. False when unrecognised.
    /// </summary>
    public static bool TryParse(string name, out MemoryTestPattern pattern)
    {
        // Default is OwnAddress, so callers must check the return value rather than the out value.
        pattern = default;
        // Null, empty and whitespace-only names are rejected before normalising.
        if (string.IsNullOrWhiteSpace(name)) return false;

        // Strip separators and compare against each selectable pattern.
        var normalised = name.Trim().Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        // Matches against every selectable pattern, so Sequential and ModuloN parse even though
        // All omits them. For example, "Walking-Ones_Zeros" becomes "WalkingOnesZeros" and
        // matches.
        foreach (var candidate in SelectablePatterns)
        {
            // Enum ToString yields the member name, so renaming a member changes the accepted
            // spelling.
            if (!string.Equals(normalised, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                continue;

            pattern = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses a collection of names into a pattern list, silently skipping unrecognised entries and
    /// falling back to <see cref="All"/> when nothing usable remains.
    /// </summary>
    public static IReadOnlyList<MemoryTestPattern> Parse(IEnumerable<string>? names)
    {
        var result = new List<MemoryTestPattern>();
        if (names is not null)
            foreach (var name in names)
            {
                if (!TryParse(name, out var pattern)) continue;
                // Duplicates are dropped and the first occurrence keeps its position, so input
                // order is preserved.
                if (!result.Contains(pattern)) result.Add(pattern);
            }

        // The result is never empty: with no usable names it falls back to the default set.
        return result.Count > 0 ? result : All;
    }
}
