/*
 * Checks how ShutdownAnalyzerService groups raw Windows event-log entries into shutdown incidents,
 * attaches nearby symptom events, classifies each incident and picks one verdict for the report.
 * The analyzer takes a delegate in place of the event reader, so each test feeds it events built
 * from short specs. The delegate ignores its arguments, and AnalyzeAsync is asked for 30 days.
 */
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using Xunit;
using RawEvent = PrivaVex.Thermal.Services.ShutdownAnalyzerService.RawEventItem;

namespace PrivaVex.Tests.Thermal;

public sealed class ShutdownAnalyzerServiceTests
{
    private const string KernelPower = "Microsoft-Windows-Kernel-Power";
    /// <summary>
    /// Every spec's timestamp is an offset back from this one captured moment, so the gaps between
    /// events are exact.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;

    /// <summary>"41@60" is Kernel-Power 41 an hour ago, "41@60#278" with bugcheck 278, "6008@60" EventLog 6008, "18@60" WHEA 18, any other id a symptom.</summary>
    private static RawEvent Event(string spec)
    {
        // Splitting on both @ and # yields the id, the minutes ago and an optional bugcheck code.
        string[] parts = spec.Split('@', '#');
        int id = int.Parse(parts[0]);
        string provider = id switch
        {
            41 or 88 or 89 => KernelPower,
            6008 => "EventLog",
            18 => "Microsoft-Windows-WHEA-Logger",
            _ => "Other",
        };
        // Only a spec with a bugcheck gets event XML, holding that code and a first parameter of
        // 0x1; all other events carry empty XML.
        string xml = parts.Length > 2
            ? "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><EventData>"
              + $"<Data Name=\"BugcheckCode\">{parts[2]}</Data><Data Name=\"BugcheckParameter1\">0x1</Data></EventData></Event>"
            : string.Empty;
        return new RawEvent { Id = id, Provider = provider, Level = "Critical", Timestamp = Now.AddMinutes(-double.Parse(parts[1])), Xml = xml };
    }

    private static Task<ShutdownInvestigationReport> Analyze(params string[] specs) =>
        new ShutdownAnalyzerService((_, _) => specs.Select(Event).ToList()).AnalyzeAsync(30);

    [Fact]
    public async Task Analyze_ClustersAnchorsAttachesSymptomsAndClassifies()
    {
        // Three incidents are expected. The first is the 41 at 1440 minutes, with the 6008 half a
        // minute later and symptom 37 five minutes earlier. The second is the 41 with bugcheck
        // 278, plus 4101 a minute before it. The third is a lone 6008 five days back.
        var report = await Analyze(
            "41@1440", "6008@1439.5", "37@1445",
            "41@4320#278", "4101@4321",
            "6008@7200");

        Assert.Equal(InvestigationVerdictLevel.Critical, report.VerdictLevel);
        // The thermal incident makes the whole report Critical, even though a blue screen and a
        // power loss are also present.
        Assert.StartsWith("Critical: Overheating", report.PrimaryVerdict);
        Assert.Equal((3, 1, 1, 1), (report.TotalIncidents, report.ThermalTripCount, report.BsodCount, report.PowerCutCount));

        Assert.Equal(
            [ShutdownIncidentType.ThermalCritical, ShutdownIncidentType.BlueScreen, ShutdownIncidentType.DirtyPowerLoss],
            report.Incidents.Select(i => i.IncidentType));
        var thermal = report.Incidents[0];
        Assert.Equal(41, thermal.PrimaryEventId);
        Assert.Equal(37, Assert.Single(thermal.PreCrashSymptoms).EventId);
        var bsod = report.Incidents[1];
        // Bugcheck 278 is expected as 0x116, named VIDEO_TDR_FAILURE, with the first parameter
        // taken from the XML, and flagged as a GPU TDR.
        Assert.Equal(("0x116", "VIDEO_TDR_FAILURE", "0x1"), (bsod.BugcheckCodeHex, bsod.BugcheckName, bsod.BugcheckParameter1));
        Assert.True(bsod.HasGpuTdr);
        Assert.StartsWith("GPU instability", bsod.TechnicianRecommendation);
    }

    [Fact]
    public async Task Analyze_ClustersCompareWithTheNewestAnchorOnly()
    {
        // Three Kernel-Power 41 events one minute apart are expected to form two incidents, not
        // one and not three.
        var report = await Analyze("41@60", "41@61", "41@62");

        Assert.Equal(2, report.TotalIncidents);
    }

    [Theory]
    [InlineData(new string[0], InvestigationVerdictLevel.Healthy, "Healthy System")]
    [InlineData(new[] { "88@60", "18@60.5" }, InvestigationVerdictLevel.Critical, "Critical: Overheating")]
    [InlineData(new[] { "18@60", "41@600#80" }, InvestigationVerdictLevel.Critical, "Critical: Hardware Component Failure")]
    [InlineData(new[] { "41@60#80", "41@600" }, InvestigationVerdictLevel.Warning, "Warning: Blue Screen")]
    [InlineData(new[] { "41@60#80", "41@600", "89@1201", "41@1200" }, InvestigationVerdictLevel.Warning, "Warning: Instant Power Cut")]
    [InlineData(new[] { "41@60", "129@61" }, InvestigationVerdictLevel.Info, "Notice: 1 Unexpected")]
    [InlineData(new[] { "41@60", "19@61" }, InvestigationVerdictLevel.Warning, "Warning: Instant Power Cut")]
    public async Task Analyze_VerdictFollowsThePrecedence(string[] specs, InvestigationVerdictLevel level, string verdict)
    {
        var report = await Analyze(specs);

        Assert.Equal(level, report.VerdictLevel);
        Assert.StartsWith(verdict, report.PrimaryVerdict);
    }
}
