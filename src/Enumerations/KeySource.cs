/*
 * Says whether keys come from parameters (0) or a key table (1).
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;

public enum KeySource
{
    Parameters = 0x00,
    KeyTable = 0x01
}
