/*
 * End-to-end tests that start the real program through Program.Join on a dedicated STA thread
 * running the message loop, then drive it from the test thread. JoinedProgram owns that thread, a
 * temp config folder and a queue of UI-thread exceptions. Window access goes through OnUi, which
 * marshals with Settings.Invoke, and WaitFor polls a probe there until it yields something. Phone
 * tests pair over loopback TCP using the code captured from LanServer.PairingCodeGenerated, then
 * check the Clipboard or the ASR dialog exchange. Other tests cover the hotkey page, manifest
 * version comparison, the refused install and the changelog RTF renderer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LomoType.Core;
using Xunit;

namespace LomoType.Tests
{
    /// <summary>The program joined as Main joins it, driven by a loopback phone and its own windows.</summary>
    public sealed class ProgramTests
    {
        /// <summary>
        /// One provider, id p1, with a display name, a default endpoint and a single credential
        /// field apiKey. The ASR tests embed it in their request JSON.
        /// </summary>
        private const string Providers =
            "[{\"id\":\"p1\",\"displayName\":\"Prov\",\"defaultEndpoint\":\"wss://x\"," +
            "\"credentialFields\":[{\"key\":\"apiKey\",\"label\":\"API key\"}]}]";

        /// <summary>
        /// ASR payloads go to Phone.Frame as raw bytes, so the JSON is UTF-8 encoded here.
        /// </summary>
        private static byte[] Json(string json) => Encoding.UTF8.GetBytes(json);

        [Fact]
        public void PairedPhoneTextReachesTheClipboard()
        {
            using (var app = JoinedProgram.Start())
            {
                string shown = null;
                // onCode runs before the phone sends the code, so the search of every open window
                // for a Label holding it checks that the program shows the code it generated.
                using (var phone = app.PairPhone("id", code =>
                    shown = app.WaitFor(() => app.OpenForms().SelectMany(JoinedProgram.Descendants)
                        .OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t == code))))
                {
                    Assert.NotNull(shown);
                    phone.SendText("hello from the phone");
                    // The equality fails if 5 s pass without the text reaching the Clipboard,
                    // because WaitForClipboard then returns whatever it last read.
                    Assert.Equal("hello from the phone", Phone.WaitForClipboard("hello from the phone"));
                }
            }
        }

        [Fact]
        public void HotkeyPageSavesACapturedWinKAndRefusesAPlainKey()
        {
            using (var app = JoinedProgram.Start())
            {
                // The hotkey page is the first tab of the TabControl that is the settings window's
                // first control. The test depends on that layout.
                var page = app.OnUi(() => ((TabControl)app.Settings.Controls[0]).TabPages[0]);
                var controls = app.OnUi(() => JoinedProgram.Descendants(page).ToList());
                // Single requires exactly one TextBox and one Apply button on the page. The status
                // label is found by its idle text, so it must still show that text when the test
                // starts.
                var box = controls.OfType<TextBox>().Single();
                var apply = controls.OfType<RoundedButton>().Single(b => b.Text == Strings.Get("hotkey_apply"));
                var status = controls.OfType<Label>().Single(l => l.Text == Strings.Get("hotkey_status_idle"));

                // Press calls the protected key handlers by reflection, LWin then K down and then
                // up in reverse, so the box sees the events real keystrokes raise.
                app.Press(box, Keys.LWin, Keys.K);
                Assert.Equal("Win+K", app.OnUi(() => box.Text));
                app.OnUi(apply.PerformClick);
                Assert.Equal(Strings.Get("hotkey_status_apply_success"), app.OnUi(() => status.Text));
                // The hotkey is read back from the file on disk, proving Apply saved it and did
                // not only change memory.
                Assert.Equal("Win+K", AppConfig.Load(app.Config.ConfigFilePath).Hotkey.ToDisplayString());

                // A plain K is shown in the box but refused on Apply: the status reads invalid and
                // the saved hotkey stays Win+K.
                app.Press(box, Keys.K);
                Assert.Equal("K", app.OnUi(() => box.Text));
                app.OnUi(apply.PerformClick);
                Assert.Equal(Strings.Get("hotkey_status_invalid"), app.OnUi(() => status.Text));
                Assert.Equal("Win+K", AppConfig.Load(app.Config.ConfigFilePath).Hotkey.ToDisplayString());
            }
        }

        [Fact]
        public void ManifestIsNewerOnlyForAParsableHigherVersion()
        {
            // Versions compare part by part as numbers, so 1.10.0 is newer than 1.2.3 even though
            // it sorts lower as text. Equal and lower versions give false.
            var current = new Version(1, 2, 3);
            Assert.True(new UpdateManifest { version = "1.10.0" }.IsNewerThan(current, out var latest));
            Assert.Equal(new Version(1, 10, 0), latest);
            Assert.False(new UpdateManifest { version = "1.2.3" }.IsNewerThan(current, out _));
            Assert.False(new UpdateManifest { version = "1.1.9" }.IsNewerThan(current, out _));
            // Unparsable text such as "v2" gives false and leaves latest null; empty text and a
            // missing version give false as well.
            Assert.False(new UpdateManifest { version = "v2" }.IsNewerThan(current, out latest));
            Assert.Null(latest);
            Assert.False(new UpdateManifest { version = "" }.IsNewerThan(current, out _));
            Assert.False(new UpdateManifest().IsNewerThan(current, out _));
        }

        [Fact]
        public void InstallRefusesADownloadThatTheManifestGivesNoHashFor()
        {
            // The fourth part, taken from the tick count and kept in 0..32767, makes a target name
            // unlikely to be left by an earlier run. The final File.Exists then only sees a file
            // this run wrote.
            var version = new Version(9, 9, 9, Environment.TickCount & 0x7fff);
            string source = Path.GetTempFileName();
            // The test checks that no installer file appears at this path after the refusal.
            string target = Path.Combine(Path.GetTempPath(), "LomoType-Setup-" + version + ".exe");
            File.WriteAllText(source, "not an installer");
            try
            {
                using (var app = JoinedProgram.Start())
                {
                    // The manifest points at a local text file through a file URL and gives no
                    // hash, so the download can be read but not verified.
                    var window = app.OnUi(() => new UpdateWindow(new UpdateManifest { url = new Uri(source).AbsoluteUri }, version));
                    // Shown from the message loop, as UpdateService shows it: Mono's missing
                    // HideCaret then reaches Application.ThreadException, not this thread.
                    app.Settings.BeginInvoke((Action)window.Show);
                    var install = app.OnUi(() => JoinedProgram.Descendants(window).OfType<RoundedButton>().Single());
                    app.OnUi(() =>
                    {
                        // Mono's WindowsFormsSynchronizationContext posts to the thread that made
                        // the first one, an earlier test's; the download reports to this one.
                        SynchronizationContext.SetSynchronizationContext(new PostToControl(app.Settings));
                        install.PerformClick();
                    });
                    // The refusal appears as a window titled with the update_error_title string.
                    // Closing it must also close and dispose the update window.
                    var error = app.WaitFor(() => app.OpenForms().FirstOrDefault(f => f.Text == Strings.Get("update_error_title")));
                    Assert.NotNull(error);
                    app.OnUi(error.Close);
                    Assert.True(app.WaitForClosed(window));
                    Assert.False(File.Exists(target));
                }
            }
            finally { File.Delete(source); }
        }

        [Fact]
        public void ChangelogMarkdownBecomesRtfFormatting()
        {
            // One input holds each construct the renderer handles: a heading, italic, bold,
            // strikethrough, inline code, bullet and numbered lists, and a fenced block.
            string rtf = ChangelogRtfRenderer.Render(
                "# Title\n\nplain *it* **bold** ~~gone~~ `tick`\n\n- one\n- two\n\n1. first\n2. second\n\n```\nvar x\n```\n");
            Assert.StartsWith("{\\rtf1", rtf);
            Assert.EndsWith("}", rtf);
            // The font table declares Consolas as f1; inline code and code blocks switch to it and
            // f0 switches back.
            Assert.Contains("{\\f1 Consolas;}", rtf);
            Assert.Contains("\\b Title\\b0\n\\par", rtf);
            Assert.Contains("plain \\i it\\i0  \\b bold\\b0  \\strike gone\\strike0  \\f1 tick\\f0 ", rtf);
            Assert.Contains("\\u8226?  one\\par", rtf);
            Assert.Contains("\\u8226?  two\\par", rtf);
            Assert.Contains("1. first\\par", rtf);
            Assert.Contains("2. second\\par", rtf);
            Assert.Contains("\\f1 var x\\f0 ", rtf);
            // Markdown syntax itself never leaks into the RTF.
            Assert.DoesNotContain("*", rtf);
            Assert.DoesNotContain("~", rtf);
            Assert.DoesNotContain("```", rtf);
            Assert.DoesNotContain("# ", rtf);
        }

        [Fact]
        public void ChangelogEscapesWhatRtfReserves()
        {
            string rtf = ChangelogRtfRenderer.Render("C:\\dir {1,2} } caf\u00e9 \u4e2d\n\n```\nif (x) { y(); }\n```\n");
            Assert.Contains("C:\\\\dir \\{1,2\\} \\} caf\\u233? \\u20013?\\par", rtf);
            Assert.Contains("\\f1 if (x) \\{ y(); \\}\\f0 ", rtf);
            // The body is plain 7-bit text, as RTF requires.
            Assert.True(rtf.All(ch => ch < 128));
            // Null is rendered like empty text, and empty text yields no paragraph break.
            Assert.Equal(ChangelogRtfRenderer.Render(null), ChangelogRtfRenderer.Render(""));
            Assert.DoesNotContain("\\par", ChangelogRtfRenderer.Render(""));
        }

        [Fact]
        public void AsrRequestOpensTheDialogAndSendAnswersWithTheForm()
        {
            using (var app = JoinedProgram.Start())
            using (var phone = app.PairPhone("asr-send"))
            {
                // The request carries an id, the providers list and a filled form; the dialog
                // opens modal on the UI thread.
                phone.SendRaw(Phone.Frame(ControlMessageType.AsrFormRequest, Json("{\"id\":\"r1\",\"providers\":" + Providers +
                    ",\"form\":{\"name\":\"Mine\",\"provider\":\"p1\",\"endpoint\":\"wss://y\",\"apiKey\":\"k\"}}")));
                var dialog = app.WaitForDialog();
                Assert.NotNull(dialog);
                var send = app.OnUi(() => JoinedProgram.Descendants(dialog).OfType<RoundedButton>()
                    .Single(b => b.Text == Strings.Get("asr_send_button")));
                // Send answers with one AsrFormResponse whose JSON echoes the request id. Each
                // value is raw JSON text, so Unquote strips its quotes before comparing.
                app.OnUi(send.PerformClick);

                var response = JsonCodec.ParseObject(phone.Expect(ControlMessageType.AsrFormResponse).Text);
                Assert.Equal("r1", JsonCodec.Unquote(response["id"]));
                var form = JsonCodec.ParseObject(response["form"]);
                Assert.Equal("Mine", JsonCodec.Unquote(form["name"]));
                Assert.Equal("p1", JsonCodec.Unquote(form["provider"]));
                Assert.Equal("wss://y", JsonCodec.Unquote(form["endpoint"]));
                Assert.Equal("k", JsonCodec.Unquote(form["apiKey"]));
                // After sending, the dialog must close and be disposed.
                Assert.True(app.WaitForClosed(dialog));
            }
        }

        [Fact]
        public void AsrCancelFromThePhoneClosesSilentlyAndNoProvidersIsCancelledAtOnce()
        {
            using (var app = JoinedProgram.Start())
            using (var phone = app.PairPhone("asr-cancel"))
            {
                phone.SendRaw(Phone.Frame(ControlMessageType.AsrFormRequest, Json("{\"id\":\"r2\",\"providers\":" + Providers + "}")));
                var dialog = app.WaitForDialog();
                Assert.NotNull(dialog);
                // A new profile keeps the provider's default name and endpoint.
                var texts = app.OnUi(() => JoinedProgram.Descendants(dialog).OfType<TextBox>().Select(t => t.Text).ToList());
                Assert.Contains("Prov 1", texts);
                Assert.Contains("wss://x", texts);
                // The cancel refers to the open request by its id r2.
                phone.SendRaw(Phone.Frame(ControlMessageType.AsrFormCancel, Json("{\"id\":\"r2\"}")));
                Assert.True(app.WaitForClosed(dialog));
                // The phone cancelled it: the PC echoes nothing back.
                Assert.Throws<TimeoutException>(() => phone.Expect(ControlMessageType.AsrFormCancel, 1000));

                // An empty providers list leaves nothing to edit: the PC replies with an
                // AsrFormCancel for r3 and opens no dialog.
                phone.SendRaw(Phone.Frame(ControlMessageType.AsrFormRequest, Json("{\"id\":\"r3\",\"providers\":[]}")));
                var cancel = JsonCodec.ParseObject(phone.Expect(ControlMessageType.AsrFormCancel).Text);
                Assert.Equal("r3", JsonCodec.Unquote(cancel["id"]));
                Assert.False(app.OnUi(() => app.OpenForms().OfType<AsrProfileEditDialog>().Any()));
            }
        }
    }

    /// <summary>Posts to the thread that owns the control.</summary>
    internal sealed class PostToControl : SynchronizationContext
    {
        private readonly Control _control;

        public PostToControl(Control control) => _control = control;

        /// <summary>
        /// BeginInvoke queues the callback on the control's thread, so posted continuations run in
        /// that control's message loop.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _control.BeginInvoke(d, state);
    }

    /// <summary>
    /// Program.Join on an STA thread of its own that then runs the message loop, as Main does; the
    /// settings window closes, and so stops the transports, on Dispose.
    /// </summary>
    internal sealed class JoinedProgram : IDisposable
    {
        /// <summary>
        /// The limit for each wait; Dispose allows twice this for the UI thread to end.
        /// </summary>
        private const int WaitMs = 5000;
        /// <summary>
        /// OnKeyDown and OnKeyUp are protected members of Control, so Press reaches them through
        /// reflection.
        /// </summary>
        private static readonly MethodInfo OnKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo OnKeyUp = typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lomotype-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collected by the ThreadException handler on the UI thread, since those exceptions never
        /// reach the test thread; Dispose asserts that the queue is empty.
        /// </summary>
        private readonly ConcurrentQueue<Exception> _uiErrors = new ConcurrentQueue<Exception>();
        private Thread _thread;
        private Exception _joinError;

        public AppConfig Config { get; private set; }
        public SettingsForm Settings { get; private set; }
        public LanServer Lan { get; private set; }

        public static JoinedProgram Start()
        {
            var app = new JoinedProgram();
            Directory.CreateDirectory(app._dir);
            // Port 0 lets the server pick a free port, read back as Lan.ActualPort. Update checks
            // are off, and the config file lives in this instance's temp folder.
            app.Config = new AppConfig { TcpPort = 0, AutoCheckUpdates = false, InputMode = 1, ConfigFilePath = Path.Combine(app._dir, "config.json") };
            // Set once Join has returned or failed, so Start never waits on the message loop,
            // which runs until the settings window closes.
            var ready = new ManualResetEventSlim();
            app._thread = new Thread(() =>
            {
                ThreadExceptionEventHandler log = (s, e) =>
                {
                    Logger.Error("UI thread exception", e.Exception);
                    // Under Mono the pairing window's Gdi32 call is missing: that one is expected.
                    if (!(e.Exception is EntryPointNotFoundException || e.Exception is DllNotFoundException))
                        app._uiErrors.Enqueue(e.Exception);
                };
                Application.ThreadException += log;
                try
                {
                    var joined = Program.Join(app.Config);
                    app.Settings = joined.Settings;
                    app.Lan = joined.Lan;
                    // Set before Application.Run, which blocks this thread until Settings closes.
                    ready.Set();
                    Application.Run(joined.Settings);
                }
                catch (Exception ex) { app._joinError = ex; }
                finally
                {
                    Application.ThreadException -= log;
                    // Set again here so that a failing Join also releases Start, which then throws
                    // with the stored error.
                    ready.Set();
                }
            }) { IsBackground = true, Name = "ProgramTests UI" };
            app._thread.SetApartmentState(ApartmentState.STA);
            app._thread.Start();
            // A timeout or an exception from Join fails Start, with the exception attached as the
            // inner exception.
            if (!ready.Wait(WaitMs) || app._joinError != null)
                throw new InvalidOperationException("Program.Join failed", app._joinError);
            Assert.True(app.Lan.IsRunning);
            Assert.NotEqual(0, app.Lan.ActualPort);
            return app;
        }

        /// <summary>
        /// Invoke blocks until the UI thread has run func, so its result and any exception come
        /// back to the caller.
        /// </summary>
        public T OnUi<T>(Func<T> func) => (T)Settings.Invoke(func);

        public void OnUi(Action action) => Settings.Invoke(action);

        /// <summary>Polls the probe on the UI thread until it gives non-null, or null after a few seconds.</summary>
        public T WaitFor<T>(Func<T> probe) where T : class
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(WaitMs);
            while (true)
            {
                T found = OnUi(probe);
                // At the deadline the last probe result is returned, so a caller sees null on
                // timeout.
                if (found != null || DateTime.UtcNow > deadline) return found;
                Thread.Sleep(50);
            }
        }

        /// <summary>The ASR dialog once it is shown modal, so that clicks and closes reach its modal loop.</summary>
        public AsrProfileEditDialog WaitForDialog() =>
            WaitFor(() => OpenForms().OfType<AsrProfileEditDialog>().FirstOrDefault(d => d.Visible && d.Modal));

        /// <summary>True once the dialog's ShowDialog has returned and the relay disposed it.</summary>
        public bool WaitForClosed(Form dialog) => WaitFor(() => dialog.IsDisposed ? "closed" : null) != null;

        /// <summary>The open windows; call on the UI thread.</summary>
        public List<Form> OpenForms() => Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();

        /// <summary>
        /// Depth-first, each control before its children; the root itself is not yielded.
        /// </summary>
        public static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in Descendants(c)) yield return d;
            }
        }

        /// <summary>Presses the keys in order, then releases them in reverse, as the control's own key events.</summary>
        public void Press(Control target, params Keys[] keys)
        {
            OnUi(() =>
            {
                foreach (var k in keys) OnKeyDown.Invoke(target, new object[] { new KeyEventArgs(k) });
                foreach (var k in Enumerable.Reverse(keys)) OnKeyUp.Invoke(target, new object[] { new KeyEventArgs(k) });
            });
        }

        /// <summary>
        /// A phone that connected to the LAN port and paired with the code the program generated;
        /// onCode runs with that code before the phone sends it.
        /// </summary>
        public Phone PairPhone(string deviceId, Action<string> onCode = null)
        {
            // Codes arrive through the server's event, possibly on another thread, so a
            // BlockingCollection hands them to this thread with a timeout.
            var codes = new BlockingCollection<string>();
            Action<string> capture = codes.Add;
            // The handler is attached before the phone connects, so the code raised in response to
            // DeviceId cannot be missed.
            Lan.PairingCodeGenerated += capture;
            var phone = new Phone(Lan.ActualPort);
            try
            {
                // A device id the fresh config does not know gets PairingRequired and makes the
                // server generate a code; sending that code back must give ok.
                phone.SendDeviceId(deviceId, "1", "name");
                phone.Expect(ControlMessageType.PairingRequired);
                Assert.True(codes.TryTake(out var code, WaitMs), "no pairing code was generated");
                onCode?.Invoke(code);
                phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = code });
                Assert.Equal("ok", phone.Expect(ControlMessageType.PairingResult).Text);
                return phone;
            }
            catch
            {
                // The caller never receives the phone on failure, so it is closed here before
                // rethrowing.
                phone.Dispose();
                throw;
            }
            finally { Lan.PairingCodeGenerated -= capture; }
        }



        public void Dispose()
        {
            try
            {
                // Close is posted rather than invoked, so a modal dialog left open cannot block
                // the test thread. Open ASR dialogs are closed first, and the settings close is
                // posted again so it runs after their modal loops return.
                if (Settings != null && !Settings.IsDisposed)
                {
                    // Closes what a failed test may have left open, then the settings window.
                    Settings.BeginInvoke((Action)(() =>
                    {
                        foreach (var dialog in OpenForms().OfType<AsrProfileEditDialog>()) dialog.Close();
                        Settings.BeginInvoke((Action)Settings.Close);
                    }));
                }
                // Closing Settings ends Application.Run. The asserts that follow check that this
                // stopped the LAN server and that no unexpected UI exception was queued.
                Assert.True(_thread.Join(WaitMs * 2), "the message loop did not end");
                Assert.False(Lan.IsRunning);
                Assert.Empty(_uiErrors);
            }
            finally
            {
                // The folder is removed even when an assert above fails; an IOException, such as
                // from a file still in use, just leaves it behind.
                try { Directory.Delete(_dir, true); } catch (IOException) { }
            }
        }
    }
}
