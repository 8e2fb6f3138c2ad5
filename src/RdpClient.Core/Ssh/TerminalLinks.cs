using System.Diagnostics.CodeAnalysis;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Links clicked in the terminal come from the remote host's output, so only web addresses are
/// handed to the shell: a <c>file:</c>, UNC or custom-protocol link could start a program.
/// </summary>
public static class TerminalLinks
{
    /// <summary>True only for an absolute http or https address with a host, after trimming.</summary>
    public static bool TryGetOpenableUrl(string? text, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.Host.Length > 0)
            return true;
        uri = null;
        return false;
    }

    /// <summary>
    /// <c>scheme://host[:port]/path</c> for the log: query, fragment and user info can carry
    /// tokens or passwords, which <c>Log.Redact</c> only masks in <c>password=</c> form.
    /// </summary>
    public static string ForLog(Uri uri)
        => uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
}
