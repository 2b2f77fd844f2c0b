using PrivaVex.Core.Native;

namespace PrivaVex.DiskHealth.Models;

/// <summary>
/// STORAGE_DEVICE_DESCRIPTORから取り出したModel/SerialNumber/FirmwareRevision/BusTypeの情報。
/// </summary>
public sealed record StorageDeviceIdentity(
    string Model,
    string Serial,
    string Firmware,
    STORAGE_BUS_TYPE BusType);
