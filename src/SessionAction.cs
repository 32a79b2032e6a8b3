namespace LomoType
{
    /// <summary>
    /// SessionManager's answer to a new connection: accept it (with or without a pairing code),
    /// treat it as a takeover of the current session, or neither, and close it.
    /// </summary>
    public sealed class SessionAction
    {
        public bool Accept { get; }
        public bool RequiresPairing { get; }
        public bool IsTakeover { get; }

        public SessionAction(bool accept, bool requiresPairing, bool isTakeover)
        {
            Accept = accept;
            RequiresPairing = requiresPairing;
            IsTakeover = isTakeover;
        }
    }
}
