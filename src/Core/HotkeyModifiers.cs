using System;

namespace LomoType.Core
{
    [Flags]
    public enum HotkeyModifiers
    {
        None = 0,
        Ctrl = 1,
        Shift = 2,
        Alt = 4,
        Win = 8
    }
}
