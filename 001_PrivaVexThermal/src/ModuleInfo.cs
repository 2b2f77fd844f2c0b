/*
 * Holds the module's name as a compile-time constant string.
 */
namespace PrivaVex.Thermal;

public static class ModuleInfo
{
    public const string Name = "PrivaVex.Thermal";
}
