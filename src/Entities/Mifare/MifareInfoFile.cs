/*
 * Produces a 32-byte info record: version 1.1, the credential type, a 10-byte credential id and
 * two entry limits fixed at zero, then zero padding. Only CredentialId can be set; every other
 * field is constant.
 */
using System.Collections.Generic;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    public class MifareInfoFile
    {

        public byte VersionMajor => 1;
            
        public byte VersionMinor => 1;
        public CredentialType CredentialType => CredentialType.OSSSOCredential;

        public byte[] CredentialId { get; set; } = new byte[10];

        public byte MaxEventEntries => 0;
        
        public byte MaxBlacklistEntries => 0;
        
        public byte[] GetData()
        {
            List<byte> returnList = new List<byte>();
            
            returnList.Add(VersionMajor);
            returnList.Add(VersionMinor);
            returnList.Add((byte)CredentialType);
            
            // PadLeft only lengthens the string, so ids shorter than 20 hex digits get leading
            // zeros and a longer string is passed on unchanged.
            string idHexString = CredentialId.ByteArrayToHexString().PadLeft(20, '0');
            byte[] idBytes = new byte[10];
            idHexString.InsertHexStringInByteArray(ref idBytes, 0);
            returnList.AddRange(idBytes);
            
            returnList.Add(MaxEventEntries);
            returnList.Add(MaxBlacklistEntries);

            // So far the record holds 15 bytes (3 + 10 + 2), so 17 zero bytes fill it to 32.
            byte[] pad = new byte[32 - returnList.Count];
            returnList.AddRange(pad);

            return returnList.ToArray();
        }

        
    }
}
