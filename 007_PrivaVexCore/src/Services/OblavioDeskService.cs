using System.Diagnostics;
using System.Net.Http;
using PrivaVex.Core.Configuration;

namespace PrivaVex.Core.Services;

/// <summary>
/// Finds, launches and installs OBLAVIODesk, the remote-support client the header button opens.
/// The client is installed per user as one executable under <see cref="InstallDirectory"/>.
/// </summary>
public static class OblavioDeskService
{
    private const string ExecutableName = "OBLAVIODesk.exe";

    /// <summary><c>%LocalAppData%\PrivaVex\OBLAVIODesk</c>.</summary>
    public static string InstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaVex", "OBLAVIODesk");

    /// <summary>True when the client is installed; <paramref name="executablePath"/> is then its path.</summary>
    public static bool IsInstalled(out string? executablePath)
    {
        string candidate = Path.Combine(InstallDirectory, ExecutableName);
        executablePath = File.Exists(candidate) ? candidate : null;
        return executablePath is not null;
    }

    /// <summary>Starts the client from its own folder.</summary>
    public static void Launch(string executablePath)
    {
        Process.Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
        })?.Dispose();
    }

    /// <summary>
    /// Downloads the client from <see cref="OblavioDeskOptions.DownloadUrl"/> into
    /// <see cref="InstallDirectory"/> and returns the installed executable's path.
    /// </summary>
    public static Task<string> DownloadAndInstallAsync(
        IProgress<OblavioDeskProgressReport>? progress, CancellationToken cancellationToken) =>
        DownloadAndInstallAsync(AppConfig.Load().OblavioDesk.DownloadUrl, InstallDirectory, progress, cancellationToken);

    /// <summary>
    /// Streams <paramref name="downloadUrl"/> to a partial file, reporting each chunk, and moves it
    /// into place only when complete; a failed or cancelled download leaves nothing behind.
    /// </summary>
    internal static async Task<string> DownloadAndInstallAsync(string downloadUrl, string installDirectory,
        IProgress<OblavioDeskProgressReport>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new OblavioDeskProgressReport { Status = "Connecting to the download server..." });
        using HttpClient client = new();
        using HttpResponseMessage response = await client.GetAsync(
            downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;

        Directory.CreateDirectory(installDirectory);
        string target = Path.Combine(installDirectory, ExecutableName);
        string partial = target + ".part";
        long downloaded = 0;
        try
        {
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream destination = new(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloaded += read;
                    progress?.Report(new OblavioDeskProgressReport
                    {
                        Percentage = total > 0 ? downloaded * 100.0 / total.Value : 0,
                        BytesDownloaded = downloaded,
                        TotalBytes = total,
                        Status = "Downloading OBLAVIODesk...",
                    });
                }
            }

            File.Move(partial, target, overwrite: true);
        }
        catch
        {
            File.Delete(partial);
            throw;
        }

        progress?.Report(new OblavioDeskProgressReport
        {
            Percentage = 100,
            BytesDownloaded = downloaded,
            TotalBytes = total,
            Status = "OBLAVIODesk is installed.",
        });
        return target;
    }
}
