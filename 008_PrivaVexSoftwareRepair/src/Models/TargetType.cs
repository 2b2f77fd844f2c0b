namespace PrivaVex.SoftwareRepair.Models;

/// <summary>
/// What a <see cref="ResidueFinding"/> points at, which decides how it is backed up and removed.
/// </summary>
public enum TargetType
{
    /// <summary>A registry key, for example a leftover uninstall entry.</summary>
    RegistryKey,

    /// <summary>A single registry value; its path is the key path followed by the value name.</summary>
    RegistryValue,

    /// <summary>A folder on disk.</summary>
    Directory,
}
