namespace PrivaVex.Core.Configuration;

/// <summary>
/// Where the header's OBLAVIODesk button downloads the remote-support client from.
/// </summary>
public sealed class OblavioDeskOptions
{
    /// <summary>The download address of <c>OBLAVIODesk.exe</c>; the local stand-in server by default.</summary>
    public string DownloadUrl { get; set; } = "http://127.0.0.1:5095/downloads/OBLAVIODesk.exe";
}
