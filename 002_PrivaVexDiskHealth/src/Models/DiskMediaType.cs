namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// 物理ディスクの媒体種別。
/// </summary>
public enum DiskMediaType
{
    /// <summary>不明。</summary>
    Unknown,
    /// <summary>HDD（回転媒体）。</summary>
    Hdd,
    /// <summary>SSD（NVMe/SATA）。</summary>
    Ssd
}
