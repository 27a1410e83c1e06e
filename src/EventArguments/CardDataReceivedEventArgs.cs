/*
 * Carries card data raised for a device: the connection and device address it came from and the
 * converted code string, all fixed at construction.
 */
using System;

namespace Ixdalin.OSSSO.OSDPForOSS.EventArguments
{
    public class CardDataReceivedEventArgs : EventArgs
    {
        public CardDataReceivedEventArgs(Guid connectionId, byte deviceAddress,
            string codeData)
        {
            ConnectionId = connectionId;
            DeviceAddress = deviceAddress;
            CodeData = codeData;
        }

        public Guid ConnectionId { get; }
        public byte DeviceAddress { get; }
        public string CodeData { get; }
    }
}
