namespace PrivaVex.Core.Configuration;

/// <summary>
/// Checks run after a disk clone.
/// </summary>
public sealed class CloneOptions
{
    /// <summary>How the copied data is compared with the source.</summary>
    public CloneVerifyMode VerifyMode { get; set; } = CloneVerifyMode.SizeCheck;

    /// <summary>Whether chkdsk checks the cloned system volume.</summary>
    public bool RunChkdsk { get; set; }
}
