using System.Windows;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;

namespace PrivaVex.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The returned error is discarded, so a cleanup failure never appears in the shell error
        // banner.
        try
        {
            // Prune old log folders (best-effort; a failure here must never block the UI).
            OperationLog.PruneOldLogs(AppConfig.Load().Log.RetentionDays);
        }
        catch (Exception exception)
        {
            ErrorHandler.Handle("Shell", exception, "The startup log cleanup could not be completed.");
        }
    }
}
