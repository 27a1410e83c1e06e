// Stand-in for the OSDP.Net package (not served by any registry here): the TCP link to an OSDP
// bus, written from the library's own calls. See README.md.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace OSDP.Net.Connections
{
    /// <summary>
    /// A link to an OSDP bus that the control panel opens and talks over.
    /// </summary>
    public interface IOsdpConnection
    {
        internal TimeSpan Timeout { get; }

        internal Task<Stream> OpenAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// An OSDP bus reached over TCP; the baud rate is kept but has no effect on TCP.
    /// </summary>
    public class TcpClientOsdpConnection : IOsdpConnection
    {
        private readonly string _server;
        private readonly int _portNumber;
        private readonly int _baudRate;

        public TcpClientOsdpConnection(string server, int portNumber, int baudRate)
        {
            _server = server;
            _portNumber = portNumber;
            _baudRate = baudRate;
        }

        /// <summary>
        /// How long a command may wait for its reply.
        /// </summary>
        public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromMilliseconds(200);

        TimeSpan IOsdpConnection.Timeout => ReplyTimeout;

        async Task<Stream> IOsdpConnection.OpenAsync(CancellationToken cancellationToken)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(_server, _portNumber, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }
}
