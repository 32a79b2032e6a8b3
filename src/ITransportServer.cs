using System;

namespace LomoType
{
    /// <summary>
    /// Disposable transport. Results reach the caller only through these events.
    /// </summary>
    public interface ITransportServer : IDisposable
    {
        bool IsRunning { get; }
        int ActualPort { get; }

        event Action<SessionState> StateChanged;
        event Action<string> ClientConnected;
        event Action<string> InputSyncReceived;
        event Action<TcpMessage> InputSyncPhotoReceived;
        event Action<byte[], byte> ImageReceived;
        event Action<string> TextReceived;
        event Action<string> PairingCodeGenerated;
        event Action PairingCodeRejected;
        event Action PairingCodeResolved;
        event Action<TcpMessage> AsrFormRequested;
        event Action<TcpMessage> AsrFormCancelled;
        event Action RecordBusyReceived;
        event Action<byte> RecordRejectedReceived;
        event Action<string> DevicePaired;
        // Fires before an incoming authorized client displaces the current
        // session, so the still-connected displaced client can be told the
        // takeover happened. Carries the prebuilt Bye control frame.
        event Action<byte[]> PreemptionEvictionNeeded;

        string ConnectedDeviceId { get; }
        string ConnectedDeviceName { get; }
        DateTime? ConnectedTime { get; }
        string ConnectedMac { get; }

        void Start();
        void Stop();
        /// <summary>
        /// With no argument, the disconnect is reported as PcQuit.
        /// </summary>
        void DisconnectCurrent(ControlMessageType quitType = ControlMessageType.PcQuit);
        void RegeneratePairingCode();
        void SendWatch();
        void SendUnwatch();
        void SendDim();
        void SendRestore();
        void SendStartRecord();
        void SendStopRecord();
        void SendAsrFormResponse(string json);
        void SendAsrFormCancel(string json);
        // Writes an already-built frame to the current client and then closes
        // the connection, so the displaced client can recognize a deliberate
        // takeover.
        void EvictActiveClient(byte[] byeBytes);
    }
}
