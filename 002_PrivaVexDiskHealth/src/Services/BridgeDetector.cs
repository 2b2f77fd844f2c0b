using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core.Native;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// Best-effort identification of a USB-SAT bridge chip family, used to pick
/// the right SMART/NVMe bypass command set.
/// </summary>
public sealed record SatBridgeIdentification(string? Vendor, string? Product, string? Revision, SatBridgeFamily Family);

/// <summary>
/// Detects the bridge family from the SCSI INQUIRY vendor and product strings.
/// Detection never throws or opens interactive dialogs; failures report
/// <see cref="SatBridgeFamily.Unknown"/>.
/// </summary>
public static class BridgeDetector
{
    /// <summary>SCSI INQUIRY opcode (standard SPC command).</summary>
    public const byte InquiryOpcode = 0x12;

    /// <summary>Standard INQUIRY response length in bytes.</summary>
    public const int InquiryDataLength = 36;

    // ---- INQUIRY response offsets ------------------------------------------
    private const int InquiryVendorOffset = 8;
    /// <summary>
    /// The vendor, product and revision fields end exactly at byte 36 (32 + 4), so a 36-byte
    /// response covers all three.
    /// </summary>
    private const int InquiryVendorLength = 8;
    private const int InquiryProductOffset = 16;
    private const int InquiryProductLength = 16;
    private const int InquiryRevisionOffset = 32;
    private const int InquiryRevisionLength = 4;
    /// <summary>
    /// The sense area sits between the pass-through header and the data area, so its length shifts
    /// the data offset.
    /// </summary>
    private const int SenseLength = 32;
    private const uint TimeoutSeconds = 10;

    /// <summary>
    /// Sends SCSI INQUIRY to the disk and classifies its bridge. Returns an
    /// unknown identification on pass-through failure or unparseable data.
    /// </summary>
    public static SatBridgeIdentification Detect(SafeFileHandle handle)
    {
        // Every failure, including those from marshalling or the IOCTL, becomes an Unknown result,
        // so Detect itself never throws.
        try
        {
            // A closed or invalid handle is rejected before any buffer is pinned or any IOCTL is
            // sent.
            if (handle is null || handle.IsInvalid || handle.IsClosed)
            {
                return new SatBridgeIdentification(null, null, null, SatBridgeFamily.Unknown);
            }

            byte[]? data = TrySendInquiry(handle);
            if (data is null)
            {
                return new SatBridgeIdentification(null, null, null, SatBridgeFamily.Unknown);
            }

            (string? vendor, string? product, string? revision) = ParseInquiry(data);
            // Fields that are blank or missing reach Classify as null and then match no cue.
            return new SatBridgeIdentification(vendor, product, revision, Classify(vendor, product));
        }
        catch (Exception)
        {
            return new SatBridgeIdentification(null, null, null, SatBridgeFamily.Unknown);
        }
    }

    /// <summary>
    /// Decodes the vendor (bytes 8-15), product (16-31) and revision (32-35)
    /// fields of a 36-byte INQUIRY response. The firmware pads these fields
    /// with trailing spaces; null when the buffer is too short.
    /// </summary>
    public static (string? Vendor, string? Product, string? Revision) ParseInquiry(ReadOnlySpan<byte> data)
    {
        // This guard keeps the Slice calls below in range: the revision slice needs all 36 bytes.
        if (data.Length < InquiryDataLength)
        {
            return (null, null, null);
        }

        string? vendor = TrimAscii(data.Slice(InquiryVendorOffset, InquiryVendorLength));
        string? product = TrimAscii(data.Slice(InquiryProductOffset, InquiryProductLength));
        string? revision = TrimAscii(data.Slice(InquiryRevisionOffset, InquiryRevisionLength));
        return (vendor, product, revision);
    }

    /// <summary>
    /// Classifies the bridge family from the vendor and product strings.
    /// Family-specific product cues take priority over the generic vendor
    /// name, because some firmwares report a misleading vendor tag.
    /// </summary>
    public static SatBridgeFamily Classify(string? vendor, string? product)
    {
        // Both strings are upper-cased so the cues match regardless of case, and a null field
        // becomes empty so that it matches nothing.
        string vendorUpper = (vendor ?? string.Empty).ToUpperInvariant();
        string productUpper = (product ?? string.Empty).ToUpperInvariant();

        // This product check runs before every vendor check: a JMicron vendor tag with an ASM1352
        // product still classifies as Asm1352R.
        if (productUpper.Contains("ASM1352", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Asm1352R;
        }

        // The JMS and JMB product prefixes classify as JMicron even when the vendor field names
        // someone else.
        if (vendorUpper.Contains("JMICRON", StringComparison.Ordinal)
            || productUpper.StartsWith("JMS", StringComparison.Ordinal)
            || productUpper.StartsWith("JMB", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Jmicron;
        }

        if (vendorUpper.Contains("SUNPLUS", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Sunplus;
        }

        // Three spellings of the vendor tag are accepted.
        if (vendorUpper.Contains("IODATA", StringComparison.Ordinal)
            || vendorUpper.Contains("I/O DATA", StringComparison.Ordinal)
            || vendorUpper.Contains("IO-DATA", StringComparison.Ordinal))
        {
            return SatBridgeFamily.IoData;
        }

        if (vendorUpper.Contains("LOGITEC", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Logitec;
        }

        if (vendorUpper.Contains("PROLIFIC", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Prolific;
        }

        if (vendorUpper.Contains("CYPRESS", StringComparison.Ordinal))
        {
            return SatBridgeFamily.Cypress;
        }

        return SatBridgeFamily.Unknown;
    }

    /// <summary>Human-readable label for a bridge family.</summary>
    public static string FamilyName(SatBridgeFamily family) => family switch
    {
        SatBridgeFamily.Jmicron => "JMicron",
        SatBridgeFamily.Sunplus => "Sunplus",
        SatBridgeFamily.IoData => "IO-Data",
        SatBridgeFamily.Logitec => "Logitec",
        SatBridgeFamily.Prolific => "Prolific",
        SatBridgeFamily.Cypress => "Cypress",
        SatBridgeFamily.Asm1352R => "ASM1352R",
        _ => "generic SAT",
    };

    private static byte[]? TrySendInquiry(SafeFileHandle handle)
    {
        // Buffer layout: the header of size H, then 32 sense bytes at H, then 36 data bytes at H +
        // 32, for a total length of H + 68.
        int headerSize = Marshal.SizeOf<SCSI_PASS_THROUGH>();
        int dataOffset = headerSize + SenseLength;
        byte[] buffer = new byte[dataOffset + InquiryDataLength];
        byte[] cdb = new byte[6];
        cdb[0] = InquiryOpcode;
        // The allocation length byte of the 6-byte CDB tells the device to return at most 36
        // bytes.
        cdb[4] = (byte)InquiryDataLength;

        GCHandle pinned = default;
        try
        {
            // The buffer is pinned because the offsets in the header are relative to its start and
            // the IOCTL writes into it in place.
            pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr pPt = pinned.AddrOfPinnedObject();

            var pt = new SCSI_PASS_THROUGH
            {
                Length = (ushort)headerSize,
                CdbLength = (byte)cdb.Length,
                SenseInfoLength = SenseLength,
                DataIn = 1, // SCSI_IOCTL_DATA_IN
                DataTransferLength = (uint)InquiryDataLength,
                TimeOutValue = TimeoutSeconds,
                DataBufferOffset = (nuint)dataOffset,
                SenseInfoOffset = (uint)headerSize,
                Cdb = new byte[16],
            };
            // The marshalled CDB field is 16 bytes, so only the first 6 are set and the rest stay
            // zero.
            Array.Copy(cdb, pt.Cdb, cdb.Length);

            Marshal.StructureToPtr(pt, pPt, false);
            // The same buffer serves as input and output, so the header and data are read back
            // from it.
            if (!NativeMethods.TryDeviceIoControlInPlace(handle, IoctlCodes.IOCTL_SCSI_PASS_THROUGH, buffer, out int returned))
            {
                return null;
            }

            SCSI_PASS_THROUGH result = Marshal.PtrToStructure<SCSI_PASS_THROUGH>(pPt);
            // A non-zero SCSI status means the data area cannot be relied on, so it is discarded.
            if (result.ScsiStatus != 0)
            {
                return null;
            }

            byte[] inquiry = new byte[InquiryDataLength];
            Array.Copy(buffer, dataOffset, inquiry, 0, InquiryDataLength);
            return inquiry;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // If Alloc threw, the handle was never allocated and must not be freed.
            if (pinned.IsAllocated)
            {
                pinned.Free();
            }
        }
    }

    /// <summary>
    /// Decodes a space padded ASCII field, discarding trailing and leading
    /// padding and replacing non-printable bytes. Returns null for an empty
    /// or all blank field.
    /// </summary>
    private static string? TrimAscii(ReadOnlySpan<byte> field)
    {
        int end = field.Length;
        // Trailing NULs and spaces are both stripped, but leading NULs are kept and later shown as
        // '?'.
        while (end > 0 && (field[end - 1] == 0 || field[end - 1] == (byte)' '))
        {
            end--;
        }

        int start = 0;
        while (start < end && field[start] == (byte)' ')
        {
            start++;
        }

        if (start >= end)
        {
            return null;
        }

        var builder = new System.Text.StringBuilder(end - start);
        for (int i = start; i < end; i++)
        {
            byte b = field[i];
            // Non-printable bytes become '?', so for example the product bytes "AB\x01C" followed
            // by spaces decode to "AB?C".
            builder.Append(b < 0x20 || b > 0x7E ? '?' : (char)b);
        }

        return builder.ToString();
    }
}
