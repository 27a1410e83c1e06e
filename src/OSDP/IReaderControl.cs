using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OSDP.Net.Model.CommandData;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP;

public interface IReaderControl
{
    /// <summary>
    /// Shows led for specified duration
    /// </summary>
    /// <param name="color">Color of led</param>
    /// <param name="ledIndex">Led to be controlled, note that index could vary for different reader devices</param>
    /// <param name="duration">Duration (1/10 seconds)</param>
    Task ShowLedAsync (
        LedColor color = LedColor.Red,
        byte ledIndex = 0,
        ushort duration = 5);

    /// <summary>
    /// Beeps the number of times given, once by default.
    /// </summary>
    Task SendBuzzerAsync(byte numOfRepeats = 1);

    /// <summary>
    /// LED stays on with no timeout until it is changed again.
    /// </summary>
    Task ShowLedPermanentAsync(
        LedColor color = LedColor.Red,
        byte ledIndex = 0);

    /// <summary>
    /// Duration is in tenths of a second, so the default 5 is half a second.
    /// </summary>
    Task BlinkLedAsync (
        LedColor color = LedColor.Red,
        byte ledIndex = 0,
        ushort duration = 5);


    /// <summary>
    /// Repeats the blink the given number of times; ledIndex defaults to 0.
    /// </summary>
    Task BlinkLedSeveralTimesAsync (
        int numberOfTimes,
        LedColor color = LedColor.Red,
        byte ledIndex = 0,
        ushort duration = 5);
}
