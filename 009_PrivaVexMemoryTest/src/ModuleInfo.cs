namespace PrivaVex.MemoryTest;

/// <summary>
/// Module identifier constants for the OBLAVIO MemoryTest assembly.
/// </summary>
public static class ModuleInfo
{
    /// <summary>Module name.</summary>
    public const string Name = "PrivaVex.MemoryTest";
}
