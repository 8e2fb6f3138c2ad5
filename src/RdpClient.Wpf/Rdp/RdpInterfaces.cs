/*
 * COM interop declarations for the native remote desktop control. Two IUnknown interfaces pass it
 * passwords and other non-scriptable calls, an IDispatch interface describes the events it raises,
 * and a smaller internal interface receives a reduced set of those events in managed form.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RdpClient.Rdp;

// The native control's non-scriptable interfaces, used to hand it a password directly.
[ComImport, Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsTscNonScriptable
{
    /// <summary>
    /// The password crosses to native code as a BSTR, so it is passed as a string.
    /// </summary>
    void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
}

[ComImport, Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpClientNonScriptable
{
    void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
    void SetPortablePassword([MarshalAs(UnmanagedType.BStr)] string value);
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetPortablePassword();
    void SetPortableSalt([MarshalAs(UnmanagedType.BStr)] string value);
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetPortableSalt();
    void SetBinaryPassword([MarshalAs(UnmanagedType.BStr)] string value);
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetBinaryPassword();
    void SetBinarySalt([MarshalAs(UnmanagedType.BStr)] string value);
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetBinarySalt();
    void ResetPassword();
    void NotifyRedirectDeviceChange(nuint wParam, nint lParam);
    /// <summary>
    /// Both arrays are passed as bare pointers without a length, so the native side relies on
    /// numKeys for the count.
    /// </summary>
    void SendKeys(int numKeys, [In, MarshalAs(UnmanagedType.LPArray)] short[] keyUp,
        [In, MarshalAs(UnmanagedType.LPArray)] int[] keyData);
}

// Events raised by the native control.
[ComImport, Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IMsTscAxEvents
{
    /// <summary>
    /// Event calls are matched by these DispIds, not by method name or order, so each must match
    /// the control's dispatch ID.
    /// </summary>
    [DispId(2)]
    void OnConnected();
    [DispId(3)]
    void OnLoginComplete();
    [DispId(4)]
    void OnDisconnected(int discReason);
    [DispId(33)]
    void OnAutoReconnected();
    [DispId(34)]
    void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount);
}

internal interface IRdpEventTarget
{
    void OnLoginComplete();
    void OnDisconnected(int reason);
    /// <summary>
    /// Unlike OnAutoReconnecting2, this takes no networkAvailable flag.
    /// </summary>
    void OnAutoReconnecting(int disconnectReason, int attempt, int maxAttempts);
    void OnAutoReconnected();
}
