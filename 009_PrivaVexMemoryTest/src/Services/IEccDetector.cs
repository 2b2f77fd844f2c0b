using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// Detects the machine's ECC memory state.
/// </summary>
public interface IEccDetector
{
    /// <summary>
    /// Returns the machine's ECC state as an EccInfo.
    /// </summary>
    EccInfo Detect();
}
