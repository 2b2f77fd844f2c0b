/*
 * Names the chip families of SAT USB bridges as an enum.
 */
using Microsoft.Win32.SafeHandles;
using PrivaVex.Core;
using PrivaVex.Core.Native;

namespace PrivaVex.DiskHealth.Services;

/// <summary>
/// SAT(USBブリッジ)のチップ系列。
/// </summary>
public enum SatBridgeFamily
{
    /// <summary>
    /// Being value zero, this is the default for any unset field.
    /// </summary>
    Unknown,
    Jmicron,
    Sunplus,
    IoData,
    Logitec,
    Prolific,
    Cypress,
    Asm1352R
}
