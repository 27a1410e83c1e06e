/*
 * Outcomes of access and PIN checks; Unknown is the default zero value.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations
{
    public enum ReaderActionResult
    {
        Unknown,

        AccessGranted,
        AccessDenied,

        PinCodeOk,
        PinCodeNotOk,
       
    }
}
