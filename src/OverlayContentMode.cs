/*
 * Three overlay content modes; Text is zero, so it is the default.
 */
namespace LomoType
{
    public enum OverlayContentMode
    {
        Text,
        Waveform,
        Photo
    }
}
