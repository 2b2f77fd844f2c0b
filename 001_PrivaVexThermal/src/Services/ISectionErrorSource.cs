using PrivaVex.Core.Diagnostics;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Implemented by services and view-model providers that capture scoped
/// <see cref="SectionError"/> diagnostics on failure. The UI reads <see cref="LastError"/>
/// after a snapshot fetch or analysis run to surface collector failures.
/// </summary>
public interface ISectionErrorSource
{
    /// <summary>
    /// Null means the latest run captured no error. Read it after that run completes.
    /// </summary>
    SectionError? LastError { get; }
}
