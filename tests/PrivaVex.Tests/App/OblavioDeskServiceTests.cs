/*
 * Tests OblavioDeskService.DownloadAndInstallAsync against a GatewayServer on a free local port
 * that serves a temporary downloads folder. The constructor writes one seeded random file there.
 * Each test then fetches it, or a missing name, into a separate install folder, and Dispose stops
 * the server and deletes the whole temporary tree.
 */
using System.Net.Http;
using OblavioGateway;
using PrivaVex.Core.Services;
using PrivaVex.Tests.Thermal;
using Xunit;

namespace PrivaVex.Tests.App;

/// <summary>The header button's download, against the stand-in server's /downloads route.</summary>
public sealed class OblavioDeskServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "privavex-desk-" + Guid.NewGuid().ToString("N"));
    private readonly GatewayServer _server;
    private readonly byte[] _payload = new byte[300_000];

    public OblavioDeskServiceTests()
    {
        // The fixed seed yields the same 300,000 bytes on every run, so a failing byte comparison
        // can be reproduced.
        new Random(7).NextBytes(_payload);
        Directory.CreateDirectory(Path.Combine(_root, "downloads"));
        File.WriteAllBytes(Path.Combine(_root, "downloads", "OBLAVIODesk.exe"), _payload);

        _server = new GatewayServer(GatewayFixture.FreePort(), Path.Combine(_root, "downloads"));
        _server.Start();
    }

    private string InstallDirectory => Path.Combine(_root, "install");

    [Fact]
    public async Task Download_SavesTheFileAndReportsProgressToHundred()
    {
        var reports = new Recorder();

        string path = await OblavioDeskService.DownloadAndInstallAsync(
            _server.BaseUrl + "/downloads/OBLAVIODesk.exe", InstallDirectory, reports, CancellationToken.None);

        Assert.Equal(_payload, File.ReadAllBytes(path));
        Assert.Equal(100, reports.Items[^1].Percentage);
        // Only reports with bytes received are checked. Each must carry the full file length as
        // its total, and their counts must already be in ascending order, so progress never goes
        // backwards.
        var chunks = reports.Items.Where(r => r.BytesDownloaded > 0).ToList();
        Assert.All(chunks, r => Assert.Equal(_payload.Length, r.TotalBytes));
        Assert.Equal(chunks.Select(r => r.BytesDownloaded).Order(), chunks.Select(r => r.BytesDownloaded));
    }

    [Fact]
    public async Task CancelledDownload_LeavesNoFile()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled on the first report that shows bytes received, so the transfer
        // stops partway rather than before it starts.
        var reports = new Recorder(report => { if (report.BytesDownloaded > 0) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => OblavioDeskService.DownloadAndInstallAsync(
            _server.BaseUrl + "/downloads/OBLAVIODesk.exe", InstallDirectory, reports, cts.Token));

        // Directory.GetFiles throws when the folder is missing, so this also requires a cancelled
        // download to leave the install folder in place but empty.
        Assert.Empty(Directory.GetFiles(InstallDirectory));
    }

    [Fact]
    public async Task MissingFile_FailsWithoutInstalling()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => OblavioDeskService.DownloadAndInstallAsync(
            _server.BaseUrl + "/downloads/missing.exe", InstallDirectory, null, CancellationToken.None));

        // Unlike cancellation, a failed request must not create the install folder at all.
        Assert.False(Directory.Exists(InstallDirectory));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Every report is stored in arrival order before the optional callback runs, which lets a test
    /// react to progress while the download is still going.
    /// </summary>
    private sealed class Recorder(Action<OblavioDeskProgressReport>? onReport = null) : IProgress<OblavioDeskProgressReport>
    {
        public List<OblavioDeskProgressReport> Items { get; } = [];

        public void Report(OblavioDeskProgressReport value)
        {
            Items.Add(value);
            onReport?.Invoke(value);
        }
    }
}
