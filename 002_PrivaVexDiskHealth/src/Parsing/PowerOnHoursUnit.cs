using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Power-On Hoursの単位。メーカーやデバイスで異なる。
/// </summary>
public enum PowerOnHoursUnit
{
    /// <summary>時間単位。</summary>
    Hours,
    /// <summary>分単位。</summary>
    Minutes,
    /// <summary>30秒単位。</summary>
    HalfMinutes,
    /// <summary>秒単位。</summary>
    Seconds,
    /// <summary>10分単位。</summary>
    TenMinutes,
    /// <summary>ミリ秒単位の符号化値。</summary>
    MilliSecondsOriginEncoded
}
