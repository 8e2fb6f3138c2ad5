/*
 * Contract for a disposable view that hosts one remote session, with its connection entry, its
 * state and change event, connect, disconnect and reconnect actions, and activation hooks.
 */
using RdpClient.Core.Models;

namespace RdpClient.Wpf.Views;

/// <summary>A view hosting one remote session.</summary>
public interface ISessionView : IDisposable
{
    ConnectionEntry Entry { get; }

    SessionState State { get; }

    event EventHandler StateChanged;

    void Connect();

    void Disconnect();

    void Reconnect();

    void OnActivated();

    void OnDeactivated();
}

public enum SessionState
{
    Idle = 0,
    Connecting = 1,
    Connected = 2,
    Disconnected = 3,
    Failed = 4,
}
