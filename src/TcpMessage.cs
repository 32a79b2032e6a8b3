/*
 * Converts between typed control messages and the [type][2-byte big-endian length][payload] frames
 * that MessageFramer emits. Parse reads the type byte and length, copies the payload and
 * dispatches on the type. Text messages decode UTF-8, and result messages map a leading 0x01 to
 * "ok". Photo and chunked-image messages go to dedicated parsers that tolerate short payloads by
 * leaving fields at their defaults. ToBytes frames the types the PC sends, and
 * BuildInputSyncPhotoPayload writes the layout that ParseInputSyncPhoto reads; one class carries
 * every kind, with only the properties for its Type filled.
 */
using System;
using System.Text;

namespace LomoType
{
    public class TcpMessage
    {
        public ControlMessageType Type { get; set; }
        public string Text { get; set; }                 // 用于 DeviceId、Text

        /// <summary>RecordRejected 携带的原因码；未携带时为 0。</summary>
        public byte Reason { get; set; }

        // 用于 InputSyncPhoto
        public byte[] PhotoBytes { get; set; }      // 图片原始字节
        public string PhotoFilename { get; set; }   // 文件名
        /// <summary>
        /// PhotoSize, PhotoWidth and PhotoHeight stay 0 when the tail is missing or too short to
        /// hold them.
        /// </summary>
        public long PhotoSize { get; set; }         // 尾部可选字段：文件大小（字节）
        public int PhotoWidth { get; set; }         // 尾部可选字段：宽度
        public int PhotoHeight { get; set; }        // 尾部可选字段：高度

        // 用于 0x53/0x54/0x55 图片分块传输：大图分块传输
        public uint   ImageId       { get; set; }
        /// <summary>
        /// This is the total image size announced by ImageStart, read as an unsigned 32-bit value.
        /// </summary>
        public uint   ImageTotalBytes { get; set; }
        /// <summary>
        /// The raw format byte from ImageStart, which this class does not interpret.
        /// </summary>
        public byte   ImageFormat   { get; set; }
        public byte[] ImageData     { get; set; }

        /// <summary>
        /// 解析完整的 [type][2B length][payload] 帧。
        /// 未知类型返回 null。
        /// </summary>
        public static TcpMessage Parse(byte[] frame)
        {
            // Frames shorter than a header yield null, the same result as an unknown type.
            if (frame == null || frame.Length < 3) return null;

            var type = (ControlMessageType)frame[0];
            // The length is big-endian; shift binds tighter than OR, so this is (frame[1] << 8) |
            // frame[2], and 0x01 0x2C gives 300.
            var len  = frame[1] << 8 | frame[2];
            var payload = new byte[len];
            if (frame.Length >= 3 + len)
                Array.Copy(frame, 3, payload, 0, len);

            // Each arm builds a fresh message. Field-less types such as Heartbeat ignore any
            // payload. PairingResult and SwitchResult become "ok" only when the first payload byte
            // is 0x01, so an empty payload reads as "fail".
            return type switch
            {
                ControlMessageType.DeviceId      => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                ControlMessageType.VersionMismatch => new TcpMessage { Type = type },

                ControlMessageType.PairingRequired => new TcpMessage { Type = type },
                ControlMessageType.PairingCode     => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                ControlMessageType.PairingResult   => new TcpMessage
                    { Type = type, Text = payload.Length >= 1 && payload[0] == 0x01 ? "ok" : "fail" },
                ControlMessageType.PairingDenied   => new TcpMessage { Type = type },

                ControlMessageType.Watch         => new TcpMessage { Type = type },
                ControlMessageType.Unwatch       => new TcpMessage { Type = type },

                ControlMessageType.StartRecord   => new TcpMessage { Type = type },
                ControlMessageType.StopRecord    => new TcpMessage { Type = type },
                ControlMessageType.RecordBusy    => new TcpMessage { Type = type },
                ControlMessageType.RecordRejected => new TcpMessage
                    { Type = type, Reason = payload.Length >= 1 ? payload[0] : (byte)0 },

                ControlMessageType.Text          => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                // 输入同步
                ControlMessageType.InputSync     => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                // 输入同步图片
                ControlMessageType.InputSyncPhoto => ParseInputSyncPhoto(payload),

                // 0x53/0x54/0x55 图片分块传输
                ControlMessageType.ImageStart    => ParseImageStart(payload),
                ControlMessageType.ImageContinue => ParseImageContinue(payload),
                ControlMessageType.ImageEnd      => ParseImageEnd(payload),

                // ASR JSON 协议
                ControlMessageType.AsrFormRequest  => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                ControlMessageType.AsrFormResponse => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },
                ControlMessageType.AsrFormCancel   => new TcpMessage { Type = type, Text = Encoding.UTF8.GetString(payload) },

                ControlMessageType.Dim           => new TcpMessage { Type = type },
                ControlMessageType.Restore       => new TcpMessage { Type = type },

                ControlMessageType.Heartbeat     => new TcpMessage { Type = type },
                ControlMessageType.Bye           => new TcpMessage { Type = type },

                ControlMessageType.SwitchResult  => new TcpMessage
                    { Type = type, Text = payload.Length >= 1 && payload[0] == 0x01 ? "ok" : "fail" },

                ControlMessageType.PcQuit        => new TcpMessage { Type = type },
                ControlMessageType.Detach        => new TcpMessage { Type = type },
                ControlMessageType.OsSuspend     => new TcpMessage { Type = type },
                ControlMessageType.OsShutdown    => new TcpMessage { Type = type },

                // Unknown message types are silently ignored (Parse returns null).
                _ => null,
            };
        }

        public byte[] ToBytes()
        {
            // The enum's numeric value is written as the type byte, so the wire value is whatever
            // the enum assigns.
            var type = (byte)Type;
            byte[] p;

            // Types not named below fall to default and are sent with an empty payload, including
            // types whose fields Parse fills, such as InputSyncPhoto or RecordRejected.
            switch (Type)
            {
                case ControlMessageType.DeviceId:
                    // A null Text is sent as an empty payload rather than throwing.
                    p = Encoding.UTF8.GetBytes(Text ?? ""); break;

                case ControlMessageType.PairingRequired:
                    p = new byte[0]; break;
                case ControlMessageType.PairingCode:
                    p = Encoding.UTF8.GetBytes(Text ?? ""); break;
                case ControlMessageType.PairingResult:
                    // Any Text other than exactly "ok" is sent as 0x00, which Parse reads back as
                    // "fail".
                    p = new[] { (byte)(Text == "ok" ? 0x01 : 0x00) }; break;

                case ControlMessageType.Text:
                case ControlMessageType.InputSync:
                    p = Encoding.UTF8.GetBytes(Text ?? ""); break;

                // ASR JSON 协议：只传输 UTF-8 JSON 字符串。
                // PC 永远不会发送 AsrFormRequest。
                case ControlMessageType.AsrFormRequest:
                    // Throws instead of framing, so a caller that tries to send this type gets an
                    // exception.
                    throw new InvalidOperationException("PC does not send AsrFormRequest");
                case ControlMessageType.AsrFormResponse:
                case ControlMessageType.AsrFormCancel:
                    p = Encoding.UTF8.GetBytes(Text ?? ""); break;

                case ControlMessageType.Heartbeat:
                    p = new byte[0]; break;

                // SwitchResult ok/fail。
                case ControlMessageType.SwitchResult:
                    p = new[] { (byte)(Text == "ok" ? 0x01 : 0x00) }; break;

                default:
                    // 其余类型不带负载
                    p = new byte[0]; break;
            }

            return Frame(type, p);
        }

        private static byte[] Frame(byte type, byte[] payload)
        {
            // The two length bytes can express at most 65535; for example, a 300-byte payload
            // gives length bytes 0x01 0x2C.
            var len = payload.Length;
            var buf = new byte[3 + len];
            buf[0] = type;
            buf[1] = (byte)(len >> 8 & 0xFF);
            buf[2] = (byte)(len & 0xFF);
            Array.Copy(payload, 0, buf, 3, len);
            return buf;
        }

        // ================================================================
        //  InputSyncPhoto 解析 / 组装
        //  payload = 2B imgLen（大端）+ imgBytes + 1B flen + fnameBytes
        //          + [可选] 1B tokenLen + 最多三个 4B 大端字段：
        //              size   = 原始字节数
        //              width  = 图片宽度
        //              height = 图片高度
        //  tokenLen 决定读取几个字段（>=4 / >=8 / >=12）；缺失的字段为 0。
        // ================================================================

        private static TcpMessage ParseInputSyncPhoto(byte[] payload)
        {
            // Under three bytes there is no room for the image length plus data, so only Type is
            // set and PhotoBytes stays null.
            if (payload == null || payload.Length < 3)
                return new TcpMessage { Type = ControlMessageType.InputSyncPhoto };

            var p = 0;
            // The image length is big-endian 16-bit, so a message holds at most 65535 image bytes.
            var imgLen = (payload[p] << 8 | payload[p + 1]);
            p += 2;
            // If the declared image runs past the end of the payload, only the Type comes back.
            if (p + imgLen > payload.Length)
                return new TcpMessage { Type = ControlMessageType.InputSyncPhoto };
            var imgBytes = new byte[imgLen];
            Array.Copy(payload, p, imgBytes, 0, imgLen);
            p += imgLen;

            // Each later section is optional: a payload that ends right after the image returns
            // the image without a filename.
            if (p >= payload.Length)
                return new TcpMessage { Type = ControlMessageType.InputSyncPhoto, PhotoBytes = imgBytes };

            // The filename length is a single byte, so names hold at most 255 UTF-8 bytes.
            var flen = payload[p] & 0xFF;
            p += 1;
            if (p + flen > payload.Length)
                return new TcpMessage { Type = ControlMessageType.InputSyncPhoto, PhotoBytes = imgBytes };
            var fnameBytes = new byte[flen];
            Array.Copy(payload, p, fnameBytes, 0, flen);
            p += flen;
            var filename = Encoding.UTF8.GetString(fnameBytes);

            // Example: 00 03, three image bytes, 05, then five name bytes place 0x0C at index 11.
            // Size, width and height are then read from indexes 12, 16 and 20, for 24 bytes in
            // all.
            long photoSize = 0;
            var photoWidth = 0;
            var photoHeight = 0;
            // Streaming attributes are an optional tail. We parse the fixed
            // known prefix and deliberately ignore unknown future attributes.
            if (p < payload.Length)
            {
                var tokenLen = payload[p] & 0xFF;
                p += 1;
                // Each field needs both a large enough tokenLen and four bytes actually present; a
                // tokenLen of 8 reads size and width and leaves height 0.
                if (tokenLen >= 4 && p + 4 <= payload.Length)
                {
                    photoSize = ReadU32BE(payload, p);
                    p += 4;
                }
                if (tokenLen >= 8 && p + 4 <= payload.Length)
                {
                    photoWidth = (int)ReadU32BE(payload, p);
                    p += 4;
                }
                if (tokenLen >= 12 && p + 4 <= payload.Length)
                {
                    photoHeight = (int)ReadU32BE(payload, p);
                    p += 4;
                }
            }

            return new TcpMessage
            {
                Type = ControlMessageType.InputSyncPhoto,
                PhotoBytes = imgBytes,
                PhotoFilename = filename,
                PhotoSize = photoSize,
                PhotoWidth = photoWidth,
                PhotoHeight = photoHeight,
            };
        }

        private static TcpMessage ParseImageStart(byte[] payload)
        {
            // ImageStart needs 9 bytes: a 4-byte id, a 4-byte total and then the format byte;
            // shorter payloads give a message with those fields at 0.
            if (payload == null || payload.Length < 9)
                return new TcpMessage { Type = ControlMessageType.ImageStart };
            return new TcpMessage
            {
                Type    = ControlMessageType.ImageStart,
                ImageId    = (uint)ReadU32BE(payload, 0),
                ImageTotalBytes = (uint)ReadU32BE(payload, 4),
                ImageFormat   = payload[8]
            };
        }

        private static TcpMessage ParseImageContinue(byte[] payload)
        {
            // At least 5 bytes means the chunk carries its 4-byte id plus at least one data byte;
            // everything after the id becomes ImageData.
            if (payload == null || payload.Length < 5)
                return new TcpMessage { Type = ControlMessageType.ImageContinue };
            var imgData = new byte[payload.Length - 4];
            Array.Copy(payload, 4, imgData, 0, imgData.Length);
            return new TcpMessage
            {
                Type   = ControlMessageType.ImageContinue,
                ImageId   = (uint)ReadU32BE(payload, 0),
                ImageData = imgData
            };
        }

        private static TcpMessage ParseImageEnd(byte[] payload)
        {
            // ImageEnd carries only the 4-byte id.
            if (payload == null || payload.Length < 4)
                return new TcpMessage { Type = ControlMessageType.ImageEnd };
            return new TcpMessage
            {
                Type  = ControlMessageType.ImageEnd,
                ImageId = (uint)ReadU32BE(payload, 0)
            };
        }

        /// <summary>
        /// Each byte is widened to long before shifting, so a first byte of 0x80 or more cannot
        /// make the result negative; FF 00 00 01 reads as 4278190081.
        /// </summary>
        private static long ReadU32BE(byte[] buf, int offset) =>
            ((long)buf[offset]     << 24) |
            ((long)buf[offset + 1] << 16) |
            ((long)buf[offset + 2] <<  8) |
             (long)buf[offset + 3];

        /// <summary>
        /// 组装与 ParseInputSyncPhoto 对称的 InputSyncPhoto 负载。
        /// </summary>
        public static byte[] BuildInputSyncPhotoPayload(byte[] imgBytes, string filename, long size, int width, int height)
        {
            var fnameBytes = Encoding.UTF8.GetBytes(filename ?? "");
            // Always sized for the full tail: 2 length bytes, the image, 1 name-length byte, the
            // name, 1 tokenLen byte and 12 bytes of fields.
            var buf = new byte[2 + imgBytes.Length + 1 + fnameBytes.Length + 1 + 12];
            var p = 0;
            buf[p++] = (byte)(imgBytes.Length >> 8 & 0xFF);
            buf[p++] = (byte)(imgBytes.Length & 0xFF);
            Array.Copy(imgBytes, 0, buf, p, imgBytes.Length);
            p += imgBytes.Length;
            // Only the low byte of the name length is stored, matching the one-byte field that the
            // parser reads.
            buf[p++] = (byte)(fnameBytes.Length & 0xFF);
            Array.Copy(fnameBytes, 0, buf, p, fnameBytes.Length);
            p += fnameBytes.Length;
            // tokenLen is always 12 here, so the parser reads all three fields.
            buf[p++] = 12;
            // Only the low 32 bits of size reach the wire, since WriteU32BE writes four bytes.
            WriteU32BE(buf, p, (ulong)size); p += 4;
            WriteU32BE(buf, p, (uint)width); p += 4;
            WriteU32BE(buf, p, (uint)height);
            return buf;
        }

        /// <summary>
        /// Mirrors ReadU32BE, writing the most significant of the four bytes first.
        /// </summary>
        private static void WriteU32BE(byte[] buf, int offset, ulong value)
        {
            buf[offset] = (byte)((value >> 24) & 0xFF);
            buf[offset + 1] = (byte)((value >> 16) & 0xFF);
            buf[offset + 2] = (byte)((value >> 8) & 0xFF);
            buf[offset + 3] = (byte)(value & 0xFF);
        }
    }
}
