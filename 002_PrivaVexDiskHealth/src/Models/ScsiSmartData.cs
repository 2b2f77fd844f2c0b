using System.Collections.Generic;

namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// SCSI(SCSI/UAS)デバイスから取得できたSMART相当のデータ。
/// </summary>
public sealed record ScsiSmartData(
    bool IsAvailable,
    double? TemperatureCelsius,
    bool FailurePredicted,
    byte? Asc,
    byte? Ascq,
    IReadOnlyList<SmartAttribute> Attributes);
