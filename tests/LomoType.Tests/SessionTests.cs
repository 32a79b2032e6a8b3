/*
 * Drives the pairing, session and delivery logic from the outside: each socket test builds a Rig
 * that wires PairingConfig, SessionManager, an InjectionQueue and one or two transports the way
 * the app joins them. It then connects Phone clients over loopback and asserts on the frames they
 * get back and on the events the transports raise. Those events land in blocking collections, so
 * assertions wait with a timeout instead of racing the server threads. The HeartbeatGuard and
 * SessionManager tests call those classes directly with explicit millisecond values and connection
 * names, without sockets. Every config is written under a per-instance temp folder that Dispose
 * removes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LomoType.Core;
using Xunit;

namespace LomoType.Tests
{
    /// <summary>
    /// Sessions as a phone sees them over loopback: pairing, reconnecting, refusals, takeover (also
    /// across transports), text and image delivery; and the rules of HeartbeatGuard and SessionManager.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait in this class (event takes, WaitUntil, task joins), so a
        /// broken server fails the test instead of hanging it.
        /// </summary>
        private const int WaitMs = 5000;
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets
        /// its own folder and saved configs never leak between tests.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "lomotype-session-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Cleanup is best effort: a file still held by a transport or a locked folder must not
            // turn a passing test into a failure.
            try { Directory.Delete(_root, true); } catch { }
        }

        // ---------------------------------------------------------------- pairing and text

        [Fact]
        public void NewDevice_PairsWithTheShownCode_ThenTextIsPastedWithTheSuffixAfterItsDelay()
        {
            // InputMode 1 is the mode that pastes, as the expected "^v" key shows; the Enter
            // suffix is to follow 300 ms after the paste.
            using var rig = new Rig(NewConfig(c => { c.InputMode = 1; c.InputSuffixPreset = InputSuffixPreset.Enter; c.InputSuffixDelay = 300; }));
            var phone = rig.LanPhone();

            phone.SendDeviceId("dev-1");
            phone.Expect(ControlMessageType.PairingRequired);
            string code = rig.TakeCode();

            // Sends a code that is always wrong but still four digits: "0427" becomes "0428", and
            // "9999" wraps through 10000 % 10000 to "0000".
            phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = ((int.Parse(code) + 1) % 10000).ToString("D4") });
            Assert.Equal("fail", phone.Expect(ControlMessageType.PairingResult).Text);
            // The rejection event is counted on a server thread, so the count is polled rather
            // than read once.
            WaitUntil(() => rig.Rejections == 1, "PairingCodeRejected raised once");

            phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = code });
            Assert.Equal("ok", phone.Expect(ControlMessageType.PairingResult).Text);
            WaitUntil(() => rig.Lan.ConnectedDeviceId == "dev-1", "session with dev-1");
            Assert.True(rig.Pairing.IsDevicePaired("dev-1"));
            // Reloading from disk proves the pairing was saved, not only kept in memory.
            Assert.Contains(AppConfig.Load(rig.ConfigPath).PairedDevices, d => d.Id == "dev-1");

            phone.SendText("hello 你好");
            Assert.Equal("hello 你好", rig.TakeText());
            var keys = rig.WaitKeys(2);
            Assert.Equal(new[] { "^v", "{ENTER}" }, keys.Select(k => k.Key));
            // Allows 50 ms of slack under the configured 300 ms, since timer and thread scheduling
            // can fire slightly early relative to the recorded stopwatch times.
            Assert.True(keys[1].Ms - keys[0].Ms >= 250, "suffix pressed " + (keys[1].Ms - keys[0].Ms) + " ms after the paste, expected about 300");
            Assert.Equal("hello 你好", Phone.WaitForClipboard("hello 你好"));
        }

        [Fact]
        public void RegeneratedCode_ReplacesTheShownOne()
        {
            using var rig = new Rig(NewConfig());
            var phone = rig.LanPhone();
            phone.SendDeviceId("dev-1");
            phone.Expect(ControlMessageType.PairingRequired);
            string oldCode = rig.TakeCode();

            string newCode;
            // A regenerated code can by chance equal the old one, which would make the "old code
            // fails" check meaningless, so regenerate until they differ; each round also drains
            // the code event.
            do
            {
                rig.Lan.RegeneratePairingCode();
                newCode = rig.TakeCode();
            } while (newCode == oldCode);
            phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = oldCode });
            Assert.Equal("fail", phone.Expect(ControlMessageType.PairingResult).Text);
            phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = newCode });
            Assert.Equal("ok", phone.Expect(ControlMessageType.PairingResult).Text);
            WaitUntil(() => rig.Lan.ConnectedDeviceId == "dev-1", "session with dev-1");
        }

        [Fact]
        public void TypedMode_SendsTheTextWithSendKeysSpecialsEscaped()
        {
            // InputMode 0 types the text as keystrokes instead of pasting it.
            using var rig = new Rig(NewConfig(c => c.InputMode = 0));
            var phone = rig.ConnectPaired("dev-1");

            phone.SendText("a+b^c%(d){e}[f]~");

            Assert.Equal("a+b^c%(d){e}[f]~", rig.TakeText());
            // Each SendKeys special (+ ^ % ~ ( ) { } [ ]) is wrapped in braces, so "a+b" goes out
            // as "a{+}b" and "{e}" as "{{}e{}}"; all of it arrives as a single key string.
            Assert.Equal(new[] { "a{+}b{^}c{%}{(}d{)}{{}e{}}{[}f{]}{~}" }, rig.WaitKeys(1).Select(k => k.Key));
        }

        [Fact]
        public void PairedDevice_ReconnectsWithoutACode()
        {
            using var rig = new Rig(NewConfig());
            var first = rig.LanPhone();
            first.SendDeviceId("dev-1");
            first.Expect(ControlMessageType.PairingRequired);
            first.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = rig.TakeCode() });
            Assert.Equal("ok", first.Expect(ControlMessageType.PairingResult).Text);
            first.Dispose();
            // Waiting for Idle matters: a connection that arrives while the old session still
            // counts as Connected would be handled as a takeover, not as a plain reconnect.
            WaitUntil(() => rig.Sessions.CurrentState == SessionState.Idle, "session ended after the phone left");

            var second = rig.LanPhone();
            second.SendDeviceId("dev-1");
            WaitUntil(() => rig.Lan.ConnectedDeviceId == "dev-1", "session with dev-1 without a code");
            second.SendText("again");

            Assert.Equal("again", rig.TakeText());
            // The first code was already taken, so an empty queue shows that the reconnect
            // generated no new pairing code.
            Assert.Empty(rig.Codes);
        }

        [Fact]
        public void RefusedProtocolVersion_GetsVersionMismatch()
        {
            using var rig = new Rig(NewConfig());
            var phone = rig.LanPhone();

            // Protocol version "99" is one the server refuses; the session must unwind to Idle
            // without pairing the device.
            phone.SendDeviceId("dev-1", "99", "name");

            phone.Expect(ControlMessageType.VersionMismatch);
            Assert.True(phone.WaitClosed(), "connection closed");
            WaitUntil(() => rig.Sessions.CurrentState == SessionState.Idle, "session back to Idle");
            Assert.False(rig.Pairing.IsDevicePaired("dev-1"));
        }

        [Fact]
        public void PairingCodeOff_UnknownDeviceIsDenied()
        {
            using var rig = new Rig(NewConfig());
            rig.Pairing.AddPairedDevice("known");
            // With pairing codes switched off, only devices already on the list can connect;
            // "known" is added so the list is not empty.
            rig.Pairing.PairingEnabled = false;
            var phone = rig.LanPhone();

            phone.SendDeviceId("stranger");

            phone.Expect(ControlMessageType.PairingDenied);
            Assert.True(phone.WaitClosed(), "connection closed");
            Assert.False(rig.Pairing.IsDevicePaired("stranger"));
        }

        // ---------------------------------------------------------------- takeover

        [Fact]
        public void Takeover_PairedSecondDeviceEvictsTheFirst()
        {
            using var rig = new Rig(NewConfig());
            var first = rig.ConnectPaired("dev-1");
            // Pairing dev-2 before it connects lets the takeover go ahead without a code.
            rig.Pairing.AddPairedDevice("dev-2");

            var second = rig.LanPhone();
            second.SendDeviceId("dev-2");

            // The evicted phone is told Bye before its connection closes, and the newcomer gets a
            // SwitchResult of "ok".
            first.Expect(ControlMessageType.Bye);
            Assert.Equal("ok", second.Expect(ControlMessageType.SwitchResult).Text);
            Assert.True(first.WaitClosed(), "first phone disconnected");
            second.SendText("from two");
            Assert.Equal("from two", rig.TakeText());
            Assert.Equal("dev-2", rig.Lan.ConnectedDeviceId);
        }

        [Fact]
        public void Takeover_PairingCodeOff_UnpairedDeviceIsRefused_FirstStays()
        {
            using var rig = new Rig(NewConfig());
            rig.Pairing.AddPairedDevice("dev-1");
            rig.Pairing.PairingEnabled = false;
            var first = rig.LanPhone();
            first.SendDeviceId("dev-1");
            WaitUntil(() => rig.Lan.ConnectedDeviceId == "dev-1", "session with dev-1");

            var second = rig.LanPhone();
            second.SendDeviceId("stranger");

            // A refused takeover answers the newcomer only; the existing session must keep
            // delivering text and stay Connected.
            Assert.Equal("fail", second.Expect(ControlMessageType.SwitchResult).Text);
            Assert.True(second.WaitClosed(), "refused phone disconnected");
            first.SendText("still here");
            Assert.Equal("still here", rig.TakeText());
            Assert.Equal(SessionState.Connected, rig.Sessions.CurrentState);
            Assert.False(rig.Pairing.IsDevicePaired("stranger"));
        }

        [Fact]
        public void Takeover_AcrossTransports_BluetoothDeviceEvictsTheLanOne()
        {
            // The two transports share one SessionManager, so a device on either one counts as the
            // single active session.
            using var rig = new Rig(NewConfig(), bluetooth: true);
            var first = rig.ConnectPaired("dev-lan");
            rig.Pairing.AddPairedDevice("dev-bt");

            var second = rig.BtPhone();
            second.SendDeviceId("dev-bt");

            first.Expect(ControlMessageType.Bye);
            Assert.Equal("ok", second.Expect(ControlMessageType.SwitchResult).Text);
            second.SendText("over bluetooth");
            Assert.Equal("over bluetooth", rig.TakeText());
            // Eviction across transports clears the LAN side's device id while the Bluetooth side
            // takes the session.
            Assert.Null(rig.Lan.ConnectedDeviceId);
            Assert.Equal("dev-bt", rig.Bt.ConnectedDeviceId);
        }

        [Fact]
        public void Negotiators_CancelEndsTheReadEvenWhenTheQuitFrameCannotBeWritten()
        {
            var pairing = new PairingConfig(NewConfig());
            var takeover = new TakeoverNegotiator(pairing);
            // Both negotiators must return Cancelled from Cancel even though writing their PcQuit
            // frame fails on the shut socket.
            Assert.Equal(TakeoverOutcome.Cancelled,
                CancelWhileReading(takeover.Read, () => takeover.Cancel(ControlMessageType.PcQuit)).Outcome);
            var pairer = new PairingNegotiator(pairing);
            Assert.Equal(PairingOutcome.Cancelled,
                CancelWhileReading(s => pairer.Negotiate(s), () => pairer.Cancel(ControlMessageType.PcQuit)).Outcome);
        }

        /// <summary>
        /// Reads on the PC end of a loopback connection whose sending side is shut, so that the
        /// quit frame fails, cancels once the read blocks, and gives what the read returned.
        /// </summary>
        private static T CancelWhileReading<T>(Func<Stream, T> read, Action cancel)
        {
            // Port 0 lets the OS pick a free loopback port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var phone = new TcpClient();
                phone.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using var pc = listener.AcceptTcpClient();
                // Shutting the PC side's sending half makes any write of the quit frame fail. The
                // phone never writes, so the read can only end through Cancel.
                pc.Client.Shutdown(SocketShutdown.Send);
                var reading = Task.Run(() => read(pc.GetStream()));
                // There is no signal for "the read is blocked", so a fixed pause gives the task
                // time to start reading before Cancel runs.
                Thread.Sleep(300); // the read has taken the stream and blocks
                cancel();
                Assert.True(reading.Wait(WaitMs), "the read ended after Cancel");
                // Result is safe to read here because Wait returned true, so the task has
                // finished.
                return reading.Result;
            }
            finally { listener.Stop(); }
        }

        // ---------------------------------------------------------------- images and Bluetooth

        [Fact]
        public void ImageChunks_AreJoinedInOrder()
        {
            using var rig = new Rig(NewConfig());
            var phone = rig.ConnectPaired("dev-1");

            // Image 7 is announced with the value 6 and format byte 2. Two continue frames of
            // three bytes each follow, then an end frame. All numbers are big-endian U32 values.
            phone.SendRaw(Phone.Frame(ControlMessageType.ImageStart, U32(7), U32(6), new byte[] { 2 }));
            phone.SendRaw(Phone.Frame(ControlMessageType.ImageContinue, U32(7), new byte[] { 1, 2, 3 }));
            phone.SendRaw(Phone.Frame(ControlMessageType.ImageContinue, U32(7), new byte[] { 4, 5, 6 }));
            phone.SendRaw(Phone.Frame(ControlMessageType.ImageEnd, U32(7)));

            Assert.True(rig.Images.TryTake(out var image, WaitMs), "ImageReceived raised");
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, image.Bytes);
            // The format byte from the start frame is passed through unchanged to ImageReceived.
            Assert.Equal(2, image.Format);
        }

        [Fact]
        public void Bluetooth_NewDevicePairsWithTheShownCode()
        {
            using var rig = new Rig(NewConfig(), bluetooth: true);
            var phone = rig.BtPhone();

            // Bluetooth runs the same pairing exchange as LAN: PairingRequired, a code event, then
            // PairingResult "ok".
            phone.SendDeviceId("bt-1");
            phone.Expect(ControlMessageType.PairingRequired);
            phone.Send(new TcpMessage { Type = ControlMessageType.PairingCode, Text = rig.TakeCode() });

            Assert.Equal("ok", phone.Expect(ControlMessageType.PairingResult).Text);
            WaitUntil(() => rig.Bt.ConnectedDeviceId == "bt-1", "Bluetooth session with bt-1");
            Assert.True(rig.Pairing.IsDevicePaired("bt-1"));
        }

        // ---------------------------------------------------------------- HeartbeatGuard

        [Fact]
        public void HeartbeatGuard_ShouldSendOnceNothingWasSentForTheInterval()
        {
            // Interval 5000 ms for sending keepalives, timeout 15000 ms before the peer counts as
            // dead.
            var guard = new HeartbeatGuard(5000, 15000);
            guard.OnFrameSent(1000);
            guard.OnFrameReceived(5999); // incoming traffic does not put off the keepalive

            Assert.False(guard.ShouldSend(5999));
            // Last send at 1000, so 1000 + 5000 = 6000 is the first moment a keepalive is due;
            // 5999 is one millisecond short.
            Assert.True(guard.ShouldSend(6000));
            guard.OnFrameSent(6000);
            // Sending at 6000 restarts the count: the next keepalive is due at 11000, not at
            // 10999.
            Assert.False(guard.ShouldSend(10999));
        }

        [Fact]
        public void HeartbeatGuard_PeerIsDeadOnceNothingWasReceivedForTheTimeout()
        {
            var guard = new HeartbeatGuard(5000, 15000);
            guard.OnFrameReceived(1000);
            guard.OnFrameSent(15999); // outgoing traffic does not keep the peer alive

            Assert.False(guard.IsPeerDead(15999));
            // Last receive at 1000, so the peer is dead from 1000 + 15000 = 16000; the send at
            // 15999 does not change that.
            Assert.True(guard.IsPeerDead(16000));
            guard.OnHeartbeatReceived(16000);
            // A heartbeat counts as received traffic: from 16000 the peer lives until 30999 and is
            // dead from 31000.
            Assert.False(guard.IsPeerDead(30999));
            // An ordinary frame at 31000 revives it just as well, keeping it alive until 45999.
            guard.OnFrameReceived(31000);
            Assert.False(guard.IsPeerDead(45999));
        }

        [Fact]
        public void HeartbeatGuard_CreatedLate_CountsFromTheFirstTimeItIsAsked()
        {
            var guard = new HeartbeatGuard(5000, 15000);

            // With nothing sent or received yet, the first query fixes the starting time at
            // 1,000,000. A send is then due at 1,005,000 and the peer is dead from 1,015,000,
            // rather than both being overdue at once.
            Assert.False(guard.ShouldSend(1_000_000));
            Assert.False(guard.IsPeerDead(1_000_000));
            Assert.True(guard.ShouldSend(1_005_000));
            Assert.True(guard.IsPeerDead(1_015_000));
        }

        // ---------------------------------------------------------------- SessionManager

        [Fact]
        public void SessionManager_IdleAcceptsWithPairingPerSetting()
        {
            var pairing = new PairingConfig(NewConfig());
            var sessions = new SessionManager(pairing);

            // With a fresh config, an Idle manager accepts a connection, asks for pairing and
            // moves straight to Connected.
            var withCode = sessions.OnNewConnection("a");
            Assert.True(withCode.Accept && withCode.RequiresPairing && !withCode.IsTakeover);
            Assert.Equal(SessionState.Connected, sessions.CurrentState);

            sessions.ForceReset();
            Assert.Equal(SessionState.Idle, sessions.CurrentState);
            // TryRequirePairing only succeeds from the state a new connection leaves behind, so
            // after ForceReset to Idle it returns false and changes nothing.
            Assert.False(sessions.TryRequirePairing()); // the state moved on: no pairing from Idle
            Assert.Equal(SessionState.Idle, sessions.CurrentState);

            pairing.AddPairedDevice("known");
            pairing.PairingEnabled = false;
            var withoutCode = sessions.OnNewConnection("a");
            // With pairing off and a device already on the list, the manager accepts "a" without
            // asking for a code.
            Assert.True(withoutCode.Accept && !withoutCode.RequiresPairing && !withoutCode.IsTakeover);
        }

        [Fact]
        public void SessionManager_DuringASessionTakeover_WhileNegotiatingNeither()
        {
            var sessions = new SessionManager(new PairingConfig(NewConfig()));
            sessions.OnNewConnection("a");
            Assert.True(sessions.TryRequirePairing());
            // While pairing is in progress a second connection gets neither accept nor takeover,
            // and the state stays AwaitingPairing.
            AssertRefused(sessions.OnNewConnection("b"));
            Assert.Equal(SessionState.AwaitingPairing, sessions.CurrentState);
            Assert.True(sessions.TryCompletePairing());

            var takeover = sessions.OnNewConnection("b");
            // Once Connected, a new connection starts a takeover instead of being accepted
            // outright, moving the state to AwaitingTakeover.
            Assert.True(takeover.IsTakeover && !takeover.Accept);
            Assert.Equal(SessionState.AwaitingTakeover, sessions.CurrentState);
            AssertRefused(sessions.OnNewConnection("c"));
            // During a takeover further connections are refused and pairing cannot be started.
            Assert.False(sessions.TryRequirePairing());

            sessions.OnTakeoverResolved(false);
            Assert.Equal(SessionState.Connected, sessions.CurrentState);
            sessions.OnNewConnection("c");
            // Both outcomes end in Connected: false keeps the old session and true hands the
            // session to the newcomer.
            sessions.OnTakeoverResolved(true);
            Assert.Equal(SessionState.Connected, sessions.CurrentState);
        }

        private static void AssertRefused(SessionAction action) =>
            Assert.True(!action.Accept && !action.RequiresPairing && !action.IsTakeover, "neither accepted nor a takeover");

        // ---------------------------------------------------------------- helpers

        /// <summary>A config saved in this test's temp folder.</summary>
        private AppConfig NewConfig(Action<AppConfig> configure = null)
        {
            // A fresh subfolder for each config keeps two configs in one test from sharing a file.
            var config = new AppConfig { ConfigFilePath = Path.Combine(_root, Guid.NewGuid().ToString("N"), "config.json") };
            configure?.Invoke(config);
            return config;
        }

        private static void WaitUntil(Func<bool> condition, string what, int timeoutMs = WaitMs)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Assert.Fail throws, ending the loop with a message that names what never
                // happened.
                if (clock.ElapsedMilliseconds > timeoutMs) Assert.Fail("timed out waiting for: " + what);
                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// Big-endian: 7 becomes { 0, 0, 0, 7 }.
        /// </summary>
        private static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };


        /// <summary>
        /// The parts joined as Program.Join joins them, with a key-recording InjectionQueue, the
        /// LAN transport on a free port and, when asked, the Bluetooth stand-in on another.
        /// </summary>
        private sealed class Rig : IDisposable
        {
            public readonly AppConfig Config;
            public readonly string ConfigPath;
            public readonly PairingConfig Pairing;
            public readonly SessionManager Sessions;
            public readonly InjectionQueue Queue;
            public readonly LanServer Lan;
            public readonly BluetoothServer Bt;
            /// <summary>
            /// Pairing codes in the order the transports raised them; tests take from here with a
            /// timeout.
            /// </summary>
            public readonly BlockingCollection<string> Codes = new BlockingCollection<string>();
            public readonly BlockingCollection<(byte[] Bytes, byte Format)> Images = new BlockingCollection<(byte[], byte)>();
            private readonly BlockingCollection<string> _texts = new BlockingCollection<string>();
            /// <summary>
            /// The key callback can run off the test thread, so every access to this list takes its
            /// lock. Times come from _clock so gaps between keys can be measured.
            /// </summary>
            private readonly List<(string Key, long Ms)> _keys = new List<(string, long)>();
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private readonly List<Phone> _phones = new List<Phone>();
            /// <summary>
            /// Free loopback port for the Bluetooth transport; zero when the rig has no Bluetooth.
            /// </summary>
            private readonly int _btPort;
            private int _rejections;

            /// <summary>
            /// Incremented with Interlocked from server threads; Volatile.Read gives the polling
            /// test thread the latest value.
            /// </summary>
            public int Rejections => Volatile.Read(ref _rejections);

            public Rig(AppConfig config, bool bluetooth = false)
            {
                Config = config;
                ConfigPath = Config.ConfigFilePath;
                Pairing = new PairingConfig(Config);
                Sessions = new SessionManager(Pairing);
                // The callback records each key string the queue would send instead of pressing
                // it, together with the elapsed time.
                Queue = new InjectionQueue(Config, key => { lock (_keys) _keys.Add((key, _clock.ElapsedMilliseconds)); });
                // Port 0 asks for any free port; ActualPort reports the one in use.
                Lan = new LanServer(Sessions, Pairing, Queue, 0);
                Hook(Lan);
                if (bluetooth)
                {
                    Bt = new BluetoothServer(Sessions, Pairing, Queue);
                    Hook(Bt);
                    // Each transport can see the device the other one holds, and asks the other to
                    // evict its client when a takeover wins. Without this, a Bluetooth device
                    // could not replace a LAN one.
                    Lan.GetOtherTransportConnectedDeviceId = () => Bt.ConnectedDeviceId;
                    Bt.GetOtherTransportConnectedDeviceId = () => Lan.ConnectedDeviceId;
                    Lan.PreemptionEvictionNeeded += Bt.EvictActiveClient;
                    Bt.PreemptionEvictionNeeded += Lan.EvictActiveClient;
                }

                try
                {
                    Lan.Start();
                    Assert.True(Lan.IsRunning && Lan.ActualPort > 0, "LAN transport started");
                    if (bluetooth)
                    {
                        // Binds and releases a listener only to learn a free port number for the
                        // Bluetooth transport.
                        var probe = new TcpListener(IPAddress.Loopback, 0);
                        probe.Start();
                        _btPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                        probe.Stop();
                        // The port is passed through LOMOTYPE_BT_PORT only around Bt.Start, and
                        // cleared in finally so later rigs do not inherit it.
                        Environment.SetEnvironmentVariable("LOMOTYPE_BT_PORT", _btPort.ToString());
                        try { Bt.Start(); }
                        finally { Environment.SetEnvironmentVariable("LOMOTYPE_BT_PORT", null); }
                        Assert.True(Bt.IsRunning, "Bluetooth stand-in started");
                    }
                }
                catch
                {
                    // A constructor that throws gives the caller nothing to dispose, since using
                    // only disposes a finished object, so already started parts are torn down
                    // here.
                    Dispose();
                    throw;
                }
            }

            private void Hook(TransportSessionShell t)
            {
                // Every transport feeds the same collections, so tests need not care which one
                // raised an event.
                t.PairingCodeGenerated += Codes.Add;
                t.PairingCodeRejected += () => Interlocked.Increment(ref _rejections);
                t.TextReceived += _texts.Add;
                t.ImageReceived += (bytes, format) => Images.Add((bytes, format));
            }

            public Phone LanPhone() => Track(new Phone(Lan.ActualPort));

            public Phone BtPhone() => Track(new Phone(_btPort));

            private Phone Track(Phone phone)
            {
                // Tracked phones are closed by Dispose, including phones a test has already
                // disposed itself.
                _phones.Add(phone);
                return phone;
            }

            /// <summary>A phone of a device already paired, in session on the LAN transport.</summary>
            public Phone ConnectPaired(string id)
            {
                // Pairing first means SendDeviceId leads straight to a session with no code
                // exchange.
                Pairing.AddPairedDevice(id);
                var phone = LanPhone();
                phone.SendDeviceId(id);
                // The method returns only once the LAN transport reports the session, so text sent
                // next goes into a live session.
                WaitUntil(() => Lan.ConnectedDeviceId == id, "session with " + id);
                return phone;
            }

            public string TakeCode()
            {
                // Fails the test if no code arrives within WaitMs; a default value is never
                // returned.
                Assert.True(Codes.TryTake(out var code, WaitMs), "PairingCodeGenerated raised");
                return code;
            }

            public string TakeText()
            {
                Assert.True(_texts.TryTake(out var text, WaitMs), "TextReceived raised");
                return text;
            }

            public List<(string Key, long Ms)> WaitKeys(int count)
            {
                // Waits for at least count entries; more are allowed here so the caller's exact
                // comparison can catch them.
                WaitUntil(() => { lock (_keys) return _keys.Count >= count; }, count + " key presses");
                // Extra keys after the expected ones would arrive shortly after; the pause lets
                // them into the snapshot so assertions on the exact sequence fail.
                Thread.Sleep(50); // a key press past the expected ones would show up here
                // Hands back a copy so later presses cannot change what the caller is checking.
                lock (_keys) return _keys.ToList();
            }

            public void Dispose()
            {
                // Phones close first, then transports stop and are disposed, and the queue they
                // were given goes last.
                foreach (var phone in _phones) phone.Dispose();
                foreach (var t in new TransportSessionShell[] { Lan, Bt })
                {
                    // Bt is null when the rig was built without Bluetooth.
                    if (t == null) continue;
                    t.Stop();
                    t.Dispose();
                }
                Queue.Dispose();
            }
        }
    }
}
