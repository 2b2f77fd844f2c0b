namespace PrivaVex.Migration.Models;

/// <summary>Kind of a target-disk validation rule.</summary>
public enum TargetRuleKind
{
    /// <summary>The source disk contains no Windows installation.</summary>
    SourceHasNoWindowsInstallation,

    /// <summary>The target disk is a dynamic disk.</summary>
    TargetIsDynamicDisk,

    /// <summary>The target disk uses 4K-native sectors.</summary>
    TargetIs4KNative,

    /// <summary>The target disk is a toolkit installation disk.</summary>
    TargetIsToolkitInstallDisk,

    /// <summary>Source and target sector sizes differ.</summary>
    SectorSizeMismatch,

    /// <summary>A GPT source with too many partitions for an MBR target.</summary>
    GptSourceToMbrTargetTooManyPartitions,

    /// <summary>The target disk is smaller than the source disk.</summary>
    TargetSmallerThanSource,

    /// <summary>The target disk holds virtual-disk files.</summary>
    TargetHoldsVirtualDiskFiles,
}
