/*
 * Supplies the Bluetooth RFCOMM start, stop and accept steps that TransportSessionShell overrides
 * expect. StartListener checks the default radio first and only then registers a listener under
 * the service UUID, and AcceptOne dereferences _listener, so a successful start must come before
 * any accept. Each accepted client is wrapped in a TransportConnection together with its remote
 * name, its address and two callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace LomoType
{
    internal static class BluetoothRadioHelper
    {
        /// <summary>
        /// True only when a default radio exists and is not powered off; a
        /// PlatformNotSupportedException counts as unavailable, while other exceptions reach the
        /// caller.
        /// </summary>
        internal static bool IsDefaultRadioAvailable()
        {
            try
            {
                var radio = BluetoothRadio.Default;
                return radio != null && radio.Mode != RadioMode.PowerOff;
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 蓝牙 RFCOMM 传输（Bluetooth）
    /// </summary>
    public class BluetoothServer : TransportSessionShell
    {
        private BluetoothListener _listener;

        public BluetoothServer(SessionManager sessionManager, PairingConfig pairingConfig, InjectionQueue injectionQueue)
            : base(sessionManager, pairingConfig, injectionQueue, "Bluetooth") { }

        protected override bool StartListener()
        {
            if (!BluetoothRadioHelper.IsDefaultRadioAvailable())
            {
                Logger.Error("Bluetooth adapter not found or not available - cannot start Bluetooth transport", null);
                return false;
            }

            _listener = new BluetoothListener(LomoTypeBluetoothUuid.ServiceUuid) { ServiceName = "LomoType" };
            _listener.Start();
            return true;
        }

        protected override void StopListener()
        {
            try { _listener?.Stop(); _listener = null; } catch { }
        }

        protected override TransportConnection AcceptOne()
        {
            // Blocks until a remote device connects.
            var client = _listener.AcceptBluetoothClient();

            string remoteId = "unknown";
            string remoteAddr = null;

            // Name and address lookups may throw; a failure falls back to "unknown" and leaves the
            // address null, so the connection is still returned.
            try
            {
                remoteId = client.RemoteMachineName ?? "unknown";
                if (client.Client?.RemoteEndPoint is BluetoothEndPoint bluetoothEndPoint)
                {
                    remoteAddr = bluetoothEndPoint.Address.ToString("C");
                }
            }
            catch { remoteId = "unknown"; }

            var stream = client.GetStream();

            return new TransportConnection(
                stream,
                remoteId,
                remoteAddr,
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
