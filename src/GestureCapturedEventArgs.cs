/*
 * Carries a captured key or mouse gesture as modifier flags, a main key and a mouse flag;
 * IsModifierOnly is derived and is true exactly when the main key is Keys.None.
 */
using System;
using System.Windows.Forms;

namespace LomoType
{
    public class GestureCapturedEventArgs : EventArgs
    {
        public Keys Modifiers { get; private set; }
        public Keys MainKey { get; private set; }
        public bool IsMouseGesture { get; private set; }
        public bool IsModifierOnly { get; private set; }

        public GestureCapturedEventArgs(Keys modifiers, Keys mainKey, bool isMouseGesture)
        {
            Modifiers = modifiers;
            MainKey = mainKey;
            IsMouseGesture = isMouseGesture;
            IsModifierOnly = mainKey == Keys.None;
        }
    }
}
