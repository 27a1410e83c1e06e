/*
 * Gathers shared byte sequences and a logger-name prefix as static members, so other code can name
 * them instead of repeating literal values.
 */
namespace Ixdalin.OSSSO.OSDPForOSS
{
    public static class Constants
    {
        public static readonly byte[] PHGVendorCode = new byte[] { 0x00, 0x10, 0x17 };
        public static readonly byte[] LegicSTAccessSector = new byte[] { 0x2C, 0x89, 0x01, 0x00, 0x00, 0x01, 0x00 };
        public static readonly byte[] LegicOSSSector = new byte[] { 0x2C, 0x89, 0x02, 0x00, 0x00, 0x02, 0x00, 0x00, 0x01, 0x50 };
        public const string ConnectionLoggerPrefix = "UpdateReaderConnectionLog"; // NOSONAR - No magic strings!
    }
}
