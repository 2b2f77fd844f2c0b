namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Read-only view of the machine's memory state.
/// </summary>
public interface ISystemMemoryInfo
{
    /// <summary>Total installed RAM on the device.</summary>
    long TotalPhysicalBytes { get; }

    /// <summary>Physical RAM available to allocate right now.</summary>
    long AvailablePhysicalBytes { get; }
}
