/*
 * Holds a start and end time of day and converts them to and from four bytes, two per time. Each
 * time is stored as hhmm decimal digits, one digit per nibble, so 07:30 becomes 0x07 0x30.
 */
using System;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    using Ixdalin.OSSSO.OSDPForOSS.Extensions;

    public class TimePeriod
    {
        /// <summary>
        /// Start of the time period, default is 00:00
        /// </summary>
        public TimeSpan ValidFrom { get; set; } = new TimeSpan(0, 0, 0);

        /// <summary>
        /// End of the time period, default is 00:00
        /// </summary>
        public TimeSpan ValidUntil { get; set; } = new TimeSpan(0, 0, 0);

        public TimePeriod()
        {

        }

        public TimePeriod(byte[] data)
        {

            // Input must be exactly four bytes. The times are decoded from offsets 0 and 2.
            if (data == null || data.Length != NumberOfBytes)
            {
                throw new ArgumentException("Invalid data for SODoorInfo");
            }

            ValidFrom = data.GetOssSoTimeInterval(0);
            ValidUntil = data.GetOssSoTimeInterval(2);
        }
        /// <summary>
        /// Fixed size that ScheduledDay uses to compute its layout.
        /// </summary>
        public static int NumberOfBytes => 4;

        public byte[] GetData()
        {
            var data = new byte[NumberOfBytes];
            for (int idx = 0; idx < NumberOfBytes; idx++)
            {
                data[idx] = 0;
            }

            data.CopyOssSoTimeInterval(ValidFrom, 0);
            data.CopyOssSoTimeInterval(ValidUntil, 2);
            return data;
        }

        public override string ToString()
        {
            return "SOTimePeriod:" +
                   $"\n\tValid from:{ValidFrom}" +
                   $"\n\tValidUntil:{ValidUntil}";
        }
    }
}
