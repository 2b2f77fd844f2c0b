/*
 * Feeds BcdParser a captured "bcdedit /enum all" listing and feeds BitLockerStatus manage-bde
 * reports built inside the tests. It checks the parsed store, the lock-state classification and
 * the drive-letter normalization. All input is held as strings, so no command is run.
 */
using PrivaVex.BootRepair.Models;
using PrivaVex.BootRepair.Parsing;
using PrivaVex.BootRepair.Services;
using PrivaVex.Core.Diagnostics;
using Xunit;

namespace PrivaVex.Tests.BootRepair;

public sealed class BcdAndBitLockerTests
{
    // As "bcdedit /enum all" prints it on a UEFI machine (trimmed), CRLF line ends.
    private const string EnumAll =
        "Firmware Boot Manager\r\n" +
        "---------------------\r\n" +
        "identifier              {fwbootmgr}\r\n" +
        "displayorder            {bootmgr}\r\n" +
        "                        {b7e8a2c1-0000-4000-8000-000000000001}\r\n" +
        "timeout                 0\r\n" +
        "\r\n" +
        "Windows Boot Manager\r\n" +
        "--------------------\r\n" +
        "identifier              {bootmgr}\r\n" +
        "device                  partition=\\Device\\HarddiskVolume1\r\n" +
        "path                    \\EFI\\Microsoft\\Boot\\bootmgfw.efi\r\n" +
        "description             Windows Boot Manager\r\n" +
        "default                 {current}\r\n" +
        "\r\n" +
        "Firmware Application (101fffff)\r\n" +
        "-------------------------------\r\n" +
        "identifier              {b7e8a2c1-0000-4000-8000-000000000001}\r\n" +
        "description             UEFI: PXE IPv4\r\n" +
        "\r\n" +
        "Windows Boot Loader\r\n" +
        "-------------------\r\n" +
        "identifier              {current}\r\n" +
        "device                  partition=C:\r\n" +
        "path                    \\WINDOWS\\system32\\winload.efi\r\n" +
        "description             Windows 11\r\n" +
        "osdevice                partition=C:\r\n" +
        "Windows Boot Loader\r\n" +
        "-------------------\r\n" +
        "identifier              {b7e8a2c1-0000-4000-8000-00000000000f}\r\n" +
        "device                  ramdisk=[C:]\\Recovery\\WindowsRE\\Winre.wim,{b7e8a2c1-0000-4000-8000-000000000010}\r\n" +
        "description             Windows Recovery Environment\r\n" +
        "\r\n" +
        "Resume from Hibernate\r\n" +
        "---------------------\r\n" +
        "identifier              {b7e8a2c1-0000-4000-8000-000000000002}\r\n" +
        "path                    \\WINDOWS\\system32\\winresume.efi\r\n";

    [Fact]
    public void BcdParser_ReadsEveryBlockOfEnumAll()
    {
        BcdStore store = BcdParser.Parse(EnumAll);

        // These are the six headed blocks in EnumAll: firmware boot manager, boot manager,
        // firmware application, two boot loaders and resume from hibernate.
        Assert.Equal(6, store.Entries.Count);
        Assert.Equal(@"partition=\Device\HarddiskVolume1", store.BootManager?.Device);
        // Firmware entries keep listing order, so the firmware boot manager comes first and the
        // firmware application second.
        Assert.Equal(["{fwbootmgr}", "{b7e8a2c1-0000-4000-8000-000000000001}"], store.FirmwareEntries.Select(e => e.Identifier));
        Assert.Equal(2, store.OsLoaders.Count);
        BcdEntry current = store.OsLoaders[0];
        Assert.True(current.HasWinLoad && current.HasOsDevice);
        Assert.Equal(("Windows 11", "partition=C:"), (current.Description, current.OsDevice));
        // The recovery loader follows without a blank line and lacks path and osdevice.
        BcdEntry recovery = store.OsLoaders[1];
        Assert.False(recovery.HasWinLoad || recovery.HasOsDevice);
        // The wrapped displayorder continuation has no key and is dropped.
        Assert.Equal("{bootmgr}", store.Entries[0].Elements["displayorder"]);
        // Input holding only whitespace and a line break gives an empty store rather than an
        // exception.
        Assert.True(BcdParser.Parse(" \r\n").IsEmpty);
    }

    /// <summary>
    /// After a clean exit the Lock Status line decides the result. With exit code 1, Locked is
    /// still reported while Unlocked becomes Unknown. Empty output or a timeout gives Unknown
    /// whatever the line says.
    /// </summary>
    [Theory]
    [InlineData("    Lock Status:          Unlocked\r\n", 0, false, VolumeLockState.Unlocked)]
    [InlineData("    Lock Status:          Locked\r\n", 0, false, VolumeLockState.Locked)]
    [InlineData("    Lock Status:          Locked\r\n", 1, false, VolumeLockState.Locked)]
    [InlineData("    Lock Status:          Unlocked\r\n", 1, false, VolumeLockState.Unknown)]
    [InlineData("", 0, false, VolumeLockState.Unknown)]
    [InlineData("    Lock Status:          Unlocked\r\n", 0, true, VolumeLockState.Unknown)]
    public void BitLockerStatus_ClassifiesManageBdeOutput(string lockLine, int exitCode, bool timedOut, VolumeLockState expected)
    {
        // An empty lockLine means manage-bde printed nothing at all, so the whole report is left
        // out, not just the status line.
        string stdout = lockLine.Length == 0 ? string.Empty :
            "BitLocker Drive Encryption: Configuration Tool version 10.0.26100\r\n" +
            "Copyright (C) 2013 Microsoft Corporation. All rights reserved.\r\n\r\n" +
            "Volume C: [OS]\r\n[OS Volume]\r\n\r\n" +
            "    Size:                 475.83 GB\r\n" +
            "    Conversion Status:    Used Space Only Encrypted\r\n" +
            "    Protection Status:    Protection On\r\n" +
            lockLine +
            "    Identification Field: Unknown\r\n";

        // Only ExitCode, StdOut and TimedOut are set; StdErr keeps its default.
        var result = new ProcessResult { ExitCode = exitCode, StdOut = stdout, TimedOut = timedOut };

        Assert.Equal(expected, BitLockerStatus.Classify(result));
    }

    /// <summary>
    /// " c: " is trimmed and upper-cased to "C:", and a bare "D" gains its colon. Two letters or a
    /// digit give null.
    /// </summary>
    [Theory]
    [InlineData(" c: ", "C:")]
    [InlineData("D", "D:")]
    [InlineData("CD", null)]
    [InlineData("1:", null)]
    public void BitLockerStatus_NormalizesOnlySingleLetterDrives(string input, string? expected)
    {
        Assert.Equal(expected, BitLockerStatus.NormalizeDrive(input));
    }
}
