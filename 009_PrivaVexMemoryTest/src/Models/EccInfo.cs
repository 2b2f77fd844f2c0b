/*
 * Reports whether ECC memory was detected, as a nullable flag, with a note.
 */
namespace PrivaVex.MemoryTest.Models;

public sealed record EccInfo(bool? EccDetected, string Note);
