namespace LomoType.Core
{
    /// <summary>
    /// The key pressed after each received text. AppConfig stores the name, so members keep their
    /// names.
    /// </summary>
    public enum InputSuffixPreset
    {
        None,
        Enter,
        CtrlEnter,
        Tab,
        ShiftEnter,
        ArrowUp,
        ArrowDown,
        ArrowLeft,
        ArrowRight
    }
}
