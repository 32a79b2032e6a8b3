// Stand-in for the InTheHand.Net.Bluetooth package, compiled only off Windows: these machines have
// no Bluetooth radio, and the package's Windows build calls Windows DLLs. It holds only the members
// BluetoothServer calls and carries RFCOMM over loopback TCP: when LOMOTYPE_BT_PORT names a port,
// the default radio is connectable and a listener accepts on 127.0.0.1 at that port; without it
// there is no radio.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        public BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>"C" gives the six bytes in hex separated by colons; anything else, without.</summary>
        public string ToString(string format)
        {
            string hex = _value.ToString("X12", CultureInfo.InvariantCulture);
            if (format != "C") return hex;
            var parts = new string[6];
            for (int i = 0; i < 6; i++) parts[i] = hex.Substring(i * 2, 2);
            return string.Join(":", parts);
        }

        public override string ToString() => ToString("N");
    }

    public sealed class BluetoothEndPoint : EndPoint
    {
        public BluetoothAddress Address { get; }

        public BluetoothEndPoint(BluetoothAddress address)
        {
            Address = address;
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable
    }

    public sealed class BluetoothRadio
    {
        internal const string PortVariable = "LOMOTYPE_BT_PORT";

        public RadioMode Mode { get; private set; }

        /// <summary>A connectable radio while LOMOTYPE_BT_PORT names a port; otherwise null.</summary>
        public static BluetoothRadio Default =>
            LoopbackPort() > 0 ? new BluetoothRadio { Mode = RadioMode.Connectable } : null;

        internal static int LoopbackPort()
        {
            return int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out int port) && port > 0 && port < 65536 ? port : 0;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothListener
    {
        private TcpListener _listener;

        public string ServiceName { get; set; }

        /// <summary>Over loopback the service is found by its port, so the Guid is not used.</summary>
        public BluetoothListener(Guid service)
        {
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, BluetoothRadio.LoopbackPort());
            _listener.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(_listener.AcceptTcpClient());
        }
    }

    public class BluetoothClient
    {
        private readonly TcpClient _tcp;

        internal BluetoothClient(TcpClient tcp)
        {
            _tcp = tcp;
        }

        /// <summary>Over loopback the peer has no Bluetooth name; its address stands in for it.</summary>
        public string RemoteMachineName => ((IPEndPoint)_tcp.Client.RemoteEndPoint).Address.ToString();

        public Socket Client => _tcp.Client;

        public NetworkStream GetStream() => _tcp.GetStream();

        public void Close() => _tcp.Close();
    }
}
