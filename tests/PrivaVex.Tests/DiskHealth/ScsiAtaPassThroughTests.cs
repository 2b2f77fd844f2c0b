/*
 * Pins the exact command blocks that ScsiAtaPassThrough builds to wrap an ATA SMART command for a
 * bridge. For an unknown bridge it yields two attempts, a 12-byte block and then a 16-byte one. A
 * Cypress bridge gets a single 16-byte vendor template with the task-file values patched in.
 */
using PrivaVex.DiskHealth.Services;
using Xunit;

namespace PrivaVex.Tests.DiskHealth;

public sealed class ScsiAtaPassThroughTests
{
    [Fact]
    public void BuildAttemptCdbs_UnknownBridge_SendsSmartReadDataAsAta12ThenAta16()
    {
        AtaTaskFile readData = AtaTaskFile.Smart(AtaSmartCommand.ReadData);

        IReadOnlyList<byte[]> cdbs = ScsiAtaPassThrough.BuildAttemptCdbs(readData, dataIn: true, SatBridgeFamily.Unknown);

        Assert.Equal(new byte[] { 0xA1, 0x08, 0x0E, 0xD0, 1, 1, 0x4F, 0xC2, 0xA0, 0xB0, 0, 0 }, cdbs[0]);
        Assert.Equal(new byte[] { 0x85, 0x08, 0x0E, 0, 0xD0, 0, 1, 0, 1, 0, 0x4F, 0, 0xC2, 0xA0, 0xB0, 0 }, cdbs[1]);
    }

    [Fact]
    public void BuildAttemptCdbs_CypressBridge_PatchesTheVendorTemplate()
    {
        // The with expression copies the SMART task file with only its drive/head value replaced,
        // before the template is built from it.
        AtaTaskFile readData = AtaTaskFile.Smart(AtaSmartCommand.ReadData) with { DriveHead = 0xB0 };

        byte[] smart = Assert.Single(ScsiAtaPassThrough.BuildAttemptCdbs(readData, dataIn: true, SatBridgeFamily.Cypress));
        byte[] identify = Assert.Single(ScsiAtaPassThrough.BuildAttemptCdbs(AtaTaskFile.Identify(), dataIn: true, SatBridgeFamily.Cypress));

        Assert.Equal(new byte[] { 0x24, 0x24, 0, 0xBE, 1, 0, 0xD0, 0, 0, 0x4F, 0xC2, 0xB0, 0xB0, 0, 0, 0 }, smart);
        Assert.Equal(new byte[] { 0x24, 0x24, 0, 0xBE, 1, 0, 0, 1, 0, 0, 0, 0xA0, 0xEC, 0, 0, 0 }, identify);
    }
}
