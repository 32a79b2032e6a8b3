/*
 * Four takeover results; Authorized is zero, the default for an unset value.
 */
namespace LomoType
{
    public enum TakeoverOutcome { Authorized, VersionMismatch, PairingDenied, Cancelled }
}
