namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// WMIのWin32_DiskDriveから取得したデバイス情報。
/// </summary>
public sealed record Win32DiskDriveInfo(
    int Index,
    string Model,
    string Serial,
    string Firmware,
    string InterfaceType);
