namespace PrivaVex.BootRepair.Models
{
    /// <summary>
    /// Declared order gives Ok=0, Warning=1, Error=2; default(FindingStatus) is Ok.
    /// </summary>
    public enum FindingStatus { Ok, Warning, Error }
}
