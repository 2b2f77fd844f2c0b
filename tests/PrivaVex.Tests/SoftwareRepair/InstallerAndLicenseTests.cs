/*
 * Tests InstallerFixService and LicenseRepairService with a RecordingRunner, which records each
 * command line and returns a scripted ProcessResult. The tests pick tasks by index from
 * GetDefaultTasks, then check the exact commands run and how tool output and exit codes become
 * success flags and messages. The parse tests call the static parsers directly with captured tool
 * output.
 */
using PrivaVex.Core.Diagnostics;
using PrivaVex.SoftwareRepair.Services;
using Xunit;

namespace PrivaVex.Tests.SoftwareRepair;

public sealed class InstallerAndLicenseTests
{
    [Fact]
    public async Task RestartService_StopMayFail_ThenConfiguresAndStarts()
    {
        // Only the stop command returns exit code 2. The task is still expected to succeed, so a
        // failed stop does not abort it.
        var runner = new RecordingRunner((file, args) => new ProcessResult { ExitCode = args.StartsWith("stop") ? 2 : 0 });
        var service = new InstallerFixService(runner);
        string id = service.GetDefaultTasks()[1].Id;

        var (success, _) = await service.ExecuteTaskAsync(id, _ => { }, CancellationToken.None);

        Assert.True(success);
        // The stop comes before the start type is set to demand, and the service is started last.
        Assert.Equal(["net.exe stop msiserver", "sc.exe config msiserver start= demand", "net.exe start msiserver"], runner.Commands);
    }

    [Fact]
    public async Task Reregister_RequiredStepFails_ReportsToolError()
    {
        // Only the /regserver step fails. The expected message ends with the last non-blank line
        // of StdErr, so the earlier lines and the blank line are dropped.
        var runner = new RecordingRunner((_, args) => args == "/regserver"
            ? new ProcessResult { ExitCode = 5, StdErr = "System error 5 has occurred.\r\n\r\nAccess is denied.\r\n" }
            : new ProcessResult());
        var service = new InstallerFixService(runner);

        var (success, message) = await service.ExecuteTaskAsync(service.GetDefaultTasks()[0].Id, _ => { }, CancellationToken.None);

        Assert.False(success);
        Assert.EndsWith("Exit code 5: Access is denied.", message);
    }

    [Fact]
    public async Task AuditWindows_ReadsSlmgrLicenseStatus()
    {
        // The status is taken from the "License Status:" line, and the other lines are ignored.
        const string slmgr = "Name: Windows(R), Professional edition\r\nDescription: Windows(R) Operating System, RETAIL channel\r\nPartial Product Key: 3V66T\r\nLicense Status: Notification\r\nNotification Reason: 0xC004F009 (grace time expired).\r\n";
        var runner = new RecordingRunner((_, _) => new ProcessResult { StdOut = slmgr });
        var service = new LicenseRepairService(runner);

        string status = await service.AuditStatusAsync(service.GetDefaultTasks()[0].Id, CancellationToken.None);

        Assert.Equal("Notification", status);
        // slmgr.vbs runs through cscript with //NoLogo, and its path is quoted because it may
        // contain spaces.
        Assert.Matches(@"^cscript\.exe //NoLogo "".*slmgr\.vbs"" /dli$", runner.Commands.Single());
    }

    /// <summary>
    /// For the Office output the LICENSED entry wins even though the grace entry comes first.
    /// Windows output yields its single status. Output with no status line yields null.
    /// </summary>
    [Theory]
    [InlineData("LICENSE NAME: Office 16, Office16ProPlusR_Grace edition\nLICENSE STATUS:  ---OOB_GRACE---\n\nLICENSE NAME: Office 16, Office16ProPlusMSDNR_Retail edition\nLICENSE STATUS:  ---LICENSED---\n", "LICENSED")]
    [InlineData("Name: Windows(R)\nLicense Status: Unlicensed\n", "Unlicensed")]
    [InlineData("Error: product key not found.\n", null)]
    public void ParseLicenseStatus_PrefersLicensedElseFirst(string output, string? expected) =>
        Assert.Equal(expected, LicenseRepairService.ParseLicenseStatus(output));

    [Fact]
    public async Task RepairWindows_RerunsActivationWithInstalledKey()
    {
        var runner = new RecordingRunner((_, _) => new ProcessResult { StdOut = "Activating Windows(R), Professional edition (2de67392-b7a7-462a-b1ca-108dd189f588) ...\r\nProduct activated successfully.\r\n" });
        var service = new LicenseRepairService(runner);

        var result = await service.RepairAsync(service.GetDefaultTasks()[0].Id, _ => { }, CancellationToken.None);

        Assert.Equal((true, "Product activated successfully."), result);
        // Repair is a single /ato call to slmgr.vbs, and the success line of the output becomes
        // the message.
        Assert.EndsWith("slmgr.vbs\" /ato", runner.Commands.Single());
    }

    /// <summary>
    /// An ERROR CODE line means failure even when a success marker follows, and its message joins
    /// the error lines with a space. The success marker is returned without its angle brackets.
    /// When neither is present, the trimmed output is returned with failure.
    /// </summary>
    [Theory]
    [InlineData("---Processing--------------------------\nERROR CODE: 0xC004F074\nERROR DESCRIPTION: The Software Licensing Service reported that the product could not be activated.\n<Product activation successful>", false, "ERROR CODE: 0xC004F074 ERROR DESCRIPTION: The Software Licensing Service reported that the product could not be activated.")]
    [InlineData("---Processing--------------------------\n<Product activation successful>\n---Exiting-----------------------------", true, "Product activation successful")]
    [InlineData("Activating Windows(R) ...\n", false, "Activating Windows(R) ...")]
    public void ParseActivationResult_ErrorsWinOverSuccess(string output, bool success, string message) =>
        Assert.Equal((success, message), LicenseRepairService.ParseActivationResult(output));
}
