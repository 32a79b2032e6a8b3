using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LomoType
{
  /// <summary>
  /// Shared socket lifecycle + session semantics for any 1-to-1 stream transport (TCP, RFCOMM, …).
  ///
  /// IMPORTANT HandleConnection ordering: <see cref="SessionManager.OnNewConnection"/> must run BEFORE the transport
  /// config closure.
  /// </summary>
  public abstract class TransportSessionShell : ITransportServer, IDisposable
  {
    /// <summary>
    /// High-resolution monotonic clock shared across all instances. Using <see cref="DateTime.UtcNow"/>
    /// would be subject to NTP/manual clock step adjustments and could trigger spurious liveness
    /// failures. <see cref="Stopwatch"/> always advances monotonically from process start.
    /// </summary>
    private static readonly Stopwatch _monotonic = Stopwatch.StartNew();

    /// <summary>Wrapper representing a real handle for the transport-layer connection, disposed together once the session logic ends.</summary>
    protected class TransportConnection : IDisposable
    {
      public Stream Stream { get; }
      public string RemoteId { get; }
      public string Mac { get; }
      public Action Configure { get; }
      private readonly Action _cleanup;
      private bool _disposed;

      public TransportConnection(Stream stream, string remoteId, string mac, Action configure, Action cleanup)
      {
        Stream = stream;
        RemoteId = remoteId;
        Mac = mac;
        Configure = configure ?? (() => { });
        _cleanup = cleanup ?? (() => { });
      }

      public void Dispose()
      {
        if (_disposed)
        {
          return;
        }
        _disposed = true;
        _cleanup();
      }
    }

    /// <summary>Open the listening resource; return false on failure to abort Start.</summary>
    protected abstract bool StartListener();
    /// <summary>Close the listening resource (the subclass unblocks Accept here).</summary>
    protected abstract void StopListener();
    /// <summary>Block to accept one new connection; return null or throw when the listener is closed.</summary>
    protected abstract TransportConnection AcceptOne();

    protected readonly SessionManager _sessionManager;
    protected readonly PairingConfig _pairingConfig;
    protected readonly InjectionQueue _injectionQueue;
    protected readonly string TransportLabel;

    private Thread _acceptThread;
    private volatile bool _running;
    private TransportConnection _activeConnection;
    private Stream _activeStream;
    private HeartbeatGuard _activeHeartbeatGuard;
    private readonly object _streamLock = new object();
    private PairingNegotiator _currentPairingNegotiator;
    private TakeoverNegotiator _currentTakeoverNegotiator;

    public bool IsRunning => _running;
    public int ActualPort { get; protected set; }
    public string ConnectedDeviceId { get; protected set; }
    // Name and connection time are only available after pairing / takeover completes.
    public string ConnectedDeviceName { get; protected set; }
    public DateTime? ConnectedTime { get; protected set; }
    /// <summary>The MAC of the currently connected device; null when there is no active connection.</summary>
    public string ConnectedMac { get; protected set; }

    /// <summary>
    /// Provider closure: tells this transport-layer "is the other transport currently connected (and if so who)". null = the multi-transport coordination layer
    /// hasn't wired it (meaning there's no cross-transport check, e.g. when only one transport is running).
    /// </summary>
    internal Func<string> GetOtherTransportConnectedDeviceId { get; set; }

    public event Action<SessionState> StateChanged;
    public event Action<string> ClientConnected;
    public event Action<string> InputSyncReceived;
    public event Action<TcpMessage> InputSyncPhotoReceived;
    public event Action<byte[], byte> ImageReceived;
    public event Action<string> TextReceived;
    public event Action<string> PairingCodeGenerated;
    /// <summary>The phone submitted a wrong pairing code; forwarded from the pairing negotiator so the UI can react
    /// without closing the pairing form.</summary>
    public event Action PairingCodeRejected;
    /// <summary>A pairing negotiation finished (other than by cancellation) or a pending one was cancelled from this side,
    /// so the UI can refresh or close the pairing form.</summary>
    public event Action PairingCodeResolved;
    public event Action<TcpMessage> AsrFormRequested;
    public event Action<TcpMessage> AsrFormCancelled;
    public event Action RecordBusyReceived;
    public event Action<byte> RecordRejectedReceived;
    public event Action<string> DevicePaired;  // Fires after a device's pairing succeeds (fresh pairing or takeover).
    /// <summary>This transport wants the OTHER transports to evict the current client; carries the Bye bytes to send.</summary>
    public event Action<byte[]> PreemptionEvictionNeeded;

    protected TransportSessionShell(SessionManager sessionManager, PairingConfig pairingConfig, InjectionQueue injectionQueue, string transportLabel = "LAN")
    {
      _sessionManager = sessionManager;
      _pairingConfig = pairingConfig;
      _injectionQueue = injectionQueue;
      TransportLabel = transportLabel;
    }

    public void Start()
    {
      if (_running)
      {
        return;
      }
      if (!StartListener())
      {
        return;
      }
      _running = true;
      _acceptThread = new Thread(AcceptLoop) { IsBackground = true };
      _acceptThread.Start();
    }

    public void Stop()
    {
      _running = false;
      StopListener();
      _acceptThread?.Join(TimeSpan.FromSeconds(3));
      if (_sessionManager.CurrentState == SessionState.Connected || _sessionManager.CurrentState == SessionState.AwaitingTakeover || _sessionManager.CurrentState == SessionState.AwaitingPairing)
      {
        DisconnectCurrent();
      }
    }

    private void AcceptLoop()
    {
      while (_running)
      {
        try
        {
          TransportConnection conn = AcceptOne();
          // A null connection means the listener was closed, as a throw does.
          if (conn == null)
          {
            break;
          }
          var worker = new Thread(() => HandleConnection(conn)) { IsBackground = true };
          worker.Start();
        }
        catch (Exception)
        {
          break;
        }
      }
    }

    private void HandleConnection(TransportConnection conn)
    {
      using (conn)
      {
        // New-connection decision — before the transport-layer config closure.
        SessionAction action = _sessionManager.OnNewConnection(conn.RemoteId);
        // The session manager decides here, before conn.Configure runs in HandleActiveSession, so
        // a rejected or takeover connection never gets the active-session transport configuration.
        if (action.Accept)
        {
          ClientConnected?.Invoke(conn.RemoteId);
          if (action.RequiresPairing)
          {
            // A false result means the session state moved on since OnNewConnection; the using
            // block then disposes the connection without any reply.
            if (!_sessionManager.TryRequirePairing())
            {
              return;
            }
            StateChanged?.Invoke(_sessionManager.CurrentState);
            HandlePairingFlow(conn);
          }
          else
          {
            StateChanged?.Invoke(_sessionManager.CurrentState);
            HandleActiveSession(conn);
          }
        }
        else if (action.IsTakeover)
        {
          StateChanged?.Invoke(_sessionManager.CurrentState);
          HandleTakeover(conn);
        }
      }
    }

    /// <summary>Pairing can be triggered either by a fresh connection or by a takeover after eviction.</summary>
    private void HandlePairingFlow(TransportConnection conn, string preconsumedDeviceId = null, string preconsumedVersion = null, string preconsumedDeviceName = null, bool isTakeover = false)
    {
      Stream stream = conn.Stream;
      var negotiator = new PairingNegotiator(_pairingConfig, TransportLabel);
      _currentPairingNegotiator = negotiator;
      negotiator.PairingCodeGenerated += code => PairingCodeGenerated?.Invoke(code);
      // Wrong code: forward to the UI so the pairing form can be updated without closing it.
      negotiator.PairingCodeRejected += () => PairingCodeRejected?.Invoke();

      PairingResult result = negotiator.Negotiate(stream, preconsumedDeviceId, preconsumedVersion, preconsumedDeviceName);
      _currentPairingNegotiator = null;

      // Only a cancellation skips PairingCodeResolved, because DisconnectCurrent and
      // EvictActiveClient raise it themselves when they cancel.
      if (result.Outcome == PairingOutcome.Cancelled)
      {
        // Cancelled from this side: a pending takeover must be rolled back.
        if (isTakeover)
        {
          _sessionManager.OnTakeoverResolved(false);
          StateChanged?.Invoke(_sessionManager.CurrentState);
        }
        return;
      }

      // Negotiation finished: let the UI refresh or close the pairing form.
      PairingCodeResolved?.Invoke();

      if (result.Outcome == PairingOutcome.Accepted)
      {
        _pairingConfig.AddPairedDevice(result.DeviceId, result.DeviceName);

        if (isTakeover)
        {
          // Cross-transport preemption decision; the other transport's device id comes from the coordination layer.
          string otherConnectedDeviceId = GetOtherTransportConnectedDeviceId?.Invoke();
          // The same-device check must run before eviction, since EvictLocally and
          // EvictActiveClient clear the connection info it compares against.
          bool sameDevice = PreemptionResolver.IsSameDeviceSwitch(result.DeviceId, ConnectedDeviceId, otherConnectedDeviceId);

          // Takeover: evict the old client — locally if this transport holds it, otherwise via the coordination layer.
          if (_activeConnection != null)
          {
            // Send a Bye to the old client, clear the active handle and dispose the old connection;
            // the old session thread's Read then throws and it exits silently.
            EvictLocally();
          }
          else
          {
            // This transport has no connected client itself, but another transport does.
            RequestCrossTransportEviction();
          }

          // A device switching to itself gets no "ok" result; the eviction Bye reaches the old
          // connection either way.
          if (!sameDevice)
          {
            SendSwitchResult(stream, true);
          }
          _sessionManager.OnTakeoverResolved(true);
          ClientConnected?.Invoke(conn.RemoteId);
        }
        else if (!_sessionManager.TryCompletePairing())
        {
          return;
        }

        ConnectedDeviceId = result.DeviceId;
        ConnectedDeviceName = result.DeviceName;
        ConnectedTime = DateTime.Now;
        DevicePaired?.Invoke(result.DeviceId);
        StateChanged?.Invoke(_sessionManager.CurrentState);
        HandleActiveSession(conn);
      }
      else
      {
        if (isTakeover)
        {
          _sessionManager.OnTakeoverResolved(false);
        }
        else
        {
          _sessionManager.OnSessionEnded();
        }
        StateChanged?.Invoke(_sessionManager.CurrentState);
      }
    }

    private void HandleTakeover(TransportConnection conn)
    {
      Stream stream = conn.Stream;

      var negotiator = new TakeoverNegotiator(_pairingConfig, TransportLabel);
      _currentTakeoverNegotiator = negotiator;
      TakeoverResult result = negotiator.Read(stream);
      _currentTakeoverNegotiator = null;

      // Preemption decision across transports.
      bool isPeerPaired = _pairingConfig.IsDevicePaired(result.DeviceId);
      string otherConnectedDeviceId = GetOtherTransportConnectedDeviceId?.Invoke();
      bool iHaveActiveClient = _activeConnection != null;
      // iHaveActiveClient is read outside the lock, so an eviction or session end on another
      // thread can change it between this read and the actions below.
      PreemptionAction action = PreemptionResolver.Resolve(result, isPeerPaired, ConnectedDeviceId, otherConnectedDeviceId, iHaveActiveClient);

      switch (action)
      {
        case PreemptionAction.EvictAndAccept evictAndAccept:
          if (evictAndAccept.EvictLocally)
          {
            EvictLocally();
          }
          else
          {
            RequestCrossTransportEviction();
          }

          // The result is written before OnTakeoverResolved and before the stream enters the
          // active session, so the client sees the switch outcome first.
          if (!evictAndAccept.SuppressSwitchResult)
          {
            SendSwitchResult(stream, true);
          }

          _sessionManager.OnTakeoverResolved(true);
          ClientConnected?.Invoke(conn.RemoteId);

          ConnectedDeviceId = result.DeviceId;
          ConnectedDeviceName = result.DeviceName;
          ConnectedTime = DateTime.Now;
          StateChanged?.Invoke(_sessionManager.CurrentState);
          HandleActiveSession(conn);
          return;

        case PreemptionAction.DeferToPairing _:
          // Let the pairing flow decide.
          HandlePairingFlow(conn, result.DeviceId, result.Version, result.DeviceName, isTakeover: true);
          return;

        case PreemptionAction.Reject _:
          SendSwitchResult(stream, false);
          _sessionManager.OnTakeoverResolved(false);
          StateChanged?.Invoke(_sessionManager.CurrentState);
          return;

        case PreemptionAction.Cancel _:
          _sessionManager.OnTakeoverResolved(false);
          StateChanged?.Invoke(_sessionManager.CurrentState);
          return;

        // Any unknown action leaves the session manager in its takeover state; only
        // DisconnectCurrent's ForceReset clears it.
        default:
          return;
      }
    }

    /// <summary>
    /// Evicts this transport's own active client: sends it a Bye, clears the active handle and closes the connection.
    /// </summary>
    private void EvictLocally()
    {
      byte[] byeMsg = new TcpMessage { Type = ControlMessageType.Bye }.ToBytes();

      TransportConnection toEvict;
      Stream streamToEvict;
      // The handles are swapped out under the lock so the old session thread's cleanup sees a
      // different reference and leaves the session state alone.
      lock (_streamLock)
      {
        toEvict = _activeConnection;
        streamToEvict = _activeStream;
        _activeConnection = null;
        _activeStream = null;
        _activeHeartbeatGuard = null;
      }
      // Writing and disposing happen outside the lock, so a slow or blocked write cannot stall
      // SendRaw or heartbeats on other threads.
      if (streamToEvict != null && toEvict != null)
      {
        try
        {
          streamToEvict.Write(byeMsg, 0, byeMsg.Length);
          streamToEvict.Flush();
        }
        catch
        {
        }

        // Disposing runs the cleanup, which makes the old session thread's blocked Read throw and
        // exit through its catch blocks.
        toEvict.Dispose();
      }
    }

    /// <summary>This transport REQUESTS ANOTHER transport to evict the current client. Fires an event to the coordination layer,
    /// which calls each other transport's EvictActiveClient. The Bye bytes travel in the event args to keep the coordination layer self-contained.</summary>
    private void RequestCrossTransportEviction()
    {
      byte[] byeBytes = new TcpMessage { Type = ControlMessageType.Bye }.ToBytes();
      PreemptionEvictionNeeded?.Invoke(byeBytes);
    }

    /// <summary>Tells the client whether its switch request succeeded ("ok" / "fail").</summary>
    private void SendSwitchResult(Stream stream, bool success)
    {
      try
      {
        byte[] data = new TcpMessage { Type = ControlMessageType.SwitchResult, Text = success ? "ok" : "fail" }.ToBytes();
        stream.Write(data, 0, data.Length);
        stream.Flush();
      }
      catch
      {
      }
    }

    private void HandleActiveSession(TransportConnection conn)
    {
      Stream stream = conn.Stream;
      // Transport-layer configuration — from now on, Read() blocks indefinitely.
      conn.Configure();
      // With an infinite ReadTimeout, liveness from here on rests only on the heartbeat
      // timer disposing a dead connection.
      stream.ReadTimeout = Timeout.Infinite;

      // The guard is created with 5000 and 15000 ms; the timer below ticks every 5000 ms, so a
      // dead peer is detected up to one tick after the 15000 ms limit.
      var guard = new HeartbeatGuard(5000L, 15000L);
      // The handles are published under the lock before the timer starts, so the first heartbeat's
      // reference check already matches this connection.
      lock (_streamLock)
      {
        _activeConnection = conn;
        _activeStream = stream;
        _activeHeartbeatGuard = guard;
        // The MAC is recorded only once the connection holds the session, so a rejected or
        // failed connection never replaces the connected device's.
        ConnectedMac = conn.Mac;
      }

      // Due time 0 runs the first tick right away on a thread-pool thread, concurrently with the
      // read loop below.
      Timer heartbeatTimer = new Timer(_ => HeartbeatTick(conn, guard), null, 0, 5000);

      var handler = new SessionConnectionHandler(_injectionQueue, stream, _pairingConfig, TransportLabel);
      handler.TextReceived += text => TextReceived?.Invoke(text);
      handler.DeviceIdAccepted += deviceId => { ConnectedDeviceId = deviceId; ConnectedDeviceName = handler.ConnectedDeviceName; ConnectedTime = DateTime.Now; };
      handler.InputSyncReceived += text => InputSyncReceived?.Invoke(text);
      handler.InputSyncPhotoReceived += msg => InputSyncPhotoReceived?.Invoke(msg);
      handler.ImageReceived += (imageBytes, format) => ImageReceived?.Invoke(imageBytes, format);
      handler.ControlMessageReceived += message =>
      {
        if (message.Type == ControlMessageType.AsrFormRequest)
        {
          AsrFormRequested?.Invoke(message);
        }
        else if (message.Type == ControlMessageType.AsrFormCancel)
        {
          AsrFormCancelled?.Invoke(message);
        }
        else if (message.Type == ControlMessageType.RecordBusy)
        {
          RecordBusyReceived?.Invoke();
        }
        else if (message.Type == ControlMessageType.RecordRejected)
        {
          RecordRejectedReceived?.Invoke(message.Reason);
        }
        else if (message.Type == ControlMessageType.Heartbeat)
        {
          guard.OnHeartbeatReceived(NowMs());
        }
      };

      try
      {
        byte[] buffer = new byte[4096];
        while (_running)
        {
          int bytesRead = stream.Read(buffer, 0, buffer.Length);
          // A zero-byte read means the peer closed the stream; the loop ends normally and runs the
          // same cleanup as an exception.
          if (bytesRead == 0)
          {
            break;
          }
          // Every frame refreshes liveness, not only heartbeats, so a peer sending steady data is
          // never treated as dead.
          guard.OnFrameReceived(NowMs());
          // The buffer is reused on each read, so each chunk is copied before being handed to the
          // handler.
          byte[] data = new byte[bytesRead];
          Array.Copy(buffer, data, bytesRead);
          handler.Feed(data);
        }
      }
      catch (IOException)
      {
        // The connection may have been evicted by a new session; the cleanup below checks the reference
        // so an old session thread never tears down the new session.
      }
      catch (ObjectDisposedException)
      {
        // The handle was evicted by a new session — the old session thread exits silently; the cleanup branch below must check the reference.
      }

      // The timer is disposed first so no tick disposes the connection or writes a heartbeat
      // during cleanup.
      heartbeatTimer.Dispose();
      handler.OnDisconnect();
      bool shouldReleaseState;
      lock (_streamLock)
      {
        // Only clear the active handle and session state if this session still owns it
        // (an eviction may already have replaced it).
        shouldReleaseState = ReferenceEquals(_activeConnection, conn);
        if (shouldReleaseState)
        {
          _activeConnection = null;
          _activeStream = null;
          _activeHeartbeatGuard = null;
        }
      }
      if (shouldReleaseState)
      {
        ConnectedDeviceId = null;
        ConnectedDeviceName = null;
        ConnectedTime = null;
        ConnectedMac = null;
        _sessionManager.OnSessionEnded();
        StateChanged?.Invoke(_sessionManager.CurrentState);
      }
    }

    /// <summary>Ends the current session or pending negotiation, telling the client with <paramref name="quitType"/>.</summary>
    public void DisconnectCurrent(ControlMessageType quitType = ControlMessageType.PcQuit)
    {
      // Each branch ends the state its own way: a pending pairing ends the session, a pending
      // takeover is forced back by ForceReset.
      if (_sessionManager.CurrentState == SessionState.AwaitingPairing)
      {
        PairingNegotiator negotiator = _currentPairingNegotiator;
        _currentPairingNegotiator = null;
        negotiator?.Cancel(quitType);
        PairingCodeResolved?.Invoke();
        _sessionManager.OnSessionEnded();
        StateChanged?.Invoke(_sessionManager.CurrentState);
      }
      else if (_sessionManager.CurrentState == SessionState.AwaitingTakeover)
      {
        PairingNegotiator pairNegotiator = _currentPairingNegotiator;
        _currentPairingNegotiator = null;

        TakeoverNegotiator takeoverNegotiator = _currentTakeoverNegotiator;
        _currentTakeoverNegotiator = null;

        // When a takeover went on into pairing, the pairing negotiator is the one reading the
        // stream, so only it is cancelled.
        if (pairNegotiator != null)
        {
          pairNegotiator.Cancel(quitType);
          PairingCodeResolved?.Invoke();
        }
        else
        {
          takeoverNegotiator?.Cancel(quitType);
        }
        _sessionManager.ForceReset();
        StateChanged?.Invoke(_sessionManager.CurrentState);
      }
      else
      {
        lock (_streamLock)
        {
          try
          {
            byte[] quitMsg = new TcpMessage { Type = quitType }.ToBytes();
            _activeStream?.Write(quitMsg, 0, quitMsg.Length);
            _activeStream?.Flush();
            // The 50 ms pause gives the quit message time to leave before the connection is
            // disposed; it runs while the lock is held, delaying other senders.
            Thread.Sleep(50);
          }
          catch
          {
          }
          finally
          {
            // Disposing here makes the session thread's Read throw; its cleanup then finds the
            // handle already null and skips OnSessionEnded, which this method calls below.
            _activeConnection?.Dispose();
            _activeConnection = null;
            _activeStream = null;
            _activeHeartbeatGuard = null;
          }
        }

        ConnectedDeviceId = null;
        ConnectedDeviceName = null;
        ConnectedTime = null;
        ConnectedMac = null;
        _sessionManager.OnSessionEnded();
        StateChanged?.Invoke(_sessionManager.CurrentState);
      }
    }

    /// <summary>
    /// Asks the ongoing pairing negotiation for a new code; a no-op when no pairing is running.
    /// </summary>
    public void RegeneratePairingCode()
    {
      _currentPairingNegotiator?.RegenerateCode();
    }

    public void SendWatch() => SendControl(ControlMessageType.Watch);
    public void SendUnwatch() => SendControl(ControlMessageType.Unwatch);
    public void SendDim() => SendControl(ControlMessageType.Dim);
    public void SendRestore() => SendControl(ControlMessageType.Restore);
    public void SendStartRecord() => SendControl(ControlMessageType.StartRecord);
    public void SendStopRecord() => SendControl(ControlMessageType.StopRecord);

    /// <summary>PC returns phone ASR form edits.</summary>
    public void SendAsrFormResponse(string json)
    {
      var msg = new TcpMessage { Type = ControlMessageType.AsrFormResponse, Text = json };
      SendRaw(msg.ToBytes());
    }

    /// <summary>PC form cancel notice.</summary>
    public void SendAsrFormCancel(string json)
    {
      var msg = new TcpMessage { Type = ControlMessageType.AsrFormCancel, Text = json };
      SendRaw(msg.ToBytes());
    }

    /// <summary>Another transport asks this one to drop its connected client (the coordination layer passes the Bye bytes to send).</summary>
    public void EvictActiveClient(byte[] byeBytes)
    {
      bool evicted = false;
      // Unlike EvictLocally, the Bye write and dispose happen inside the lock, so a blocked write
      // holds up SendRaw and heartbeats until it returns.
      lock (_streamLock)
      {
        TransportConnection toEvict = _activeConnection;
        Stream streamToEvict = _activeStream;
        _activeConnection = null;
        _activeStream = null;
        _activeHeartbeatGuard = null;
        if (streamToEvict != null && toEvict != null)
        {
          try
          {
            streamToEvict.Write(byeBytes, 0, byeBytes.Length);
            streamToEvict.Flush();
          }
          catch
          {
          }
          toEvict.Dispose();
          evicted = true;
          // Clear the connection info right away so the UI connection status is cleared synchronously.
          ConnectedDeviceId = null;
          ConnectedDeviceName = null;
          ConnectedTime = null;
          ConnectedMac = null;
        }
      }

      if (!evicted)
      {
        // No active stream but a negotiation may be pending — cancel it,
        // otherwise this transport stays stuck in the pending pairing/takeover.
        PairingNegotiator pairNeg = _currentPairingNegotiator;
        if (pairNeg != null)
        {
          _currentPairingNegotiator = null;
          pairNeg.Cancel(ControlMessageType.Bye);
          PairingCodeResolved?.Invoke();
        }
        else
        {
          TakeoverNegotiator takeoverNeg = _currentTakeoverNegotiator;
          if (takeoverNeg != null)
          {
            _currentTakeoverNegotiator = null;
            takeoverNeg.Cancel(ControlMessageType.Bye);
          }
        }
      }
    }

    /// <summary>The subclass releases the underlying RFCOMM/Socket listener.</summary>
    public virtual void Dispose()
    {
    }

    private void SendControl(ControlMessageType type)
    {
      var msg = new TcpMessage { Type = type };
      SendRaw(msg.ToBytes());
    }

    /// <summary>The background 5 s timer fires: send a keepalive (when needed) + check whether the peer has timed out. When the peer is considered dead, Dispose the transport
    /// handle directly — the session's Read then throws and HandleActiveSession cleans up.</summary>
    private void HeartbeatTick(TransportConnection conn, HeartbeatGuard guard)
    {
      if (!_running)
      {
        return;
      }

      long now = NowMs();
      // Disposing the connection rather than the stream runs the transport cleanup; the session
      // thread then throws out of Read and runs the usual cleanup.
      if (guard.IsPeerDead(now))
      {
        try
        {
          conn.Dispose();
        }
        catch
        {
        }
        return;
      }

      // A heartbeat is sent only when the guard says so; since SendRaw also reports sent frames,
      // regular traffic can make keepalives unnecessary.
      if (guard.ShouldSend(now))
      {
        SendHeartbeat(conn);
      }
    }

    /// <summary>Sends a heartbeat only while <paramref name="conn"/> is still the active connection, so an evicted session never writes to the new session's stream.</summary>
    private void SendHeartbeat(TransportConnection conn)
    {
      lock (_streamLock)
      {
        if (!ReferenceEquals(_activeConnection, conn))
        {
          return;
        }
        Stream stream = _activeStream;
        if (stream == null || !_running)
        {
          return;
        }
        byte[] data = new TcpMessage { Type = ControlMessageType.Heartbeat }.ToBytes();
        try
        {
          stream.Write(data, 0, data.Length);
          stream.Flush();
          _activeHeartbeatGuard?.OnFrameSent(NowMs());
        }
        catch (Exception ex)
        {
          Logger.Error("[" + TransportLabel + "] Send heartbeat failed", ex);
        }
      }
    }

    private static long NowMs()
    {
      // The clock is shared by all instances, so timestamps from different transports can be
      // compared with each other.
      return _monotonic.ElapsedMilliseconds;
    }

    private void SendRaw(byte[] data)
    {
      lock (_streamLock)
      {
        // No active connection or the server stopped → nothing to send to.
        if (_activeStream == null || !_running)
        {
          return;
        }
        try
        {
          _activeStream.Write(data, 0, data.Length);
          _activeStream.Flush();
          // Any sent frame counts as outgoing traffic for the heartbeat guard.
          _activeHeartbeatGuard?.OnFrameSent(NowMs());
        }
        catch (Exception ex)
        {
          Logger.Error("[" + TransportLabel + "] Send to client failed", ex);
        }
      }
    }
  }
}
