/*
 * Holds the inputs and the outcome of the boot-finalization step as init-only data: the request
 * names the target disk layout, the migration plan, the system volume letter and optional ESP
 * details, and the result reports success, firmware, steps, warnings and an error.
 */
using PrivaVex.Core.Native;

namespace PrivaVex.Migration.Models;

public sealed class BootFinalizeRequest
{
    public required DiskLayout Target { get; init; }
    public required MigrationPlan Plan { get; init; }
    public required char SystemVolumeLetter { get; init; }
    public int? EspPartitionNumber { get; init; }
    public char? EspLetter { get; init; }
    /// <summary>
    /// Defaults to true, so a request that leaves it unset asks for the ESP letter to be removed.
    /// </summary>
    public bool RemoveEspLetter { get; init; } = true;
    public FIRMWARE_TYPE Firmware { get; init; }
}

public sealed class BootFinalizeResult
{
    public bool Success { get; init; }
    public FIRMWARE_TYPE Firmware { get; init; }
    /// <summary>
    /// Empty arrays by default, so an unset result exposes empty lists rather than null.
    /// </summary>
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string? Error { get; init; }
}
