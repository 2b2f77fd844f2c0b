/*
 * Collects a read-only snapshot of the machine's boot setup and turns it into a flat list of
 * status findings. DetectAsync runs in a fixed order: firmware type, then Windows installations
 * from the scanner, then raw disks numbered from zero, then bcdedit output for the active store
 * and each located store, then one manage-bde status query per installation. Installation disk
 * numbers mark system disks, and installation drive letters key the lock-state map that later
 * decides BitLocker findings. BuildFindings only reads these collected results, so every disk read
 * and child process has finished before the first finding is built.
 */
using System.Globalization;
using PrivaVex.BootRepair.Models;
using PrivaVex.BootRepair.Parsing;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Native;

namespace PrivaVex.BootRepair.Services;

/// <summary>
/// Read-only boot detection: firmware mode, physical disks, partition tables, Windows installations,
/// and BCD stores. Sector reads go through <see cref="IDiskSectorReader"/>; BCD stores are read by
/// running <c>bcdedit</c> offline with capped, time-bounded child processes. Detection never writes.
/// </summary>
public sealed class BootDetectionService : IDisposable
{
    /// <summary>
    /// Probing stops at the first disk number the reader rejects, so at most 32 disks (numbers 0 to
    /// 31) are examined, and disks after a gap in the numbering are not seen.
    /// </summary>
    private const int MaxDisks = 32;
    /// <summary>
    /// Bounds the GPT entry array read from a header. A normal header with 128 entries of 128 bytes
    /// reads 16 KiB; a damaged header claiming a million entries is clamped to 512, so one read is
    /// at most 512 times the entry size.
    /// </summary>
    private const int MaxGptEntryCount = 512;
    /// <summary>
    /// Length read for LBA 0 and for each GPT header. It stays 512 even on disks reporting
    /// 4096-byte sectors; only header offsets use the reported sector size.
    /// </summary>
    private const int SectorSize = 512;
    private static readonly TimeSpan BcdEditTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BitLockerTimeout = TimeSpan.FromSeconds(30);

    private readonly IDiskSectorReader _reader;
    private readonly ProcessRunner _runner;
    /// <summary>
    /// True only when the constructor created the runner itself. Dispose checks it so that a runner
    /// supplied by the caller stays usable after this service is disposed.
    /// </summary>
    private readonly bool _ownsRunner;
    private readonly VolumeResolver _resolver;
    private readonly WindowsInstallScanner _installScanner;
    private readonly BcdStoreLocator _storeLocator;

    /// <summary>Creates the service. A default <see cref="ProcessRunner"/> (tag <c>bootdetect</c>) is created when none is supplied and disposed with the service.</summary>
    public BootDetectionService(IDiskSectorReader? reader = null, ProcessRunner? runner = null)
    {
        _reader = reader ?? new PhysicalDiskReader();
        _ownsRunner = runner is null;
        _runner = runner ?? new ProcessRunner("bootdetect", null);
        _resolver = new VolumeResolver();
        // The scanner shares this resolver instance, which MatchBootManagerDevice later uses to
        // map BCD device references to disk numbers.
        _installScanner = new WindowsInstallScanner(_resolver);
        _storeLocator = new BcdStoreLocator();
    }

    /// <summary>Runs the full read-only detection and returns the report. <paramref name="progress"/> receives short status lines.</summary>
    public async Task<BootDetectionReport> DetectAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // These steps are synchronous and execute before the first await.
        string firmwareMode = DetectFirmwareMode();
        progress?.Report("Firmware mode: " + firmwareMode);

        IReadOnlyList<WindowsInstall> installs = _installScanner.Scan();
        progress?.Report("Windows installations found: " + installs.Count.ToString(CultureInfo.InvariantCulture));

        // Installations with no resolved disk number are dropped, and several installations on one
        // disk collapse into one entry. A disk counts as a system disk if any installation sits on
        // it.
        HashSet<int> systemDisks = installs.Where(i => i.DiskNumber.HasValue).Select(i => i.DiskNumber!.Value).ToHashSet();

        var disks = new List<DiskInfo>();
        for (int diskNumber = 0; diskNumber < MaxDisks; diskNumber++)
        {
            ct.ThrowIfCancellationRequested();
            // Break rather than continue: the first missing number ends enumeration.
            if (!_reader.Exists(diskNumber))
            {
                break;
            }

            DiskInfo disk = DetectDisk(diskNumber, systemDisks);
            disks.Add(disk);
            progress?.Report("Disk " + diskNumber.ToString(CultureInfo.InvariantCulture) + ": " + disk.PartitionStyle);
        }

        // The located candidates are used twice: each one is read with bcdedit, and BuildFindings
        // checks them for an ESP-kind store.
        IReadOnlyList<BcdStoreCandidate> candidates = _storeLocator.Locate();
        // Stores and lock states are probed one after the other, so only one child process runs at
        // a time.
        IReadOnlyList<BcdStoreInfo> stores = await ReadBcdStoresAsync(candidates, progress, ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, VolumeLockState> lockStates = await ProbeVolumeLocksAsync(installs, progress, ct).ConfigureAwait(false);

        // Findings are built last from the collected data and add no further disk reads or child
        // processes.
        IReadOnlyList<BootFinding> findings = BuildFindings(firmwareMode, disks, installs, stores, candidates, lockStates);

        return new BootDetectionReport
        {
            FirmwareMode = firmwareMode,
            Disks = disks,
            Installs = installs,
            BcdStores = stores,
            Findings = findings,
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A runner passed in by the caller is left to the caller to dispose.
        if (_ownsRunner)
        {
            _runner.Dispose();
        }
    }

    // ---------------------------------------------------------------------
    // Disk enumeration
    // ---------------------------------------------------------------------

    private static string DetectFirmwareMode()
    {
        // Both a failed native query and any firmware type other than BIOS or UEFI map to
        // "Unknown". BuildFindings compares against these exact strings to decide which MBR rules
        // apply.
        return NativeMethods.TryGetFirmwareType(out FIRMWARE_TYPE firmwareType)
            ? firmwareType switch
            {
                FIRMWARE_TYPE.FirmwareTypeBios => "BIOS",
                FIRMWARE_TYPE.FirmwareTypeUefi => "UEFI",
                _ => "Unknown",
            }
            : "Unknown";
    }

    private DiskInfo DetectDisk(int diskNumber, ISet<int> systemDisks)
    {
        // The device path always comes from PhysicalDiskReader's naming, even when a different
        // reader was injected.
        string path = PhysicalDiskReader.DevicePath(diskNumber);
        long? size = _reader.GetSize(diskNumber);
        uint bytesPerSector = _reader.GetBytesPerSector(diskNumber);
        bool isSystemDisk = systemDisks.Contains(diskNumber);

        // Only LBA 0 decides the partition style. A null result means the raw read failed; the
        // disk is then reported with style "Unknown" and RawAccessDenied set, and no MBR or GPT
        // data.
        byte[]? firstSector = _reader.Read(diskNumber, 0, SectorSize);
        if (firstSector is null)
        {
            return new DiskInfo
            {
                DiskNumber = diskNumber,
                DevicePath = path,
                SizeBytes = size ?? 0,
                BytesPerSector = bytesPerSector,
                PartitionStyle = "Unknown",
                IsSystemDisk = isSystemDisk,
                ReadError = "Raw sector read failed.",
                RawAccessDenied = true,
            };
        }

        // The MBR is parsed for every readable disk. GPT disks keep it too, so later checks can
        // use its signature, boot code and protective entry.
        MbrInfo mbr = MbrParser.Parse(firstSector);
        if (!mbr.IsProtectiveGpt)
        {
            // Not a protective GPT. Non-empty partition entries or a boot signature in LBA 0 still indicate a
            // legacy (MBR-partitioned) disk; an all-zero first sector reads as RAW.
            string style = mbr.HasBootSignature || mbr.NonEmptyPartitionCount > 0 ? "MBR" : "RAW";
            return new DiskInfo
            {
                DiskNumber = diskNumber,
                DevicePath = path,
                SizeBytes = size ?? 0,
                BytesPerSector = bytesPerSector,
                PartitionStyle = style,
                Mbr = mbr,
                IsSystemDisk = isSystemDisk,
            };
        }

        // The primary GPT header sits at LBA 1, which is bytesPerSector bytes into the disk: 512
        // on most disks, 4096 on 4Kn disks. A failed read becomes an empty array, so the parser
        // always receives a buffer.
        byte[] primaryGptSector = _reader.Read(diskNumber, bytesPerSector, SectorSize) ?? Array.Empty<byte>();
        byte[] primaryEntries = ReadEntryArray(diskNumber, bytesPerSector, primaryGptSector, size);

        byte[] backupGptSector = Array.Empty<byte>();
        byte[] backupEntries = Array.Empty<byte>();
        // The backup header needs a known size larger than two sectors. It is read from the last
        // LBA; for a 1,000,204,886,016-byte disk with 512-byte sectors, that is offset
        // 1,000,204,885,504.
        if (size is { } diskSize && diskSize > (long)bytesPerSector * 2)
        {
            long backupSectorOffset = diskSize - bytesPerSector;
            byte[]? candidate = _reader.Read(diskNumber, backupSectorOffset, SectorSize);
            if (candidate is not null)
            {
                backupGptSector = candidate;
                // The backup entry array is located from the backup header's own entry LBA, not
                // from the primary header.
                backupEntries = ReadEntryArray(diskNumber, bytesPerSector, candidate, diskSize);
            }
        }

        // Empty arrays stand for any read that failed or was skipped, and the parser receives all
        // five buffers.
        GptInfo gpt = GptParser.Parse(firstSector, primaryGptSector, primaryEntries, backupGptSector, backupEntries);
        return new DiskInfo
        {
            DiskNumber = diskNumber,
            DevicePath = path,
            SizeBytes = size ?? 0,
            BytesPerSector = bytesPerSector,
            PartitionStyle = "GPT",
            Mbr = mbr,
            Gpt = gpt,
            IsSystemDisk = isSystemDisk,
        };
    }

    /// <summary>
    /// Reads the partition entry array described by a GPT header. Every invalid or out-of-range
    /// layout returns an empty array instead of throwing, so one damaged header does not stop
    /// detection of the remaining disks.
    /// </summary>
    private byte[] ReadEntryArray(int diskNumber, uint bytesPerSector, byte[] header, long? diskSize)
    {
        if (!GptParser.TryReadEntryLayout(header, out long entryLba, out int entryCount, out int entrySize))
        {
            return Array.Empty<byte>();
        }

        // A negative count clamps to 0, which gives a zero length and an empty result below.
        int boundedCount = Math.Clamp(entryCount, 0, MaxGptEntryCount);
        // The product is computed in long so it cannot overflow int: 512 entries of 128 bytes
        // gives 65,536.
        long length = (long)boundedCount * entrySize;
        // An entry LBA of 0 would point back at the MBR and is rejected. The int.MaxValue bound
        // keeps the later cast to int exact.
        if (entryLba <= 0 || length <= 0 || length > int.MaxValue)
        {
            return Array.Empty<byte>();
        }

        // Entry LBA 2 on 512-byte sectors gives offset 1024; on 4096-byte sectors it gives 8192.
        long offset = entryLba * bytesPerSector;
        // A negative offset means the multiplication overflowed long. An array running past the
        // disk end is also rejected; with an unknown size, only the overflow check applies.
        if (offset < 0 || (diskSize is { } size && offset + length > size))
        {
            return Array.Empty<byte>();
        }

        return _reader.Read(diskNumber, offset, (int)length) ?? Array.Empty<byte>();
    }

    /// <summary>
    /// The active store is always read and listed first under the path "active", followed by one
    /// entry per candidate. The result therefore holds the candidate count plus one.
    /// </summary>
    private async Task<IReadOnlyList<BcdStoreInfo>> ReadBcdStoresAsync(IReadOnlyList<BcdStoreCandidate> candidates, IProgress<string>? progress, CancellationToken ct)
    {
        var stores = new List<BcdStoreInfo>();
        // A null store path makes bcdedit enumerate the system's active store instead of a file.
        ProcessResult active = await RunBcdEditAsync(null, ct).ConfigureAwait(false);
        stores.Add(ToStoreInfo("active", "Active", null, active));

        foreach (BcdStoreCandidate candidate in candidates)
        {
            // Cancellation is checked between runs, and the token is also handed to the runner for
            // the run in progress.
            ct.ThrowIfCancellationRequested();
            ProcessResult result = await RunBcdEditAsync(candidate.Path, ct).ConfigureAwait(false);
            stores.Add(ToStoreInfo(candidate.Path, candidate.Kind, candidate.VolumePath, result));
        }

        progress?.Report("BCD stores read: " + stores.Count.ToString(CultureInfo.InvariantCulture));
        return stores;
    }

    private async Task<ProcessResult> RunBcdEditAsync(string? storePath, CancellationToken ct)
    {
        // The store path is wrapped in quotes so a path with spaces stays a single argument, for
        // example /store "X:\Boot\BCD" /enum all.
        string arguments = storePath is null ? "/enum all" : "/store \"" + storePath + "\" /enum all";
        return await _runner.RunAsync("bcdedit", arguments, BcdEditTimeout, ct).ConfigureAwait(false);
    }

    private static BcdStoreInfo ToStoreInfo(string path, string kind, string? volume, ProcessResult result)
    {
        // A nonzero exit code or blank standard output counts as a failed read, and no parsing is
        // attempted.
        bool readFailed = result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut);
        BcdStore? store = readFailed ? null : BcdParser.Parse(result.StdOut);
        // When stdout has text despite a nonzero exit code, its first line is the error; otherwise
        // the first line of stderr is used. Both blank gives a null error.
        string? error = readFailed ? FirstLine(string.IsNullOrWhiteSpace(result.StdOut) ? result.StdErr : result.StdOut) : null;
        return new BcdStoreInfo
        {
            Path = path,
            Kind = kind,
            VolumePath = volume,
            Exists = true,
            ReadFailed = readFailed,
            Error = error,
            Store = store,
        };
    }

    /// <summary>
    /// Returns the first non-blank line of trimmed text, or null for empty or whitespace input. For
    /// example, "  Access is denied.\r\nMore" becomes "Access is denied.".
    /// </summary>
    private static string? FirstLine(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        int lineEnd = trimmed.IndexOfAny(new[] { '\r', '\n' });
        return lineEnd >= 0 ? trimmed[..lineEnd] : trimmed;
    }

    // ---------------------------------------------------------------------
    // Findings
    // ---------------------------------------------------------------------

    private IReadOnlyList<BootFinding> BuildFindings(
        string firmwareMode,
        IReadOnlyList<DiskInfo> disks,
        IReadOnlyList<WindowsInstall> installs,
        IReadOnlyList<BcdStoreInfo> stores,
        IReadOnlyList<BcdStoreCandidate> candidates,
        IReadOnlyDictionary<string, VolumeLockState> lockStates)
    {
        // Findings keep the order in which they are added: firmware, then disks, installations,
        // the ESP store check and BCD stores.
        var findings = new List<BootFinding>();
        bool isUefi = string.Equals(firmwareMode, "UEFI", StringComparison.OrdinalIgnoreCase);
        // With "Unknown" firmware, both flags are false. That changes which MBR boot-code and
        // active-partition checks run in AddDiskFindings.
        bool isBios = string.Equals(firmwareMode, "BIOS", StringComparison.OrdinalIgnoreCase);

        // Firmware mode
        findings.Add(firmwareMode == "Unknown"
            ? Finding(FindingStatus.Warning, "Firmware mode", "Firmware", "The firmware type could not be determined.", "Confirm whether the machine boots in UEFI or legacy BIOS mode.")
            : Finding(FindingStatus.Ok, "Firmware mode", "Firmware", "The machine firmware reports " + firmwareMode + " mode.", string.Empty));

        // Disks
        foreach (DiskInfo disk in disks)
        {
            AddDiskFindings(findings, disk, isUefi, isBios, installs);
        }

        // Windows installations
        if (installs.Count == 0)
        {
            findings.Add(Finding(FindingStatus.Warning, "Windows installations", "Install", "No Windows installation was found on the mounted volumes.", "Attach or unlock the volume that holds Windows, then detect again."));
        }
        else
        {
            foreach (WindowsInstall install in installs)
            {
                // An installation counts as healthy only with the kernel image plus at least one
                // loader, either the EFI loader or the BIOS loader.
                bool healthy = install.HasNtosKrnl && (install.HasWinLoadEfi || install.HasWinLoadExe);
                findings.Add(healthy
                    ? Finding(FindingStatus.Ok, "Windows install " + install.DriveLetter, install.DriveLetter, "Found " + install.Display + ".", string.Empty)
                    : Finding(FindingStatus.Error, "Windows install " + install.DriveLetter, install.DriveLetter, "Found " + install.Display + " but a loader or kernel image is missing.", "Run bcdboot for this installation to restore its boot files."));
                // Each BitLocker finding follows its own installation's finding, so the two appear
                // together.
                AddBitLockerFinding(findings, install, lockStates);
            }
        }

        // ESP boot store
        bool anyEsp = disks.Any(d => d.Gpt?.HasEsp is true);
        // The ESP store check runs only when some GPT disk has an ESP, and the candidate kind is
        // compared case-insensitively. Without any ESP, no store finding appears here; the missing
        // ESP is reported per disk instead.
        bool espStoreFound = candidates.Any(c => string.Equals(c.Kind, "ESP", StringComparison.OrdinalIgnoreCase));
        if (anyEsp)
        {
            findings.Add(espStoreFound
                ? Finding(FindingStatus.Ok, "ESP boot store", "GPT", "\\EFI\\Microsoft\\Boot\\BCD exists on the EFI System Partition.", string.Empty)
                : Finding(FindingStatus.Error, "ESP boot store", "GPT", "The EFI System Partition has no \\EFI\\Microsoft\\Boot\\BCD.", "Rebuild the store with bcdboot /s <ESP>: /f UEFI."));
        }

        // BCD stores
        AddBcdFindings(findings, stores, disks, isUefi);

        return findings;
    }

    private async Task<IReadOnlyDictionary<string, VolumeLockState>> ProbeVolumeLocksAsync(
        IReadOnlyList<WindowsInstall> installs, IProgress<string>? progress, CancellationToken ct)
    {
        // The lookup ignores case, so keys that differ only in letter case share one entry. Keys
        // are the installation's own drive letter rather than the normalized drive, which lets
        // AddBitLockerFinding look them up with the same string.
        var states = new Dictionary<string, VolumeLockState>(StringComparer.OrdinalIgnoreCase);
        foreach (WindowsInstall install in installs)
        {
            ct.ThrowIfCancellationRequested();
            string? drive = BitLockerStatus.NormalizeDrive(install.DriveLetter);
            // A drive letter that cannot be normalized gets Unknown without running manage-bde,
            // which later produces a warning finding.
            if (drive is null)
            {
                states[install.DriveLetter] = VolumeLockState.Unknown;
                continue;
            }

            // Each installation gets its own manage-bde run. Two installations with the same drive
            // letter share a key, and the later result overwrites the earlier one.
            ProcessResult result = await _runner
                .RunAsync("manage-bde", "-status " + drive, BitLockerTimeout, ct)
                .ConfigureAwait(false);
            VolumeLockState state = BitLockerStatus.Classify(result);
            states[install.DriveLetter] = state;
            progress?.Report("BitLocker " + drive + ": " + state.ToString());
        }

        return states;
    }

    private static void AddBitLockerFinding(List<BootFinding> findings, WindowsInstall install, IReadOnlyDictionary<string, VolumeLockState> lockStates)
    {
        // A missing entry or an unlocked volume adds nothing. Locked gives an error; any other
        // state gives a warning.
        if (!lockStates.TryGetValue(install.DriveLetter, out VolumeLockState state) || state == VolumeLockState.Unlocked)
        {
            return;
        }

        findings.Add(state == VolumeLockState.Locked
            ? Finding(FindingStatus.Error, "BitLocker — " + install.DriveLetter, install.DriveLetter, "Volume locked — unlock first; repair is skipped for this installation.", "Unlock the volume (manage-bde -unlock) or suspend BitLocker, then detect again.")
            : Finding(FindingStatus.Warning, "BitLocker — " + install.DriveLetter, install.DriveLetter, "The BitLocker lock state could not be read; the volume may be locked.", "Verify the volume with manage-bde -status, unlock it if needed, then detect again."));
    }

    private static void AddDiskFindings(List<BootFinding> findings, DiskInfo disk, bool isUefi, bool isBios, IReadOnlyList<WindowsInstall> installs)
    {
        string diskLabel = "Disk " + disk.DiskNumber.ToString(CultureInfo.InvariantCulture);
        bool hostsWindows = installs.Any(i => i.DiskNumber == disk.DiskNumber);

        // An unreadable first sector yields this one warning, and every MBR and GPT check for the
        // disk is skipped.
        if (disk.RawAccessDenied)
        {
            findings.Add(Finding(FindingStatus.Warning, diskLabel + " — boot sectors", diskLabel, "The disk is visible but its boot sectors could not be read; elevation is required.", "Run OBLAVIO Toolkit as administrator to inspect this disk."));
            return;
        }

        MbrInfo? mbr = disk.Mbr;
        if (mbr is null || !mbr.IsPresent)
        {
            findings.Add(Finding(FindingStatus.Error, diskLabel + " — MBR", diskLabel, "The first sector could not be read.", "Check the disk connection and run detection again as administrator."));
            return;
        }

        findings.Add(mbr.HasBootSignature
            ? Finding(FindingStatus.Ok, diskLabel + " — MBR signature", diskLabel, "The 0xAA55 boot signature is present.", string.Empty)
            : Finding(FindingStatus.Error, diskLabel + " — MBR signature", diskLabel, "The 0xAA55 boot signature is missing from sector 0.", "Rewrite the master boot record (bootsect /nt60 <system>: /mbr) or rebuild the boot configuration."));

        // GPT disks get only the GPT checks after the signature check; the boot-code,
        // disk-signature and active-partition rules below apply to non-GPT disks only.
        if (string.Equals(disk.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase))
        {
            AddGptFindings(findings, disk, diskLabel);
            return;
        }

        // MBR-partitioned disk
        if (mbr.HasBootCode)
        {
            findings.Add(Finding(FindingStatus.Ok, diskLabel + " — MBR boot code", diskLabel, "Boot code is present (" + mbr.BootCodeNonZeroBytes.ToString(CultureInfo.InvariantCulture) + " non-zero bytes).", string.Empty));
        }
        else if (isBios || !isUefi)
        {
            // An empty boot-code area is an error under BIOS or Unknown firmware. Under UEFI it
            // produces no finding.
            findings.Add(Finding(FindingStatus.Error, diskLabel + " — MBR boot code", diskLabel, "The MBR boot-code area is empty.", "Run bootsect /nt60 <system>: /mbr and bcdboot /f BIOS to restore BIOS boot code."));
        }

        // A zero signature only warns and does not stop the remaining checks.
        if (mbr.DiskSignature == 0)
        {
            findings.Add(Finding(FindingStatus.Warning, diskLabel + " — disk signature", diskLabel, "The MBR disk signature is zero.", "Assign a disk signature (diskpart) so boot references resolve reliably."));
        }

        if (mbr.HasActivePartition)
        {
            findings.Add(Finding(FindingStatus.Ok, diskLabel + " — active partition", diskLabel, "An active (bootable) partition is flagged.", string.Empty));
        }
        else if (isBios)
        {
            // A missing active flag is an error only under BIOS firmware; under UEFI or Unknown
            // firmware, no finding is added.
            findings.Add(Finding(FindingStatus.Error, diskLabel + " — active partition", diskLabel, "No partition carries the active/bootable flag.", "Mark the system partition active (diskpart: active)."));
        }

        // Boot code on a disk with neither an active partition nor a Windows installation is
        // flagged as leftover code.
        if (mbr.HasBootCode && !mbr.HasActivePartition && !hostsWindows)
        {
            findings.Add(Finding(FindingStatus.Warning, diskLabel + " — stale boot code", diskLabel, "Boot code is present but the disk has no active partition and no Windows installation.", "Clear the leftover boot code or leave it if the disk is not meant to boot."));
        }
    }

    private static void AddGptFindings(List<BootFinding> findings, DiskInfo disk, string scope)
    {
        GptInfo? gpt = disk.Gpt;
        if (gpt is null)
        {
            findings.Add(Finding(FindingStatus.Error, scope + " — GPT header", scope, "The GPT header could not be read.", "Run detection again as administrator."));
            return;
        }

        // The header checks come before the CRC checks, primary before backup. Each result yields
        // an OK or error finding, so every GPT disk gets exactly nine findings.
        findings.Add(gpt.IsProtectiveMbr
            ? Finding(FindingStatus.Ok, scope + " — protective MBR", scope, "The protective MBR carries a 0xEE entry.", string.Empty)
            : Finding(FindingStatus.Error, scope + " — protective MBR", scope, "The protective MBR is missing its 0xEE entry.", "The disk may use a hybrid layout; verify the partition table before repairing."));
        findings.Add(HeaderFinding(scope + " — GPT primary header", scope, gpt.PrimaryHeaderValid));
        findings.Add(HeaderFinding(scope + " — GPT backup header", scope, gpt.BackupHeaderValid));
        findings.Add(CrcFinding(scope + " — GPT primary header CRC", scope, gpt.PrimaryHeaderCrcValid, gpt.StoredPrimaryHeaderCrc, gpt.ComputedPrimaryHeaderCrc));
        findings.Add(CrcFinding(scope + " — GPT primary entries CRC", scope, gpt.PrimaryEntriesCrcValid, gpt.StoredPrimaryEntriesCrc, gpt.ComputedPrimaryEntriesCrc));
        findings.Add(CrcFinding(scope + " — GPT backup header CRC", scope, gpt.BackupHeaderCrcValid, gpt.StoredBackupHeaderCrc, gpt.ComputedBackupHeaderCrc));
        findings.Add(CrcFinding(scope + " — GPT backup entries CRC", scope, gpt.BackupEntriesCrcValid, gpt.StoredBackupEntriesCrc, gpt.ComputedBackupEntriesCrc));
        findings.Add(gpt.HasEsp
            ? Finding(FindingStatus.Ok, scope + " — EFI System Partition", scope, "An EFI System Partition is present.", string.Empty)
            : Finding(FindingStatus.Error, scope + " — EFI System Partition", scope, "No EFI System Partition was found.", "Recreate the EFI System Partition (diskpart: create partition efi) and rebuild the boot store with bcdboot."));
        findings.Add(gpt.HasMsr
            ? Finding(FindingStatus.Ok, scope + " — Microsoft Reserved partition", scope, "A Microsoft Reserved partition is present.", string.Empty)
            : Finding(FindingStatus.Warning, scope + " — Microsoft Reserved partition", scope, "No Microsoft Reserved partition was found.", "Windows can usually boot without it; recreate it only if a tool requires it."));
    }

    private void AddBcdFindings(List<BootFinding> findings, IReadOnlyList<BcdStoreInfo> stores, IReadOnlyList<DiskInfo> disks, bool isUefi)
    {
        // Each store is judged on its own, so the active store and every located store produce
        // separate findings under their kind label.
        foreach (BcdStoreInfo storeInfo in stores)
        {
            string scope = storeInfo.Kind + " store";
            // A failed read adds one warning, and the store's remaining checks are skipped.
            if (storeInfo.ReadFailed)
            {
                findings.Add(Finding(FindingStatus.Warning, scope + " — read", scope, "The store could not be read" + (storeInfo.Error is null ? "." : ": " + storeInfo.Error), "Run as administrator; bcdedit needs elevation to read the store."));
                continue;
            }

            BcdStore? store = storeInfo.Store;
            if (store is null || store.IsEmpty)
            {
                findings.Add(Finding(FindingStatus.Warning, scope + " — entries", scope, "No boot entries were found in the store.", "Rebuild the store with bcdboot."));
                continue;
            }

            BcdEntry? bootManager = store.BootManager;
            if (bootManager is not null)
            {
                findings.Add(Finding(FindingStatus.Ok, scope + " — Windows Boot Manager", scope, "The {bootmgr} entry is present.", string.Empty));
                // A boot manager with no device value adds no device finding;
                // MatchBootManagerDevice returns null in that case.
                BootFinding? deviceFinding = MatchBootManagerDevice(storeInfo.Kind, bootManager.Device, disks);
                if (deviceFinding is not null)
                {
                    findings.Add(deviceFinding);
                }
            }
            else
            {
                findings.Add(Finding(FindingStatus.Warning, scope + " — Windows Boot Manager", scope, "No {bootmgr} entry was found.", "Rebuild the store with bcdboot."));
            }

            if (store.OsLoaders.Count == 0)
            {
                findings.Add(Finding(FindingStatus.Error, scope + " — OS loader", scope, "No Windows Boot Loader entry was found.", "Rebuild the store with bcdboot for the Windows installation."));
            }
            else
            {
                foreach (BcdEntry loader in store.OsLoaders)
                {
                    // The description is used when present; otherwise the identifier is. Both the
                    // finding title and the detail use this label.
                    string label = string.IsNullOrEmpty(loader.Description) ? loader.Identifier : loader.Description!;
                    // A loader is complete only when it has both a winload path and an OS device.
                    // The detail lists each part separately so that the missing one is named.
                    bool complete = loader.HasWinLoad && loader.HasOsDevice;
                    string detail = "Loader " + label + ": " + (loader.HasWinLoad ? "winload path present" : "winload path missing") + ", " + (loader.HasOsDevice ? "osdevice set" : "osdevice missing") + ".";
                    findings.Add(complete
                        ? Finding(FindingStatus.Ok, scope + " — loader " + label, scope, detail, string.Empty)
                        : Finding(FindingStatus.Error, scope + " — loader " + label, scope, detail, "Repair the entry with bcdboot."));
                }
            }

            // The firmware entry count is checked only on UEFI machines and is counted for each
            // store separately.
            if (isUefi)
            {
                findings.Add(store.FirmwareEntries.Count > 0
                    ? Finding(FindingStatus.Ok, scope + " — firmware entries", scope, store.FirmwareEntries.Count.ToString(CultureInfo.InvariantCulture) + " firmware (NVRAM) entry(ies) present.", string.Empty)
                    : Finding(FindingStatus.Warning, scope + " — firmware entries", scope, "No firmware (NVRAM) boot entry was found.", "Run bcdboot /f UEFI to register a UEFI boot entry."));
            }
        }
    }

    /// <summary>
    /// Maps a boot manager device reference to a detected disk. A blank device gives null, a
    /// reference the resolver cannot map gives a warning, and otherwise the result is an OK finding
    /// naming the disk.
    /// </summary>
    private BootFinding? MatchBootManagerDevice(string storeKind, string? device, IReadOnlyList<DiskInfo> disks)
    {
        if (string.IsNullOrWhiteSpace(device))
        {
            return null;
        }

        string scope = storeKind + " store";
        int? diskNumber = _resolver.ResolveDeviceReferenceToDiskNumber(device);
        if (diskNumber is null)
        {
            return Finding(FindingStatus.Warning, scope + " — boot manager device", scope, "The boot manager device '" + device + "' could not be matched to a live disk.", "Confirm the referenced volume exists; rebuild the store with bcdboot if the disk was replaced.");
        }

        // The signature comes from the disks collected by DetectAsync. A disk outside that list,
        // or a zero signature, leaves the label empty; 0x1A2B3C4D gives " (MBR signature
        // 0x1A2B3C4D)".
        uint? signature = disks.FirstOrDefault(d => d.DiskNumber == diskNumber.Value)?.Mbr?.DiskSignature;
        string signatureLabel = signature is { } value && value != 0
            ? " (MBR signature 0x" + value.ToString("X8", CultureInfo.InvariantCulture) + ")"
            : string.Empty;
        string detail = "The boot manager device '" + device + "' resolves to Disk " + diskNumber.Value.ToString(CultureInfo.InvariantCulture) + signatureLabel + ".";
        return Finding(FindingStatus.Ok, scope + " — boot manager device", scope, detail, string.Empty);
    }

    private static BootFinding HeaderFinding(string title, string scope, bool valid)
    {
        return valid
            ? Finding(FindingStatus.Ok, title, scope, "The header signature (EFI PART) is valid.", string.Empty)
            : Finding(FindingStatus.Error, title, scope, "The header signature is missing or invalid.", "Restore the GPT header before booting.");
    }

    private static BootFinding CrcFinding(string title, string scope, bool valid, uint stored, uint computed)
    {
        // Both values are printed so a mismatch can be compared directly, for example stored
        // 0x00000000 against a recomputed nonzero value.
        return valid
            ? Finding(FindingStatus.Ok, title, scope, "The CRC32 matches (" + Hex(stored) + ").", string.Empty)
            : Finding(FindingStatus.Error, title, scope, "The stored CRC32 " + Hex(stored) + " does not match the recomputed " + Hex(computed) + ".", "The header or entry array is damaged; restore the GPT before booting.");
    }

    /// <summary>
    /// Always eight uppercase hex digits: 255 becomes "0x000000FF".
    /// </summary>
    private static string Hex(uint value) => "0x" + value.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every finding is built here. OK findings pass an empty suggested action.
    /// </summary>
    private static BootFinding Finding(FindingStatus status, string title, string scope, string detail, string action)
    {
        return new BootFinding
        {
            Status = status,
            Title = title,
            Scope = scope,
            Detail = detail,
            SuggestedAction = action,
        };
    }
}
