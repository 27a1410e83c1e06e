/*
 * Builds the bytes of a card data file: a validity date, a two-byte site id and, while the
 * validity has not passed, a header of counts followed by door records and schedule blocks.
 * GetData reads the public properties when it is called, so Validity, SiteId, DoorInfos and
 * DayTimeSchedules are filled first. The header's day and time-period counts are maxima over all
 * schedules, and every schedule is then written at that common size so all blocks share one
 * length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare
{
    public class MifareDataFile
    {
        public DateTime Validity { get; set; }

        public List<DoorInfo> DoorInfos { get; set; } = new List<DoorInfo>();

        public List<DayTimeSchedule> DayTimeSchedules { get; set; } = new List<DayTimeSchedule>();
        public int SiteId { get; set; }
        private DataFileHeader DataFileHeader { get; set; } = new DataFileHeader();

        public byte[] GetData()
        {
            List<byte> list = new List<byte>();

            byte[] validity = new byte[6];
            validity.CopyOssSoDateToArray(Validity);
            list.AddRange(validity);

            byte[] siteIdBytes = new byte[2];
            // The site id goes high byte first, so 0x1234 gives [0x12, 0x34]; the byte casts drop
            // any bits above the low 16.
            siteIdBytes[1] = (byte)(SiteId & 0x000000FF);
            siteIdBytes[0] = (byte)(SiteId >> 8);
            list.AddRange(siteIdBytes);
            
            // An expired validity, checked against local time, returns only these 8 bytes, with no
            // header, doors or schedules.
            if(Validity < DateTime.Now) return list.ToArray();
            
            ushort numberOfDayIds = 0;
            ushort numberOfTimePeriods = 0;
            if (DayTimeSchedules.Count > 0)
            {
                // Sizes come from the largest schedule, so schedules with 3 and 7 days give 7 day
                // ids. Every schedule needs at least one day, because Max over an empty
                // DaySchedules throws.
                numberOfDayIds = (ushort)DayTimeSchedules.Max(x => x.DaySchedules.Length);
                numberOfTimePeriods = (ushort)DayTimeSchedules.Max(x => x.DaySchedules.Max(y => y.TimePeriods.Length));
            }

            // The counts are cast to ushort, so a list longer than 65535 entries wraps around in
            // the header.
            DataFileHeader header = new DataFileHeader()
            {
                NumberOfDoorInfos = (ushort)DoorInfos.Count,
                NumberOfDayTimeSchedules = (ushort)DayTimeSchedules.Count,
                NumberOfDayIDs = numberOfDayIds,
                NumberOfTimePeriods = numberOfTimePeriods,
                CustomerExtension = false
            };
            list.AddRange(header.GetData());

            // Door records follow the header in list order, with no separator or length prefix.
            foreach (DoorInfo doorInfo in DoorInfos)
            {
                list.AddRange(doorInfo.GetData());
            }
                
            foreach (DayTimeSchedule schedule in DayTimeSchedules)
            {
                // Each schedule takes the header's sizes: every day is padded to the most time
                // periods, and empty days follow up to the most days.
                for (int dayIndex = 0; dayIndex < numberOfDayIds; dayIndex++)
                {
                    // A fresh zeroed buffer for each day means missing days, and bytes past a
                    // day's own data, are written as zeros.
                    byte[] day = new byte[ScheduledDay.GetNumberOfBytes(numberOfTimePeriods)];
                    if (dayIndex < schedule.DaySchedules.Length)
                    {
                        schedule.DaySchedules[dayIndex].GetData().CopyTo(day, 0);
                    }
                    list.AddRange(day);
                }
            }
            return list.ToArray();
        }


    }
}
