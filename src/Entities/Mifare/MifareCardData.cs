/*
 * Pairs an info file and a data file for a card and checks or pads their serialized bytes against
 * size limits: 32 bytes for the info file and, by default, 288 bytes for the data file.
 * CheckCardData only validates, while the two GetAdjusted methods return copies padded with zeros
 * to exactly the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    public class MifareCardData
    {
        private const int InfoFileMaxlength = 32;
        public MifareInfoFile InfoFileData { get; set; } = new MifareInfoFile();
        public MifareDataFile DataFile { get; set; } = new MifareDataFile();

        /// <summary>
        /// Returns true when both files fit. A file over its limit throws ArgumentException instead
        /// of returning false.
        /// </summary>
        public bool CheckCardData(int maxOssDataBlockLength = 288)
        {
            var infoFileLength = InfoFileData.GetData().Length;
            if (infoFileLength > InfoFileMaxlength)
            {
                throw new ArgumentException($"Info file has {infoFileLength} bytes and exceeds the maximal length of {InfoFileMaxlength} bytes");
            }
            var dataFileByteCount = DataFile.GetData().Length;
            if (dataFileByteCount > maxOssDataBlockLength)
            {
                throw new ArgumentException($"Data file has {dataFileByteCount} bytes and exceeds the maximal length of {maxOssDataBlockLength} bytes");

            }
            return true;
        }

        public byte[] GetAdjustedInfoFileData()
        {

            var list = new List<byte>(InfoFileData.GetData());
            if (list.Count > InfoFileMaxlength)
            {
                throw new InvalidOperationException($"Info file has {list.Count} bytes and exceeds the maximal length of {InfoFileMaxlength} bytes");
            }
            // Pads with zero bytes up to 32, so a 20-byte info file gains 12 trailing zeros.
            while (list.Count < InfoFileMaxlength)
            {
                list.Add(0);
            }

            return list.ToArray();
        }
        /// <summary>
        /// Unlike CheckCardData, an oversize file throws InvalidOperationException here.
        /// </summary>
        public byte[] GetAdjustedDataFileData(int maxOssDataBlockLength = 288)
        {

            var list = new List<byte>(DataFile.GetData());
            if (list.Count > maxOssDataBlockLength)
            {
                throw new InvalidOperationException($"Data file has {list.Count} bytes and exceeds the maximal length of {maxOssDataBlockLength} bytes");
            }
            while (list.Count < maxOssDataBlockLength)
            {
                list.Add(0);
            }

            return list.ToArray();
        }

    }
}
