namespace LomoType.Core
{
    /// <summary>
    /// A suffix preset with the delay, in milliseconds, between the text and the suffix key.
    /// </summary>
    public sealed class SuffixSpec
    {
        public InputSuffixPreset Preset { get; }
        public int DelayMs { get; }

        public SuffixSpec(InputSuffixPreset preset, int delayMs)
        {
            Preset = preset;
            DelayMs = delayMs;
        }
    }
}
