/*
 * Holds a fixed number of ScheduledDay entries that all share one time-period count, and converts
 * them to and from a flat byte block. Parsing slices the input into equal chunks of
 * ScheduledDay.GetNumberOfBytes bytes and hands each chunk to ScheduledDay in order. GetData
 * writes each day's bytes back in the same order, so its output has the layout the parsing
 * constructor expects when the same two counts are passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    using Ixdalin.OSSSO.OSDPForOSS.Extensions;

    public class DayTimeSchedule
    {
        public DayTimeSchedule(int daySchedules, int timeIntervalsPerSchedule)
        {
            DaySchedules = new ScheduledDay[daySchedules];
            for (int idx = 0; idx < daySchedules; idx++)
            {
                DaySchedules[idx] = new ScheduledDay(timeIntervalsPerSchedule);
            }

        }
        public DayTimeSchedule(byte[] data, int daySchedules, int timeIntervalsPerSchedule)
        {
            // The length must equal daySchedules times (1 + 4 × timeIntervalsPerSchedule). For
            // example, 2 days with 3 periods each need 2 × 13 = 26 bytes.
            if (data == null || data.Length != GetNumberOfBytes(daySchedules, timeIntervalsPerSchedule))
            {
                throw new ArgumentException("Invalid data for SODoorInfo");
            }

            var startByte = 0;
            var scheduleSizeInBytes = ScheduledDay.GetNumberOfBytes(timeIntervalsPerSchedule);
            var scheduleList = new List<ScheduledDay>();
            for (int dayIndex = 0; dayIndex < daySchedules; dayIndex++)
            {
                // Day dayIndex starts at dayIndex × scheduleSizeInBytes, so with 13-byte days the
                // second day is bytes 13–25.
                var scheduleData = data.Skip(startByte).Take(scheduleSizeInBytes).ToArray();
                ScheduledDay day = new ScheduledDay(scheduleData, timeIntervalsPerSchedule);
                scheduleList.Add(day);
                startByte += scheduleSizeInBytes;
            }
            DaySchedules = scheduleList.ToArray();
        }
        public ScheduledDay[] DaySchedules { get; }

        /// <summary>
        /// Sums the sizes of the current days, so it follows each day's own TimePeriods length
        /// rather than the constructor arguments.
        /// </summary>
        private int NumberOfBytes => DaySchedules.Sum((x) => x.NumberOfBytes);
        public byte[] GetData()
        {
            var data = new byte[NumberOfBytes];
            for (int idx = 0; idx < NumberOfBytes; idx++)
            {
                data[idx] = 0;
            }
            int byteIndex = 0;
            foreach (var day in DaySchedules)
            {
                // Days are laid back to back in array order, matching the slicing in the parsing
                // constructor.
                day.GetData().CopyTo(data, byteIndex);
                byteIndex += day.NumberOfBytes;
            }
            return data;
        }

        public override string ToString()
        {
            var result = "SODayTimeSchedule:";
            foreach (var day in DaySchedules)
            {
                result += "\n\t" + day;
            }
            return result;
        }
        private static int GetNumberOfBytes(int daySchedules, int timeIntervalsPerSchedule)
        {
            return daySchedules * ScheduledDay.GetNumberOfBytes(timeIntervalsPerSchedule);
        }

    }
}
