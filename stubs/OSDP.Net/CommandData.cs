// Stand-in for the OSDP.Net package (not served by any registry here): the command data types
// that the library sends, written from the library's own calls. See README.md.
using System.Collections.Generic;
using System.Linq;

namespace OSDP.Net.Model.CommandData
{
    /// <summary>
    /// Kind of key that a KEYSET command carries.
    /// </summary>
    public enum KeyType : byte
    {
        SecureChannelBaseKey = 0x01
    }

    /// <summary>
    /// LED colours of the OSDP LED command.
    /// </summary>
    public enum LedColor : byte
    {
        Black = 0,
        Red = 1,
        Green = 2,
        Amber = 3,
        Blue = 4
    }

    /// <summary>
    /// What the temporary part of an LED record does.
    /// </summary>
    public enum TemporaryReaderControlCode : byte
    {
        Nop = 0,
        CancelAnyTemporaryAndDisplayPermanent = 1,
        SetTemporaryAndStartTimer = 2
    }

    /// <summary>
    /// What the permanent part of an LED record does.
    /// </summary>
    public enum PermanentReaderControlCode : byte
    {
        Nop = 0,
        SetPermanentState = 1
    }

    /// <summary>
    /// Tone of the OSDP buzzer command.
    /// </summary>
    public enum ToneCode : byte
    {
        None = 0,
        Off = 1,
        Default = 2
    }

    /// <summary>
    /// Key sent with the KEYSET command.
    /// </summary>
    public class EncryptionKeyConfiguration
    {
        public EncryptionKeyConfiguration(KeyType keyType, byte[] keyData)
        {
            KeyType = keyType;
            KeyData = keyData;
        }

        internal KeyType KeyType { get; }
        internal byte[] KeyData { get; }

        internal byte[] BuildData() => new[] { (byte)KeyType, (byte)KeyData.Length }.Concat(KeyData).ToArray();
    }

    /// <summary>
    /// Vendor code and data of a manufacturer specific (MFG) command.
    /// </summary>
    public class ManufacturerSpecific
    {
        public ManufacturerSpecific(byte[] vendorCode, byte[] data)
        {
            VendorCode = vendorCode;
            Data = data;
        }

        internal byte[] VendorCode { get; }
        internal byte[] Data { get; }

        internal byte[] BuildData() => VendorCode.Concat(Data).ToArray();
    }

    /// <summary>
    /// One 14-byte record of the LED command.
    /// </summary>
    public class ReaderLedControl
    {
        private readonly byte[] _record;

        public ReaderLedControl(byte readerNumber, byte ledNumber,
            TemporaryReaderControlCode temporaryMode, byte temporaryOnTime, byte temporaryOffTime,
            LedColor temporaryOnColor, LedColor temporaryOffColor, ushort temporaryTimer,
            PermanentReaderControlCode permanentMode, byte permanentOnTime, byte permanentOffTime,
            LedColor permanentOnColor, LedColor permanentOffColor)
        {
            _record = new[]
            {
                readerNumber, ledNumber, (byte)temporaryMode, temporaryOnTime, temporaryOffTime,
                (byte)temporaryOnColor, (byte)temporaryOffColor, (byte)(temporaryTimer & 0xFF), (byte)(temporaryTimer >> 8),
                (byte)permanentMode, permanentOnTime, permanentOffTime, (byte)permanentOnColor, (byte)permanentOffColor
            };
        }

        internal byte[] BuildData() => _record;
    }

    /// <summary>
    /// The LED records of one LED command.
    /// </summary>
    public class ReaderLedControls
    {
        private readonly List<ReaderLedControl> _controls;

        public ReaderLedControls(IEnumerable<ReaderLedControl> controls)
        {
            _controls = controls.ToList();
        }

        internal byte[] BuildData() => _controls.SelectMany(x => x.BuildData()).ToArray();
    }

    /// <summary>
    /// Data of the buzzer (BUZ) command.
    /// </summary>
    public class ReaderBuzzerControl
    {
        private readonly byte[] _data;

        public ReaderBuzzerControl(byte readerNumber, ToneCode toneCode, byte onTime, byte offTime, byte count)
        {
            _data = new[] { readerNumber, (byte)toneCode, onTime, offTime, count };
        }

        internal byte[] BuildData() => _data;
    }
}
