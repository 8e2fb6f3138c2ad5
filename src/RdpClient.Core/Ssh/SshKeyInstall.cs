namespace RdpClient.Core.Ssh;

/// <summary>
/// Installs one OpenSSH public-key line.
/// </summary>
public static class SshKeyInstall
{
    private const string AddedMarker = "RUBYREMOTE_KEY_ADDED";
    private const string PresentMarker = "RUBYREMOTE_KEY_PRESENT";

    /// <summary>
    /// Builds the single remote command sent as this SSH connection's "exec" request.
    /// </summary>
    /// <remarks>
    /// The command creates <c>~/.ssh</c> and <c>authorized_keys</c> with user-only permissions,
    /// reports <c>PresentMarker</c> if the key is already listed, and otherwise appends the
    /// key line (on a fresh line) and reports <c>AddedMarker</c>.
    /// </remarks>
    public static string Command(string publicKeyLine)
    {
        // At most three parts: type, base64 blob, and a comment that may itself contain spaces.
        string[] parts = (publicKeyLine ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || (!parts[0].StartsWith("ssh-", StringComparison.Ordinal)
                                 && !parts[0].StartsWith("ecdsa-", StringComparison.Ordinal))
                             || parts[1].Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=')))
        {
            throw new ArgumentException("Not an OpenSSH public key line.", nameof(publicKeyLine));
        }

        // Control characters are removed so the appended entry stays on one line.
        string normalized = string.Join(' ', parts.Select(p => new string(p.Where(c => !char.IsControl(c)).ToArray())));
        // Only type and blob are matched, so the same key with another comment counts as present.
        string comparable = parts[0] + " " + parts[1];
        // The tail check adds a newline first when the file's last byte isn't one, so the key
        // isn't joined to the previous line.
        return "umask 077 && mkdir -p ~/.ssh && chmod 700 ~/.ssh && touch ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys"
             + " && if grep -qF " + Quote(comparable) + " ~/.ssh/authorized_keys;"
             + $" then echo {PresentMarker};"
             + " else if [ -s ~/.ssh/authorized_keys ] && [ -n \"$(tail -c 1 ~/.ssh/authorized_keys)\" ];"
             + " then echo >> ~/.ssh/authorized_keys; fi;"
             + $" printf '%s\\n' {Quote(normalized)} >> ~/.ssh/authorized_keys && echo {AddedMarker}; fi";
    }

    public static bool Succeeded(string? output, out bool added)
    {
        added = output?.Contains(AddedMarker, StringComparison.Ordinal) == true;
        return added || output?.Contains(PresentMarker, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Example: a'b becomes 'a'\''b'.
    /// </summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
