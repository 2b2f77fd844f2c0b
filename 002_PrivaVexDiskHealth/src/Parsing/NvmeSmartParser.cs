using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DiskHealth.Parsing;

/// <summary>
/// Pure, dependency-free parser for the NVMe SMART / Health Information log page (log identifier
/// 0x02, 512 bytes) returned by the Get Log Page admin command.
/// </summary>
/// <remarks>
/// NVMe Health Information page layout: critical warning (byte 0), composite
/// temperature (bytes 1-2, Kelvin), available spare (3), available spare threshold (4), percentage
/// used (5), data units read/written (32/48), host read/write commands (64/80), controller busy time
/// (96), power cycles (112), power-on hours (128), unsafe shutdowns (144), media/data integrity
/// errors (160), error information log entries (176), warning/critical composite temperature time
/// (192/196), and eight temperature sensors (200).
/// </remarks>
public static class NvmeSmartParser
{
    /// <summary>Size, in bytes, of one Health Information log page (log identifier 0x02).</summary>
    public const int LogPageSize = 512;

    /// <summary>Number of temperature sensor fields in the Health Information page.</summary>
    public const int TemperatureSensorCount = 8;

    /// <summary>
    /// Byte offsets into the 512-byte page. Each counter field is 16 bytes wide, and only its low 8
    /// bytes are read.
    /// </summary>
    private const int CompositeTemperatureOffset = 1;
    private const int AvailableSpareOffset = 3;
    private const int AvailableSpareThresholdOffset = 4;
    private const int PercentageUsedOffset = 5;
    private const int DataUnitsReadOffset = 32;
    private const int DataUnitsWrittenOffset = 48;
    private const int HostReadCommandsOffset = 64;
    private const int HostWriteCommandsOffset = 80;
    private const int ControllerBusyTimeOffset = 96;
    private const int PowerCyclesOffset = 112;
    private const int PowerOnHoursOffset = 128;
    private const int UnsafeShutdownsOffset = 144;
    private const int MediaErrorsOffset = 160;
    private const int ErrorInformationLogEntriesOffset = 176;
    private const int WarningCompositeTemperatureOffset = 192;
    private const int CriticalCompositeTemperatureOffset = 196;
    private const int TemperatureSensor1Offset = 200;

    /// <summary>
    /// Parses the Health Information page.
    /// </summary>
    /// <param name="log">A 512-byte Health Information log page. Larger or smaller spans are accepted; pages shorter than 512 bytes yield a <strong>IsAvailable == false</strong> result.</param>
    /// <returns>The parsed NVMe SMART data.</returns>
    public static NvmeSmartData Parse(ReadOnlySpan<byte> log)
    {
        // Every field lies below byte 216, yet a full page is required. Shorter input yields null
        // values and CriticalWarning 0.
        if (log.Length < LogPageSize)
        {
            return new NvmeSmartData(
                IsAvailable: false,
                CriticalWarning: 0,
                TemperatureCelsius: null,
                AvailableSpare: null,
                AvailableSpareThreshold: null,
                PercentageUsed: null,
                PowerOnHours: null,
                MediaErrors: null,
                UnsafeShutdowns: null
            );
        }

        // Composite temperature is in Kelvin, and 0 means not reported. For example, 310 K gives
        // 36.85 C.
        ushort compositeTemperatureKelvin = BinaryPrimitives.ReadUInt16LittleEndian(log.Slice(CompositeTemperatureOffset, 2));
        double? compositeTemperatureCelsius = compositeTemperatureKelvin > 0
            ? compositeTemperatureKelvin - 273.15
            : null;

        // The page is at least 512 bytes here, so the sensor parser's own 216-byte check always
        // passes.
        return new NvmeSmartData(
            IsAvailable: true,
            CriticalWarning: log[0],
            TemperatureCelsius: compositeTemperatureCelsius,
            AvailableSpare: log[AvailableSpareOffset],
            AvailableSpareThreshold: log[AvailableSpareThresholdOffset],
            PercentageUsed: log[PercentageUsedOffset],
            PowerOnHours: (long)ReadUInt64(log, PowerOnHoursOffset),
            MediaErrors: ReadUInt64(log, MediaErrorsOffset),
            UnsafeShutdowns: ReadUInt64(log, UnsafeShutdownsOffset)
        )
        {
            DataUnitsRead = ReadUInt64(log, DataUnitsReadOffset),
            DataUnitsWritten = ReadUInt64(log, DataUnitsWrittenOffset),
            HostReadCommands = ReadUInt64(log, HostReadCommandsOffset),
            HostWriteCommands = ReadUInt64(log, HostWriteCommandsOffset),
            ControllerBusyMinutes = ReadUInt64(log, ControllerBusyTimeOffset),
            PowerCycles = ReadUInt64(log, PowerCyclesOffset),
            ErrorInformationLogEntries = ReadUInt64(log, ErrorInformationLogEntriesOffset),
            WarningCompositeTemperatureMinutes = ReadUInt32(log, WarningCompositeTemperatureOffset),
            CriticalCompositeTemperatureMinutes = ReadUInt32(log, CriticalCompositeTemperatureOffset),
            SensorTemperatures = ParseSensorTemperatures(log)
        };
    }

    /// <summary>
    /// Parses the eight temperature sensors (bytes 200-215), returning each as Celsius.
    /// </summary>
    /// <param name="log">A Health Information page (the sensor fields end at byte 216).</param>
    /// <returns>The sensors reading at least 273 K, in on-disk order; lower values are skipped as "not implemented / invalid". Empty when the page is shorter than 216 bytes.</returns>
    /// <remarks>
    /// Kelvin to Celsius: (Kelvin - 273.15).
    /// </remarks>
    public static IReadOnlyList<NvmeTemperatureSensor> ParseSensorTemperatures(ReadOnlySpan<byte> log)
    {
        // Eight 2-byte sensors starting at byte 200 end at 200 + 8 x 2 = 216.
        const int reservedRegionOffset = 216;

        var results = new List<NvmeTemperatureSensor>(TemperatureSensorCount);
        if (log.Length < reservedRegionOffset)
        {
            return results;
        }

        for (int index = 0; index < TemperatureSensorCount; index++)
        {
            int offset = TemperatureSensor1Offset + index * 2;
            ushort kelvin = BinaryPrimitives.ReadUInt16LittleEndian(log.Slice(offset, 2));
            // Readings below 273 K, including 0, are skipped. Each kept sensor retains its 1-based
            // position, so gaps stay visible.
            if (kelvin < 273)
            {
                continue;
            }

            results.Add(new NvmeTemperatureSensor(
                Index: index + 1,
                Celsius: kelvin - 273.15
            ));
        }

        return results;
    }

    private static ulong ReadUInt64(ReadOnlySpan<byte> buffer, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(offset, 8));

    private static uint ReadUInt32(ReadOnlySpan<byte> buffer, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset, 4));
}
