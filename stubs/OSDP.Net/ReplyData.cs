// Stand-in for the OSDP.Net package (not served by any registry here): the reply data types
// that the library reads, written from the library's own calls. See README.md.
using System.Collections;

namespace OSDP.Net.Model.ReplyData
{
    /// <summary>
    /// Vendor code and data of a manufacturer specific reply (MFGREP).
    /// </summary>
    public class ManufacturerSpecific
    {
        public ManufacturerSpecific(byte[] vendorCode, byte[] data)
        {
            VendorCode = vendorCode;
            Data = data;
        }

        public byte[] VendorCode { get; }
        public byte[] Data { get; }
    }

    /// <summary>
    /// The reply that a command returned; null data when the device refused the command.
    /// </summary>
    public class ReturnReplyData<T>
    {
        internal ReturnReplyData(T? replyData)
        {
            ReplyData = replyData;
        }

        public T? ReplyData { get; }
    }

    /// <summary>
    /// Firmware version of the device's ID report (PDID).
    /// </summary>
    public class DeviceIdentification
    {
        internal DeviceIdentification(byte firmwareMajor, byte firmwareMinor, byte firmwareBuild)
        {
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            FirmwareBuild = firmwareBuild;
        }

        public byte FirmwareMajor { get; }
        public byte FirmwareMinor { get; }
        public byte FirmwareBuild { get; }
    }

    /// <summary>
    /// Card bits of a RAW reply, the card's first bit at index 0.
    /// </summary>
    public class RawCardData
    {
        internal RawCardData(BitArray data)
        {
            Data = data;
        }

        public BitArray Data { get; }
    }
}
