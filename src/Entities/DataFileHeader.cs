using System;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    using Ixdalin.OSSSO.OSDPForOSS.Extensions;

    /// <summary>
    /// Eight-byte header of the offline access data file. Bytes 0 and 4 to 7 are always written as
    /// zero.
    /// </summary>
    public class DataFileHeader
    {
        /// <summary>
        /// Number of day-time-schedules
        /// </summary>
        public ushort NumberOfDayTimeSchedules { get; set; }
        /// <summary>
        /// Number of day IDs
        /// </summary>
        public ushort NumberOfDayIDs { get; set; } = 1;
        /// <summary>
        /// Number of time periods
        /// </summary>
        public ushort NumberOfTimePeriods { get; set; } = 1;
        /// <summary>
        /// Total number of doors in the access control system that can be controlled
        /// </summary>
        public ushort NumberOfDoorInfos { get; set; }

        /// <summary>
        /// State of card handling in the access control system
        /// </summary>
        public bool CustomerExtension { get; set; }

        public DataFileHeader()
        {

        }
        public DataFileHeader(byte[] data)
        {
            // Byte 1 packs the schedules in its high nibble (0 to 15), then day IDs minus one in
            // bits 3 and 2, then time periods minus one in bits 1 and 0.
            if (data == null || data.Length != 8)
            {
                throw new ArgumentException("Invalid data for DataFileHeader");
            }
            NumberOfDayTimeSchedules = (ushort)(data[1] >> 4);
            NumberOfDayIDs = (ushort)((data[1] & 0x0C) >> 2);
            NumberOfDayIDs += 1;
            NumberOfTimePeriods = (ushort)(data[1] & 0x03);
            NumberOfTimePeriods += 1;
            NumberOfDoorInfos = data[2];
            CustomerExtension = (data[3] & 0x01) == 0x01;
        }

        /// <summary>
        /// Returns the data file header data as a byte array as defined by the OSS-SO guidlines
        /// </summary>
        /// <returns></returns>
        public byte[] GetData()
        {
            var data = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                data[i] = 0;
            }
            data[1] = (byte)(NumberOfDayTimeSchedules << 4);
            // A value of 0 is written like 1. A value above 4, or more than 15 schedules,
            // overflows into the neighbouring bits.
            data[1] |= (byte)(Math.Max(NumberOfDayIDs - 1, 0) << 2);
            data[1] |= (byte)(Math.Max(NumberOfTimePeriods - 1, 0));
            // Only the low byte of the door count is stored, so values above 255 wrap.
            data[2] = (byte)NumberOfDoorInfos;
            data[3].SetBitAt(0, CustomerExtension);
            return data;
        }

        public override string ToString()
        {
            return "SODataFileHeader:" +
                $"\n\tNumber of day-time schedules:{NumberOfDayTimeSchedules}" +
                $"\n\tNumber of day ids:{NumberOfDayIDs}" +
                $"\n\tNumber of time periods:{NumberOfTimePeriods}" +
                $"\n\tNumber of door infos:{NumberOfDoorInfos}" +
                $"\n\tHas customer extensions:{CustomerExtension}";
        }
    }
}
