/*
 * Encryption choices with explicit codes; NativeDES is 0x10, not 0x02.
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;

public enum EncryptionSetting
{
    NoEncryption = 0x00,
    AES = 0x01,
    NativeDES = 0x10
}
