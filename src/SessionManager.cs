namespace LomoType
{
    /// <summary>
    /// The one session state that every transport shares, so a phone on any transport sees the
    /// same single session. Every transition is made under one lock.
    /// </summary>
    public class SessionManager
    {
        private readonly PairingConfig _pairingConfig;
        private readonly object _lock = new object();
        private SessionState _state = SessionState.Idle;

        public SessionManager(PairingConfig pairingConfig)
        {
            _pairingConfig = pairingConfig;
        }

        public SessionState CurrentState
        {
            get { lock (_lock) return _state; }
        }

        /// <summary>
        /// Idle: accepted, with a pairing code when pairing is on. Connected: a takeover. While a
        /// pairing or takeover is pending: neither.
        /// </summary>
        public SessionAction OnNewConnection(string remoteId)
        {
            lock (_lock)
            {
                switch (_state)
                {
                    case SessionState.Idle:
                        _state = SessionState.Connected;
                        return new SessionAction(true, _pairingConfig.PairingEnabled, false);
                    case SessionState.Connected:
                        _state = SessionState.AwaitingTakeover;
                        return new SessionAction(false, false, true);
                    default:
                        return new SessionAction(false, false, false);
                }
            }
        }

        public bool TryRequirePairing() => Move(SessionState.Connected, SessionState.AwaitingPairing);

        public bool TryCompletePairing() => Move(SessionState.AwaitingPairing, SessionState.Connected);

        /// <summary>Either way a session goes on: the new one, or, refused, the old one.</summary>
        public void OnTakeoverResolved(bool accepted) => Move(SessionState.AwaitingTakeover, SessionState.Connected);

        public void OnSessionEnded()
        {
            lock (_lock) _state = SessionState.Idle;
        }

        public void ForceReset()
        {
            lock (_lock) _state = SessionState.Idle;
        }

        private bool Move(SessionState from, SessionState to)
        {
            lock (_lock)
            {
                if (_state != from) return false;
                _state = to;
                return true;
            }
        }
    }
}
