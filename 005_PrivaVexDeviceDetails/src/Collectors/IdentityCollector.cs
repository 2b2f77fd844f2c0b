/*
 * Assembles the device identity record from the shared WMI snapshot, using SMBIOS system and
 * baseboard fields as fallbacks for manufacturer, model, serial, asset tag and motherboard values.
 * Operating system fields come from WMI alone. Every chosen value is trimmed. A record whose
 * HasAnyValue is false, or any exception, yields an Unavailable result.
 */
namespace PrivaVex.DeviceDetails.Collectors
{
    using PrivaVex.DeviceDetails.Models;

    /// <summary>
    /// Device identity: pure aggregation over the shared snapshot and the SMBIOS data.
    /// </summary>
    public sealed class IdentityCollector
    {
        private readonly WmiSnapshot _wmi;
        private readonly Core.Smbios.SmbiosInfo? _smbios;

        public IdentityCollector(WmiSnapshot wmi, Core.Smbios.SmbiosInfo? smbios)
        {
            // The WMI snapshot is required; SMBIOS data may be null, in which case every field
            // relies on WMI alone.
            _wmi = wmi ?? throw new ArgumentNullException(nameof(wmi));
            _smbios = smbios;
        }

        public DeviceIdentityInfo Collect()
        {
            var now = DateTime.Now;
            try
            {
                // The serial fallback comes from the SMBIOS system record, but the asset tag
                // fallback uses the baseboard record.
                var system = _smbios?.System;
                var baseboard = _smbios?.Baseboard;

                var details = new DeviceIdentityInfo
                {
                    // WMI first, SMBIOS second.
                    Manufacturer = FirstNonEmpty(_wmi.Manufacturer, system?.Manufacturer),
                    Model = FirstNonEmpty(_wmi.Model, system?.ProductName),
                    SerialNumber = FirstNonEmpty(_wmi.BiosSerialNumber, system?.SerialNumber),
                    AssetTag = FirstNonEmpty(_wmi.AssetTag, baseboard?.AssetTag),

                    OsCaption = FirstNonEmpty(_wmi.OsCaption),
                    OsVersion = FirstNonEmpty(_wmi.OsVersion),
                    OsBuildNumber = FirstNonEmpty(_wmi.OsBuildNumber),
                    OsArchitecture = FirstNonEmpty(_wmi.OsArchitecture),

                    MotherboardManufacturer = FirstNonEmpty(_wmi.BaseBoardManufacturer, baseboard?.Manufacturer),
                    MotherboardProduct = FirstNonEmpty(_wmi.BaseBoardProduct, baseboard?.Product),

                    CollectedAt = now,
                };

                return details.HasAnyValue
                    ? details
                    : DeviceIdentityInfo.Unavailable("No identity source (WMI or SMBIOS) reported any value.", now);
            }
            catch (Exception ex)
            {
                return DeviceIdentityInfo.Unavailable($"Device identity could not be read: {ex.Message}", now);
            }
        }

        /// <summary>
        /// Returns the first non-blank argument trimmed, or null when none qualifies; an
        /// all-whitespace WMI value therefore defers to SMBIOS.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
