/*
 * Reads recent System event log records, groups shutdown "anchor" events (Kernel-Power 41 and 88,
 * EventLog 6008, WHEA-Logger 18) into incidents, classifies each incident from its anchors and
 * nearby "symptom" events, and rolls the incidents into a report with a verdict, recommendations
 * and a list of recent minidump files. AnalyzeAsync runs ScanAndAnalyze on the thread pool, which
 * calls the injected reader, splits its events, and passes them to CorrelateIncidents and
 * BuildIncident (which uses ParseKp41Xml). ScanMinidumps and BuildReport finish the scan. All
 * helpers are static and share no mutable state; the only instance state is the reader delegate.
 */
using PrivaVex.Thermal.Models;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PrivaVex.Thermal.Services
{
    public sealed class ShutdownAnalyzerService : IShutdownAnalyzerService
    {
        /// <summary>
        /// Snapshot of one event record. Xml is empty when the record could not be rendered, and
        /// Level falls back to "Level n" when no display name exists.
        /// </summary>
        internal sealed class RawEventItem
        {
            public int Id { get; init; }
            public DateTime Timestamp { get; init; }
            public string Provider { get; init; } = string.Empty;
            public string Level { get; init; } = string.Empty;
            public string Xml { get; init; } = string.Empty;
        }

        /// <summary>
        /// Maps a Kernel-Power 41 stop code to the name used in incident titles and BugcheckName. A
        /// nonzero code missing from this table shows as "SYSTEM_CRASH" in the title and
        /// "UNKNOWN_BUGCHECK" in BugcheckName. There is no key for 0, so a zero code always ends up
        /// as "NONE".
        /// </summary>
        private static readonly Dictionary<long, string> BugcheckNames = new()
        {
            { 0x000000A, "IRQL_NOT_LESS_OR_EQUAL" },
            { 0x000001E, "KMODE_EXCEPTION_NOT_HANDLED" },
            { 0x000003B, "SYSTEM_SERVICE_EXCEPTION" },
            { 0x0000050, "PAGE_FAULT_IN_NONPAGED_AREA" },
            { 0x000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED" },
            { 0x0000077, "KERNEL_STACK_INPAGE_ERROR" },
            { 0x000007A, "KERNEL_DATA_INPAGE_ERROR" },
            { 0x000009F, "DRIVER_POWER_STATE_FAILURE" },
            { 0x00000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL" },
            { 0x00000EF, "CRITICAL_PROCESS_DIED" },
            { 0x0000109, "CRITICAL_STRUCTURE_CORRUPTION" },
            { 0x0000116, "VIDEO_TDR_FAILURE" },
            { 0x0000117, "VIDEO_TDR_TIMEOUT_DETECTED" },
            { 0x0000124, "WHEA_UNCORRECTABLE_ERROR" },
            { 0x0000133, "DPC_WATCHDOG_VIOLATION" },
            { 0x0000139, "KERNEL_SECURITY_CHECK_FAILURE" },
            { 0x0000154, "UNEXPECTED_STORE_EXCEPTION" },
            { 0x0000164, "LANDING_PAGE_EXCEPTION" },
            { 0x000019C, "WIN32K_CRITICAL_FAILURE" }
        };

        /// <summary>
        /// Source of events for a UTC cutoff. The public constructor binds ReadSystemEvents. The
        /// internal constructor accepts any reader, which must also return events newest first for
        /// the incident times to line up with the cutoff logic.
        /// </summary>
        private readonly Func<DateTime, CancellationToken, List<RawEventItem>> _readEvents;

        /// <summary>Analyzes this machine's System event log.</summary>
        public ShutdownAnalyzerService()
            : this(ReadSystemEvents)
        {
        }

        /// <summary>
        /// Analyzes the events <paramref name="readEvents"/> returns for a UTC cutoff, newest first,
        /// as the System event log read returns them.
        /// </summary>
        internal ShutdownAnalyzerService(Func<DateTime, CancellationToken, List<RawEventItem>> readEvents)
        {
            // A null reader is rejected here, so ScanAndAnalyze never has to check it.
            _readEvents = readEvents ?? throw new ArgumentNullException(nameof(readEvents));
        }

        /// <summary>
        /// Passing the token to Task.Run means a token that is already cancelled stops the task
        /// before any reading starts. Once reading has started, cancellation is checked per record
        /// inside the reader.
        /// </summary>
        public Task<ShutdownInvestigationReport> AnalyzeAsync(int daysBack = 30, CancellationToken ct = default)
        {
            return Task.Run(() => ScanAndAnalyze(daysBack, ct), ct);
        }

        private ShutdownInvestigationReport ScanAndAnalyze(int daysBack, CancellationToken ct)
        {
            // daysBack is clamped to at least 1 only for the cutoff. For example, 0 or -5 both
            // scan one day back, and 30 scans 30 days back. BuildReport still receives the
            // unclamped value, which it uses for DaysScanned and the summary text.
            var cutoffUtc = DateTime.UtcNow.AddDays(-Math.Max(1, daysBack));
            var rawEvents = _readEvents(cutoffUtc, ct);

            var anchors = new List<RawEventItem>();
            var symptoms = new List<RawEventItem>();

            // Every event that fails IsAnchorEvent becomes a symptom. This includes Kernel-Power
            // 89, and 41 or 18 records from other providers.
            foreach (var ev in rawEvents)
            {
                if (IsAnchorEvent(ev))
                {
                    anchors.Add(ev);
                }
                else
                {
                    symptoms.Add(ev);
                }
            }

            var incidents = CorrelateIncidents(anchors, symptoms);
            // The minidump scan uses the same cutoff but is independent of the events: dumps are
            // listed even when no incident is found.
            var minidumps = ScanMinidumps(cutoffUtc);

            return BuildReport(daysBack, incidents, minidumps);
        }

        private static bool IsAnchorEvent(RawEventItem ev)
        {
            // Anchors are matched on provider and ID together, so an ID 41 or 18 written by
            // another provider is treated as a symptom, not an anchor.
            return (ev.Provider == "Microsoft-Windows-Kernel-Power" && (ev.Id == 41 || ev.Id == 88)) ||
                   (ev.Provider == "EventLog" && ev.Id == 6008) ||
                   (ev.Provider == "Microsoft-Windows-WHEA-Logger" && ev.Id == 18);
        }

        private static List<RawEventItem> ReadSystemEvents(DateTime cutoffUtc, CancellationToken ct)
        {
            var results = new List<RawEventItem>();

            // The XPath filter selects by event ID only, not by provider. Provider checks happen
            // later in IsAnchorEvent, in the hardware-error flag and in FormatSymptomDescription.
            string query = "*[System[(EventID=41 or EventID=88 or EventID=89 or EventID=6008 or EventID=37 or EventID=4101 or EventID=129 or EventID=11 or EventID=18 or EventID=19 or EventID=47)]]";

            try
            {
                var eventQuery = new EventLogQuery("System", PathType.LogName, query);
                // Newest-first order is required by the break at the cutoff check below. With
                // forward order, the loop would stop at the very first (oldest) record.
                eventQuery.ReverseDirection = true;

                using var reader = new EventLogReader(eventQuery);
                EventRecord? evt;
                while ((evt = reader.ReadEvent()) != null)
                {
                    using (evt)
                    {
                        // Cancellation is checked after each record is read. The resulting
                        // OperationCanceledException is rethrown by the dedicated catch below
                        // instead of being swallowed.
                        ct.ThrowIfCancellationRequested();

                        // Records without a creation time cannot be placed in the window and are
                        // skipped.
                        if (!evt.TimeCreated.HasValue)
                            continue;

                        // Because records arrive newest first, the first one older than the cutoff
                        // ends the read. The comparison is done in UTC, but Timestamp is stored as
                        // returned, without UTC conversion.
                        if (evt.TimeCreated.Value.ToUniversalTime() < cutoffUtc)
                            break;

                        string xml = string.Empty;
                        // If rendering fails, Xml stays empty. BuildIncident then skips
                        // ParseKp41Xml, so the bugcheck code stays 0.
                        try { xml = evt.ToXml(); } catch { }

                        results.Add(new RawEventItem
                        {
                            Id = evt.Id,
                            Provider = evt.ProviderName ?? string.Empty,
                            Level = evt.LevelDisplayName ?? $"Level {evt.Level}",
                            Timestamp = evt.TimeCreated.Value,
                            Xml = xml
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the awaited task. Any other exception ends the read,
                // and the events collected so far are still returned.
                throw;
            }
            catch (Exception)
            {
                // Failed to query Windows Event Log
            }

            return results;
        }

        private static List<ShutdownIncident> CorrelateIncidents(List<RawEventItem> anchors, List<RawEventItem> symptoms)
        {
            var incidents = new List<ShutdownIncident>();
            // Sorting newest first makes the first member of each cluster its newest anchor.
            var sortedAnchors = anchors.OrderByDescending(a => a.Timestamp).ToList();

            var clusters = new List<List<RawEventItem>>();
            foreach (var anchor in sortedAnchors)
            {
                // Each anchor is compared with the first (newest) member of a cluster, not with
                // the most recently added one, and it joins the earliest-created cluster within 90
                // seconds. For example, anchors at 10:00:00, 09:59:00 and 09:58:00: 09:59:00 is 60
                // s from 10:00:00 and joins. 09:58:00 is 120 s from 10:00:00 and starts a new
                // cluster, even though it is only 60 s from 09:59:00.
                var matchedCluster = clusters.FirstOrDefault(g => Math.Abs((g[0].Timestamp - anchor.Timestamp).TotalSeconds) <= 90);
                if (matchedCluster != null)
                {
                    matchedCluster.Add(anchor);
                }
                else
                {
                    clusters.Add(new List<RawEventItem> { anchor });
                }
            }

            foreach (var cluster in clusters)
            {
                // The primary anchor is chosen by priority: 88, then 18, then 41, then anything
                // else (6008). OrderBy is stable, so ties keep the newest-first order. The
                // incident time and PrimaryEventId come from this primary.
                var primary = cluster.OrderBy(g => GetAnchorPriority(g)).First();
                var time = primary.Timestamp;

                // The symptom window is inclusive, from 10 minutes before to 30 seconds after the
                // primary. For example, a primary at 12:00:00 takes symptoms from 11:50:00 to
                // 12:00:30. Windows of nearby incidents can overlap, so one symptom may be
                // attached to several incidents. Symptoms are listed newest first.
                var matchedSymptoms = symptoms
                    .Where(s => s.Timestamp <= time.AddSeconds(30) && s.Timestamp >= time.AddMinutes(-10))
                    .OrderByDescending(s => s.Timestamp)
                    .Select(s => new PreCrashEvent
                    {
                        Timestamp = s.Timestamp,
                        Source = s.Provider,
                        EventId = s.Id,
                        Level = s.Level,
                        Description = FormatSymptomDescription(s)
                    })
                    .ToList();

                incidents.Add(BuildIncident(cluster, primary, matchedSymptoms));
            }

            return incidents;
        }

        private static int GetAnchorPriority(RawEventItem ev)
        {
            if (ev.Id == 88) return 1;
            if (ev.Id == 18) return 2;
            if (ev.Id == 41) return 3;
            return 4;
        }

        private static ShutdownIncident BuildIncident(List<RawEventItem> group, RawEventItem primary, List<PreCrashEvent> symptoms)
        {
            // hasKp88 and hasWhea look at any anchor in the cluster. Only the first Kernel-Power
            // 41 found in the cluster is parsed for bugcheck data.
            bool hasKp88 = group.Any(g => g.Id == 88);
            bool hasWhea = group.Any(g => g.Id == 18);
            var kp41 = group.FirstOrDefault(g => g.Id == 41 && g.Provider == "Microsoft-Windows-Kernel-Power");

            long bugcheckCode = 0;
            string p1 = "";
            string p2 = "";
            string p3 = "";
            string p4 = "";

            if (kp41 != null && !string.IsNullOrEmpty(kp41.Xml))
            {
                ParseKp41Xml(kp41.Xml, out bugcheckCode, out p1, out p2, out p3, out p4);
            }

            // These symptom flags match on event ID alone, whatever the provider. For example, an
            // ID 11 from any source sets hasDiskReset.
            bool hasThrottle = symptoms.Any(s => s.EventId == 37);
            bool hasTdr = symptoms.Any(s => s.EventId == 4101);
            bool hasDiskReset = symptoms.Any(s => s.EventId == 129 || s.EventId == 11);
            bool hasBatteryCrit = symptoms.Any(s => s.EventId == 89);
            // hasWhea covers a WHEA 18 anchor in the cluster. The symptom check matches IDs 18, 19
            // and 47 from the WHEA-Logger provider only.
            bool hasHwError = hasWhea || symptoms.Any(s => s.Source == "Microsoft-Windows-WHEA-Logger" && (s.EventId == 18 || s.EventId == 19 || s.EventId == 47));

            ShutdownIncidentType type;
            string title;
            string description;
            string rec;

            // The first matching branch wins, in this order: 88, then throttling with no bugcheck,
            // then a WHEA error, then a bugcheck, then battery, then disk, then plain power loss.
            // For example, a 0x124 bugcheck together with a WHEA 18 anchor yields HardwareError,
            // not BlueScreen. A throttle with a nonzero bugcheck falls through to the later
            // branches.
            if (hasKp88)
            {
                type = ShutdownIncidentType.ThermalCritical;
                title = "Thermal Protection Shutdown (Overheating)";
                description = "Windows Kernel-Power Event 88: System was shut down because temperature exceeded hardware thermal limits (ThermalZone CRT threshold).";
                rec = "High priority: Service thermal paste (CPU/GPU), clean cooling fan and dust vents. Ensure cooling fan is spinning properly under load.";
            }
            else if (hasThrottle && bugcheckCode == 0)
            {
                type = ShutdownIncidentType.ThermalCritical;
                title = "Sudden Cutoff with Pre-Crash Thermal Throttling";
                description = "Sudden power cut (Event 41) preceded by CPU thermal throttling (Event 37). Motherboard thermal safety cut power before OS thermal log could write.";
                rec = "Repaste thermal compound, inspect fan exhaust for dust clog, and verify fan speed curve in BIOS.";
            }
            else if (hasHwError)
            {
                type = ShutdownIncidentType.HardwareError;
                title = "WHEA Hardware Error Shutdown";
                description = "Windows Hardware Error Architecture (WHEA) detected fatal physical component failure (CPU cache, memory controller, or PCIe bus).";
                rec = "Run PrivaVex RAM Test. Check CPU stability, update motherboard BIOS/firmware, and test with minimal peripheral connections.";
            }
            else if (bugcheckCode != 0)
            {
                type = ShutdownIncidentType.BlueScreen;
                // The code is formatted as uppercase hex without padding. For example, 209 becomes
                // "0xD1", which the table names DRIVER_IRQL_NOT_LESS_OR_EQUAL.
                string bcHex = "0x" + bugcheckCode.ToString("X", CultureInfo.InvariantCulture);
                BugcheckNames.TryGetValue(bugcheckCode, out var bcName);
                string displayBcName = string.IsNullOrEmpty(bcName) ? "SYSTEM_CRASH" : bcName;

                title = $"BSOD Crash ({displayBcName} - {bcHex})";
                description = $"The computer crashed with Blue Screen code {bcHex} ({displayBcName}). Windows restarted after recording memory dump.";

                // The TDR check runs first, so a display-driver symptom sets the GPU
                // recommendation even for a 0x124 or 0x50 bugcheck.
                if (hasTdr || bugcheckCode == 0x116 || bugcheckCode == 0x117)
                {
                    rec = "GPU instability detected: Clean install display drivers using DDU. Check GPU temperature and clock speeds.";
                }
                else if (bugcheckCode == 0x124)
                {
                    rec = "WHEA uncorrectable CPU/PCIe failure: Check CPU temperatures and test memory modules.";
                }
                else if (bugcheckCode == 0x50 || bugcheckCode == 0x7E || bugcheckCode == 0x1E || bugcheckCode == 0xD1)
                {
                    rec = "Memory / Driver corruption: Run PrivaVex Memory Test. Verify RAM stick integrity and update chipset drivers.";
                }
                else
                {
                    rec = "Inspect minidump in C:\\Windows\\Minidump using WinDbg or BlueScreenView. Check system drivers and storage health.";
                }
            }
            else if (hasBatteryCrit)
            {
                type = ShutdownIncidentType.DirtyPowerLoss;
                title = "Critical Battery Power Cutoff";
                description = "Battery dropped to 0% or disconnected unexpectedly (Kernel-Power Event 89) right before complete shutdown.";
                rec = "Check battery health and wear level. Laptop power adapter may not be charging sufficiently or battery cells are dying.";
            }
            else if (hasDiskReset)
            {
                type = ShutdownIncidentType.OtherUnexpected;
                title = "Storage Controller Timeout Shutdown";
                description = "Storage controller (storahci/nvme) timed out repeatedly right before shutdown.";
                rec = "Run PrivaVex Disk Health (SMART) check. Check SSD/HDD cables and storage health for bad sectors or controller dropouts.";
            }
            else
            {
                // This branch is also reached when the cluster holds only EventLog 6008 anchors
                // and no Kernel-Power 41.
                type = ShutdownIncidentType.DirtyPowerLoss;
                title = "Instant Hardware Power Loss (Dirty Cutoff)";
                description = "Kernel-Power Event 41 (Bugcheck 0x0): Power was cut instantaneously without warning. No BSOD dump could be written.";
                rec = "Inspect DC charging port / jack, power adapter wattage, motherboard VRM MOSFETs, or emergency motherboard thermal cutoff.";
            }

            // A zero code is shown as "0x0". For the name, a missing table entry gives
            // "UNKNOWN_BUGCHECK" for a nonzero code and "NONE" for zero.
            string bcHexStr = bugcheckCode != 0 ? "0x" + bugcheckCode.ToString("X", CultureInfo.InvariantCulture) : "0x0";
            BugcheckNames.TryGetValue(bugcheckCode, out var bcNameDisplay);

            return new ShutdownIncident
            {
                Timestamp = primary.Timestamp,
                IncidentType = type,
                Title = title,
                Description = description,
                PrimaryEventId = primary.Id,
                BugcheckCode = bugcheckCode,
                BugcheckCodeHex = bcHexStr,
                BugcheckName = bcNameDisplay ?? (bugcheckCode != 0 ? "UNKNOWN_BUGCHECK" : "NONE"),
                BugcheckParameter1 = p1,
                BugcheckParameter2 = p2,
                BugcheckParameter3 = p3,
                BugcheckParameter4 = p4,
                HasThermalThrottle = hasThrottle,
                HasGpuTdr = hasTdr,
                HasDiskReset = hasDiskReset,
                HasBatteryCritical = hasBatteryCrit,
                HasHardwareError = hasHwError,
                PreCrashSymptoms = symptoms,
                TechnicianRecommendation = rec
            };
        }

        /// <summary>
        /// Outputs default to 0 and empty strings, so callers always get defined values. The
        /// EventData element is found by local name, which ignores the event XML namespace. Data
        /// children are read by their Name attribute, and the four parameters are kept as raw
        /// strings.
        /// </summary>
        private static void ParseKp41Xml(string xml, out long bugcheckCode, out string p1, out string p2, out string p3, out string p4)
        {
            bugcheckCode = 0;
            p1 = "";
            p2 = "";
            p3 = "";
            p4 = "";

            try
            {
                var doc = XDocument.Parse(xml);
                var eventData = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "EventData");
                if (eventData != null)
                {
                    foreach (var data in eventData.Elements())
                    {
                        var nameAttr = data.Attribute("Name")?.Value;
                        var valueStr = data.Value;

                        // BugcheckCode is parsed as a decimal integer. For example, "209" gives
                        // 209, shown as 0xD1. A value that does not parse, such as a hex string,
                        // leaves the code at 0, and the incident is then classified as having no
                        // bugcheck.
                        if (nameAttr == "BugcheckCode" && long.TryParse(valueStr, out long bc))
                            bugcheckCode = bc;
                        else if (nameAttr == "BugcheckParameter1")
                            p1 = valueStr;
                        else if (nameAttr == "BugcheckParameter2")
                            p2 = valueStr;
                        else if (nameAttr == "BugcheckParameter3")
                            p3 = valueStr;
                        else if (nameAttr == "BugcheckParameter4")
                            p4 = valueStr;
                    }
                }
            }
            catch
            {
                // When XML parsing throws, only the bugcheck code is recovered, and only if the
                // text matches this exact element form with digits. The parameters stay empty.
                var match = Regex.Match(xml, @"<Data Name=""BugcheckCode"">(\d+)</Data>");
                if (match.Success && long.TryParse(match.Groups[1].Value, out long bc))
                    bugcheckCode = bc;
            }
        }

        /// <summary>
        /// Known IDs get fixed text regardless of provider, except 18, 19 and 47, which need the
        /// WHEA-Logger provider. Everything else falls to the generic form, e.g. an ID 18 from
        /// another provider at Error level reads "&lt;provider&gt; event 18 (Error)".
        /// </summary>
        private static string FormatSymptomDescription(RawEventItem s)
        {
            return s.Id switch
            {
                37 => "CPU Thermal Throttling: Processor speed was limited by firmware due to temperature.",
                4101 => "Display Driver Crash: GPU driver stopped responding and recovered (TDR).",
                129 => "Storage Controller Reset: storahci reset issued (Disk I/O timeout).",
                11 => "Disk Hardware Warning: Driver detected controller error on device.",
                89 => "Battery Warning: System reached critical battery state.",
                18 or 19 or 47 when s.Provider == "Microsoft-Windows-WHEA-Logger" => "WHEA Architecture Hardware Error detected by Windows.",
                _ => $"{s.Provider} event {s.Id} ({s.Level})"
            };
        }

        /// <summary>
        /// Lists top-level .dmp files in the Windows Minidump folder written on or after the
        /// cutoff, compared in UTC. Size uses integer division, so 2,500 bytes shows as 2 KB and
        /// files under 1,024 bytes as 0 KB. The displayed time is local. Any exception stops the
        /// scan and returns the files listed so far.
        /// </summary>
        private static List<string> ScanMinidumps(DateTime cutoffUtc)
        {
            var results = new List<string>();
            try
            {
                var minidumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                if (Directory.Exists(minidumpDir))
                {
                    var dir = new DirectoryInfo(minidumpDir);
                    foreach (var file in dir.GetFiles("*.dmp"))
                    {
                        if (file.LastWriteTimeUtc >= cutoffUtc)
                        {
                            results.Add($"{file.Name} ({(file.Length / 1024)} KB - {file.LastWriteTime:yyyy-MM-dd HH:mm})");
                        }
                    }
                }
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Incidents are counted per type, and the verdict is chosen by the first matching rule:
        /// none, thermal, hardware, BSOD, power cut, then other. BSOD beats power cuts on a tie.
        /// For example, 2 BSODs and 2 cuts give the BSOD verdict, while 1 BSOD and 3 cuts give the
        /// power-cut verdict.
        /// </summary>
        private static ShutdownInvestigationReport BuildReport(int daysBack, List<ShutdownIncident> incidents, List<string> minidumps)
        {
            int thermalCount = incidents.Count(i => i.IncidentType == ShutdownIncidentType.ThermalCritical);
            int powerCutCount = incidents.Count(i => i.IncidentType == ShutdownIncidentType.DirtyPowerLoss);
            int bsodCount = incidents.Count(i => i.IncidentType == ShutdownIncidentType.BlueScreen);
            int hwCount = incidents.Count(i => i.IncidentType == ShutdownIncidentType.HardwareError);
            int otherCount = incidents.Count(i => i.IncidentType == ShutdownIncidentType.OtherUnexpected);

            InvestigationVerdictLevel level;
            string primaryVerdict;
            string verdictSummary;
            var recs = new List<string>();

            if (incidents.Count == 0)
            {
                level = InvestigationVerdictLevel.Healthy;
                primaryVerdict = "Healthy System: No Unexpected Shutdowns Detected";
                verdictSummary = $"No sudden power cutoffs, thermal trips, or BSODs were recorded in the Windows System Event Log over the past {daysBack} days.";
                recs.Add("If the customer still reports shutdowns, check if the wall charger/socket is loose or if shutdown occurs while moving the laptop.");
                recs.Add("Run a continuous stress test in PrivaVex Thermal Monitor to observe if temps reach 90C+.");
            }
            else if (thermalCount > 0)
            {
                level = InvestigationVerdictLevel.Critical;
                // The plural suffix is added only for counts above one, e.g. "1 Trip" and "3
                // Trips".
                primaryVerdict = $"Critical: Overheating / Thermal Protection Cutoff ({thermalCount} Trip{(thermalCount > 1 ? "s" : "")})";
                verdictSummary = "Confirmed thermal emergency: Hardware shut down automatically to protect the CPU/GPU from heat damage. Pre-crash records confirm CPU thermal throttling.";
                recs.Add("Service thermal paste: Disassemble laptop, replace dried thermal compound with high-performance paste (e.g. Arctic MX-4 / Noctua NT-H1).");
                recs.Add("Clean cooling fans and heatsink copper radiator fins from accumulated dust lint.");
                recs.Add("Verify fan rotation: Ensure cooling fan spins freely and rpm increases under thermal load.");
            }
            else if (hwCount > 0)
            {
                level = InvestigationVerdictLevel.Critical;
                primaryVerdict = $"Critical: Hardware Component Failure (WHEA Error Detected)";
                verdictSummary = $"Windows Hardware Error Architecture (WHEA) recorded physical hardware failures ({hwCount} incident{(hwCount > 1 ? "s" : "")}).";
                recs.Add("Run PrivaVex RAM Test to rule out memory bit flips.");
                recs.Add("Check for motherboard BIOS updates and verify processor core voltages.");
                recs.Add("Inspect PCIe NVMe SSD and discrete GPU connections.");
            }
            else if (bsodCount > 0 && bsodCount >= powerCutCount)
            {
                level = InvestigationVerdictLevel.Warning;
                primaryVerdict = $"Warning: Blue Screen (BSOD) Driver / Memory Crashes ({bsodCount} Crash{(bsodCount > 1 ? "es" : "")})";
                verdictSummary = "The laptop is crashing with Windows Blue Screen errors rather than direct power cuts. Crash dump files were found.";
                recs.Add("Run PrivaVex RAM Test to verify memory stability.");
                recs.Add("Check crash codes: If VIDEO_TDR (0x116) or IRQL (0xD1), perform clean driver reinstall via DDU.");
                recs.Add("Examine Minidump files located in C:\\Windows\\Minidump.");
            }
            else if (powerCutCount > 0)
            {
                level = InvestigationVerdictLevel.Warning;
                primaryVerdict = $"Warning: Instant Power Cut / Battery Disconnect ({powerCutCount} Cutoff{(powerCutCount > 1 ? "s" : "")})";
                verdictSummary = "The system lost power instantaneously without thermal shutdown or BSOD crash. Typical of dead battery cells, power adapter disconnect, or motherboard DC jack fault.";
                recs.Add("Test battery health: Check if battery wear is over 40% or if battery drops suddenly from 30% to 0%.");
                recs.Add("Test power adapter: Check DC barrel jack pin for looseness, bent pins, or adapter wattage drop under load.");
                recs.Add("Inspect motherboard charging circuit and power delivery MOSFETs.");
            }
            else
            {
                // Reached only when every incident is OtherUnexpected. A power cut count of 0 with
                // any BSOD already satisfies the BSOD rule, and the other types are handled above.
                level = InvestigationVerdictLevel.Info;
                primaryVerdict = $"Notice: {incidents.Count} Unexpected System Shutdown{(incidents.Count > 1 ? "s" : "")}";
                verdictSummary = $"Windows recorded {incidents.Count} sudden shutdowns in the past {daysBack} days.";
                recs.Add("Check storage health via PrivaVex Disk Health.");
                recs.Add("Monitor live temperatures under load in PrivaVex Thermal Monitor.");
            }

            return new ShutdownInvestigationReport
            {
                ScanTimestamp = DateTime.Now,
                DaysScanned = daysBack,
                TotalIncidents = incidents.Count,
                ThermalTripCount = thermalCount,
                PowerCutCount = powerCutCount,
                BsodCount = bsodCount,
                HardwareErrorCount = hwCount,
                OtherCount = otherCount,
                VerdictLevel = level,
                PrimaryVerdict = primaryVerdict,
                VerdictSummary = verdictSummary,
                TechnicianRecommendations = recs,
                Incidents = incidents,
                MinidumpFiles = minidumps
            };
        }
    }
}
