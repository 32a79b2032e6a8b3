namespace LomoType
{
    public enum PairingOutcome { Success, Failed, Cancelled }
}
