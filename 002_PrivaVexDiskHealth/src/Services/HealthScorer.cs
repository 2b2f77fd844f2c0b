using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Models;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Turns the typed SMART values into a single <c>0..100</c>
/// "general health" estimate, a severity tier derived from that
/// number and an estimated remaining lifespan.
///
/// Two models are maintained:
///
/// Rotational drives: the score starts at 100 and each defect
/// indicator the drive reports deducts its weight scaled by how far the
/// raw value has climbed toward the indicator's reference, followed by
/// an age deduction based on power-on hours.
/// Solid-state drives: the score is <c>100 − percentage used</c>, less
/// deductions for media errors, a spare shortfall and the sector
/// counters.
///
/// A drive with an NVMe critical warning, an attribute at or below its
/// threshold, or a SCSI predicted failure is capped at
/// <see cref="DefectScoreCap"/>. A drive with nothing to score from
/// returns <c>SmartUnavailable</c> with no number.
/// </summary>
public static class HealthScorer
{
    /// <summary>
    /// A score of this value and above is healthy.
    /// </summary>
    public const int HealthyBandMinimum = 80;

    /// <summary>
    /// A score below this value is critical. Scores from this to
    /// <c>HealthyBandMinimum - 1</c> are in the caution tier.
    /// </summary>
    public const int CautionBandMinimum = 50;

    /// <summary>
    /// Raw values at or above this are treated as not reported and are
    /// ignored by the caution rule.
    /// </summary>
    public const long UnimplementedRawSentinel = 0xFFFFFFFFL;

    /// <summary>
    /// The highest score a drive can keep once any defect indicator is
    /// reported - below <see cref="CautionBandMinimum"/>, so such a drive
    /// is always critical.
    /// </summary>
    public const int DefectScoreCap = 40;

    /// <summary>
    /// Points deducted for an NVMe available spare below its own threshold.
    /// </summary>
    public const int AvailableSpareBelowThresholdPenalty = 20;

    /// <summary>Maximum points the age deduction takes off.</summary>
    public const int HddAgePenaltyMaximumPoints = 10;

    /// <summary>
    /// The power-on hours at which the age deduction reaches its maximum.
    /// </summary>
    public const int HddAgePenaltyFullHours = 50000;

    /// <summary>
    /// Load/unload cycle reference for drives reporting 7200 rpm or more.
    /// </summary>
    public const int LoadUnloadReferenceThreeAndHalfInch = 600_000;

    /// <summary>
    /// Load/unload cycle reference for slower drives and drives that do
    /// not report a rotational speed.
    /// </summary>
    public const int LoadUnloadReferenceTwoAndHalfInch = 300_000;

    private const string NoWearIndicatorReason = "No wear indicator is available on this drive.";

    /// <summary>
    /// Limits load/unload wear to half its weight, since cycle counts climb on healthy drives too.
    /// </summary>
    private const double LoadUnloadSeverityCap = 0.5;

    /// <summary>The rotational defect indicators, their references and weights.</summary>
    private static readonly HddIndicator[] RotationalIndicators =
    {
        new(197, "Current pending sector count", 20, 30),
        new(5, "Reallocated sector count", 1000, 25, CurveExponent: 2.0),
        new(198, "Offline uncorrectable sector count", 20, 20),
        new(187, "Reported uncorrectable errors", 20, 10),
        new(10, "Spin retry count", 10, 8),
        new(188, "Command timeout count", 100, 4),
        new(199, "UDMA CRC error count", 1000, 2),
        // The reference is chosen per drive - see ReferenceFor.
        new(193, "Load/unload cycle count", LoadUnloadReferenceTwoAndHalfInch, 3, SeverityCap: LoadUnloadSeverityCap)
    };

    /// <summary>
    /// Sector counters that also deduct on the solid-state model, using
    /// the matching rotational indicator's reference, weight and curve.
    /// </summary>
    private static readonly byte[] SectorCounterIds = { 5, 197, 198 };

    /// <summary>
    /// Scores <paramref name="input"/>, applies the defect caps, clamps to
    /// <c>0..100</c> and reports the resulting severity tier and
    /// remaining-lifespan estimate.
    /// </summary>
    /// <param name="input">
    /// What was observed about the drive.
    /// </param>
    /// <param name="thresholds">
    /// The configured SMART thresholds. They do not change the score; they
    /// can only lower a healthy status to caution. Defaults to the shipped
    /// values.
    /// </param>
    public static HealthAssessment Score(
        DiskHealthInput input,
        HealthThresholdOptions? thresholds = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A null argument means the shipped default thresholds.
        thresholds ??= new HealthThresholdOptions();

        if (!input.SmartAvailable)
        {
            // No score and no lifespan. The reason falls back to a generic message when none is
            // given.
            return new HealthAssessment(
                null, HealthStatus.SmartUnavailable, null, string.Empty,
                new[] { input.UnavailableReason ?? "SMART data is unavailable." });
        }

        var solidState = UsesSolidStateModel(input);
        var usedPercent = solidState ? ResolveUsedPercent(input) : null;

        var indicators = solidState ? [] : PresentIndicators(input.AtaAttributes);

        // A rotational drive with no indicator and no binary failure signal gets no score rather
        // than 100. Power-on hours alone never produce a score.
        if (!solidState && indicators.Length == 0 && input.ScsiFailurePredicted is not true && !HasFailingAttribute(input.AtaAttributes))
        {
            return new HealthAssessment(null, HealthStatus.SmartUnavailable, null, string.Empty,
                [NoWearIndicatorReason]);
        }

        // A solid-state drive without a wear percentage is scored only if a binary failure signal
        // exists. Media errors or a spare shortfall alone do not count.
        if (solidState && usedPercent is null && input.Nvme is not { CriticalWarning: not 0 } && input.ScsiFailurePredicted is not true && !HasFailingAttribute(input.AtaAttributes))
        {
            return new HealthAssessment(null, HealthStatus.SmartUnavailable, null, string.Empty,
                [NoWearIndicatorReason]);
        }

        var reasons = new List<string>();
        double score;

        if (solidState)
        {
            if (usedPercent is { } used)
            {
                score = 100 - used;
                reasons.Add($"Solid-state model: {used}% used ⇒ {FormatScore(score)}.");
            }
            else
            {
                // Reached only when a binary signal is present, so one of the caps below always
                // takes the score to 40 or lower.
                score = 100;
                reasons.Add("Solid-state model: no wear percentage is reported; only the binary defect indicators are available.");
            }

            score -= DeductMediaErrors(input.Nvme, reasons);
            score -= DeductSpareShortfall(input.Nvme, reasons);
            score -= DeductSectorCounters(input.AtaAttributes, reasons);
        }
        else
        {
            var totalDeduction = 0.0;
            var presentWeightTotal = 0;
            var deducted = new List<string>();
            foreach (var indicator in indicators)
            {
                presentWeightTotal += indicator.Weight;
                // Non-null because PresentIndicators keeps only indicators with a matching
                // attribute.
                var attribute = FindAttribute(input.AtaAttributes, indicator.Id)!;
                var severity = Severity(attribute.Raw, ReferenceFor(indicator, input.Rpm), indicator.SeverityCap, indicator.CurveExponent);
                if (severity <= 0)
                    continue;

                var deduction = indicator.Weight * severity;
                totalDeduction += deduction;
                deducted.Add($"{indicator.Label} is {attribute.Raw} ⇒ −{FormatScore(deduction)}.");
            }

            var ageDeduction = AgePenalty(input.PowerOnHours);
            // Can go negative: weights total 102, or 100.5 with the load/unload cap, plus up to 10
            // for age. The clamp below floors it at 0.
            score = 100 - totalDeduction - ageDeduction;

            reasons.Add(indicators.Length == 0
                ? "Rotational model: no rotational defect indicators are reported; only the binary defect indicators are available."
                : $"Rotational model: {indicators.Length} of {RotationalIndicators.Length} indicators present (total weight {presentWeightTotal}); {FormatScore(totalDeduction)} points deducted, age penalty {FormatScore(ageDeduction)}.");
            reasons.AddRange(deducted);
            if (ageDeduction > 0)
                reasons.Add($"Power-on hours {input.PowerOnHours.Value.ToString(CultureInfo.InvariantCulture)} ⇒ −{FormatScore(ageDeduction)} age penalty.");
        }

        // A critical warning from the drive firmware caps the score
        // regardless of the attribute readings.
        if (input.Nvme is { CriticalWarning: not 0 } nvmeAlert)
        {
            var flags = nvmeAlert.CriticalWarningFlags;
            // The count is zero when no set bit is one the flags list recognises.
            var detail = flags.Count > 0 ? string.Join("; ", flags) : "no known bit";
            reasons.Add($"NVMe critical warning flag is set (0x{nvmeAlert.CriticalWarning.ToString("X2", CultureInfo.InvariantCulture)}): {detail}.");
            score = CapAtDefectScore(score, "an NVMe critical warning is set", reasons);
        }

        // Every failing attribute is listed as a reason, but the cap is applied once.
        var attributeFailing = false;
        foreach (var attribute in input.AtaAttributes)
        {
            if (attribute.Severity != AttributeSeverity.Failing)
                continue;

            attributeFailing = true;
            reasons.Add($"{attribute.Name} is at or below its threshold ({attribute.Current} <= {attribute.Threshold}).");
        }

        if (attributeFailing)
            score = CapAtDefectScore(score, "an attribute is at or below its threshold", reasons);

        if (input.ScsiFailurePredicted is true)
        {
            reasons.Add("The SCSI Informational Exceptions log reports a predicted failure (ASC 0x5D).");
            score = CapAtDefectScore(score, "a SCSI predicted failure is reported", reasons);
        }

        if (!string.IsNullOrWhiteSpace(input.PowerOnHoursRuleNote))
            reasons.Add(input.PowerOnHoursRuleNote);

        // Rounds before banding. 79.5 becomes 80 and is Good; 49.5 becomes 50 and is Caution.
        var final = (int)Math.Clamp(Math.Round(score, MidpointRounding.AwayFromZero), 0, 100);
        // Lifespan comes from wear or age, never from the final score, so a capped drive can still
        // report a high lifespan.
        var (lifespan, lifespanBasis) = EstimateLifespan(solidState, usedPercent, input.PowerOnHours);
        var status = Band(final);

        // The configured thresholds can only lower a healthy status to caution.
        var thresholdReasons = new List<string>();
        // Only a Good status is checked. Caution and Critical are never changed, and the threshold
        // reasons are added only when they lower the status.
        if (status is HealthStatus.Good && MeetsCdiCautionRule(input, thresholds, solidState, lifespan, thresholdReasons))
        {
            status = HealthStatus.Caution;
            reasons.AddRange(thresholdReasons);
        }

        return new HealthAssessment(final, status, lifespan, lifespanBasis, reasons);
    }

    /// <summary>
    /// The health band a score falls into: good at or above
    /// <see cref="HealthyBandMinimum"/>, caution at or above
    /// <see cref="CautionBandMinimum"/>, critical below it.
    /// </summary>
    public static HealthStatus Band(int score)
    {
        if (score >= HealthyBandMinimum) return HealthStatus.Good;
        return score >= CautionBandMinimum ? HealthStatus.Caution : HealthStatus.Critical;
    }

    private static double CapAtDefectScore(double score, string cause, List<string> reasons)
    {
        // A score already at or below the cap is left alone and adds no cap reason. When several
        // causes apply, only the first to cap records a reason.
        if (score <= DefectScoreCap) return score;
        reasons.Add($"Health score capped at {DefectScoreCap.ToString(CultureInfo.InvariantCulture)} because {cause}.");
        return DefectScoreCap;
    }

    private static bool UsesSolidStateModel(DiskHealthInput input)
    {
        // An explicit flag or any NVMe data decides the model. Only when IsSolidState is null do
        // the wear attributes decide.
        if (input.IsSolidState == true || input.Nvme is not null)
            return true;

        if (input.IsSolidState != null)
            return false;

        var populated = HealthLifeAttributes.Best(input.AtaAttributes);
        // Attribute 187 alone does not switch to the solid-state model, because 187 is also a
        // rotational defect indicator in RotationalIndicators.
        return populated is { Id: not 187 };
    }

    private static int? ResolveUsedPercent(DiskHealthInput input)
    {
        // NVMe percentage used can exceed 100, so it is clamped to keep the wear score at 0 or
        // above.
        if (input.Nvme?.PercentageUsed is { } percentageUsed)
            return Math.Clamp((int)percentageUsed, 0, 100);

        return HealthLifeAttributes.Best(input.AtaAttributes) is { } attribute
            ? Math.Clamp(attribute.WearPercent, 0, 100)
            : null;
    }

    private static HddIndicator[] PresentIndicators(IReadOnlyList<SmartAttribute> attributes)
    {
        var present = new List<HddIndicator>(RotationalIndicators.Length);
        foreach (var indicator in RotationalIndicators)
        {
            if (FindAttribute(attributes, indicator.Id) is not null)
                present.Add(indicator);
        }

        return present.ToArray();
    }

    private static bool HasFailingAttribute(IReadOnlyList<SmartAttribute> attributes)
    {
        foreach (var attribute in attributes)
        {
            if (attribute.Severity == AttributeSeverity.Failing)
                return true;
        }

        return false;
    }

    private static SmartAttribute? FindAttribute(IReadOnlyList<SmartAttribute> attributes, byte id)
    {
        SmartAttribute? best = null;
        foreach (var attribute in attributes)
        {
            if (attribute.Id != id)
                continue;

            // Duplicate IDs resolve to the highest raw value, so the worst reading is the one
            // scored.
            if (best is null || attribute.Raw > best.Raw)
                best = attribute;
        }

        return best;
    }

    /// <summary>
    /// The load/unload cycle count's reference depends on the drive's
    /// rotational speed: 7200 rpm and above uses the higher reference,
    /// anything slower or unreported the lower one. Only attribute 193
    /// consults this; the other indicators keep their fixed references.
    /// </summary>
    private static double ReferenceFor(HddIndicator indicator, int? rpm)
    {
        if (indicator.Id != 193)
            return indicator.Reference;

        return rpm is { } reported && reported >= 7200
            ? LoadUnloadReferenceThreeAndHalfInch
            : LoadUnloadReferenceTwoAndHalfInch;
    }

    /// <summary>
    /// Logarithmic ramp from zero to the reference, 1.0 at and beyond it,
    /// raised to <paramref name="exponent"/> and limited to
    /// <paramref name="cap"/>.
    /// </summary>
    private static double Severity(
        long raw,
        double reference,
        double cap,
        double exponent)
    {
        // Zero or negative raw values never deduct. A reference of 1 or less returns 0 before the
        // division.
        if (raw <= 0 || reference <= 1)
            return 0;

        // Logarithmic ramp, so early counts weigh most. Pending sectors (reference 20, weight 30)
        // at raw 1 give log10(2)/log10(21) ≈ 0.23, about 6.8 points; at raw 20 or more they give
        // the full 30.
        var ratio = Math.Log10(1 + raw) / Math.Log10(1 + reference);
        // The exponent squares the reallocated ramp, so small counts weigh little. Raw 10 against
        // reference 1000 gives 0.347² ≈ 0.12, about 3 of 25 points; raw 100 gives 0.668² ≈ 0.45,
        // about 11.2 points.
        var curved = Math.Pow(Math.Min(1, ratio), exponent);
        // Load/unload cycles are capped at 0.5, so they take at most 1.5 of their 3 weight points.
        return Math.Min(cap, curved);
    }

    /// <summary>
    /// Grows linearly with power-on hours, reaching
    /// <see cref="HddAgePenaltyMaximumPoints"/> at
    /// <see cref="HddAgePenaltyFullHours"/> and staying there.
    /// </summary>
    private static double AgePenalty(long? hours)
    {
        if (hours is not { } h || h <= 0) return 0;

        // The double cast avoids integer division. 25,000 hours gives 5 points; 50,000 hours or
        // more gives 10.
        return Math.Min(
            HddAgePenaltyMaximumPoints,
            HddAgePenaltyMaximumPoints * h / (double)HddAgePenaltyFullHours);
    }

    private static double DeductMediaErrors(NvmeSmartData? nvme, List<string> reasons)
    {
        if (nvme?.MediaErrors is not { } errors || errors == 0)
            return 0;

        // 1 to 9 errors deduct 10 points, 10 to 99 deduct 20, and 100 or more deduct 30.
        var deduction = errors >= 100 ? 30 : errors >= 10 ? 20 : 10;
        reasons.Add($"Media and data integrity errors: {errors.ToString(CultureInfo.InvariantCulture)} ⇒ −{deduction.ToString(CultureInfo.InvariantCulture)}.");
        return deduction;
    }

    private static double DeductSpareShortfall(NvmeSmartData? nvme, List<string> reasons)
    {
        // Needs both spare values. A spare equal to its threshold is not a shortfall.
        if (nvme is not { AvailableSpare: { } spare, AvailableSpareThreshold: { } spareThreshold } ||
            spare >= spareThreshold)
        {
            return 0;
        }

        reasons.Add($"Available spare ({spare.ToString(CultureInfo.InvariantCulture)}%) is below its threshold ({spareThreshold.ToString(CultureInfo.InvariantCulture)}%) ⇒ −{AvailableSpareBelowThresholdPenalty.ToString(CultureInfo.InvariantCulture)}.");
        return AvailableSpareBelowThresholdPenalty;
    }

    /// <summary>
    /// Deducts the reallocated, pending and offline-uncorrectable sector
    /// counters on their raw values, each with the reference, weight, cap
    /// and curve of the matching rotational indicator.
    /// </summary>
    private static double DeductSectorCounters(
        IReadOnlyList<SmartAttribute> attributes,
        List<string> reasons)
    {
        var deducted = 0.0;

        foreach (var id in SectorCounterIds)
        {
            var attribute = FindAttribute(attributes, id);
            if (attribute is null)
                continue;

            // Uses the fixed reference. ReferenceFor only differs for 193, which is not a sector
            // counter.
            var indicator = IndicatorFor(id);
            var severity = Severity(
                attribute.Raw,
                indicator.Reference,
                indicator.SeverityCap,
                indicator.CurveExponent);

            if (severity <= 0)
                continue;

            var deduction = indicator.Weight * severity;
            deducted += deduction;
            reasons.Add($"{indicator.Label} is {attribute.Raw} ⇒ −{FormatScore(deduction)}.");
        }

        return deducted;
    }

    private static HddIndicator IndicatorFor(byte id)
    {
        foreach (var indicator in RotationalIndicators)
        {
            if (indicator.Id == id)
                return indicator;
        }

        // Reached only if SectorCounterIds holds an ID missing from RotationalIndicators.
        throw new ArgumentOutOfRangeException(nameof(id));
    }

    /// <summary>
    /// Whether the configured thresholds lower a healthy status to caution:
    /// on a rotational drive, a reallocated, pending or uncorrectable raw
    /// count at or above its configured limit; on a solid-state drive,
    /// remaining life at or below the configured SSD life caution line.
    /// </summary>
    private static bool MeetsCdiCautionRule(
        DiskHealthInput input, HealthThresholdOptions thresholds, bool solidState, int? lifespan, List<string> reasons)
    {
        if (!solidState)
        {
            var matched = false;
            foreach (var attribute in input.AtaAttributes)
            {
                int? limit = attribute.Id switch
                {
                    5 => thresholds.Reallocated,
                    197 => thresholds.CurrentPending,
                    198 => thresholds.Uncorrectable,
                    _ => null
                };

                // Skips IDs with no configured limit, negative raws and raws at or above the
                // unreported sentinel. Each duplicate attribute that matches adds its own reason.
                if (limit is not { } configuredLimit || attribute.Raw < 0 || attribute.Raw >= UnimplementedRawSentinel || attribute.Raw < configuredLimit)
                    continue;

                matched = true;
                reasons.Add($"{attribute.Name} raw value {attribute.Raw.ToString(CultureInfo.InvariantCulture)} is at or above the caution threshold ({configuredLimit.ToString(CultureInfo.InvariantCulture)}).");
            }

            return matched;
        }
        // The SSD life line only ever raises the status to caution.
        if (lifespan is { } remaining && remaining <= thresholds.SsdLifeCaution)
        {
            reasons.Add($"Remaining life is {remaining.ToString(CultureInfo.InvariantCulture)}%, at or below the SSD life caution line ({thresholds.SsdLifeCaution.ToString(CultureInfo.InvariantCulture)}%).");
            return true;
        }

        return false;
    }

    /// <summary>
    /// SSD: the remaining share of the drive's rated endurance.
    /// HDD: 100 less the rounded age deduction (see <see cref="AgePenalty"/>).
    /// </summary>
    private static (int? Lifespan, string Basis) EstimateLifespan(bool solidState, int? usedPercent, long? powerOnHours)
    {
        if (solidState)
        {
            if (usedPercent is not { } used)
                return (null, string.Empty);

            // 7% used gives a lifespan of 93.
            return (Math.Clamp(100 - used, 0, 100), "SMART wear / NVMe percentage used");
        }

        if (powerOnHours is not { } hours)
            return (null, string.Empty);

        return (
            Math.Clamp(100 - (int)Math.Round(AgePenalty(hours), MidpointRounding.AwayFromZero), 0, 100),
            "heuristic estimate");
    }

    /// <summary>
    /// At most two decimals, invariant culture, so reason text is the same on every locale.
    /// </summary>
    private static string FormatScore(double value)
        => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <param name="CurveExponent">
    /// The exponent applied to this indicator's ramp (<see cref="Severity"/>).
    /// </param>
    private readonly record struct HddIndicator(
        byte Id,
        string Label,
        double Reference,
        int Weight,
        double SeverityCap = 1.0,
        double CurveExponent = 1.0);
}
