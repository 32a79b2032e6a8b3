/*
 * Reassembles complete frames from byte chunks of any size, using a two-state machine whose
 * position is kept between calls to Feed. Feed copies header bytes until three are held and reads
 * the big-endian length. It then copies payload bytes until that many have arrived. EmitFrame
 * joins header and payload into a fresh array, raises MessageReady and returns to header reading,
 * so the rest of the same chunk is parsed as the next frame. Reset drops any partial frame.
 */
using System;

namespace LomoType
{
    /// <summary>
    /// 从字节流中重组 [1B type][2B length][NB payload] 消息。
    /// 处理粘包、拆包和慢速发送/突发发送。
    ///
    /// 用法：创建一次，每次 Read() 返回时调用 Feed()。
    /// 完整消息通过 MessageReady 事件送出。
    /// </summary>
    public class MessageFramer
    {
        private enum State { ReadHeader, ReadPayload }

        /// <summary>
        /// These fields persist across Feed calls, so a header or payload split over several reads
        /// resumes exactly where it stopped.
        /// </summary>
        private State _state = State.ReadHeader;
        private readonly byte[] _headerBuf = new byte[3];
        private int _headerOffset;
        private byte[] _payloadBuf;
        private int _payloadOffset;
        private int _payloadLen;

        /// <summary>
        /// 参数是完整的 [type][SHORT_length][payload] 原始字节，
        /// 可以传给 TcpMessage.Parse() 解析。注意：framer 不修改负载字节。
        /// </summary>
        public event EventHandler<byte[]> MessageReady;

        /// <summary>
        /// 消费收到的字节块。每次 NetworkStream.Read() 后调用。
        /// null 或空数据直接忽略。
        /// </summary>
        public void Feed(byte[] data)
        {
            if (data == null || data.Length == 0) return;

            var pos = 0;
            while (pos < data.Length)
            {
                if (_state == State.ReadHeader)
                {
                    // Example: with one header byte already held and a 10-byte chunk, needed is 2,
                    // so two bytes are copied and pos becomes 2.
                    var needed = 3 - _headerOffset;
                    var avail = data.Length - pos;
                    var toCopy = Math.Min(avail, needed);
                    Array.Copy(data, pos, _headerBuf, _headerOffset, toCopy);
                    _headerOffset += toCopy;
                    pos += toCopy;

                    if (_headerOffset < 3) return; // 需要更多数据

                    // The length is big-endian 16-bit, so payloads range from 0 to 65535 bytes;
                    // header bytes 0x05 0x01 0x02 give 258.
                    _payloadLen = (_headerBuf[1] << 8) | _headerBuf[2];
                    _payloadBuf = new byte[_payloadLen];
                    _payloadOffset = 0;
                    _state = State.ReadPayload;

                    // A zero-length frame has no payload to wait for, so it is emitted here;
                    // otherwise it would only be emitted once further bytes arrived.
                    if (_payloadLen == 0)
                        EmitFrame();
                    continue;
                }

                // State.ReadPayload
                {
                    var needed = _payloadLen - _payloadOffset;
                    var avail = data.Length - pos;
                    var toCopy = Math.Min(avail, needed);
                    Array.Copy(data, pos, _payloadBuf, _payloadOffset, toCopy);
                    _payloadOffset += toCopy;
                    pos += toCopy;

                    if (_payloadOffset < _payloadLen) return; // 需要更多数据

                    EmitFrame();
                }
            }
        }

        private void EmitFrame()
        {
            // Each frame gets a new array, so handlers may keep it while the framer goes on
            // reusing its header buffer.
            var frame = new byte[3 + _payloadLen];
            Array.Copy(_headerBuf, 0, frame, 0, 3);
            if (_payloadLen > 0)
                Array.Copy(_payloadBuf, 0, frame, 3, _payloadLen);

            // The handler runs synchronously inside Feed, and the rest of the current chunk is
            // parsed only after it returns.
            OnMessageReady(frame);

            _headerOffset = 0;
            _state = State.ReadHeader;
        }

        /// <summary>重置解析器到初始状态（如发生错误时）。</summary>
        public void Reset()
        {
            _state = State.ReadHeader;
            _headerOffset = 0;
            _payloadBuf = null;
            _payloadOffset = 0;
            _payloadLen = 0;
        }

        /// <summary>
        /// 处理收到的完整 [type][2B length][payload] 消息：触发 MessageReady 事件。
        /// </summary>
        protected virtual void OnMessageReady(byte[] frame)
        {
            MessageReady?.Invoke(this, frame);
        }
    }
}
