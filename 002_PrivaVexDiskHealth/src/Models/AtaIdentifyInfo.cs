namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// Identity traits decoded from the ATA IDENTIFY DEVICE page.
/// </summary>
/// <param name="IsSolidState">
/// Whether the drive reported solid-state media; <c>null</c> when the drive did not answer
/// the IDENTIFY query.
/// </param>
/// <param name="Rpm">
/// Nominal media rotation rate in rotations per minute, or <c>null</c> when unknown or the
/// drive is solid-state.
/// </param>
/// <param name="SmartSupport">SMART support and current-state decision from IDENTIFY words 82/85.</param>
public sealed record AtaIdentifyInfo(bool? IsSolidState, int? Rpm, AtaSmartSupport SmartSupport = AtaSmartSupport.Unknown);
