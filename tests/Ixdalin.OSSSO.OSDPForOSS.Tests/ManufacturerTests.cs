using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Ixdalin.OSSSO.OSDPForOSS.OSDP.Commands;
using static OSDP.Net.ControlPanel;
using Reply = OSDP.Net.Model.ReplyData.ManufacturerSpecific;

namespace Ixdalin.OSSSO.OSDPForOSS.Tests
{
    /// <summary>
    /// The PHG card write telegram, its reply check and the bus reader's handling of vendor replies.
    /// </summary>
    public class ManufacturerTests
    {
        private static readonly ReaderConnectionContext Context =
            new ReaderConnectionContext(new IPEndPoint(IPAddress.Loopback, 4001), 9600, 1, false, new byte[16]);

        private static MifareDF1WriteDataCommand Command(MifareFileTypeAction action, bool close) => new MifareDF1WriteDataCommand
        {
            ApplicationId = new byte[] { 0xA1, 0xA2, 0xA3 },
            ReadWriteKey = new byte[] { 0x01, 0x02 },
            FileNumber = 1,
            StartAddress = 0x0102,
            WriteData = new List<byte> { 9, 8, 7 },
            Action = action,
            CloseAfterReading = close
        };

        [Fact]
        public void WriteTelegramCarriesControlBytesAddressesAndData()
        {
            var backup = Command(MifareFileTypeAction.WriteBackupDataFile, false);

            Assert.Equal(new byte[] { 0x00, 0x10, 0x17 }, backup.ManufacturerData.VendorCode);
            Assert.Equal(new byte[] { 0x01, 0x57, 0x12, 0x28, 0x15, 0xA1, 0xA2, 0xA3, 0x01, 0x01, 0x01, 0x02 }
                .Concat(new byte[14]).Concat(new byte[] { 0x01, 0x02, 0x00, 0x03, 9, 8, 7 }), backup.ManufacturerData.Data);
            backup.WriteData = new List<byte> { 6, 5, 4, 3 };
            Assert.Equal(new byte[] { 0x00, 0x04, 6, 5, 4, 3 }, backup.ManufacturerData.Data[28..]);
            backup.DataLength = 2;
            Assert.Equal(new byte[] { 0x00, 0x02, 6, 5 }, backup.ManufacturerData.Data[28..]);
            Assert.Equal(0x00, Command(MifareFileTypeAction.WriteDataFile, true).ManufacturerData.Data[4]);
            Assert.Throws<ArgumentException>(() => Command(MifareFileTypeAction.ReadDataFile, true).ManufacturerData);
        }

        [Fact]
        public void ReplyStatusOtherThanZeroIsAnError()
        {
            var command = Command(MifareFileTypeAction.WriteDataFile, true);
            string Check(params byte[] reply) => command.CheckData(reply, out var exception) ? null : exception.Message;

            Assert.Null(Check(0x01, 0x57, 0x00));
            Assert.Equal("Mifare data writing: Invalid reply length", Check(0x01, 0x57));
            Assert.Equal("Mifare data writing: Invalid namespace (2) in reply", Check(0x02, 0x57, 0x00));
            Assert.Equal("Mifare data writing: Invalid command type (88) in reply", Check(0x01, 0x58, 0x00));
            Assert.Equal("Mifare data writing: Write error", Check(0x01, 0x57, 0x01));
            Assert.Equal("Mifare data writing: No card presented", Check(0x01, 0x57, 0x02));
            Assert.Equal("Mifare data writing: Parameter error", Check(0x01, 0x57, 0x03));
            Assert.Equal("Mifare data writing: Invalid status (9) in reply", Check(0x01, 0x57, 0x09));
        }

        [Fact]
        public async Task BusReaderChecksVendorLengthAndWaitingHandler()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<OsdpModule>();
            await using var container = builder.Build();
            await using var scope = container.BeginLifetimeScope(OsdpReaderFactory.LifetimeScopeName, x => x.RegisterInstance(Context));
            var reader = scope.Resolve<IBusReader>();
            ManufacturerSpecificReplyEventArgs Reply(byte[] vendor, params byte[] data) => new ManufacturerSpecificReplyEventArgs(Guid.Empty, 1, new Reply(vendor, data));
            var phg = new byte[] { 0x00, 0x10, 0x17 };
            var waiting = new MultiSequenceDataHandling { TelegramHandler = Command(MifareFileTypeAction.WriteDataFile, true), Data = new List<byte> { 0x01, 0x57, 0x00 } };
            var reply = Reply(phg, 0x01, 0x57, 0x00);

            Assert.Same(reply, await reader.HandleManufacturerSpecificEventAsync(reply, waiting));
            Assert.Equal(1, waiting.TelegramHandler.ReaderAddress);
            Assert.Null(await reader.HandleManufacturerSpecificEventAsync(null));
            Assert.Contains("invalid vendor", (await Assert.ThrowsAsync<ArgumentException>(() => reader.HandleManufacturerSpecificEventAsync(Reply(new byte[] { 1, 2, 3 }, 0x01, 0x57), waiting))).Message);
            Assert.Contains("Invalid length", (await Assert.ThrowsAsync<ArgumentException>(() => reader.HandleManufacturerSpecificEventAsync(Reply(phg, 0x01), waiting))).Message);
            Assert.Contains("Unhandled data", (await Assert.ThrowsAsync<ArgumentException>(() => reader.HandleManufacturerSpecificEventAsync(reply))).Message);
            waiting.Data = new List<byte> { 0x01, 0x57, 0x01 };
            Assert.Equal("Mifare data writing: Write error", (await Assert.ThrowsAsync<Exceptions.ManufacturerArgumentException>(() => reader.HandleManufacturerSpecificEventAsync(reply, waiting))).Message);
        }
    }
}
