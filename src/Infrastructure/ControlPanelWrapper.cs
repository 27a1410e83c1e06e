using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Microsoft.Extensions.Logging;
using OSDP.Net;
using OSDP.Net.Connections;
using OSDP.Net.Model.CommandData;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using OSDP.Net.Model.ReplyData;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure;


/// <summary>
/// Wraps an OSDP.Net ControlPanel and turns its events into observables, converting raw card data
/// into code strings before publishing them.
/// </summary>
public class ControlPanelWrapper : IControlPanel, IDisposable
{
    private readonly ControlPanel _controlPanel;
    /// <summary>
    /// Hot subject fed by the raw card data handler; subscribers only see reads that arrive after
    /// they subscribe.
    /// </summary>
    private readonly Subject<EventPattern<CardDataReceivedEventArgs>> _cardDataReceivedSubject;

    public IObservable<EventPattern<ControlPanel.ConnectionStatusEventArgs>> ConnectionStatusChanged
    {
        get
        {
            // Each call returns a new cold observable; the event handler is attached per
            // subscription and detached when that subscription is disposed.
            return Observable
                .FromEventPattern<ControlPanel.ConnectionStatusEventArgs>(
                    (ev) => _controlPanel.ConnectionStatusChanged += ev,
                    (ev) => _controlPanel.ConnectionStatusChanged -= ev
                );
        }
    }

    public IObservable<EventPattern<ControlPanel.ManufacturerSpecificReplyEventArgs>> ManufacturerSpecificReplyReceived
    {
        get
        {
            return Observable
                .FromEventPattern<ControlPanel.ManufacturerSpecificReplyEventArgs>(
                    (ev) => _controlPanel.ManufacturerSpecificReplyReceived += ev,
                    (ev) => _controlPanel.ManufacturerSpecificReplyReceived -= ev
                );
        }
    }

    public IObservable<EventPattern<CardDataReceivedEventArgs>> CardDataReceived
    {
        get { return _cardDataReceivedSubject; }
    }

    /// <summary>
    /// The raw card data handler is attached here, so card reads are published from construction
    /// until Dispose.
    /// </summary>
    public ControlPanelWrapper(ILogger<ControlPanel>? logger = null)
    {
        _controlPanel = new ControlPanel(logger);
        _cardDataReceivedSubject = new Subject<EventPattern<CardDataReceivedEventArgs>>();
        _controlPanel.RawCardDataReplyReceived += ControlPanel_OnRawCardDataReplyReceived;
    }

    /// <summary>
    /// Start listening to connection interface with specified connection configuration
    /// </summary>
    /// <param name="connection"></param>
    /// <returns>The internal GUID for the registered connection</returns>
    public Guid StartConnection(IOsdpConnection? connection)
    {
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        // The returned Guid is the connection ID that every other call on this wrapper expects.
        return _controlPanel.StartConnection(connection);
    }

    /// <summary>
    /// Stop a pending connection. After the call it cannot be re-used
    /// </summary>
    /// <param name="connectorGuid"></param>
    public void StopConnection(Guid connectorGuid)
    {
        _controlPanel.StopConnection(connectorGuid);
    }

    /// <summary>
    /// Send Encryption Key (Defined) Configuration(ENCR) message to the PD to set the key for
    /// secure messaging using SCBK-D
    /// </summary>
    /// <param name="connectorGuid">Connection ID obtained when calling StartConnection</param>
    /// <param name="deviceAddress"></param>
    /// <param name="encryptionKeyConfiguration"></param>
    /// <returns></returns>
    public Task<bool> SetEncryptionKeyAsync(Guid connectorGuid, byte deviceAddress,
        EncryptionKeyConfiguration? encryptionKeyConfiguration)
    {
        if (encryptionKeyConfiguration == null)
        {
            throw new ArgumentNullException(nameof(encryptionKeyConfiguration));
        }
        return _controlPanel.EncryptionKeySet(connectorGuid, deviceAddress, encryptionKeyConfiguration);
    }

    public void AddDevice(Guid connectorGuid, byte deviceAddress, byte[]? secureChannelKey = null)
    {
        // Both boolean flags are always passed as true to the control panel; only the secure
        // channel key varies per device.
        _controlPanel.AddDevice(connectorGuid, deviceAddress, true, true, secureChannelKey);
    }

    public void RemoveDevice(Guid connectorGuid, byte deviceAddress)
    {
        _controlPanel.RemoveDevice(connectorGuid, deviceAddress);
    }

    /// <summary>
    /// Returns if the device was registered and is sending periodic POLL commands
    /// </summary>
    /// <param name="connectorGuid">Connection ID obtained when calling StartConnection</param>
    /// <param name="deviceAddress">Device Address</param>
    /// <returns></returns>
    public bool IsOnline(Guid connectorGuid, byte deviceAddress)
    {
        return _controlPanel.IsOnline(connectorGuid, deviceAddress);
    }

    /// <summary>
    /// Command a PD to control the operation of its LEDs. LED control is supported via the OSDP_LED command 
    /// when the "Reader Has Controllable LED" bit is set to 1 in the OSDP_PDCAP response.
    /// </summary>
    /// <param name="connectorGuid">Connection ID obtained when calling StartConnection</param>
    /// <param name="deviceAddress">Device Address</param>
    /// <param name="readerLedControls"></param>
    /// <returns></returns>
    public Task ReaderLedControlAsync(Guid connectorGuid, byte deviceAddress,
        ReaderLedControls readerLedControls)
    {
        if (readerLedControls == null)
        {
            throw new ArgumentNullException(nameof(readerLedControls));
        }
        return _controlPanel.ReaderLedControl(connectorGuid, deviceAddress, readerLedControls);
    }

    
    /// <summary>
    /// Command a PD to control the operation of its buzzer. Buzzer control is supported via the OSDP_BUZ command 
    /// when the "Reader Has Controllable Buzzer" bit is set to 1 in the OSDP_PDCAP response.
    /// </summary>
    /// <param name="connectorGuid">Connection ID obtained when calling StartConnection</param>
    /// <param name="deviceAddress">Device Address</param>
    /// <param name="buzz"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public Task ReaderBuzzerControlAsync(Guid connectorGuid, byte deviceAddress, ReaderBuzzerControl buzz)
    {
        if (buzz == null)
        {
            throw new ArgumentNullException(nameof(buzz));
        }
        return _controlPanel.ReaderBuzzerControl(connectorGuid, deviceAddress,
            buzz);
    }

    /// <summary>
    /// Gets information about the device's firmware
    /// </summary>
    /// <param name="connectorGuid"></param>
    /// <param name="deviceAddress"></param>
    /// <returns></returns>
    public async Task<DeviceInformation> GetDeviceInformationAsync(Guid connectorGuid, byte deviceAddress)
    {
        // Only the firmware fields of the ID report are kept; the rest of the reply is dropped.
        var deviceIdentification = await _controlPanel.IdReport(connectorGuid, deviceAddress);
        return new DeviceInformation(deviceIdentification.FirmwareMajor,
            deviceIdentification.FirmwareMinor,
            deviceIdentification.FirmwareBuild);
    }

    /// <summary>
    ///     Manufacturer Specific Command to the PD. The manufacturer data and manufacturer specific command are prefixed in
    ///     the basic manufacturer command. OSDP identifies that the
    ///     message is a manufacturer specific command. After receiving the block, the PD will reply back with its
    ///     manufacturer data and reply message.
    /// </summary>
    /// <param name="connectorGuid"></param>
    /// <param name="deviceAddress"></param>
    /// <param name="manufacturerCommandManufacturerData"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public Task<ReturnReplyData<global::OSDP.Net.Model.ReplyData.ManufacturerSpecific>> SendManufacturerSpecificCommandAsync(Guid connectorGuid,
        byte deviceAddress, global::OSDP.Net.Model.CommandData.ManufacturerSpecific? manufacturerCommandManufacturerData)
    {
        if (manufacturerCommandManufacturerData == null)
        {
            throw new ArgumentNullException(nameof(manufacturerCommandManufacturerData));
        }
        return _controlPanel.ManufacturerSpecificCommand(connectorGuid, deviceAddress,
            manufacturerCommandManufacturerData);
    }

    /// <summary>
    /// Cleanup method for element
    /// </summary>
    public void Dispose()
    {
        // Detach first so no card read can reach the subject after it has completed and been
        // disposed.
        _controlPanel.RawCardDataReplyReceived -= ControlPanel_OnRawCardDataReplyReceived;
        // Completing before disposing lets current subscribers see a normal end instead of just
        // losing the stream.
        _cardDataReceivedSubject?.OnCompleted();
        _cardDataReceivedSubject?.Dispose();
        // Connections that are still running stop with the control panel.
        _controlPanel.Shutdown();
    }

    private void ControlPanel_OnRawCardDataReplyReceived(object? sender, ControlPanel.RawCardDataReplyEventArgs e)
    {
        // Conversion runs on the control panel's event thread; an exception here would propagate
        // into the control panel's event raise.
        string codeData = CardDataConverter.ConvertRawCardDataToCodeData(e.RawCardData.Data);
        var eventArgs = new CardDataReceivedEventArgs(e.ConnectionId, e.Address, codeData);
        var pattern = new EventPattern<CardDataReceivedEventArgs>(sender, eventArgs);
        _cardDataReceivedSubject.OnNext(pattern);
    }
}
