/*
 * Audits a Windows PC's battery, disks, temperatures and recent shutdown history and turns the
 * results into a 0–100 score with a letter grade and two text reports. RunBenchmarkAsync starts
 * four independent probes at once: two local WMI scans on the thread pool and two calls to the
 * injected disk and shutdown services. Once all four finish, BuildReport maps the results into
 * benchmark records and subtracts fixed or capped penalties from 100. It then clamps and grades
 * the score and passes the same inputs to the customer and technical report builders.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.DiskHealth.Services;
using PrivaVex.DiskHealth.Models;
using PrivaVex.Thermal.Models;

namespace PrivaVex.Thermal.Services
{
    /// <summary>
    /// WinSAT-style system benchmark and health audit engine for OBLAVIO Toolkit.
    /// Scans battery wear, storage SMART parameters, thermal zones, and shutdown history
    /// to calculate an overall PC Health Score (0-100) and generate customer & technical reports.
    /// </summary>
    public sealed class HealthBenchmarkService
    {
        /// <summary>
        /// Both services are set once in the constructor and only read afterwards; the battery and
        /// thermal probes are static and share no state with them.
        /// </summary>
        private readonly SmartService _smartService;
        private readonly ShutdownAnalyzerService _shutdownAnalyzer;

        /// <summary>
        /// Callers may pass their own service instances; a null or omitted argument falls back to a
        /// default-constructed service.
        /// </summary>
        public HealthBenchmarkService(SmartService? smartService = null, ShutdownAnalyzerService? shutdownAnalyzer = null)
        {
            _smartService = smartService ?? new SmartService();
            _shutdownAnalyzer = shutdownAnalyzer ?? new ShutdownAnalyzerService();
        }

        /// <summary>
        /// Executes a comprehensive hardware audit and benchmark, calculating health metrics and generating reports.
        /// </summary>
        public async Task<HealthBenchmarkReport> RunBenchmarkAsync(CancellationToken ct = default)
        {
            // Run checks in parallel for maximum throughput
            var batteryTask = Task.Run(AuditBattery, ct);
            // The token is passed to Task.Run only for the two local probes, where it can stop a
            // probe that has not started yet; it cannot interrupt WMI queries already running.
            var diskTask = _smartService.GetDisksAsync(ct);
            var thermalTask = Task.Run(AuditThermals, ct);
            var stabilityTask = _shutdownAnalyzer.AnalyzeAsync(daysBack: 30, ct);

            // All four tasks complete here, and if any of them faults, the exception surfaces from
            // this await and no report is built.
            await Task.WhenAll(batteryTask, diskTask, thermalTask, stabilityTask).ConfigureAwait(false);

            // Every task is already finished, so these awaits only unwrap the results without
            // waiting again.
            var battery = await batteryTask.ConfigureAwait(false);
            var rawDisks = await diskTask.ConfigureAwait(false);
            var thermals = await thermalTask.ConfigureAwait(false);
            var stabilityReport = await stabilityTask.ConfigureAwait(false);

            return BuildReport(battery, rawDisks, thermals, stabilityReport);
        }

        /// <summary>
        /// Scores the four audited areas, grades the score and writes both reports.
        /// </summary>
        internal static HealthBenchmarkReport BuildReport(
            BatteryBenchmarkResult battery,
            IReadOnlyList<DiskInfo> rawDisks,
            ThermalBenchmarkResult thermals,
            ShutdownInvestigationReport stabilityReport)
        {
            // Map disks
            var disks = new List<DiskBenchmarkResult>();
            // One DiskBenchmarkResult is made per disk, in the same order; an empty disk list
            // simply skips the storage deductions.
            foreach (var d in rawDisks)
            {
                disks.Add(new DiskBenchmarkResult
                {
                    Model = d.DisplayName,
                    BusType = d.BusType.ToString(),
                    CapacityBytes = d.CapacityBytes,
                    HealthScore = d.HealthScore,
                    HealthStatus = d.Health.ToString(),
                    LifespanPercent = d.LifespanPercent,
                    TemperatureCelsius = d.TemperatureCelsius,
                    Issues = d.HealthReasons
                });
            }

            // Calculate stability
            var stability = new StabilityBenchmarkResult
            {
                DaysEvaluated = stabilityReport.DaysScanned,
                TotalDirtyEvents = stabilityReport.TotalIncidents,
                BsodCount = stabilityReport.BsodCount,
                PowerCutCount = stabilityReport.PowerCutCount,
                ThermalTripCount = stabilityReport.ThermalTripCount,
                HardwareErrorCount = stabilityReport.HardwareErrorCount,
                StabilityVerdict = stabilityReport.PrimaryVerdict
            };

            // ─── CALCULATE HEALTH SCORE (0-100) ───────────────────
            double score = 100.0;

            // 1. Battery deductions
            if (battery.HasBattery)
            {
                // A battery found only through the fallback query has no wear value, so it costs
                // nothing here.
                if (battery.WearPercent.HasValue)
                {
                    var wear = battery.WearPercent.Value;
                    if (wear > 50) score -= 20.0;
                    else if (wear > 30) score -= 12.0;
                    else if (wear > 15) score -= 5.0;
                }
            }

            // 2. Storage deductions (Critical status drops hard, degraded SSD lifespan drops medium)
            foreach (var disk in disks)
            {
                // HealthStatus holds the enum name from Health.ToString(). Renaming the Critical
                // or Caution members would silently stop these deductions.
                if (string.Equals(disk.HealthStatus, "Critical", StringComparison.OrdinalIgnoreCase))
                {
                    score -= 35.0;
                }
                else if (string.Equals(disk.HealthStatus, "Caution", StringComparison.OrdinalIgnoreCase))
                {
                    // Only one branch of this chain applies per disk. A disk with neither status
                    // but a HealthScore of 80 loses (100−80)×0.25 = 5 points. A score of 96 would
                    // yield 1 point, but the Math.Max floor raises it to 2.
                    score -= 20.0;
                }
                else if (disk.HealthScore.HasValue)
                {
                    // Proportional deduction if score < 100
                    if (disk.HealthScore.Value < 100)
                        score -= Math.Max(2, (100 - disk.HealthScore.Value) * 0.25);
                }

                // Lifespan degradation
                if (disk.LifespanPercent.HasValue)
                {
                    // This lifespan penalty adds to any status penalty above, so a Critical disk
                    // at 15% lifespan costs 35 + 10 = 45 points.
                    if (disk.LifespanPercent.Value < 20) score -= 10.0;
                }
            }

            // 3. Thermal deductions
            if (thermals.CurrentMaxCelsius >= 95.0)
                score -= 25.0;
            else if (thermals.CurrentMaxCelsius >= 85.0)
                score -= 10.0;

            // 4. Stability deductions
            if (stability.ThermalTripCount > 0) score -= 20.0;
            // Each BSOD costs 8 points, capped at 30: three BSODs cost 24, and four would cost 32
            // but are capped to 30.
            score -= Math.Min(30.0, stability.BsodCount * 8.0);
            // Each power cut costs 3 points, so five or more reach the 15-point cap.
            score -= Math.Min(15.0, stability.PowerCutCount * 3.0);
            // Each hardware error costs 10 points, so two or more reach the 20-point cap.
            score -= Math.Min(20.0, stability.HardwareErrorCount * 10.0);

            // Clamp score between 5 and 100
            int finalScore = (int)Math.Clamp(Math.Round(score), 5.0, 100.0);

            // Determine Health Grade
            string grade;
            string color;
            // finalScore was rounded with Math.Round's default to-even rule, so a raw 84.5 becomes
            // 84 and grades B, not A. Deductions can add up below zero, for example when every cap
            // is hit at once, and the clamp then lifts the result to 5. The 85/70/50 bands here
            // are repeated in BuildCustomerSummary's recommendation text and must change together.
            if (finalScore >= 85)
            {
                grade = "Optimal (A)";
                color = "#16A34A"; // Success Green
            }
            else if (finalScore >= 70)
            {
                grade = "Good (B)";
                color = "#2563EB"; // Info Blue
            }
            else if (finalScore >= 50)
            {
                grade = "Attention Recommended (C)";
                color = "#D97706"; // Warning Amber
            }
            else
            {
                grade = "Critical / Repair Needed (F)";
                color = "#DC2626"; // Danger Red
            }

            // Generate Reports
            string customer = BuildCustomerSummary(finalScore, grade, battery, disks, thermals, stability);
            // Both builders receive the same clamped score and grade, so the two reports always
            // agree with OverallScore.
            string technical = BuildTechnicalReport(finalScore, grade, battery, disks, thermals, stability);

            // Timestamp is local time, while the technical report stamps its own UTC time from a
            // separate clock read.
            return new HealthBenchmarkReport
            {
                OverallScore = finalScore,
                HealthGrade = grade,
                GradeColor = color,
                Timestamp = DateTime.Now,
                Battery = battery,
                Disks = disks,
                Thermals = thermals,
                Stability = stability,
                CustomerSummary = customer,
                TechnicalReport = technical
            };
        }

        /// <summary>
        /// Scans for battery health status and wear parameters.
        /// </summary>
        private static BatteryBenchmarkResult AuditBattery()
        {
#pragma warning disable CA1416
            // Any WMI exception, such as the root\wmi classes being absent, lands in the empty
            // catch. A failure in the first query still falls through to the Win32_Battery
            // fallback.
            try
            {
                // The inner try covers only the root\wmi path, so a failure there, such as a
                // missing class, still lets the Win32_Battery query run below.
                try
                {
                // 1. Try foundation WMI battery query (ROOT\WMI BatteryStaticData + BatteryFullChargedCapacity)
                using (var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM BatteryStaticData"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // Each BatteryStaticData instance is tried in turn; an instance whose
                        // capacities fail the check below is skipped and the loop moves to the
                        // next one.
                        double designed = Convert.ToDouble(mo["DesignedCapacity"]);
                        string name = mo["DeviceName"]?.ToString() ?? "Standard Battery";

                        // Get Full Charged Capacity
                        using (var capSearcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM BatteryFullChargedCapacity"))
                        {
                            // The capacity query is re-run for every static-data instance, and
                            // only its first row is used, through the break, so each battery is
                            // paired with the same capacity value.
                            double? fullCharged = null;
                            foreach (ManagementObject capMo in capSearcher.Get())
                            {
                                fullCharged = Convert.ToDouble(capMo["FullChargedCapacity"]);
                                break;
                            }

                            // A zero or missing value on either side would break the ratio, so
                            // those cases fall through to the next instance and, in the end, to
                            // the fallback.
                            if (designed > 0 && fullCharged is > 0)
                            {
                                // Wear = 100 - (Full / Designed) * 100
                                double wear = Math.Max(0, Math.Round((1.0 - (fullCharged.Value / designed)) * 100.0, 1));

                                // For example, 50000 designed and 42000 full-charge gives 16.0%
                                // wear, graded Moderate Degradation. A full-charge value above the
                                // design value gives negative wear, which Math.Max turns into 0.
                                // These grade bands (15/35/55) differ from the score penalty bands
                                // (15/30/50) in BuildReport.
                                string grade = wear switch
                                {
                                    < 15.0 => "Healthy",
                                    < 35.0 => "Moderate Degradation",
                                    < 55.0 => "High Degradation",
                                    _ => "Replace Recommended"
                                };

                                return new BatteryBenchmarkResult
                                {
                                    HasBattery = true,
                                    DeviceName = name,
                                    DesignedCapacityMwh = designed,
                                    FullChargeCapacityMwh = fullCharged.Value,
                                    WearPercent = wear,
                                    HealthGrade = grade,
                                    Status = "Battery Present"
                                };
                            }
                        }
                    }
                }
                }
                catch { /* fall back to Win32_Battery */ }

                // 2. Fallback standard CIMV2 Win32_Battery query
                using var stdSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Battery");
                // Only the first Win32_Battery instance is reported; if there are none, the loop
                // ends and the no-battery result below is returned.
                foreach (ManagementObject mo in stdSearcher.Get())
                {
                    string name = mo["Name"]?.ToString() ?? "ACPI Battery";
                    // The charge is left null when WMI gives no EstimatedChargeRemaining value.
                    int? charge = mo["EstimatedChargeRemaining"] != null ? Convert.ToInt32(mo["EstimatedChargeRemaining"]) : null;

                    // No capacities or wear are set, so the reports print N/A for them and the
                    // score takes no battery penalty.
                    return new BatteryBenchmarkResult
                    {
                        HasBattery = true,
                        DeviceName = name,
                        CurrentChargePercent = charge,
                        Status = "Present (Standard CIMV2)",
                        HealthGrade = "Operational"
                    };
                }
            }
            catch { /* ignore */ }
#pragma warning restore CA1416

            // Reached when no battery instance exists or the fallback query threw.
            return new BatteryBenchmarkResult
            {
                HasBattery = false,
                Status = "Desktop PC / No Battery Detected"
            };
        }

        /// <summary>
        /// Polls multiple ACPI WMI and legacy thermal zones for peak system temperatures.
        /// </summary>
        private static ThermalBenchmarkResult AuditThermals()
        {
            // Each entry is a display string, so the technical report can list sensors as they are
            // without formatting them again.
            var readings = new List<string>();
            // Zero means no valid reading, and the state chain below maps it to Sensors
            // Unavailable.
            double maxC = 0;

            try
            {
                // 1. Standard ACPI Thermal zones
                var zones = WmiThermalZoneReader.ReadAllZones();
                foreach (var zone in zones)
                {
                    // Readings of zero or below are left out of both the list and the maximum.
                    if (zone.Value > 0)
                    {
                        readings.Add($"{zone.Key}: {zone.Value:F1}°C");
                        if (zone.Value > maxC) maxC = zone.Value;
                    }
                }

                // 2. CPU specific package temperature
                var cpuC = new CpuTemperatureReader().TryReadCelsius(out string _);
                // The reader's out message is thrown away; only a positive temperature counts. If
                // an exception is thrown partway through, the zone readings gathered before it are
                // kept.
                if (cpuC.HasValue && cpuC.Value > 0)
                {
                    readings.Add($"CPU ACPI Package: {cpuC.Value:F1}°C");
                    if (cpuC.Value > maxC) maxC = cpuC.Value;
                }
            }
            catch { /* ignore */ }

            // Determine thermal state
            string state;
            // The 95 and 85 bounds match the thermal penalties in BuildReport, so Critical
            // Throttling always costs 25 points and High Stress 10.
            if (maxC >= 95.0) state = "Critical Throttling";
            else if (maxC >= 85.0) state = "High Stress";
            else if (maxC >= 70.0) state = "Elevated";
            else if (maxC > 0.0) state = "Normal";
            else state = "Sensors Unavailable";

            // The throttling-risk flag uses the same 85 °C bound as the High Stress state.
            return new ThermalBenchmarkResult
            {
                CurrentMaxCelsius = maxC,
                ThermalState = state,
                SensorsEvaluated = readings.Count,
                SensorReadings = readings,
                HasThermalThrottlingRisk = maxC >= 85.0
            };
        }

        /// <summary>
        /// Builds a friendly, plain-English summary for the customer's service receipt.
        /// </summary>
        private static string BuildCustomerSummary(
            int score,
            string grade,
            BatteryBenchmarkResult battery,
            IReadOnlyList<DiskBenchmarkResult> disks,
            ThermalBenchmarkResult thermals,
            StabilityBenchmarkResult stability)
        {
            var sb = new StringBuilder();
            // The grade is upper-cased here only; the report's HealthGrade keeps its original
            // casing.
            sb.AppendLine($"PC HEALTH SCORE: {score}/100 [{grade.ToUpperInvariant()}]");
            // This pattern uses the current culture, so month names and the AM/PM marker follow
            // the machine's locale.
            sb.AppendLine($"Evaluated on: {DateTime.Now:dd MMM yyyy, hh:mm tt}");
            sb.AppendLine();

            sb.AppendLine("SUMMARY ASSESSMENT:");

            // Battery
            if (battery.HasBattery)
            {
                if (battery.WearPercent.HasValue)
                {
                    // With 16.0% wear the line reads "16.0% wear level, retaining 84.0% of
                    // original capacity".
                    sb.AppendLine($"• Battery: {battery.HealthGrade} ({battery.WearPercent.Value:F1}% wear level, retaining {100.0 - battery.WearPercent.Value:F1}% of original capacity).");
                }
                else
                {
                    sb.AppendLine($"• Battery: Operational ({battery.CurrentChargePercent}% charged).");
                }
            }
            else
            {
                sb.AppendLine("• Power: Desktop Workstation (AC Line Powered, no mobile battery).");
            }

            // Storage
            if (disks.Count > 0)
            {
                foreach (var d in disks)
                {
                    // Falls back to the status name when SMART gave no numeric score.
                    string scoreStr = d.HealthScore.HasValue ? $"{d.HealthScore}%" : d.HealthStatus;
                    string lifeStr = d.LifespanPercent.HasValue ? $", Lifespan: {d.LifespanPercent}%" : "";
                    sb.AppendLine($"• Storage ({d.Model}): {d.HealthStatus} ({scoreStr}{lifeStr}).");
                }
            }
            else
            {
                sb.AppendLine("• Storage: Drives operational.");
            }

            // Thermals
            if (thermals.CurrentMaxCelsius > 0)
            {
                // A reading of zero, which means no sensors, prints a plain "Normal" rather than
                // the Sensors Unavailable state.
                sb.AppendLine($"• Operating Temperature: {thermals.ThermalState} (Peak: {thermals.CurrentMaxCelsius:F1}°C).");
            }
            else
            {
                sb.AppendLine("• Operating Temperature: Normal.");
            }

            // Stability
            if (stability.TotalDirtyEvents == 0)
            {
                // This text names 30 days because RunBenchmarkAsync asks the shutdown analyzer for
                // a 30-day window; changing one without the other makes the text wrong.
                sb.AppendLine("• System Stability: Clean (0 unexpected power cuts or BSODs in the past 30 days).");
            }
            else
            {
                sb.AppendLine($"• System Stability: {stability.StabilityVerdict} ({stability.BsodCount} BSODs, {stability.PowerCutCount} dirty shutdowns in 30 days).");
            }

            sb.AppendLine();
            sb.AppendLine("RECOMMENDATION:");

            // The recommendation bands use the same 85/70/50 limits as the grade, so the advice
            // always matches the letter grade.
            if (score >= 85)
            {
                sb.AppendLine("Your system is in healthy condition. Normal preventive maintenance is sufficient.");
            }
            else if (score >= 70)
            {
                sb.AppendLine("System is running well with minor hardware wear. Recommended to keep storage backups up to date.");
            }
            else if (score >= 50)
            {
                sb.AppendLine("Noticeable component degradation or thermal stress detected. Servicing thermal paste or replacing degraded components is advised.");
            }
            else
            {
                sb.AppendLine("Critical hardware or stability issues identified. Immediate technician repair recommended to prevent data loss.");
            }

            // Trim drops the blank line left by the last AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Builds a highly detailed technical report for technician drive logging.
        /// </summary>
        private static string BuildTechnicalReport(
            int score,
            string grade,
            BatteryBenchmarkResult battery,
            IReadOnlyList<DiskBenchmarkResult> disks,
            ThermalBenchmarkResult thermals,
            StabilityBenchmarkResult stability)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== [OBLAVIO AUDIT ENGINE: HARDWARE TELEMETRY] ===");
            // The "O" round-trip format writes an ISO 8601 UTC stamp for the log, unlike the local
            // time in the customer summary.
            sb.AppendLine($"Score: {score}/100 | Grade: {grade} | Timestamp: {DateTime.UtcNow:O}");
            sb.AppendLine();

            sb.AppendLine("[1. BATTERY HARDWARE]");
            sb.AppendLine($"  HasBattery: {battery.HasBattery}");
            sb.AppendLine($"  DeviceName: {battery.DeviceName}");
            sb.AppendLine($"  DesignedCapacityMwh: {battery.DesignedCapacityMwh?.ToString() ?? "N/A"}");
            sb.AppendLine($"  FullChargeCapacityMwh: {battery.FullChargeCapacityMwh?.ToString() ?? "N/A"}");
            sb.AppendLine($"  WearPercent: {battery.WearPercent?.ToString() ?? "N/A"}%");
            sb.AppendLine($"  ChargePercent: {battery.CurrentChargePercent?.ToString() ?? "N/A"}%");
            sb.AppendLine($"  BatteryHealthGrade: {battery.HealthGrade}");
            sb.AppendLine();

            sb.AppendLine("[2. STORAGE SMART TELEMETRY]");
            foreach (var d in disks)
            {
                sb.AppendLine($"  Drive: {d.Model} [{d.BusType}]");
                // Capacity is shown in binary gigabytes, so 512110190592 bytes prints as 476.9 GB.
                sb.AppendLine($"    CapacityBytes: {d.CapacityBytes} ({d.CapacityBytes / (1024.0 * 1024 * 1024):F1} GB)");
                sb.AppendLine($"    HealthStatus: {d.HealthStatus} (Score: {d.HealthScore?.ToString() ?? "N/A"}%)");
                sb.AppendLine($"    RemainingLifespan: {d.LifespanPercent?.ToString() ?? "N/A"}%");
                sb.AppendLine($"    Temperature: {d.TemperatureCelsius?.ToString("F1") ?? "N/A"}°C");
                // The issues line is written only when the disk has at least one health reason.
                if (d.Issues.Count > 0)
                {
                    sb.AppendLine($"    Deductions/Issues: {string.Join("; ", d.Issues)}");
                }
            }
            sb.AppendLine();

            sb.AppendLine("[3. THERMAL PROFILES]");
            sb.AppendLine($"  State: {thermals.ThermalState} (Peak: {thermals.CurrentMaxCelsius:F1}°C)");
            sb.AppendLine($"  ThrottlingRisk: {thermals.HasThermalThrottlingRisk}");
            sb.AppendLine($"  SensorsCount: {thermals.SensorsEvaluated}");
            // One line per stored reading, in the order AuditThermals collected them: zones first,
            // then the CPU package.
            foreach (var s in thermals.SensorReadings)
            {
                sb.AppendLine($"    Sensor: {s}");
            }
            sb.AppendLine();

            sb.AppendLine("[4. SHUTDOWN & BUGCHECK TELEMETRY (30 DAYS)]");
            sb.AppendLine($"  TotalDirtyEvents: {stability.TotalDirtyEvents}");
            sb.AppendLine($"  BsodCount: {stability.BsodCount}");
            sb.AppendLine($"  PowerCutCount: {stability.PowerCutCount}");
            sb.AppendLine($"  ThermalTripCount: {stability.ThermalTripCount}");
            sb.AppendLine($"  HardwareErrorCount: {stability.HardwareErrorCount}");
            sb.AppendLine($"  StabilityVerdict: {stability.StabilityVerdict}");

            // The same Trim as the summary removes the trailing newline after the stability
            // section.
            return sb.ToString().Trim();
        }
    }
}
