using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// OSS-SO card files: building the info and data files and reading their records back.
    /// </summary>
    public class CardFileTests
    {
        private static readonly byte[] DoorBytes = { 0x12, 0x34, 0x1A };

        private static MifareCardData CardData(DateTime validity)
        {
            var schedule = new DayTimeSchedule(1, 1);
            schedule.DaySchedules[0].Monday = true;
            schedule.DaySchedules[0].Sunday = true;
            schedule.DaySchedules[0].TimePeriods[0].ValidFrom = new TimeSpan(8, 30, 0);
            schedule.DaySchedules[0].TimePeriods[0].ValidUntil = new TimeSpan(17, 45, 0);
            return new MifareCardData
            {
                InfoFileData = new MifareInfoFile { CredentialId = new byte[] { 0xAB, 0xCD, 0xEF } },
                DataFile = new MifareDataFile
                {
                    Validity = validity,
                    SiteId = 0x0102,
                    DoorInfos = new List<DoorInfo> { new DoorInfo(DoorBytes) },
                    DayTimeSchedules = new List<DayTimeSchedule> { schedule }
                }
            };
        }

        [Fact]
        public void CardFilesArePaddedInfoAndDataFiles()
        {
            var card = CardData(new DateTime(2099, 12, 31, 23, 59, 0));

            Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0xAB, 0xCD, 0xEF, 0, 0 }.Concat(new byte[17]), card.GetAdjustedInfoFileData());
            Assert.Equal(new byte[]
            {
                0x20, 0x99, 0x12, 0x31, 0x23, 0x59, 0x01, 0x02,
                0x00, 0x10, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x12, 0x34, 0x1A,
                0x41, 0x08, 0x30, 0x17, 0x45
            }.Concat(new byte[264]), card.GetAdjustedDataFileData());
            Assert.True(card.CheckCardData());
        }

        [Fact]
        public void SchedulesOfDifferentSizesAreWrittenAtTheHeaderSizes()
        {
            var small = new DayTimeSchedule(1, 1);
            small.DaySchedules[0].Monday = true;
            var large = new DayTimeSchedule(2, 2);
            large.DaySchedules[1].TimePeriods[1].ValidUntil = new TimeSpan(23, 59, 0);
            var data = new MifareDataFile { Validity = new DateTime(2099, 1, 1), DayTimeSchedules = new List<DayTimeSchedule> { small, large } }.GetData();

            var header = new DataFileHeader(data[8..16]);
            Assert.Equal((2, 2), (header.NumberOfDayIDs, header.NumberOfTimePeriods));
            Assert.Equal(8 + 8 + 2 * 18, data.Length);
            Assert.True(new DayTimeSchedule(data[16..34], 2, 2).DaySchedules[0].Monday);
            Assert.Equal(new TimeSpan(23, 59, 0), new DayTimeSchedule(data[34..52], 2, 2).DaySchedules[1].TimePeriods[1].ValidUntil);
        }

        [Fact]
        public void ExpiredCardGetsValidityAndSiteIdOnly()
        {
            Assert.Equal(new byte[] { 0x20, 0x20, 0x01, 0x02, 0x00, 0x00, 0x01, 0x02 }, CardData(new DateTime(2020, 1, 2)).DataFile.GetData());
        }

        [Fact]
        public void OversizedDataFileIsRefused()
        {
            var card = CardData(new DateTime(2099, 1, 1));

            Assert.Throws<ArgumentException>(() => card.CheckCardData(20));
            Assert.Throws<InvalidOperationException>(() => card.GetAdjustedDataFileData(20));
        }

        [Fact]
        public void RecordsReadBackAsWritten()
        {
            var header = new DataFileHeader(new byte[] { 0, 0x2D, 5, 1, 0, 0, 0, 0 });
            var door = new DoorInfo(DoorBytes);
            var schedule = new DayTimeSchedule(new byte[] { 0x41, 0x08, 0x30, 0x17, 0x45, 0x7F, 0x00, 0x00, 0x23, 0x59 }, 2, 1);

            Assert.Equal((2, 4, 2, 5, true), (header.NumberOfDayTimeSchedules, header.NumberOfDayIDs, header.NumberOfTimePeriods, header.NumberOfDoorInfos, header.CustomerExtension));
            Assert.Equal(new byte[] { 0, 0x2D, 5, 1, 0, 0, 0, 0 }, header.GetData());
            Assert.Equal((0x1234, (byte)1, true, false, UnlockTime.ExtendedTime), (door.DoorOrGroupId, door.DayTimeSchedule, door.IsDoorGroup, door.ToggleDoor, door.UnlockTime));
            Assert.Equal(DoorBytes, door.GetData());
            Assert.Equal((true, false, true), (schedule.DaySchedules[0].Monday, schedule.DaySchedules[0].Tuesday, schedule.DaySchedules[0].Sunday));
            Assert.Equal(new TimeSpan(23, 59, 0), schedule.DaySchedules[1].TimePeriods[0].ValidUntil);
            Assert.Equal(new byte[] { 0x41, 0x08, 0x30, 0x17, 0x45, 0x7F, 0x00, 0x00, 0x23, 0x59 }, schedule.GetData());
            Assert.Contains("Number of door infos:5", header.ToString());
            Assert.Contains("Is door group:True", door.ToString());
            Assert.Contains("Sunday:True", schedule.ToString());
            Assert.Contains("Valid from:08:30:00", schedule.ToString());
        }

        [Fact]
        public void RecordsOfTheWrongLengthAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new DataFileHeader(new byte[7]));
            Assert.Throws<ArgumentException>(() => new DoorInfo(new byte[4]));
            Assert.Throws<ArgumentException>(() => new DayTimeSchedule(new byte[9], 2, 1));
            Assert.Throws<ArgumentException>(() => new ScheduledDay(new byte[4], 1));
            Assert.Throws<ArgumentException>(() => new TimePeriod(null));
        }
    }
}
