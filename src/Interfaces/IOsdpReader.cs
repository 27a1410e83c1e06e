/*
 * Reader lifecycle: start the connection, replace its configuration, and release it through
 * DisposeAsync.
 */
using System;

using Ixdalin.OSSSO.OSDPForOSS.Entities;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces;

public interface IOsdpReader: IAsyncDisposable
{
    void StartConnection();

    void UpdateReaderConfiguration(ReaderConfiguration config);
}
