namespace PrivaVex.DeviceDetails.Parsing;

/// <summary>
/// Pure rules for turning the DXGI video-memory readings into one VRAM figure.
/// A 32-bit adapter field can read back a figure capped near 4 GB, so these rules
/// flag capped readings and readings that disagree.
/// </summary>
public static class VramHeuristics
{
    /// <summary>
    /// The largest value a 32-bit adapter memory field can hold:
    /// 4,294,967,295 bytes (2^32 - 1).
    /// </summary>
    public const long AdapterRamCapBytes = uint.MaxValue;

    /// <summary>
    /// Lower bound of the "suspiciously capped" zone. Any adapter figure at or
    /// above this value is treated as the 32-bit cap rather than a real reading.
    /// </summary>
    public const long AdapterRamLimitThresholdBytes = 4_000_000_000L;

    /// <summary>
    /// Reports whether an adapter figure is the 4 GB cap rather than a real
    /// reading. A card genuinely smaller than 4 GB passes through untouched.
    /// </summary>
    public static bool IsAdapterRamCapped(long? adapterRamBytes) =>
        adapterRamBytes is { } bytes && bytes >= AdapterRamLimitThresholdBytes;

    /// <summary>
    /// Picks the single VRAM figure the GPU card displays and the ranking uses. A
    /// positive budget reading wins; otherwise a positive static reading is used.
    /// Null only when every source is missing or zero, so nothing is invented.
    /// </summary>
    /// <param name="budgetBytes">Summed <c>DXGI_QUERY_VIDEO_MEMORY_INFO.Budget</c> across adapters.</param>
    /// <param name="staticVramBytes">Summed <c>DXGI_ADAPTER_DESC.DedicatedVideoMemory</c> across adapters.</param>
    public static long? ResolveTotal(long? budgetBytes, long? staticVramBytes)
    {
        // A positive budget always wins, even when the static figure differs, e.g. budget
        // 8,589,934,592 with static 4,294,967,295 returns the budget. A zero or negative budget
        // falls through.
        if (budgetBytes is { } budget && budget > 0)
        {
            return budget;
        }

        // Example: no budget and static 6,442,450,944 gives 6,442,450,944. Both null or zero gives
        // null rather than an invented figure.
        return staticVramBytes is { } staticBytes && staticBytes > 0 ? staticBytes : null;
    }

    /// <summary>
    /// Reports whether the displayed figure may be a blend of mismatched
    /// readings: a real budget paired with a non-zero static reading that
    /// reports something different. One source reporting zero while the other
    /// is non-zero is ordinary zero-fallback, not a mismatch, so it stays exact.
    /// </summary>
    public static bool IsApproximate(long? budgetBytes, long? staticVramBytes) =>
        budgetBytes is { } budget
        && budget > 0
        && staticVramBytes is { } staticBytes
        && staticBytes > 0
        && budget != staticBytes;
}
