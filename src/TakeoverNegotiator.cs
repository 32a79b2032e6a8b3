/*
 * Runs the first step of a connection handshake over any stream. Read feeds bytes through a
 * MessageFramer until a DeviceId message arrives, then checks the protocol version and pairing to
 * produce a TakeoverResult. Cancel may be called from another thread while Read is blocked: it
 * sets a volatile flag, sends a quit message under a write lock, and closes the stream Read stored
 * so the pending read ends. An end of stream, a cancellation or an I/O error before DeviceId
 * arrives all end as Cancelled.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LomoType
{
    /// <summary>
    /// 传输无关的握手辅助（LAN TCP 和 BT RFCOMM）。
    /// 读取对端的 DeviceId 消息，检查协议版本和配对状态。
    /// </summary>
    public class TakeoverNegotiator
    {
        private readonly PairingConfig _pairingConfig;
        private readonly string _transportLabel;

        private volatile bool _cancelled;
        private Stream _stream;
        private readonly object _writeLock = new object();

        public TakeoverNegotiator(PairingConfig pairingConfig, string transportLabel = "LAN")
        {
            _pairingConfig = pairingConfig;
            _transportLabel = transportLabel;
        }

        /// <summary>
        /// 中止谈判：把 quit 类型（PcQuit/Detach/OsSuspend/OsShutdown）发给对端，
        /// 再关闭流以解除阻塞的 Read()。
        /// 同时设 _cancelled，让 Read() 结束读取。
        /// </summary>
        public void Cancel(ControlMessageType quitType)
        {
            // Set before writing, so Read treats the I/O error caused by the coming close as a
            // cancellation.
            _cancelled = true;
            try
            {
                lock (_writeLock)
                {
                    var bytes = new TcpMessage { Type = quitType }.ToBytes();
                    // If Cancel runs before Read has stored a stream, this write throws and the
                    // exception is swallowed; the flag alone then stops Read at its first loop
                    // check.
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
            }
            catch { }
            // 写失败也关闭流，解除阻塞的 Read()
            try { _stream?.Close(); } catch { }
        }

        public TakeoverResult Read(Stream stream)
        {
            _stream = stream;

            try
            {
                var framer = new MessageFramer();
                TcpMessage deviceIdMsg = null;
                var gotDeviceId = new ManualResetEventSlim(false);

                framer.MessageReady += (s, raw) =>
                {
                    var msg = TcpMessage.Parse(raw);
                    if (msg != null && msg.Type == ControlMessageType.DeviceId)
                    {
                        deviceIdMsg = msg;
                        gotDeviceId.Set();
                    }
                };

                var buf = new byte[4096];
                // Messages other than DeviceId are ignored, and reading continues.
                while (!_cancelled && !gotDeviceId.IsSet)
                {
                    int n;
                    try { n = stream.Read(buf, 0, buf.Length); }
                    catch (IOException) when (_cancelled) { break; }
                    if (n == 0) break;
                    var chunk = new byte[n];
                    // Copies just the n bytes read, so the framer never sees stale buffer
                    // contents.
                    Array.Copy(buf, chunk, n);
                    framer.Feed(chunk);
                }

                if (deviceIdMsg != null)
                {
                    var payload = DeviceIdPayload.Parse(deviceIdMsg.Text);

                    if (!ProtocolCompatibility.IsCompatible(payload.Version))
                        return TakeoverResult.VersionMismatch();

                    // The version is checked first. A paired device is admitted even when pairing
                    // is disabled, and an unknown device only when pairing is enabled.
                    if (!_pairingConfig.PairingEnabled && !_pairingConfig.IsDevicePaired(payload.DeviceId))
                        return TakeoverResult.PairingDenied();

                    return TakeoverResult.Authorized(
                        payload.DeviceId, payload.Version, payload.DeviceName);
                }
            }
            catch (IOException) { }        // cancel() closed the stream — treat as cancellation
            catch (ObjectDisposedException) { }

            return TakeoverResult.Cancelled();
        }
    }

    /// <summary>
    /// 解析 <c>DeviceId|Version|DeviceName</c> 正文。
    /// </summary>
    public class DeviceIdPayload
    {
        public string DeviceId { get; private set; }
        public string Version  { get; private set; }
        public string DeviceName { get; private set; }      // 空串 = 对端不发 DeviceName

        public bool HasName => !string.IsNullOrEmpty(DeviceName);

        private DeviceIdPayload(string id, string version, string name)
        {
            DeviceId    = id;
            Version     = version;
            DeviceName  = name ?? "";
        }

        /// <summary>Parse wire payload "DeviceId|Version" or "DeviceId|Version|DeviceName"; absent fields default to empty.</summary>
        public static DeviceIdPayload Parse(string text)
        {
            // Example: "abc|1" gives an empty name, and "abc|1|Phone|x" drops the fourth part, so
            // a name containing '|' is cut short. Null text yields three empty fields, which then
            // fail the version check.
            var parts = (text ?? "").Split(new[] { '|' });
            var rawId = parts.Length > 0 ? parts[0] : "";
            var ver   = parts.Length > 1 ? parts[1] : "";
            var name  = parts.Length > 2 ? parts[2] : "";
            return new DeviceIdPayload(rawId, ver, name);
        }
    }
}
