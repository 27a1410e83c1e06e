/*
 * Byte card identifiers with explicit hex values: two Desfire variants and Legic.
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;

public enum OssCardId : byte
{
    Desfire = 0x11,
    DesfireMultiSequence = 0x12,
    Legic = 0x21
}
