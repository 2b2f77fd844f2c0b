using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Remaining life reading decoded from a normalised 0-100 SMART attribute.
/// </summary>
public readonly record struct LifeAttributeReading(byte Id, string AttributeName, int RemainingLifePercent, int WearPercent);

/// <summary>
/// NAND wear and remaining-life attribute policy with an explicit priority
/// order, so generic attribute 0xD1 never outranks an SSD's specific counters.
/// </summary>
public static class HealthLifeAttributes
{
    /// <summary>
    /// Order is the priority. The first ID present wins regardless of value, and 0xD1 sits below
    /// the vendor-specific counters; only 0xBB, also a rotational defect count, ranks lower.
    /// </summary>
    private static readonly byte[] PriorityOrderIds =
    {
        0xE7,
        0xE8,
        0xE6,
        0xC9,
        0xCA,
        0xB1,
        0xE9,
        0xAD,
        0xAB,
        0xD1,
        0xBB,
    };

    /// <summary>Attribute IDs in descending life-indicator priority order.</summary>
    public static IReadOnlyList<byte> PriorityOrderedIds => PriorityOrderIds;

    /// <summary>
    /// Reports whether an attribute ID carries a NAND wear or remaining-life
    /// indicator recognised by the priority policy.
    /// </summary>
    public static bool IsLifeAttribute(byte id) => Array.IndexOf(PriorityOrderIds, id) >= 0;

    /// <summary>
    /// Decodes a normalised attribute as remaining-life and wear percentages.
    /// Returns <c>null</c> when the attribute is not a recognised life counter.
    /// </summary>
    public static LifeAttributeReading? TryRead(SmartAttribute attribute)
    {
        if (attribute is null || !IsLifeAttribute(attribute.Id))
        {
            return null;
        }

        // Values above 100 are clamped to 100, so a current value of 120 reads as 100% remaining
        // and 0% wear; a value of 97 gives 3% wear.
        int remaining = Math.Clamp(attribute.Current, 0, 100);
        return new LifeAttributeReading(attribute.Id, attribute.Name, remaining, 100 - remaining);
    }

    /// <summary>
    /// Picks the most authoritative life reading among normalised attributes,
    /// preferring higher-priority IDs and, within one ID, the lowest remaining
    /// life (the most conservative estimate).
    /// </summary>
    public static LifeAttributeReading? Best(IReadOnlyList<SmartAttribute> attributes)
    {
        if (attributes is null || attributes.Count == 0)
        {
            return null;
        }

        // Because the outer loop runs over priority, a lower-priority attribute never replaces a
        // higher one, even when it shows less remaining life.
        foreach (byte id in PriorityOrderIds)
        {
            LifeAttributeReading? best = null;
            foreach (SmartAttribute attribute in attributes)
            {
                if (attribute.Id != id)
                {
                    continue;
                }

                LifeAttributeReading? reading = TryRead(attribute);
                if (reading is null)
                {
                    continue;
                }

                // The strict comparison keeps the earliest of several equal readings for the same
                // ID.
                if (best is null || reading.Value.RemainingLifePercent < best.Value.RemainingLifePercent)
                {
                    best = reading;
                }
            }

            if (best is not null)
            {
                return best;
            }
        }

        return null;
    }

    /// <summary>Formats an attribute ID as the customary two-digit hex label.</summary>
    public static string IdText(LifeAttributeReading reading)
        => "0x" + reading.Id.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
}
