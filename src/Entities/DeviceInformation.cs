/*
 * Carries the three firmware version bytes of a device, which are set once in the constructor and
 * cannot be changed.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Entities
{
    public class DeviceInformation
    {
        public DeviceInformation(byte firmwareMajor, byte firmwareMinor, byte firmwareBuild)
        {
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            FirmwareBuild = firmwareBuild;
        }
        public byte FirmwareMajor { get; }
        public byte FirmwareMinor { get; }
        public byte FirmwareBuild { get; }
    }
}
