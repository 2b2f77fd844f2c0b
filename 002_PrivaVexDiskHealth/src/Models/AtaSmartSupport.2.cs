namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// ATA SMARTの対応状態。
/// </summary>
public enum AtaSmartSupport
{
    /// <summary>不明（SMART DATAが取れていない）。</summary>
    Unknown,
    /// <summary>対応 + 有効。</summary>
    SupportedAndEnabled,
    /// <summary>対応 + 無効。</summary>
    SupportedAndDisabled,
    /// <summary>非対応。</summary>
    Unsupported
}
