using System;
using System.Collections.Generic;

namespace PrivaVex.DeviceDetails.Models;

/// <summary>
/// The device's make, model, serial, asset tag, OS identity and motherboard
/// identity as read during one collection pass.
/// </summary>
public sealed class DeviceIdentityInfo
{
    /// <summary>Computer manufacturer, trimmed; null when nothing was reported.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Computer model, trimmed; null when nothing was reported.</summary>
    public string? Model { get; init; }

    /// <summary>System serial number; null when no source reported a value.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>Chassis asset tag; null when nothing was reported.</summary>
    public string? AssetTag { get; init; }

    /// <summary>OS caption (e.g. "Microsoft Windows 11 Pro"), trimmed; null when nothing was reported.</summary>
    public string? OsCaption { get; init; }

    /// <summary>OS version (e.g. "10.0.26100"), trimmed; null when nothing was reported.</summary>
    public string? OsVersion { get; init; }

    /// <summary>OS build number, trimmed; null when nothing was reported.</summary>
    public string? OsBuildNumber { get; init; }

    /// <summary>OS architecture (e.g. "64-bit"); null when nothing was reported.</summary>
    public string? OsArchitecture { get; init; }

    /// <summary>Motherboard manufacturer; null when nothing was reported.</summary>
    public string? MotherboardManufacturer { get; init; }

    /// <summary>Motherboard product name; null when nothing was reported.</summary>
    public string? MotherboardProduct { get; init; }

    /// <summary>Why collection failed entirely; null when there was data.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Local time the snapshot was taken.</summary>
    public DateTime CollectedAt { get; init; }

    /// <summary>
    /// True when at least one identity field has a value. A
    /// provider that fails outright yields <see cref="UnavailableReason"/>
    /// instead; this lets the panel distinguish a reported-something record
    /// from a fully empty one.
    /// </summary>
    public bool HasAnyValue =>
        Manufacturer is not null || Model is not null || SerialNumber is not null
        || AssetTag is not null || OsCaption is not null || OsVersion is not null
        || OsBuildNumber is not null || OsArchitecture is not null
        || MotherboardManufacturer is not null || MotherboardProduct is not null;

    /// <summary>
    /// "Dell Inc. OptiPlex 7070" — manufacturer and model joined, skipping the
    /// missing one; "unavailable" when neither reported.
    /// </summary>
    public string BrandModelText
    {
        get
        {
            // Capacity two: at most manufacturer and model are added.
            var parts = new List<string>(2);
            // Whitespace-only values are treated as missing here, yet HasAnyValue tests only for
            // null, so a whitespace-only manufacturer and model still count as a value while this
            // text reads "unavailable".
            if (!string.IsNullOrWhiteSpace(Manufacturer)) parts.Add(Manufacturer.Trim());
            if (!string.IsNullOrWhiteSpace(Model)) parts.Add(Model.Trim());
            return parts.Count > 0 ? string.Join(" ", parts) : DisplayText.Unavailable;
        }
    }

    /// <summary>The serial number, or "unavailable" when none was reported.</summary>
    public string SerialText => DisplayText.Or(SerialNumber);

    /// <summary>The asset tag, or "unavailable" when none was reported.</summary>
    public string AssetTagText => DisplayText.Or(AssetTag);

    /// <summary>The OS caption, or "unavailable" when none was reported.</summary>
    public string OsCaptionText => DisplayText.Or(OsCaption);

    /// <summary>
    /// "10.0.26100 (build 26100)" — the OS version with the build number in
    /// parentheses; the version alone when no build was reported,
    /// "unavailable" when both missed.
    /// </summary>
    public string OsVersionText
    {
        get
        {
            // Blank or whitespace-only text counts as not reported, the same as null.
            var version = string.IsNullOrWhiteSpace(OsVersion) ? null : OsVersion.Trim();
            var build = string.IsNullOrWhiteSpace(OsBuildNumber) ? null : OsBuildNumber.Trim();
            if (version is null && build is null) return DisplayText.Unavailable;
            // The null-forgiving operator is reached only when build is null, and the check above
            // then guarantees version is set. With only a build known, the null version
            // interpolates as empty text before " (build N)".
            return build is not null ? $"{version} (build {build})" : version!;
        }
    }

    /// <summary>
    /// Motherboard manufacturer and product joined, skipping a missing half;
    /// "unavailable" when neither reported.
    /// </summary>
    public string MotherboardText
    {
        get
        {
            // Same joining rule as BrandModelText: a blank half is dropped rather than leaving a
            // stray space.
            var parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(MotherboardManufacturer))
                parts.Add(MotherboardManufacturer.Trim());
            if (!string.IsNullOrWhiteSpace(MotherboardProduct))
                parts.Add(MotherboardProduct.Trim());
            // Parts are joined in manufacturer-then-product order, each trimmed.
            return parts.Count > 0 ? string.Join(" ", parts) : DisplayText.Unavailable;
        }
    }

    /// <summary>Builds a record for a collection pass that failed or read nothing — only the reason is set; every value stays null.</summary>
    public static DeviceIdentityInfo Unavailable(string reason, DateTime collectedAt) =>
        new() { UnavailableReason = reason, CollectedAt = collectedAt };
}
