using System.Text;
using System.Threading.Channels;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Plain-text session log.
///
/// <para><b>UTF-8.</b> <b>No BOM</b>. ANSI/CSI control sequences (cursor moves, line clears,
/// progress redraws) are stripped, so the log reads as scrollback — transcript only, not a
/// faithful rendering.</para>
///
/// <para><b>Off the render path.</b> Writes go through an unbounded channel drained by one
/// background task that writes whatever is queued and flushes after each batch.
/// <see cref="DisposeAsync"/> drains the channel before returning, so no queued output is
/// lost at shutdown.</para>
/// </summary>
public sealed class SessionLogWriter : IAsyncDisposable, IDisposable
{
    private readonly Task _writer;
    private readonly AnsiStripper _stripper = new();
    /// <summary>
    /// Only the write loop reads, so SingleReader holds. Write may be called from any thread.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    private int _disposed;

    private SessionLogWriter(string path)
    {
        FilePath = path;
        // FileMode.CreateNew: an existing file is never overwritten or appended to.
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
            64 * 1024, FileOptions.Asynchronous);
        // The loop owns the stream and closes it on exit. If the FileStream constructor throws, no
        // task starts and Start throws.
        _writer = Task.Run(() => WriteLoopAsync(stream));
    }

    /// <summary>The exact file this session is writing to (created at <see cref="Start"/>).</summary>
    public string FilePath { get; }

    /// <summary>
    /// Open a new log file in <paramref name="folder"/>. <b>Throws</b> if it can't be
    /// created, so callers can turn this off and say so.
    /// </summary>
    public static SessionLogWriter Start(string folder, string host, DateTime started)
    {
        Directory.CreateDirectory(folder);
        string baseName = FileNameFor(host, started);
        string path = Path.Combine(folder, baseName + ".log");
        // Tries base.log, then base-2.log, base-3.log and so on. If a file appears after the
        // check, CreateNew throws instead of overwriting it.
        for (int i = 2; File.Exists(path); i++) // never clobber a clash (two windows, one second)
            path = Path.Combine(folder, $"{baseName}-{i}.log");
        return new SessionLogWriter(path);
    }

    /// <summary>
    /// Queue raw remote output for the log. Non-blocking, never throws: the render path must stay
    /// fast even on a slow disk. Silently dropped once disposing (after <see cref="DisposeAsync"/>).
    /// </summary>
    public void Write(string serverOutput)
    {
        // Empty chunks are skipped. Once the channel is completed, by dispose or a write failure,
        // TryWrite returns false and the chunk is dropped.
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrEmpty(serverOutput))
            return;
        _queue.Writer.TryWrite(serverOutput);
    }

    /// <summary>
    /// The first write failure of the session, or <c>null</c>. An I/O failure stops the writer
    /// task; surfacing it gives a cause (disk full, policy, antivirus holding the file).
    /// </summary>
    public string? Error { get; private set; }

    private async Task WriteLoopAsync(FileStream stream)
    {
        // await using closes the file on every exit, including after the catch. A failure in that
        // final flush escapes the task and is caught in DisposeAsync.
        await using StreamWriter writer =
            new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: 64 * 1024);
        try
        {
            // Returns false only once the channel is completed and empty, so everything queued
            // before completion is written.
            while (await _queue.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // Write everything queued so far, then flush once per batch.
                while (_queue.Reader.TryRead(out string? part))
                    await writer.WriteAsync(_stripper.Process(part)).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            _queue.Writer.TryComplete(); // better a truncated log than an endless pile-up
        }
    }

    /// <summary>
    /// Stop accepting writes, then wait for the queue to finish draining and the file to
    /// flush and close. Idempotent.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call drains. A later or concurrent call returns at once, possibly before
        // the file is closed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _queue.Writer.TryComplete();
        try { await _writer.ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ObjectDisposedException)
        { Error ??= ex.Message; } // disk full / revoked access while flushing the tail
    }

    /// <summary>
    /// Synchronous dispose: waits up to five seconds for <see cref="DisposeAsync"/>.
    /// Never call blockingly from an async context.
    /// </summary>
    public void Dispose()
    {
        // If the five seconds pass, this returns while draining continues in the background.
        DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
    }

    // ------------------------------------------------------------------
    // Naming
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>&lt;host&gt;_&lt;yyyyMMdd-HHmmss&gt;.log</c> — host sanitized for Windows paths
    /// (invalid/awkward chars → <c>_</c>). Sorts chronologically.
    /// </summary>
    public static string FileNameFor(string host, DateTime started)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: "fe80::1%eth0" becomes "fe80__1_eth0". Surrounding dots and underscores are
        // then trimmed.
        string safe = new string(
            (host ?? "").Trim().Select(c => invalid.Contains(c) || c == ' ' || c == '%' || c == ':' ? '_' : c)
            .ToArray()).Trim('.', '_');
        if (safe.Length == 0) safe = "session";
        if (safe.Length > 80) safe = safe[..80]; // keep paths short

        // Invariant culture keeps the timestamp's digits and calendar the same in every locale.
        return safe + "_" + started.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Drops terminal escape and control sequences, keeping plain text, tabs and line breaks.
/// Stateful so a sequence split across two received chunks is still removed whole
/// (a lone dangling <c>ESC</c> followed by "[2J" in the next chunk
/// would otherwise leak as a stray <c>[2J</c>).
/// </summary>
public sealed class AnsiStripper
{
    private enum State
    {
        Text,
        Escape,
        Csi,
        String,
        StringEscape
    }

    /// <summary>
    /// Carried between Process calls. Only the single write loop calls Process, so no locking is
    /// needed.
    /// </summary>
    private State _state = State.Text;

    /// <summary>Returns <paramref name="chunk"/> with ANSI sequences removed; state carries across calls.</summary>
    public string Process(string chunk)
    {
        var sb = new StringBuilder(chunk.Length);
        foreach (char c in chunk)
        {
            if (Step(c) && (c is '\t' or '\n' or '\r' || !char.IsControl(c))) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>True when no sequence is open, so the last sequence ended with the last step.</summary>
    internal bool InText => _state == State.Text;

    /// <summary>
    /// Advances the parser by one character; true when it is text rather than part of a sequence.
    /// <see cref="TerminalHighlighter"/> shares the parser so it colours text only and passes
    /// sequences through whole.
    /// </summary>
    internal bool Step(char c)
    {
        switch (_state)
        {
            case State.Text:
                if (c == '\x1b') _state = State.Escape;
                else if (c == '\x9b') _state = State.Csi; // 8-bit CSI introducer
                else return true;
                break;

            case State.Escape:
                // Bytes 0x20–0x2F are intermediates. Any other byte ends the sequence and is
                // dropped, so ESC ( B drops all three characters.
                _state = c switch
                {
                    '[' => State.Csi,                    // CSI    ESC [
                    ']' or 'P' or 'X' or '^' or '_' => State.String, // OSC/DCS/SOS/PM/APC, ESC-introduced
                    < ' ' or > '/' => State.Text,        // final byte of a short escape sequence (or a control char)
                    _ => State.Escape                    // intermediate byte of an escape sequence; keep waiting
                };
                break;

            case State.Csi:
                // Parameter bytes, intermediates, and even newlines or text are dropped until
                // a byte in @..~ arrives. Example: ESC [ 3 1 m.
                if (c >= '@' && c <= '~') _state = State.Text; // CSI ends at the final byte
                break;

            case State.String:             // OSC/DCS payload goes until ST or BEL
                if (c == '\x07') _state = State.Text;
                else if (c == '\x1b') _state = State.StringEscape;
                break;

            case State.StringEscape:
                // Any other byte after ESC resumes the payload and is dropped with it.
                _state = c == '\\' ? State.Text : State.String; // ESC \ terminates
                break;
        }
        return false;
    }
}
