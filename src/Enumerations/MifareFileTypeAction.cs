/*
 * Card file operations with explicit codes: 0x00 to 0x04 read or fetch the card id, and 0x05 to
 * 0x09 write, so reordering the members keeps their values.
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;

public enum MifareFileTypeAction
{
    ReadDataFile = 0x00,
    ReadValueFile = 0x01,
    ReadRecord = 0x02,
    GetCardUid = 0x03,
    ReadBackupDataFile = 0x04,
    WriteDataFile = 0x05,
    WriteCreditValueFile = 0x06,
    WriteRecord = 0x07,
    WriteDebitValueFile = 0x08,
    WriteBackupDataFile = 0x09
}
