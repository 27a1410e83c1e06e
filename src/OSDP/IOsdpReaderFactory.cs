/*
 * Creates an IOsdpReader for the connection described by a ReaderConnectionContext.
 */
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP;

public interface IOsdpReaderFactory
{
    IOsdpReader Create(ReaderConnectionContext context);
}
