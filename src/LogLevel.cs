/*
 * Severity levels, numbered from Trace as 0 up to Critical as 5.
 */
namespace LomoType
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }
}
