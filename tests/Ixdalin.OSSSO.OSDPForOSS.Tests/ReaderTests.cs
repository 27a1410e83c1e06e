/*
 * Drives a reader library end to end: ReaderHarness runs the library against a simulated OSDP
 * device, and each test waits on the device's text log before checking connection, card writing,
 * feedback and shutdown. Tests start a reader, wait for the "ID report" line that marks it online,
 * then present a card or call feedback methods and compare log entries. Log positions taken before
 * a restart are passed to WaitFor, so checks see only the newer session's lines.
 * FailingConnectionBus replaces the OSDP connection in a lifetime scope, so chunked writes can
 * fail at a chosen send without any device.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using OSDP.Net.Model.CommandData;
using OSDP.Net.Model.ReplyData;
using PhgSelectReader;
using Reply = OSDP.Net.Model.ReplyData.ManufacturerSpecific;
using static OSDP.Net.ControlPanel;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// The reader jobs end to end: the library's own code over the OSDP link to the reader stand-in.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// The LED log line the device records once a reader is online, so the first, second and
        /// fourth tests use it as the connected sign.
        /// </summary>
        private const string ConnectedBlinks = "LED 0: temporary SetTemporaryAndStartTimer Green/Black on 5 off 5 timer 80, permanent Nop Black/Black";
        private const string DesfireCodeData = "0004A1B2C3D4E5F6";

        /// <summary>
        /// Byte patterns are fixed so the written files can be compared exactly; the byte cast
        /// wraps, so OssData entry 40 is 280 - 256 = 24.
        /// </summary>
        private static readonly OssCardSpecification Desfire = new OssCardSpecification
        {
            CardType = CardType.MifareDesfireEv1,
            OssInfo = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray(),
            OssData = Enumerable.Range(0, 288).Select(x => (byte)(x * 7)).ToArray()
        };

        [Fact]
        public async Task UnprovisionedReaderGetsTheContextKeyAndShowsConnected()
        {
            await using var harness = new ReaderHarness();
            await using var reader = harness.Start();

            // The "ID report" line comes after the handshake and key exchange, so the whole
            // start-up sequence is in the returned log.
            var log = harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));

            // After KEYSET the device must hold the harness key, which the next handshake then
            // uses.
            Assert.Equal(ReaderHarness.SecureChannelKey, harness.Device.SecureChannelKey);
            Assert.Equal(harness.Context().EndPoint, Assert.Single(harness.KeySetNotifications).EndPoint);
            // ACU lines are filtered out: the first four device lines must show the default-key
            // handshake, the key change, a second handshake with the new key and the connected
            // LEDs.
            Assert.Equal(new[] { "handshake accepted (reader key: the default key SCBK-D)", "KEYSET: new secure channel key taken for the next handshake",
                "handshake accepted (reader key: the key set by KEYSET)", ConnectedBlinks }, log.Where(x => !x.StartsWith("ACU")).Take(4));
        }

        [Fact]
        public async Task ProvisionedReaderConnectsWithItsKeyAndAWrongKeyNeverComesOnline()
        {
            await using var harness = new ReaderHarness();
            await using (harness.Start())
            {
                harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));
            }
            // The log count taken before the second start is passed to WaitFor, so first-session
            // lines such as KEYSET don't satisfy the later checks.
            var from = harness.Device.Log.Count;

            await using (harness.Start(isSecureChannelKeySet: true))
            {
                var log = harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"), from);
                Assert.DoesNotContain(log, x => x.StartsWith("KEYSET"));
                Assert.Contains(ConnectedBlinks, log);
            }
            from = harness.Device.Log.Count;

            await using (harness.Start(isSecureChannelKeySet: true, key: new byte[16]))
            {
                // Waiting for two refusals shows the reader retries and is refused again, rather
                // than giving up after one attempt.
                var log = harness.WaitFor(x => x.Count(y => y.StartsWith("handshake refused")) >= 2, from);
                // A refused key must leave no accepted handshake, no LED command and no ID report.
                Assert.DoesNotContain(log, x => x.StartsWith("handshake accepted") || x.StartsWith("LED") || x.StartsWith("ID"));
            }
        }

        [Fact]
        public async Task EvaluatedDesfireCardIsWrittenInChunksThenShowsCompleted()
        {
            await using var harness = new ReaderHarness();
            harness.Cards[DesfireCodeData] = Desfire;
            await using var reader = harness.Start();
            // Configuration is set before the card is shown; the theory below shows that a card
            // presented without it is denied.
            reader.UpdateReaderConfiguration(new ReaderConfiguration(SelectReaderDevice.DefaultCardKey, SelectReaderDevice.DefaultApplicationId));
            harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));

            harness.Device.PresentCard(Convert.FromHexString("04A1B2C3D4E5F6"));
            var log = harness.WaitFor(x => x.SkipWhile(y => !y.StartsWith("file 1:")).Any(y => y.StartsWith("buzzer")));

            Assert.Equal(Desfire.OssInfo, harness.Device.Files[0]);
            Assert.Equal(Desfire.OssData, harness.Device.Files[1]);
            // The 288 OssData bytes go out as 192 at offset 0 then 96 at offset 192 (192 + 96 =
            // 288), after the 32 OssInfo bytes in file 0.
            Assert.Equal(new[] { "card write: file 0, 32 bytes at 0, status 0x00", "card write: file 1, 192 bytes at 0, status 0x00", "card write: file 1, 96 bytes at 192, status 0x00" },
                log.Where(x => x.StartsWith("card write")));
            // The completion blink is looked for only after the file 1 log line, so it can't match
            // an earlier LED command.
            Assert.Contains("LED 0: temporary SetTemporaryAndStartTimer Green/Black on 1 off 1 timer 10, permanent Nop Black/Black", log.SkipWhile(x => !x.StartsWith("file 1:")));
        }

        [Theory]
        [InlineData("11223344", true)]
        [InlineData("55667788", true)]
        [InlineData("04A1B2C3D4E5F6", false)]
        public async Task CardWithoutSpecificationOrNotDesfireOrBeforeConfigurationIsDenied(string uid, bool configure)
        {
            await using var harness = new ReaderHarness();
            // The first case has no specification, the second has one of type Legic, and the third
            // is the Desfire card presented without a reader configuration.
            harness.Cards["0000000055667788"] = new OssCardSpecification { CardType = CardType.Legic, OssInfo = Desfire.OssInfo, OssData = Desfire.OssData };
            harness.Cards[DesfireCodeData] = Desfire;
            await using var reader = harness.Start();
            if (configure)
            {
                reader.UpdateReaderConfiguration(new ReaderConfiguration(SelectReaderDevice.DefaultCardKey, SelectReaderDevice.DefaultApplicationId));
            }
            harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));

            harness.Device.PresentCard(Convert.FromHexString(uid));
            var log = harness.WaitFor(x => x.Count(y => y.StartsWith("buzzer")) == 2);

            // Denial gives two red LED commands along with the two buzzer entries waited for
            // above.
            Assert.Equal(2, log.Count(x => x.StartsWith("LED 2: temporary SetTemporaryAndStartTimer Red/Red on 5 off 0 timer 5")));
            // The pause gives any late write time to reach the device log, so the absence check
            // means something.
            Thread.Sleep(300);
            Assert.DoesNotContain(harness.Device.Log, x => x.StartsWith("card write"));
        }

        [Fact]
        public async Task WriteRefusedByTheCardShowsWritingFailed()
        {
            // The device's card gets this key while the reader is configured with
            // SelectReaderDevice.DefaultCardKey, and the card answers the first write with status
            // 0x01.
            await using var harness = new ReaderHarness(cardKey: "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
            harness.Cards[DesfireCodeData] = Desfire;
            await using var reader = harness.Start();
            reader.UpdateReaderConfiguration(new ReaderConfiguration(SelectReaderDevice.DefaultCardKey, SelectReaderDevice.DefaultApplicationId));
            harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));

            harness.Device.PresentCard(Convert.FromHexString("04A1B2C3D4E5F6"));
            var log = harness.WaitFor(x => x.SkipWhile(y => !y.StartsWith("card write")).Count(y => y.StartsWith("buzzer")) == 2);

            // After the refused first write no further write is sent.
            Assert.Equal("card write: file 0, 32 bytes at 0, status 0x01", Assert.Single(log, x => x.StartsWith("card write")));
            Assert.Contains("LED 2: temporary SetTemporaryAndStartTimer Red/Black on 1 off 1 timer 10, permanent Nop Black/Black", log);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public async Task FailedSendOfTheNextChunkShowsWritingFailed(int failingSend)
        {
            await using var harness = new ReaderHarness();
            harness.Cards[DesfireCodeData] = Desfire;
            var bus = new FailingConnectionBus(failingSend);
            // The reader is resolved in the factory's named scope with the test bus registered, so
            // it uses FailingConnectionBus in place of an OSDP connection.
            await using var scope = harness.Container.BeginLifetimeScope(OsdpReaderFactory.LifetimeScopeName, x =>
            {
                x.RegisterInstance(harness.Context());
                x.RegisterInstance(bus).As<IConnectionBus>();
            });
            scope.Resolve<IOsdpReader>().UpdateReaderConfiguration(new ReaderConfiguration(SelectReaderDevice.DefaultCardKey, SelectReaderDevice.DefaultApplicationId));

            // Card data is pushed straight into the bus subject, as if the reader had reported a
            // card, so no connection is needed.
            bus.Cards.OnNext(new EventPattern<CardDataReceivedEventArgs>(bus, new CardDataReceivedEventArgs(Guid.Empty, 1, DesfireCodeData)));

            // Two buzzer calls mark the writing-failed feedback.
            Assert.True(SpinWait.SpinUntil(() => bus.Buzzers == 2, 10000), "no writing failed feedback");
            // Sends equal to failingSend means nothing was sent after the failed send.
            Assert.Equal(failingSend, bus.Sends);
        }

        [Fact]
        public async Task DisposeStopsPollingAndClosesTheConnection()
        {
            await using var harness = new ReaderHarness();
            var starting = harness.Start();
            // The first reader is disposed right after KEYSET, before it is fully online.
            harness.WaitFor(x => x.Any(y => y.StartsWith("KEYSET")));
            await starting.DisposeAsync();
            // Exactly one key-set notification shows the partial start still recorded the key
            // once.
            Assert.Single(harness.KeySetNotifications);
            harness.WaitFor(x => x.Contains("ACU disconnected"));

            var from = harness.Device.Log.Count;
            var reader = harness.Start(isSecureChannelKeySet: true);
            harness.WaitFor(x => x.Contains(ConnectedBlinks), from);

            await reader.DisposeAsync();
            harness.WaitFor(x => x.Contains("ACU disconnected"), from);
            // The poll count is compared after a pause; an unchanged count shows polling stopped
            // with the dispose.
            var polls = harness.Device.PollCount;
            Thread.Sleep(500);

            Assert.Equal(polls, harness.Device.PollCount);
            Assert.False(harness.Device.ClientConnected);
            // Creating and disposing a reader that was never started must also complete.
            await harness.Container.Resolve<IOsdpReaderFactory>().Create(harness.Context()).DisposeAsync();

            from = harness.Device.Log.Count;
            harness.Start(isSecureChannelKeySet: true);
            harness.WaitFor(x => x.Contains("ACU connected"), from);
            // Disposing the container must close a reader still running in it.
            await harness.Container.DisposeAsync();
            harness.WaitFor(x => x.Contains("ACU disconnected"), from);
        }

        [Fact]
        public async Task BusReaderFeedbackReachesTheDevice()
        {
            await using var harness = new ReaderHarness();
            await using var scope = harness.Container.BeginLifetimeScope(OsdpReaderFactory.LifetimeScopeName, x => x.RegisterInstance(harness.Context()));
            scope.Resolve<IOsdpReader>().StartConnection();
            harness.WaitFor(x => x.Contains("ID report: firmware 2.4.17"));
            var from = harness.Device.Log.Count;
            var busReader = scope.Resolve<IBusReader>();

            // Granted shows a green blink with one short tone after both LEDs are reset, as the
            // four entries below check.
            await busReader.ShowGrantedAsync();
            await busReader.ShowInvalidAsync();

            Assert.Equal(new[]
            {
                "LED 0: temporary CancelAnyTemporaryAndDisplayPermanent Black/Black on 0 off 0 timer 0, permanent SetPermanentState Black/Black",
                "LED 2: temporary CancelAnyTemporaryAndDisplayPermanent Black/Black on 0 off 0 timer 0, permanent SetPermanentState Black/Black",
                "LED 0: temporary SetTemporaryAndStartTimer Green/Green on 5 off 0 timer 5, permanent Nop Black/Black",
                "buzzer: tone Default on 2 off 2 count 1",
            }, harness.Device.Log.Skip(from).Take(4));
            // The six entries from the granted call are skipped; the invalid call must give three
            // buzzer entries.
            Assert.Equal(3, harness.Device.Log.Skip(from + 6).Count(x => x.StartsWith("buzzer")));
        }
    }

    /// <summary>
    /// A bus whose card writes succeed until the given send, which fails as a dropped connection does.
    /// </summary>
    public class FailingConnectionBus : IConnectionBus
    {
        /// <summary>
        /// 1-based number of the send that throws; earlier sends succeed.
        /// </summary>
        private readonly int _failingSend;
        /// <summary>
        /// Every successful send also pushes its reply here before returning, so the reader may get
        /// it from either path.
        /// </summary>
        private readonly Subject<EventPattern<ManufacturerSpecificReplyEventArgs>> _replies = new Subject<EventPattern<ManufacturerSpecificReplyEventArgs>>();
        /// <summary>
        /// Updated with Interlocked because buzzer calls can come from other threads than the
        /// test's SpinWait.
        /// </summary>
        private int _buzzers;

        public FailingConnectionBus(int failingSend)
        {
            _failingSend = failingSend;
        }

        public Subject<EventPattern<CardDataReceivedEventArgs>> Cards { get; } = new Subject<EventPattern<CardDataReceivedEventArgs>>();
        public int Sends { get; private set; }
        public int Buzzers => _buzzers;
        /// <summary>
        /// Never emits, so the reader sees no connection changes and ConnectionStarted and IsOnline
        /// stay false.
        /// </summary>
        public IObservable<EventPattern<ConnectionStatusEventArgs>> ConnectionStatusChanged => Observable.Never<EventPattern<ConnectionStatusEventArgs>>();
        public IObservable<EventPattern<ManufacturerSpecificReplyEventArgs>> ManufacturerSpecificReplyReceived => _replies;
        public IObservable<EventPattern<CardDataReceivedEventArgs>> CardDataReceived => Cards;
        public bool ConnectionStarted => false;

        public async Task<ReturnReplyData<Reply>> SendManufacturerSpecificCommandAsync(byte deviceAddress, global::OSDP.Net.Model.CommandData.ManufacturerSpecific manufacturerData)
        {
            // Yielding makes each send complete asynchronously, as a real bus call would, before
            // the count changes.
            await Task.Yield();
            // The counter rises before the check, so with failingSend 2 the first send succeeds
            // and the second throws; Sends then stays 2 unless the reader sends again.
            if (++Sends == _failingSend)
            {
                throw new IOException("Connection dropped");
            }
            // Every successful send gets the same fixed reply payload with the command's vendor
            // code.
            var reply = new Reply(manufacturerData.VendorCode, new byte[] { 0x01, 0x57, 0x00 });
            _replies.OnNext(new EventPattern<ManufacturerSpecificReplyEventArgs>(this, new ManufacturerSpecificReplyEventArgs(Guid.Empty, deviceAddress, reply)));
            return new ReturnReplyData<Reply>(reply);
        }

        public Task ReaderLedControlAsync(byte deviceAddress, ReaderLedControl readerLedControl) => Task.CompletedTask;

        public Task ReaderBuzzerControlAsync(byte deviceAddress, ReaderBuzzerControl buzzerControl)
        {
            // Each buzzer call is counted; LED calls are ignored.
            Interlocked.Increment(ref _buzzers);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connecting, adding devices, setting keys and reading device information throw, so a test
        /// using this bus fails if the reader tries any of them.
        /// </summary>
        public void Connect(IPEndPoint endPoint, int baudRate) => throw new NotSupportedException();
        public void StopConnection() { }
        public void AddDevice(byte deviceAddress, byte[] secureChannelKey = null) => throw new NotSupportedException();
        public void RemoveDevice(byte deviceAddress) { }
        public Task<bool> SetEncryptionKeyAsync(byte deviceAddress, byte[] secureChannelKey) => throw new NotSupportedException();
        public bool IsOnline(byte deviceAddress) => false;
        public Task<DeviceInformation> GetDeviceInformationAsync(byte deviceAddress) => throw new NotSupportedException();
    }
}
