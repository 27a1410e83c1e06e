/*
 * Turns raw card bits into a hex string. The bits are right-aligned in a 64-bit field, each byte's
 * bit order is reversed so that the lowest bit index becomes the most significant bit, and the
 * bytes are then written as hex.
 */
using System;
using System.Buffers.Binary;
using System.Collections;

using Ixdalin.OSSSO.OSDPForOSS.Extensions;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    public static class CardDataConverter
    {
        public static string ConvertRawCardDataToCodeData(BitArray data)
        {
            // Example: 26 input bits give a shift of 38, so the data ends up in indices 38..63
            // with 38 leading zero bits. Empty input gives eight zero bytes.
            int shiftLeft = 64 - data.Length;
            byte[] bytes = new BitArray(data) { Length = 64 }.LeftShift(shiftLeft).ToByteArray();
            for (int i = 0; i < bytes.Length; i++)
            {
                // CopyTo puts bit index 0 in each byte's least significant bit, and reversing
                // moves it to the top.
                bytes[i] = bytes[i].Reverse();
            }
            return bytes.ByteArrayToHexString();
        }

        private static byte[] ToByteArray(this BitArray bits)
        {
            // Rounds the byte count up, so 64 bits give 8 bytes.
            byte[] ret = new byte[(bits.Length - 1) / 8 + 1];
            bits.CopyTo(ret, 0);
            return ret;
        }

        private static byte Reverse(this byte inByte)
        {
            byte result = 0;
            // Example: 0xC0 becomes 0x03.
            for (byte mask = 0x80; mask > 0; mask >>= 1)
            {
                result = (byte)(result >> 1);
                if ((inByte & mask) != 0x00)
                {
                    result = (byte)(result | 0x80);
                }
            }

            return result;
        }
    }
}
