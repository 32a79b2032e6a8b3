using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LomoType.Core
{
    /// <summary>
    /// A hotkey: modifiers plus a main key, a Keys value (mouse buttons as GestureTracker's
    /// tokens), or 0 for a modifier-only hotkey. Its text is the one GestureFormatter gives.
    /// </summary>
    public sealed class HotkeySpec
    {
        private static readonly string[] ModifierNames = { "Ctrl", "Shift", "Alt", "Win" };
        private static HashSet<string> _mainKeyNames;

        public HotkeyModifiers Modifiers { get; }
        public uint MainKey { get; }

        public static HotkeySpec Default { get; } = new HotkeySpec(HotkeyModifiers.Ctrl | HotkeyModifiers.Win, 0);

        public HotkeySpec(HotkeyModifiers modifiers, uint mainKey)
        {
            Modifiers = modifiers;
            MainKey = mainKey;
        }

        public string ToDisplayString()
        {
            var keys = Keys.None;
            if ((Modifiers & HotkeyModifiers.Ctrl) != 0) keys |= Keys.Control;
            if ((Modifiers & HotkeyModifiers.Shift) != 0) keys |= Keys.Shift;
            if ((Modifiers & HotkeyModifiers.Alt) != 0) keys |= Keys.Alt;
            if ((Modifiers & HotkeyModifiers.Win) != 0) keys |= Keys.LWin;
            var main = (Keys)MainKey;
            return GestureFormatter.Format(new GestureCapturedEventArgs(keys, main, IsMouseToken(main)));
        }

        /// <summary>
        /// True for a text GestureFormatter gives that holds at least one modifier and one more
        /// part: a main key or a second modifier.
        /// </summary>
        public static bool IsValid(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int modifiers = 0;
            string rest = text;
            // The main key may itself be "+", so modifiers are taken off the front rather than
            // splitting on '+'.
            foreach (var name in ModifierNames)
            {
                if (rest.StartsWith(name + "+", StringComparison.Ordinal))
                {
                    modifiers++;
                    rest = rest.Substring(name.Length + 1);
                }
            }
            if (modifiers == 0) return false;
            return ModifierNames.Contains(rest) || MainKeyNames().Contains(rest);
        }

        private static HashSet<string> MainKeyNames()
        {
            if (_mainKeyNames != null) return _mainKeyNames;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Keys key in Enum.GetValues(typeof(Keys)))
            {
                if (key == Keys.None) continue;
                names.Add(IsMouseToken(key) ? GestureFormatter.MouseKeyName(key) : GestureFormatter.KeyName(key));
            }
            return _mainKeyNames = names;
        }

        private static bool IsMouseToken(Keys key)
        {
            return key != Keys.None &&
                   Enum.GetValues(typeof(MouseButtons)).Cast<MouseButtons>().Any(b => GestureTracker.MouseTokenFor(b) == key);
        }
    }
}
