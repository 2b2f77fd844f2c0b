using System;
using System.Text.RegularExpressions;
using PrivaVex.BootRepair.Models;
using PrivaVex.Core.Diagnostics;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Pure parsing and normalisation for the read-only <c>manage-bde -status &lt;drive&gt;</c> output.
/// Kept off the probe so it is directly unit-testable; absence/failure of <c>manage-bde.exe</c> maps to
/// <see cref="VolumeLockState.Unknown"/>, i.e. "not determined", never a blocker.
/// </summary>
public static class BitLockerStatus
{
    /// <summary>
    /// Both markers are matched case-insensitively after whitespace is collapsed.
    /// </summary>
    private const string UnlockedMarker = "Lock Status: Unlocked";
    private const string LockedMarker = "Lock Status: Locked";

    /// <summary>
    /// Classifies the result of a read-only <c>manage-bde -status &lt;drive&gt;</c> call.
    /// A timed-out, unreachable, or non-zero-exit run never blocks repair — those map to
    /// <see cref="VolumeLockState.Unknown"/>, the precautionary "not determined" posture shared
    /// with the TPM/SecureBoot probes.
    /// </summary>
    /// <param name="result">Outcome of the <c>manage-bde</c> call.</param>
    /// <returns>The normalised lock state for the drive.</returns>
    public static VolumeLockState Classify(ProcessResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Empty output is Unknown even with exit code 0.
        if (result.TimedOut || string.IsNullOrEmpty(result.StdOut))
        {
            return VolumeLockState.Unknown;
        }

        // Collapse all whitespace (including wrapped-line CR/LF) to single spaces before matching.
        var normalised = Regex.Replace(result.StdOut, @"\s+", " ");

        // Locked is reported regardless of exit code. "Lock Status: Unlocked" does not contain
        // this marker, so the order of the two checks is not load-bearing.
        if (normalised.Contains(LockedMarker, StringComparison.OrdinalIgnoreCase))
        {
            return VolumeLockState.Locked;
        }

        // Unlocked also needs exit code 0: output containing "Lock Status: Unlocked" with exit
        // code 1 gives Unknown.
        return result.ExitCode == 0 && normalised.Contains(UnlockedMarker, StringComparison.OrdinalIgnoreCase)
            ? VolumeLockState.Unlocked
            : VolumeLockState.Unknown;
    }

    /// <summary>
    /// Normalises a drive designator to <c>X:</c> form for <c>manage-bde</c>. Accepts a bare letter
    /// (<c>C</c>) or any case with or without a trailing colon; rejects anything that is not a single
    /// ASCII letter so a bad argument never reaches the process.
    /// </summary>
    /// <param name="driveLetter">Drive designator such as <c>C</c>, <c>C:</c>, <c>c</c>, or <c>c:</c>.</param>
    /// <returns>The normalised designator, or <see langword="null"/> when input is not a single letter.</returns>
    public static string? NormalizeDrive(string? driveLetter)
    {
        if (string.IsNullOrWhiteSpace(driveLetter))
        {
            return null;
        }

        // " c: " becomes "c", and "C::" or "C :" become "C", because TrimEnd removes every
        // trailing colon.
        var trimmed = driveLetter.Trim().TrimEnd(':').Trim();
        // Digits, punctuation, non-ASCII letters and multi-character input such as "CD" give null.
        if (trimmed.Length != 1 || !char.IsAsciiLetter(trimmed[0]))
        {
            return null;
        }

        var letter = char.ToUpperInvariant(trimmed[0]);
        return string.Concat(letter, ":");
    }
}
