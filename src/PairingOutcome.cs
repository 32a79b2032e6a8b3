/*
 * Three pairing results; default(PairingOutcome) is Accepted, because Accepted is zero.
 */
namespace LomoType
{
    public enum PairingOutcome { Accepted, Failed, Cancelled }
}
