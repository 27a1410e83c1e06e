using System;
using OSDP.Net.Model.CommandData;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.OSDPForOSS.OSDP
{
    /// <summary>
    /// Class that offers reader controls
    /// </summary>
    public class ReaderControl : IReaderControl
    {
        private readonly ReaderConnectionContext _connectionContext;
        private readonly IConnectionBus _connectionBus;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionContext"></param>
        /// <param name="connectionBus"></param>
        public ReaderControl(ReaderConnectionContext connectionContext, IConnectionBus connectionBus)
        {
            _connectionContext = connectionContext ?? throw new ArgumentNullException("connectionContext");
            _connectionBus = connectionBus ?? throw new ArgumentNullException("connectionBus");
        }

        /// <summary>
        /// Activates the given LED in the \ref LedColor permanently until it is switched off by calling this method again with \see LedColor.Black, another color or one of the other LED functions
        /// </summary>
        /// <param name="color">New color of LED</param>
        /// <param name="ledIndex">LED index: 0 is upper green LED, 1 is upper red LED, 2 a bi-color LED</param>
        /// <returns></returns>
        public Task ShowLedPermanentAsync(LedColor color = LedColor.Red, byte ledIndex = 0)
        {
            // The temporary part is cancelled and the permanent part gets the same color for on
            // and off, so the LED stays lit steadily in that color until another command replaces
            // it.
            var reply = new ReaderLedControl(
                ReaderConnectionContext.ReaderNumber,
                ledIndex,
                TemporaryReaderControlCode.CancelAnyTemporaryAndDisplayPermanent,
                0,
                0,
                LedColor.Black,
                LedColor.Black,
                0,
                PermanentReaderControlCode.SetPermanentState,
                0,
                0,
                color,
                color);

            // Every command goes to the device address of this connection but uses the static
            // reader number, not a per-instance one.
            return _connectionBus.ReaderLedControlAsync(_connectionContext.DeviceAddress, reply);
        }

        /// <summary>
        /// Activates the given LED in the \ref LedColor temporarily (5 seconds) until it either automatically is switched off or cancelled earlier by calling this method again with \see LedColor.Black, another color or one of the other LED functions
        /// </summary>
        /// <param name="color">New color of LED</param>
        /// <param name="ledIndex">LED index: 0 is upper green LED, 1 is upper red LED, 2 a bi-color LED</param>
        /// <param name="duration">Timer: 0 - until cancelled, 1 to 100 - 1/10 to 10 seconds, 101 to 119 - 10 to 890 seconds, 1 to 100 Hz</param>
        /// <returns></returns>
        public Task ShowLedAsync(LedColor color = LedColor.Red, byte ledIndex = 0, ushort duration = 5)
        {
            // On and off colors are equal, so the LED does not visibly blink while the timer runs;
            // the permanent part is left unchanged (Nop).
            var reply = new ReaderLedControl(
                ReaderConnectionContext.ReaderNumber,
                ledIndex,
                TemporaryReaderControlCode.SetTemporaryAndStartTimer,
                (byte)duration,
                0,
                color,
                color,
                duration,
                PermanentReaderControlCode.Nop,
                0,
                0,
                LedColor.Black,
                LedColor.Black);

            return _connectionBus.ReaderLedControlAsync(_connectionContext.DeviceAddress, reply);
        }

        /// <summary>
        /// Let the given LED blink with \see LedColor color temporarily (5 seconds)
        /// </summary>
        /// <param name="color">New color of LED</param>
        /// <param name="ledIndex">LED index: 0 is upper green LED, 1 is upper red LED, 2 a bi-color LED</param>
        /// <param name="duration">Timer: 0 - until cancelled, 1 to 100 - 1/10 to 10 seconds, 101 to 119 - 10 to 890 seconds, 1 to 100 Hz</param>
        /// <returns></returns>
        public Task BlinkLedAsync(LedColor color = LedColor.Red, byte ledIndex = 0, ushort duration = 5)
        {
            // With the default duration of 5 the on and off times are each 5 units; the timer
            // field is fixed at 2500 and does not depend on duration.
            // The on phase uses the color and the off phase uses black, which produces the blink;
            // a duration above 255 is truncated by the byte casts.
            var reply = new ReaderLedControl(
                ReaderConnectionContext.ReaderNumber,
                ledIndex,
                TemporaryReaderControlCode.SetTemporaryAndStartTimer,
                (byte)duration,
                (byte)duration,
                color,
                LedColor.Black,
                2500,
                PermanentReaderControlCode.Nop,
                0,
                0,
                LedColor.Black,
                LedColor.Black);

            return _connectionBus.ReaderLedControlAsync(_connectionContext.DeviceAddress, reply);
        }

        /// <summary>
        /// Let the given LED blink with \see LedColor color the given number of times ( \see numberOfTimes)
        /// </summary>
        /// <param name="numberOfTimes">Number of times of LED blinking</param>
        /// <param name="color">New color of LED</param>
        /// <param name="ledIndex">LED index: 0 is upper green LED, 1 is upper red LED, 2 a bi-color LED</param>
        /// <param name="duration">Timer: 0 - until cancelled, 1 to 100 - 1/10 to 10 seconds, 101 to 119 - 10 to 890 seconds, 1 to 100 Hz</param>
        /// <returns></returns>
        public Task BlinkLedSeveralTimesAsync(int numberOfTimes, LedColor color = LedColor.Red, byte ledIndex = 0, ushort duration = 5)
        {
            // One blink is one on phase plus one off phase, so the timer is numberOfTimes * 2 *
            // duration. For example, 5 blinks at duration 1 give 10 and 8 blinks at duration 5
            // give 80. The result is truncated to 16 bits when the product exceeds 65535.
            var onTime = (ushort)((ushort)numberOfTimes * 2 * (byte)duration); // => numberOfTimes blinks a 2 x 500 ms
            var reply = new ReaderLedControl(
                ReaderConnectionContext.ReaderNumber,
                ledIndex,
                TemporaryReaderControlCode.SetTemporaryAndStartTimer,
                (byte)duration,
                (byte)duration,
                color,
                LedColor.Black,
                onTime,
                PermanentReaderControlCode.Nop,
                0,
                0,
                LedColor.Black,
                LedColor.Black);

            return _connectionBus.ReaderLedControlAsync(_connectionContext.DeviceAddress, reply);
        }

        /// <summary>
        /// Send ReaderBuzzerControl to reader
        /// </summary>
        /// <param name="numOfRepeats"> Number of times of buzzer repeating</param>
        /// <returns></returns>
        public Task SendBuzzerAsync(byte numOfRepeats = 1)
        {
            // Default tone, 2 units on and 2 units off, repeated numOfRepeats times.
            var reply = new ReaderBuzzerControl(
                ReaderConnectionContext.ReaderNumber,
                ToneCode.Default,
                2,
                2,
                numOfRepeats);

            return _connectionBus.ReaderBuzzerControlAsync(_connectionContext.DeviceAddress, reply);
        }
    }
}
