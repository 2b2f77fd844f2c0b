using System.Reflection;

namespace PrivaVex.App.ViewModels;

/// <summary>
/// Central product identity. The version is read from the assembly's
/// informational version (without any "+" build metadata),
/// falling back to the numeric assembly version.
/// </summary>
internal static class AppInfo
{
    public const string ProductName = "OBLAVIO Toolkit";

    /// <summary>
    /// Computed once per process; "2.1.0+abc123" yields "v2.1.0".
    /// </summary>
    public static string VersionText { get; } = "v" + ResolveVersion();

    private static string ResolveVersion()
    {
        // GetEntryAssembly can return null, for example under a test host.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
