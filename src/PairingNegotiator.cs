using System;
using System.Collections.Generic;
using System.IO;

namespace LomoType
{
    /// <summary>
    /// Pairs a phone over any stream transport: reads its DeviceId (unless a takeover already read
    /// it), checks the protocol version and whether the device is paired, and otherwise has the
    /// phone send back the 4-digit code the PC shows.
    /// </summary>
    public class PairingNegotiator
    {
        private readonly PairingConfig _pairingConfig;
        private readonly string _transportLabel;
        private readonly Random _random = new Random();

        private volatile bool _cancelled;
        private volatile string _code;
        private Stream _stream;
        private readonly object _writeLock = new object();
        private readonly MessageFramer _framer = new MessageFramer();
        private readonly Queue<TcpMessage> _received = new Queue<TcpMessage>();

        public event Action<string> PairingCodeGenerated;
        public event Action PairingCodeRejected;

        public PairingNegotiator(PairingConfig pairingConfig, string transportLabel = "LAN")
        {
            _pairingConfig = pairingConfig;
            _transportLabel = transportLabel;
            _framer.MessageReady += (s, raw) =>
            {
                var msg = TcpMessage.Parse(raw);
                if (msg != null) _received.Enqueue(msg);
            };
        }

        /// <summary>
        /// Sends the quit type to the phone and closes the stream, so a blocked Read ends and
        /// Negotiate returns Cancelled.
        /// </summary>
        public void Cancel(ControlMessageType quitType)
        {
            _cancelled = true;
            try
            {
                Send(new TcpMessage { Type = quitType });
            }
            catch { }
            // Closed even when the write failed, so the blocked Read still ends.
            try { _stream?.Close(); } catch { }
        }

        /// <summary>A new code replaces the current one, which is refused from then on.</summary>
        public void RegenerateCode()
        {
            string code = _random.Next(0, 10000).ToString("D4");
            _code = code;
            PairingCodeGenerated?.Invoke(code);
        }

        public PairingResult Negotiate(Stream stream, string preconsumedDeviceId = null,
                                       string preconsumedVersion = null, string preconsumedDeviceName = null)
        {
            _stream = stream;
            try
            {
                string deviceId = preconsumedDeviceId;
                string version = preconsumedVersion;
                string deviceName = preconsumedDeviceName;
                if (deviceId == null)
                {
                    TcpMessage deviceIdMsg = ReadNext(stream, ControlMessageType.DeviceId);
                    if (deviceIdMsg == null) return End();
                    var payload = DeviceIdPayload.Parse(deviceIdMsg.Text);
                    deviceId = payload.DeviceId;
                    version = payload.Version;
                    deviceName = payload.DeviceName;
                }

                if (!ProtocolCompatibility.IsCompatible(version))
                {
                    Send(new TcpMessage { Type = ControlMessageType.VersionMismatch });
                    return new PairingResult(PairingOutcome.Failed);
                }
                if (_pairingConfig.IsDevicePaired(deviceId))
                    return new PairingResult(PairingOutcome.Accepted, deviceId, deviceName);
                if (!_pairingConfig.PairingEnabled)
                {
                    Send(new TcpMessage { Type = ControlMessageType.PairingDenied });
                    return new PairingResult(PairingOutcome.Failed);
                }

                RegenerateCode();
                Send(new TcpMessage { Type = ControlMessageType.PairingRequired });
                while (true)
                {
                    TcpMessage codeMsg = ReadNext(stream, ControlMessageType.PairingCode);
                    if (codeMsg == null) return End();
                    if (codeMsg.Text == _code)
                    {
                        Send(new TcpMessage { Type = ControlMessageType.PairingResult, Text = "ok" });
                        return new PairingResult(PairingOutcome.Accepted, deviceId, deviceName);
                    }
                    Send(new TcpMessage { Type = ControlMessageType.PairingResult, Text = "fail" });
                    PairingCodeRejected?.Invoke();
                }
            }
            catch (IOException) { }        // Cancel closed the stream, or the phone went away
            catch (ObjectDisposedException) { }
            return End();
        }

        private PairingResult End() =>
            new PairingResult(_cancelled ? PairingOutcome.Cancelled : PairingOutcome.Failed);

        /// <summary>The next frame of the given type; null once the stream ends or is cancelled.</summary>
        private TcpMessage ReadNext(Stream stream, ControlMessageType type)
        {
            var buf = new byte[4096];
            while (true)
            {
                while (_received.Count > 0)
                {
                    var msg = _received.Dequeue();
                    if (msg.Type == type) return msg;
                }
                if (_cancelled) return null;
                int n = stream.Read(buf, 0, buf.Length);
                if (n == 0) return null;
                var chunk = new byte[n];
                Array.Copy(buf, chunk, n);
                _framer.Feed(chunk);
            }
        }

        private void Send(TcpMessage msg)
        {
            lock (_writeLock)
            {
                var bytes = msg.ToBytes();
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }
    }
}
