using System.Globalization;
using System.Text.RegularExpressions;

namespace PrivaVex.DeviceDetails.Parsing;

/// <summary>
/// Extracts the DXGI adapter LUID from a GPU engine performance-counter instance name.
/// Counter instance names look like
/// <c>pid_1234_luid_0x00000000_0x0000CB02_phys_0_eng_0_engtype_3D</c>, and the
/// DXGI adapter identity for the same GPU is
/// <c>((long)LuidHighPart &lt;&lt; 32) | (uint)LuidLowPart</c>.
/// </summary>
public static partial class GpuInstanceNameParser
{
    /// <summary>Matches the <c>luid_0x&lt;high&gt;_0x&lt;low&gt;</c> token of an instance name.</summary>
    [GeneratedRegex(@"luid_(0x[0-9A-Fa-f]+)_(0x[0-9A-Fa-f]+)", RegexOptions.CultureInvariant)]
    private static partial Regex LuidPattern();

    /// <summary>
    /// Parses the two hex parts of the instance name's <c>luid_</c> token and combines
    /// them exactly as DXGI does: <c>((long)high &lt;&lt; 32) | (uint)low</c>. Returns
    /// false when no <c>luid_</c> token is present (an instance name without one).
    /// </summary>
    /// <param name="instanceName">The raw PDH/perflib instance name.</param>
    /// <param name="luid">
    /// The combined LUID on success; <c>0</c> when the name carries no <c>luid_</c> token.
    /// </param>
    public static bool TryParseLuid(string? instanceName, out long luid)
    {
        // Zeroed first so every false return leaves luid at 0.
        luid = 0L;
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return false;
        }

        Match match = LuidPattern().Match(instanceName);
        if (!match.Success)
        {
            return false;
        }

        // Both groups keep their "0x" prefix. TryParseHex strips it because NumberStyles.HexNumber
        // rejects it.
        if (!TryParseHex(match.Groups[1].Value, out long highPart)
            || !TryParseHex(match.Groups[2].Value, out long lowPart))
        {
            return false;
        }

        // Each half is cut to 32 bits, so a part wider than 8 hex digits keeps only its low 32
        // bits. Example: high 0x1, low 0xCB02 gives 4,294,967,296 + 51,970 = 4,295,019,266.
        luid = ComposeLuid(unchecked((uint)highPart), unchecked((uint)lowPart));
        return true;
    }

    /// <summary>Combines the two LUID halves the way DXGI does: <c>(high &lt;&lt; 32) | low</c>.</summary>
    public static long ComposeLuid(uint high, uint low) => ((long)high << 32) | low;

    private static bool TryParseHex(string text, out long value)
    {
        ReadOnlySpan<char> digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? text.AsSpan(2)
            : text;

        // More than 16 hex digits fail here and make TryParseLuid return false.
        return long.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }
}
