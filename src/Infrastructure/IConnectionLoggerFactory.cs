/*
 * Supplies an ILogger for a given IP endpoint, so logging can be told apart by endpoint.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure
{
    public interface IConnectionLoggerFactory
    {
        ILogger CreateLogger(IPEndPoint endPoint);
    }
}
