/*
 * Exports saved connections to a file and imports them back, using WPF dialogs for each choice.
 * Export builds a ConnectionExport from one connection or from a folder of the store, asks for
 * confirmation and a save path, then writes it. Import loads a file, shows the dialog from
 * CreateImportDialog to pick a target folder and duplicate handling, and passes the document to
 * the store's Import with MapCredential. Credentials travel as names on export and are resolved to
 * this vault's ids on import. The caught I/O, access and data errors are logged and shown in a
 * message dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RdpClient.Core;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Storage;
using Forms = System.Windows.Forms;

namespace RdpClient.Wpf.Services;

/// <summary>
/// Exporting and importing connections as files (.rubyremote, also plain JSON). Having the data on disk is
/// also what lets you hand the library to another PC by hand.
/// </summary>
public static class ConnectionTransferUi
{
    /// <summary>
    /// The first entry is the default filter in both the save and open dialogs, so .rubyremote
    /// files are listed first.
    /// </summary>
    private const string Filter =
        "RubyRemote connections (*.rubyremote)|*.rubyremote|JSON files (*.json)|*.json|All files (*.*)|*.*";

    /// <summary>
    /// Read again on each access, and stamped into every export document.
    /// </summary>
    private static string AppVersion => AppInfo.DisplayVersion(typeof(ConnectionTransferUi).Assembly);

    /// <summary>Exports the whole library (or only folder <paramref name="folder"/>), or just one connection.</summary>
    public static void Export(string folder, ConnectionEntry? connection = null)
    {
        var store = AppServices.Connections;
        // A given connection takes priority, and folder is then ignored for building the document.
        var document = connection is not null
            ? ConnectionExport.FromConnections([connection], AppVersion, CredentialName)
            : ConnectionExport.FromFolder(store, folder, AppVersion, CredentialName);
        // Only a result with no connections and no folders counts as empty, so a folder holding
        // only subfolders still exports.
        if (document.Connections.Count == 0 && document.Folders.Count == 0)
        {
            Dialogs.Message("Export connections", "There's nothing to export yet.");
            return;
        }

        // An empty folder path means the whole library. For a named folder, one is subtracted from
        // the folder count to get the subfolder count, so 3 folders reads "2 subfolders". Math.Max
        // turns 0 into "0 subfolders" rather than -1.
        var what = connection is not null
            ? $"\"{connection.DisplayName}\""
            : folder.Length == 0
                ? $"all {Count(document.Connections.Count, "connection")} and {Count(document.Folders.Count, "folder")}"
                : $"the folder \"{ConnectionStore.NameOf(folder)}\" with {Count(document.Connections.Count, "connection")}" +
                  $" and {Count(Math.Max(0, document.Folders.Count - 1), "subfolder")}";
        if (!Dialogs.Confirm(
                "Export connections",
                $"Saves {what} to a file you can import again, here or on another PC.\n\n" +
                "Host names, ports, user names, domains, notes and connection settings are included. " +
                "Passwords, SSH keys and the password vault are never exported.",
                "Export…", "Cancel"))
        {
            return;
        }

        // The suggested name is the connection, library or folder name plus today's yyyy-MM-dd.
        // The extension is added after SafeFileName, so its trim and character replacement never
        // touch it.
        var dialog = new SaveFileDialog
        {
            Title = "Export connections",
            Filter = Filter,
            DefaultExt = ".rubyremote",
            FileName = SafeFileName(
                $"{connection?.DisplayName ?? (folder.Length == 0 ? "RubyRemote connections" : ConnectionStore.NameOf(folder))}" +
                $" {DateTime.Now:yyyy-MM-dd}") + ".rubyremote",
            AddExtension = true,
        };
        // ShowDialog returns a nullable bool, so both false and null count as cancel.
        if (dialog.ShowDialog(Dialogs.Owner) is not true)
        {
            return;
        }

        try
        {
            document.Save(dialog.FileName);
            // FileInfo reads the size of the file just written; this is inside the try, so a
            // failure here is caught like a failed save.
            Log.Info($"Exported {Count(document.Connections.Count, "connection")} and {Count(document.Folders.Count, "folder")} ({new FileInfo(dialog.FileName).Length} bytes).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are caught here; any other
            // exception from Save propagates to the caller.
            Log.Error("Exporting connections failed.", ex);
            Dialogs.Message("Export failed", "The file couldn't be saved: " + ex.Message);
        }
    }

    /// <summary>Reads a file, lets the user pick where it goes and how duplicates are handled, then imports.</summary>
    public static void Import(string target)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import connections",
            Filter = Filter,
        };
        if (dialog.ShowDialog(Dialogs.Owner) is not true)
        {
            return;
        }

        ConnectionExport document;
        try
        {
            // An InvalidDataException, as well as disk and access errors, ends the import before
            // any dialog about targets is shown.
            document = ConnectionExport.Load(dialog.FileName);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The log records only the exception type, while the user sees its message.
            Log.Warn("Import: the file can't be used (" + ex.GetType().Name + ").");
            Dialogs.Message(
                "Can't import this file",
                ex.Message);
            return;
        }

        // Only the file name, not the full path, appears in the dialog's summary line.
        var dialogParts = CreateImportDialog(document, Path.GetFileName(dialog.FileName), target);
        // The dialog's buttons set DialogResult, which closes the window and becomes this return
        // value.
        if (dialogParts.Window.ShowDialog() is not true)
        {
            return;
        }

        ImportResult result;
        try
        {
            // Target and Mode are read from the closed dialog's controls. MapCredential is handed
            // to the store so each imported connection's credential id and name can be mapped to
            // this vault.
            result = AppServices.Connections.Import(document, dialogParts.Target, dialogParts.Mode, MapCredential);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException from the store is treated like a disk failure: logged,
            // shown, and the import reports nothing.
            Log.Error("Importing connections failed.", ex);
            Dialogs.Message("Import failed", ex.Message);
            return;
        }

        Log.Info($"Imported connections: {result.Added} added, {result.Replaced} replaced, {result.Skipped} skipped, {result.Invalid} unusable, {result.FoldersCreated} folders created.");
        Dialogs.Message("Import finished", Summary(result));
    }

    /// <summary>What the "import finished" dialog says, as plain English sentences.</summary>
    internal static string Summary(ImportResult result)
    {
        // Imported is always listed, even when 0. Replaced is worded as part of it. For example, 5
        // imported, 2 replaced and 1 skipped reads "5 imported, 2 of them replaced existing ones,
        // 1 skipped (already there)."
        var parts = new List<string> { $"{result.Imported} imported" };
        if (result.Replaced > 0)
        {
            parts.Add($"{result.Replaced} of them replaced existing ones");
        }
        if (result.Skipped > 0)
        {
            parts.Add($"{result.Skipped} skipped (already there)");
        }
        if (result.Invalid > 0)
        {
            parts.Add($"{result.Invalid} couldn't be used");
        }
        if (result.FoldersCreated > 0)
        {
            parts.Add($"{Count(result.FoldersCreated, "folder")} created");
        }

        var text = string.Join(", ", parts) + ".";
        // The password reminder is added only when at least one connection came in.
        if (result.Imported > 0)
        {
            text += "\n\nPasswords aren't in export files: you'll be asked for them when you first connect.";
        }
        if (result.KeysNeeded > 0)
        {
            text += "\n\n" + Count(result.KeysNeeded, "SSH connection") + " used a key: import the key again in the connection's settings.";
        }
        return text;
    }

    /// <summary>
    /// Builds the import window without showing it; the caller shows it and reads the choices back
    /// through the returned ImportDialog.
    /// </summary>
    internal static ImportDialog CreateImportDialog(ConnectionExport export, string fileName, string target)
    {
        var store = AppServices.Connections;
        var (window, body, buttons) = Dialogs.Create("Import connections");
        // This preview uses the top level and supplies only the overall counts; duplicates depend
        // on the target, so Refresh computes them again.
        var preview = store.PreviewImport(export, "");
        var who = export.AppVersion.Length > 0 ? " from RubyRemote " + export.AppVersion : "";
        var summary = $"{fileName}: {Count(preview.Connections, "connection")} in {Count(preview.Folders, "folder")}, " +
                      $"exported {export.ExportedAt.LocalDateTime:d MMM yyyy}{who}.";
        if (preview.Invalid > 0)
        {
            summary += $" {Count(preview.Invalid, "entry", "entries")} can't be used and will be skipped.";
        }
        body.Children.Add(Dialogs.Text(summary));

        // Index 0 is the top level. The list keeps the real paths in the same order as the combo
        // box's display labels, which replace "/" with " › " and can't be mapped back.
        var paths = new List<string> { "" }; // top level
        paths.AddRange(store.Groups());
        var folderBox = new ComboBox
        {
            ItemsSource = paths.Select(p => p.Length == 0 ? "Top level" : p.Replace("/", " › ")).ToList(),
            SelectedIndex = Math.Max(0, paths.FindIndex(p => string.Equals(
                p, ConnectionEntry.NormalizeGroup(target), StringComparison.OrdinalIgnoreCase))),
        };
        body.Children.Add(Dialogs.Labeled("Import into", folderBox));

        var duplicates = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        body.Children.Add(duplicates);
        // The three buttons share one GroupName so only one can be checked; Skip starts checked.
        var skip = new RadioButton { Content = "Skip it and keep the existing one", IsChecked = true, GroupName = "dup" };
        var replace = new RadioButton { Content = "Replace it with the imported one", GroupName = "dup" };
        var both = new RadioButton { Content = "Keep both", GroupName = "dup", Margin = new Thickness(0, 0, 0, 12) };
        body.Children.Add(skip);
        body.Children.Add(replace);
        body.Children.Add(both);

        var noSecrets = "Passwords and SSH keys are never in export files: you'll be asked for passwords when you first connect.";
        if (preview.KeysNeeded > 0)
        {
            noSecrets += " " + Count(preview.KeysNeeded, "SSH connection") + " used a key: import it again in the connection's settings.";
        }
        body.Children.Add(Dialogs.Text(noSecrets, 0.75));

        // Refresh runs once right away so the duplicate text and button states match the initial
        // selection before the window opens.
        folderBox.SelectionChanged += (_, _) => Refresh();
        Refresh();

        Dialogs.AddButton(buttons, "Import", true, false, () => window.DialogResult = true, true);
        Dialogs.AddButton(buttons, "Cancel", false, true, () => window.DialogResult = false, false);
        return new ImportDialog
        {
            Window = window,
            FolderBox = folderBox,
            FolderPaths = paths,
            Skip = skip,
            Replace = replace,
            KeepBoth = both,
            DuplicatesText = duplicates,
        };

        // A local function that captures the store, the document, the paths and the controls, so
        // each folder change recomputes against the same data.
        void Refresh()
        {
            // With 0 duplicates for the chosen folder, all three choices are disabled but keep
            // their checked state, so Mode still reports the last choice.
            var preview = store.PreviewImport(export, folderBox.SelectedIndex >= 0 ? paths[folderBox.SelectedIndex] : "");
            duplicates.Text = preview.Duplicates == 0
                ? "None of these connections are there yet."
                : $"{Count(preview.Duplicates, "connection")} {(preview.Duplicates == 1 ? "is" : "are")} already there. For each one:";
            foreach (var choice in new[] { skip, replace, both })
            {
                choice.IsEnabled = preview.Duplicates > 0;
            }
        }
    }

    /// <summary>
    /// Count(1, "entry", "entries") gives "1 entry", and Count(0, "folder") gives "0 folders",
    /// since only exactly 1 uses the singular.
    /// </summary>
    private static string Count(int n, string singular, string? plural = null) =>
        $"{n} {(n == 1 ? singular : plural ?? singular + "s")}";

    /// <summary>
    /// A suggested file name: the chosen file names may end up on another operating system, so the Windows
    /// forbidden characters are always replaced.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character the platform forbids in file names becomes '-', then surrounding
        // whitespace is trimmed. On Windows, "A/B: C" becomes "A-B- C".
        var clean = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        // A name that is empty after trimming falls back to "connections".
        return clean.Length == 0 ? "connections" : clean;
    }

    /// <summary>A credential's name for an export file, so the account can be asked for by name on import.</summary>
    private static string? CredentialName(Guid id) =>
        AppServices.Vault.GetCredential(id)?.Name;

    /// <summary>
    /// Which credential in this PC's vault an imported connection should use: the one with the same id if
    /// there is one, else one with the same (unique) name, else nothing.
    /// </summary>
    private static Guid? MapCredential(Guid? id, string? name)
    {
        var vault = AppServices.Vault;
        // With a locked vault nothing can be looked up, so the imported id is kept as it is.
        if (!vault.IsUnlocked)
        {
            return id;
        }
        if (id is { } found && vault.GetCredential(found) is not null)
        {
            return found;
        }
        // If neither the id nor the name matches, the imported id is returned unchanged rather
        // than null.
        return CredentialMatch.ByName(vault.ListCredentials(), name) is { } matched ? matched : id;
    }

    /// <summary>The import dialog's state, including the stable folder paths behind its combo box.</summary>
    internal sealed class ImportDialog
    {
        public required Window Window { get; init; }

        public required ComboBox FolderBox { get; init; }

        /// <summary>The path each index in <see cref="FolderBox"/> stands for ("" is the top level).</summary>
        public required IReadOnlyList<string> FolderPaths { get; init; }

        public required RadioButton Skip { get; init; }

        public required RadioButton Replace { get; init; }

        public required RadioButton KeepBoth { get; init; }

        public required TextBlock DuplicatesText { get; init; }

        /// <summary>
        /// A selection of -1 (none) maps to the top level, the same as index 0.
        /// </summary>
        public string Target => FolderBox.SelectedIndex < 0 ? "" : FolderPaths[FolderBox.SelectedIndex];

        /// <summary>
        /// Replace is checked first, then KeepBoth; anything else, including no button checked,
        /// means Skip.
        /// </summary>
        public ImportDuplicateMode Mode => Replace.IsChecked == true
            ? ImportDuplicateMode.Replace
            : KeepBoth.IsChecked == true
                ? ImportDuplicateMode.KeepBoth
                : ImportDuplicateMode.Skip;
    }
}
