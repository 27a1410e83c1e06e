/*
 * Lists card technologies; Unknown is the default zero value.
 */
#nullable enable
namespace Ixdalin.OSSSO.OSDPForOSS.Enumerations;

public enum CardType
{
    Unknown,
    Legic,
    MifareDesfireEv1
}
