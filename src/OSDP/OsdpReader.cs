/*
 * Connects one OSDP reader over a connection bus and writes card data to Mifare DESFire cards that
 * are presented to it. StartConnection opens the bus and starts a background loop that adds the
 * device, with the stored secure channel key or, failing that, with default security followed by
 * setting the new key. A presented card is checked by the evaluation service and then written in
 * chunks as manufacturer-specific commands. Each reply arrives on a bus event and drives the next
 * chunk through a per-address MultiSequenceDataHandling entry, which the send path and the reply
 * handler share. DisposeAsync stops the loop, detaches from the bus and releases the lifetime
 * scope.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Joins;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.EventArguments;
using Ixdalin.OSSSO.OSDPForOSS.Exceptions;
using Ixdalin.OSSSO.OSDPForOSS.Extensions;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.Notifications;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Ixdalin.OSSSO.OSDPForOSS.OSDP.Commands;
using MediatR;
using Microsoft.Extensions.Logging;
using static OSDP.Net.ControlPanel;
using OSDP.Net.Model.ReplyData;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    /// <summary>
    /// OSDP reader implementation
    /// </summary>
    public class OsdpReader : IOsdpReader, IAsyncDisposable
    {

        private readonly IConnectionBus _connectionBus;
        private readonly IBusReader _busReader;
        /// <summary>
        /// Holds the current multi-sequence state per device address. The send path and the reply
        /// handler both read and replace it, so each entry is the only link between a command and
        /// its reply.
        /// </summary>
        private readonly ConcurrentDictionary<byte, MultiSequenceDataHandling> _manufacturerReceivedByDeviceAddress = new ConcurrentDictionary<byte, MultiSequenceDataHandling>();
        private readonly IDisposable _connectionStatusChangedSubscription;
        private readonly IDisposable _cardDataReceivedSubscription;
        private readonly IDisposable _manufacturerReplySubscription;
        /// <summary>
        /// Cancelled only by DisposeAsync; it ends the initialization loop and aborts any pending
        /// wait for a connection.
        /// </summary>
        private readonly CancellationTokenSource _connectionCts = new CancellationTokenSource();
        private readonly ReaderConnectionContext _connectionContext;
        /// <summary>
        /// Null until StartConnection runs; DisposeAsync awaits it only if it was set.
        /// </summary>
        private Task _initReaderTask;

        /// <summary>
        /// Starts from the context flag but is set to true once a new key has been written, so the
        /// retry loop then takes the secure branch.
        /// </summary>
        private bool _isSecureChannelKeySet;
        /// <summary>
        /// Both Mifare values stay null until UpdateReaderConfiguration is called, and card
        /// handling denies every card while either one is null.
        /// </summary>
        private byte[] _mifareReadWriteKey;
        private byte[] _mifareApplicationId;
        private readonly ICardEvaluationService _cardEvaluationService;
        private readonly ILifetimeScope _lifetimeScope;
        private readonly IMediator _mediator;
        private readonly ILogger _logger;

        [SuppressMessage("ReSharper", "RedundantNullCheckInConstructor")]
        [SuppressMessage("ReSharper", "TooManyDependencies")]
        public OsdpReader(ReaderConnectionContext connectionContext, IConnectionBus connectionBus, IBusReader busReader,
            ICardEvaluationService cardEvaluationService, IConnectionLoggerFactory loggerFactory, ILifetimeScope lifetimeScope, IMediator mediator)
        {
            _connectionContext = connectionContext ?? throw new ArgumentNullException(nameof(connectionContext));
            _connectionBus = connectionBus;
            _busReader = busReader ?? throw new ArgumentNullException(nameof(busReader));
            _cardEvaluationService = cardEvaluationService ?? throw new ArgumentNullException(nameof(cardEvaluationService));
            _lifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
            _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            _logger = loggerFactory?.CreateLogger(_connectionContext.EndPoint) ?? throw new ArgumentNullException(nameof(loggerFactory));
            // A null observable leaves its subscription field null, which is why DisposeAsync
            // disposes each one with a null check.
            _connectionStatusChangedSubscription = _connectionBus.ConnectionStatusChanged?.Subscribe(ConnectionBus_ConnectionStatusChanged);
            _cardDataReceivedSubscription = _connectionBus.CardDataReceived?.Subscribe(ConnectionBus_CardDataReceived);
            _manufacturerReplySubscription = _connectionBus.ManufacturerSpecificReplyReceived?.Subscribe(ConnectionBus_ManufacturerSpecificReplyReceived);
            _isSecureChannelKeySet = _connectionContext.IsSecureChannelKeySet;
        }

        /// <summary>
        /// Start the connection via the bus.
        /// </summary>
        /// <exception cref="InvalidOperationException">When the connection is already started.</exception>
        public void StartConnection()
        {
            if (_connectionBus.ConnectionStarted)
            {
                throw new InvalidOperationException("Bus already started");
            }

            _connectionBus.Connect(_connectionContext.EndPoint, _connectionContext.BaudRate);

            // StartNew with an async delegate returns a task of a task; Unwrap yields the task of
            // the whole loop, so DisposeAsync waits until the loop has really ended.
            _initReaderTask = Task.Factory.StartNew(InitializeReaderConnectionAsync, TaskCreationOptions.LongRunning).Unwrap();
        }

        /// <inheritdoc cref="IOsdpReader.UpdateReaderConfiguration"/>
        public void UpdateReaderConfiguration(ReaderConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            _logger.LogInformation("Updating reader configuration config for {EndPoint}...", _connectionContext.EndPoint);
            // The references are stored, not copied, and each later write command reads the
            // current values.
            _mifareReadWriteKey = config.Key;
            _mifareApplicationId = config.ApplicationId;
        }

        /// <inheritdoc cref="IAsyncDisposable"/>
        public async ValueTask DisposeAsync()
        {
            // Cancelling first makes the init loop and any pending IsReaderConnectedAsync wait
            // finish, so the await on the init task below does not hang.
            _connectionCts.Cancel();
            _connectionStatusChangedSubscription?.Dispose();
            _cardDataReceivedSubscription?.Dispose();
            _manufacturerReplySubscription?.Dispose();

            _connectionBus.RemoveDevice(_connectionContext.DeviceAddress);
            _connectionBus.StopConnection();

            _logger.LogInformation("Disconnected from {EndPoint}", _connectionContext.EndPoint);

            // The init task exists only when StartConnection was called.
            if (_initReaderTask != null)
            {
                await _initReaderTask;
            }

            // Disposed last because it owns the components resolved for this reader; for readers
            // built by the factory, this is the per-reader child scope.
            await _lifetimeScope.DisposeAsync();
        }

        private async Task InitializeReaderConnectionAsync()
        {
            // Each pass either connects securely and stops, or connects with default security,
            // sets the key and passes again. A failure in the default branch or an exception
            // starts another pass until cancellation.
            while (!_connectionCts.IsCancellationRequested)
            {
                try
                {
                    // First setup properties for bus
                    if (_isSecureChannelKeySet)
                    {
                        _logger.LogDebug("Trying to connect to reader bus {BusId} at {EndPoint} secured", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                        _connectionBus.AddDevice(_connectionContext.DeviceAddress, _connectionContext.SecureChannelKey);

                        // With an infinite timeout, this returns false only when the token is
                        // cancelled, so this break is how disposal ends the secure branch.
                        if (!await IsReaderConnectedAsync(Timeout.InfiniteTimeSpan, _connectionCts.Token))
                        {
                            _logger.LogWarning("Reader bus {BusId} at {EndPoint} could not be connected secure", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                            break;
                        }

                        _logger.LogInformation("Reader bus {BusId} at {EndPoint} connected with secure channel key", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                        await _busReader.ShowConnectedAsync();
                        // The device information is fetched only to log the firmware version.
                        var deviceInformation = await _connectionBus.GetDeviceInformationAsync(_connectionContext.DeviceAddress);

                        _logger.LogInformation("Connected reader {BusId} at {EndPoint} with firmware version {Major}.{Minor}.{Build}",
                            _connectionContext.DeviceAddress, _connectionContext.EndPoint, deviceInformation.FirmwareMajor, deviceInformation.FirmwareMinor, deviceInformation.FirmwareBuild);

                        break;
                    }

                    _logger.LogDebug("Trying to connect to reader bus {BusId} at {EndPoint} with default security", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                    // A null key adds the device without the stored key, so that the key can be
                    // set over the connection that follows.
                    _connectionBus.AddDevice(_connectionContext.DeviceAddress, null);

                    // On cancellation this returns false and the continue lets the while condition
                    // end the loop.
                    if (!await IsReaderConnectedAsync(Timeout.InfiniteTimeSpan, _connectionCts.Token))
                    {
                        _logger.LogWarning("Connection to reader bus {BusId} at {EndPoint} is not established", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                        continue;
                    }

                    _logger.LogDebug("Connected with default security. Setting new secure channel key for reader bus {BusId} at {EndPoint}", _connectionContext.DeviceAddress, _connectionContext.EndPoint);

                    // On success the loop does not break: the next pass re-adds the device with
                    // the new key and checks the connection again.
                    var isKeySet = await _connectionBus.SetEncryptionKeyAsync(_connectionContext.DeviceAddress, _connectionContext.SecureChannelKey);
                    if (!isKeySet)
                    {
                        _logger.LogWarning("The new secure channel key could not be set for reader bus {BusId} at {EndPoint}", _connectionContext.DeviceAddress, _connectionContext.EndPoint);
                        continue;
                    }

                    _logger.LogDebug("New secure channel key set for reader bus {BusId} at {EndPoint}", _connectionContext.DeviceAddress, _connectionContext.EndPoint);

                    _isSecureChannelKeySet = true;
                    var keySetMessage = new ReaderSecureChannelKeySet(_connectionContext.EndPoint);
                    // Publishes the key-set notification through MediatR so that handlers learn
                    // the reader now uses the stored key.
                    await _mediator.Publish(keySetMessage, _connectionCts.Token);

                }
                catch (Exception exception)
                {
                    // Any exception, including one thrown by the secure branch, is logged and the
                    // loop retries.
                    _logger.LogError(exception, "Error while initializing reader connection");
                }
            }
        }

        /// <summary>
        /// Returns true if the device is online now or reports a connected status for this address
        /// before the timeout or cancellation; otherwise false.
        /// </summary>
        private async Task<bool> IsReaderConnectedAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // First setup up task where connection is established
            var successfulConnectionTask = _connectionBus.ConnectionStatusChanged
                .Where(x => x.EventArgs.Address == _connectionContext.DeviceAddress)
                .Where(x => x.EventArgs.IsConnected)
                .Take(1)
                .ToTask(cancellationToken);

            // The subscription above is created before this check, so a connect event that arrives
            // between the check and the wait is still caught.
            if (_connectionBus.IsOnline(_connectionContext.DeviceAddress))
            {
                return true;
            }

            // Setup a delay task based on timeout
            Task delayTask = Task.Delay(timeout, cancellationToken);

            // Wait for the first task to complete
            await Task.WhenAny(successfulConnectionTask, delayTask);

            // A cancelled or timed-out wait leaves the status task incomplete or cancelled, which
            // gives false.
            return successfulConnectionTask.IsCompletedSuccessfully;
        }

        /// <summary>
        /// Sends one manufacturer-specific command and marks the address entry busy until the send
        /// returns. The optional callback receives the returned reply data.
        /// </summary>
        private async Task SendManufacturerCommandAsync(byte deviceAddress, IManufacturerCommand manufacturerCommand, Action<ReturnReplyData<ManufacturerSpecific>> continueWith = null)
        {
            // Creates an entry for an address that has none, so that the flag below and the reply
            // handler have a target.
            if (!_manufacturerReceivedByDeviceAddress.ContainsKey(deviceAddress))
            {
                _manufacturerReceivedByDeviceAddress[deviceAddress] = new MultiSequenceDataHandling();
            }

            _manufacturerReceivedByDeviceAddress[deviceAddress].CallCompleted = false;

            try
            {
                _logger.LogDebug("SendManufacturerCommand started");
                var result = await _connectionBus.SendManufacturerSpecificCommandAsync(deviceAddress, manufacturerCommand.ManufacturerData);
                _manufacturerReceivedByDeviceAddress[deviceAddress].CallCompleted = true;
                continueWith?.Invoke(result);
                _logger.LogDebug("SendManufacturerCommand done");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error while sending manufacturer command");
                // Rethrown so that the faulted-continuation in the reply handler can show the
                // write failure.
                throw;
            }
        }

        /// <summary>
        /// Runs for each presented card. It denies the card if it is unknown, is not a DESFire EV1,
        /// or if the Mifare key or application id is missing; otherwise it starts the write.
        /// </summary>
        private async Task HandleReceivedCardDataAsync(byte deviceAddress, string codeData)
        {
            await _busReader.ShowStartWritingAsync();

            var card = new MultiSequenceDataHandling();
            // Replaces any earlier entry for this address, so that state from a previous card does
            // not apply to this one.
            _manufacturerReceivedByDeviceAddress[deviceAddress] = card;

            var cardSpecification = await _cardEvaluationService.GetCardSpecificationAsync(codeData);

            if (cardSpecification == null)
            {
                // Display error to user
                await _busReader.ShowDeniedAsync();
                return;
            }

            if (cardSpecification.CardType != CardType.MifareDesfireEv1)
            {
                // Display error to user
                await _busReader.ShowDeniedAsync();
                return;
            }

            if (_mifareReadWriteKey == null || _mifareApplicationId == null)
            {
                // Display application key not set
                await _busReader.ShowDeniedAsync();
                return;
            }

            await WriteInfoAndDataToMifareCardAsync(deviceAddress, cardSpecification);
        }

        /// <summary>
        /// With OssInfo, that array goes to file 0 first and WriteMifareOssFileAsync runs as its
        /// continuation, writing OssData to file 1 as a backup data file; without OssInfo, only
        /// file 1 is written.
        /// </summary>
        private async Task WriteInfoAndDataToMifareCardAsync(byte deviceAddress, OssCardSpecification cardSpecification)
        {
            _logger.LogTrace("Starting WriteInfoAndDataToMifareCard");

            if (cardSpecification.OssInfo != null)
            {
                await WriteMifareMultiSequenceAsync(deviceAddress, 0, MifareFileTypeAction.WriteDataFile, cardSpecification.OssInfo.ToList(), cardSpecification, WriteMifareOssFileAsync);
            }
            else
            {
                await WriteMifareOssFileAsync(deviceAddress, cardSpecification);
            }
        }

        private Task WriteMifareOssFileAsync(byte deviceAddress, OssCardSpecification cardSpecification)
        {
            _logger.LogTrace("Starting WriteMifareOSSFile");

            return WriteMifareMultiSequenceAsync(deviceAddress, 1, MifareFileTypeAction.WriteBackupDataFile, cardSpecification.OssData.ToList(), cardSpecification);
        }

        /// <summary>
        /// Shown only after the last file in the chain, because WriteMifareMultiSequenceAsync
        /// clears the completion callback for any file that has a successor.
        /// </summary>
        private Task WriteMifareCompletedAsync(byte deviceAddress, OssCardSpecification cardSpecification)
        {
            return _busReader.ShowWritingCompletedAsync();
        }

        private Task WriteMifareErrorAsync(byte deviceAddress, OssCardSpecification ossCardSpecification)
        {
            return _busReader.ShowWritingFailedAsync();
        }

        /// <summary>
        /// Sets up a fresh write entry for one file and sends its first chunk. The reply handler
        /// then sends the remaining chunks through ContinueWithFunction and, when done, runs either
        /// the completion display or the next-file continuation.
        /// </summary>
        private async Task WriteMifareMultiSequenceAsync(byte deviceAddress,
            byte fileNumber,
            MifareFileTypeAction action,
            List<byte> data,
            OssCardSpecification cardSpecification,
            MultiSequenceDataHandling.ProceedWithDelegate continueWith = null)
        {
            await _busReader.ShowStartWritingAsync();

            var fullTelegram = new MultiSequenceDataHandling();
            // A new entry replaces the old one, so a reply for an earlier command on this address
            // now updates this write.
            _manufacturerReceivedByDeviceAddress[deviceAddress] = fullTelegram;

            fullTelegram.CardSpecification = cardSpecification;

            fullTelegram.ExpectedDataLength = (short)data.Count;
            fullTelegram.Data = data;
            fullTelegram.MifareAction = action;
            fullTelegram.MifareFileNumber = fileNumber;
            fullTelegram.ContinueWithFunction = WriteMifarePartAsync;
            fullTelegram.ContinueWith = continueWith;
            fullTelegram.CompletedProceedWith = WriteMifareCompletedAsync;

            // Example: with OssInfo, file 0 has a continuation, so no completion is shown; file 1
            // has none and keeps WriteMifareCompletedAsync.
            if (continueWith != null)
            {
                fullTelegram.CompletedProceedWith = null;
            }

            fullTelegram.ErrorProceedWith = WriteMifareErrorAsync;
            // Writing tells the reply handler not to buffer reply data and to chain the next file,
            // not the bus reader handling.
            fullTelegram.Writing = true;

            await WriteMifarePartAsync(deviceAddress, fullTelegram);
        }

        /// <summary>
        /// Sends the chunk that starts at the current offset and advances the offset. Example: with
        /// 100 bytes and a maximum of 40 per write, chunks start at 0, 40 and 80 with lengths 40,
        /// 40 and 20.
        /// </summary>
        private async Task WriteMifarePartAsync(byte deviceAddress, MultiSequenceDataHandling fullTelegram)
        {
            var dataOffset = fullTelegram.WriteDataOffset;
            var maxDataLength = (short)(fullTelegram.Data.Count - dataOffset);
            // Caps the chunk at the reader's per-write limit; the last chunk takes whatever
            // remains.
            if (maxDataLength > _busReader.MifareMaxBytesPerWrite)
            {
                maxDataLength = _busReader.MifareMaxBytesPerWrite;
            }

            _logger.LogTrace("Writing {DataLength} bytes starting at {StartPosition} to Mifare",
                maxDataLength, dataOffset);

            // CloseAfterReading is true only for the final chunk; in the example, 100 - 80 - 20 =
            // 0. ExpectedDataLength was set from Data.Count, so the two agree.
            var telegram = new MifareDF1WriteDataCommand()
            {
                Logger = _logger,
                ReaderAddress = deviceAddress,
                ApplicationId = _mifareApplicationId,
                ReadWriteKey = _mifareReadWriteKey,
                CardId = (byte)OssCardId.DesfireMultiSequence,
                KeySource = KeySource.Parameters,
                Action = fullTelegram.MifareAction,
                FileNumber = fullTelegram.MifareFileNumber,
                DataLength = maxDataLength,
                StartAddress = dataOffset,
                WriteData = fullTelegram.Data
                    .Skip(fullTelegram.WriteDataOffset)
                    .Take(maxDataLength)
                    .ToList(),
                CloseAfterReading = (fullTelegram.ExpectedDataLength - dataOffset - maxDataLength) == 0
            };

            _logger.LogTrace("Closing Mifare card writing: {ShouldCloseAfterWriting}", telegram.CloseAfterReading);

            fullTelegram.TelegramHandler = telegram;
            // The offset and written count advance before sending, so the reply handler's next
            // call picks up the following chunk.
            fullTelegram.WriteDataOffset = (short)(dataOffset + maxDataLength);
            fullTelegram.WrittenBytes = (short)(dataOffset + maxDataLength);

            Action<ReturnReplyData<ManufacturerSpecific>> continueWith = null;
            // Only the final chunk gets a callback, and it logs the total time of the write.
            if (telegram.CloseAfterReading)
            {
                continueWith = _ =>
                {
                    _logger.LogTrace("Task of writing {ExpectedLength} bytes to Mifare OSS sector took {Duration} milliseconds",
                        fullTelegram.ExpectedDataLength,
                        (DateTime.Now - fullTelegram.CommandCreated).TotalMilliseconds);
                };
            }

            _logger.LogTrace("Start writing {DataLength} bytes starting at {StartPosition} to Mifare",
                maxDataLength, dataOffset);

            await SendManufacturerCommandAsync(deviceAddress, telegram, continueWith);

        }

        /// <summary>
        /// Only logs the change. Connection waits use their own subscription in
        /// IsReaderConnectedAsync.
        /// </summary>
        private void ConnectionBus_ConnectionStatusChanged(EventPattern<ConnectionStatusEventArgs> data)
        {
            var connectionStatus = data.EventArgs;

            _logger.LogDebug("Connection state for reader bus {BusId} at {EndPoint} changed to: {IsConnected}", connectionStatus.Address, _connectionContext.EndPoint, connectionStatus.IsConnected);

            if (connectionStatus.IsConnected)
            {
                _logger.LogInformation("Reader bus {BusId} at {EndPoint} connected", connectionStatus.Address, _connectionContext.EndPoint);
            }
            else
            {
                _logger.LogWarning("Reader bus {BusId} at {EndPoint} disconnected", connectionStatus.Address, _connectionContext.EndPoint);
            }
        }

        private void ConnectionBus_CardDataReceived(EventPattern<CardDataReceivedEventArgs> data)
        {
            var eventArgs = data.EventArgs;
            _logger.LogDebug("Card presented at reader bus {BusId}, Card code hex: {CodeData}", eventArgs.DeviceAddress, eventArgs.CodeData);

            // Card handling runs on the thread pool so the bus event callback is not blocked by
            // the multi-step write; the task is not awaited, so errors are logged here.
            Task.Run(async () =>
            {
                try
                {
                    await HandleReceivedCardDataAsync(eventArgs.DeviceAddress, eventArgs.CodeData);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Error while handling received card data.");
                }
            }
            );
        }

        /// <summary>
        /// Moves the multi-sequence state for the replying address forward. It validates the reply,
        /// buffers read data, sends the next chunk if more is due, and on completion runs the
        /// completion, continuation or error callbacks.
        /// </summary>
        private void ConnectionBus_ManufacturerSpecificReplyReceived(EventPattern<ManufacturerSpecificReplyEventArgs> data)
        {
            var info = data.EventArgs;

            if (info.ManufacturerSpecific == null)
            {
                _logger.LogWarning("ManufacturerSpecific is null");
                return;
            }

            _logger.LogTrace("VendorData: {VendorData}", info.ManufacturerSpecific.VendorCode.ToArray().ByteArrayToHexString());
            _logger.LogTrace("Reply data to manufacturer command: {Data}", info.ManufacturerSpecific.Data.ToArray().ByteArrayToSegmentedHexString());

            // The address must already have an entry, created by a send or by card handling; this
            // lookup sits outside the try block.
            var dataHandling = _manufacturerReceivedByDeviceAddress[info.Address];

            try
            {
                var telegramHandler = dataHandling.TelegramHandler;
                // A reply that fails the command's own check marks the call completed and goes to
                // the catch, which shows the error.
                if (telegramHandler != null && !telegramHandler.CheckData(info.ManufacturerSpecific.Data.ToArray(), out ManufacturerArgumentException exception))
                {
                    dataHandling.CallCompleted = true;
                    throw exception;
                }

                if (dataHandling.Writing == false)
                {
                    // Add fetch data except write

                    // skip the first 3 header bytes of each block
                    var lengthData = info.ManufacturerSpecific.Data
                        .Skip(3)
                        .ToList();
                    // Read replies have their three header bytes stripped before buffering, so the
                    // buffer holds payload only.
                    dataHandling.Data.AddRange(lengthData);
                    _logger.LogTrace("Data block of {Length} bytes buffered in {Duration}ms", dataHandling.Data.Count, (DateTime.Now - dataHandling.CommandCreated).TotalMilliseconds);
                }

                if (!dataHandling.DataCompleted)
                {
                    if (dataHandling.Writing)
                    {
                        _logger.LogTrace("Processing next write operation");
                    }
                    else
                    {
                        _logger.LogTrace("Processing next read operation");
                    }
                    // The next chunk is chained from the reply handler. A send that fails shows the
                    // write failure.
                    dataHandling.ContinueWithFunction(info.Address, dataHandling)
                        .ContinueWith(_ => dataHandling.ErrorProceedWith?.Invoke(info.Address, dataHandling.CardSpecification), TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }

                _logger.LogTrace("Processing {ExpectedLength} bytes took {Duration}ms",
                    dataHandling.ExpectedDataLength,
                    (DateTime.Now - dataHandling.CommandCreated).TotalMilliseconds);

                if (!dataHandling.Writing)
                {
                    if (info.ManufacturerSpecific != null)
                    {
                        // Puts the header from the last reply back once at the front of the joined
                        // payload. Example: replies [h,h,h,a,b] and [h,h,h,c] give [h,h,h,a,b,c].
                        dataHandling.Data.InsertRange(0, info.ManufacturerSpecific.Data.Take(3));
                    }
                }

                if (dataHandling.CompletedProceedWith != null)
                {
                    dataHandling.CompletedProceedWith(info.Address, dataHandling.CardSpecification);
                }

                // Marked completed after the completion callback has been started, but before any
                // continuation to the next file.
                dataHandling.CallCompleted = true;

                if (dataHandling.Writing)
                {
                    // The null-conditional covers the whole chain, so no continuation is attached
                    // when there is no next file.
                    dataHandling.ContinueWith?.Invoke(info.Address, dataHandling.CardSpecification)
                        .ContinueWith(_ => dataHandling.ErrorProceedWith?.Invoke(info.Address, dataHandling.CardSpecification), TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                {
                    // Wait for the response to fire the proceed function. This is needed due to some
                    // OSDP opt card readers reporting the response before performing the task completely.
                    _busReader.HandleManufacturerSpecificEventAsync(info, dataHandling)
                        .ContinueWith(x =>
                        {
                            if (x.Exception != null)
                            {
                                // Fetch data failed so do not continue sending new commands
                                _logger.LogError(x.Exception, "Error handling the manufacturer command");
                                dataHandling.ErrorProceedWith?.Invoke(info.Address, dataHandling.CardSpecification);
                                return;
                            }

                            dataHandling.ContinueWith?.Invoke(info.Address, dataHandling.CardSpecification);
                        });
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error handling the manufacturer command");
                // Any failure, including a failed reply check, shows the write-failed display and
                // releases the call.
                dataHandling.ErrorProceedWith?.Invoke(info.Address, dataHandling.CardSpecification);
                dataHandling.CallCompleted = true;
            }
        }
    }
}
