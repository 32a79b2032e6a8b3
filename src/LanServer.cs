using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LomoType
{
    /// <summary>
    /// LAN TCP transport: phones on the local network connect to the configured port.
    /// </summary>
    public class LanServer : TransportSessionShell
    {
        private readonly int _port;
        private TcpListener _listener;

        /// <param name="port">AppConfig.TcpPort; 0 takes any free port, reported by ActualPort.</param>
        public LanServer(SessionManager sessionManager, PairingConfig pairingConfig, InjectionQueue injectionQueue, int port)
            : base(sessionManager, pairingConfig, injectionQueue, "LAN")
        {
            _port = port;
        }

        protected override bool StartListener()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                ActualPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                return true;
            }
            catch (SocketException ex)
            {
                Logger.Error("LAN port " + _port + " could not be opened - cannot start LAN transport", ex);
                _listener = null;
                return false;
            }
        }

        protected override void StopListener()
        {
            try { _listener?.Stop(); _listener = null; } catch { }
        }

        protected override TransportConnection AcceptOne()
        {
            var client = _listener.AcceptTcpClient();
            string remoteId = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            var stream = client.GetStream();

            return new TransportConnection(
                stream,
                remoteId,
                null,
                () => { stream.ReadTimeout = Timeout.Infinite; },
                () => {
                    try { stream.Close(); } catch { }
                    try { client.Close(); } catch { }
                });
        }

        public override void Dispose()
        {
            try { _listener?.Stop(); } catch { }
        }
    }
}
