using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RdpClient.Core.Diagnostics;

/// <summary>
/// Lightweight, fire-and-forget application log. Writes plain text to the per-user
/// local application data directory (or <see cref="DirectoryOverride"/>), one file
/// per day, and prunes files older than two weeks once per run (at the first write).
/// The logging calls never throw to the caller - a failed log write must never break
/// the product it is diagnosing.
/// </summary>
public static partial class Log
{
    /// <summary>Injectable output root for unattended/headless runs and tests; when
    /// set, the log lands here instead of the per-user LocalAppData directory.</summary>
    public static string? DirectoryOverride { get; set; }

    /// <summary>
    /// Reading this creates the folder each time, so callers can append without checking; a failed
    /// create throws here.
    /// </summary>
    public static string Directory
    {
        get
        {
            var dir = DirectoryOverride
                      ?? Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "RubyRemote",
                          "logs");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string CurrentFile
    {
        get
        {
            // The local date is read on every call, so entries after midnight go to the next day's
            // file.
            return Path.Combine(Directory, $"{FilePrefix}{DateTime.Now:yyyyMMdd}.log");
        }
    }

    /// <summary>Log name derives from the product name so a rebrand touches one place.</summary>
    private static readonly string FilePrefix =
        AppInfo.DisplayName.ToLowerInvariant() + "-";

    /// <summary>
    /// Serialises appends from concurrent callers and guards the one-time prune flag.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _pruned;

    public static void Info(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "")
    {
        Write("INFO ", message, null, file);
    }

    public static void Warn(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "")
    {
        Write("WARN ", message, null, file);
    }

    public static void Error(string message, Exception? ex = null, [System.Runtime.CompilerServices.CallerFilePath] string file = "")
    {
        Write("ERROR", message, ex, file);
    }

    private static void Write(string level, string message, Exception? ex, string file)
    {
        try
        {
            var source = Path.GetFileNameWithoutExtension(file);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{source}] {message}";
            if (ex is not null)
            {
                // Each exception line is indented four spaces so it reads as part of the entry
                // above it.
                line += Environment.NewLine + "    " + ex.ToString().Replace(Environment.NewLine, Environment.NewLine + "    ");
            }

            // Scrub before the bytes hit disk.
            line = Redact(line);

            lock (Gate)
            {
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
                // The flag is set before pruning, so a prune that throws is not retried on later
                // writes.
                if (!_pruned)
                {
                    _pruned = true;
                    Prune();
                }
            }
        }
        catch
        {
            // Logging is best-effort by contract; nothing to do if the disk is sick.
        }
    }

    /// <summary>Last resort against diagnostic scrawl containing credentials: PEM
    /// <c>-----BEGIN … PRIVATE KEY-----</c> blocks and everything from a
    /// <c>PuTTY-User-Key-File-N:</c> marker onward are replaced, and
    /// <c>password=</c>/<c>token=</c>-shaped values collapsed to
    /// <c>[redacted]</c>.</summary>
    public static string Redact(string text)
    {
        // A PEM block missing its END marker is masked through to the end of the text.
        text = PemBlock().Replace(text, "[private key redacted]");
        // Everything from the PuTTY marker on, including later lines and exception text, is
        // replaced.
        text = PuttyKey().Replace(text, "[private key redacted]");
        // A value is a non-space run OR a quoted span (JSON, e.g. `"password": "hunter2"`).
        // The `set|none|…` lookahead keeps state values such as `vault=none` or
        // `privateKeyPassphrase=set` surviving redaction - those are the diagnostic
        // values the logs exist to carry.
        return SecretValue().Replace(text, m =>
            m.Groups["name"].Value + m.Groups["sep"].Value + "[redacted]");
    }

    [GeneratedRegex(@"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----.*?(-----END [A-Z0-9 ]*PRIVATE KEY-----|$)", RegexOptions.Singleline)]
    private static partial Regex PemBlock();

    [GeneratedRegex(@"PuTTY-User-Key-File-\d+:.*", RegexOptions.Singleline)]
    private static partial Regex PuttyKey();

    /// <summary>
    /// "token: abc123" becomes "token: [redacted]" and "passphrase=set" stays, but
    /// "password=settings" is masked because the lookahead needs a word boundary.
    /// </summary>
    [GeneratedRegex(@"(?<name>\b(?:password|passwd|pwd|passphrase|secret|token)s?""?)(?<sep>\s*[=:]\s*)(?!(?:set|none|yes|no|true|false)\b)(?<value>""[^""]*""|'[^']*'|\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex SecretValue();

    private static void Prune()
    {
        // Age is taken from the last write time, not the date in the file name.
        var cutoff = DateTime.Now.AddDays(-14);
        // Only files with the log prefix match, so other files in an overridden folder stay.
        foreach (var file in new DirectoryInfo(Directory).GetFiles($"{FilePrefix}*.log"))
        {
            if (file.LastWriteTime < cutoff)
            {
                file.Delete();
            }
        }
    }
}
