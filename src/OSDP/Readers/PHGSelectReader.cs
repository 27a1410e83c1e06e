using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Microsoft.Extensions.Logging;
using static OSDP.Net.ControlPanel;
using OSDP.Net.Model.CommandData;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP.Readers
{
    /// <summary>
    /// support of different functions if PHG SelectReader is used
    /// </summary>
    public class PHGSelectReader : IBusReader
    {
        private readonly IReaderControl _reader;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reader"></param>
        public PHGSelectReader(IReaderControl reader)
        {
            _reader = reader ?? throw new ArgumentNullException("reader");
        }

        /// <summary>
        /// max bytes that can be read from a mifare card with using this kind of reader
        /// </summary>
        public short MifareMaxBytesPerRead => 192;

        /// <summary>
        /// max bytes than can be read from a legic card with using this kind of reader
        /// </summary>
        public short LegicMaxBytesPerRead => 200;

        /// <summary>
        /// max bytes that can be written on a mifare card with using this kind of reader
        /// </summary>
        public short MifareMaxBytesPerWrite => 192;

        /// <summary>
        /// max bytes that can be written on a legic card with using this kind of reader
        /// </summary>
        public short LegicMaxBytesPerWrite => 200;

        /// <summary>
        /// timeout in seconds for single card operations (e.g. read or write card data)
        /// </summary>
        public int MaxTimeoutSecondsForOperations => 10;

        /// <summary>
        /// sends signal to SelectReader so that a "granted" symbol is displayed and plays a sound
        /// </summary>
        public async Task ShowGrantedAsync()
        {
            // LEDs 0 and 2 are switched off first so that no earlier permanent color stays visible
            // under the new signal.
            await ClearLedsAsync();
            await _reader.ShowLedAsync(LedColor.Green);
            await _reader.SendBuzzerAsync();
        }

        /// <summary>
        /// sends signal to SelectReader so that a "denied" symbol is displayed and plays a sound
        /// </summary>
        public async Task ShowDeniedAsync()
        {
            await ClearLedsAsync();

            // Two red flashes with a beep each; the 100 ms pause separates the beeps so they are
            // not heard as one.
            for (int count = 0; count < 2; ++count)
            {
                await _reader.ShowLedAsync(LedColor.Red, ledIndex: 2);
                await _reader.SendBuzzerAsync();
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// sends signal to SelectReader so that a "invalid" symbol is displayed and plays a sound
        /// </summary>
        public async Task ShowInvalidAsync()
        {
            await ClearLedsAsync();

            for (int count = 0; count < 3; ++count)
            {
                // Red on the bi-color LED and green on LED 0 together, three times, so that
                // "invalid" looks and sounds different from "denied".
                await _reader.ShowLedAsync(LedColor.Red, ledIndex: 2);
                await _reader.ShowLedAsync(LedColor.Green, ledIndex: 0);
                await _reader.SendBuzzerAsync();
                await Task.Delay(150);
            }
        }

        /// <summary>
        /// sends signal to SelectReader so that a "writing in progress" symbol is displayed
        /// </summary>
        public async Task ShowStartWritingAsync()
        {
            // Duration 1 gives short on and off phases on both LEDs; no clearing happens first, so
            // a permanent color set earlier can remain.
            await _reader.BlinkLedAsync(LedColor.Green, 0, 1);
            await _reader.BlinkLedAsync(LedColor.Red, ledIndex: 2, duration: 1);
        }

        /// <summary>
        /// sends signal to SelectReader so that a "granted" symbol is displayed and plays a sound
        /// </summary>
        public async Task ShowWritingCompletedAsync()
        {
            await ClearLedsAsync();
            // Five short green blinks, followed by the same steady green and beep that
            // ShowGrantedAsync uses.
            await _reader.BlinkLedSeveralTimesAsync(5, LedColor.Green, ledIndex: 0, duration: 1);
            await _reader.ShowLedAsync(LedColor.Green);
            await _reader.SendBuzzerAsync();
        }

        /// <summary>
        /// sends signal to SelectReader so that a "writing failed" symbol is displayed and plays a sound
        /// </summary>
        public async Task ShowWritingFailedAsync()
        {
            await ClearLedsAsync();
            // Five short red blinks, followed by the same double red flash and beep that
            // ShowDeniedAsync uses.
            await _reader.BlinkLedSeveralTimesAsync(5, LedColor.Red, ledIndex: 2, duration: 1);

            for (int count = 0; count < 2; ++count)
            {
                await _reader.ShowLedAsync(LedColor.Red, ledIndex: 2);
                await _reader.SendBuzzerAsync();
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// sends signal to SelectReader so that a "connected" symbol is displayed
        /// </summary>
        public Task ShowConnectedAsync()
        {
            return _reader.BlinkLedSeveralTimesAsync(8, LedColor.Green, duration: 5);
        }

        /// <summary>
        /// handles the data that are received (see <see cref="IManufacturerSpecificHandler"/>)
        /// </summary>
        /// <param name="args">parsed received data as key-value pairs</param>
        /// <param name="data">available manufacturer specific handler and data</param>
        /// <returns>original received data</returns>
        public Task<ManufacturerSpecificReplyEventArgs> HandleManufacturerSpecificEventAsync(ManufacturerSpecificReplyEventArgs args, MultiSequenceDataHandling data = null)
        {
            // A missing reply or payload gives a completed task with a null result instead of an
            // exception.
            if (args?.ManufacturerSpecific == null)
            {
                return Task.FromResult<ManufacturerSpecificReplyEventArgs>(null);
            }

            // Exceptions thrown inside the task do not reach the caller directly; they surface
            // when the returned task is awaited.
            return Task.Run( // offline the implementation to avoid multi thread issues
                () =>
                {
                    // Replies from any vendor other than PHG are rejected.
                    if (!args.ManufacturerSpecific.VendorCode.ToArray().SequenceEqual(Constants.PHGVendorCode))
                    {
                        throw new ArgumentException("Manufacturer data from invalid vendor received");
                    }

                    // At least two bytes are needed, namely namespace and command type; handlers
                    // check anything beyond that themselves.
                    if (args.ManufacturerSpecific.Data == null || args.ManufacturerSpecific.Data.Count() < 2)
                    {
                        throw new ArgumentException("Manufacturer data: Invalid length received");
                    }

                    var handler = data?.TelegramHandler;
                    if (handler != null)
                    {
                        // The handler records which reader replied before it parses the data.
                        handler.ReaderAddress = args.Address;

                        // Data already collected across several sequences takes precedence over
                        // the payload of this single reply.
                        if (data?.Data != null)
                        {
                            handler.HandleManufacturerData(data.Data.ToArray(), this);
                        }
                        else
                        {
                            handler.HandleManufacturerData(args.ManufacturerSpecific.Data.ToArray(), this);
                        }
                    }
                    else
                    {
                        // A reply with no handler waiting for it counts as an error instead of
                        // being silently dropped.
                        throw new ArgumentException("Manufacturer data: Unhandled data received");
                    }

                    return args;
                });
        }

        private async Task ClearLedsAsync()
        {
            await _reader.ShowLedPermanentAsync(LedColor.Black);
            await _reader.ShowLedPermanentAsync(LedColor.Black, 2);
        }
    }
}
