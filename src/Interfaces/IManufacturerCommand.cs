/*
 * Pairs manufacturer-specific command data with the byte that names its command type.
 */
using OSDP.Net.Model.CommandData;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces;

public interface IManufacturerCommand
{
    ManufacturerSpecific ManufacturerData { get; }
    byte ManufacturerCommandType { get; }
}
