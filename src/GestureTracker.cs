/*
 * Follows key and mouse-button presses to recognise one gesture: the modifiers held plus the
 * latest non-modifier key. The gesture is reported through GestureCompleted once every tracked key
 * has been released. Callers feed KeyDown and KeyUp, and MouseTokenFor turns mouse buttons into
 * Keys tokens. Before each press is counted, the isKeyActuallyDown callback lets the tracker drop
 * keys whose release it never saw. A lone left or right click is not reported.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LomoType
{
    internal sealed class GestureTracker
    {
        /// <summary>
        /// Called with a normalized key, and must return false once that key is no longer held.
        /// </summary>
        private readonly Func<Keys, bool> _isKeyActuallyDown;
        private readonly HashSet<Keys> _pressed = new HashSet<Keys>();
        private Keys _modifiers;
        private Keys _mainKey;
        /// <summary>
        /// Counts the non-modifier keys pressed in the current gesture, which is how a single plain
        /// click is told apart from a multi-button one.
        /// </summary>
        private int _mainKeyCount;

        public event Action<Keys, Keys, bool> GestureCompleted;

        public GestureTracker(Func<Keys, bool> isKeyActuallyDown)
        {
            _isKeyActuallyDown = isKeyActuallyDown ?? throw new ArgumentNullException(nameof(isKeyActuallyDown));
        }

        public void Reset()
        {
            _pressed.Clear();
            _modifiers = Keys.None;
            _mainKey = Keys.None;
            _mainKeyCount = 0;
        }

        private void PurgeReleasedKeys()
        {
            if (_pressed.Count == 0) return;

            List<Keys> released = null;
            foreach (var k in _pressed)
            {
                if (!_isKeyActuallyDown(k))
                {
                    if (released == null) released = new List<Keys>();
                    released.Add(k);
                }
            }
            if (released == null) return;

            // Removal happens after the scan because a HashSet cannot be changed while it is being
            // enumerated.
            foreach (var k in released)
            {
                _pressed.Remove(k);
                if (IsModifierKey(k))
                    _modifiers &= ~ModifierBit(k);
                else if (_mainKey == k)
                {
                    _mainKey = Keys.None;
                    _mainKeyCount = 0;
                }
                else
                    _mainKeyCount--;
            }

            if (_pressed.Count == 0)
            {
                _modifiers = Keys.None;
                _mainKey = Keys.None;
                _mainKeyCount = 0;
            }
        }

        public void KeyDown(Keys key)
        {
            key = NormalizeKey(key);
            PurgeReleasedKeys();
            // A press with nothing held starts a new gesture; this also clears the state that
            // KeyUp leaves behind after reporting the previous gesture.
            if (_pressed.Count == 0)
            {
                _modifiers = Keys.None;
                _mainKey = Keys.None;
                _mainKeyCount = 0;
            }
            // A key already held, such as an auto-repeated key-down, changes nothing.
            if (_pressed.Contains(key)) return;

            _pressed.Add(key);
            if (IsModifierKey(key))
            {
                _modifiers |= ModifierBit(key);
                return;
            }
            // The latest non-modifier key replaces any earlier one, so pressing A and then B while
            // holding Ctrl reports Ctrl with B.
            _mainKey = key;
            _mainKeyCount++;
        }

        public void KeyUp(Keys key)
        {
            key = NormalizeKey(key);
            if (!_pressed.Remove(key)) return;
            // Releasing a key while others are still held keeps the gesture open; it completes
            // only on the last release.
            if (_pressed.Count != 0) return;

            // For example, LButton down and up with no modifiers gives a count of 1 and is
            // suppressed. Ctrl+LButton is reported, and so is LButton with RButton pressed during
            // it (count 2). Pressing and releasing only Ctrl and Shift reports Control|Shift with
            // main key None.
            bool plainClick = _modifiers == Keys.None && _mainKeyCount == 1 &&
                              (_mainKey == Keys.LButton || _mainKey == Keys.RButton);
            if (!plainClick)
                GestureCompleted?.Invoke(_modifiers, _mainKey, IsMouseToken(_mainKey));
        }

        /// <summary>
        /// Left and right Shift, Ctrl and Alt each collapse to one code, so either side sets the
        /// same flag; LWin and RWin stay distinct.
        /// </summary>
        private static Keys NormalizeKey(Keys key)
        {
            switch (key)
            {
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                    return Keys.ShiftKey;
                case Keys.LControlKey:
                case Keys.RControlKey:
                    return Keys.ControlKey;
                case Keys.LMenu:
                case Keys.RMenu:
                    return Keys.Menu;
                default:
                    return key;
            }
        }

        private static bool IsModifierKey(Keys key)
        {
            return key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu ||
                   key == Keys.LWin || key == Keys.RWin;
        }

        private static Keys ModifierBit(Keys key)
        {
            switch (key)
            {
                case Keys.ControlKey: return Keys.Control;
                case Keys.ShiftKey: return Keys.Shift;
                case Keys.Menu: return Keys.Alt;
                case Keys.LWin: return Keys.LWin;
                case Keys.RWin: return Keys.RWin;
                default: return Keys.None;
            }
        }

        private static bool IsMouseToken(Keys key)
        {
            return key == Keys.LButton || key == Keys.RButton || key == Keys.MButton ||
                   key == Keys.XButton1 || key == Keys.XButton2;
        }

        internal static Keys MouseTokenFor(MouseButtons button)
        {
            switch (button)
            {
                case MouseButtons.Left: return Keys.LButton;
                case MouseButtons.Right: return Keys.RButton;
                case MouseButtons.Middle: return Keys.MButton;
                case MouseButtons.XButton1: return Keys.XButton1;
                case MouseButtons.XButton2: return Keys.XButton2;
                default: return Keys.None;
            }
        }
    }
}
