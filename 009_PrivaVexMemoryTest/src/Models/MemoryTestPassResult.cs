/*
 * Summarizes one pass: bytes tested, error count, duration, throughput and outcome.
 */
namespace PrivaVex.MemoryTest.Models;

public sealed record MemoryTestPassResult(int Pass, long BytesTested, long ErrorCount, TimeSpan Elapsed, double MegabytesPerSecond, bool Passed);
