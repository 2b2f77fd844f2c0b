namespace PrivaVex.Core.Native;

/// <summary>FIRMWARE_TYPE (winnt.h), as returned by <c>GetFirmwareType</c>.</summary>
public enum FIRMWARE_TYPE
{
    /// <summary>The firmware type is unknown.</summary>
    FirmwareTypeUnknown = 0,

    /// <summary>Legacy BIOS.</summary>
    FirmwareTypeBios = 1,

    /// <summary>UEFI.</summary>
    FirmwareTypeUefi = 2,
}

/// <summary>STORAGE_BUS_TYPE (winioctl.h): the bus a storage device is attached through.</summary>
public enum STORAGE_BUS_TYPE
{
    /// <summary>Unknown bus.</summary>
    BusTypeUnknown = 0x00,
    /// <summary>SCSI.</summary>
    BusTypeScsi = 0x01,
    /// <summary>ATAPI.</summary>
    BusTypeAtapi = 0x02,
    /// <summary>ATA.</summary>
    BusTypeAta = 0x03,
    /// <summary>IEEE 1394.</summary>
    BusType1394 = 0x04,
    /// <summary>SSA.</summary>
    BusTypeSsa = 0x05,
    /// <summary>Fibre Channel.</summary>
    BusTypeFibre = 0x06,
    /// <summary>USB.</summary>
    BusTypeUsb = 0x07,
    /// <summary>RAID.</summary>
    BusTypeRAID = 0x08,
    /// <summary>iSCSI.</summary>
    BusTypeiScsi = 0x09,
    /// <summary>Serial Attached SCSI.</summary>
    BusTypeSas = 0x0A,
    /// <summary>SATA.</summary>
    BusTypeSata = 0x0B,
    /// <summary>Secure Digital.</summary>
    BusTypeSd = 0x0C,
    /// <summary>MultiMedia Card.</summary>
    BusTypeMmc = 0x0D,
    /// <summary>Virtual.</summary>
    BusTypeVirtual = 0x0E,
    /// <summary>File-backed virtual.</summary>
    BusTypeFileBackedVirtual = 0x0F,
    /// <summary>Storage Spaces.</summary>
    BusTypeSpaces = 0x10,
    /// <summary>NVMe.</summary>
    BusTypeNvme = 0x11,
    /// <summary>Storage class memory.</summary>
    BusTypeSCM = 0x12,
    /// <summary>Universal Flash Storage.</summary>
    BusTypeUfs = 0x13,
    /// <summary>NVMe over Fabrics.</summary>
    BusTypeNvmeof = 0x14,
}

/// <summary>STORAGE_PROPERTY_ID (winioctl.h): the property an IOCTL_STORAGE_QUERY_PROPERTY asks for.</summary>
public enum STORAGE_PROPERTY_ID
{
    /// <summary>STORAGE_DEVICE_DESCRIPTOR.</summary>
    StorageDeviceProperty = 0,

    /// <summary>Protocol-specific data from the adapter (e.g. an NVMe log page).</summary>
    StorageAdapterProtocolSpecificProperty = 49,

    /// <summary>Protocol-specific data from the device (e.g. an NVMe log page).</summary>
    StorageDeviceProtocolSpecificProperty = 50,

    /// <summary>STORAGE_TEMPERATURE_DATA_DESCRIPTOR.</summary>
    StorageDeviceTemperatureProperty = 52,
}

/// <summary>STORAGE_QUERY_TYPE (winioctl.h).</summary>
public enum STORAGE_QUERY_TYPE
{
    /// <summary>Return the property descriptor.</summary>
    PropertyStandardQuery = 0,
}

/// <summary>STORAGE_PROTOCOL_TYPE (winioctl.h).</summary>
public enum STORAGE_PROTOCOL_TYPE
{
    /// <summary>NVMe.</summary>
    ProtocolTypeNvme = 3,
}

/// <summary>Access rights passed to <c>CreateFile</c> (winnt.h).</summary>
[Flags]
public enum FILE_ACCESS : uint
{
    /// <summary>Read attributes only; enough for most storage IOCTLs without administrator rights.</summary>
    FILE_READ_ATTRIBUTES = 0x00000080,

    /// <summary>Generic write access.</summary>
    GENERIC_WRITE = 0x40000000,

    /// <summary>Generic read access.</summary>
    GENERIC_READ = 0x80000000,
}

/// <summary>Share modes passed to <c>CreateFile</c> (winnt.h).</summary>
[Flags]
public enum FILE_SHARE : uint
{
    /// <summary>Others may open the object for reading.</summary>
    FILE_SHARE_READ = 0x00000001,

    /// <summary>Others may open the object for writing.</summary>
    FILE_SHARE_WRITE = 0x00000002,
}
