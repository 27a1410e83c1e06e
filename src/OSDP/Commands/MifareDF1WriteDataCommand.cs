using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Exceptions;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Microsoft.Extensions.Logging;
using OSDP.Net.Model.CommandData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP.Commands
{
    /// <summary>
    /// class for writing data on mifare card
    /// </summary>
    public class MifareDF1WriteDataCommand : IManufacturerCommand, IManufacturerSpecificHandler
    {
        /// <summary>
        /// PHG vendor code (READ ONLY)
        /// </summary>
        public byte[] VendorCode => Constants.PHGVendorCode;

        /// <summary>
        /// PHG name space (READ ONLY)
        /// </summary>
        public byte NameSpace => 1;

        /// <summary>
        /// Mifare write data command type (READ ONLY)
        /// </summary>
        public byte CommandType => 0x57;

        /// <summary>
        /// address of the reader that handles the reply
        /// </summary>
        public byte ReaderAddress { get; set; }

        /// <summary>
        /// ID of data module (normally 0x12)
        /// </summary>
        public byte CardId { get; set; } = (byte)OssCardId.DesfireMultiSequence;

        /// <summary>
        /// how is the data file protected, see <see cref="DataFileType"/>
        /// </summary>
        public DataFileType DataFileType { get; set; } = DataFileType.Crypt;

        /// <summary>
        /// which encryption setting is used for the data file, see <see cref="EncryptionSetting"/>
        /// </summary>
        public EncryptionSetting EncryptionSettings { get; set; } = EncryptionSetting.AES;

        /// <summary>
        /// true after the reading process the card is closed for any other operation.
        /// </summary>
        public bool CloseAfterReading { get; set; } = true;

        /// <summary>
        /// type of file to write for mifare card
        /// </summary>
        public MifareFileTypeAction Action { get; set; } = MifareFileTypeAction.WriteBackupDataFile;

        /// <summary>
        /// Key number (normally 0x01)
        /// </summary>
        public byte KeyNumber { get; set; } = 0x01;

        /// <summary>
        /// source of the key, see <see cref="Enumerations.KeySource"/>
        /// </summary>
        public KeySource KeySource { get; set; }

        /// <summary>
        /// application ID of the mifare card
        /// </summary>
        public byte[] ApplicationId { get; set; }

        /// <summary>
        /// number of file to write, need to be filled in
        /// </summary>
        public byte FileNumber { get; set; }

        /// <summary>
        /// read or write key (must be 16 bytes) (for default key parameter with 00)
        /// </summary>
        public byte[] ReadWriteKey { get; set; }

        /// <summary>
        /// address in file area where data should be written, need to be filled in
        /// </summary>
        public short StartAddress { get; set; }

        /// <summary>
        /// length of data that should be written, need to be filled in
        /// </summary>
        public short DataLength { get; set; } = 256 + 6;

        private byte ControlByte1
        {
            get
            {
                byte controlByte1 = 0x00;

                // Bit layout: bit 7 is key from key table, bits 6 and 5 are CMAC or crypt file,
                // bits 4 and 3 are native DES or AES. Other enum values leave their bits clear.
                if (KeySource == KeySource.KeyTable)
                {
                    controlByte1.SetBitAt(7);
                }

                switch (DataFileType)
                {
                    case DataFileType.Crypt:
                        controlByte1.SetBitAt(5);
                        break;
                    case DataFileType.Cmac:
                        controlByte1.SetBitAt(6);
                        break;
                }

                switch (EncryptionSettings)
                {
                    case EncryptionSetting.AES:
                        controlByte1.SetBitAt(3);
                        break;
                    case EncryptionSetting.NativeDES:
                        controlByte1.SetBitAt(4);
                        break;
                }

                return controlByte1;
            }
        }

        private byte ControlByte2
        {
            get
            {
                byte controlByte2 = 0x00;

                // Bit 4 keeps the card open after the operation. Bits 0 to 2 select the file type,
                // and a backup data file sets bits 0 and 2, which is 0x05.
                if (!CloseAfterReading)
                {
                    controlByte2.SetBitAt(4);
                }

                switch (Action)
                {
                    case MifareFileTypeAction.WriteCreditValueFile:
                        controlByte2.SetBitAt(0);
                        break;
                    case MifareFileTypeAction.WriteRecord:
                        controlByte2.SetBitAt(1);
                        break;
                    case MifareFileTypeAction.WriteDebitValueFile:
                        controlByte2.SetBitAt(2);
                        break;
                    case MifareFileTypeAction.WriteBackupDataFile:
                        controlByte2.SetBitAt(0);
                        controlByte2.SetBitAt(2);
                        break;
                    case MifareFileTypeAction.WriteDataFile:
                        break;
                    default:
                        throw new ArgumentException("Invalid write type for Mifare");
                }

                return controlByte2;
            }
        }

        /// <summary>
        /// Layout: namespace, command type, card id, two control bytes, application id, file
        /// number, key number, a 16-byte key, big-endian start address, big-endian length, then the
        /// data.
        /// </summary>
        private byte[] GetTelegramData()
        {
            var data = new List<byte>
            {
                NameSpace,
                CommandType,
                CardId,
                ControlByte1,
                ControlByte2
            };

            // ApplicationId and ReadWriteKey must be set before this runs. The masking below
            // assumes a 3-byte application id and a key of at most 16 bytes.
            data.AddRange(ApplicationId);
            data.Add(FileNumber);
            data.Add(KeyNumber);

            var keyByteList = new List<byte>(ReadWriteKey);
            // Shorter keys are padded with zeros up to 16 bytes; a longer key is not truncated and
            // shifts every later field.
            while (keyByteList.Count < 16)
            {
                keyByteList.Add(0x00);
            }
            data.AddRange(keyByteList);

            // BitConverter produces little-endian bytes on common platforms, so reversing them
            // gives big-endian. For example, 0x0102 becomes 01 02.
            data.AddRange(BitConverter.GetBytes(StartAddress).Reverse());
            // The length sent is DataLength reduced to the actual data size, and exactly that many
            // data bytes follow. For example, the default of 262 with 100 data bytes sends 100.
            var dataLength = Math.Min(DataLength, (short)WriteData.Count);
            data.AddRange(BitConverter.GetBytes(dataLength).Reverse());
            data.AddRange(WriteData.Take(dataLength));

            // Only the copy used for logging is masked, at the application id and the key, so that
            // the key never appears in the debug log; the telegram that is sent is unchanged.
            var xorData = data.SetRange(5, 3); // starting from 5, the 3 bytes of the application ID are blanked
            xorData = xorData.SetRange(10, 16);

            Logger?.LogDebug("Telegram for writing data to Mifare is 80 {VendorCode} {Telegram}", Constants.PHGVendorCode.ByteArrayToSegmentedHexString(), xorData.ByteArrayToSegmentedHexString());

            return data.ToArray();
        }

        /// <summary>
        /// data that should be written on mifare card
        /// </summary>
        public List<byte> WriteData { get; set; } = new List<byte>();

        /// <summary>
        /// checks if the received mifare write data return value is OK.
        /// </summary>
        /// <param name="data">received mifare write data (reply)</param>
        /// <returns></returns>
        public bool CheckData(byte[] data, out ManufacturerArgumentException exception)
        {
            exception = null;

            // A valid reply echoes the namespace and command type and then carries a status byte.
            if (data.Length < 3)
            {
                exception = new ManufacturerArgumentException("Mifare data writing: Invalid reply length");
                return false;
            }

            byte namespaceErrorCode = data[0];
            if (namespaceErrorCode != NameSpace)
            {
                exception = new ManufacturerArgumentException($"Mifare data writing: Invalid namespace ({namespaceErrorCode}) in reply");
                return false;
            }

            byte readTypeErrorCode = data[1];
            if (readTypeErrorCode != CommandType)
            {
                exception = new ManufacturerArgumentException($"Mifare data writing: Invalid command type ({readTypeErrorCode}) in reply");
                return false;
            }

            byte statusErrorCode = data[2];
            switch (statusErrorCode)
            {
                // Status 0 means success; 1 to 3 are known errors, and any other value is reported
                // as an invalid status.
                case 0x00: // ok
                    return true;
                case 0x01:
                    Logger?.LogWarning("Telegram reply data are:\nResult:" + data.Take(3).ToArray().ByteArrayToSegmentedHexString() + "\nWrite error");
                    exception = new ManufacturerArgumentException("Mifare data writing: Write error");
                    return false;
                case 0x02:
                    Logger?.LogWarning("Telegram reply data are:\nResult:" + data.Take(3).ToArray().ByteArrayToSegmentedHexString() + "\nNo card presented");
                    exception = new ManufacturerArgumentException("Mifare data writing: No card presented");
                    return false;
                case 0x03:
                    Logger?.LogWarning("Telegram reply data are:\nResult:" + data.Take(3).ToArray().ByteArrayToSegmentedHexString() + "\nParameter error");
                    exception = new ManufacturerArgumentException("Mifare data writing: Parameter error");
                    return false;
                default:
                    Logger?.LogWarning("Telegram reply data are:\nResult:" + data.Take(3).ToArray().ByteArrayToSegmentedHexString() + $"\nMifare data writing: Invalid status ({statusErrorCode}) in reply");
                    exception = new ManufacturerArgumentException($"Mifare data writing: Invalid status ({statusErrorCode}) in reply");
                    return false;
            }
        }

        /// <summary>
        /// checks if received mifare read data are OK
        /// </summary>
        /// <param name="data">received mifare read data (reply)</param>
        /// <param name="reader">reader in which the received data are handled</param>
        public void HandleManufacturerData(byte[] data, IBusReader reader)
        {
            // This throws instead of returning false, so the failure propagates through the task
            // in HandleManufacturerSpecificEventAsync.
            if (!CheckData(data, out var exception))
            {
                throw exception;
            }
        }

        /// <summary>
        /// get manufacture specific data that needs to be send to the PHG CardProgrammer
        /// </summary>
        public ManufacturerSpecific ManufacturerData => new ManufacturerSpecific(Constants.PHGVendorCode, GetTelegramData());

        /// <summary>
        /// get manufacture specific data type (READ ONLY)
        /// </summary>
        public byte ManufacturerCommandType => 0x80;

        /// <summary>
        /// logger, please initialize before call
        /// </summary>
        public ILogger Logger { get; set; }
    }
}
