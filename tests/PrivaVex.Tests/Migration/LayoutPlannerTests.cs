/*
 * Checks how LayoutPlanner maps a source disk onto a target, and the diskpart script built from
 * the plan, using disks from the TestDisks helpers. Cases cover a GPT layout with Windows moved
 * last and grown, and MBR extended containers with aligned and unaligned logicals. They also cover
 * refused layouts and a match-source mode that leaves space unused.
 */
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using Xunit;
using static PrivaVex.Tests.Migration.TestDisks;

namespace PrivaVex.Tests.Migration;

public sealed class LayoutPlannerTests
{
    [Fact]
    public void GptSource_EspFirstWindowsLast_ScriptRecreatesIt()
    {
        // UsableEndBytes is set 1 MiB below TotalBytes, so the leftover shows which bound the
        // planner uses.
        var target = new DiskLayout { Number = 1, Style = PartitionStyle.Gpt, SectorSize = 512, TotalBytes = 16 * MiB, UsableEndBytes = 15 * MiB };

        MigrationPlan plan = LayoutPlanner.Plan(GptSource(), target, 1048576L, MigrationCloneMode.GrowWindowsToFill);

        Assert.True(plan.IsSuccess);
        // Source index 2 is planned last, after index 3, and the four partitions are packed at 1,
        // 2, 3 and 4 MiB.
        Assert.Equal([0, 1, 3, 2], plan.Partitions.Select(p => p.SourceIndex));
        Assert.Equal([1, 2, 3, 4], plan.Partitions.Select(p => p.TargetOffsetBytes / MiB));
        Assert.True(plan.Partitions[3].IsGrowPartition);
        // The usable end, not the geometry total, bounds the leftover: 15 - 6 MiB.
        Assert.Equal(9 * MiB, plan.LeftoverBytes);
        Assert.True(plan.WillGrowWindows && plan.SupportsSectorBySector);
        // Offsets are given in KiB (offset=1024 is 1 MiB) and sizes in MiB. The attribute line
        // selects the third partition just created. The grow partition is scripted at its planned
        // 2 MiB, without the 9 MiB leftover.
        Assert.Equal(
            "select disk 1\r\nclean\r\nconvert gpt\r\n"
            + "create partition efi size=1 offset=1024\r\n"
            + "create partition msr size=1 offset=2048\r\n"
            + "create partition primary size=1 offset=3072 id={de94bba4-06d1-4d40-a16a-bfd50179d6ac}\r\n"
            + "select partition 3\r\ngpt attributes=0x8000000000000001\r\n"
            + "create partition primary size=2 offset=4096\r\nexit\r\n",
            DiskpartScriptBuilder.BuildLayoutScript(plan));
    }

    [Fact]
    public void MbrSource_LogicalKeepsItsPlaceInTheContainer()
    {
        MigrationPlan plan = LayoutPlanner.Plan(MbrSource(), Disk(1, 32, PartitionStyle.Mbr));

        Assert.True(plan.IsSuccess);
        // The logical keeps its 1 MiB distance from the container start; Windows goes last.
        PlannedPartition logical = plan.Partitions.Single(p => p.IsLogical);
        Assert.Equal(plan.Partitions.Single(p => p.IsExtendedContainer).TargetOffsetBytes + MiB, logical.TargetOffsetBytes);
        // Source offset 6 MiB + 10 lies 10 bytes into the source logical, and mapping keeps that
        // distance from the logical's new start.
        Assert.True(plan.TryMapSourceOffset(6 * MiB + 10, out long mapped));
        Assert.Equal(logical.TargetOffsetBytes + 10, mapped);
        // The container is created at 2 MiB with 4 MiB, the logical at 3 MiB inside it, and
        // Windows as a primary at 6 MiB after the container.
        Assert.Equal(
            "select disk 1\r\nclean\r\nconvert mbr\r\n"
            + "create partition primary size=1 offset=1024 id=07\r\n"
            + "create partition extended size=4 offset=2048\r\n"
            + "create partition logical size=2 offset=3072 id=07\r\n"
            + "create partition primary size=3 offset=6144 id=07\r\nexit\r\n",
            DiskpartScriptBuilder.BuildLayoutScript(plan));
    }

    [Fact]
    public void MbrSource_UnalignedLogicalsNeitherOverlapNorLeaveTheContainer()
    {
        // Each logical starts one 63-sector track after its EBR, and the first one ends 512 bytes past 1 MiB.
        const long Track = 63 * 512;
        DiskLayout source = Disk(0, 16, PartitionStyle.Mbr,
            Part(0, 1, 1, 3, PartitionStyle.Mbr, PartitionKind.Windows, typeByte: 0x07),
            Part(1, 0, 4, 3, PartitionStyle.Mbr, PartitionKind.Extended, typeByte: 0x0F, container: true),
            new SourcePartition { Index = 2, PartitionNumber = 5, OffsetBytes = 4 * MiB + Track, SizeBytes = MiB + 512, Style = PartitionStyle.Mbr, Kind = PartitionKind.Data, TypeByte = 0x07, IsLogical = true },
            new SourcePartition { Index = 3, PartitionNumber = 6, OffsetBytes = 5 * MiB + 512 + 2 * Track, SizeBytes = MiB, Style = PartitionStyle.Mbr, Kind = PartitionKind.Data, TypeByte = 0x07, IsLogical = true });

        // These checks hold whatever rounding the planner applies: the second logical starts at or
        // after the first one's end, and the container ends at or after the last logical.
        MigrationPlan plan = LayoutPlanner.Plan(source, Disk(1, 32, PartitionStyle.Mbr));

        Assert.True(plan.IsSuccess);
        PlannedPartition[] logicals = plan.Partitions.Where(p => p.IsLogical).ToArray();
        Assert.True(logicals[1].TargetOffsetBytes >= logicals[0].TargetEndBytes);
        Assert.True(plan.Partitions.Single(p => p.IsExtendedContainer).TargetEndBytes >= logicals[1].TargetEndBytes);
    }

    [Theory]
    [InlineData("empty", "no partitions")]
    [InlineData("smaller", "smaller than the source")]
    [InlineData("no-ntfs", "No NTFS partition")]
    [InlineData("logical-windows", "MBR logical partition")]
    public void UnplannableLayouts_AreRefusedAndNeverScripted(string layout, string reason)
    {
        // Each case breaks one requirement: no partitions, a target built with size 4 instead of
        // 32, only the first two GPT partitions with no NTFS one, and Windows inside an MBR
        // extended container.
        DiskLayout source = layout switch
        {
            "empty" => Disk(0, 8, PartitionStyle.Gpt),
            "smaller" => GptSource(),
            "no-ntfs" => Disk(0, 8, PartitionStyle.Gpt, GptSource().Partitions.Take(2).ToArray()),
            _ => Disk(0, 16, PartitionStyle.Mbr,
                Part(0, 0, 1, 8, PartitionStyle.Mbr, PartitionKind.Extended, typeByte: 0x0F, container: true),
                Part(1, 5, 2, 4, PartitionStyle.Mbr, PartitionKind.Windows, typeByte: 0x07, logical: true)),
        };

        MigrationPlan plan = LayoutPlanner.Plan(source, Disk(1, layout == "smaller" ? 4 : 32, source.Style));

        Assert.True(plan.IsRefused);
        Assert.Contains(reason, plan.RefusalReason, StringComparison.Ordinal);
        // A refused plan makes BuildLayoutScript throw, so no script can be produced from it.
        Assert.Throws<InvalidOperationException>(() => DiskpartScriptBuilder.BuildLayoutScript(plan));
    }

    [Fact]
    public void MatchSourceLayout_LeavesTheLeftoverUngrown()
    {
        // Windows is not marked to grow in this mode, so the 10 MiB after the last partition stays
        // as leftover.
        MigrationPlan plan = LayoutPlanner.Plan(GptSource(), Disk(1, 16, PartitionStyle.Gpt), 0, MigrationCloneMode.MatchSourceLayout);

        Assert.Equal(10 * MiB, plan.LeftoverBytes);
        Assert.False(plan.WillGrowWindows);
    }
}
