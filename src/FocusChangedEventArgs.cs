/*
 * Carries one read-only flag, IsFocused, which is fixed when the event data is created.
 */
using System;

namespace LomoType
{
    public class FocusChangedEventArgs : EventArgs
    {
        public bool IsFocused { get; private set; }

        public FocusChangedEventArgs(bool isFocused)
        {
            IsFocused = isFocused;
        }
    }
}
