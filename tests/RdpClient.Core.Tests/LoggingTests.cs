using System.Text;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Ssh;

namespace RdpClient.Core.Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData("login password=hunter2 ok", "login password=[redacted] ok")]
    [InlineData("""{"Password": "two words", "user": "me"}""", """{"Password": [redacted], "user": "me"}""")]
    [InlineData("token: abc123", "token: [redacted]")]
    [InlineData("passphrase=set vault=none", "passphrase=set vault=none")]
    [InlineData("password=settings", "password=[redacted]")]
    [InlineData("key -----BEGIN OPENSSH PRIVATE KEY-----\nAAAA\n-----END OPENSSH PRIVATE KEY----- done", "key [private key redacted] done")]
    [InlineData("read PuTTY-User-Key-File-3: ssh-ed25519\nPrivate-Lines: 1", "read [private key redacted]")]
    public void Redact_masks_secrets_and_keys_but_keeps_state_words(string text, string expected)
        => Assert.Equal(expected, Log.Redact(text));

    [Fact]
    public async Task A_session_log_is_plain_utf8_text_in_a_file_of_its_own()
    {
        var started = new DateTime(2026, 12, 1, 9, 30, 5);
        var log = SessionLogWriter.Start(_dir.Path, "fe80::1%eth0", started);
        Assert.Equal("fe80__1_eth0_20261201-093005.log", Path.GetFileName(log.FilePath));
        log.Write("\x1b[1;32muser@host\x1b[0m:~$ ls\r\n");
        log.Write("caf\u00e9 \x1b");
        log.Write("[2Jdone\n");
        await log.DisposeAsync();
        log.Write("late");

        Assert.Null(log.Error);
        Assert.Equal(Encoding.UTF8.GetBytes("user@host:~$ ls\r\ncaf\u00e9 done\n"), File.ReadAllBytes(log.FilePath));
        using var second = SessionLogWriter.Start(_dir.Path, "fe80::1%eth0", started);
        Assert.EndsWith("_20261201-093005-2.log", second.FilePath);
    }

    [Theory]
    [InlineData(new[] { "\x1b]0;title\x07prompt" }, "prompt")]
    [InlineData(new[] { "\x1b]8;;http://x/\x1b", "\\link" }, "link")]
    [InlineData(new[] { "a\x1b(Bb\tc\x07\r\n" }, "ab\tc\r\n")]
    [InlineData(new[] { "\x1b[3", "1mred" }, "red")]
    [InlineData(new[] { "\x9b" + "2Kx" }, "x")]
    public void AnsiStripper_drops_sequences_even_when_split_across_chunks(string[] chunks, string expected)
    {
        var stripper = new AnsiStripper();
        Assert.Equal(expected, string.Concat(chunks.Select(stripper.Process)));
    }
}

[Collection("AppPaths")]
public sealed class LogFileTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Log_lines_reach_the_day_file_already_redacted()
    {
        Log.DirectoryOverride = _dir.Path;
        try
        {
            Log.Warn("connect failed password=hunter2");
            Log.Error("boom", new InvalidOperationException("inner"));
            var text = File.ReadAllText(Log.CurrentFile);
            Assert.Contains("WARN  [LoggingTests] connect failed password=[redacted]", text);
            Assert.Contains("ERROR [LoggingTests] boom" + Environment.NewLine + "    System.InvalidOperationException: inner", text);
            Assert.DoesNotContain("hunter2", text);
        }
        finally
        {
            Log.DirectoryOverride = null;
        }
    }
}
