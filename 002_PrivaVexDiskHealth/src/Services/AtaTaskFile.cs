namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Immutable ATA task-file register image for the SAT pass-through path.
/// </summary>
public readonly record struct AtaTaskFile(
    byte Command,
    byte Feature,
    byte SectorCount,
    byte SectorNumber,
    byte CylinderLow,
    byte CylinderHigh,
    byte DriveHead)
{
    /// <summary>IDENTIFY DEVICE command opcode.</summary>
    public const byte CommandIdentify = 0xEC;

    /// <summary>SMART command opcode (SMART READ DATA / LOG / STATUS).</summary>
    public const byte CommandSmart = 0xB0;

    /// <summary>READ LOG EXT command opcode.</summary>
    public const byte CommandReadLogExt = 0x2F;

    /// <summary>SMART feature value: read the attribute data block.</summary>
    public const byte FeatureReadData = 0xD0;

    /// <summary>SMART feature value: read the attribute threshold block.</summary>
    public const byte FeatureReadThresholds = 0xD1;

    /// <summary>SMART feature value: issue / read SMART RETURN STATUS.</summary>
    public const byte FeatureReturnStatus = 0xDA;

    /// <summary>SMART feature value: ensure SMART operations are enabled.</summary>
    public const byte FeatureEnableSmart = 0xD8;

    /// <summary>SMART cylinder low signature (must be 0x4F).</summary>
    public const byte SmartCylinderLow = 0x4F;

    /// <summary>SMART cylinder high signature (must be 0xC2).</summary>
    public const byte SmartCylinderHigh = 0xC2;

    /// <summary>Drive/head value selecting the master device.</summary>
    public const byte DriveHeadMaster = 0xA0;

    /// <summary>Drive/head value selecting the slave device.</summary>
    public const byte DriveHeadSlave = 0xB0;

    /// <summary>Drive/head bit enabling LBA addressing.</summary>
    public const byte DriveHeadLba = 0x40;

    /// <summary>Task file for IDENTIFY DEVICE.</summary>
    public static AtaTaskFile Identify(byte driveHead = DriveHeadMaster)
        => new(CommandIdentify, 0, 0, 0, 0, 0, driveHead);

    /// <summary>Task file for a SMART command with a sub-feature value.</summary>
    public static AtaTaskFile Smart(byte feature, byte sectorCount = 1, byte sectorNumber = 1, byte driveHead = DriveHeadMaster)
        => new(CommandSmart, feature, sectorCount, sectorNumber, SmartCylinderLow, SmartCylinderHigh, driveHead);
}
