namespace RdpClient.Core.Security;

/// <summary>
/// The username, domain and password a connection actually logs in with.
///
/// A connection stores this either directly (its own credentials) or as a
/// reference to a shared credential in the vault, resolved at connect time.
/// It never writes the result back, so an edit made while a connection is
/// running cannot leak one connection's login into another.
/// </summary>
public sealed record ConnectionLogin(string UserName, string Domain, string? Password, string? SharedName, bool SharedMissing = false)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print Password, and reports only whether
    /// one is set and where it comes from.
    /// </summary>
    public override string ToString() => $"Login {UserName} ({(SharedName is null ? "own" : "shared")}, password {(Password is null ? "none" : "set")})";
}
