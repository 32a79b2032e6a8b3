namespace LomoType
{
    /// <summary>
    /// Counts taps and reports the one that completes the run within the window opened by the
    /// first tap. Times are Environment.TickCount values; the unchecked difference stays right
    /// when the count wraps.
    /// </summary>
    public class TripleTapTracker
    {
        private readonly int _windowMs;
        private readonly int _taps;
        private int _count;
        private int _firstMs;

        public TripleTapTracker(int windowMs, int taps)
        {
            _windowMs = windowMs;
            _taps = taps;
        }

        public bool Click(int nowMs)
        {
            if (!IsArmed(nowMs)) _count = 0;
            if (_count == 0) _firstMs = nowMs;
            if (++_count < _taps) return false;
            _count = 0;
            return true;
        }

        public bool IsArmed(int nowMs)
        {
            return _count > 0 && unchecked(nowMs - _firstMs) <= _windowMs;
        }
    }
}
