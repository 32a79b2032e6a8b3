namespace LomoType
{
    /// <summary>How a pairing negotiation ended, with the device when it was accepted.</summary>
    public sealed class PairingResult
    {
        public PairingOutcome Outcome { get; }
        public string DeviceId { get; }
        public string DeviceName { get; }

        public PairingResult(PairingOutcome outcome, string deviceId = null, string deviceName = null)
        {
            Outcome = outcome;
            DeviceId = deviceId;
            DeviceName = deviceName;
        }
    }
}
