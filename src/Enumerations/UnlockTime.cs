/*
 * Picks the default or the extended unlock duration; DefaultTime is the zero value.
 */
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations
{
    public enum UnlockTime
    {
        DefaultTime,
        ExtendedTime
    }
}
