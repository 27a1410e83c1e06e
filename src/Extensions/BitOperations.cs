using Ixdalin.OSSSO.OSDPForOSS.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixdalin.OSSSO.OSDPForOSS.Extensions
{
    public static class BitOperations
    {
        /// <summary>
        /// Set a bit an index to 'true' for 'set' or to 'false' for 'unset'
        /// </summary>
        /// <param name="byteData"></param>
        /// <param name="index"></param>
        /// <param name="set"></param>
        public static void SetBitAt(this ref byte byteData, int index, bool set = true)
        {
            if (index > 7)
            {
                return;
            }
            if (set)
            {
                byteData = (byte)(byteData | (1 << index));
            }
            else
            {
                byteData = (byte)(byteData & ~(1 << index));
            }
        }

        /// <summary>
        /// Get the bit value at index
        /// </summary>
        /// <param name="byteData"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool GetBitAt(this ref byte byteData, int index)
        {
            if (index > 7)
            {
                return false;
            }
            return (byteData >> index & 1) != 0;
        }

        /// <summary>
        /// Copies the date and time to a byte array as decimal digits (yyyyMMddHHmm), two digits per byte
        /// The date information uses 6 bytes, which are cleared first
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="date"></param>
        /// <param name="startIndex"></param>
        public static void CopyOssSoDateToArray(this byte[] byteArray, DateTime? date, int startIndex = 0)
        {
            // Clearing first means a null date leaves six zero bytes.
            for (int idx = startIndex; idx < startIndex + 6; idx++)
            {
                byteArray[idx] = 0;
            }
            if (date is null)
            {
                return;
            }

            // The format string always gives 12 digits, so exactly six bytes are filled.
            string dateString = date.Value.ToString("yyyyMMddHHmm");
            var charArray = dateString.ToCharArray();
            var parsedSegments = charArray.Select(x => Int32.Parse(x.ToString()));
            bool isEvenIndex = false;
            int byteIndex = startIndex;
            foreach (var segment in parsedSegments.Select(x => (byte)x))
            {
                if (!isEvenIndex)
                {
                    // The high nibble is written with plain assignment, so this also overwrites
                    // whatever the byte held before.
                    byteArray[byteIndex] = (byte)(segment << 4);
                    isEvenIndex = true;
                }
                else
                {
                    byteArray[byteIndex] |= segment;
                    isEvenIndex = false;
                    byteIndex++;
                }
            }
        }

        /// <summary>
        /// Combines two bytes to an int
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static int CombineTwoBytes(this byte[] byteArray, int startIndex = 0)
        {
            if (byteArray.Length < startIndex + 2)
            {
                throw new ArgumentException("Invalid byte array length");
            }
            return (byteArray[startIndex] << 8) | byteArray[startIndex + 1];
        }
        /// <summary>
        /// Returns the byte array as a complete hex string
        /// </summary>
        /// <param name="hexBytes"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static string ByteArrayToHexString(this byte[] hexBytes)
        {
            if (hexBytes.Length == 0)
            {
                throw new ArgumentException("Invalid byte array");
            }
            StringBuilder hex = new StringBuilder(hexBytes.Length * 2);
            foreach (byte b in hexBytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }
        /// <summary>
        /// Returns the byte array as a single segmented hex string, having a line break after every lineBreakEvery bytes
        /// </summary>
        /// <param name="hexBytes"></param>
        /// <param name="lineBreakEvery"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static string ByteArrayToSegmentedHexString(this byte[] hexBytes, int lineBreakEvery = 0)
        {
            if (hexBytes.Length == 0)
            {
                throw new ArgumentException("Invalid byte array");
            }
            StringBuilder hex = new StringBuilder(hexBytes.Length * 2);
            int hexBytesSofar = 0;
            foreach (byte b in hexBytes)
            {
                hex.Append(b.ToString("X2"));
                hexBytesSofar++;
                if (lineBreakEvery > 0 && hexBytesSofar % lineBreakEvery == 0)
                {
                    hex.Append(Environment.NewLine);
                }
                else
                {
                    hex.Append(" ");
                }
            }
            return hex.ToString();
        }
        /// <summary>
        /// Converts a TimeSpan to a byte array and copies it to a byte array
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="time"></param>
        /// <param name="startIndex"></param>
        public static void CopyOssSoTimeInterval(this byte[] byteArray, TimeSpan time, int startIndex = 0)
        {
            string timeOnlyString = time.ToString("hhmm");
            bool isEvenIndex = false;
            int byteIndex = startIndex;
            foreach (int segment in timeOnlyString.ToCharArray().Select(x => int.Parse(x.ToString())).Select(x => (byte)x))
            {
                if (!isEvenIndex)
                {
                    byteArray[byteIndex] = (byte)(segment << 4);
                    isEvenIndex = true;
                }
                else
                {
                    byteArray[byteIndex] |= (byte)segment;
                    isEvenIndex = false;
                    byteIndex++;
                }
            }
        }
        /// <summary>
        /// Gets a TimeSpan from a byte array (2 bytes length starting from startIndex)
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static TimeSpan GetOssSoTimeInterval(this byte[] byteArray, int startIndex = 0)
        {
            if (byteArray.Length < startIndex + 2)
            {
                throw new ArgumentException("Invalid byte array");
            }
            // Decodes BCD nibbles; values above 23:59 produce a TimeSpan longer than one day
            // instead of an error.
            var hour = (byteArray[startIndex] >> 4) * 10 + (byteArray[startIndex] & 0x0F);
            var minute = (byteArray[startIndex + 1] >> 4) * 10 + (byteArray[startIndex + 1] & 0x0F);
            return new TimeSpan(hour, minute, 0);
        }

        /// <summary>
        /// Converts a hex-string to a byte array
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static byte[] HexStringToByteArray(this string hexString)
        {
            // Only the length is validated; a non-hex character makes Convert.ToByte throw
            // FormatException.
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid hex string");
            }
            var byteLength = hexString.Length / 2;
            byte[] bytes = new byte[byteLength];
            for (int byteIndex = 0; byteIndex < byteLength; byteIndex++)
            {
                string aByteHexString = hexString.Substring(byteIndex * 2, 2);
                bytes[byteIndex] = Convert.ToByte(aByteHexString, 16);

            }
            return bytes;
        }

        /// <summary>
        /// Inserts a hex string into a byte array starting at given index
        /// </summary>
        /// <param name="hexString"></param>
        /// <param name="byteArray"></param>
        /// <param name="startIndex"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void InsertHexStringInByteArray(this string hexString, ref byte[] byteArray, int startIndex = 0)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid hex string");
            }
            var byteLength = hexString.Length / 2;
            if (byteArray.Length < startIndex + byteLength)
            {
                throw new ArgumentException("Invalid byte array length");
            }
            for (int byteIndex = 0; byteIndex < byteLength; byteIndex++)
            {
                string aByteHexString = hexString.Substring(byteIndex * 2, 2);
                byteArray[startIndex + byteIndex] = Convert.ToByte(aByteHexString, 16);

            }
        }

        public static byte[] SetRange(this IEnumerable<byte> bytes, int from, int length, byte value = 0)
        {
            var array = bytes as byte[] ?? bytes.ToArray();

            var end = from + length;
            if (end > array.Length)
                end = array.Length;

            var result = array.ToArray();
            for (var i = from; i < end; i++)
                result[i] = value;

            return result;
        }

    }
}
