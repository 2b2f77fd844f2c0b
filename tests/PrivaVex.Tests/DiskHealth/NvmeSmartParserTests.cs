/*
 * Builds a 512-byte NVMe SMART/health log with values at their standard offsets and checks what
 * NvmeSmartParser.Parse extracts. A log one byte short comes back marked unavailable, with empty
 * fields.
 */
using System.Buffers.Binary;
using PrivaVex.DiskHealth.Models;
using PrivaVex.DiskHealth.Parsing;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class NvmeSmartParserTests
{
    [Fact]
    public void Parse_HealthLog_FillsTheRecordTheScorerAndDetailPaneRead()
    {
        byte[] log = new byte[512];
        // Critical warning 0x05 sets bits 0 and 2, the two flags asserted below.
        log[0] = 0x05;
        // Temperatures are in kelvin: 310 K − 273.15 = 36.85 °C.
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), 310);
        log[3] = 100;
        log[4] = 10;
        log[5] = 3;
        // Each data unit is 512 000 bytes. 2 000 000 units are 1.024e12 bytes, about 953.7 GiB
        // shown as GB. 3 000 000 units are 1.536e12 bytes, about 1.4 TiB shown as TB.
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(32), 2_000_000);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(48), 3_000_000);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(112), 42);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(128), 1234);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(144), 7);
        BinaryPrimitives.WriteUInt64LittleEndian(log.AsSpan(160), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(log.AsSpan(192), 15);
        // Sensor slots sit at 200, 202 and 204. 300 K and 320 K become 26.9 and 46.9 °C, and the
        // slot at 202 stays 0.
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(200), 300);
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(204), 320);

        NvmeSmartData data = NvmeSmartParser.Parse(log);

        Assert.True(data.IsAvailable);
        Assert.Equal(36.85, data.TemperatureCelsius!.Value, 2);
        Assert.Equal(((byte?)100, (byte?)10, (byte?)3), (data.AvailableSpare, data.AvailableSpareThreshold, data.PercentageUsed));
        Assert.Equal((1234L, 7UL, 2UL, 42UL, 15U), (data.PowerOnHours!.Value, data.UnsafeShutdowns!.Value, data.MediaErrors!.Value, data.PowerCycles!.Value, data.WarningCompositeTemperatureMinutes!.Value));
        Assert.Equal(["Available spare below threshold", "Degraded reliability"], data.CriticalWarningFlags);
        Assert.Equal(("953.7 GB", "1.4 TB"), (data.DataReadText, data.DataWrittenText));
        // Sensor 2 reads 0 K and is skipped; the others keep their 1-based positions.
        Assert.Equal("Sensor 1: 26.9 °C, Sensor 3: 46.9 °C", data.SensorTemperaturesText);
    }

    [Fact]
    public void Parse_ShortLog_IsNotAvailable()
    {
        // 511 bytes is one byte short of a full log, so nothing is decoded.
        NvmeSmartData data = NvmeSmartParser.Parse(new byte[511]);

        Assert.False(data.IsAvailable);
        Assert.Null(data.PercentageUsed);
        Assert.Empty(data.SensorTemperatures);
    }
}
