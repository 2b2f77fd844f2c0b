namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// Progress of one repair, clean or install item on the Software Fixer page.
/// </summary>
public enum RepairStatus
{
    /// <summary>Not run yet.</summary>
    Pending,

    /// <summary>Running now.</summary>
    Running,

    /// <summary>Finished and succeeded.</summary>
    Success,

    /// <summary>Finished and failed; the item's status message says why.</summary>
    Error,
}
