namespace LomoType
{
    /// <summary>What TakeoverNegotiator read from a phone that connected during a session.</summary>
    public sealed class TakeoverResult
    {
        public TakeoverOutcome Outcome { get; }
        public string DeviceId { get; }
        public string Version { get; }
        public string DeviceName { get; }

        private TakeoverResult(TakeoverOutcome outcome, string deviceId = null, string version = null, string deviceName = null)
        {
            Outcome = outcome;
            DeviceId = deviceId;
            Version = version;
            DeviceName = deviceName;
        }

        public static TakeoverResult Authorized(string deviceId, string version, string deviceName) =>
            new TakeoverResult(TakeoverOutcome.Authorized, deviceId, version, deviceName);

        public static TakeoverResult VersionMismatch() => new TakeoverResult(TakeoverOutcome.VersionMismatch);

        public static TakeoverResult PairingDenied() => new TakeoverResult(TakeoverOutcome.PairingDenied);

        public static TakeoverResult Cancelled() => new TakeoverResult(TakeoverOutcome.Cancelled);
    }
}
