/*
 * Drives MigrationExecutor through a whole disk migration using one Services fake. It stands in
 * for preflight, diskpart, shadow copies, raw copy, verification and boot setup, and records each
 * call as a short name. The joined call list shows the step order and that shadow deletion runs on
 * every path, while the failing name picks the step that fails. Two more tests run ScriptExecution
 * and BootFinalizer against ScriptReadingRunner, which captures each tool call and reads back
 * diskpart's script file.
 */
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Native;
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using Xunit;
using static PrivaVex.Tests.Migration.TestDisks;

namespace PrivaVex.Tests.Migration;

public sealed class MigrationExecutorTests
{
    private const string ShadowDevice = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy7";

    [Fact]
    public async Task ExecuteAsync_RunsEveryStepInOrder_AndCleansUp()
    {
        // An empty failing name matches no step, so every service succeeds.
        var services = new Services(string.Empty);

        MigrationExecutionResult result = await Executor(services).ExecuteAsync(Options(), null, services.Cancel.Token);

        Assert.Equal(MigrationRunStatus.Succeeded, result.Status);
        Assert.Equal(MigrationExecutionResult.CompleteTargetState, result.TargetState);
        // verify:Full comes from the CloneOptions in Options, and delete:1 is the single shadow
        // that CreateAsync reported as created.
        Assert.Equal("preflight,layout,shadow,copy,assign,extend,verify:Full,boot,remove,delete:1", string.Join(",", services.Calls));
        // Windows (partition 3, C:) is read from its shadow at the partition's origin; the rest from the disk.
        CopySegment windows = services.Copy!.Segments.Single(s => s.IsShadow);
        // The shadow segment's origin is the Windows partition's 3 MiB source offset, while
        // segments read from the physical drive use origin 0.
        Assert.Equal((ShadowDevice, 3 * MiB, PartitionKind.Windows), (windows.SourceDevicePath, windows.SourceOriginOffset, windows.Partition.Kind));
        Assert.All(services.Copy.Segments.Where(s => !s.IsShadow), s => Assert.Equal((@"\\.\PhysicalDrive0", 0L), (s.SourceDevicePath, s.SourceOriginOffset)));
        Assert.Equal(1, services.Boot!.EspPartitionNumber);
    }

    /// <summary>
    /// A lowercase confirmation is refused before preflight, so only the cleanup call runs. The
    /// shadow case still deletes one shadow, because CreateAsync adds it to createdSink before
    /// reporting the abort. A thrown copy exception surfaces as the generic unexpected-failure
    /// reason, not its message. Extend is attempted twice before the letter is removed, and a
    /// failed verify still lets boot setup and letter removal run.
    /// </summary>
    [Theory]
    [InlineData("erase", "delete:0", "Migration refused: type ERASE")]
    [InlineData("preflight", "preflight,delete:0", "target is in use")]
    [InlineData("layout", "preflight,layout,delete:0", "diskpart exit code 1")]
    [InlineData("shadow", "preflight,layout,shadow,delete:1", "could not be shadowed")]
    [InlineData("copy", "preflight,layout,shadow,copy,delete:1", MigrationExecutionResult.UnexpectedFailureReason)]
    [InlineData("extend", "preflight,layout,shadow,copy,assign,extend,extend,remove,delete:1", "could not be grown")]
    [InlineData("verify", "preflight,layout,shadow,copy,assign,extend,verify:Full,boot,remove,delete:1", "did not verify")]
    [InlineData("cancel", "preflight,layout,shadow,copy,delete:1", "cancelled")]
    public async Task ExecuteAsync_FailedStep_StopsAndStillCleansUp(string failing, string calls, string reason)
    {
        var services = new Services(failing);

        // Only the erase case sends the lowercase confirmation; every other case passes ERASE, so
        // the run reaches its failing step.
        MigrationExecutionResult result = await Executor(services).ExecuteAsync(
            Options(failing == "erase" ? "erase" : "ERASE"), null, services.Cancel.Token);

        // Cancellation has its own status and any other failure is Failed; in every case the
        // target is left in the partial state.
        Assert.Equal(failing == "cancel" ? MigrationRunStatus.Cancelled : MigrationRunStatus.Failed, result.Status);
        Assert.Equal(MigrationExecutionResult.PartialTargetState, result.TargetState);
        Assert.Equal(calls, string.Join(",", services.Calls));
        Assert.Contains(reason, result.FailureReason);
        Assert.Contains(result.Steps, s => !s.Success);
    }

    [Fact]
    public async Task RunDiskpartAsync_HandsTheScriptToDiskpartAndRemovesIt()
    {
        // The runner returns exit code 3 by default, which shows that RunDiskpartAsync passes the
        // tool's exit code through.
        var runner = new ScriptReadingRunner();

        ProcessResult result = await ScriptExecution.RunDiskpartAsync(runner, ScriptExecution.BuildLetterScript(2, 4, 't', assign: true));

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("diskpart", runner.FileName);
        Assert.Equal("select disk 2\r\nselect partition 4\r\nassign letter=T\r\nexit\r\n", runner.Script);
        // The temporary script file was read during the run and is gone once RunDiskpartAsync
        // returns.
        Assert.False(File.Exists(runner.ScriptPath));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(5)]
    public async Task FinalizeAsync_Bios_MarksTheClonedVolumeActive_ThenWritesBootCodeAndFilesToIt(int exitCode)
    {
        var runner = new ScriptReadingRunner(exitCode);
        MigrationExecutionOptions options = Options();

        // The factory always hands back this one runner, so every tool call gets the same exit
        // code.
        BootFinalizeResult result = await new BootFinalizer(() => runner).FinalizeAsync(new BootFinalizeRequest
        {
            Target = options.Target, Plan = options.Plan, SystemVolumeLetter = 't', Firmware = FIRMWARE_TYPE.FirmwareTypeBios,
        });

        // For BIOS firmware the order is: mark volume T active through diskpart, write boot code
        // with bootsect, then copy boot files with bcdboot. A non-zero exit from the first call
        // stops the rest and fails the result.
        string[] all = ["diskpart select volume T\r\nactive\r\nexit\r\n", "bootsect /nt60 T: /mbr", "bcdboot \"T:\\Windows\" /s T: /f BIOS"];
        Assert.Equal(exitCode == 0, result.Success);
        Assert.Equal(exitCode == 0 ? all : all[..1], runner.Calls);
    }

    /// <summary>
    /// The same Services object fills all six constructor slots.
    /// </summary>
    private static MigrationExecutor Executor(Services s) => new(s, s, s, s, s, s);

    /// <summary>
    /// Builds the source from GptSource with one volume, C:, on partition index 3 holding Windows.
    /// It plans that source onto a GPT target from Disk(1, 16, ...) and copies used space only,
    /// with full verification.
    /// </summary>
    private static MigrationExecutionOptions Options(string erase = "ERASE")
    {
        DiskLayout gpt = GptSource();
        var source = new DiskLayout
        {
            Number = 0, DevicePath = gpt.DevicePath, Style = gpt.Style, SectorSize = 512, TotalBytes = gpt.TotalBytes,
            Partitions = gpt.Partitions,
            Volumes = [new VolumeInfo { Letter = "C:", DiskNumber = 0, PartitionIndex = 3, FileSystem = "NTFS", ContainsWindows = true }],
        };
        DiskLayout target = Disk(1, 16, PartitionStyle.Gpt);
        return new MigrationExecutionOptions
        {
            Source = source, Target = target, Plan = LayoutPlanner.Plan(source, target), EraseConfirmation = erase,
            CopyMode = MigrationCopyMode.UsedSpaceOnly, Clone = new CloneOptions { VerifyMode = CloneVerifyMode.Full },
        };
    }

    /// <summary>Stands in for the tools: for diskpart, reads the script file named by <c>/s "path"</c>.</summary>
    private sealed class ScriptReadingRunner(int exitCode = 3) : ProcessRunner("test-diskpart")
    {
        /// <summary>Each run as the program and its arguments, or diskpart and its script.</summary>
        public List<string> Calls { get; } = [];

        public string? FileName { get; private set; }

        public string? ScriptPath { get; private set; }

        public string? Script { get; private set; }

        /// <summary>
        /// For diskpart, the first quoted part of the arguments is the script path. The script is
        /// read during the call because the caller deletes the file afterwards.
        /// </summary>
        public override Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct = default)
        {
            FileName = fileName;
            if (fileName == "diskpart")
            {
                ScriptPath = arguments.Split('"')[1];
                Script = File.ReadAllText(ScriptPath);
            }

            // Each entry is the program plus its arguments, except diskpart, whose entry holds the
            // script text.
            Calls.Add(fileName + " " + (fileName == "diskpart" ? Script : arguments));
            return Task.FromResult(new ProcessResult { ExitCode = exitCode });
        }
    }

    /// <summary>Every service the executor takes, recording each call; <c>failing</c> names the step that fails.</summary>
    private sealed class Services(string failing)
        : IPreflightValidator, IShadowCopyService, IRawVolumeCopier, IBootFinalizer, ICopyVerifier, IDiskpartRunner
    {
        public List<string> Calls { get; } = [];

        public CancellationTokenSource Cancel { get; } = new();

        public RawCopyRequest? Copy { get; private set; }

        public BootFinalizeRequest? Boot { get; private set; }

        public Task<PreflightResult> ValidateAsync(DiskLayout source, DiskLayout target, CancellationToken ct = default)
        {
            Calls.Add("preflight");
            bool refuse = failing == "preflight";
            return Task.FromResult(new PreflightResult { CanProceed = !refuse, RefusalReason = refuse ? "The target is in use." : null });
        }

        public Task<ProcessResult> RunScriptAsync(string script, CancellationToken ct = default)
        {
            // Scripts are classified by their text, checked in order: clean means layout, then
            // assign letter, then remove letter, and anything else counts as extend.
            string step = script.Contains("clean") ? "layout"
                : script.Contains("assign letter") ? "assign"
                : script.Contains("remove letter") ? "remove" : "extend";
            Calls.Add(step);
            // Only the step named by failing gets exit code 1.
            return Task.FromResult(new ProcessResult { ExitCode = step == failing ? 1 : 0 });
        }

        public Task<ShadowCopySet> CreateAsync(DiskLayout source, IList<ShadowCopyInfo>? createdSink = null, CancellationToken ct = default)
        {
            Calls.Add("shadow");
            var shadow = new ShadowCopyInfo { VolumePath = "C:", ShadowId = "{1}", DevicePath = ShadowDevice, IsSystemVolume = true };
            // The shadow goes into createdSink before the result returns, even for an aborted set,
            // so the executor can still delete it.
            createdSink!.Add(shadow);
            return Task.FromResult(failing == "shadow"
                ? new ShadowCopySet { Shadows = [shadow], Aborted = true, AbortReason = "D: could not be shadowed." }
                : new ShadowCopySet { Shadows = [shadow] });
        }

        public Task<IReadOnlyList<string>> DeleteAllAsync(ShadowCopySet set, CancellationToken ct = default)
        {
            // Logs how many shadows the set reports as created, which shows whether cleanup
            // covered a shadow made before a failure.
            Calls.Add("delete:" + set.Created.Count());
            return Task.FromResult<IReadOnlyList<string>>([]);
        }

        public Task<RawCopyResult> CopyAsync(RawCopyRequest request, IProgress<RawCopyProgress>? progress = null, CancellationToken ct = default)
        {
            Calls.Add("copy");
            Copy = request;
            // Cancelling the executor's own token and then throwing stands for a copy interrupted
            // mid-run. The exception comes from the call itself, not through a faulted task.
            if (failing == "cancel")
            {
                Cancel.Cancel();
                ct.ThrowIfCancellationRequested();
            }

            // The throw expression likewise fails the call synchronously, with an IOException.
            return failing == "copy"
                ? throw new IOException("The target device could not be opened for writing.")
                : Task.FromResult(new RawCopyResult { BytesCopied = 5 * MiB });
        }

        public Task<CopyVerificationResult> VerifyAsync(MigrationPlan plan, IReadOnlyList<CopySegment> segments, string targetDevicePath,
            CloneVerifyMode mode, char? targetLetter = null, bool runChkdsk = false, IProgress<MigrationProgress>? progress = null,
            CancellationToken ct = default)
        {
            Calls.Add("verify:" + mode);
            // Echoes the requested mode and fails only in the verify case.
            return Task.FromResult(new CopyVerificationResult { Mode = mode, Success = failing != "verify" });
        }

        public Task<BootFinalizeResult> FinalizeAsync(BootFinalizeRequest request, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            Calls.Add("boot");
            // The request is kept so the success test can check the ESP partition number passed to
            // boot setup.
            Boot = request;
            return Task.FromResult(new BootFinalizeResult { Success = true });
        }
    }
}
