/*
 * Creates a separate logger for each remote endpoint from the injected logger factory, so each
 * connection logs under its own category.
 */
using System;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Ixdalin.OSSSO.OSDPForOSS.Infrastructure
{
    public class ConnectionLoggerFactory : IConnectionLoggerFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public ConnectionLoggerFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public ILogger CreateLogger(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }

            // The category is the prefix constant, a dot, then the IP address and port joined by
            // an underscore, so two ports on one host stay distinct.
            return _loggerFactory.CreateLogger($"{Constants.ConnectionLoggerPrefix}.{endPoint.Address}_{endPoint.Port}");
        }
    }
}
