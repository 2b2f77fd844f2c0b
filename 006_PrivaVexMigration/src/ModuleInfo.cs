/*
 * Exposes the module's name as a compile-time constant string.
 */
namespace PrivaVex.Migration;

public static class ModuleInfo
{
    public const string Name = "PrivaVex.Migration";
}
