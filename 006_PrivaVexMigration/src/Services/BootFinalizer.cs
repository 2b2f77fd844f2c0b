/*
 * Rewrites the boot configuration on a cloned disk after its partitions have been copied.
 * FinalizeAsync first deletes the BCD store files that were copied from the source. It then picks
 * UEFI or BIOS through ResolveFirmware and runs the matching sequence of external tools, each
 * through a fresh ProcessRunner from the injected factory. The UEFI path gives the cloned ESP a
 * temporary letter with a diskpart script, and a finally block removes that letter again after
 * success, failure or cancellation. Each completed action is added to a steps list and each
 * non-fatal problem to a warnings list, and both are returned in the BootFinalizeResult.
 */
using System.Globalization;
using System.IO;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Native;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// After a successful copy, the cloned BCD store is removed (stale
/// identifiers referenced source partitions). On UEFI a temporary letter is assigned to the cloned
/// ESP, bcdboot /s is run with /f UEFI, and the ESP letter is removed again; on BIOS the cloned
/// system volume is marked active, bootsect updates the boot code and bcdboot /s is run on that
/// volume with /f BIOS.
/// </summary>
public sealed class BootFinalizer : IBootFinalizer
{
    /// <summary>
    /// Per-process timeout for each bcdboot and bootsect run made through RunToolAsync; diskpart
    /// scripts go through ScriptExecution and are not given this value.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Called once per external command, so every tool run gets its own runner, which is disposed
    /// as soon as that run finishes.
    /// </summary>
    private readonly Func<ProcessRunner> _runnerFactory;

    /// <summary>Initializes a finalizer over the real process runner.</summary>
    public BootFinalizer() : this(() => new ProcessRunner("migration-boot"))
    {
    }

    /// <summary>Initializes a finalizer with an injectable process-runner factory (unit-tested).</summary>
    public BootFinalizer(Func<ProcessRunner> runnerFactory)
    {
        _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));
    }

    /// <inheritdoc />
    public async Task<BootFinalizeResult> FinalizeAsync(
        BootFinalizeRequest request,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var steps = new List<string>();
        var warnings = new List<string>();
        var firmware = ResolveFirmware(request);
        // The letter is upper-cased so every path and script is built the same way; for a request
        // letter 'e', driveRoot is "E:" and systemRoot is "E:\Windows", the Windows directory that
        // bcdboot copies boot files from.
        var systemLetter = char.ToUpperInvariant(request.SystemVolumeLetter);
        var driveRoot = systemLetter + ":";
        var systemRoot = driveRoot + "\\Windows";

        // Both stores are deleted before any tool runs so bcdboot builds a fresh store. A missing
        // file is skipped silently, and a failed delete only adds a warning, so finalization
        // continues either way.
        DeleteIfExists(driveRoot + "\\Boot\\BCD", steps, warnings);
        DeleteIfExists(driveRoot + "\\bootsect.bcd", steps, warnings);

        // Set only after diskpart reports success, so the finally block never tries to remove a
        // letter that this call did not assign.
        var espLetterAssigned = false;
        // The outer try/finally makes letter removal happen on every exit; early Failure returns
        // and exceptions from inside both pass through it.
        try
        {
            try
            {
                if (firmware == FIRMWARE_TYPE.FirmwareTypeUefi)
                {
                    // Both values are needed to address the ESP by disk and partition number and
                    // to give bcdboot a target path; without them the UEFI path fails before
                    // touching the disk.
                    if (request.EspLetter is null || request.EspPartitionNumber is null)
                    {
                        return Failure(firmware,
                            "UEFI boot requires an EFI System Partition with a temporary letter.", steps, warnings);
                    }

                    var letter = char.ToUpperInvariant(request.EspLetter.Value);
                    // The letter script addresses the ESP on the target disk by the target's disk
                    // number and the requested partition number.
                    var assign = await RunDiskpartAsync(
                        ScriptExecution.BuildLetterScript(
                            request.Target.Number, request.EspPartitionNumber.Value, letter, assign: true),
                        ct).ConfigureAwait(false);
                    if (assign.ExitCode != 0)
                    {
                        return Failure(firmware, "The EFI System Partition letter could not be assigned.",
                            steps, warnings);
                    }

                    espLetterAssigned = true;
                    steps.Add("Assigned letter " + letter + " to the cloned ESP.");

                    // The ESP copied from the source carries its own BCD store, which is deleted
                    // for the same reason as the system-volume stores before bcdboot writes a new
                    // one.
                    DeleteIfExists(letter + ":\\EFI\\Microsoft\\Boot\\BCD", steps, warnings);

                    // For ESP letter S and system letter E, the arguments are "E:\Windows" /s S:
                    // /f UEFI.
                    var bcd = await RunToolAsync(
                        "bcdboot", Quote(systemRoot) + " /s " + letter + ": /f UEFI", ct).ConfigureAwait(false);
                    if (bcd.ExitCode != 0)
                    {
                        return Failure(firmware, "bcdboot (UEFI) failed with exit code "
                            + bcd.ExitCode.ToString(CultureInfo.InvariantCulture) + ".", steps, warnings);
                    }

                    steps.Add("bcdboot created the UEFI boot files on the cloned ESP.");
                }
                else
                {
                    // The MBR code that bootsect writes boots the active partition, so the cloned
                    // system volume is marked active first.
                    var active = await RunDiskpartAsync(
                        "select volume " + systemLetter + "\r\nactive\r\nexit\r\n", ct).ConfigureAwait(false);
                    if (active.ExitCode != 0)
                    {
                        return Failure(firmware, "diskpart active failed with exit code "
                            + active.ExitCode.ToString(CultureInfo.InvariantCulture) + ".", steps, warnings);
                    }

                    steps.Add("Marked the cloned system volume active.");

                    // BIOS mode has no ESP, so bootsect targets the system volume root; the /mbr
                    // switch makes it update the master boot record as well as the volume's boot
                    // code.
                    var bootsect = await RunToolAsync(
                        "bootsect", "/nt60 " + driveRoot + " /mbr", ct).ConfigureAwait(false);
                    if (bootsect.ExitCode != 0)
                    {
                        return Failure(firmware, "bootsect /nt60 /mbr failed with exit code "
                            + bootsect.ExitCode.ToString(CultureInfo.InvariantCulture) + ".", steps, warnings);
                    }

                    steps.Add("bootsect updated the cloned volume's boot code and MBR.");

                    // Here bcdboot writes to the system volume itself, for example "E:\Windows" /s
                    // E: /f BIOS for system letter E.
                    var bcd = await RunToolAsync("bcdboot", Quote(systemRoot) + " /s " + driveRoot + " /f BIOS", ct)
                        .ConfigureAwait(false);
                    if (bcd.ExitCode != 0)
                    {
                        return Failure(firmware, "bcdboot (BIOS) failed with exit code "
                            + bcd.ExitCode.ToString(CultureInfo.InvariantCulture) + ".", steps, warnings);
                    }

                    steps.Add("bcdboot created the BIOS boot files on the cloned volume.");
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so cancellation still reaches the caller, after the finally
                // block below has dealt with the ESP letter.
                throw;
            }
        }
        finally
        {
            // Removal also requires the request to ask for it; when RemoveEspLetter is false, the
            // letter stays assigned after return.
            if (espLetterAssigned && request.RemoveEspLetter
                && request.EspLetter is { } removeLetter && request.EspPartitionNumber is { } removeEspNumber)
            {
                try
                {
                    // Cleanup must run even when cancellation arrived mid-finalization,
                    // so this intentionally does not observe the already-cancelled token.
                    await RunDiskpartAsync(
                        ScriptExecution.BuildLetterScript(
                            request.Target.Number, removeEspNumber, char.ToUpperInvariant(removeLetter), assign: false),
                        CancellationToken.None).ConfigureAwait(false);
                    steps.Add("Removed the temporary ESP letter.");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or InvalidOperationException)
                {
                    warnings.Add("The temporary ESP letter could not be removed: " + ex.Message);
                }
            }
        }

        // Reached only when every step for the chosen firmware succeeded; each Failure return
        // skips this report.
        progress?.Report(new MigrationProgress
        {
            Phase = MigrationPhase.Boot,
            Message = "Boot files finalized.",
            OverallPercent = 100
        });

        return new BootFinalizeResult
        {
            Success = true,
            Firmware = firmware,
            Steps = steps,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Picks the firmware in priority order: an explicit UEFI or BIOS value in the request, then
    /// the host firmware reported by NativeMethods, and last a choice based on whether an ESP
    /// partition number was supplied. Any other request value falls through to detection.
    /// </summary>
    private static FIRMWARE_TYPE ResolveFirmware(BootFinalizeRequest request)
    {
        if (request.Firmware is FIRMWARE_TYPE.FirmwareTypeUefi or FIRMWARE_TYPE.FirmwareTypeBios)
        {
            return request.Firmware;
        }

        if (NativeMethods.TryGetFirmwareType(out var detected)
            && detected is FIRMWARE_TYPE.FirmwareTypeUefi or FIRMWARE_TYPE.FirmwareTypeBios)
        {
            return detected;
        }

        return request.EspPartitionNumber is not null
            ? FIRMWARE_TYPE.FirmwareTypeUefi
            : FIRMWARE_TYPE.FirmwareTypeBios;
    }

    /// <summary>
    /// Records a step only when a file was actually deleted; IO, access and unsupported-path errors
    /// become warnings instead of stopping finalization.
    /// </summary>
    private static void DeleteIfExists(string path, List<string> steps, List<string> warnings)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                steps.Add("Deleted the cloned BCD store " + path + ".");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            warnings.Add("The cloned BCD store " + path + " could not be deleted: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds an unsuccessful result that still carries the steps and warnings gathered so far, so
    /// the caller can see how far finalization got.
    /// </summary>
    private static BootFinalizeResult Failure(FIRMWARE_TYPE firmware, string error,
        List<string> steps, List<string> warnings)
        => new()
        {
            Success = false,
            Firmware = firmware,
            Error = error,
            Steps = steps,
            Warnings = warnings
        };

    /// <summary>
    /// Runs one external tool with CommandTimeout under the caller's token and disposes the runner
    /// once the process result is back.
    /// </summary>
    private async Task<ProcessResult> RunToolAsync(string fileName, string arguments, CancellationToken ct)
    {
        using var runner = _runnerFactory();
        return await runner.RunAsync(fileName, arguments, CommandTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the script run to ScriptExecution, using a runner that exists only for this call.
    /// </summary>
    private async Task<ProcessResult> RunDiskpartAsync(string script, CancellationToken ct)
    {
        using var runner = _runnerFactory();
        return await ScriptExecution.RunDiskpartAsync(runner, script, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the value in double quotes so a Windows path containing spaces reaches the tool as a
    /// single argument.
    /// </summary>
    private static string Quote(string value) => "\"" + value + "\"";
}
