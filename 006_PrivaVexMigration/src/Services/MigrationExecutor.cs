using System.Globalization;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Native;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Orchestrates the disk clone SOURCE → TARGET. It owns no Win32 or volume logic: the
/// layout script, shadow copies, raw copy, verification and boot finalisation are owned by
/// the injected services. Each step is logged as a <see cref="MigrationStepLog"/>, and a
/// failed step ends the run with a failed result.
/// </summary>
public sealed class MigrationExecutor
{
    private readonly IPreflightValidator _preflight;
    private readonly IShadowCopyService _shadows;
    private readonly IRawVolumeCopier _copier;
    private readonly IBootFinalizer _boot;
    private readonly ICopyVerifier _verifier;
    private readonly IDiskpartRunner _diskpart;

    /// <summary>Creates an executor wired to the real Win32 and diskpart services.</summary>
    public MigrationExecutor()
        : this(new PreflightValidator(), new ShadowCopyService(), new RawVolumeCopier(),
            new BootFinalizer(), new CopyVerifier(), () => new ProcessRunner("migration"))
    {
    }

    /// <summary>
    /// Creates an executor with concrete service implementations but a swappable diskpart
    /// runner (tests pass a subclass of <see cref="ProcessRunner"/>).
    /// </summary>
    /// <param name="preflight">Preflight validator.</param>
    /// <param name="shadows">Shadow copy service.</param>
    /// <param name="copier">Raw volume copier.</param>
    /// <param name="boot">Boot finaliser.</param>
    /// <param name="verifier">Verifier.</param>
    /// <param name="runnerFactory">Factory for a fresh <see cref="ProcessRunner"/> per
    /// diskpart invocation.</param>
    public MigrationExecutor(
        PreflightValidator preflight,
        ShadowCopyService shadows,
        RawVolumeCopier copier,
        BootFinalizer boot,
        CopyVerifier verifier,
        Func<ProcessRunner> runnerFactory)
        : this(preflight, shadows, copier, boot, verifier, new ProcessDiskpartRunner(runnerFactory))
    {
    }

    /// <summary>
    /// Creates an executor with injected interface implementations (tests fake any seam) and
    /// the default process-based diskpart runner.
    /// </summary>
    /// <param name="preflight">Preflight validator.</param>
    /// <param name="shadows">Shadow copy service.</param>
    /// <param name="copier">Raw volume copier.</param>
    /// <param name="boot">Boot finaliser.</param>
    /// <param name="verifier">Verifier.</param>
    /// <param name="runnerFactory">Factory for a fresh <see cref="ProcessRunner"/> per
    /// diskpart invocation.</param>
    public MigrationExecutor(
        IPreflightValidator preflight,
        IShadowCopyService shadows,
        IRawVolumeCopier copier,
        IBootFinalizer boot,
        ICopyVerifier verifier,
        Func<ProcessRunner> runnerFactory)
        : this(preflight, shadows, copier, boot, verifier, new ProcessDiskpartRunner(runnerFactory))
    {
    }

    /// <summary>
    /// This is the constructor the others chain to. Every service is required, and a null throws
    /// ArgumentNullException naming the parameter.
    /// </summary>
    public MigrationExecutor(
        IPreflightValidator preflight,
        IShadowCopyService shadows,
        IRawVolumeCopier copier,
        IBootFinalizer boot,
        ICopyVerifier verifier,
        IDiskpartRunner diskpartRunner)
    {
        _preflight = preflight ?? throw new ArgumentNullException(nameof(preflight));
        _shadows = shadows ?? throw new ArgumentNullException(nameof(shadows));
        _copier = copier ?? throw new ArgumentNullException(nameof(copier));
        _boot = boot ?? throw new ArgumentNullException(nameof(boot));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _diskpart = diskpartRunner ?? throw new ArgumentNullException(nameof(diskpartRunner));
    }

    /// <summary>Runs the full migration. Never throws for ordinary failures (see
    /// <see cref="MigrationExecutionResult.Status"/>); always removes any temporarily
    /// assigned drive letters and created shadow copies, even on failure or cancellation.</summary>
    /// <param name="options">The consented target, plan and options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The outcome, never null.</returns>
    public async Task<MigrationExecutionResult> ExecuteAsync(
        MigrationExecutionOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // A null options throws here, before the try, so it escapes and no cleanup runs; nothing
        // has been created at that point.
        ArgumentNullException.ThrowIfNull(options);

        List<MigrationStepLog> steps = new();
        List<string> warnings = new();
        List<AssignedLetter> assignedLetters = new();
        List<ShadowCopyInfo> createdShadows = new();
        ShadowCopySet shadowSet = new();

        using OperationLog log = new("migration");

        // Every step goes both to the run log file and to the result's step list.
        void Step(MigrationPhase phase, string message, bool success = true)
        {
            log.Write($"{phase}: {message}");
            steps.Add(new MigrationStepLog(phase, success, message));
        }

        void OnCopyProgress(RawCopyProgress p) => progress?.Report(MapCopyProgress(p));

        try
        {
            // Option errors are reported before any disk is touched, under the Idle phase.
            string? optionsError = options.Validate();
            if (optionsError is not null)
            {
                Step(MigrationPhase.Idle, optionsError, success: false);
                return Build(MigrationRunStatus.Failed, optionsError, steps, warnings, log.FilePath);
            }

            // --- Preflight ---
            Report(progress, MigrationPhase.Preflight, "Running preflight checks.", 1);
            PreflightResult preflight = await _preflight.ValidateAsync(
                options.Source, options.Target, ct).ConfigureAwait(false);
            // Warnings are kept even when preflight refuses, so they appear in the failed result.
            warnings.AddRange(preflight.Warnings);

            if (!preflight.CanProceed)
            {
                string reason = preflight.RefusalReason ?? "The target disk is not ready for migration.";
                Step(MigrationPhase.Preflight, reason, success: false);
                return Build(MigrationRunStatus.Failed, reason, steps, warnings, log.FilePath);
            }
            Step(MigrationPhase.Preflight, "Preflight passed.");

            // --- Create the target partition table with diskpart's layout script ---
            Report(progress, MigrationPhase.Layout, "Recreating the target partition table.", 2);
            string layoutScript = DiskpartScriptBuilder.BuildLayoutScript(options.Plan);
            ProcessResult layout = await RunDiskpartAsync(layoutScript, ct).ConfigureAwait(false);
            // A layout failure returns before any shadow copy or letter exists, so cleanup has
            // nothing to undo.
            if (layout.ExitCode != 0)
            {
                string reason =
                    $"The target partition table could not be created (diskpart exit code " +
                    $"{layout.ExitCode.ToString(CultureInfo.InvariantCulture)}).";
                Step(MigrationPhase.Layout, reason, success: false);
                return Build(MigrationRunStatus.Failed, reason, steps, warnings, log.FilePath);
            }
            Step(MigrationPhase.Layout, "Target partition table created (layout script, no format).");

            // --- Shadow copies of the SOURCE volumes ---
            Report(progress, MigrationPhase.Shadow, "Creating volume shadow copies.", 5);
            // createdShadows is passed in rather than taken from the returned set. If CreateAsync
            // throws, shadowSet stays empty, but cleanup still deletes whatever the service
            // recorded in that list.
            shadowSet = await _shadows.CreateAsync(options.Source, createdShadows, ct)
                .ConfigureAwait(false);
            warnings.AddRange(shadowSet.Warnings);

            // When creation aborts, any shadows already recorded in createdShadows are still
            // deleted by cleanup.
            if (shadowSet.Aborted)
            {
                string reason = shadowSet.AbortReason ??
                    "A required volume shadow copy could not be created.";
                Step(MigrationPhase.Shadow, reason, success: false);
                return Build(MigrationRunStatus.Failed, reason, steps, warnings, log.FilePath);
            }
            Step(MigrationPhase.Shadow,
                 $"{shadowSet.Created.Count().ToString(CultureInfo.InvariantCulture)} shadow copy(ies) created.");

            // --- Raw copy ---
            Report(progress, MigrationPhase.Copy,
                   options.CopyMode == MigrationCopyMode.SectorBySector
                       ? "Copying partitions (sector by sector)."
                       : "Copying partitions (used space only).", 10);
            IReadOnlyList<CopySegment> segments = BuildSegments(options, shadowSet);
            RawCopyResult copy = await _copier.CopyAsync(
                new RawCopyRequest
                {
                    Plan = options.Plan,
                    TargetDevicePath = options.Target.DevicePath,
                    Segments = segments,
                    CopyMode = options.CopyMode,
                },
                progress is null ? null : new Progress<RawCopyProgress>(OnCopyProgress),
                ct).ConfigureAwait(false);
            warnings.AddRange(copy.Warnings);
            Step(MigrationPhase.Copy, options.CopyMode == MigrationCopyMode.SectorBySector
                ? $"Copied {DiskLayout.FormatBytes(copy.BytesCopied)}."
                : $"Copied {DiskLayout.FormatBytes(copy.BytesCopied)} of used data" +
                  (copy.FullExtentFallbackPartitionCount > 0
                      ? $" ({copy.FullExtentFallbackPartitionCount.ToString(CultureInfo.InvariantCulture)} " +
                        "partition(s) without a readable bitmap were copied full-extent)"
                      : string.Empty) + ".");

            // --- Mount the cloned Windows volume on a temporary letter, then extend it
            //     into the leftover space when the plan grows Windows. ---
            Report(progress, MigrationPhase.Extend, "Mounting the cloned Windows volume.", 90);
            // One letter serves the extend, verification and boot steps, and it is the only letter
            // tracked for removal.
            char systemTempLetter = ResolveTemporaryLetter(options.TemporaryLetter);
            // This throw, like a throw from ResolveTemporaryLetter, is caught by the general catch
            // below. The run then ends Failed with the generic message, and the exception text
            // goes into the step log.
            PlannedPartition growTarget = options.Plan.GrowPartition
                ?? throw new InvalidOperationException("The plan has no grow partition.");
            string assignScript = DiskpartScriptBuilder.BuildAssignLetterScript(options.Plan, systemTempLetter);
            ProcessResult assignResult = await RunDiskpartAsync(assignScript, ct).ConfigureAwait(false);
            if (assignResult.ExitCode != 0)
            {
                string assignFailure =
                    $"The cloned Windows volume could not be mounted on {systemTempLetter}:.";
                Step(MigrationPhase.Extend, assignFailure, success: false);
                // The letter is not tracked when the assignment fails, so cleanup never tries to
                // remove a letter this run did not assign.
                return Build(MigrationRunStatus.Failed, assignFailure, steps, warnings, log.FilePath);
            }

            // From here on the letter is assigned in the cloned table; cleanup must
            // remove it even if the extend step fails or the run is cancelled.
            assignedLetters.Add(new AssignedLetter(
                options.Target.Number, growTarget.PartitionNumber, systemTempLetter));
            Step(MigrationPhase.Extend, $"Mounted the cloned Windows volume on {systemTempLetter}:.");

            string? extendFailure = await ExtendAsync(options.Plan, systemTempLetter, ct)
                .ConfigureAwait(false);
            if (extendFailure is not null)
            {
                // A failed extend is a hard stop.
                Step(MigrationPhase.Extend, extendFailure, success: false);
                return Build(MigrationRunStatus.Failed, extendFailure, steps, warnings, log.FilePath);
            }
            Step(MigrationPhase.Extend,
                 options.Plan.WillGrowWindows
                     ? "Grew the cloned Windows volume into the leftover space."
                     : "Match-source layout: the leftover space is left unallocated.");

            // --- Verify ---
            Report(progress, MigrationPhase.Verify, "Verifying the copy.", 94);
            CopyVerificationResult verification = await _verifier.VerifyAsync(
                options.Plan, segments, options.Target.DevicePath, options.Clone.VerifyMode,
                systemTempLetter, options.Clone.RunChkdsk, progress, ct).ConfigureAwait(false);
            warnings.AddRange(verification.Warnings);
            // A failed verification is logged but does not stop the run. Boot finalisation still
            // runs, so both outcomes appear in the step log.
            if (verification.Success)
            {
                Step(MigrationPhase.Verify, $"Verification passed ({verification.Mode}).");
            }
            else
            {
                Step(MigrationPhase.Verify, "The copied data did not verify.", success: false);
            }

            // --- Boot finalisation ---
            Report(progress, MigrationPhase.Boot, "Finalizing boot files.", 97);
            // Only the first ESP in the plan is used. With none, both EspPartitionNumber and
            // EspLetter stay null.
            PlannedPartition? esp = options.Plan.Partitions.FirstOrDefault(
                p => p.Kind == PartitionKind.Esp);
            BootFinalizeRequest bootRequest = new()
            {
                Target = options.Target,
                Plan = options.Plan,
                SystemVolumeLetter = systemTempLetter,
                EspPartitionNumber = esp?.PartitionNumber,
                EspLetter = esp is null
                    ? null
                    : ResolveTemporaryLetter(null, systemTempLetter),
                Firmware = FIRMWARE_TYPE.FirmwareTypeUnknown,
            };
            BootFinalizeResult boot = await _boot.FinalizeAsync(bootRequest, progress, ct)
                .ConfigureAwait(false);
            warnings.AddRange(boot.Warnings);
            if (boot.Success)
            {
                Step(MigrationPhase.Boot, $"Boot files created for {boot.Firmware}.");
            }
            else
            {
                Step(MigrationPhase.Boot, boot.Error ?? "Boot finalisation failed.", success: false);
            }

            // Verification is checked before boot. When both fail, the failure reason names the
            // verification.
            if (!verification.Success)
            {
                return Build(MigrationRunStatus.Failed,
                             "The copied data did not verify.", steps, warnings, log.FilePath);
            }
            if (!boot.Success)
            {
                string reason = boot.Error ?? "Boot finalisation failed.";
                return Build(MigrationRunStatus.Failed, reason, steps, warnings, log.FilePath);
            }

            // 100 percent is reported only on success; failed runs stop at their last phase
            // percent.
            Report(progress, MigrationPhase.Done, "Migration complete.", 100);
            return Build(MigrationRunStatus.Succeeded, null, steps, warnings, log.FilePath);
        }
        catch (OperationCanceledException)
        {
            // This also catches TaskCanceledException, since it derives from
            // OperationCanceledException.
            Step(MigrationPhase.Cleanup, "Migration cancelled by the caller.", success: false);
            return Build(MigrationRunStatus.Cancelled,
                         "The migration was cancelled.", steps, warnings, log.FilePath);
        }
        catch (Exception ex)
        {
            // Safety net: an unforeseen error must never escape ExecuteAsync.
            Step(MigrationPhase.Cleanup, ex.Message, success: false);
            // The caller sees a generic reason; the exception message is only in the step log and
            // run log.
            return Build(MigrationRunStatus.Failed,
                         "The migration failed unexpectedly. See the run log for details.",
                         steps, warnings, log.FilePath);
        }
        finally
        {
            // Cleanup runs on every exit path, including the early returns, cancellation and
            // unexpected errors. It reads only assignedLetters and createdShadows, so anything
            // added to those lists before the exit gets undone.
            await CleanupAsync(options, assignedLetters, createdShadows, log, warnings)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the copy segment list: one entry per planned partition (extended containers
    /// skipped), in plan order, reading from the matching SOURCE shadow copy when one was
    /// created, otherwise from the SOURCE disk itself with origin 0.
    /// </summary>
    /// <param name="options">The consented run options.</param>
    /// <param name="shadows">The created shadow copy set.</param>
    /// <returns>The ordered segment list.</returns>
    private static IReadOnlyList<CopySegment> BuildSegments(
        MigrationExecutionOptions options, ShadowCopySet shadows)
    {
        DiskLayout source = options.Source;
        List<CopySegment> segments = new(options.Plan.Partitions.Count);

        // Segments follow the plan's Order values, not the list position. The capacity also counts
        // the extended containers that are skipped below.
        foreach (PlannedPartition planned in options.Plan.Partitions.OrderBy(p => p.Order))
        {
            if (planned.IsExtendedContainer)
            {
                continue;
            }

            // A SourceIndex outside the source partition list, such as -1, means there is no
            // source partition. The segment is then read from the source disk with origin 0 and
            // has no volume path.
            SourcePartition? sourcePartition = planned.SourceIndex >= 0 && planned.SourceIndex < source.Partitions.Count
                ? source.Partitions[planned.SourceIndex]
                : null;

            // Match the shadow copy of the source volume on this partition if it exists;
            // otherwise read the partition from the source disk device.
            VolumeInfo? volume = sourcePartition is null
                ? null
                : source.Volumes.FirstOrDefault(v => v.PartitionIndex == sourcePartition.PartitionNumber);

            ShadowCopyInfo? shadow = volume is null
                ? null
                : shadows.Shadows.FirstOrDefault(
                    s => s.IsCreated && string.Equals(s.VolumePath, volume.Letter, StringComparison.OrdinalIgnoreCase));

            // The shadow's device path is preferred, then the volume's own path. This is null when
            // neither exists or the path is blank.
            string? copyDevicePath = shadow?.DevicePath ?? (string.IsNullOrWhiteSpace(volume?.Path)
                ? null
                : volume.Path);

            // The origin depends on where the segment reads from. It is the partition's
            // SourceOffsetBytes when reading the shadow device, and 0 when reading the whole
            // source disk device.
            segments.Add(shadow is not null
                ? new CopySegment
                {
                    Partition = planned,
                    SourceDevicePath = shadow.DevicePath,
                    SourceOriginOffset = planned.SourceOffsetBytes,
                    IsShadow = true,
                    VolumeDevicePath = copyDevicePath,
                }
                : new CopySegment
                {
                    Partition = planned,
                    SourceDevicePath = source.DevicePath,
                    SourceOriginOffset = 0L,
                    IsShadow = false,
                    VolumeDevicePath = copyDevicePath,
                });
        }

        return segments;
    }

    /// <summary>
    /// Extends the cloned Windows volume mounted on <paramref name="letter"/> into the
    /// leftover space when the plan grows Windows: <c>extend</c> first, then the
    /// <see cref="DiskpartScriptBuilder.BuildExtendFileSystemScript"/> fallback when
    /// <c>extend</c> returns non-zero.
    /// </summary>
    /// <remarks>
    /// Returns null when there is nothing to extend or when either attempt succeeds.
    /// Returns a failure reason only when both attempts fail; the caller treats that as a
    /// hard stop.
    /// </remarks>
    private async Task<string?> ExtendAsync(MigrationPlan plan, char letter, CancellationToken ct)
    {
        // When the plan does not grow Windows, no diskpart script runs and null means success.
        if (!plan.WillGrowWindows)
        {
            // Match-source layout: no leftover space, nothing to extend.
            return null;
        }

        // The selector is the uppercased letter as text, e.g. 't' → "T".
        string selector = char.ToUpperInvariant(letter).ToString();
        ProcessResult extend = await RunDiskpartAsync(
            DiskpartScriptBuilder.BuildExtendScript(plan, selector), ct).ConfigureAwait(false);
        if (extend.ExitCode == 0)
        {
            return null;
        }

        // Retry with the filesystem-only extend.
        ProcessResult extendFilesystem = await RunDiskpartAsync(
            DiskpartScriptBuilder.BuildExtendFileSystemScript(plan, selector), ct).ConfigureAwait(false);
        if (extendFilesystem.ExitCode == 0)
        {
            return null;
        }

        // Both exit codes are kept so the log shows how each attempt failed.
        return "The cloned Windows volume could not be grown: 'extend' failed " +
               $"(exit code {extend.ExitCode.ToString(CultureInfo.InvariantCulture)}) and the " +
               "'extend filesystem' fallback also failed " +
               $"(exit code {extendFilesystem.ExitCode.ToString(CultureInfo.InvariantCulture)}).";
    }

    /// <summary>
    /// Removes any temporarily assigned drive letters and deletes the created shadow copies,
    /// best effort: each failure is recorded as a warning so one failed removal never
    /// prevents the rest.
    /// </summary>
    private async Task CleanupAsync(
        MigrationExecutionOptions options,
        List<AssignedLetter> letters,
        List<ShadowCopyInfo> createdShadows,
        OperationLog log,
        List<string> warnings)
    {
        foreach (AssignedLetter assigned in letters)
        {
            try
            {
                string script = ScriptExecution.BuildLetterScript(
                    diskNumber: assigned.DiskNumber,
                    partitionNumber: assigned.PartitionNumber,
                    letter: assigned.Letter,
                    assign: false);
                // CancellationToken.None is passed because cleanup often runs after the caller's
                // token is cancelled. Passing ct would abandon the letter removal immediately.
                ProcessResult result = await _diskpart.RunScriptAsync(script, CancellationToken.None)
                    .ConfigureAwait(false);
                if (result.ExitCode != 0)
                {
                    warnings.Add($"The temporary letter {char.ToUpperInvariant(assigned.Letter)}: could not be removed.");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                warnings.Add($"The temporary letter {char.ToUpperInvariant(assigned.Letter)}: could not be removed: {ex.Message}");
            }
        }

        try
        {
            // This uses CancellationToken.None for the same reason. The set is rebuilt from the
            // tracked list, so deletion does not depend on the set CreateAsync returned.
            IReadOnlyList<string> deleteWarnings = await _shadows.DeleteAllAsync(
                new ShadowCopySet { Shadows = createdShadows }, CancellationToken.None).ConfigureAwait(false);
            warnings.AddRange(deleteWarnings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            warnings.Add($"The created shadow copies could not be deleted: {ex.Message}");
        }

        log.Write($"{MigrationPhase.Cleanup}: cleanup complete for disk " +
                  $"{options.Target.Number.ToString(CultureInfo.InvariantCulture)}.");
    }

    /// <summary>Launches a diskpart script through the injected runner.</summary>
    /// <param name="script">The script text.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The result; the caller decides what a non-zero exit code means.</returns>
    private Task<ProcessResult> RunDiskpartAsync(string script, CancellationToken ct) =>
        _diskpart.RunScriptAsync(script, ct);

    /// <summary>Picks a free drive letter, preferring <paramref name="preferred"/>, then
    /// T–Z, then D–S.</summary>
    /// <param name="preferred">User-preferred letter (tried first), or null.</param>
    /// <param name="reserved">Additional letters to avoid.</param>
    /// <returns>An unused letter.</returns>
    private static char ResolveTemporaryLetter(char? preferred, params char[] reserved)
    {
        // Reserved letters are seeded first, so they count as in use even if no drive holds them
        // yet.
        HashSet<char> inUse = new(reserved);
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.Name.Length > 0)
                {
                    // Drive names look like "C:\", so the first character is the letter,
                    // uppercased to match the candidate letters.
                    inUse.Add(char.ToUpperInvariant(drive.Name[0]));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // DriveInfo.GetDrives can throw on a volume that is mid-transition; the search
            // simply continues with the letters gathered so far.
        }

        if (preferred is { } requested)
        {
            char normalized = char.ToUpperInvariant(requested);
            // The preferred letter is used only if it is free and between D and Z. A, B and C are
            // never handed out. For example, 'w' becomes 'W' when W is free.
            if (normalized >= 'D' && normalized <= 'Z' && !inUse.Contains(normalized))
            {
                return normalized;
            }
        }

        // T–Z is searched before D–S. For example, if T and U are in use, V is returned.
        for (char candidate = 'T'; candidate <= 'Z'; candidate++)
        {
            if (!inUse.Contains(candidate))
            {
                return candidate;
            }
        }
        for (char candidate = 'D'; candidate <= 'S'; candidate++)
        {
            if (!inUse.Contains(candidate))
            {
                return candidate;
            }
        }
        // This is reached only when every letter D–Z is in use or reserved.
        throw new InvalidOperationException("No free drive letter is available to mount the cloned volume.");
    }

    /// <summary>Maps a <see cref="RawCopyProgress"/> update to a migration-wide one
    /// (overall percent is scaled into the 10–90 band this run assigns to copying).</summary>
    private static MigrationProgress MapCopyProgress(RawCopyProgress progress) =>
        new()
        {
            Phase = MigrationPhase.Copy,
            Message = $"{(progress.IsUsedSpace ? "Copying used space of partition " : "Copying partition ")}" +
                      $"{progress.PartitionOrder.ToString(CultureInfo.InvariantCulture)} of " +
                      $"{progress.PartitionCount.ToString(CultureInfo.InvariantCulture)}.",
            OverallPercent = 10.0 + progress.OverallPercent * 0.8,
            CurrentPartPercent = progress.CurrentPartPercent,
            PartitionOrder = progress.PartitionOrder,
            PartitionCount = progress.PartitionCount,
            BytesCopied = progress.BytesCopied,
            TotalBytes = progress.TotalBytes,
            MegabytesPerSecond = progress.MegabytesPerSecond,
            Remaining = progress.Remaining,
            IsUsedSpace = progress.IsUsedSpace,
        };

    private static void Report(
        IProgress<MigrationProgress>? progress,
        MigrationPhase phase,
        string message,
        double percent)
    {
        // Only phase, message and overall percent are set; the copy-specific fields stay at their
        // defaults.
        progress?.Report(new MigrationProgress
        {
            Phase = phase,
            Message = message,
            OverallPercent = percent,
        });
    }

    private static MigrationExecutionResult Build(
        MigrationRunStatus status,
        string? failure,
        List<MigrationStepLog> steps,
        List<string> warnings,
        string logPath)
    {
        // Any status other than Succeeded, including Cancelled, marks the target as partial.
        return new MigrationExecutionResult
        {
            Status = status,
            FailureReason = failure,
            TargetState = status == MigrationRunStatus.Succeeded
                ? "complete"
                : "partial — re-run re-cleans",
            Steps = steps.ToArray(),
            Warnings = warnings.ToArray(),
            LogPath = logPath,
        };
    }

    /// <summary>One drive letter this run has assigned to a cloned partition, tracked so
    /// cleanup can remove it on any exit path.</summary>
    /// <param name="DiskNumber">Number of the cloned disk the partition belongs to.</param>
    /// <param name="PartitionNumber">1-based partition number on that disk.</param>
    /// <param name="Letter">The assigned drive letter.</param>
    private readonly record struct AssignedLetter(int DiskNumber, int PartitionNumber, char Letter);
}
