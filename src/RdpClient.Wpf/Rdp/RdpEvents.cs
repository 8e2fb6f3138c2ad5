using System.Runtime.InteropServices;

namespace RdpClient.Rdp;

/// <summary>
/// How a session ended, so the tab can tell a user's own disconnect from a failure and from a
/// take-over, which must not be answered by reconnecting.
/// </summary>
public sealed class RdpDisconnectedEventArgs : EventArgs
{
    public RdpDisconnectedEventArgs(int reason, string message, bool userInitiated, int extendedReason)
    {
        Reason = reason;
        Message = message;
        UserInitiated = userInitiated;
        ExtendedReason = extendedReason;
    }

    public int Reason { get; }
    public string Message { get; }
    public bool UserInitiated { get; }
    /// <summary>The control's extended disconnect reason, or -1 when it could not be read.</summary>
    public int ExtendedReason { get; }

    /// <summary>
    /// Reason 3 (by the server) with extended reason 5: another connection replaced this session.
    /// </summary>
    public bool TakenOver => Reason == 3 && ExtendedReason == 5;
}

/// <summary>Progress of the control's own reconnect after a network drop, for the tab's status.</summary>
public sealed class RdpAutoReconnectEventArgs : EventArgs
{
    public RdpAutoReconnectEventArgs(int attempt, int maxAttempts)
    {
        Attempt = attempt;
        MaxAttempts = maxAttempts;
    }

    public int Attempt { get; }
    public int MaxAttempts { get; }
}

/// <summary>
/// Receives the control's COM events through a connection point and hands them to the control
/// that hosts it. COM calls it through IDispatch, so it must be public and COM-visible, and
/// ClassInterfaceType.None makes <see cref="IMsTscAxEvents"/> its default dispatch interface.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    private readonly IRdpEventTarget _target;

    internal RdpEventSink(IRdpEventTarget target) => _target = target;

    /// <summary>Nothing to do: the state poll raises Connected once the control reports it.</summary>
    public void OnConnected() { }

    public void OnLoginComplete() => _target.OnLoginComplete();

    public void OnDisconnected(int discReason) => _target.OnDisconnected(discReason);

    public void OnAutoReconnected() => _target.OnAutoReconnected();

    public void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount) =>
        _target.OnAutoReconnecting(disconnectReason, attemptCount, maxAttemptCount);
}
