using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LomoType;

namespace LomoType.Tests
{
    /// <summary>A phone played over loopback TCP: sends frames and reads what the PC sends back.</summary>
    internal sealed class Phone : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly NetworkStream _stream;
        private readonly MessageFramer _framer = new MessageFramer();
        private readonly BlockingCollection<TcpMessage> _inbox = new BlockingCollection<TcpMessage>();

        public Phone(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            _stream = _client.GetStream();
            _framer.MessageReady += (s, raw) =>
            {
                var msg = TcpMessage.Parse(raw);
                if (msg != null && msg.Type != ControlMessageType.Heartbeat) _inbox.Add(msg);
            };
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public void Send(TcpMessage msg) => SendRaw(msg.ToBytes());

        public void SendRaw(byte[] bytes) => _stream.Write(bytes, 0, bytes.Length);

        public void SendDeviceId(string id, string version = "1", string name = "Phone") =>
            Send(new TcpMessage { Type = ControlMessageType.DeviceId, Text = id + "|" + version + "|" + name });

        public void SendText(string text) => Send(new TcpMessage { Type = ControlMessageType.Text, Text = text });

        /// <summary>The next frame the PC sent (heartbeats skipped); it must be of the given type.</summary>
        public TcpMessage Expect(ControlMessageType type, int timeoutMs = 5000)
        {
            if (!_inbox.TryTake(out var msg, timeoutMs))
                throw new TimeoutException("expected " + type + ", got " + (_inbox.IsCompleted ? "a closed stream" : "nothing"));
            if (msg.Type != type)
                throw new InvalidOperationException("expected " + type + ", got " + msg.Type);
            return msg;
        }

        /// <summary>True once the PC closed the connection within the timeout, all frames read.</summary>
        public bool WaitClosed(int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!_inbox.IsCompleted && DateTime.UtcNow < deadline) Thread.Sleep(20);
            return _inbox.IsCompleted;
        }

        /// <summary>A frame as the phone writes it: [type][2-byte big-endian length][payload], the payload joined from the parts.</summary>
        public static byte[] Frame(ControlMessageType type, params byte[][] parts)
        {
            byte[] payload = parts.SelectMany(part => part).ToArray();
            var frame = new byte[3 + payload.Length];
            frame[0] = (byte)type;
            frame[1] = (byte)(payload.Length >> 8);
            frame[2] = (byte)payload.Length;
            payload.CopyTo(frame, 3);
            return frame;
        }

        /// <summary>
        /// The Clipboard's text once it equals expected, or its last text after 5 s; read on an STA
        /// thread of its own.
        /// </summary>
        public static string WaitForClipboard(string expected)
        {
            string text = null;
            var reader = new Thread(() =>
            {
                var deadline = DateTime.UtcNow.AddSeconds(5);
                do
                {
                    try { text = Clipboard.GetText(); } catch (Exception) { }
                    if (text == expected) return;
                    Thread.Sleep(50);
                } while (DateTime.UtcNow < deadline);
            }) { IsBackground = true };
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
            reader.Join(10000);
            return text;
        }

        private void ReadLoop()
        {
            var buf = new byte[4096];
            try
            {
                int n;
                while ((n = _stream.Read(buf, 0, buf.Length)) > 0)
                {
                    var chunk = new byte[n];
                    Array.Copy(buf, chunk, n);
                    _framer.Feed(chunk);
                }
            }
            catch (Exception) { }
            _inbox.CompleteAdding();
        }

        public void Dispose() => _client.Close();
    }
}
