/*
 * Four session states; Idle is zero and so the default value.
 */
namespace LomoType
{
    public enum SessionState
    {
        Idle,
        Connected,
        AwaitingTakeover,
        AwaitingPairing
    }
}
