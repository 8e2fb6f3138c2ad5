namespace RdpClient.Core.Security;

/// Named username/password kept in the encrypted vault, so connections can
/// share one identity instead of each storing their own copy.
public sealed record VaultCredential(Guid Id, string Name, string UserName, string Domain, string Password, DateTime Created)
{
    /// <summary>
    /// Leaves out UserName, Domain and Password, so logging a credential never prints the secret
    /// the generated record ToString would show.
    /// </summary>
    public override string ToString() => $"Credential {Name} ({Id})";
}
