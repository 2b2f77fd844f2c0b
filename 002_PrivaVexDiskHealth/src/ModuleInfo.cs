namespace PrivaVex.DiskHealth;

/// <summary>
/// PrivaVex.DiskHealthアセンブリの情報。
/// </summary>
public static class ModuleInfo
{
    /// <summary>アセンブリ名。</summary>
    public const string Name = "PrivaVex.DiskHealth";
}
