using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Native;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Reads ATA (SATA / old-style SSD / IDE) SMART data through an ordered native transport chain:
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>
/// <description>
/// Fixed disks (SATA / IDE / eSATA / RAID): IOCTL_ATA_PASS_THROUGH (0x4D02C) first, then
/// SAT (SCSI/ATA translation), then DFP_RECEIVE_DRIVE_DATA / DFP_SEND_DRIVE_COMMAND.
/// </description>
/// </item>
/// <item>
/// <description>
/// USB devices: the SAT bridge CDBs for the detected bridge family, then IOCTL_ATA_PASS_THROUGH,
/// then DFP_RECEIVE/SEND_DRIVE_COMMAND.
/// </description>
/// </item>
/// </list>
/// <para>
/// When every transport fails, the reader performs ONE wake-up IDENTIFY followed by a SMART ENABLE
/// command and retries the read exactly once. ENABLE is issued through every transport until one
/// accepts it; a rejected ENABLE never aborts the retry - the read is attempted regardless.
/// </para>
/// <para>
/// SMART commands are issued WITHOUT CompletePhysicalAddress. The data command's
/// PASS_THROUGH_EX DataTransferLength is one sector.
/// </para>
/// <para>
/// The steps of the wake-up + ENABLE retry are written to a session operation log and to the
/// optional trace sink.
/// </para>
/// <para>
/// Temperature is taken from the raw SMART attributes on a best-effort basis; when the
/// device's SMART data carries no temperature attribute, the storage temperature property
/// is returned instead.
/// </para>
/// </remarks>
public sealed class AtaSmartReader
{
    private const ushort AtaFlagsDrdyRequired = 0x01;
    private const ushort AtaFlagsDataIn = 0x02;
    /// <summary>
    /// Applies per pass-through command. One ATA transport attempt issues four commands.
    /// </summary>
    private const uint TimeoutSeconds = 10u;
    private const int SectorSize = 512;
    /// <summary>
    /// Input header bytes before the data area. The size field sits at offset 0 and the task-file
    /// registers at offsets 4 to 10.
    /// </summary>
    private const int DfpHeaderSize = 32;
    private const int DfpOutputHeaderSize = 16;  // bytes preceding the returned drive data in SENDCMDOUTPARAMS

    private readonly Action<string>? _log;

    public AtaSmartReader(Action<string>? log = null) => _log = log;

    /// <summary>
    /// Reads SMART data for the ATA volume at <paramref name="devicePath"/>, walking the ordered
    /// transport chain (and, for USB devices, the vendor SAT CDBs) until one issues. When every
    /// transport fails, performs a wake-up IDENTIFY, a SMART ENABLE, then exactly ONE retry of the
    /// chain before returning the definitive Unavailable; a successful post-recovery read returns
    /// its SMART data as usual.
    /// </summary>
    /// <param name="devicePath">The \\.\PhysicalDriveN path.</param>
    /// <param name="busType">The storage bus type, to choose the matching transports.</param>
    /// <param name="model">The device model, forwarded to the power-on-hours decoder.</param>
    /// <param name="serial">The device serial number, forwarded to the power-on-hours
    /// decoder.</param>
    /// <param name="firmware">The device firmware revision, forwarded to the power-on-hours
    /// decoder.</param>
    public AtaSmartResult Read(string devicePath, STORAGE_BUS_TYPE busType, string? model = null, string? serial = null, string? firmware = null)
    {
        using SafeFileHandle? handle = NativeMethods.OpenDevice(devicePath, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        // Opening failed, so no transport is attempted.
        if (handle is null)
        {
            return AtaSmartResult.Unavailable("The device could not be opened for ATA pass-through (administrator rights are required).");
        }

        // Only BusTypeUsb takes the USB ladder. Every other bus, RAID included, uses the
        // fixed-disk order.
        bool isUsb = busType == STORAGE_BUS_TYPE.BusTypeUsb;
        // For non-USB buses this returns Unknown without sending an INQUIRY.
        SatBridgeFamily bridgeFamily = DetectBridge(handle, isUsb);
        Func<SafeFileHandle, AtaAttempt>[] transports = BuildTransportOrder(isUsb, bridgeFamily);

        byte[]? identifyBytes = null;
        foreach (Func<SafeFileHandle, AtaAttempt> transport in transports)
        {
            AtaAttempt attempt = transport(handle);
            // Keep the first IDENTIFY any transport returned, so a later transport that reads
            // SMART data but fails IDENTIFY still gets the support state and rotation info. It is
            // also passed on to the retry, where it feeds the Unavailable reason.
            identifyBytes ??= attempt.Identify;
            // A null result means this transport gave no usable SMART sector (missing or shorter
            // than 512 bytes), so the loop falls through to the next transport.
            AtaSmartResult? attemptResult = TryBuildSuccess(handle, attempt, identifyBytes, model, serial, firmware);
            if (attemptResult is not null)
            {
                return attemptResult;
            }
        }

        // Reached only when no transport produced a full SMART sector. The recovery pass runs once
        // and always returns; it never loops back here.
        return RetryWithWakeAndEnable(handle, transports, isUsb, bridgeFamily, identifyBytes, model, serial, firmware);
    }

    /// <summary>
    /// Reads the SMART log at <paramref name="logAddress"/> (e.g.
    /// 0x30 = SMART_CONVEYANCE_SELFTEST_LOG, 0x31 = SMART_SELECTIVE_SELFTEST_LOG) via READ LOG EXT.
    /// Returns the raw sector(s), or <c>null</c> if the device could not be opened or the read
    /// failed.
    /// </summary>
    public byte[]? ReadLogExt(string devicePath, uint logAddress, byte sectorCount = 1)
    {
        using SafeFileHandle? handle = NativeMethods.OpenDevice(devicePath, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE);
        if (handle is null)
        {
            return null;
        }

        // A single read with no transport chain and no wake-up retry.
        return AtaReadLogExt.Send(handle, logAddress, sectorCount);
    }

    private static Func<SafeFileHandle, AtaAttempt>[] BuildTransportOrder(bool isUsb, SatBridgeFamily family)
    {
        // Fixed-disk (SATA / IDE / eSATA / RAID) ladder: ATA pass-through -> SAT(non-vendor) ->
        // DFP_RECEIVE/SEND_DRIVE_COMMAND.
        if (!isUsb)
        {
            return new Func<SafeFileHandle, AtaAttempt>[] { ReadViaAta, ReadViaSat, ReadViaDfp };
        }

        // USB ladder: vendor SAT CDBs -> ATA pass-through -> DFP_RECEIVE/SEND_DRIVE_COMMAND.
        // On USB the ATA pass-through IOCTL is only tried after the bridge CDBs.
        return new Func<SafeFileHandle, AtaAttempt>[]
        {
            handle => ReadViaSatBridge(handle, family),
            ReadViaAta,
            ReadViaDfp,
        };
    }

    private static AtaAttempt ReadViaAta(SafeFileHandle handle)
    {
        // All four commands are sent even if an earlier one fails. A failed IDENTIFY does not stop
        // the SMART read.
        AtaCommandResult? identifyResult = SendAta(handle, AtaTaskFile.Identify());
        AtaCommandResult? readDataResult = SendAta(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadData));
        AtaCommandResult? readThresholdsResult = SendAta(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadThresholds));
        // RETURN STATUS moves no data. Its completed registers are kept instead of a data buffer.
        AtaCommandResult? returnStatusResult = SendAta(handle, AtaTaskFile.Smart(AtaSmartCommand.ReturnStatus, 0, 0), dataIn: false);
        byte[]? identify = identifyResult.HasValue ? identifyResult.Value.Data : null;
        byte[]? data = readDataResult.HasValue ? readDataResult.Value.Data : null;
        byte[]? thresholds = readThresholdsResult.HasValue ? readThresholdsResult.Value.Data : null;
        return new AtaAttempt(
            identify,
            data,
            thresholds,
            returnStatusResult);
    }

    private static AtaAttempt ReadViaSat(SafeFileHandle handle) => new(
        ScsiAtaPassThrough.Send(handle, AtaTaskFile.Identify()),
        ScsiAtaPassThrough.Send(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadData)),
        ScsiAtaPassThrough.Send(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadThresholds)),
        ReturnStatus: null);

    private static AtaAttempt ReadViaSatBridge(SafeFileHandle handle, SatBridgeFamily family) => new(
        ScsiAtaPassThrough.SendViaBridge(handle, AtaTaskFile.Identify(), family: family),
        ScsiAtaPassThrough.SendViaBridge(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadData), family: family),
        ScsiAtaPassThrough.SendViaBridge(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadThresholds), family: family),
        ReturnStatus: null);

    private static AtaAttempt ReadViaDfp(SafeFileHandle handle) => new(
        SendDfp(handle, AtaTaskFile.Identify(), true),
        SendDfp(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadData), true),
        SendDfp(handle, AtaTaskFile.Smart(AtaSmartCommand.ReadThresholds), true),
        ReturnStatus: null);

    /// <summary>
    /// Detects the SAT bridge family from an INQUIRY (USB bridges only).
    /// </summary>
    private SatBridgeFamily DetectBridge(SafeFileHandle handle, bool isUsb)
    {
        if (!isUsb)
        {
            return SatBridgeFamily.Unknown;
        }

        SatBridgeIdentification identification = BridgeDetector.Detect(handle);
        if (identification.Family == SatBridgeFamily.Unknown)
        {
            // An Unknown family is still passed to the bridge path, which then uses the generic
            // CDB ladder.
            Log("USB bridge INQUIRY did not identify a known SAT bridge; using the generic SAT CDB ladder (0xA1 then 0x85, targets 0xA0 then 0xB0).");
            return SatBridgeFamily.Unknown;
        }

        Log($"USB bridge INQUIRY: vendor=\"{identification.Vendor ?? "?"}\", product=\"{identification.Product ?? "?"}\", revision=\"{identification.Revision ?? "?"}\"; using the {BridgeDetector.FamilyName(identification.Family)} vendor SAT CDB.");
        return identification.Family;
    }

    /// <summary>
    /// Parses one transport's successful result into the final SMART data. Returns
    /// <see langword="null"/> when the SMART buffer is missing or short, so the ladder can try
    /// the next transport.
    /// </summary>
    private AtaSmartResult? TryBuildSuccess(SafeFileHandle handle, AtaAttempt attempt, byte[]? identifyBytes, string? model, string? serial, string? firmware)
    {
        byte[]? data = attempt.Smart;
        // A short buffer counts the same as a failed transport. ATA pass-through and DFP both
        // return exactly 512 bytes on success, so only an undersized SAT reply can trip the length
        // check.
        if (data is null || data.Length < SectorSize)
        {
            return null;
        }

        // Without an IDENTIFY response, support stays Unknown and the SMART data is used anyway.
        AtaIdentifyInfo identify = identifyBytes is not null
            ? AtaSmartParser.ParseIdentify(identifyBytes)
            : new AtaIdentifyInfo(null, null, AtaSmartSupport.Unknown);
        AtaSmartData smartData = BuildData(attempt.Smart, attempt.Thresholds, attempt.ReturnStatus, identify, identifyBytes, model, serial, firmware);
        // The storage temperature property is queried only when the attributes carry no
        // temperature. This avoids an extra IOCTL when SMART already has one.
        double? temperature = smartData.TemperatureCelsius.HasValue
            ? null
            : StorageTemperaturePropertyReader.Read(handle);
        return AtaSmartResult.FromData(smartData, identify.SmartSupport, temperature);
    }

    /// <summary>
    /// Issues the wake-up IDENTIFY (0xEC) and SMART ENABLE (0xD8) fallback and retries the same
    /// transport chain exactly once. The retry runs even when every transport rejected ENABLE.
    /// </summary>
    private AtaSmartResult RetryWithWakeAndEnable(SafeFileHandle handle, Func<SafeFileHandle, AtaAttempt>[] order, bool isUsb, SatBridgeFamily family, byte[]? identifyBytes, string? model, string? serial, string? firmware)
    {
        // The support state comes from the first pass's IDENTIFY, not the wake-up one. The final
        // reason therefore reflects what was known before recovery.
        AtaSmartSupport support = identifyBytes is not null ? AtaSmartParser.ParseSmartSupport(identifyBytes) : AtaSmartSupport.Unknown;
        // Creating the session log may fail. It is then null, and messages still reach the trace
        // and the optional sink.
        OperationLog? sessionLog = TryCreateSessionLog();
        try
        {
            LogBoth(sessionLog, "SMART retry: every transport (pass-through, SAT/bridge, DFP) failed; starting the wake-up + SMART ENABLE recovery (CrystalDiskInfo parity).");
            string? identifyTransport = TryWakeIdentify(handle, isUsb, family);
            LogBoth(sessionLog, identifyTransport is null
                ? "SMART retry: the wake-up IDENTIFY (0xEC) failed on every transport."
                : $"SMART retry: the wake-up IDENTIFY (0xEC) succeeded via {identifyTransport}.");
            // The ENABLE outcome is only logged. The retry below runs whether or not any transport
            // accepted it.
            string? enableTransport = TryEnableSmart(handle, isUsb, family);
            LogBoth(sessionLog, enableTransport is null
                ? $"SMART retry: SMART ENABLE (0xD8) was rejected by every transport (ATA pass-through{(isUsb ? ", SAT bridge" : string.Empty)}, DFP_SEND_DRIVE_COMMAND)."
                : $"SMART retry: SMART ENABLE (0xD8) succeeded via {enableTransport}.");

            // Starts empty so the retry parses only IDENTIFY data read in this pass.
            byte[]? recoveredIdentify = null;
            foreach (Func<SafeFileHandle, AtaAttempt> transport in order)
            {
                AtaAttempt attempt = transport(handle);
                recoveredIdentify ??= attempt.Identify;
                AtaSmartResult? attemptResult = TryBuildSuccess(handle, attempt, recoveredIdentify, model, serial, firmware);
                if (attemptResult is not null)
                {
                    LogBoth(sessionLog, $"SMART retry: the single post-recovery read succeeded - wake-up IDENTIFY {(identifyTransport is null ? "failed" : "recovered via " + identifyTransport)}; SMART ENABLE {(enableTransport is null ? "failed" : "recovered via " + enableTransport)}.");
                    return attemptResult;
                }
            }

            LogBoth(sessionLog, "SMART retry: the single post-recovery read also failed.");
            // The definitive Unavailable still carries the storage temperature property, so a
            // temperature can be shown without SMART.
            return AtaSmartResult.Unavailable(
                $"{BuildReason(isUsb, support)} A wake-up IDENTIFY (0xEC) and SMART ENABLE (0xD8) were issued and the read was retried once; the retry also failed.",
                support, StorageTemperaturePropertyReader.Read(handle));
        }
        catch (Exception)
        {
            // Any exception during recovery yields the bare reason with no temperature. The
            // finally block still disposes the session log.
            return AtaSmartResult.Unavailable(BuildReason(isUsb, support), support);
        }
        finally
        {
            sessionLog?.Dispose();
        }
    }

    /// <summary>
    /// Issues the wake-up IDENTIFY DEVICE: on USB the SAT bridge path and then the standard
    /// ATA pass-through, on the disk side the ATA pass-through and then the SAT path; DFP is the
    /// last resort on both. Returns the transport name or <see langword="null"/>.
    /// </summary>
    private string? TryWakeIdentify(SafeFileHandle handle, bool isUsb, SatBridgeFamily family)
    {
        try
        {
            if (isUsb)
            {
                if (ScsiAtaPassThrough.SendViaBridge(handle, AtaTaskFile.Identify(), family: family) is not null)
                {
                    return "the SAT bridge path";
                }

                if (SendAta(handle, AtaTaskFile.Identify()) is not null)
                {
                    return "ATA pass-through";
                }
            }
            else
            {
                if (SendAta(handle, AtaTaskFile.Identify()) is not null)
                {
                    return "ATA pass-through";
                }

                if (ScsiAtaPassThrough.Send(handle, AtaTaskFile.Identify()) is not null)
                {
                    return "the SAT path";
                }
            }

            // DFP is tried last on both buses and only reached when the earlier transports
            // returned null.
            return SendDfp(handle, AtaTaskFile.Identify(), true) is not null ? "DFP_RECEIVE_DRIVE_DATA" : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Issues the SMART ENABLE command (0xD8) as a non-data command. The ATA_PASS_THROUGH_EX IOCTL
    /// is attempted first WITHOUT DrdyRequired, then (on USB) the SAT bridge CDB, then
    /// DFP_SEND_DRIVE_COMMAND. Returns the transport name on success, or <see langword="null"/>
    /// when every transport rejected it.
    /// </summary>
    private string? TryEnableSmart(SafeFileHandle handle, bool isUsb, SatBridgeFamily family)
    {
        AtaTaskFile enable = AtaTaskFile.Smart(AtaSmartCommand.Enable);
        // DrdyRequired is waived for ENABLE, so the flag does not make the pass-through reject the
        // command when DRDY is not set.
        if (SendAta(handle, enable, dataIn: false, requireDrdy: false) is not null)
        {
            return "ATA pass-through (IOCTL_ATA_PASS_THROUGH)";
        }

        // The bridge CDB is tried only on USB. On fixed disks ENABLE goes from ATA pass-through
        // straight to DFP, and the SAT path is not used.
        if (isUsb && ScsiAtaPassThrough.SendViaBridge(handle, enable, dataIn: false, family: family) is not null)
        {
            return $"the SAT bridge CDB ({BridgeDetector.FamilyName(family)})";
        }

        // With dataIn false this becomes DFP_SEND_DRIVE_COMMAND with a zero-length data area.
        if (SendDfp(handle, enable, false) is not null)
        {
            return "DFP_SEND_DRIVE_COMMAND";
        }

        return null;
    }

    private static OperationLog? TryCreateSessionLog()
    {
        try
        {
            return new OperationLog("smart-retry");
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void LogBoth(OperationLog? sessionLog, string message)
    {
        sessionLog?.Write(message);
        Log(message);
    }

    private void Log(string message)
    {
        _log?.Invoke(message);
        // Trace output is written even when no sink was supplied.
        System.Diagnostics.Trace.WriteLine(message);
    }

    private static AtaSmartData BuildData(byte[] smartData, byte[]? thresholdData, AtaCommandResult? returnStatus, AtaIdentifyInfo identify, byte[]? identifyBytes, string? model, string? serial, string? firmware)
    {
        // Without thresholds the attributes are still parsed, just with no threshold values.
        IReadOnlyDictionary<byte, byte>? thresholds = thresholdData is not null
            ? AtaSmartParser.ParseThresholds(thresholdData)
            : null;
        IReadOnlyList<SmartAttribute> attributes = AtaSmartParser.ParseAttributes(smartData, thresholds);
        // Only the ATA pass-through transport fills ReturnStatus. For SAT, bridge and DFP reads
        // this stays null.
        bool? returnStatusValue = returnStatus.HasValue ? DetermineReturnStatus(returnStatus.Value) : null;
        long? powerOnHoursRaw = AtaSmartParser.TryGetPowerOnHours(attributes);
        long? powerOnHoursHours = null;
        string? powerOnHoursRuleNote = null;
        // A negative raw value is not decoded into hours, but it is still reported as the raw
        // power-on value.
        if (powerOnHoursRaw is { } raw && raw >= 0)
        {
            int? ataMajor = identifyBytes is not null ? AtaSmartParser.ParseAtaMajorVersion(identifyBytes) : null;
            bool? sata300 = identifyBytes is not null ? AtaSmartParser.ParseSata300OrBetter(identifyBytes) : null;
            (powerOnHoursHours, powerOnHoursRuleNote) = PowerOnHoursDecoder.Decode(
                (ulong)raw, model, serial, firmware, ataMajor, sata300);
        }

        return new AtaSmartData(
            attributes,
            identify.IsSolidState,
            identify.Rpm,
            powerOnHoursHours,
            AtaSmartParser.TryGetTemperatureCelsius(attributes),
            returnStatusValue,
            powerOnHoursRaw,
            powerOnHoursRuleNote);
    }

    /// <summary>
    /// Builds a specific, actionable reason for an Unavailable result from the SMART support state
    /// and the bus type.
    /// </summary>
    private static string BuildReason(bool isUsb, AtaSmartSupport support)
    {
        return support switch
        {
            AtaSmartSupport.SupportedAndDisabled
                => "SMART is supported by this device but disabled in the drive firmware (IDENTIFY word 85 bit 0 is clear).",
            AtaSmartSupport.Unsupported
                => "SMART is not supported by this device (IDENTIFY word 82 bit 0 is clear).",
            AtaSmartSupport.SupportedAndEnabled
                => isUsb
                    ? "SMART is enabled but the USB bridge rejected every pass-through command (ATA pass-through, SAT and DFP all failed)."
                    : "SMART is enabled but no transport could read it (ATA pass-through, SAT and DFP all failed).",
            _ => isUsb
                    ? "SMART is not available over this USB bridge (ATA pass-through, SAT and DFP all failed)."
                    : "SMART is not supported by this controller or device."
        };
    }

    private static bool? DetermineReturnStatus(AtaCommandResult result)
    {
        // RETURN STATUS reports through the cylinder registers of the completed task file. Only
        // the ATA pass-through transport supplies them.
        byte cylinderLow = result.Packet.CurrentTaskFile.CylinderLow;
        byte cylinderHigh = result.Packet.CurrentTaskFile.CylinderHigh;
        // 0xF4/0x2C (threshold exceeded) maps to false, 0x4F/0xC2 (passed) maps to true, and any
        // other pair gives null.
        if (cylinderLow == 0xF4 && cylinderHigh == 0x2C)
        {
            return false;
        }
        else if (cylinderLow == AtaTaskFile.SmartCylinderLow && cylinderHigh == AtaTaskFile.SmartCylinderHigh)
        {
            return true;
        }
        return null;
    }

    private static AtaCommandResult? SendAta(
        SafeFileHandle handle,
        AtaTaskFile task,
        bool dataIn = true,
        bool requireDrdy = true)
    {
        // The data area starts right after the header (DataBufferOffset = headerSize). A read uses
        // headerSize + 512 bytes, and a non-data command uses headerSize bytes.
        int headerSize = Marshal.SizeOf<ATA_PASS_THROUGH_EX>();
        // SMART data reads are one sector.
        int transferLength = dataIn ? SectorSize : 0;
        int bufferLength = headerSize + transferLength;
        var packetBuffer = new byte[bufferLength];

        var packet = new ATA_PASS_THROUGH_EX
        {
            Length = (ushort)headerSize,
            // DrdyRequired unless the caller waives it (SMART ENABLE); DataIn for the data reads.
            // CompletePhysicalAddress is deliberately NOT set.
            AtaFlags = (ushort)((requireDrdy ? AtaFlagsDrdyRequired : 0) | (dataIn ? AtaFlagsDataIn : 0)),
            DataTransferLength = (uint)transferLength,
            TimeOutValue = TimeoutSeconds,
            DataBufferOffset = headerSize,
            CurrentTaskFile = new ATA_TASK_FILE
            {
                Features = task.Feature,
                SectorCount = task.SectorCount,
                SectorNumber = task.SectorNumber,
                CylinderLow = task.CylinderLow,
                CylinderHigh = task.CylinderHigh,
                DriveHead = task.DriveHead,
                Command = task.Command,
            },
        };

        MemoryMarshal.Write(packetBuffer, in packet);

        // The output matches the input size because the driver writes back the completed packet
        // followed by the data.
        var outputBuffer = new byte[bufferLength];
        if (!NativeMethods.TryDeviceIoControl(handle, NativeMethods.IOCTL_ATA_PASS_THROUGH, packetBuffer, outputBuffer, out _))
        {
            return null;
        }

        // The completed task-file registers read here are what DetermineReturnStatus inspects.
        var resultPacket = MemoryMarshal.Read<ATA_PASS_THROUGH_EX>(outputBuffer);
        // A non-data command returns an empty array rather than null, so callers treat any
        // non-null result as success.
        byte[] data = dataIn && transferLength > 0 ? outputBuffer[headerSize..bufferLength] : [];
        return new AtaCommandResult(data, resultPacket);

    }

    /// <summary>
    /// Sends an ATA command through a DFP drive-data IOCTL: DFP_RECEIVE_DRIVE_DATA (0x7C088) for
    /// data-in commands and DFP_SEND_DRIVE_COMMAND (0x7C084) for no-data commands. The input
    /// carries the buffer size followed by the 7 task-file registers (Features, SectorCount,
    /// SectorNumber, CylinderLow, CylinderHigh, DriveHead, Command); the returned drive data
    /// follows the 16-byte SENDCMDOUTPARAMS header. Returns the drive data (empty for a no-data
    /// command) or <see langword="null"/> when the IOCTL fails or the driver reports an error.
    /// </summary>
    private static byte[]? SendDfp(SafeFileHandle handle, AtaTaskFile task, bool dataIn)
    {
        int dataLength = dataIn ? SectorSize : 0;

        // Example: a SMART read needs 32 + 512 = 544 input bytes, and ENABLE needs 32. Bytes after
        // the seven registers stay zero.
        byte[] inputBuffer = new byte[DfpHeaderSize + dataLength];
        BinaryPrimitives.WriteUInt32LittleEndian(inputBuffer.AsSpan(0, 4), (uint)dataLength);  // cBufferSize
        inputBuffer[4] = task.Feature;           // IDEREGS : Features
        inputBuffer[5] = task.SectorCount;       //           SectorCount
        inputBuffer[6] = task.SectorNumber;      //           SectorNumber
        inputBuffer[7] = task.CylinderLow;       //           CylLow
        inputBuffer[8] = task.CylinderHigh;      //           CylHigh
        inputBuffer[9] = task.DriveHead;         //           DriveHead
        inputBuffer[10] = task.Command;          //           Command

        // SENDCMDOUTPARAMS is a 16-byte header (cBufferSize, DRIVERSTATUS{bDriverError,
        // bIDEStatus, bReserved[2], dwReserved[2]}) followed by the drive data.
        byte[] outputBuffer = new byte[DfpOutputHeaderSize + dataLength];
        // The code is picked by direction only: data-in commands use 0x7C088, and non-data
        // commands use 0x7C084.
        uint ioctlCode = dataIn ? 0x7C088u : 0x7C084u;
        if (!NativeMethods.TryDeviceIoControl(handle, ioctlCode, inputBuffer, outputBuffer, out _))
        {
            return null;
        }

        // The driver reports an error through bDriverError while still succeeding the IOCTL.
        if (outputBuffer[4] != 0)
        {
            return null;
        }

        // Example: for a 512-byte read the output is 16 + 512 = 528 bytes, and the drive data is
        // bytes 16..528.
        return dataIn ? outputBuffer[DfpOutputHeaderSize..(DfpOutputHeaderSize + dataLength)] : [];
    }

    /// <summary>
    /// Outcome of one transport's IDENTIFY + READ DATA + READ THRESHOLDS attempt.
    /// <see cref="ReturnStatus"/> is populated only by the ATA pass-through transport (which
    /// records the completed task-file registers).
    /// </summary>
    private readonly record struct AtaAttempt(byte[]? Identify, byte[]? Smart, byte[]? Thresholds, AtaCommandResult? ReturnStatus);

    private readonly record struct AtaCommandResult(byte[] Data, ATA_PASS_THROUGH_EX Packet);
}
