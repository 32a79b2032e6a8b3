/*
 * Unit tests for the settings file, the wire formats and small core helpers.
 * FormatAndSettingsTests writes AppConfig to a per-test temp folder and reads it back, both
 * through Serialize/Deserialize and through Save/Load. It also checks that PairingConfig keeps
 * pairing on while the paired list is empty and saves each change. ProtocolFormatTests round-trips
 * TCP frames, the photo payload, discovery packets and DeviceId text, and feeds MessageFramer byte
 * by byte and in joined chunks. CoreHelperTests pins JsonCodec's escaping and raw-value parsing,
 * hotkey text, the triple-tap window across a tick-count wrap, and the Strings locale fallback,
 * setting English back at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using LomoType;
using LomoType.Core;
using Xunit;

namespace LomoType.Tests
{
    /// <summary>The settings file and the pairing rule kept on top of it.</summary>
    public class FormatAndSettingsTests : IDisposable
    {
        // Created by AppConfig.Save on first write; removed after each test.
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lomotype-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test's
        /// folder is removed even when its asserts fail. The recursive delete also takes the nested
        /// "sub" folder.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void AppConfig_SavedSettingsAllComeBack()
        {
            // Values sit away from the defaults the next test shows (port 6000, update checks on,
            // delay 100, language "system"), so a field that is not written or not read shows up.
            // Ids and names carry quotes, backslashes, a tab and non-ASCII text to exercise the
            // JSON escaping.
            var original = new AppConfig
            {
                TcpPort = 7123,
                AutoStart = true,
                AutoDimBrightness = true,
                AutoCheckUpdates = false,
                PairingCodeEnabled = false,
                PairedDevices =
                {
                    new PairedDevice { Id = "id-\"1\"", Name = "张三的 \"手机\" C:\\path\\" },
                    new PairedDevice { Id = "back\\slash", Name = "Pixel 8\ttab" },
                },
                InputMode = 1,
                Hotkey = new HotkeySpec(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, (uint)Keys.K),
                InputSuffixPreset = InputSuffixPreset.CtrlEnter,
                InputSuffixDelay = 250,
                AppLanguage = "zh-TW",
                DeveloperMode = true,
            };
            // The parent folder does not exist yet: Save must create it.
            string path = Path.Combine(_dir, "sub", "config.json");
            original.Save(path);

            // The same assertions run twice: once on an in-memory Serialize/Deserialize round trip
            // and once on the file that Save wrote and Load read back. A fault in either path
            // fails the test.
            foreach (var back in new[] { AppConfig.Deserialize(original.Serialize()), AppConfig.Load(path) })
            {
                Assert.Equal(7123, back.TcpPort);
                Assert.True(back.AutoStart);
                Assert.True(back.AutoDimBrightness);
                Assert.False(back.AutoCheckUpdates);
                Assert.False(back.PairingCodeEnabled);
                // Select keeps list order, so these asserts also check that devices come back in
                // the order they were added.
                Assert.Equal(new[] { "id-\"1\"", "back\\slash" }, back.PairedDevices.Select(d => d.Id));
                Assert.Equal(new[] { "张三的 \"手机\" C:\\path\\", "Pixel 8\ttab" }, back.PairedDevices.Select(d => d.Name));
                Assert.Equal(1, back.InputMode);
                // Modifiers is a flags value; equality needs exactly Ctrl and Shift set, with no
                // other flag.
                Assert.Equal(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, back.Hotkey.Modifiers);
                Assert.Equal((uint)Keys.K, back.Hotkey.MainKey);
                Assert.Equal(InputSuffixPreset.CtrlEnter, back.InputSuffixPreset);
                Assert.Equal(250, back.InputSuffixDelay);
                Assert.Equal("zh-TW", back.AppLanguage);
                Assert.True(back.DeveloperMode);
            }
        }

        [Fact]
        public void AppConfig_BadValuesKeepTheirDefaults()
        {
            // Each key holds one kind of fault: a string where a number goes, a bare word that is
            // no JSON literal, an empty id, a repeated id, a device with no name, a hotkey with no
            // modifier, an unknown preset name, a fraction where an integer goes, and an
            // unaccepted language. None of these may make the whole object fail to load.
            var cfg = AppConfig.Deserialize(@"{
                ""tcpPort"": ""abc"",
                ""autoCheckUpdates"": maybe,
                ""pairedDevices"": [
                    { ""id"": """", ""name"": ""no id"" },
                    { ""id"": ""p1"", ""name"": ""first"" },
                    { ""id"": ""p1"", ""name"": ""second"" },
                    { ""id"": ""p2"" }
                ],
                ""inputMode"": 1,
                ""hotkey"": { ""modifiers"": 0, ""mainKey"": 75 },
                ""inputSuffixPreset"": ""NoSuchPreset"",
                ""inputSuffixDelay"": 1.5,
                ""appLanguage"": ""fr""
            }");

            // 6000 and true are the defaults that the bad port and the bad update flag fall back
            // to.
            Assert.Equal(6000, cfg.TcpPort);
            Assert.True(cfg.AutoCheckUpdates);
            // Empty id dropped, repeated id keeps the first entry, a missing name shows the id.
            Assert.Equal(new[] { "p1", "p2" }, cfg.PairedDevices.Select(d => d.Id));
            // The second p1 entry, named "second", is dropped, and p2 has no name, so it takes its
            // id "p2" as its name.
            Assert.Equal(new[] { "first", "p2" }, cfg.PairedDevices.Select(d => d.Name));
            // A good value next to the bad ones is still applied.
            Assert.Equal(1, cfg.InputMode);
            // A plain K with no modifier is no valid hotkey.
            Assert.Equal(HotkeySpec.Default.Modifiers, cfg.Hotkey.Modifiers);
            Assert.Equal(HotkeySpec.Default.MainKey, cfg.Hotkey.MainKey);
            // An unknown preset name falls back to None, and the non-integer delay 1.5 falls back
            // to 100.
            Assert.Equal(InputSuffixPreset.None, cfg.InputSuffixPreset);
            Assert.Equal(100, cfg.InputSuffixDelay);
            // "fr" is replaced by "system", while "zh-TW" in the previous test is kept as written.
            Assert.Equal("system", cfg.AppLanguage);

            // Text that is no JSON object gives a default config rather than an error.
            Assert.Equal(6000, AppConfig.Deserialize("not json").TcpPort);
        }

        /// <summary>
        /// PairingConfig works on an AppConfig and saves it to ConfigFilePath on each change. The
        /// rule under test: pairing can be switched off only while at least one device is paired.
        /// </summary>
        [Fact]
        public void PairingConfig_PairingStaysOnWhileNoDeviceIsPaired()
        {
            string path = Path.Combine(_dir, "config.json");
            var events = new List<bool>();

            // A loaded config with pairing off and no device is repaired at once.
            var repaired = new PairingConfig(new AppConfig { PairingCodeEnabled = false, ConfigFilePath = path });
            // The constructor turns the flag back on and saves, so the reloaded file shows it too.
            // No handler is attached yet, so this change never reaches events.
            Assert.True(repaired.PairingEnabled);
            Assert.True(AppConfig.Load(path).PairingCodeEnabled);

            // Whatever the default is, pairing is on after construction, so the assignment below
            // is a real attempt to turn it off.
            var cfg = new AppConfig { ConfigFilePath = path };
            var pairing = new PairingConfig(cfg);
            pairing.PairingEnabledChanged += on => events.Add(on);

            // With no paired device the assignment is ignored: the value stays true and no event
            // fires.
            pairing.PairingEnabled = false;
            Assert.True(pairing.PairingEnabled);
            Assert.Empty(events);

            // Adding a device lifts the rule, so the same assignment now holds, raises the first
            // event (false) and is written to the file.
            pairing.AddPairedDevice("p1", "Phone");
            pairing.PairingEnabled = false;
            Assert.False(pairing.PairingEnabled);
            Assert.False(AppConfig.Load(path).PairingCodeEnabled);

            // Removing the last device turns pairing back on by itself. RemovePairedDevice returns
            // true because p1 was found, and the shared AppConfig object changes as well. The
            // event fires with true, and the saved file holds both the flag and the emptied list.
            Assert.True(pairing.RemovePairedDevice("p1"));
            Assert.True(pairing.PairingEnabled);
            Assert.True(cfg.PairingCodeEnabled);
            Assert.Equal(new[] { false, true }, events);
            var saved = AppConfig.Load(path);
            Assert.True(saved.PairingCodeEnabled);
            Assert.Empty(saved.PairedDevices);
        }
    }

    /// <summary>The wire formats: TCP frames, the discovery packet and the DeviceId text.</summary>
    public class ProtocolFormatTests
    {

        /// <summary>
        /// Each type and text pair is written with ToBytes and read back with Parse. The texts
        /// cover multi-byte characters and the short ok/fail replies.
        /// </summary>
        [Theory]
        [InlineData(ControlMessageType.Text, "你好, world ✓")]
        [InlineData(ControlMessageType.DeviceId, "abc|1|Pixel")]
        [InlineData(ControlMessageType.PairingResult, "ok")]
        [InlineData(ControlMessageType.PairingResult, "fail")]
        [InlineData(ControlMessageType.SwitchResult, "ok")]
        [InlineData(ControlMessageType.SwitchResult, "fail")]
        public void TcpMessage_ParseReadsBackWhatToBytesWrote(ControlMessageType type, string text)
        {
            byte[] bytes = new TcpMessage { Type = type, Text = text }.ToBytes();

            // ToBytes lays out [type][length high][length low][payload], so bytes 1–2 hold the
            // frame length minus the 3-byte header. For example, a 300-byte payload gives 0x01
            // 0x2C and a 303-byte frame.
            Assert.Equal((byte)type, bytes[0]);
            Assert.Equal(bytes.Length - 3, bytes[1] << 8 | bytes[2]);
            var back = TcpMessage.Parse(bytes);
            Assert.Equal(type, back.Type);
            Assert.Equal(text, back.Text);
        }

        [Fact]
        public void InputSyncPhoto_ParseReadsBackTheBuiltPayload()
        {
            // Over 255 bytes, so both length fields need their high byte.
            var image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // 3000000000 is above int.MaxValue, so the size would not come back if it were read as
            // a signed 32-bit value.
            byte[] payload = TcpMessage.BuildInputSyncPhotoPayload(image, "截图 1.png", 3000000000L, 1920, 1080);

            // The payload is wrapped by Phone.Frame, the phone-side writer, rather than by
            // TcpMessage, so Parse is checked against the layout a phone produces.
            var msg = TcpMessage.Parse(Phone.Frame(ControlMessageType.InputSyncPhoto, payload));

            Assert.Equal(ControlMessageType.InputSyncPhoto, msg.Type);
            Assert.Equal(image, msg.PhotoBytes);
            Assert.Equal("截图 1.png", msg.PhotoFilename);
            Assert.Equal(3000000000L, msg.PhotoSize);
            Assert.Equal(1920, msg.PhotoWidth);
            Assert.Equal(1080, msg.PhotoHeight);
        }

        [Fact]
        public void MessageFramer_RebuildsFramesFromSplitAndJoinedChunks()
        {
            // MessageFramer buffers the bytes it is fed and raises MessageReady once per complete
            // frame, header included, as the comparisons with the ToBytes output show.
            var framer = new MessageFramer();
            var received = new List<byte[]>();
            framer.MessageReady += (s, f) => received.Add(f);

            byte[] text = new TcpMessage { Type = ControlMessageType.Text, Text = "héllo 世界" }.ToBytes();
            byte[] heartbeat = new TcpMessage { Type = ControlMessageType.Heartbeat }.ToBytes();
            byte[] longText = new TcpMessage { Type = ControlMessageType.Text, Text = new string('x', 300) }.ToBytes();

            // Bytes are fed one at a time, and the empty check before each feed proves no frame is
            // raised until its last byte arrives.
            for (int i = 0; i < text.Length; i++)
            {
                Assert.Empty(received);
                framer.Feed(new[] { text[i] });
            }
            Assert.Single(received);
            Assert.Equal(text, received[0]);

            // Two frames in one chunk; the last has an empty payload and ends the chunk.
            framer.Feed(longText.Concat(heartbeat).ToArray());
            // The 300-character text gives a length above 255, so the framer must combine both
            // length bytes. received still holds the first frame, hence 3.
            Assert.Equal(3, received.Count);
            Assert.Equal(longText, received[1]);
            Assert.Equal(heartbeat, received[2]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DiscoveryPacket_DeserializeReadsBackSerialize(bool pairing)
        {
            // The protocol version, address, port, a non-ASCII host name and both values of the
            // pairing flag go through Serialize and Deserialize.
            var packet = new DiscoveryPacket
            {
                ProtocolVersion = 3,
                Address = IPAddress.Parse("192.168.1.23"),
                TcpPort = 6000,
                HostName = "办公室-PC",
                PairingCodeEnabled = pairing,
            };

            var back = DiscoveryPacket.Deserialize(packet.Serialize());

            Assert.Equal(3, back.ProtocolVersion);
            Assert.Equal(IPAddress.Parse("192.168.1.23"), back.Address);
            Assert.Equal(6000, back.TcpPort);
            Assert.Equal("办公室-PC", back.HostName);
            Assert.Equal(pairing, back.PairingCodeEnabled);
        }

        [Fact]
        public void DiscoveryPacket_RejectsMalformedData()
        {
            // A valid packet, with defaults for its other fields, is the base each damaged copy
            // below is made from.
            byte[] good = new DiscoveryPacket { Address = IPAddress.Loopback, TcpPort = 6000, HostName = "pc" }.Serialize();
            Assert.NotNull(DiscoveryPacket.Deserialize(good));

            Assert.Null(DiscoveryPacket.Deserialize(null));
            // Cut to its first 11 bytes, just before the host-length byte used below, the packet
            // is refused with null rather than an exception.
            Assert.Null(DiscoveryPacket.Deserialize(good.Take(11).ToArray()));

            // Changing the first byte breaks the leading magic, which Deserialize checks before
            // anything else.
            byte[] wrongMagic = (byte[])good.Clone();
            wrongMagic[0] = (byte)'X';
            Assert.Null(DiscoveryPacket.Deserialize(wrongMagic));

            // Byte 11 holds the host name's length; claiming 3 bytes when only 2 follow must give
            // null instead of a read past the end.
            byte[] hostPastEnd = (byte[])good.Clone();
            hostPastEnd[11] = 3;   // "pc" is 2 bytes long
            Assert.Null(DiscoveryPacket.Deserialize(hostPastEnd));
        }

        /// <summary>
        /// DeviceId text is id|version|name. The name part may be absent, which leaves DeviceName
        /// empty and HasName false.
        /// </summary>
        [Theory]
        [InlineData("abc|1|Pixel 8", "abc", "1", "Pixel 8")]
        [InlineData("abc|1", "abc", "1", "")]
        public void DeviceIdPayload_SplitsIdVersionAndOptionalName(string text, string id, string version, string name)
        {
            var p = DeviceIdPayload.Parse(text);

            Assert.Equal(id, p.DeviceId);
            Assert.Equal(version, p.Version);
            Assert.Equal(name, p.DeviceName);
            Assert.Equal(name != "", p.HasName);
        }
    }

    /// <summary>JsonCodec, HotkeySpec, TripleTapTracker and the Strings tables.</summary>
    public class CoreHelperTests
    {
        /// <summary>
        /// Each value holds characters JSON must escape: quotes, backslashes, line breaks, tabs and
        /// other control characters below 0x20. The last value is non-ASCII text.
        /// </summary>
        [Theory]
        [InlineData("say \"hi\"")]
        [InlineData("C:\\dir\\")]
        [InlineData("line1\nline2\r\n\tend")]
        [InlineData("\u0001bell\u001f\b\f")]
        [InlineData("中文 é")]
        public void JsonCodec_UnquoteUndoesEscape(string value)
        {
            string escaped = JsonCodec.Escape(value);

            // The predicate form of DoesNotContain checks every char of the escaped text for a raw
            // control character.
            Assert.DoesNotContain(escaped, c => c < 0x20);
            Assert.Equal(value, JsonCodec.Unquote(escaped));
        }

        [Fact]
        public void JsonCodec_UnquoteDecodesUnicodeEscapes()
        {
            // Other writers may escape any character, in either hex case.
            Assert.Equal("中é/", JsonCodec.Unquote("\"\\u4e2d\\u00E9\\/\""));
        }

        /// <summary>
        /// ParseObject maps each key to the raw JSON text of its value, with quotes and nesting
        /// kept. The string holding , } and an escaped quote, and the ] } inside a nested string,
        /// check that delimiters inside strings never end a value early.
        /// </summary>
        [Fact]
        public void JsonCodec_ParseObjectKeepsRawValues()
        {
            var obj = JsonCodec.ParseObject(
                "{ \"s\": \"a,}\\\"b\", \"n\": 12, \"b\": true, \"o\": {\"k\": [1, {\"z\": \"]}\"}]}, \"a\": [1,2] }");

            // Keys come back in the order they were written.
            Assert.Equal(new[] { "s", "n", "b", "o", "a" }, obj.Keys);
            Assert.Equal("\"a,}\\\"b\"", obj["s"]);
            Assert.Equal("12", obj["n"]);
            Assert.Equal("true", obj["b"]);
            Assert.Equal("{\"k\": [1, {\"z\": \"]}\"}]}", obj["o"]);
            Assert.Equal("[1,2]", obj["a"]);

            // Anything but one complete object gives null: an array, plain text, text after the
            // closing brace, or an object cut off after a colon.
            Assert.Null(JsonCodec.ParseObject("[1, 2]"));
            Assert.Null(JsonCodec.ParseObject("not json"));
            Assert.Null(JsonCodec.ParseObject("{\"a\": 1} extra"));
            Assert.Null(JsonCodec.ParseObject("{\"a\": "));
        }

        [Fact]
        public void JsonCodec_ParseArrayGivesOneDictionaryPerObject()
        {
            // Elements that are not objects, here 5, are skipped, so three elements give two
            // dictionaries. Values stay raw, quotes included.
            var list = JsonCodec.ParseArray("[ {\"id\": \"a\"}, 5, {\"id\": \"b\", \"name\": \"B\"} ]");

            Assert.Equal(2, list.Count);
            Assert.Equal("\"a\"", list[0]["id"]);
            Assert.Equal("\"B\"", list[1]["name"]);
            // An object where an array is expected gives an empty list, not null.
            Assert.Empty(JsonCodec.ParseArray("{\"id\": \"a\"}"));
        }

        [Fact]
        public void HotkeySpec_DisplayStringNamesModifiersThenKey()
        {
            // Modifiers are named in a fixed order whatever order the flags were combined in:
            // Shift|Ctrl prints as Ctrl+Shift. The mouse side button prints as MouseX1.
            Assert.Equal("Ctrl+Win", HotkeySpec.Default.ToDisplayString());
            Assert.Equal("Ctrl+Shift+K", new HotkeySpec(HotkeyModifiers.Shift | HotkeyModifiers.Ctrl, (uint)Keys.K).ToDisplayString());
            Assert.Equal("Alt+MouseX1", new HotkeySpec(HotkeyModifiers.Alt, (uint)Keys.XButton1).ToDisplayString());
        }

        /// <summary>
        /// Text is valid only with a modifier and at least one more known part. In "Ctrl++" the
        /// plus key is that part, "Ctrl+Foo" names no known key, and a lone "Ctrl" or "K" has only
        /// one part.
        /// </summary>
        [Theory]
        [InlineData("Ctrl+Win", true)]
        [InlineData("Ctrl++", true)]
        [InlineData("Ctrl+Shift+K", true)]
        [InlineData("Alt+MouseX1", true)]
        [InlineData("", false)]
        [InlineData("Ctrl+Foo", false)]
        [InlineData("Ctrl", false)]
        [InlineData("K", false)]
        public void HotkeySpec_IsValidNeedsAModifierAndOneMorePart(string text, bool valid)
        {
            Assert.Equal(valid, HotkeySpec.IsValid(text));
        }

        [Fact]
        public void TripleTapTracker_CountsThreeTapsWithinTheWindow()
        {
            // The window is 500 and the run length 3; the values passed to Click and IsArmed are
            // tick counts in ms.
            var t = new TripleTapTracker(500, 3);

            // Taps at 1000, 1100 and 1200 all fall within 500 of the first, so the third returns
            // true.
            Assert.False(t.Click(1000));
            Assert.False(t.Click(1100));
            Assert.True(t.Click(1200));
            // After a completed run the count starts over.
            Assert.False(t.Click(1300));
            Assert.False(t.Click(1350));
            Assert.True(t.Click(1400));

            // A tap after the window is the first of a new run.
            Assert.False(t.Click(2000));
            Assert.False(t.Click(2100));
            // 2600 is 600 after 2000, the start of the run, so it opens a fresh run rather than
            // completing one. Only 2800, the third tap since 2600, returns true. The window is
            // measured from the first tap, not the last.
            Assert.False(t.Click(2600));
            Assert.False(t.Click(2700));
            Assert.True(t.Click(2800));
        }

        [Fact]
        public void TripleTapTracker_IsArmedOnlyInsideTheWindow()
        {
            var t = new TripleTapTracker(500, 3);
            // A tracker that has seen no tap is not armed.
            Assert.False(t.IsArmed(1000));

            t.Click(1000);
            // The window is inclusive: 500 after the first tap is still armed, 501 is not.
            Assert.True(t.IsArmed(1500));
            Assert.False(t.IsArmed(1501));

            t.Click(1100);
            t.Click(1200);
            // Completing a run disarms the tracker at once, even inside the window.
            Assert.False(t.IsArmed(1300));
        }

        [Fact]
        public void TripleTapTracker_WorksAcrossTickCountWrap()
        {
            var t = new TripleTapTracker(500, 3);

            // From int.MaxValue - 100 to int.MinValue + 100 is 201 steps once the subtraction
            // wraps, so elapsed time must be taken as a wrapping difference, not compared as plain
            // integers.
            Assert.False(t.Click(int.MaxValue - 100));
            Assert.True(t.IsArmed(int.MinValue + 100));    // 201 ms later
            Assert.False(t.IsArmed(int.MinValue + 500));   // 601 ms later
            // int.MinValue + 50 is 151 after the first tap and int.MinValue + 200 is 301, both
            // inside the window, so the third tap completes the run.
            Assert.False(t.Click(int.MinValue + 50));
            Assert.True(t.Click(int.MinValue + 200));
        }

        [Fact]
        public void Strings_FallBackToEnglishThenToTheKey()
        {
            try
            {
                // Strings holds one current locale shared by all tests, so the finally block sets
                // English back for the tests that follow.
                Strings.SetLocale("zh-CN");
                Assert.Equal("应用", Strings.Get("hotkey_apply"));
                // Every English key is also in the zh-CN table, so only an unknown key is left
                // to fall through: it comes back as itself.
                Assert.Equal("no_such_key", Strings.Get("no_such_key"));

                // A locale with no table of its own falls back to the English text.
                Strings.SetLocale("fr");
                Assert.Equal("Apply", Strings.Get("hotkey_apply"));
            }
            finally
            {
                Strings.SetLocale("en");
            }
        }
    }
}
