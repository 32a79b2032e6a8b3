/*
 * Builds and parses the UDP discovery packet described below, which advertises a host's IPv4
 * address, TCP port, name and whether pairing codes are required. Serialize and Deserialize share
 * the fixed 12-byte header layout. The trailing flag byte is written only when a flag is set, so a
 * packet without it parses with PairingCodeEnabled left false.
 */
using System;
using System.Net;
using System.Text;

namespace LomoType
{
    /// <summary>
    /// UDP 广播发现包：
    /// [4B magic][1B 协议版本][4B IPv4][2B TCP 端口][1B 主机名长度][主机名][可选 1B 标志位]。
    /// 少于 12 字节或 magic 不符时解析返回 null。
    /// </summary>
    public class DiscoveryPacket
    {
        private static readonly byte[] Magic = { 0x4C, 0x4F, 0x4D, 0x4F }; // "LOMO"

        public byte ProtocolVersion { get; set; }
        public IPAddress Address { get; set; }
        public ushort TcpPort { get; set; }
        public string HostName { get; set; }
        public bool PairingCodeEnabled { get; set; }

        public byte[] Serialize()
        {
            var hostBytes = Encoding.UTF8.GetBytes(HostName ?? "");
            // The name length must fit the single length byte at offset 11.
            if (hostBytes.Length > 255)
                throw new ArgumentException("HostName exceeds 255 bytes in UTF-8");

            byte flags = 0;
            if (PairingCodeEnabled)
                flags |= 0x1;

            // Size is the header plus the name plus an optional flag byte; for example, host name
            // "pc" gives 14 bytes, or 15 with pairing codes enabled.
            var size = 12 + hostBytes.Length;
            if (flags != 0)
                size++;

            var buf = new byte[size];
            Array.Copy(Magic, 0, buf, 0, 4);
            buf[4] = ProtocolVersion;
            // Only the first four address bytes are copied into offsets 5 to 8, so Address is
            // expected to be IPv4; a null Address throws here.
            Array.Copy(Address.GetAddressBytes(), 0, buf, 5, 4);
            // 端口按本机（小端）字节序写入
            var portBytes = BitConverter.GetBytes(TcpPort);
            buf[9] = portBytes[0];
            buf[10] = portBytes[1];
            buf[11] = (byte)hostBytes.Length;
            Array.Copy(hostBytes, 0, buf, 12, hostBytes.Length);
            if (flags != 0)
                buf[12 + hostBytes.Length] = flags;
            return buf;
        }

        public static DiscoveryPacket Deserialize(byte[] data)
        {
            if (data == null || data.Length < 12)
                return null;

            for (var i = 0; i < 4; i++)
            {
                if (data[i] != Magic[i])
                    return null;
            }

            var hostLen = data[11];
            // Rejects packets whose declared name length runs past the end of the buffer.
            if (data.Length < 12 + hostLen)
                return null;

            var addrBytes = new byte[4];
            Array.Copy(data, 5, addrBytes, 0, 4);

            var packet = new DiscoveryPacket
            {
                ProtocolVersion = data[4],
                Address = new IPAddress(addrBytes),
                TcpPort = BitConverter.ToUInt16(data, 9),
                HostName = hostLen > 0 ? Encoding.UTF8.GetString(data, 12, hostLen) : "",
            };

            var flagsOffset = 12 + hostLen;
            // The flag byte is optional, and any bytes after it are ignored.
            if (data.Length >= flagsOffset + 1)
            {
                var flags = data[flagsOffset];
                packet.PairingCodeEnabled = (flags & 0x1) != 0;
            }
            return packet;
        }
    }
}
