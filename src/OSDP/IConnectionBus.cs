/*
 * Fronts one OSDP bus: Connect opens it to an IP endpoint at a baud rate, and StopConnection
 * closes it. Methods take only a byte device address and no connection Guid, so one instance
 * stands for one bus. Status changes, card reads and manufacturer replies arrive as observable
 * streams.
 */
using System;
using System.Net;
using System.Reactive;
using System.Threading.Tasks;
using System.Timers;
using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using OSDP.Net;
using OSDP.Net.Connections;
using static OSDP.Net.ControlPanel;
using OSDP.Net.Model.CommandData;
using OSDP.Net.Model.ReplyData;
using Timer = System.Timers.Timer;
using Ixdalin.OSSSO.OSDPForOSS.Entities;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    public interface IConnectionBus
    {
        IObservable<EventPattern<ConnectionStatusEventArgs>> ConnectionStatusChanged { get; }

        IObservable<EventPattern<ManufacturerSpecificReplyEventArgs>> ManufacturerSpecificReplyReceived { get; }

        IObservable<EventPattern<CardDataReceivedEventArgs>> CardDataReceived { get; }


        bool ConnectionStarted { get; }

        void Connect(IPEndPoint endPoint, int baudRate);

        void StopConnection();

        /// <summary>
        /// secureChannelKey defaults to null, so a device can be added without passing a key.
        /// </summary>
        void AddDevice(byte deviceAddress, byte[] secureChannelKey = null);

        void RemoveDevice(byte deviceAddress);

        Task<bool> SetEncryptionKeyAsync(byte deviceAddress, byte[] secureChannelKey);

        bool IsOnline(byte deviceAddress);


        /// <summary>
        /// global:: keeps OSDP from binding to the Ixdalin.OSSSO.OSDPForOSS.OSDP namespace that
        /// encloses this interface.
        /// </summary>
        Task<ReturnReplyData<global::OSDP.Net.Model.ReplyData.ManufacturerSpecific>> SendManufacturerSpecificCommandAsync(byte deviceAddress,
           global::OSDP.Net.Model.CommandData.ManufacturerSpecific manufacturerData);

        /// <summary>
        /// Takes a single ReaderLedControl, whereas IControlPanel takes the plural
        /// ReaderLedControls.
        /// </summary>
        Task ReaderLedControlAsync(byte deviceAddress, ReaderLedControl readerLedControl);

        Task ReaderBuzzerControlAsync(byte deviceAddress, ReaderBuzzerControl buzzerControl);

        Task<DeviceInformation> GetDeviceInformationAsync(byte deviceAddress);

    }
}
