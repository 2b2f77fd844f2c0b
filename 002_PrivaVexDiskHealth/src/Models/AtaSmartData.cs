using System.Collections.Generic;

namespace PrivaVex.DiskHealth.Models;

/// <summary>Normalised ATA SMART read result.</summary>
/// <param name="Attributes">Decoded vendor-specific attributes.</param>
/// <param name="IsSolidState">SSD detection from IDENTIFY; <c>null</c> when identify is unsupported.</param>
/// <param name="Rpm">Nominal rotation rate; <c>null</c> for SSD, unsupported, or unknown.</param>
/// <param name="PowerOnHours">Power-on hours, best effort, or <c>null</c>.</param>
/// <param name="TemperatureCelsius">Decoded temperature, or <c>null</c>.</param>
/// <param name="SmartReturnStatus">Passed/failed, or <c>null</c>.</param>
/// <param name="PowerOnHoursRaw">Unconverted raw power-on-hours input, or <c>null</c>.</param>
/// <param name="PowerOnHoursRuleNote">Rule note when raw count seemed implausible.</param>
public sealed record AtaSmartData(
    IReadOnlyList<SmartAttribute> Attributes,
    bool? IsSolidState,
    int? Rpm,
    long? PowerOnHours,
    double? TemperatureCelsius,
    bool? SmartReturnStatus,
    long? PowerOnHoursRaw = null,
    string? PowerOnHoursRuleNote = null);
