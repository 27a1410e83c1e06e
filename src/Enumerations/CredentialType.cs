/*
 * Byte-sized credential kinds; MifareInfoFile writes this value as its third byte.
 */
#nullable enable

namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations
{
    public enum CredentialType : byte
    {
        OSSSOCredential = 0x00,
        Proprietary = 0x01
    }
}
