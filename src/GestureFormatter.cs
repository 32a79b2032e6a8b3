/*
 * Turns a captured gesture into a display string such as "Ctrl+Shift+K" or "Alt+MouseX1". Format
 * lists the held modifiers in the fixed order Ctrl, Shift, Alt, Win. It then appends the main key,
 * named by KeyName, or by MouseKeyName for mouse gestures.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LomoType
{
    public static class GestureFormatter
    {
        public static string Format(GestureCapturedEventArgs e)
        {
            var parts = new List<string>();
            if ((e.Modifiers & Keys.Control) != 0) parts.Add("Ctrl");
            if ((e.Modifiers & Keys.Shift) != 0) parts.Add("Shift");
            if ((e.Modifiers & Keys.Alt) != 0) parts.Add("Alt");
            // Ctrl, Shift and Alt are high flag bits that leave the low key-code bits zero, so
            // this mask matches only when a Win key code was OR-ed into the modifiers.
            if ((e.Modifiers & (Keys.LWin | Keys.RWin)) != 0) parts.Add("Win");

            // For a modifier-only gesture the main key is Keys.None and is left out, giving for
            // example "Ctrl+Alt". With no modifiers at all, the result is an empty string.
            if (e.IsModifierOnly)
                return string.Join("+", parts);

            parts.Add(e.IsMouseGesture ? MouseKeyName(e.MainKey) : KeyName(e.MainKey));
            return string.Join("+", parts);
        }

        public static string KeyName(Keys key)
        {
            // Digit keys become bare digits, and OEM keys become a punctuation character; both
            // backslash keys give "\". Return, Capital, Prior, Next and Snapshot share numeric
            // values with alias names, so they are named explicitly rather than left to ToString.
            // Every other key uses its enum name, for example Keys.F5 gives "F5".
            switch (key)
            {
                case Keys.D0: return "0";
                case Keys.D1: return "1";
                case Keys.D2: return "2";
                case Keys.D3: return "3";
                case Keys.D4: return "4";
                case Keys.D5: return "5";
                case Keys.D6: return "6";
                case Keys.D7: return "7";
                case Keys.D8: return "8";
                case Keys.D9: return "9";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemMinus: return "-";
                case Keys.Oemplus: return "+";
                case Keys.OemQuestion: return "/";
                case Keys.Oemtilde: return "`";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemCloseBrackets: return "]";
                case Keys.OemQuotes: return "'";
                case Keys.OemSemicolon: return ";";
                case Keys.OemPipe: return "\\";
                case Keys.OemBackslash: return "\\";
                case Keys.Return: return "Enter";
                case Keys.Escape: return "Esc";
                case Keys.Capital: return "CapsLock";
                case Keys.Snapshot: return "PrintScreen";
                case Keys.Prior: return "PageUp";
                case Keys.Next: return "PageDown";
                case Keys.Space: return "Space";
                default: return key.ToString();
            }
        }

        public static string MouseKeyName(Keys key)
        {
            switch (key)
            {
                case Keys.LButton: return "MouseLeft";
                case Keys.RButton: return "MouseRight";
                case Keys.MButton: return "MouseMiddle";
                case Keys.XButton1: return "MouseX1";
                case Keys.XButton2: return "MouseX2";
                default: return key.ToString();
            }
        }
    }
}
