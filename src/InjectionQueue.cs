using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LomoType.Core;

namespace LomoType
{
    /// <summary>
    /// Puts received text and images into the focused window, one at a time in arrival order, on
    /// an STA thread of its own (the Clipboard needs one) so the transports never wait on it.
    /// </summary>
    public sealed class InjectionQueue : IDisposable
    {
        private const int ClipboardMode = 1;

        private readonly AppConfig _config;
        private readonly Action<string> _sendKeys;
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private volatile SuffixSpec _suffix;

        /// <param name="sendKeys">Presses keys in SendKeys notation; SendKeys.SendWait unless given.</param>
        public InjectionQueue(AppConfig config, Action<string> sendKeys = null)
        {
            _config = config;
            _sendKeys = sendKeys ?? SendKeys.SendWait;
            _suffix = new SuffixSpec(config.InputSuffixPreset, config.InputSuffixDelay);
            var thread = new Thread(Run) { IsBackground = true, Name = "InjectionQueue" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>The suffix pressed after each later text (SuffixPanel's apply callback).</summary>
        public void SetSuffix(SuffixSpec suffix) => _suffix = suffix;

        public void EnqueueText(string text) => Enqueue(() => InjectText(text));

        /// <summary>Images always go through the Clipboard and are pasted.</summary>
        public void EnqueueImage(byte[] imageBytes) => Enqueue(() =>
        {
            using (var image = Image.FromStream(new MemoryStream(imageBytes)))
                Clipboard.SetImage(image);
            _sendKeys("^v");
        });

        public void Dispose() => _work.CompleteAdding();

        private void Enqueue(Action work)
        {
            try { _work.Add(work); }
            catch (InvalidOperationException) { }   // disposed: the program is closing
        }

        private void Run()
        {
            foreach (var work in _work.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { Logger.Error("Injection failed", ex); }
            }
        }

        private void InjectText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                if (_config.InputMode == ClipboardMode)
                {
                    Clipboard.SetText(text);
                    _sendKeys("^v");
                }
                else
                {
                    _sendKeys(EscapeSendKeys(text));
                }
            }
            SuffixSpec suffix = _suffix;
            string key = SuffixKeys(suffix.Preset);
            if (key == null) return;
            Thread.Sleep(Math.Max(0, suffix.DelayMs));
            _sendKeys(key);
        }

        /// <summary>Braces each character SendKeys would read as a command, so it is typed as is.</summary>
        private static string EscapeSendKeys(string text)
        {
            var sb = new StringBuilder();
            foreach (char ch in text)
            {
                if ("+^%~(){}[]".IndexOf(ch) >= 0) sb.Append('{').Append(ch).Append('}');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string SuffixKeys(InputSuffixPreset preset)
        {
            switch (preset)
            {
                case InputSuffixPreset.Enter: return "{ENTER}";
                case InputSuffixPreset.CtrlEnter: return "^{ENTER}";
                case InputSuffixPreset.Tab: return "{TAB}";
                case InputSuffixPreset.ShiftEnter: return "+{ENTER}";
                case InputSuffixPreset.ArrowUp: return "{UP}";
                case InputSuffixPreset.ArrowDown: return "{DOWN}";
                case InputSuffixPreset.ArrowLeft: return "{LEFT}";
                case InputSuffixPreset.ArrowRight: return "{RIGHT}";
                default: return null;
            }
        }
    }
}
