/*
 * Transport choices; None is zero and so the default value.
 */
namespace LomoType
{
    public enum TransportKind
    {
        None,
        Lan,
        Bluetooth
    }
}
