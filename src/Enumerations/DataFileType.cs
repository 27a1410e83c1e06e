/*
 * Data file kinds with explicit codes; Cmac is 0x10, not 0x02.
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;
public enum DataFileType
{
    Plain = 0x00,
    Crypt = 0x01,
    Cmac = 0x10,
}
