namespace LomoType
{
    /// <summary>
    /// Keepalive bookkeeping for one session. Times are the shell's milliseconds since process
    /// start, so both marks start at the first time the guard is told or asked anything.
    /// </summary>
    public class HeartbeatGuard
    {
        private readonly long _sendIntervalMs;
        private readonly long _timeoutMs;
        private readonly object _lock = new object();
        private long? _lastReceived;
        private long? _lastSent;

        public HeartbeatGuard(long sendIntervalMs, long timeoutMs)
        {
            _sendIntervalMs = sendIntervalMs;
            _timeoutMs = timeoutMs;
        }

        public void OnFrameReceived(long now) => MarkReceived(now);

        public void OnHeartbeatReceived(long now) => MarkReceived(now);

        public void OnFrameSent(long now)
        {
            lock (_lock)
            {
                Start(now);
                _lastSent = now;
            }
        }

        /// <summary>True once nothing was sent for the send interval.</summary>
        public bool ShouldSend(long now)
        {
            lock (_lock)
            {
                Start(now);
                return now - _lastSent.Value >= _sendIntervalMs;
            }
        }

        /// <summary>True once nothing was received for the timeout.</summary>
        public bool IsPeerDead(long now)
        {
            lock (_lock)
            {
                Start(now);
                return now - _lastReceived.Value >= _timeoutMs;
            }
        }

        private void MarkReceived(long now)
        {
            lock (_lock)
            {
                Start(now);
                _lastReceived = now;
            }
        }

        private void Start(long now)
        {
            if (_lastReceived == null) _lastReceived = now;
            if (_lastSent == null) _lastSent = now;
        }
    }
}
