/*
 * Holds the module's name as one compile-time string constant.
 */
namespace PrivaVex.BootRepair;

public static class ModuleInfo
{
    public const string Name = "PrivaVex.BootRepair";
}
