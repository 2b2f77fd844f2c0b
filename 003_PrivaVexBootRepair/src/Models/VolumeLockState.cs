/*
 * Defines a volume's lock state as unlocked, locked, or unknown.
 */
namespace PrivaVex.BootRepair.Models
{
    public enum VolumeLockState { Unlocked, Locked, Unknown }
}
