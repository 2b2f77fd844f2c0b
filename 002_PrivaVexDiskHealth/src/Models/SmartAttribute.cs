using System.Globalization;

namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// SMART属性の評価。
/// </summary>
public enum AttributeSeverity
{
    /// <summary>正常。</summary>
    Ok,
    /// <summary>注意。</summary>
    Warning,
    /// <summary>故障予測。早急な対応を推奨。</summary>
    Failing
}

/// <summary>
/// SMART属性の1件。
/// </summary>
/// <param name="Id">属性ID。</param>
/// <param name="Name">属性名。</param>
/// <param name="Current">現在値。</param>
/// <param name="Worst">最悪値。</param>
/// <param name="Threshold">閾値（0 = 未定義）。</param>
/// <param name="Raw">RAW値。</param>
public sealed record SmartAttribute(
    byte Id,
    string Name,
    int Current,
    int Worst,
    int Threshold,
    long Raw)
{
    /// <summary>
    /// IDの16進表記。
    /// </summary>
    public string IdText => "0x" + Id.ToString("X2", CultureInfo.InvariantCulture);
    public string RawText => Raw.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 閾値が定義済みか。
    /// </summary>
    public bool HasThreshold => Threshold > 0;
    /// <summary>
    /// 現在値と閾値を比較して正常・警告・故障を判定する。
    /// </summary>
    public AttributeSeverity Severity
    {
        get
        {
            // A zero threshold is undefined, so nothing is compared. A zero or negative current
            // value is also rated OK rather than failing.
            if (Threshold <= 0 || Current <= 0) return AttributeSeverity.Ok;
            // Reaching the threshold exactly counts as failing. With threshold 36, current 36
            // fails, 37 to 41 warn, and 42 or more is OK.
            if (Current <= Threshold) return AttributeSeverity.Failing;
            // 閾値から5以内なら警告
            if (Current <= Threshold + 5) return AttributeSeverity.Warning;
            return AttributeSeverity.Ok;
        }
    }

    public string StatusText => Severity switch
    {
        AttributeSeverity.Failing => "Fail",
        AttributeSeverity.Warning => "Warn",
        _ => "OK"
    };
}
