using System;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;

using OSDP.Net.Connections;
using OSDP.Net.Model.CommandData;
using OSDP.Net.Model.ReplyData;

using Entities = Ixdalin.OSSSO.OSDPForOSS.Entities;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    public class ConnectionBus : IConnectionBus
    {
        private readonly IControlPanel _controlPanel;
        /// <summary>
        /// All three streams filter the shared control panel events down to this bus's connection
        /// id, so they stay empty until Connect runs.
        /// </summary>
        public IObservable<EventPattern<global::OSDP.Net.ControlPanel.ConnectionStatusEventArgs>> ConnectionStatusChanged => _controlPanel.ConnectionStatusChanged.Where(x => x.EventArgs.ConnectionId == _connectorId);
        public IObservable<EventPattern<global::OSDP.Net.ControlPanel.ManufacturerSpecificReplyEventArgs>> ManufacturerSpecificReplyReceived => _controlPanel.ManufacturerSpecificReplyReceived.Where(x => x.EventArgs.ConnectionId == _connectorId);
        public IObservable<EventPattern<CardDataReceivedEventArgs>> CardDataReceived => _controlPanel.CardDataReceived.Where(x => x.EventArgs.ConnectionId == _connectorId);
        /// <summary>
        /// Guid.Empty marks "not connected"; ConnectionStarted and StopConnection depend on it
        /// being reset after stopping.
        /// </summary>
        private Guid _connectorId = Guid.Empty;

        public ConnectionBus(IControlPanel controlPanel)
        {
            _controlPanel = controlPanel ?? throw new ArgumentNullException(nameof(controlPanel));
        }

        public bool ConnectionStarted => _connectorId != Guid.Empty;

        /// <summary>
        /// Connect to the OSDP Reader Bus
        /// </summary>
        /// <param name="endPoint">IP of server (e.g. RMT server) and port to which the OSDP reader bus is connected</param>
        /// <param name="baudRate">Speed of the bus</param>
        public void Connect(IPEndPoint endPoint, int baudRate)
        {
            if (endPoint is null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // A second Connect is ignored, even with a different endpoint, until StopConnection
            // has run.
            if (ConnectionStarted)
            {
                return;
            }

            var osdpConnection = new TcpClientOsdpConnection(endPoint.Address.ToString(), endPoint.Port, baudRate);
            // Replies slower than 10 seconds count as timed out on this connection.
            osdpConnection.ReplyTimeout = TimeSpan.FromSeconds(10);
            // Stored only after StartConnection returns, so if it throws the bus stays not
            // connected.
            _connectorId = _controlPanel.StartConnection(osdpConnection);
        }

        /// <summary>
        /// Stops the connection to the OSDP Bus
        /// </summary>
        public void StopConnection()
        {
            if (!ConnectionStarted)
            {
                return;
            }
            _controlPanel.StopConnection(_connectorId);
            // Reset so that the next Connect opens a new connection and the filtered streams stop
            // matching the old id.
            _connectorId = Guid.Empty;
        }

        /// <summary>
        /// Removes a OSDP reader from the reader bus
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        public void RemoveDevice(byte deviceAddress)
        {
            // Device calls don't check ConnectionStarted; before Connect they pass Guid.Empty to
            // the control panel.
            _controlPanel.RemoveDevice(_connectorId, deviceAddress);
        }

        /// <summary>
        /// Adds a OSDP reader to the reader bus
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <param name="secureChannelKey">encryption key of the reader</param>
        public void AddDevice(byte deviceAddress, byte[] secureChannelKey = null)
        {
            // A null key leaves secure channel setup to the control panel's own defaults.
            _controlPanel.AddDevice(_connectorId, deviceAddress, secureChannelKey);
        }

        /// <summary>
        /// Set the encrypted key for the OSDP reader connected to the control panel bus
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <param name="secureChannelKey">encryption key</param>
        /// <returns></returns>
        public Task<bool> SetEncryptionKeyAsync(byte deviceAddress, byte[] secureChannelKey)
        {
            // The key is sent as the secure channel base key type.
            EncryptionKeyConfiguration encryptionKeyConfiguration = new EncryptionKeyConfiguration(KeyType.SecureChannelBaseKey, secureChannelKey);
            return _controlPanel.SetEncryptionKeyAsync(_connectorId, deviceAddress, encryptionKeyConfiguration);
        }

        /// <summary>
        /// indicates is the OSDP reader is online
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <returns></returns>
        public bool IsOnline(byte deviceAddress)
        {
            return _controlPanel.IsOnline(_connectorId, deviceAddress);
        }

        /// <summary>
        /// Sends a manufacturer specific command to the reader
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <param name="manufacturerData">command data</param>
        /// <returns></returns>
        public Task<ReturnReplyData<global::OSDP.Net.Model.ReplyData.ManufacturerSpecific>> SendManufacturerSpecificCommandAsync(byte deviceAddress,
            global::OSDP.Net.Model.CommandData.ManufacturerSpecific manufacturerData)
        {
            return _controlPanel.SendManufacturerSpecificCommandAsync(_connectorId, deviceAddress, manufacturerData);
        }

        /// <summary>
        /// Sends a reader LED control command to the OSDP reader
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <param name="readerLedControl">led control request (color, pattern)</param>
        /// <returns></returns>
        public Task ReaderLedControlAsync(byte deviceAddress, ReaderLedControl readerLedControl)
        {
            // A single LED request is wrapped into the list form the control panel expects.
            return _controlPanel.ReaderLedControlAsync(_connectorId, deviceAddress, new ReaderLedControls(new[] { readerLedControl }));
        }

        /// <summary>
        /// Sends a reader buzzer control command to the OSDP reader
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <param name="buzzerControl">buzzer control request (toneCode, repetition, offtime, ontime</param>
        /// <returns></returns>
        public Task ReaderBuzzerControlAsync(byte deviceAddress, ReaderBuzzerControl buzzerControl)
        {
            return _controlPanel.ReaderBuzzerControlAsync(_connectorId, deviceAddress, buzzerControl);
        }

        /// <summary>
        /// Sends a deviceInformation request to an OSDP reader
        /// </summary>
        /// <param name="deviceAddress">Address of the OSDP reader</param>
        /// <returns>Information about the OSDP</returns>
        public Task<Entities.DeviceInformation> GetDeviceInformationAsync(byte deviceAddress)
        {
            return _controlPanel.GetDeviceInformationAsync(_connectorId, deviceAddress);
        }
    }
}
