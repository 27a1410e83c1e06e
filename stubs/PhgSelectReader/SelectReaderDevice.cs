// Stand-in for the PHG SelectReader device (an OSDP reader with a Mifare DESFire card slot): not
// the device's firmware, only the answers that the library's commands need. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using OSDP.Net;
using OSDP.Net.Model.CommandData;

namespace PhgSelectReader
{
    /// <summary>
    /// One OSDP reader on a loopback port; it prints a line for each command it acts on.
    /// </summary>
    public class SelectReaderDevice : IDisposable
    {
        public const string DefaultCardKey = "000102030405060708090A0B0C0D0E0F";
        public const string DefaultApplicationId = "0000F5";

        private const byte Ack = 0x40;
        private const byte Nak = 0x41;
        private static readonly byte[] PhgVendorCode = { 0x00, 0x10, 0x17 };
        private static readonly int[] FileSizes = { 32, 288 };

        private readonly TcpListener _listener;
        private readonly byte _address;
        private readonly byte[] _cardKey;
        private readonly byte[] _applicationId;
        private readonly TextWriter? _output;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<string> _log = new List<string>();
        private byte[]? _card;
        private bool _cardUnread;
        private bool _challengeAnswered;
        private int _pollCount;

        public SelectReaderDevice(int port, byte address, byte[] cardKey, byte[] applicationId, TextWriter? output = null)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _address = address;
            _cardKey = cardKey;
            _applicationId = applicationId;
            _output = output;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts as the default key SCBK-D; KEYSET replaces it for the next handshake.
        /// </summary>
        public byte[] SecureChannelKey { get; private set; } = Packet.DefaultKey;

        /// <summary>
        /// File 0 (info file) and file 1 (data file) of the last presented card.
        /// </summary>
        public byte[][] Files { get; private set; } = FileSizes.Select(x => new byte[x]).ToArray();

        public int PollCount => _pollCount;

        public bool ClientConnected { get; private set; }

        public IReadOnlyList<string> Log
        {
            get
            {
                lock (_log)
                {
                    return _log.ToList();
                }
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        /// <summary>
        /// Presents a new card with empty files; the next POLL answers RAW with its UID bits.
        /// </summary>
        public void PresentCard(byte[] uid)
        {
            Files = FileSizes.Select(x => new byte[x]).ToArray();
            _card = uid;
            _cardUnread = true;
            Print($"card {Convert.ToHexString(uid)} presented");
        }

        public void RemoveCard()
        {
            _card = null;
            _cardUnread = false;
            Print("card removed");
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }

        private void Print(string line)
        {
            lock (_log)
            {
                _log.Add(line);
            }
            _output?.WriteLine(line);
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    ClientConnected = true;
                    Print("ACU connected");
                    try
                    {
                        await ServeAsync(client.GetStream());
                    }
                    catch (Exception exception) when (exception is IOException || exception is OperationCanceledException)
                    {
                    }
                    ClientConnected = false;
                    Print("ACU disconnected");
                }
            }
        }

        private async Task ServeAsync(Stream stream)
        {
            while (await Packet.ReadAsync(stream, _stop.Token) is { } command)
            {
                if (command.Address != _address && command.Address != 0x7F)
                {
                    continue;
                }
                var (code, data) = Answer(command);
                await new Packet((byte)(_address | 0x80), command.Sequence, code, data).WriteAsync(stream, _stop.Token);
            }
        }

        private (byte Code, byte[] Data) Answer(Packet command)
        {
            var data = command.Data;
            if (_challengeAnswered)
            {
                // The ACU polls only after it accepted the cryptogram and challenges again when it did not.
                _challengeAnswered = false;
                var key = SecureChannelKey.SequenceEqual(Packet.DefaultKey) ? "the default key SCBK-D" : "the key set by KEYSET";
                Print(command.Code == 0x76 ? $"handshake refused (reader key: {key})" : $"handshake accepted (reader key: {key})");
            }
            switch (command.Code)
            {
                case 0x60:
                    Interlocked.Increment(ref _pollCount);
                    if (_cardUnread && _card is { } card)
                    {
                        _cardUnread = false;
                        var bits = card.Length * 8;
                        return (0x50, new byte[] { 0x00, 0x00, (byte)(bits & 0xFF), (byte)(bits >> 8) }.Concat(card).ToArray());
                    }
                    return (Ack, Array.Empty<byte>());
                case 0x61:
                    Print("ID report: firmware 2.4.17");
                    return (0x45, PhgVendorCode.Concat(new byte[] { 0x01, 0x01, 0x12, 0x34, 0x56, 0x78, 2, 4, 17 }).ToArray());
                case 0x69:
                    for (var offset = 0; offset + 14 <= data.Length; offset += 14)
                    {
                        var r = data[offset..(offset + 14)];
                        Print($"LED {r[1]}: temporary {(TemporaryReaderControlCode)r[2]} {(LedColor)r[5]}/{(LedColor)r[6]} on {r[3]} off {r[4]} timer {r[7] | (r[8] << 8)}, " +
                            $"permanent {(PermanentReaderControlCode)r[9]} {(LedColor)r[12]}/{(LedColor)r[13]}");
                    }
                    return (Ack, Array.Empty<byte>());
                case 0x6A when data.Length == 5:
                    Print($"buzzer: tone {(ToneCode)data[1]} on {data[2]} off {data[3]} count {data[4]}");
                    return (Ack, Array.Empty<byte>());
                case 0x75 when data.Length == 18 && data[0] == 0x01 && data[1] == 16:
                    SecureChannelKey = data[2..];
                    Print("KEYSET: new secure channel key taken for the next handshake");
                    return (Ack, Array.Empty<byte>());
                case 0x76 when data.Length == 8:
                    _challengeAnswered = true;
                    return (0x76, Packet.Cryptogram(SecureChannelKey, data));
                case 0x80 when data.Length >= 5 && data[..3].SequenceEqual(PhgVendorCode) && data[3] == 0x01 && data[4] == 0x57:
                    return (0x90, PhgVendorCode.Concat(new byte[] { 0x01, 0x57, Write(data[3..]) }).ToArray());
                default:
                    Print($"command 0x{command.Code:X2} refused (NAK)");
                    return (Nak, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// PHG card write: namespace, command, card id, two control bytes, application id (3), file,
        /// key number, key (16), start address and length (big-endian), data. Returns the status.
        /// </summary>
        private byte Write(byte[] telegram)
        {
            byte status;
            var file = telegram.Length >= 30 ? telegram[8] : -1;
            var start = telegram.Length >= 30 ? (telegram[26] << 8) | telegram[27] : 0;
            var length = telegram.Length >= 30 ? (telegram[28] << 8) | telegram[29] : 0;
            if (_card == null)
            {
                status = 0x02;
            }
            else if (telegram.Length >= 30 && (!telegram[5..8].SequenceEqual(_applicationId) || !telegram[10..26].SequenceEqual(_cardKey)))
            {
                status = 0x01;
            }
            else if (file < 0 || file > 1 || telegram.Length - 30 != length || start + length > FileSizes[file])
            {
                status = 0x03;
            }
            else
            {
                Array.Copy(telegram, 30, Files[file], start, length);
                status = 0x00;
            }
            Print($"card write: file {file}, {length} bytes at {start}, status 0x{status:X2}");
            if (status == 0x00 && (telegram[4] & 0x10) == 0)
            {
                Print($"file {file}: {Convert.ToHexString(Files[file])}");
            }
            return status;
        }
    }
}
