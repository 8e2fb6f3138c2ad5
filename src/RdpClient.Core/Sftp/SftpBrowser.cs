/*
 * Wraps an SSH.NET SftpClient for a remote file browser: connecting with a host-key callback,
 * listing folders as RemoteEntry records, creating, renaming and deleting entries, and bulk
 * uploads and downloads with progress and conflict prompts. ConnectAsync comes first and sets
 * HomeDirectory from the server's working directory. Transfers first build a full plan of folders
 * and sized files, then create the folders, then move the files one at a time, reporting
 * cumulative bytes so a single bar spans the whole batch. Symbolic links are removed and renamed
 * through their listed entry so the link, not its target, is affected. Transport errors raise
 * Disconnected at most once per instance.
 */
using System.IO;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Settings;
using RdpClient.Core.Ssh;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RdpClient.Core.Sftp;

/// <summary>
/// An SFTP session on its own SSH stream — separate from the terminal's, so
/// browsing, transferring or erroring out here can never touch a shell that
/// has typed work in it.
/// </summary>
public sealed class SftpBrowser : IDisposable
{
    /// <summary>
    /// Appended to a download's local path while it is being written; the file takes its real name
    /// only after the transfer completes, and the partial file is deleted if anything fails.
    /// </summary>
    private const string PartialSuffix = ".rubyremote-part";
    /// <summary>
    /// Caps the extra STAT calls one ListAsync makes; links past this count keep
    /// LinkTargetIsDirectory false.
    /// </summary>
    private const int MaxLinksToResolve = 500;

    private readonly SftpClient _client;
    private readonly string _host;
    /// <summary>
    /// Volatile because it is read from SSH.NET event callbacks as well as from callers.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange in RaiseDisconnected and never reset.
    /// </summary>
    private int _disconnectedRaised;

    /// <summary>
    /// Stays "/" until ConnectAsync succeeds.
    /// </summary>
    public string HomeDirectory { get; private set; } = "/";

    /// <summary>The transport died under us — shown as a banner, not a crash.</summary>
    public event Action<string>? Disconnected;

    public SftpBrowser(ConnectionInfo connectionInfo,
                       Func<string, string, bool> verifyHostKey,
                       TimeSpan? keepAlive = null)
    {
        _host = connectionInfo.Host;
        _client = new SftpClient(connectionInfo)
        {
            KeepAliveInterval = keepAlive ?? SshKeepAlive.Interval(AppSettings.DefaultSshKeepAliveSeconds),
            OperationTimeout = TimeSpan.FromMinutes(2)
        };
        // The connection proceeds only if the callback returns true for the key type and its
        // "SHA256:"-prefixed fingerprint.
        _client.HostKeyReceived += (_, e) => e.CanTrust = verifyHostKey(e.HostKeyName, "SHA256:" + e.FingerPrintSHA256);
        // Every transport error is routed to RaiseDisconnected, which lets only the first one
        // through.
        _client.ErrorOccurred += (_, e) => RaiseDisconnected(e.Exception.Message);
    }

    public bool IsConnected => !_disposed && _client.IsConnected;

    public TimeSpan KeepAlive
    {
        get => _client.KeepAliveInterval;
        set
        {
            // Skips the assignment once disposed, or when the value is unchanged.
            if (!_disposed && _client.KeepAliveInterval != value)
                _client.KeepAliveInterval = value;
        }
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Reads the client's working directory right after login, which is the server's starting
        // folder for this account.
        HomeDirectory = RemotePath.Normalize(_client.WorkingDirectory, "/");
        Log.Info("SFTP connected to " + _host);
    }

    /// <summary>
    /// Entries of a directory in the order the server lists them, without
    /// "." and "..".
    /// </summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var directory = RemotePath.Normalize(path, "/");
        var entries = new List<RemoteEntry>();
        // Post-increment means the first 500 links are resolved: at the 501st link resolved is
        // 500, and 500 < 500 is false.
        int resolved = 0;
        await foreach (var file in _client.ListDirectoryAsync(directory, cancellationToken).ConfigureAwait(false))
        {
            var name = file.Name;
            if (name is "." or "..") continue;
            var entry = ToEntry(file, directory);

            // A symlink's own mode says "lrwxrwxrwx", not what it points at,
            // so a folder link would be neither openable nor downloadable.
            // One STAT each — bounded, and only for links.
            if (entry.IsSymbolicLink && resolved++ < MaxLinksToResolve)
                entry = entry with { LinkTargetIsDirectory = await IsDirectoryAsync(entry.FullPath, cancellationToken).ConfigureAwait(false) };

            entries.Add(entry);
        }
        return entries;
    }

    public async Task<bool> IsDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        // Not-found, permission and SSH errors give false, so a broken link still lists as a plain
        // link; any other exception propagates.
        try
        {
            var attributes = await _client.GetAttributesAsync(path, cancellationToken).ConfigureAwait(false);
            return attributes.IsDirectory;
        }
        // A broken link or a vanished root — still listable as a link.
        catch (Exception ex) when (ex is SftpPathNotFoundException or SftpPermissionDeniedException or SshException)
        { return false; }
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => _client.ExistsAsync(path, cancellationToken);

    /// <summary>Refuses to clobber an existing name.</summary>
    public async Task CreateDirectoryAsync(string parent, string name, CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidName(name);
        var path = RemotePath.Combine(parent, name);
        // Checked before creating, so an existing file or folder of that name raises IOException
        // rather than reaching the server's mkdir.
        if (await _client.ExistsAsync(path, cancellationToken).ConfigureAwait(false))
            throw new IOException($"\"{name}\" already exists.");
        await _client.CreateDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
        Log.Info("SFTP new folder " + name);
    }

    public async Task RenameAsync(RemoteEntry entry, string newName, CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidName(newName);
        // A rename to the same name does nothing, but only after the name has passed validation.
        if (newName == entry.Name) return;
        var target = RemotePath.Combine(RemotePath.Parent(entry.FullPath), newName);
        if (await _client.ExistsAsync(target, cancellationToken).ConfigureAwait(false))
            throw new IOException($"\"{newName}\" already exists.");
        // A link is moved through its listed entry so the link itself is renamed rather than its
        // target.
        if (entry.IsSymbolicLink)
            (await ListedAsync(entry.FullPath, cancellationToken).ConfigureAwait(false)).MoveTo(target);
        else
            await _client.RenameFileAsync(entry.FullPath, target, cancellationToken).ConfigureAwait(false);
        Log.Info("SFTP rename " + entry.Name + " -> " + newName);
    }

    public async Task<TransferResult> DeleteAsync(IReadOnlyList<RemoteEntry> entries,
                                                  IProgress<TransferProgress> progress,
                                                  CancellationToken cancellationToken)
    {
        // Entries are deleted in order; the first failure propagates, leaving earlier entries
        // already gone, and the result counts only completed deletions.
        int done = 0;
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new TransferProgress("Deleting", entry.Name, 0, 0, done, entries.Count));

            // ToEntry gives links the SymbolicLink kind, so a link to a folder never takes the
            // recursive branch and only the link is removed.
            if (entry.Kind == RemoteEntryKind.Directory)
                await DeleteDirectoryTreeAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
            else if (entry.IsSymbolicLink)
                (await ListedAsync(entry.FullPath, cancellationToken).ConfigureAwait(false)).Delete();
            else
                await _client.DeleteFileAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);

            Log.Info("SFTP delete " + entry.Name + (entry.Kind == RemoteEntryKind.Directory ? " (folder)" : ""));
            done++;
        }
        progress?.Report(new TransferProgress("Deleting", "", 0, 0, done, entries.Count));
        return new TransferResult(done, 0, 0);
    }

    // A folder goes bottom-up. Its listing is taken in full first, so no
    // enumerator stays open while the recursion runs.
    private async Task DeleteDirectoryTreeAsync(string path, CancellationToken cancellationToken)
    {
        var children = new List<Renci.SshNet.Sftp.ISftpFile>();
        await foreach (var child in _client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false))
            if (child.Name is not ("." or "..")) children.Add(child);

        foreach (var child in children)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var childPath = RemotePath.Combine(path, child.Name);
            // Only real folders recurse; links, files and special entries are deleted as single
            // entries.
            if (child.IsDirectory && !child.IsSymbolicLink)
                await DeleteDirectoryTreeAsync(childPath, cancellationToken).ConfigureAwait(false);
            else
                // A link — even one to a folder — is removed as the link: the listed file is, where
                // the path would be resolved to the link's target (see ListedAsync).
                child.Delete();
        }
        // Runs only after every child is gone, since the folder must be empty to be removed.
        await _client.DeleteDirectoryAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TransferResult> UploadAsync(
        IReadOnlyList<string> localPaths,
        string remoteDirectory,
        Func<string, ConflictDecision> onConflict,
        IProgress<TransferProgress> progress,
        CancellationToken cancellationToken)
    {
        // Every remote target below is built by combining onto this normalized folder.
        var destination = RemotePath.Normalize(remoteDirectory, "/");

        // Folder first, then files, so every parent exists before it's written to.
        var foldersToCreate = new List<string>();
        var files = new List<UploadItem>();

        foreach (var local in localPaths)
        {
            // A local path that is neither an existing file nor an existing folder is left out of
            // the plan without counting as skipped.
            if (File.Exists(local))
            {
                var name = Path.GetFileName(local);
                files.Add(new UploadItem(local, RemotePath.Combine(destination, name), name, new FileInfo(local).Length));
            }
            else if (Directory.Exists(local))
            {
                // Trimming makes GetFileName return the folder's own name: "C:\docs\" becomes
                // "C:\docs", giving "docs".
                var root = Path.TrimEndingDirectorySeparator(local);
                var rootName = Path.GetFileName(root);
                var rootRemote = RemotePath.Combine(destination, rootName);
                foldersToCreate.Add(rootRemote);

                // Reparse points such as junctions and symlinks are not followed, and unreadable
                // subfolders are passed over instead of throwing.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                };
                // A local subfolder "C:\docs\a\b" becomes "a/b" relative to the root, giving
                // "<destination>/docs/a/b" remotely.
                foreach (var sub in Directory.EnumerateDirectories(root, "*", options))
                    foldersToCreate.Add(RemotePath.Combine(rootRemote, Path.GetRelativePath(root, sub).Replace('\\', '/')));
                foreach (var file in Directory.EnumerateFiles(root, "*", options))
                {
                    var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                    files.Add(new UploadItem(file, RemotePath.Combine(rootRemote, rel), Path.GetFileName(file), new FileInfo(file).Length));
                }
            }
        }

        // Sizes are taken while planning; the bar's total does not change if a file grows before
        // it is sent.
        long totalBytes = files.Sum(f => f.Size);
        long doneBytes = 0;
        int done = 0, skipped = 0;
        // Holds an apply-to-all answer for the rest of the batch, so the prompt is not shown
        // again.
        ConflictChoice? always = null;

        // Folders that already exist remotely are reused rather than treated as conflicts.
        foreach (var dir in foldersToCreate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await _client.ExistsAsync(dir, cancellationToken).ConfigureAwait(false))
                await _client.CreateDirectoryAsync(dir, cancellationToken).ConfigureAwait(false);
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new TransferProgress("Uploading", file.Name, doneBytes, totalBytes, done, files.Count));

            if (await _client.ExistsAsync(file.RemotePath, cancellationToken).ConfigureAwait(false))
            {
                // The prompt runs only when no apply-to-all answer is remembered; Replace falls
                // through to an upload that overwrites.
                var choice = always ?? Decide(onConflict, file.Name, ref always);
                if (choice == ConflictChoice.Cancel) throw new OperationCanceledException(cancellationToken);
                // A skipped file's bytes still count as done, so the bar reaches its total.
                if (choice == ConflictChoice.Skip) { skipped++; doneBytes += file.Size; continue; }
            }

            // Captured per file so the progress callback adds the bytes sent so far to the bytes
            // finished before this file.
            long startBytes = doneBytes;
            // Reports the absolute batch position: with 300 bytes done before a file and 50 of it
            // sent, the bar shows 350.
            var sink = new SyncProgress<UploadFileProgressReport>(r => progress?.Report(new TransferProgress(
                "Uploading", file.Name, startBytes + (long)r.TotalBytesUploaded, totalBytes, done, files.Count)));

            try
            {
                await using var stream = new FileStream(file.LocalPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 81920, useAsync: true);
                await _client.UploadFileAsync(stream, file.RemotePath, true, sink, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cleanup uses CancellationToken.None because the caller's token is already
                // cancelled; a failed delete is ignored, and the cancellation is rethrown either
                // way.
                try { await _client.DeleteFileAsync(file.RemotePath, CancellationToken.None).ConfigureAwait(false); }
                catch { /* nothing partial to clean */ }
                throw;
            }

            Log.Info($"SFTP upload {file.Name} ({FileSize.Format(file.Size)})");
            // Set from the planned size rather than the last callback value, so the next file
            // starts from an exact sum.
            doneBytes = startBytes + file.Size;
            done++;
        }

        progress?.Report(new TransferProgress("Uploading", "", doneBytes, totalBytes, done, files.Count));
        // The result carries counts of sent and skipped files together with the byte total, which
        // includes the bytes of skipped files.
        return new TransferResult(done, skipped, doneBytes);
    }

    public async Task<TransferResult> DownloadAsync(
        IReadOnlyList<RemoteEntry> entries,
        string localDirectory,
        Func<string, ConflictDecision> onConflict,
        IProgress<TransferProgress> progress,
        CancellationToken cancellationToken)
    {
        var directories = new List<string>();
        var files = new List<DownloadItem>();
        int skipped = 0;

        foreach (var entry in entries)
        {
            // Names with no usable local form are counted as skipped instead of being downloaded.
            var localName = RemotePath.ToLocalName(entry.Name);
            if (localName is null)
            {
                skipped++;
                continue;
            }
            var localPath = Path.Combine(localDirectory, localName);
            // Zero counts show that the plan is still being built.
            progress?.Report(new TransferProgress("Preparing", entry.Name, 0, 0, 0, 0));

            if (entry.IsDirectoryLike)
            {
                directories.Add(localPath);
                // The recursive walk adds files and subfolders to the shared lists and returns how
                // many children it left out.
                skipped += await CollectDownloadsAsync(entry.FullPath, localPath, directories, files, cancellationToken).ConfigureAwait(false);
            }
            else if (entry.Kind is RemoteEntryKind.File or RemoteEntryKind.SymbolicLink)
            {
                // A top-level link has no known size — one STAT buys a real bar.
                long size = entry.Size;
                // A link's listed size is the link's own, so the target is STATed; a broken link
                // is counted as skipped.
                if (entry.IsSymbolicLink)
                {
                    try { size = (await _client.GetAttributesAsync(entry.FullPath, cancellationToken).ConfigureAwait(false)).Size; }
                    catch (SftpPathNotFoundException) { skipped++; continue; }
                }
                files.Add(new DownloadItem(entry.FullPath, localPath, entry.Name, size, entry.Modified));
            }
            else skipped++;
        }

        // All local folders are created before any file arrives; existing folders are left as they
        // are.
        foreach (var dir in directories)
            Directory.CreateDirectory(dir);

        long total = files.Sum(f => f.Size);
        long doneBytes = 0;
        int done = 0;
        ConflictChoice? always = null;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new TransferProgress("Downloading", file.Name, doneBytes, total, done, files.Count));

            if (File.Exists(file.LocalPath) || Directory.Exists(file.LocalPath))
            {
                // A local folder with the file's name is always skipped without a prompt, since a
                // file cannot replace it.
                var choice = Directory.Exists(file.LocalPath) ? ConflictChoice.Skip : always ?? Decide(onConflict, file.Name, ref always);
                if (choice == ConflictChoice.Cancel) throw new OperationCanceledException(cancellationToken);
                if (choice == ConflictChoice.Skip) { skipped++; doneBytes += file.Size; continue; }
            }

            long startBytes = doneBytes;
            // "report.pdf" is written as "report.pdf.rubyremote-part" until it is complete.
            var localPath = file.LocalPath + PartialSuffix;
            var sink = new SyncProgress<DownloadFileProgressReport>(r => progress?.Report(new TransferProgress(
                "Downloading", file.Name, startBytes + (long)r.TotalBytesDownloaded, total, done, files.Count)));

            try
            {
                // The stream is closed before the move because a handle opened with FileShare.None
                // would block renaming the file.
                await using (var stream = new FileStream(localPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true))
                {
                    await _client.DownloadFileAsync(file.RemotePath, stream, sink, cancellationToken).ConfigureAwait(false);
                }
                // Overwrite is allowed because the conflict has already been decided above.
                File.Move(localPath, file.LocalPath, overwrite: true);
                // The server's modification time is applied when known; an IOException here is
                // ignored, leaving the file as downloaded.
                if (file.Modified != default)
                    try { File.SetLastWriteTime(file.LocalPath, file.Modified); } catch (IOException) { }
            }
            catch
            {
                // On any failure, cancellation included, the partial file is removed before the
                // exception is rethrown.
                try { File.Delete(localPath); } catch { }
                throw;
            }

            Log.Info($"SFTP download {file.Name} ({FileSize.Format(file.Size)})");
            doneBytes = startBytes + file.Size;
            done++;
        }

        progress?.Report(new TransferProgress("Downloading", "", doneBytes, total, done, files.Count));
        return new TransferResult(done, skipped, doneBytes);
    }

    private async Task<int> CollectDownloadsAsync(string remoteDir, string localDir,
        List<string> directories, List<DownloadItem> files, CancellationToken cancellationToken)
    {
        // Total of entries left out in this folder and in every folder below it.
        int skipped = 0;
        // Snapshot first: the enumerator can't survive awaiting the recursion below.
        var children = new List<Renci.SshNet.Sftp.ISftpFile>();
        await foreach (var child in _client.ListDirectoryAsync(remoteDir, cancellationToken).ConfigureAwait(false))
            if (child.Name is not ("." or "..")) children.Add(child);

        foreach (var child in children)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localName = RemotePath.ToLocalName(child.Name);
            if (localName is null)
            {
                skipped++;
                continue;
            }
            var remotePath = RemotePath.Combine(remoteDir, child.Name);
            var localPath = Path.Combine(localDir, localName);
            // A link that points to a folder goes to the link branch, not here, so there is no
            // recursion through links.
            if (child.IsDirectory && !child.IsSymbolicLink)
            {
                directories.Add(localPath);
                skipped += await CollectDownloadsAsync(remotePath, localPath, directories, files, cancellationToken).ConfigureAwait(false);
            }
            else if (child.IsRegularFile)
                files.Add(new DownloadItem(remotePath, localPath, child.Name, child.Length, child.LastWriteTime));
            else if (child.IsSymbolicLink)
            {
                // A link to a regular file is fetched; a link to a folder
                // would need a cycle guard and is left out of a bulk pull.
                try
                {
                    // STAT follows the link, so the size and time are those of the target file.
                    var attributes = await _client.GetAttributesAsync(remotePath, cancellationToken).ConfigureAwait(false);
                    if (attributes.IsRegularFile)
                        files.Add(new DownloadItem(remotePath, localPath, child.Name, attributes.Size, attributes.LastWriteTime));
                    else skipped++;
                }
                catch (Exception ex) when (ex is SftpPathNotFoundException or SftpPermissionDeniedException) { skipped++; }
            }
            else
                skipped++;   // socket / fifo / device
        }
        return skipped;
    }

    /// <summary>
    /// The entry at <paramref name="path"/> as its folder lists it. SSH.NET resolves a path through
    /// links before it removes or renames it, so a link given by path would delete or move its
    /// target; the listed file acts on the link itself.
    /// </summary>
    private async Task<Renci.SshNet.Sftp.ISftpFile> ListedAsync(string path, CancellationToken cancellationToken)
    {
        // Lists the parent folder and returns the first entry whose name matches exactly; if none
        // matches, it throws SftpPathNotFoundException.
        await foreach (var file in _client.ListDirectoryAsync(RemotePath.Parent(path), cancellationToken).ConfigureAwait(false))
            if (file.Name == RemotePath.NameOf(path)) return file;
        throw new SftpPathNotFoundException(path);
    }

    /// <summary>
    /// Writes the answer back through ref so the caller's loop sees an apply-to-all choice on later
    /// conflicts.
    /// </summary>
    private static ConflictChoice Decide(Func<string, ConflictDecision> onConflict, string name, ref ConflictChoice? always)
    {
        var decision = onConflict(name);
        // Cancel is never remembered, so "always" only ever holds Skip or Replace.
        if (decision.ApplyToAll && decision.Choice != ConflictChoice.Cancel) always = decision.Choice;
        return decision.Choice;
    }

    /// <summary>
    /// A name rejected by RemotePath.ValidateName becomes an ArgumentException carrying its
    /// message.
    /// </summary>
    private static void ThrowIfInvalidName(string name)
    {
        var problem = RemotePath.ValidateName(name);
        if (problem is not null) throw new ArgumentException(problem, nameof(name));
    }

    /// <summary>
    /// Links are tested first, so a link to a folder is SymbolicLink rather than Directory;
    /// anything that is not a link, folder or regular file is Other.
    /// </summary>
    internal static RemoteEntry ToEntry(Renci.SshNet.Sftp.ISftpFile file, string directory)
    {
        var kind = file.IsSymbolicLink ? RemoteEntryKind.SymbolicLink
                 : file.IsDirectory ? RemoteEntryKind.Directory
                 : file.IsRegularFile ? RemoteEntryKind.File
                 : RemoteEntryKind.Other;

        var attributes = file.Attributes;
        // Builds the Unix mode bits: rwxr-xr-x gives 0b111101101, octal 755 or 493; setuid, setgid
        // and sticky add octal 4000, 2000 and 1000.
        int permissions =
            (attributes.OwnerCanRead ? 0b100000000 : 0) | (attributes.OwnerCanWrite ? 0b010000000 : 0) | (attributes.OwnerCanExecute ? 0b001000000 : 0) |
            (attributes.GroupCanRead ? 0b000100000 : 0) | (attributes.GroupCanWrite ? 0b000010000 : 0) | (attributes.GroupCanExecute ? 0b000001000 : 0) |
            (attributes.OthersCanRead ? 0b000000100 : 0) | (attributes.OthersCanWrite ? 0b000000010 : 0) | (attributes.OthersCanExecute ? 0b000000001 : 0) |
            (attributes.IsUIDBitSet ? 0b100000000000 : 0) | (attributes.IsGroupIDBitSet ? 0b010000000000 : 0) | (attributes.IsStickyBitSet ? 0b001000000000 : 0);

        return new RemoteEntry(
            Name: file.Name,
            FullPath: RemotePath.Combine(directory, file.Name),
            Kind: kind,
            Size: file.Length,
            Modified: file.LastWriteTime,
            Permissions: permissions,
            LinkTargetIsDirectory: false);   // resolved in ListAsync for symlinks
    }

    /// <summary>Maps a raw SshNet error to something a non-developer can act on.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        SftpPermissionDeniedException => "Permission denied.",
        SftpPathNotFoundException => "That file or folder no longer exists.",
        SshConnectionException => "The file connection was lost: " + ex.Message,
        SshOperationTimeoutException => "The server took too long to answer.",
        UnauthorizedAccessException => "Windows denied access: " + ex.Message,
        _ => ex.Message
    };

    private void RaiseDisconnected(string reason)
    {
        // Nothing is raised after disposal, and only the first caller to flip the flag raises the
        // event.
        if (!_disposed && Interlocked.Exchange(ref _disconnectedRaised, 1) == 0)
            Disconnected?.Invoke(reason);
    }

    public void Dispose()
    {
        // Setting the flag before disconnecting means an error raised during the disconnect is not
        // reported as a lost connection; disconnect and dispose errors are ignored.
        if (_disposed) return;
        _disposed = true;
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        try { _client.Dispose(); } catch { }
    }

    private sealed record UploadItem(string LocalPath, string RemotePath, string Name, long Size);

    private sealed record DownloadItem(string RemotePath, string LocalPath, string Name, long Size, DateTime Modified);

    /// <summary>
    /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public SyncProgress(Action<T> report) => _report = report;
        public void Report(T value) => _report(value);
    }
}
