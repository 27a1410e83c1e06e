using System;
using System.Collections;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// Byte helpers and the conversion of raw card bits to code data.
    /// </summary>
    public class BitOperationsTests
    {
        [Fact]
        public void BitsAreSetClearedAndReadWithinTheByte()
        {
            byte value = 0x01;
            value.SetBitAt(7);
            value.SetBitAt(0, false);
            value.SetBitAt(8);

            Assert.Equal(0x80, value);
            Assert.True(value.GetBitAt(7));
            Assert.False(value.GetBitAt(8));
        }

        [Fact]
        public void DatesAndTimesAreBcd()
        {
            var bytes = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            bytes.CopyOssSoDateToArray(new DateTime(2031, 7, 9, 6, 5, 0), 1);
            bytes.CopyOssSoTimeInterval(new TimeSpan(19, 7, 0), 6);
            var cleared = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            cleared.CopyOssSoDateToArray(null);

            Assert.Equal(new byte[] { 0xFF, 0x20, 0x31, 0x07, 0x09, 0x06, 0x19, 0x07 }, bytes);
            Assert.Equal(new TimeSpan(19, 7, 0), bytes.GetOssSoTimeInterval(6));
            Assert.Equal(new byte[6], cleared);
            Assert.Throws<ArgumentException>(() => bytes.GetOssSoTimeInterval(7));
        }

        [Fact]
        public void HexStringsAndBytesConvert()
        {
            var target = new byte[4];
            "A1B2".InsertHexStringInByteArray(ref target, 1);

            Assert.Equal(new byte[] { 0x0A, 0xFF }, "0AFF".HexStringToByteArray());
            Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.ByteArrayToHexString());
            Assert.Equal("0A FF" + Environment.NewLine + "01 ", new byte[] { 0x0A, 0xFF, 0x01 }.ByteArrayToSegmentedHexString(2));
            Assert.Equal(new byte[] { 0, 0xA1, 0xB2, 0 }, target);
            Assert.Equal(0x1234, new byte[] { 0, 0x12, 0x34 }.CombineTwoBytes(1));
            Assert.Equal(new byte[] { 1, 0, 0 }, new byte[] { 1, 2, 3 }.SetRange(1, 5));
            Assert.Throws<ArgumentException>(() => "ABC".HexStringToByteArray());
            Assert.Throws<ArgumentException>(() => Array.Empty<byte>().ByteArrayToHexString());
            Assert.Throws<ArgumentException>(() => "A1B2C3".InsertHexStringInByteArray(ref target, 2));
            Assert.Throws<ArgumentException>(() => new byte[] { 1 }.CombineTwoBytes());
        }

        [Fact]
        public void CardBitsBecomeRightAlignedCodeData()
        {
            Assert.Equal("0000000004A1B2C3", CardDataConverter.ConvertRawCardDataToCodeData(Bits(0x04, 0xA1, 0xB2, 0xC3)));
            Assert.Equal("0004A1B2C3D4E5F6", CardDataConverter.ConvertRawCardDataToCodeData(Bits(0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6)));
        }

        /// <summary>
        /// The card's bits as a reader reports them: first bit first, most significant bit of each byte first.
        /// </summary>
        private static BitArray Bits(params byte[] uid)
        {
            var bits = new BitArray(uid.Length * 8);
            for (var index = 0; index < bits.Length; index++)
            {
                bits[index] = (uid[index / 8] & (0x80 >> (index % 8))) != 0;
            }
            return bits;
        }
    }
}
