/*
 * Handles one manufacturer command, identified by vendor code, namespace and command type.
 * CheckData returns a bool and gives any failure as an out exception, while HandleManufacturerData
 * processes the data for a given bus reader.
 */
using Ixdalin.OSSSO.OSDPForOSS.Exceptions;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces;

public interface IManufacturerSpecificHandler
{
    // Manufacturer specific command
    byte[] VendorCode { get; }
    byte NameSpace { get; }
    byte CommandType { get; }
    byte ReaderAddress { get; set; }
    bool CheckData(byte[] data, out ManufacturerArgumentException exception);
    void HandleManufacturerData(byte[] data, IBusReader reader);
}
