/*
 * Runs BootRepairService.RepairAsync over detection reports built inside the tests. A
 * ProcessRunner subclass records each command and returns a chosen exit code, so the planned
 * bootsect, bcdboot and diskpart steps can be compared as plain strings. The cases cover a mixed
 * UEFI and BIOS machine, a locked install beside a disk without an ESP, and a failing ESP mount.
 */
using PrivaVex.BootRepair.Models;
using PrivaVex.BootRepair.Parsing;
using PrivaVex.BootRepair.Services;
using PrivaVex.Core.Diagnostics;
using Xunit;

namespace PrivaVex.Tests.BootRepair;

public sealed class BootRepairServiceTests
{
    [Fact]
    public async Task RepairAsync_PlansUefiAndBiosRepairsPerInstall()
    {
        var runner = new RecordingRunner();
        var report = new BootDetectionReport
        {
            FirmwareMode = "UEFI",
            Disks =
            [
                // Recovery in slot 0, ESP in slot 2 behind an unused slot: Windows partition 2.
                GptDisk(0, Entry(0, new Guid("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC")), Entry(1, Guid.Empty), Entry(2, GptParser.EspTypeGuid)),
                new DiskInfo { DiskNumber = 1, PartitionStyle = "MBR", Mbr = new MbrInfo { IsPresent = true, HasBootSignature = true } },
            ],
            Installs = [Install("C:", 0, running: true), Install("D:", 1)],
        };
        var log = new List<string>();
        using var service = new BootRepairService(runner);

        RepairReport result = await service.RepairAsync(report, new RepairOptions(), log.Add, CancellationToken.None);

        Assert.Equal(
        [
            // D: first, so the running install's entry ends up the default.
            "bootsect /nt60 D: /mbr",
            "bcdboot \"D:\\Windows\" /s D: /f BIOS",
            "diskpart: select volume D; active",
            "diskpart: select disk 0; select partition 2; assign letter=S",
            "bcdboot \"C:\\Windows\" /s S: /f UEFI",
            "diskpart: select volume S; remove letter=S",
        ], runner.Commands);
        // Six steps for six commands: three for the BIOS install and three for the UEFI one, which
        // mounts the ESP, runs bcdboot and removes the letter.
        Assert.True(result.AllSucceeded && result.AnyExecuted);
        Assert.Equal(6, result.Steps.Count);
        // At least the UEFI bcdboot command line must reach the log callback.
        Assert.Contains(log, line => line.Contains("bcdboot \"C:\\Windows\" /s S: /f UEFI", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RepairAsync_SkipsLockedInstallsAndRebuildsAMissingEspOnlyWhenAllowed(bool allowDestructive)
    {
        var runner = new RecordingRunner();
        // C: and E: differ only in the Error finding scoped to "C:", and C: is the install that is
        // skipped.
        var report = new BootDetectionReport
        {
            Disks = [GptDisk(0, Entry(0, GptParser.MsrTypeGuid))],
            Installs = [Install("C:", 0), Install("E:", 0)],
            Findings = [new BootFinding { Status = FindingStatus.Error, Title = "BitLocker — C:", Scope = "C:" }],
        };
        using var service = new BootRepairService(runner);

        RepairReport result = await service.RepairAsync(report, new RepairOptions { AllowDestructiveGptRewrite = allowDestructive }, _ => { }, CancellationToken.None);

        Assert.True(result.Steps[0].Skipped);
        Assert.Equal("Repair C:", result.Steps[0].Title);
        // Without permission the ESP rebuild for E: becomes a skipped step, so no command runs and
        // nothing counts as executed.
        if (!allowDestructive)
        {
            Assert.Empty(runner.Commands);
            Assert.Equal(2, result.Steps.Count);
            Assert.True(result.Steps[1].Skipped && !result.AnyExecuted);
            return;
        }

        // With permission, E: is shrunk by 260 MB, and the freed space becomes a FAT32 EFI
        // partition mounted as S: before bcdboot; the letter is removed afterwards.
        Assert.Equal(
        [
            "diskpart: select volume E; shrink desired=260 minimum=260; select disk 0; create partition efi size=260; format quick fs=fat32 label=\"System\"; assign letter=S",
            "bcdboot \"E:\\Windows\" /s S: /f UEFI",
            "diskpart: select volume S; remove letter=S",
        ], runner.Commands);
    }

    [Fact]
    public async Task RepairAsync_StopsAnInstallsPlanWhenTheEspCannotBeMounted()
    {
        // Every command fails with exit code 1, which the runner returns as "failed" on stdout and
        // "1" on stderr.
        var runner = new RecordingRunner { ExitCode = 1 };
        var report = new BootDetectionReport
        {
            Disks = [GptDisk(0, Entry(0, GptParser.EspTypeGuid))],
            Installs = [Install("C:", 0)],
        };
        using var service = new BootRepairService(runner);

        RepairReport result = await service.RepairAsync(report, new RepairOptions(), _ => { }, CancellationToken.None);

        // The ESP mount opens C:'s plan, and its failure ends that plan, so bcdboot and the letter
        // removal never appear.
        RepairStepResult mount = Assert.Single(result.Steps);
        Assert.False(mount.Success || result.AllSucceeded);
        Assert.Equal(["failed", "1"], mount.Output);
    }

    /// <summary>
    /// HasEsp is derived from the entries so that the disk summary and its partition list agree.
    /// </summary>
    private static DiskInfo GptDisk(int number, params GptPartitionEntry[] entries) => new()
    {
        DiskNumber = number,
        PartitionStyle = "GPT",
        Gpt = new GptInfo { Partitions = entries, HasEsp = entries.Any(e => e.IsEsp) },
    };

    /// <summary>
    /// The flags follow the type GUID, and an empty GUID marks an unused slot.
    /// </summary>
    private static GptPartitionEntry Entry(int index, Guid type) => new()
    {
        Index = index,
        TypeGuid = type,
        IsEmpty = type == Guid.Empty,
        IsEsp = type == GptParser.EspTypeGuid,
        IsMsr = type == GptParser.MsrTypeGuid,
    };

    private static WindowsInstall Install(string drive, int disk, bool running = false) => new()
    {
        DriveLetter = drive,
        WindowsDirectory = drive + "\\Windows",
        DiskNumber = disk,
        IsRunningInstall = running,
    };

    /// <summary>Records each command instead of running it; a diskpart script is recorded by its lines.</summary>
    private sealed class RecordingRunner : ProcessRunner
    {
        public RecordingRunner() : base("test-bootrepair") { }

        public List<string> Commands { get; } = [];

        public int ExitCode { get; init; }

        public override Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct = default)
        {
            // diskpart receives "/s" and a quoted script path. The script file is read at call
            // time and its lines are joined, so assertions compare script text rather than a
            // temporary path.
            Commands.Add(fileName == "diskpart"
                ? "diskpart: " + string.Join("; ", File.ReadAllLines(arguments["/s ".Length..].Trim('"')))
                : fileName + " " + arguments);
            // The result depends only on ExitCode: success gives empty output, and failure gives a
            // "failed" line plus the code as stderr text.
            return Task.FromResult(new ProcessResult { ExitCode = ExitCode, StdOut = ExitCode == 0 ? string.Empty : "failed\n", StdErr = ExitCode.ToString() });
        }
    }
}
