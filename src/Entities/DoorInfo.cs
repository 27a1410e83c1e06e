using System;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;

namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    /// <summary>
    /// Three-byte door record: a big-endian door or group ID, then a flag byte with the schedule
    /// index in its high nibble.
    /// </summary>
    public class DoorInfo
    {
        public DoorInfo()
        {
        }

        public DoorInfo(byte[] data)
        {
            if (data == null || data.Length != 3)
            {
                throw new ArgumentException("Invalid data for SODoorInfo");
            }

            DoorOrGroupId = data.CombineTwoBytes();
            DayTimeSchedule = (byte)((data[2] >> 4));
            IsDoorGroup = (data[2] & 0x08) == 0x08;
            ToggleDoor = (data[2] & 0x04) == 0x04;
            UnlockTime = UnlockTime.DefaultTime;
            if ((data[2] & 0x02) == 0x02) UnlockTime = UnlockTime.ExtendedTime;


        }
        /// <summary>
        /// ID of the door or door group
        /// </summary>
        public int DoorOrGroupId { get; set; }

        /// <summary>
        /// true if it is a pure door group (8 doors), false if it can be controlled by OR-ing the 'card valid' information with the extended door 
        /// number information from the card (like e.g. room numbers)
        /// </summary>
        public bool IsDoorGroup { get; set; }

        /// <summary>
        /// DayTimeSchedule to use for this door
        /// </summary>
        public byte DayTimeSchedule { get; set; }

        /// <summary>
        /// if true, the door (or all doors of the door group) is toggled after a successful open
        /// </summary>
        public bool ToggleDoor { get; set; }         

        /// <summary>
        /// Use the normal unlock time or the extended unlock time of the used door or door group
        /// </summary>
        public UnlockTime UnlockTime { get; set; }                              

        public byte[] GetData()
        {
            byte[] bytes = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                bytes[i] = 0;
            }
            // Only the low 16 bits of the ID are stored.
            bytes[0] = (byte)(DoorOrGroupId >> 8);
            bytes[1] = (byte)(DoorOrGroupId & 0xFF);
            // The schedule index must be 0 to 15; higher bits are lost in the byte cast.
            bytes[2] = (byte)(DayTimeSchedule << 4);
            bytes[2].SetBitAt(3, IsDoorGroup);
            bytes[2].SetBitAt(2, ToggleDoor);
            bytes[2].SetBitAt(1, UnlockTime == Enumerations.UnlockTime.ExtendedTime);
            return bytes;
        }

        public override string ToString()
        {
            return "SODoorInfo:" +
                   $"\n\tDoor or door group id:{DoorOrGroupId}" +
                   $"\n\tDay time schedule used:{DayTimeSchedule}" +
                   $"\n\tIs door group:{IsDoorGroup}" +
                   $"\n\tToggles door:{ToggleDoor}" +
                   $"\n\tUnlock time:{UnlockTime}";
        }
    }
}
