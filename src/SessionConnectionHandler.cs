using System;
using System.IO;

namespace LomoType
{
    /// <summary>
    /// Reads the frames of one active session: text and images go into the InjectionQueue, and
    /// every message is raised as an event for the transport.
    /// </summary>
    public class SessionConnectionHandler
    {
        private readonly InjectionQueue _injectionQueue;
        private readonly Stream _stream;
        private readonly PairingConfig _pairingConfig;
        private readonly string _transportLabel;
        private readonly MessageFramer _framer = new MessageFramer();

        // The image being received in chunks; null when none is.
        private MemoryStream _image;
        private uint _imageId;
        private uint _imageTotalBytes;
        private byte _imageFormat;

        public string ConnectedDeviceName { get; private set; }

        public event Action<string> DeviceIdAccepted;
        public event Action<string> TextReceived;
        public event Action<string> InputSyncReceived;
        public event Action<TcpMessage> InputSyncPhotoReceived;
        public event Action<byte[], byte> ImageReceived;
        public event Action<TcpMessage> ControlMessageReceived;

        public SessionConnectionHandler(InjectionQueue injectionQueue, Stream stream, PairingConfig pairingConfig, string transportLabel)
        {
            _injectionQueue = injectionQueue;
            _stream = stream;
            _pairingConfig = pairingConfig;
            _transportLabel = transportLabel;
            _framer.MessageReady += (s, raw) =>
            {
                var msg = TcpMessage.Parse(raw);
                if (msg != null) Handle(msg);
            };
        }

        public void Feed(byte[] data) => _framer.Feed(data);

        /// <summary>A half-received image is dropped.</summary>
        public void OnDisconnect()
        {
            _image = null;
        }

        private void Handle(TcpMessage msg)
        {
            switch (msg.Type)
            {
                case ControlMessageType.DeviceId:
                    HandleDeviceId(msg.Text);
                    break;
                case ControlMessageType.Text:
                    TextReceived?.Invoke(msg.Text);
                    _injectionQueue.EnqueueText(msg.Text);
                    break;
                case ControlMessageType.InputSync:
                    InputSyncReceived?.Invoke(msg.Text);
                    break;
                case ControlMessageType.InputSyncPhoto:
                    InputSyncPhotoReceived?.Invoke(msg);
                    break;
                case ControlMessageType.ImageStart:
                    _image = new MemoryStream();
                    _imageId = msg.ImageId;
                    _imageTotalBytes = msg.ImageTotalBytes;
                    _imageFormat = msg.ImageFormat;
                    break;
                case ControlMessageType.ImageContinue:
                    if (_image == null) break;
                    // A chunk of another image, or one past the announced size, drops the image.
                    if (msg.ImageId != _imageId || msg.ImageData == null ||
                        _image.Length + msg.ImageData.Length > _imageTotalBytes)
                    {
                        _image = null;
                        break;
                    }
                    _image.Write(msg.ImageData, 0, msg.ImageData.Length);
                    break;
                case ControlMessageType.ImageEnd:
                    if (_image == null || msg.ImageId != _imageId) break;
                    byte[] bytes = _image.ToArray();
                    _image = null;
                    ImageReceived?.Invoke(bytes, _imageFormat);
                    _injectionQueue.EnqueueImage(bytes);
                    break;
                default:
                    ControlMessageReceived?.Invoke(msg);
                    break;
            }
        }

        /// <summary>
        /// A DeviceId inside a session comes from a phone that began it with the pairing code off:
        /// it is checked as pairing would check it, and the stream is closed when it is refused.
        /// </summary>
        private void HandleDeviceId(string text)
        {
            var payload = DeviceIdPayload.Parse(text);
            if (!ProtocolCompatibility.IsCompatible(payload.Version))
            {
                Refuse(ControlMessageType.VersionMismatch);
                return;
            }
            if (!_pairingConfig.IsDevicePaired(payload.DeviceId))
            {
                Refuse(ControlMessageType.PairingDenied);
                return;
            }
            ConnectedDeviceName = payload.HasName ? payload.DeviceName : payload.DeviceId;
            _pairingConfig.AddPairedDevice(payload.DeviceId, payload.DeviceName);
            DeviceIdAccepted?.Invoke(payload.DeviceId);
        }

        private void Refuse(ControlMessageType type)
        {
            try
            {
                var bytes = new TcpMessage { Type = type }.ToBytes();
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                _stream.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("[" + _transportLabel + "] Refusing the device failed", ex);
            }
        }
    }
}
