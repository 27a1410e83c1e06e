/*
 * Turns optional hex strings into key and application ID bytes. A null string leaves the matching
 * property null.
 */
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using System;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    public class ReaderConfiguration
    {
        public ReaderConfiguration(string? key, string? applicationId)
        {
            Key = key?.HexStringToByteArray();
            ApplicationId = applicationId?.HexStringToByteArray();
        }
        public byte[]? Key { get; }
        public byte[]? ApplicationId { get; }
    }
}
