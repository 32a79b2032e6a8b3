namespace LomoType
{
    // Clients reporting a different protocol version receive VersionMismatch.
    internal static class ProtocolCompatibility
    {
        internal const int ProtocolVersion = 1;

        public static bool IsCompatible(string clientVersion)
        {
            int version;
            // A null or non-numeric version is incompatible. "01" parses to 1 and passes, while
            // "1.0" fails.
            return int.TryParse(clientVersion, out version) && version == ProtocolVersion;
        }
    }
}
