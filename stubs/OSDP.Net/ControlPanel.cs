// Stand-in for the OSDP.Net package (not served by any registry here): the ACU side of an OSDP
// bus over TCP, written from the library's own calls, not from that package. See README.md.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OSDP.Net.Connections;
using OSDP.Net.Model.CommandData;
using OSDP.Net.Model.ReplyData;

namespace OSDP.Net
{
    /// <summary>
    /// Runs one command and poll loop per started connection and raises the devices' replies as
    /// events.
    /// </summary>
    public class ControlPanel
    {
        private const byte Poll = 0x60;
        private const byte IdCommand = 0x61;
        private const byte LedCommand = 0x69;
        private const byte BuzzerCommand = 0x6A;
        private const byte KeySetCommand = 0x75;
        private const byte ChallengeCommand = 0x76;
        private const byte ManufacturerCommand = 0x80;
        private const byte Ack = 0x40;
        private const byte IdReply = 0x45;
        private const byte RawReply = 0x50;
        private const byte ManufacturerReply = 0x90;

        private readonly ILogger<ControlPanel>? _logger;
        private readonly ConcurrentDictionary<Guid, Bus> _buses = new ConcurrentDictionary<Guid, Bus>();

        public ControlPanel(ILogger<ControlPanel>? logger = null)
        {
            _logger = logger;
        }

        public event EventHandler<ConnectionStatusEventArgs>? ConnectionStatusChanged;
        public event EventHandler<ManufacturerSpecificReplyEventArgs>? ManufacturerSpecificReplyReceived;
        public event EventHandler<RawCardDataReplyEventArgs>? RawCardDataReplyReceived;

        public Guid StartConnection(IOsdpConnection connection)
        {
            var bus = new Bus(this, connection);
            _buses[bus.Id] = bus;
            bus.Start();
            return bus.Id;
        }

        public void StopConnection(Guid connectionId)
        {
            if (_buses.TryRemove(connectionId, out var bus))
            {
                bus.Stop();
            }
        }

        /// <summary>
        /// Stops every connection that is still running.
        /// </summary>
        public void Shutdown()
        {
            foreach (var connectionId in _buses.Keys)
            {
                StopConnection(connectionId);
            }
        }

        /// <summary>
        /// (Re)places the device at the address; with a secure channel it comes online once the key
        /// handshake succeeds with its key, or with the default key SCBK-D when none is given.
        /// </summary>
        public void AddDevice(Guid connectionId, byte address, bool useCrc, bool useSecureChannel, byte[]? secureChannelKey)
        {
            Find(connectionId)?.AddDevice(new Device(address, useSecureChannel, secureChannelKey ?? Packet.DefaultKey));
        }

        public void RemoveDevice(Guid connectionId, byte address)
        {
            Find(connectionId)?.RemoveDevice(address);
        }

        public bool IsOnline(Guid connectionId, byte address)
        {
            return Find(connectionId)?.IsOnline(address) ?? false;
        }

        public async Task<bool> EncryptionKeySet(Guid connectionId, byte address, EncryptionKeyConfiguration configuration)
        {
            return (await SendAsync(connectionId, address, KeySetCommand, configuration.BuildData())).Code == Ack;
        }

        public async Task<bool> ReaderLedControl(Guid connectionId, byte address, ReaderLedControls controls)
        {
            return (await SendAsync(connectionId, address, LedCommand, controls.BuildData())).Code == Ack;
        }

        public async Task<bool> ReaderBuzzerControl(Guid connectionId, byte address, ReaderBuzzerControl control)
        {
            return (await SendAsync(connectionId, address, BuzzerCommand, control.BuildData())).Code == Ack;
        }

        public async Task<DeviceIdentification> IdReport(Guid connectionId, byte address)
        {
            var reply = await SendAsync(connectionId, address, IdCommand, new byte[] { 0x00 });
            if (reply.Code != IdReply || reply.Data.Length < 12)
            {
                throw new InvalidOperationException($"Device {address} gave no ID report");
            }
            return new DeviceIdentification(reply.Data[9], reply.Data[10], reply.Data[11]);
        }

        /// <summary>
        /// Returns the device's MFGREP, which is also raised as ManufacturerSpecificReplyReceived.
        /// </summary>
        public async Task<ReturnReplyData<Model.ReplyData.ManufacturerSpecific>> ManufacturerSpecificCommand(Guid connectionId, byte address,
            Model.CommandData.ManufacturerSpecific manufacturerSpecific)
        {
            var reply = await SendAsync(connectionId, address, ManufacturerCommand, manufacturerSpecific.BuildData());
            return new ReturnReplyData<Model.ReplyData.ManufacturerSpecific>(ToManufacturerSpecific(reply));
        }

        private Bus? Find(Guid connectionId)
        {
            return _buses.TryGetValue(connectionId, out var bus) ? bus : null;
        }

        private Task<Packet> SendAsync(Guid connectionId, byte address, byte code, byte[] data)
        {
            var bus = Find(connectionId) ?? throw new ArgumentException($"Connection {connectionId} is not started");
            return bus.SendAsync(address, code, data);
        }

        private static Model.ReplyData.ManufacturerSpecific? ToManufacturerSpecific(Packet reply)
        {
            return reply.Code == ManufacturerReply && reply.Data.Length >= 3
                ? new Model.ReplyData.ManufacturerSpecific(reply.Data[..3], reply.Data[3..])
                : null;
        }

        /// <summary>
        /// Raises the events of a reply; a handler's exception is logged and does not reach the loop.
        /// </summary>
        private void Dispatch(Guid connectionId, byte address, Packet reply)
        {
            try
            {
                if (reply.Code == RawReply && reply.Data.Length >= 4)
                {
                    var bits = new BitArray(Math.Min(reply.Data[2] | (reply.Data[3] << 8), (reply.Data.Length - 4) * 8));
                    for (var index = 0; index < bits.Length; index++)
                    {
                        bits[index] = (reply.Data[4 + index / 8] & (0x80 >> (index % 8))) != 0;
                    }
                    RawCardDataReplyReceived?.Invoke(this, new RawCardDataReplyEventArgs(connectionId, address, new RawCardData(bits)));
                }
                else if (ToManufacturerSpecific(reply) is { } manufacturerSpecific)
                {
                    ManufacturerSpecificReplyReceived?.Invoke(this, new ManufacturerSpecificReplyEventArgs(connectionId, address, manufacturerSpecific));
                }
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, "A reply handler of device {Address} failed", address);
            }
        }

        private void RaiseConnectionStatus(Guid connectionId, byte address, bool isConnected)
        {
            try
            {
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(connectionId, address, isConnected));
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, "A connection status handler of device {Address} failed", address);
            }
        }

        public class ConnectionStatusEventArgs : EventArgs
        {
            public ConnectionStatusEventArgs(Guid connectionId, byte address, bool isConnected)
            {
                ConnectionId = connectionId;
                Address = address;
                IsConnected = isConnected;
            }

            public Guid ConnectionId { get; }
            public byte Address { get; }
            public bool IsConnected { get; }
        }

        public class ManufacturerSpecificReplyEventArgs : EventArgs
        {
            public ManufacturerSpecificReplyEventArgs(Guid connectionId, byte address, Model.ReplyData.ManufacturerSpecific manufacturerSpecific)
            {
                ConnectionId = connectionId;
                Address = address;
                ManufacturerSpecific = manufacturerSpecific;
            }

            public Guid ConnectionId { get; }
            public byte Address { get; }
            public Model.ReplyData.ManufacturerSpecific ManufacturerSpecific { get; }
        }

        public class RawCardDataReplyEventArgs : EventArgs
        {
            public RawCardDataReplyEventArgs(Guid connectionId, byte address, RawCardData rawCardData)
            {
                ConnectionId = connectionId;
                Address = address;
                RawCardData = rawCardData;
            }

            public Guid ConnectionId { get; }
            public byte Address { get; }
            public RawCardData RawCardData { get; }
        }

        private sealed class Device
        {
            public Device(byte address, bool secure, byte[] key)
            {
                Address = address;
                Secure = secure;
                Key = key;
            }

            public byte Address { get; }
            public bool Secure { get; }
            public byte[] Key { get; }
            public volatile bool Online;
            public DateTime NextHandshake;
        }

        private sealed class Command
        {
            public Command(byte address, byte code, byte[] data)
            {
                Address = address;
                Code = code;
                Data = data;
            }

            public byte Address { get; }
            public byte Code { get; }
            public byte[] Data { get; }
            public TaskCompletionSource<Packet> Reply { get; } = new TaskCompletionSource<Packet>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// One connection: one command outstanding at a time, queued commands first, else a poll (or
        /// the key handshake) of each device.
        /// </summary>
        private sealed class Bus
        {
            private readonly ControlPanel _panel;
            private readonly IOsdpConnection _connection;
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();
            private readonly ConcurrentDictionary<byte, Device> _devices = new ConcurrentDictionary<byte, Device>();
            private readonly ConcurrentQueue<Command> _commands = new ConcurrentQueue<Command>();
            private readonly SemaphoreSlim _wakeUp = new SemaphoreSlim(0);
            private byte _sequence;

            public Bus(ControlPanel panel, IOsdpConnection connection)
            {
                _panel = panel;
                _connection = connection;
            }

            public Guid Id { get; } = Guid.NewGuid();

            public void Start()
            {
                Task.Run(RunAsync);
            }

            public void Stop()
            {
                _stop.Cancel();
            }

            public void AddDevice(Device device)
            {
                _devices.TryGetValue(device.Address, out var replaced);
                _devices[device.Address] = device;
                if (replaced?.Online == true)
                {
                    _panel.RaiseConnectionStatus(Id, device.Address, false);
                }
            }

            public void RemoveDevice(byte address)
            {
                if (_devices.TryRemove(address, out var device) && device.Online)
                {
                    _panel.RaiseConnectionStatus(Id, address, false);
                }
            }

            public bool IsOnline(byte address)
            {
                return _devices.TryGetValue(address, out var device) && device.Online;
            }

            public Task<Packet> SendAsync(byte address, byte code, byte[] data)
            {
                if (_stop.IsCancellationRequested)
                {
                    return Task.FromCanceled<Packet>(_stop.Token);
                }
                var command = new Command(address, code, data);
                _commands.Enqueue(command);
                _wakeUp.Release();
                return command.Reply.Task;
            }

            private async Task RunAsync()
            {
                var token = _stop.Token;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await using var stream = await _connection.OpenAsync(token);
                        while (true)
                        {
                            await StepAsync(stream, token);
                        }
                    }
                    catch (Exception exception)
                    {
                        if (!token.IsCancellationRequested)
                        {
                            _panel._logger?.LogWarning("OSDP connection {ConnectionId} failed, reconnecting: {Reason}", Id, exception.Message);
                        }
                    }
                    foreach (var device in _devices.Values)
                    {
                        SetOnline(device, false);
                    }
                    await Task.WhenAny(Task.Delay(1000, token));
                }
                while (_commands.TryDequeue(out var command))
                {
                    command.Reply.TrySetCanceled();
                }
            }

            private async Task StepAsync(Stream stream, CancellationToken token)
            {
                if (_commands.TryDequeue(out var command))
                {
                    try
                    {
                        command.Reply.TrySetResult(await ExchangeAsync(stream, command.Address, command.Code, command.Data, token));
                    }
                    catch (TimeoutException exception)
                    {
                        if (_devices.TryGetValue(command.Address, out var device))
                        {
                            SetOnline(device, false);
                        }
                        command.Reply.TrySetException(exception);
                    }
                    catch (Exception exception)
                    {
                        command.Reply.TrySetException(exception);
                        throw;
                    }
                    return;
                }
                foreach (var device in _devices.Values)
                {
                    await PollAsync(stream, device, token);
                }
                await _wakeUp.WaitAsync(150, token);
            }

            private async Task PollAsync(Stream stream, Device device, CancellationToken token)
            {
                try
                {
                    if (!device.Secure || device.Online)
                    {
                        await ExchangeAsync(stream, device.Address, Poll, Array.Empty<byte>(), token);
                        SetOnline(device, true);
                        return;
                    }
                    if (DateTime.UtcNow < device.NextHandshake)
                    {
                        return;
                    }
                    device.NextHandshake = DateTime.UtcNow.AddSeconds(1);
                    var challenge = RandomNumberGenerator.GetBytes(8);
                    var reply = await ExchangeAsync(stream, device.Address, ChallengeCommand, challenge, token);
                    if (reply.Code == ChallengeCommand && reply.Data.SequenceEqual(Packet.Cryptogram(device.Key, challenge)))
                    {
                        SetOnline(device, true);
                        return;
                    }
                    _panel._logger?.LogDebug("Device {Address} refused the secure channel handshake", device.Address);
                }
                catch (TimeoutException)
                {
                    SetOnline(device, false);
                }
            }

            /// <summary>
            /// Sends one packet and reads until the reply with its address and sequence, raising
            /// the reply's events before it returns.
            /// </summary>
            private async Task<Packet> ExchangeAsync(Stream stream, byte address, byte code, byte[] data, CancellationToken token)
            {
                _sequence = (byte)(_sequence % 3 + 1);
                var sequence = _sequence;
                await new Packet(address, sequence, code, data).WriteAsync(stream, token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(_connection.Timeout);
                try
                {
                    while (true)
                    {
                        var reply = await Packet.ReadAsync(stream, timeout.Token) ?? throw new EndOfStreamException("The OSDP connection was closed");
                        if (reply.Address == (address | 0x80) && reply.Sequence == sequence)
                        {
                            _panel.Dispatch(Id, address, reply);
                            return reply;
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Device {address} did not answer within {_connection.Timeout}");
                }
            }

            private void SetOnline(Device device, bool online)
            {
                if (device.Online == online)
                {
                    return;
                }
                device.Online = online;
                if (_devices.TryGetValue(device.Address, out var current) && current == device)
                {
                    _panel.RaiseConnectionStatus(Id, device.Address, online);
                }
            }
        }
    }
}
