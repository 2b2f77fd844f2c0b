using System;
using System.Globalization;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>Unit the raw SMART 0x09 Power-On Hours counter counts in (per the drive's model).</summary>
public enum PowerOnHoursUnit
{
    /// <summary>Hours.</summary>
    Hours,
    /// <summary>Minutes.</summary>
    Minutes,
    /// <summary>Half-minutes (30-second units).</summary>
    HalfMinutes,
    /// <summary>Seconds.</summary>
    Seconds,
    /// <summary>10-minute units.</summary>
    TenMinutes,
    /// <summary>Millisecond-based encoded value.</summary>
    MilliSecondsOriginEncoded
}

/// <summary>
/// Model-dependent power-on-hours unit detection for raw SMART attribute 0x09.
/// </summary>
/// <remarks>
/// <para>
/// Raw SMART attribute 0x09 (Power-On Hours) is not normalized to hours on every drive: several
/// vendors count in minutes, half-minutes, seconds or 10-minute units, and some Intel drives use an
/// origin-encoded counter. The unit is resolved from the model string, the firmware revision, the
/// ATA major version (Fujitsu) and the "SATA/300 or better" capability (Maxtor and Samsung).
/// </para>
/// <para>
/// Rules, in the order they are checked:
/// <list type="number">
///   <item><description><strong>Intel with firmware 522ABBF0 / 520I / LB3I</strong>: Minutes — divide by 60.</description></item>
///   <item><description><strong>FUJITSU</strong>: ATA major version below 8 is Seconds (divide by 3600); otherwise Hours.</description></item>
///   <item><description><strong>HITACHI_DK*</strong>: Minutes — divide by 60.</description></item>
///   <item><description><strong>Maxtor</strong>: SATA/300 or better is Hours; MAXTOR 6H / 7H500 / 6L0 / 4K are Hours; other Maxtor models are Minutes — divide by 60.</description></item>
///   <item><description><strong>Samsung</strong>: SATA/300 or better is Hours; firmware ending in -23..-39 is HalfMinutes (divide by 120); SV / SP / HM / MP model families are HalfMinutes; all other Samsung devices are Hours.</description></item>
///   <item><description><strong>CFD_CSSD-S6TM128NMPQ / S6TM256NMPQ with VM21 / VN21 firmware</strong>: TenMinutes — divide by 6.</description></item>
///   <item><description><strong>Plextor PX-128M2P / PX-256M2P / Corsair Performance Pro with firmware below 1.059</strong>: TenMinutes — divide by 6.</description></item>
///   <item><description><strong>Intel SSDSC2CW / SSDSC2BW / SSDSC2CT models containing "A3"</strong>: MilliSecondsOriginEncoded.</description></item>
/// </list>
/// Anything else reads raw SMART 0x09 as hours. For Intel models, a raw value at or above
/// <see cref="IntelMilliSecondRawThreshold"/> is also decoded with the origin encoding: the low 24 bits
/// minus <see cref="IntelMilliSecondOrigin"/>.
/// </para>
/// </remarks>
public static class PowerOnHoursDecoder
{
    /// <summary>Raw value at or above which an Intel model's counter is decoded with the origin encoding.</summary>
    public const ulong IntelMilliSecondRawThreshold = 892928UL;

    /// <summary>Origin subtracted from the low 24 bits of an origin-encoded Intel counter.</summary>
    public const ulong IntelMilliSecondOrigin = 894803UL;

    /// <summary>Mask selecting the low 24 bits of an origin-encoded Intel counter.</summary>
    public const uint IntelMilliSecondValueMask = 0x00FFFFFFu;

    /// <summary>Intel firmware revisions whose SMART 0x09 counter reports minutes.</summary>
    private static readonly string[] IntelMinuteFirmware = ["522ABBF0", "520I", "LB3I"];

    /// <summary>Maxtor 6H, 7H500, 6L0 and 4K model families report hours even when not SATA/300 or better.</summary>
    private static readonly string[] MaxtorHoursModelPrefixes = ["MAXTOR 6H", "MAXTOR 7H500", "MAXTOR 6L0", "MAXTOR 4K"];

    /// <summary>Samsung SV / SP / HM / MP model families report half-minutes.</summary>
    private static readonly string[] SamsungHalfMinuteModelPrefixes = ["SAMSUNG SV", "SAMSUNG SP", "SAMSUNG HM", "SAMSUNG MP"];

    /// <summary>
    /// Decodes a raw SMART 0x09 reading into elapsed hours from the drive model alone, with no
    /// firmware, ATA major version or interface capability.
    /// </summary>
    /// <param name="raw">Raw attribute value from the SMART attribute.</param>
    /// <param name="model">Drive model string from IDENTIFY_DEVICE.</param>
    /// <param name="serial">Drive serial number — currently unused.</param>
    /// <returns>
    /// <para><c>Hours</c> — elapsed hours; saturates at long.MaxValue.</para>
    /// <para><c>DecodeSource</c> — human-readable note on which rule matched, for diagnostics.</para>
    /// </returns>
    public static (long Hours, string DecodeSource) Decode(ulong raw, string model, string serial) =>
        Decode(raw, model, serial, firmware: null);

    /// <summary>
    /// Decodes a raw SMART 0x09 reading into elapsed hours from the drive model / firmware profile,
    /// ATA major version and interface capability.
    /// </summary>
    /// <param name="raw">Raw attribute value from the SMART attribute.</param>
    /// <param name="model">Drive model string from IDENTIFY_DEVICE.</param>
    /// <param name="serial">Drive serial number — currently unused.</param>
    /// <param name="firmware">Firmware revision from IDENTIFY_DEVICE; null when unavailable.</param>
    /// <param name="ataMajorVersion">IDENTIFY major version number (word 80), for the Fujitsu
    /// rule: below 8 means seconds, 8 or above means hours; null means hours.</param>
    /// <param name="isSata300OrBetter">"SATA/300 or better" interface capability (Serial ATA Gen3
    /// or Gen2 per IDENTIFY words 76/77), for the Maxtor and Samsung rules; null is treated as false.</param>
    /// <returns>
    /// <para><c>Hours</c> — elapsed hours; saturates at long.MaxValue.</para>
    /// <para><c>DecodeSource</c> — human-readable note on which rule matched, for diagnostics.</para>
    /// </returns>
    public static (long Hours, string DecodeSource) Decode(ulong raw, string model, string serial, string firmware,
        int? ataMajorVersion = null, bool? isSata300OrBetter = null)
    {
        // A null model or firmware becomes an empty string, then is trimmed and upper-cased so the
        // ordinal prefix checks ignore case and padding.
        string modelUpper = (model ?? string.Empty).Trim().ToUpperInvariant();
        string firmwareUpper = (firmware ?? string.Empty).Trim().ToUpperInvariant();

        // Intel models with one of the minute firmware revisions (exact match) divide by 60
        // before any other rule
        if (modelUpper.StartsWith("INTEL", StringComparison.Ordinal)
            && Array.IndexOf(IntelMinuteFirmware, firmwareUpper) is not -1)
        {
            // firmware is non-null here, because an empty string never matches the list.
            return (DivideForHours(raw, 60), $"Power-on hours: Intel firmware {firmware!.Trim()} reports minutes in SMART 0x09 (CrystalDiskInfo FillSmartData); divided by 60.");
        }

        (PowerOnHoursUnit unit, string source) = SelectUnit(modelUpper, firmwareUpper, ataMajorVersion, isSata300OrBetter);

        // Intel models: the origin encoding applies to the A3 family and to any raw value at or
        // above the threshold
        if (modelUpper.StartsWith("INTEL", StringComparison.Ordinal)
            && (unit == PowerOnHoursUnit.MilliSecondsOriginEncoded || raw >= IntelMilliSecondRawThreshold))
        {
            // A masked value below the origin comes out as 0. This includes raw values between the
            // threshold and the origin.
            long hours = OriginEncodedHours(raw);
            return (hours, $"Power-on hours: Intel SMART 0x09 raw value 0x{raw:X} uses the millisecond encoding with origin 0x{IntelMilliSecondOrigin:X} (CrystalDiskInfo FillSmartData); origin subtracted from the low 24 bits.");
        }

        // Truncating division of the saturated raw value: 7200 half-minutes give 60 h, 5399
        // seconds give 1 h, and 6 ten-minute units give 1 h.
        long converted = unit switch
        {
            PowerOnHoursUnit.Minutes => DivideForHours(raw, 60),
            PowerOnHoursUnit.HalfMinutes => DivideForHours(raw, 120),
            PowerOnHoursUnit.Seconds => DivideForHours(raw, 3600),
            PowerOnHoursUnit.TenMinutes => DivideForHours(raw, 6),
            _ => ToHours(raw)
        };
        // The source text comes from SelectUnit, including the fallback note when the unit is
        // hours.
        return (converted, source);
    }

    /// <summary>
    /// Resolves the reporting unit implied by the drive model / firmware profile, ATA major
    /// version and interface capability, without applying it to a raw value. Returns
    /// <c>PowerOnHoursUnit.Hours</c> for models with no unit adjustment. The Intel minute-firmware
    /// rule of <c>Decode</c> is not applied here.
    /// </summary>
    /// <param name="model">Drive model string from IDENTIFY_DEVICE.</param>
    /// <param name="firmware">Drive firmware string from IDENTIFY_DEVICE; null if unavailable.</param>
    /// <param name="ataMajorVersion">IDENTIFY major version number (word 80), for the Fujitsu
    /// rule: below 8 means seconds, 8 or above means hours; null means hours.</param>
    /// <param name="isSata300OrBetter">"SATA/300 or better" interface capability, for the Maxtor and
    /// Samsung rules; null is treated as false.</param>
    public static PowerOnHoursUnit ResolveUnit(string model, string firmware, int? ataMajorVersion = null, bool? isSata300OrBetter = null)
    {
        // Same normalization as Decode, so both resolve the same unit for the same inputs. The
        // exception is the minute-firmware rule, which only Decode applies.
        string modelUpper = (model ?? string.Empty).Trim().ToUpperInvariant();
        string firmwareUpper = (firmware ?? string.Empty).Trim().ToUpperInvariant();
        return SelectUnit(modelUpper, firmwareUpper, ataMajorVersion, isSata300OrBetter).Unit;
    }

    /// <summary>Human-readable name of the unit (for diagnostics / display).</summary>
    public static string UnitText(PowerOnHoursUnit unit) => unit switch
    {
        PowerOnHoursUnit.Minutes => "minutes",
        PowerOnHoursUnit.HalfMinutes => "half-minutes",
        PowerOnHoursUnit.Seconds => "seconds",
        PowerOnHoursUnit.TenMinutes => "10-minute units",
        PowerOnHoursUnit.MilliSecondsOriginEncoded => "Intel millisecond encoding",
        _ => "hours"
    };

    /// <summary>Chooses the unit from the model / firmware rules.</summary>
    private static (PowerOnHoursUnit Unit, string Source) SelectUnit(string upperModel, string upperFirmware, int? ataMajorVersion, bool? isSata300OrBetter)
    {
        // Fujitsu: pre-ATA8 models report seconds, later ones hours
        if (upperModel.StartsWith("FUJITSU", StringComparison.Ordinal))
        {
            // Only a known major version decides; null falls back to hours below.
            if (ataMajorVersion is { } fujitsuAta)
            {
                return fujitsuAta < 8
                    ? (PowerOnHoursUnit.Seconds, $"Power-on hours: pre-ATA8 Fujitsu model (IDENTIFY major version {fujitsuAta}) reports seconds (CrystalDiskInfo GetTimeUnitType); divided by 3600.")
                    : (PowerOnHoursUnit.Hours, $"Power-on hours: Fujitsu model with IDENTIFY major version {fujitsuAta} (>= 8) reports hours (CrystalDiskInfo GetTimeUnitType).");
            }
            return (PowerOnHoursUnit.Hours, "Power-on hours: Fujitsu model but the IDENTIFY major version is unavailable; raw value taken as hours.");
        }

        // HITACHI_DK: minutes (divide by 60)
        if (upperModel.StartsWith("HITACHI_DK", StringComparison.Ordinal))
        {
            return (PowerOnHoursUnit.Minutes, "Power-on hours: HITACHI_DK* models report minutes (CrystalDiskInfo GetTimeUnitType); divided by 60.");
        }

        // Maxtor: SATA/300 or better and the listed families report hours, the rest minutes
        if (upperModel.StartsWith("MAXTOR", StringComparison.Ordinal))
        {
            // Only an explicit true counts. Null and false both go on to the prefix list.
            if (isSata300OrBetter == true)
            {
                return (PowerOnHoursUnit.Hours, "Power-on hours: SATA Maxtor model (SATA/300 or better) reports hours (CrystalDiskInfo GetTimeUnitType).");
            }
            foreach (string prefix in MaxtorHoursModelPrefixes)
            {
                if (upperModel.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return (PowerOnHoursUnit.Hours, $"Power-on hours: {prefix}* Maxtor family reports hours (CrystalDiskInfo GetTimeUnitType).");
                }
            }
            // interface capability not detected: fall to minutes, divide by 60
            return (PowerOnHoursUnit.Minutes, "Power-on hours: non-SATA Maxtor model reports minutes (CrystalDiskInfo GetTimeUnitType); divided by 60.");
        }

        // Samsung: SATA/300 or better reports hours; a firmware suffix in -23..-39 or one of the
        // listed model families reports half-minutes; everything else hours
        if (upperModel.StartsWith("SAMSUNG", StringComparison.Ordinal))
        {
            if (isSata300OrBetter == true)
            {
                return (PowerOnHoursUnit.Hours, "Power-on hours: SATA Samsung model (SATA/300 or better) reports hours (CrystalDiskInfo GetTimeUnitType).");
            }
            // The firmware suffix is checked before the model-family prefixes, so it wins when
            // both match. A revision ending in "-25" parses as -25.
            int? suffixValue = ParseFirmwareSuffixInt(upperFirmware);
            if (suffixValue is { } suffix && suffix is >= -39 and <= -23)
            {
                // The [^3..] slice is in range because a suffix value implies at least three
                // characters.
                return (PowerOnHoursUnit.HalfMinutes, $"Power-on hours: Samsung firmware revision suffix '{upperFirmware[^3..]}' (values -23..-39) reports half-minutes (CrystalDiskInfo GetTimeUnitType); divided by 120.");
            }
            foreach (string prefix in SamsungHalfMinuteModelPrefixes)
            {
                if (upperModel.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return (PowerOnHoursUnit.HalfMinutes, $"Power-on hours: {prefix}* Samsung model reports half-minutes (CrystalDiskInfo GetTimeUnitType); divided by 120.");
                }
            }
            return (PowerOnHoursUnit.Hours, "Power-on hours: Samsung model reports hours (CrystalDiskInfo GetTimeUnitType).");
        }

        // CFD CSSD-S6TM128NMPQ/S6TM256NMPQ with VM21 / VN21 firmware report 10-minute units
        if (upperModel.StartsWith("CFD_CSSD-S6TM128NMPQ", StringComparison.Ordinal)
            || upperModel.StartsWith("CFD_CSSD-S6TM256NMPQ", StringComparison.Ordinal))
        {
            // When the firmware matches neither, the model falls through to the later rules and,
            // failing those, to hours.
            bool cfdFirmware = upperFirmware.StartsWith("VM21", StringComparison.Ordinal)
                || upperFirmware.StartsWith("VN21", StringComparison.Ordinal);
            if (cfdFirmware)
            {
                return (PowerOnHoursUnit.TenMinutes, $"Power-on hours: CFD CSSD-S6TM* with firmware {upperFirmware} reports 10-minute units (CrystalDiskInfo GetTimeUnitType); divided by 6.");
            }
        }

        // Plextor M2P / Corsair Performance Pro with firmware below 1.059 report 10-minute units
        if (upperModel.Contains("PX-128M2P", StringComparison.Ordinal)
            || upperModel.Contains("PX-256M2P", StringComparison.Ordinal)
            || upperModel.StartsWith("CORSAIR PERFORMANCE PRO", StringComparison.Ordinal))
        {
            // Missing or non-numeric firmware parses as 0, which counts as below 1.059. For
            // example, "1.05" is below and "1.06" is not.
            if (ParseFirmwareFloat(upperFirmware) < 1.059)
            {
                return (PowerOnHoursUnit.TenMinutes, $"Power-on hours: Plextor M2P / Corsair Performance Pro with firmware {(upperFirmware.Length == 0 ? "(none)" : upperFirmware)} below 1.059 reports 10-minute units (CrystalDiskInfo GetTimeUnitType); divided by 6.");
            }
        }

        // Intel SSDSC2CW / SSDSC2BW / SSDSC2CT models containing "A3" use the origin encoding
        if (upperModel.StartsWith("INTEL SSDSC2CW", StringComparison.Ordinal)
            || upperModel.StartsWith("INTEL SSDSC2BW", StringComparison.Ordinal)
            || upperModel.StartsWith("INTEL SSDSC2CT", StringComparison.Ordinal))
        {
            // The "A3" match is made anywhere in the model string, not in the firmware.
            if (upperModel.Contains("A3", StringComparison.Ordinal))
            {
                return (PowerOnHoursUnit.MilliSecondsOriginEncoded, $"Power-on hours: Intel SSDSC2* 'A3' firmware models use the millisecond encoding (CrystalDiskInfo GetTimeUnitType); origin 0x{IntelMilliSecondOrigin:X} subtracted.");
            }
        }

        // no model-specific rule: raw value taken as hours
        return (PowerOnHoursUnit.Hours, "Power-on hours: raw SMART 0x09 value taken as hours (CrystalDiskInfo fallback; no model-specific unit rule matched).");
    }

    /// <summary>
    /// Origin-encoded Intel counter: the low 24 bits of the raw value minus
    /// <see cref="IntelMilliSecondOrigin"/>. A masked value below the origin is reported as 0.
    /// </summary>
    private static long OriginEncodedHours(ulong raw)
    {
        // Only the low 24 bits count. Raw 0xFF0DA9D3 masks to 0x0DA9D3 = 895443, giving 895443 -
        // 894803 = 640.
        uint value = (uint)(raw & IntelMilliSecondValueMask);
        return value >= IntelMilliSecondOrigin
            ? (long)(value - IntelMilliSecondOrigin)
            : 0;
    }

    /// <summary>Converts the raw value to a signed count, saturating at long.MaxValue.</summary>
    private static long ToHours(ulong raw) =>
        raw > long.MaxValue ? long.MaxValue : (long)raw;

    /// <summary>Truncating integer division of the saturated raw value by <paramref name="divisor"/>.</summary>
    private static long DivideForHours(ulong raw, ulong divisor)
    {
        // Saturating first keeps the division in signed range, so a raw value above long.MaxValue
        // gives long.MaxValue / divisor.
        return ToHours(raw) / (long)divisor;
    }

    /// <summary>
    /// Samsung firmware suffix: the last three characters of the firmware revision parsed as an
    /// integer (e.g. "-25"); null when the firmware is shorter than three characters or the suffix
    /// is not a number.
    /// </summary>
    private static int? ParseFirmwareSuffixInt(string upperFirmware)
    {
        // Invariant integer parsing accepts a leading sign, so "-25" gives -25 and "A25" gives
        // null.
        if (upperFirmware.Length >= 3
            && int.TryParse(upperFirmware[^3..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return value;
        }
        return null;
    }

    /// <summary>Parses the whole firmware revision as a number for the Plextor/Corsair rule; 0 if it is not a number.</summary>
    private static double ParseFirmwareFloat(string upperFirmware)
    {
        // Invariant culture makes "." the decimal separator whatever the system locale is.
        return double.TryParse(upperFirmware, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : 0d;
    }
}
