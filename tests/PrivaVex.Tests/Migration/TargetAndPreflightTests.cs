/*
 * Tests the checks made before a migration: TargetDiskRules.Evaluate lists refusals for a source
 * and target pair, VirtualDiskFileScanner finds image files on a disk's volumes, and
 * PreflightValidator combines size, lock and rule results into a PreflightResult. The rule and
 * preflight tests use the TestDisks layouts, and the scanner test builds a temporary folder tree
 * that it always deletes.
 */
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using Xunit;
using static PrivaVex.Tests.Migration.TestDisks;

namespace PrivaVex.Tests.Migration;

public sealed class TargetAndPreflightTests
{
    [Fact]
    public void Evaluate_ReportsEveryRefusalInFixedOrder()
    {
        // A GPT source of five data partitions and no Windows, against a small dynamic 4Kn MBR disk.
        DiskLayout source = Disk(0, 64, PartitionStyle.Gpt, Enumerable.Range(0, 5)
            .Select(i => Part(i, i + 1, 1 + i, 1, PartitionStyle.Gpt, PartitionKind.Data, PartitionTypes.BasicData)).ToArray());
        // Each property trips one rule: disk 3 is also the toolkit install disk passed below, MBR
        // differs from the GPT source, sectors are 4096 bytes, the disk is dynamic, and 32 MiB is
        // less than the 64 MiB source.
        var target = new DiskLayout { Number = 3, Style = PartitionStyle.Mbr, SectorSize = 4096, TotalBytes = 32 * MiB, IsDynamicDisk = true };
        // Seven image paths, so the message is expected to name five and append "(and 2 more)".
        string[] images = Enumerable.Range(1, 7).Select(i => $"E:\\vm{i}.vhdx").ToArray();

        IReadOnlyList<TargetRuleRefusal> refusals = TargetDiskRules.Evaluate(source, target, 3, images);

        // One refusal per TargetRuleKind, in declared enum order, except that the size refusal
        // comes last. OrderBy is stable and sorts false before true, so only
        // TargetSmallerThanSource moves.
        Assert.Equal(Enum.GetValues<TargetRuleKind>().OrderBy(k => k is TargetRuleKind.TargetSmallerThanSource),
            refusals.Select(r => r.Kind));
        Assert.Contains("(and 2 more)", refusals.Single(r => r.Kind == TargetRuleKind.TargetHoldsVirtualDiskFiles).Message);
    }

    [Fact]
    public void Evaluate_UnknownSectorSizeAndToolkitDisk_SkipTheirRules()
    {
        // SectorSize is left unset, so the sector-size rule is skipped. 8 MiB equals the 8 MiB
        // GptSource, so no size refusal is raised either.
        var target = new DiskLayout { Number = 1, Style = PartitionStyle.Gpt, TotalBytes = 8 * MiB };

        Assert.Empty(TargetDiskRules.Evaluate(GptSource(), target, toolkitInstallDiskNumber: null, virtualDiskFiles: []));
    }

    [Fact]
    public void FindVirtualDiskFiles_ScansTheRootAndOneLevelBelow()
    {
        string root = Directory.CreateTempSubdirectory("privavex-vhd").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "vms", "old"));
            // Only a.VHD at the root and vms/b.vhdx one level down are expected. The extension
            // match ignores case, notes.txt is skipped, and vms/old/c.vhd is two levels deep.
            foreach (string file in new[] { "a.VHD", "notes.txt", Path.Combine("vms", "b.vhdx"), Path.Combine("vms", "old", "c.vhd") })
            {
                File.WriteAllText(Path.Combine(root, file), string.Empty);
            }

            var disk = new DiskLayout { Volumes = [new VolumeInfo { Letter = "E:", RootPath = root }] };

            Assert.Equal([Path.Combine(root, "a.VHD"), Path.Combine(root, "vms", "b.vhdx")],
                VirtualDiskFileScanner.FindVirtualDiskFiles(disk));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task ValidateAsync_AcceptableTarget_CanProceed()
    {
        // The target already holds the four GptSource partitions, which produces the single erase
        // warning expected below.
        var target = new DiskLayout { Number = 1, Style = PartitionStyle.Gpt, SectorSize = 512, TotalBytes = 16 * MiB, Partitions = GptSource().Partitions };

        PreflightResult result = await new PreflightValidator(() => 0).ValidateAsync(GptSource(), target);

        Assert.True(result.CanProceed && result.TargetLargeEnough);
        Assert.Null(result.RefusalReason);
        Assert.All(result.Checks, c => Assert.StartsWith("Passed: ", c));
        Assert.Equal(["The target disk holds 4 partition(s); all of them will be erased."], result.Warnings);
    }

    [Fact]
    public async Task ValidateAsync_RefusalOrBlockingLock_StopsTheRun()
    {
        // 4 MiB is less than the 8 MiB source, so the size refusal applies.
        var smaller = new DiskLayout { Number = 1, Style = PartitionStyle.Gpt, SectorSize = 512, TotalBytes = 4 * MiB };
        // IsSystemDisk is expected to produce a blocking lock, and that lock's description becomes
        // the refusal reason.
        var systemDisk = new DiskLayout { Number = 1, Style = PartitionStyle.Gpt, SectorSize = 512, TotalBytes = 16 * MiB, IsSystemDisk = true };
        var validator = new PreflightValidator(() => null);

        PreflightResult refused = await validator.ValidateAsync(GptSource(), smaller);
        PreflightResult locked = await validator.ValidateAsync(GptSource(), systemDisk);

        Assert.False(refused.CanProceed || refused.TargetLargeEnough);
        Assert.Equal(PreflightValidator.BuildSizeRefusal(GptSource(), smaller), refused.RefusalReason);
        // Every refusal is also logged as a check line prefixed with "Refused: ".
        Assert.Contains("Refused: " + refused.RefusalReason, refused.Checks);
        Assert.False(locked.CanProceed);
        Assert.True(locked.HasBlockingLocks);
        Assert.Equal(locked.Locks[0].Description, locked.RefusalReason);
    }
}
