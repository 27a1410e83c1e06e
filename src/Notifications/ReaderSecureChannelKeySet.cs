/*
 * MediatR notification that carries only the endpoint it concerns; construction rejects a null
 * endpoint.
 */
using MediatR;
using System;
using System.Net;

namespace Ixdalin.OSSSO.OSDPForOSS.Notifications
{
    public class ReaderSecureChannelKeySet :
        INotification
    {
        public ReaderSecureChannelKeySet(IPEndPoint ipEndPoint)
        {
            EndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));
        }

        public IPEndPoint EndPoint { get; }
    }
}
