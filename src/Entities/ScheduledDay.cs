/*
 * Represents one schedule entry: a set of weekday flags plus a fixed-length array of TimePeriod
 * values, encoded as one flag byte followed by four bytes per period. The byte-array constructor
 * reads that layout and GetData writes it. The static GetNumberOfBytes gives the expected length
 * before any instance exists, which DayTimeSchedule uses to slice its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    using Ixdalin.OSSSO.OSDPForOSS.Extensions;


    public class ScheduledDay
    {
        public ScheduledDay(int timeIntervals)
        {
            TimePeriods = new TimePeriod[timeIntervals];
            for (int intervalsIndex = 0; intervalsIndex < timeIntervals; intervalsIndex++)
            {
                TimePeriods[intervalsIndex] = new TimePeriod();
            }
        }

        public ScheduledDay(byte[] data, int timeIntervals)
        {
            if (data == null || data.Length != GetNumberOfBytes(timeIntervals))
            {
                throw new ArgumentException("Invalid data for SODoorInfo");
            }

            // Bit 0 of the first byte is Monday, up to bit 6 for Sunday, and bit 7 is not read.
            // For example, 0x1F sets Monday to Friday.
            Monday = data[0].GetBitAt(0);
            Tuesday = data[0].GetBitAt(1);
            Wednesday = data[0].GetBitAt(2);
            Thursday = data[0].GetBitAt(3);
            Friday = data[0].GetBitAt(4);
            Saturday = data[0].GetBitAt(5);
            Sunday = data[0].GetBitAt(6);

            var timePeriods = new List<TimePeriod>();
            for (int index = 0; index < timeIntervals; index++)
            {
                // Period index starts after the flag byte at 1 + 4 × index, so the second period
                // is bytes 5–8.
                var bytes = data.Skip(1 + index * TimePeriod.NumberOfBytes).Take(TimePeriod.NumberOfBytes).ToArray();
                TimePeriod period = new TimePeriod(bytes);
                timePeriods.Add(period);
            }

            TimePeriods = timePeriods.ToArray();
        }

        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        /// <summary>
        /// Has no setter, so the number of periods is fixed at construction, which also fixes
        /// NumberOfBytes.
        /// </summary>
        public TimePeriod[] TimePeriods { get; }

        /// <summary>
        /// Same formula as GetNumberOfBytes, applied to the actual array length.
        /// </summary>
        public int NumberOfBytes => TimePeriods.Length * TimePeriod.NumberOfBytes + 1;
        public override string ToString()
        {
            var result = "SOScheduledDay:" +
                         $"\n\tMonday:{Monday}" +
                         $"\n\tTuesday:{Tuesday}" +
                         $"\n\tWednesday:{Wednesday}" +
                         $"\n\tThursday:{Thursday}" +
                         $"\n\tFriday:{Friday}" +
                         $"\n\tSaturday:{Saturday}" +
                         $"\n\tSunday:{Sunday}";
            foreach (var period in TimePeriods)
            {
                result += "\n" + period;
            }
            return result;
        }

        public byte[] GetData()
        {
            var data = new byte[NumberOfBytes];

            for (int idx = 0; idx < NumberOfBytes; idx++)
            {
                data[idx] = 0;
            }

            // Only true flags set bits. The byte starts at zero, so false days stay cleared.
            if (Monday) data[0].SetBitAt(0);
            if (Tuesday) data[0].SetBitAt(1);
            if (Wednesday) data[0].SetBitAt(2);
            if (Thursday) data[0].SetBitAt(3);
            if (Friday) data[0].SetBitAt(4);
            if (Saturday) data[0].SetBitAt(5);
            if (Sunday) data[0].SetBitAt(6);

            int byteIndex = 1;
            foreach (var period in TimePeriods)
            {
                // Each period's four bytes follow the flag byte in array order.
                period.GetData().CopyTo(data, byteIndex);
                byteIndex += TimePeriod.NumberOfBytes;
            }

            return data;
        }

        public static int GetNumberOfBytes(int timeIntervals)
        {
            return 1 + timeIntervals * TimePeriod.NumberOfBytes;
        }
    }
}
