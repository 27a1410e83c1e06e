/*
 * Fronts a control panel that can run several connections, each named by the Guid that
 * StartConnection returns. Every device call takes that Guid plus a device address, so
 * StartConnection comes first and its Guid must be kept for later calls and for StopConnection.
 * The three observable streams take no Guid, so their events are not split by connection.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using OSDP.Net.Connections;
using static OSDP.Net.ControlPanel;
using OSDP.Net.Model.CommandData;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure;

public interface IControlPanel
{
    IObservable<EventPattern<ConnectionStatusEventArgs>> ConnectionStatusChanged { get; }
    IObservable<EventPattern<ManufacturerSpecificReplyEventArgs>> ManufacturerSpecificReplyReceived { get; }
    IObservable<EventPattern<CardDataReceivedEventArgs>> CardDataReceived { get; }

    Guid StartConnection(IOsdpConnection connection);
    
    void StopConnection(Guid connectorGuid);

    Task<bool> SetEncryptionKeyAsync(Guid connectorGuid, byte deviceAddress,
        EncryptionKeyConfiguration encryptionKeyConfiguration);

    void AddDevice(Guid connectorGuid, byte deviceAddress, byte[]? secureChannelKey = null);

    void RemoveDevice(Guid connectorGuid, byte deviceAddress);

    bool IsOnline(Guid connectorGuid, byte deviceAddress);

    Task ReaderLedControlAsync(Guid connectorGuid, byte deviceAddress, ReaderLedControls readerLedControls);

    Task ReaderBuzzerControlAsync(Guid connectorGuid,
        byte deviceAddress,
        ReaderBuzzerControl buzz);

    Task<DeviceInformation> GetDeviceInformationAsync(Guid connectorGuid, byte deviceAddress);

    /// <summary>
    /// global:: is needed because inside this namespace the name OSDP would bind to
    /// Ixdalin.OSSSO.OSDPForOSS.OSDP rather than to the OSDP.Net library.
    /// </summary>
    Task<global::OSDP.Net.Model.ReplyData.ReturnReplyData<global::OSDP.Net.Model.ReplyData.ManufacturerSpecific>> SendManufacturerSpecificCommandAsync(
        Guid connectorGuid, byte deviceAddress, ManufacturerSpecific manufacturerCommandManufacturerData);
}
