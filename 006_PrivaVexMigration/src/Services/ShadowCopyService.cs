using System.Globalization;
using System.Runtime.InteropServices;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Migration.Models;

namespace PrivaVex.Migration.Services;

/// <summary>
/// <see cref="IShadowCopyService"/> implementation backed by the native VSS command line
/// (<c>vssadmin</c> plus the <c>Win32_ShadowCopy</c> WMI class).
/// </summary>
/// <remarks>
/// <para>
/// Only the mounted source volumes (the ones with a drive letter) are shadowed. A failure to
/// shadow the running Windows volume aborts the migration; every other source volume falls
/// back to a live raw copy. <see cref="DeleteAllAsync"/> removes each created shadow copy
/// (best effort; failures are returned as warnings, never thrown).
/// </para>
/// <para>
/// The native commands are run through the shared <see cref="PrivaVex.Core.Diagnostics.ProcessRunner"/>;
/// the output parsing helpers are public and free of side effects.
/// </para>
/// </remarks>
public sealed class ShadowCopyService : IShadowCopyService
{
    /// <summary>
    /// Timeout for each <c>vssadmin</c> run; it only guards against a hang.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The tool name is passed to the runner unqualified; every create and delete command goes
    /// through this constant.
    /// </summary>
    private const string VssAdmin = "vssadmin";

    /// <summary>
    /// Each command gets a new runner from this factory, and that runner is disposed as soon as the
    /// command returns.
    /// </summary>
    private readonly Func<ProcessRunner> _runnerFactory;

    /// <summary>Initializes a new instance of the <see cref="ShadowCopyService"/> class.</summary>
    public ShadowCopyService()
        : this(() => new ProcessRunner("migration-shadow")) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ShadowCopyService"/> class with an
    /// explicit runner factory, so callers can inject a custom process-runner construction.
    /// </summary>
    /// <param name="runnerFactory">Factory producing a fresh <see cref="ProcessRunner"/>.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="runnerFactory"/> is <see langword="null"/>.</exception>
    public ShadowCopyService(Func<ProcessRunner> runnerFactory) =>
        _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException">Thrown if <paramref name="ct"/> is cancelled.</exception>
    public Task<ShadowCopySet> CreateAsync(DiskLayout source, CancellationToken ct = default) =>
        CreateAsync(source, new List<ShadowCopyInfo>(), ct);

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> or <paramref name="createdShadows"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException">Thrown if <paramref name="ct"/> is cancelled.</exception>
    public async Task<ShadowCopySet> CreateAsync(
        DiskLayout source,
        List<ShadowCopyInfo> createdShadows,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(createdShadows);

        // The caller's list is appended to in place, not copied. If cancellation or an exception
        // cuts the loop short, the caller still holds every shadow created so far and can delete
        // them.
        var shadows = createdShadows;
        var warnings = new List<string>();

        // Shadow each mounted source volume, ordered by drive letter, for determinism.
        List<VolumeInfo> mounted =
            [.. source.Volumes.Where(v => v.HasLetter).OrderBy(v => v.Letter, StringComparer.OrdinalIgnoreCase)];
        // An empty set means no shadows, a warning, and no abort. Callers must not read this as a
        // failure.
        if (mounted.Count == 0)
        {
            // No drive letter at all: nothing to shadow (per-partition live copy applies).
            warnings.Add("No mounted source volume was found; every partition will be copied live.");
            return new ShadowCopySet { Warnings = warnings };
        }

        // Volumes are shadowed one by one in drive-letter order. The first system-volume failure
        // stops the loop, so volumes after it are never tried.
        foreach (VolumeInfo volume in mounted)
        {
            // Whether a failure aborts or only warns depends on this flag, so only volumes
            // containing Windows can abort the migration.
            ShadowOutcome outcome = await CreateOneAsync(volume, isSystem: volume.ContainsWindows, ct).ConfigureAwait(false);
            if (outcome.Info is not null)
            {
                shadows.Add(outcome.Info);
            }
            if (outcome.Warning is not null)
            {
                warnings.Add(outcome.Warning);
            }
            if (outcome.AbortReason is not null)
            {
                // An aborted set still carries the shadows created before the failure, because
                // DeleteAllAsync needs them for cleanup.
                return new ShadowCopySet { Shadows = shadows, Warnings = warnings, Aborted = true, AbortReason = outcome.AbortReason };
            }
        }

        // Report a Windows volume that ended up without a created shadow copy.
        VolumeInfo? windowsVolume = source.Volumes.FirstOrDefault(v => v.ContainsWindows);
        // This search covers all source volumes, not just the mounted ones. A Windows volume
        // without a drive letter was never tried, and it gets this warning here.
        if (windowsVolume is not null && !shadows.Any(s => s.IsSystemVolume && s.IsCreated))
        {
            warnings.Add(
                $"The running Windows volume ({windowsVolume.Letter}) was not shadowed; it will be copied live.");
        }

        return new ShadowCopySet { Shadows = shadows, Warnings = warnings };
    }

    /// <inheritdoc/>
    async Task<ShadowCopySet> IShadowCopyService.CreateAsync(
        DiskLayout source,
        IList<ShadowCopyInfo> createdSink,
        CancellationToken ct)
    {
        if (createdSink is List<ShadowCopyInfo> list)
        {
            return await CreateAsync(source, list, ct).ConfigureAwait(false);
        }

        // Shadows created into the copy are handed back to the caller's sink, even when the run
        // is cancelled or throws.
        List<ShadowCopyInfo> copy = CopySink(createdSink);
        int before = copy.Count;
        try
        {
            return await CreateAsync(source, copy, ct).ConfigureAwait(false);
        }
        finally
        {
            for (int i = before; i < copy.Count; i++)
            {
                createdSink?.Add(copy[i]);
            }
        }
    }

    /// <summary>
    /// Copies an <see cref="IList{T}"/> to a new <see cref="List{T}"/> when the caller-supplied
    /// sink is not already a <see cref="List{T}"/>; a <see langword="null"/> sink yields an empty list.
    /// </summary>
    private static List<ShadowCopyInfo> CopySink(IList<ShadowCopyInfo>? createdSink) =>
        createdSink is null ? [] : [.. createdSink];

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="set"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException">Thrown if <paramref name="ct"/> is cancelled.</exception>
    public async Task<IReadOnlyList<string>> DeleteAllAsync(ShadowCopySet set, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(set);
        var warnings = new List<string>();

        // Each deletion has its own try block, so one failing shadow does not stop the rest.
        // Cancellation is not caught: it propagates and leaves the remaining shadows in place.
        foreach (ShadowCopyInfo shadow in set.Created)
        {
            try
            {
                using ProcessRunner runner = _runnerFactory();
                // /quiet suppresses vssadmin's confirmation prompt, which would otherwise wait for
                // input until the timeout.
                ProcessResult result = await runner.RunAsync(
                    VssAdmin,
                    $"delete shadows /shadow={Quote(shadow.ShadowId)} /quiet",
                    CommandTimeout,
                    ct).ConfigureAwait(false);
                // A non-zero exit code becomes a warning; this method never throws for a failed
                // delete.
                if (result.ExitCode != 0)
                {
                    warnings.Add(
                        $"Could not delete the shadow copy for {shadow.VolumePath} " +
                        $"(exit code {result.ExitCode.ToString(CultureInfo.InvariantCulture)}).");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                warnings.Add(
                    $"Could not delete the shadow copy for {shadow.VolumePath}: {ex.Message}");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Outcome of shadowing a single volume: either a usable <see cref="ShadowCopyInfo"/>,
    /// a non-fatal warning (live-copy fallback), or an abort reason (system-volume failure).
    /// </summary>
    private readonly record struct ShadowOutcome(ShadowCopyInfo? Info, string? Warning, string? AbortReason);

    // ------------------------------------------------------------------ single volume

    private async Task<ShadowOutcome> CreateOneAsync(VolumeInfo volume, bool isSystem, CancellationToken ct)
    {
        ProcessResult result;
        // Any failure to run vssadmin is routed through Failure, so the system-volume rule still
        // applies.
        try
        {
            using ProcessRunner runner = _runnerFactory();
            result = await runner.RunAsync(
                VssAdmin,
                $"create shadow /for={Quote(volume.Letter)}",
                CommandTimeout,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must propagate to the caller instead of turning into a per-volume
            // warning or abort.
            throw;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            return Failure(volume, isSystem, $"VSS shadow creation could not start for {volume.Letter}: {ex.Message}");
        }

        if (result.ExitCode != 0)
        {
            return Failure(volume, isSystem, $"VSS shadow creation failed for {volume.Letter}: {Summarize(result)}");
        }

        // A true result only means one of the two values was found. Either the ID or the device
        // path may still be null.
        if (!TryParseCreateOutput(result.StdOut, out string? shadowId, out string? devicePath))
        {
            return Failure(volume, isSystem, $"VSS shadow creation for {volume.Letter} produced no recognisable output.");
        }

        // Prefer WMI for the authoritative, already \\?\-prefixed device object; fall back
        // to parsing the vssadmin output when WMI is unavailable.
        string? resolved = shadowId is not null ? TryResolveDeviceObject(shadowId) : null;
        // The WMI path wins; the path parsed from vssadmin output is used only when WMI yields
        // nothing or no ID was parsed.
        string? resolvedPath = resolved ?? devicePath;
        if (string.IsNullOrEmpty(resolvedPath))
        {
            return Failure(volume, isSystem, $"The shadow device path for {volume.Letter} could not be resolved.");
        }

        // ShadowId can be null here when only the device path was parsed.
        var info = new ShadowCopyInfo
        {
            VolumePath = volume.Letter,
            ShadowId = shadowId,
            DevicePath = resolvedPath,
            IsSystemVolume = isSystem,
        };
        return new ShadowOutcome(info, null, null);
    }

    /// <summary>
    /// Exactly one of Warning and AbortReason is set, and Info is always null.
    /// </summary>
    private static ShadowOutcome Failure(VolumeInfo volume, bool isSystem, string message)
    {
        if (isSystem)
        {
            // Shadowing the running Windows volume is mandatory: a live copy of it
            // would not be consistent.
            return new ShadowOutcome(
                null,
                null,
                $"The running Windows volume ({volume.Letter}) could not be shadowed; the migration is aborted to avoid copying an inconsistent system volume. {message}");
        }

        return new ShadowOutcome(
            null,
            $"{message} Falling back to a live raw copy of this volume.",
            null);
    }

    // ------------------------------------------------------------------ parsing

    /// <summary>
    /// Parses the captured output of <c>vssadmin create shadow /for=X:</c>, picking up the
    /// <c>Shadow Copy ID:</c> line and the <c>Shadow Copy Volume</c> line.
    /// </summary>
    /// <param name="output">Captured standard output of <c>vssadmin</c>.</param>
    /// <param name="shadowId">Receives the GUID, or <see langword="null"/>.</param>
    /// <param name="devicePath">Receives the normalised device object path, or <see langword="null"/>.</param>
    /// <returns><see langword="true"/> if the shadow ID or the device path was found.</returns>
    public static bool TryParseCreateOutput(string? output, out string? shadowId, out string? devicePath)
    {
        shadowId = null;
        devicePath = null;
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        // CRLF is folded to LF before splitting. Trim below also removes a stray trailing CR.
        foreach (string raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            // Labels are matched anywhere in the line and ignoring case. If a label repeats, the
            // last occurrence wins.
            int idIndex = line.IndexOf("Shadow Copy ID:", StringComparison.OrdinalIgnoreCase);
            if (idIndex >= 0)
            {
                shadowId = line[(idIndex + "Shadow Copy ID:".Length)..].Trim().Trim(',', ';');
                // The line is skipped after the ID so it is not also tested for the volume label.
                continue;
            }

            int volumeIndex = line.IndexOf("Shadow Copy Volume", StringComparison.OrdinalIgnoreCase);
            if (volumeIndex >= 0)
            {
                // The value starts after the first colon that follows the label. For "Shadow Copy
                // Volume Name: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN" that is the device
                // path.
                int colon = line.IndexOf(':', volumeIndex);
                if (colon >= 0)
                {
                    devicePath = NormalizeDevicePath(line[(colon + 1)..].Trim());
                }
            }
        }

        return shadowId is not null || devicePath is not null;
    }

    /// <summary>
    /// Normalises a device object/volume path returned by VSS or WMI into the
    /// <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN</c> shape used for raw I/O.
    /// </summary>
    /// <param name="deviceObject">Path in any of the VSS/WMI forms.</param>
    /// <returns>The canonical <c>\\?\…</c> path, or <see langword="null"/> if unrecognised.</returns>
    public static string? NormalizeDevicePath(string? deviceObject)
    {
        if (string.IsNullOrWhiteSpace(deviceObject))
        {
            return null;
        }

        // The trailing backslash is removed first, so forms with and without it normalise to the
        // same string.
        string path = deviceObject.Trim().TrimEnd('\\');

        // Already in canonical \\?\ form.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }

        // NT device form \\.\GLOBALROOT\Device\… → \\?\GLOBALROOT\Device\…
        if (path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // path[4..] drops the four-character "\\.\" prefix and keeps the rest unchanged.
            return @"\\?\" + path[4..];
        }

        // Bare GLOBALROOT\Device\…
        if (path.StartsWith(@"GLOBALROOT\", StringComparison.OrdinalIgnoreCase))
        {
            return @"\\?\" + path;
        }

        // Logical device object prefix: Device\HarddiskVolumeShadowCopyN
        if (path.StartsWith(@"Device\", StringComparison.OrdinalIgnoreCase))
        {
            return @"\\?\GLOBALROOT\" + path;
        }

        // Any other shape, such as a drive letter, is unrecognised, and callers treat null as "no
        // path".
        return null;
    }

    // ------------------------------------------------------------------ WMI resolver

    /// <summary>
    /// Resolves the <c>DeviceObject</c> of a shadow copy via the <c>Win32_ShadowCopy</c>
    /// WMI class. Runs synchronously on the calling thread.
    /// </summary>
    /// <param name="shadowId">The <c>{GUID}</c> reported by <c>vssadmin</c>.</param>
    /// <returns>The normalised device path, or <see langword="null"/> on any failure.</returns>
    private static string? TryResolveDeviceObject(string shadowId)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                @"root\CIMV2",
                "SELECT ID, DeviceObject FROM Win32_ShadowCopy");
            using System.Management.ManagementObjectCollection collection = searcher.Get();
            // All shadow copies on the machine are listed and matched by ID here. Every object is
            // disposed, and the loop returns on the first match.
            foreach (System.Management.ManagementObject mo in collection)
            {
                using (mo)
                {
                    // Convert.ToString turns a null property into an empty string, which never
                    // equals a non-empty shadow ID.
                    string? id = Convert.ToString(mo["ID"], CultureInfo.InvariantCulture);
                    if (!string.Equals(id, shadowId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return NormalizeDevicePath(Convert.ToString(mo["DeviceObject"], CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or COMException or InvalidCastException or PlatformNotSupportedException)
        {
            // WMI unavailable: the caller falls back to the path parsed out of the vssadmin output.
            return null;
        }

        // No shadow copy has the given ID.
        return null;
    }

    // ------------------------------------------------------------------ small helpers

    private static string Summarize(ProcessResult result)
    {
        // Standard error is preferred when it has text; otherwise standard output is used, and the
        // exit code only when both are blank.
        string text = !string.IsNullOrWhiteSpace(result.StdErr) ? result.StdErr : result.StdOut;
        if (string.IsNullOrWhiteSpace(text))
        {
            return $"exit code {result.ExitCode.ToString(CultureInfo.InvariantCulture)}.";
        }

        // Surface the first non-blank line of the output.
        string first = text.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? text;
        return first.Trim();
    }

    /// <summary>
    /// Quotes a command-line argument for the spawned process; embedded double quotes are
    /// removed so the value stays a single argument.
    /// </summary>
    private static string Quote(string? value) => "\"" + value?.Replace("\"", string.Empty) + "\"";
}
