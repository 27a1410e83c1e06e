using System;
using System.Net;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
  /// <summary>
  /// Provides connection parameters for a reader on a specific OSDP address
  /// </summary>
  public class ReaderConnectionContext
  {
    /// <summary>
    /// Instantiates an instance of <see cref="ReaderConnectionContext"/>
    /// </summary>
    /// <param name="endPoint">Endpoint of the connection. <seealso cref="IConnectionBus.Connect" /> </param>
    /// <param name="baudRate">Valid baudrate for the connection. <seealso cref="IConnectionBus.Connect" /> </param>
    /// <param name="deviceAddress">Unique addressable identifier of the reader.</param>
    /// <param name="isSecureChannelKeySet">Whether to initialize with the secure channel key or the <seealso cref="ScbkdConstants.DefaultSecureChannelKey" />. <seealso cref="OsdpReader" /> </param>
    /// <param name="secureChannelKey">16 Bytes.     Provide a default if you are unsure as <seealso cref="ScbkdConstants.DefaultSecureChannelKey" />. <seealso cref="IConnectionBus.AddDevice(byte, byte[])" /> </param>
    public ReaderConnectionContext(
      IPEndPoint endPoint,
      int baudRate,
      byte deviceAddress,
      bool isSecureChannelKeySet,
      byte[] secureChannelKey)
    {
      // A baud rate of zero or below is rejected here, before it can reach the bus connect call.
      if (baudRate <= 0)
      {
        throw new ArgumentOutOfRangeException(nameof(baudRate));
      }

      EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
      BaudRate = baudRate;
      DeviceAddress = deviceAddress;
      IsSecureChannelKeySet = isSecureChannelKeySet;
      // The key is required even when the reader is still unprovisioned, because initialization
      // sets it on the reader after connecting with default security.
      SecureChannelKey = secureChannelKey ?? throw new ArgumentNullException(nameof(secureChannelKey));
    }

    /// <inheritdoc cref="EndPoint" />
    public IPEndPoint EndPoint { get; }

    /// <inheritdoc cref="BaudRate" />
    public int BaudRate { get; }

    /// <summary>
    /// Unique unsigned integer to address a reader.
    /// </summary>
    public byte DeviceAddress { get; }

    /// <summary>
    /// Future use 
    /// </summary>
    public static byte ReaderNumber => 0;

    /// <inheritdoc cref="SecureChannelKey" />
    public bool IsSecureChannelKeySet { get; }

    /// <inheritdoc cref="SecureChannelKey" />
    public byte[] SecureChannelKey { get; }

  }
}
