using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using static OSDP.Net.ControlPanel;

namespace Ixdalin.OSSSO.OSDPForOSS.Interfaces;

/// <summary>
/// Per-model reader limits and feedback; callers split card reads and writes into chunks no larger
/// than these sizes.
/// </summary>
public interface IBusReader
{
    // Allowed bytes per read, depending on used reader model
    short MifareMaxBytesPerRead { get; }
    short LegicMaxBytesPerRead { get; }

    // Allowed bytes per write, depending on used reader model
    short MifareMaxBytesPerWrite { get; }
    short LegicMaxBytesPerWrite { get; }

    // Timeout for write and read operations
    int MaxTimeoutSecondsForOperations { get; }

    // Visual Feedback
    Task ShowGrantedAsync();
    Task ShowDeniedAsync();
    Task ShowInvalidAsync();

    // visual Feedback Update
    Task ShowConnectedAsync();
    /// <summary>
    /// Signals feedback for each stage of a write.
    /// </summary>
    Task ShowStartWritingAsync();
    Task ShowWritingCompletedAsync();
    Task ShowWritingFailedAsync();
    /// <summary>
    /// May use multi-sequence data when a reply spans several frames; null when there is none.
    /// </summary>
    Task<ManufacturerSpecificReplyEventArgs> HandleManufacturerSpecificEventAsync(ManufacturerSpecificReplyEventArgs args,
        MultiSequenceDataHandling data = null);
}
