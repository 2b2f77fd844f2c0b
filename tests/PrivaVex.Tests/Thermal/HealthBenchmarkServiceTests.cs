/*
 * Checks how BuildReport combines battery, disk, thermal and shutdown results into one score out
 * of 100 with a letter grade. It also checks that the customer summary and the technical report
 * both carry that score and grade. Each case starts from 100, and the inline comments give the
 * deductions behind the expected score.
 */
using PrivaVex.Core.Models;
using PrivaVex.DiskHealth.Models;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;

namespace PrivaVex.Tests.Thermal;

public sealed class HealthBenchmarkServiceTests
{
    /// <summary>
    /// Worked case for the fourth row: 100 − 5 wear − 2.5 disk − 8 BSOD = 84.5, which is expected
    /// as 84. The fifth row gives 100 − 12 − 25 − 6 = 57.
    /// </summary>
    [Theory]
    // Nothing found: nothing deducted.
    [InlineData(null, HealthStatus.Unknown, null, null, 0.0, 0, 0, 0, 0, 100, "Optimal (A)")]
    // A caution drive costs 20.
    [InlineData(null, HealthStatus.Caution, 81, null, 0.0, 0, 0, 0, 0, 80, "Good (B)")]
    // A critical drive under 20% life costs 45; 85 °C costs 10.
    [InlineData(null, HealthStatus.Critical, 10, 12, 85.0, 0, 0, 0, 0, 45, "Critical / Repair Needed (F)")]
    // A good drive at 90 costs max(2, 2.5); 16% wear costs 5; one BSOD 8.
    [InlineData(16.0, HealthStatus.Good, 90, null, 60.0, 1, 0, 0, 0, 84, "Good (B)")]
    // 40% wear 12, 96 °C 25, power cuts 2 x 3.
    [InlineData(40.0, HealthStatus.Good, 100, null, 96.0, 0, 2, 0, 0, 57, "Attention Recommended (C)")]
    // Capped stability deductions floor the score at 5.
    [InlineData(60.0, HealthStatus.Good, 100, null, 0.0, 9, 9, 9, 1, 5, "Critical / Repair Needed (F)")]
    public void BuildReport_ScoresAndGradesTheAudit(
        double? wear, HealthStatus health, int? diskScore, int? lifespan, double maxC,
        int bsods, int powerCuts, int hardwareErrors, int thermalTrips, int expectedScore, string expectedGrade)
    {
        // A null wear means no battery at all; otherwise a battery with that wear is present.
        var battery = wear is null
            ? new BatteryBenchmarkResult { HasBattery = false }
            : new BatteryBenchmarkResult { HasBattery = true, WearPercent = wear, HealthGrade = "Graded" };
        // Unknown health stands for no disk, giving an empty list rather than a disk whose health
        // is unknown.
        IReadOnlyList<DiskInfo> disks = health == HealthStatus.Unknown
            ? []
            : [new DiskInfo { Model = "Disk A", Health = health, HealthScore = diskScore, LifespanPercent = lifespan }];
        var thermals = new ThermalBenchmarkResult { CurrentMaxCelsius = maxC, ThermalState = "Measured" };
        // TotalIncidents is the sum of the four counts, so the report gets consistent figures.
        var stability = new ShutdownInvestigationReport
        {
            DaysScanned = 30,
            TotalIncidents = bsods + powerCuts + hardwareErrors + thermalTrips,
            BsodCount = bsods,
            PowerCutCount = powerCuts,
            HardwareErrorCount = hardwareErrors,
            ThermalTripCount = thermalTrips,
            PrimaryVerdict = "Verdict",
        };

        var report = HealthBenchmarkService.BuildReport(battery, disks, thermals, stability);

        Assert.Equal(expectedScore, report.OverallScore);
        Assert.Equal(expectedGrade, report.HealthGrade);
        // The customer summary opens with the score and the grade in upper case, while the
        // technical report carries the grade as given.
        Assert.StartsWith($"PC HEALTH SCORE: {expectedScore}/100 [{expectedGrade.ToUpperInvariant()}]", report.CustomerSummary);
        Assert.Contains($"Score: {expectedScore}/100 | Grade: {expectedGrade}", report.TechnicalReport);
    }
}
