using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Renci.SshNet.Common;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Ssh;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf.Services;

// The SSH key list in Vault → SSH keys. Keys live in the encrypted vault, exactly like passwords: the list
// shows names, key type, SHA-256 fingerprints and which connections use each one; the private material
// itself only leaves with Export private key…. Adding is Generate… (a fresh pair made right here: the
// private key goes into the vault, the public key line is shown for the servers) or Import….
public static class SshKeysUi
{
    // The key window while it is open, for UI tests; null otherwise.
    internal static Window? OpenWindowForTest { get; private set; }

    // Replaces SaveFileDialog for "Save public key…" and "Export private key…" in UI tests (the save filter is
    // ignored, the title too): null simulates cancel.
    internal static Func<string, string?>? SaveFileForTest { get; set; }

    // Vault › SSH keys.
    public static void ShowManager() => ShowWindow(pick: false, current: null);

    // The connection editor's picker: the chosen vault key, or null (cancelled, or the vault wasn't unlocked).
    public static VaultSshKey? PickKey(Guid? current) => ShowWindow(pick: true, current);

    // Make a new key pair and store it (the vault gets unlocked if needed). The private key goes into the
    // vault; the public key line is shown up front (copy it to your servers) and in the key manager
    // afterwards. Null when the generation was cancelled, the vault couldn't be unlocked, or the key
    // couldn't be added.
    public static VaultSshKey? GenerateKey(string? suggestedComment)
    {
        if (!VaultUi.EnsureUnlocked(offerCreate: true)) return null;

        var (window, body, buttons) = Dialogs.Create("Generate SSH key");
        body.Children.Add(Dialogs.Text("A new key pair is created on this PC. The private key is stored only in the " +
            "encrypted vault; the public key goes on the servers you log in to.", 0.75));
        var types = new ComboBox { ItemsSource = new[] { "Ed25519 (recommended)", "RSA 4096", "RSA 3072" }, SelectedIndex = 0 };
        body.Children.Add(Dialogs.Labeled("Type", types));
        var comment = new TextBox { Text = string.IsNullOrWhiteSpace(suggestedComment) ? DefaultComment() : suggestedComment.Trim() };
        body.Children.Add(Dialogs.Labeled("Comment (shown on the server, e.g. user@pc)", comment));
        var name = new TextBox { Text = "" };
        body.Children.Add(Dialogs.Labeled("Name in the vault", name));

        // The name follows the type and the comment until it is edited by hand.
        types.SelectionChanged += (_, _) => { if (name.Tag == null) name.Text = DefaultName(types.SelectedIndex, comment.Text); };
        comment.TextChanged += (_, _) => { if (name.Tag == null) name.Text = DefaultName(types.SelectedIndex, comment.Text); };
        // Filled before the name's TextChanged handler is attached, so this first value never
        // counts as a hand edit.
        name.Text = DefaultName(0, comment.Text);
        // Only typing marks the name as edited: text set by the type and comment handlers arrives
        // while the box lacks keyboard focus, so the name keeps following them.
        name.TextChanged += (_, _) => { if (name.IsKeyboardFocusWithin) name.Tag = "edited"; };

        var (first, second, error) = PassphraseFields(body, "Passphrase (optional; connections using the key then need it in their password field)");

        VaultSshKey? created = null;
        Dialogs.AddButton(buttons, "Generate", isDefault: true, isCancel: false, () =>
        {
            if (!PassphraseAccepted(first, second, error, "Generate without a passphrase?", "Generate without passphrase")) return;
            // An empty box means an unencrypted key, so it becomes null here.
            var passphrase = first.Password.Length > 0 ? first.Password : null;
            // Index order must match the ComboBox items and DefaultName: 1 is RSA 4096, 2 is RSA
            // 3072, anything else is Ed25519.
            var type = types.SelectedIndex switch { 1 => SshKeyType.Rsa4096, 2 => SshKeyType.Rsa3072, _ => SshKeyType.Ed25519 };
            Mouse.OverrideCursor = Cursors.Wait;
            // The disabled window blocks a second Generate click while RunWithMessagePump keeps
            // dispatching input.
            window.IsEnabled = false;
            try
            {
                // Read on the UI thread: a TextBox can't be touched from inside the Task.Run
                // lambda.
                var commentText = comment.Text;
                var material = RunWithMessagePump(Task.Run(() => SshKeyMaterial.Generate(type, commentText)));
                // Writing the key out (encrypted when there is a passphrase) runs off the UI thread too.
                var text = RunWithMessagePump(Task.Run(() => material.ToOpenSsh(passphrase)));
                var id = AppServices.Vault.AddSshKey(name.Text, text, material.Comment);
                created = AppServices.Vault.GetSshKey(id);
                Log.Info($"SSH key generated: {EncryptedVault.CleanKeyName(name.Text)} ({material.Description}, " +
                    $"{(passphrase == null ? "no passphrase" : "with passphrase")}).");
                // Set only after created holds the stored key, so a true result always comes with
                // a key.
                window.DialogResult = true;
            }
            catch (Exception ex)
            {
                Log.Error("Generating an SSH key failed.", ex);
                Dialogs.Message("Couldn't generate the key", ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                window.IsEnabled = true;
            }
        }, initialFocus: true);
        Dialogs.AddButton(buttons, "Cancel", isDefault: false, isCancel: true, () => window.DialogResult = false);

        // Focus starts on the type selector.
        window.Loaded += (_, _) => Keyboard.Focus(types);
        if (window.ShowDialog() != true || created == null) return null;

        // Shown after the generate dialog has closed, on the key as the vault returned it.
        ShowPublicKey(created, "Key created");
        return created;
    }

    // Private keys stored per connection (connections that use a key but have no vault key yet) move into the
    // vault's SSH key list, one key per connection, named after the connection. Does nothing while the vault
    // is locked.
    public static void AdoptConnectionKeys()
    {
        var vault = AppServices.Vault;
        if (!vault.IsUnlocked) return;
        // ToList takes a snapshot, because Upsert inside the loop changes Connections.Items.
        foreach (var connection in AppServices.Connections.Items.Where(c => c.UsePrivateKey && c.SshKeyId == null).ToList())
        {
            var material = vault.GetPrivateKey(connection.Id);
            // This connection has no key stored under its own id, so there is nothing to move.
            if (material == null) continue;
            // A failure only skips this connection. It keeps SshKeyId null and is tried again on
            // the next call.
            try
            {
                var migrated = connection.Clone();
                migrated.SshKeyId = vault.AddSshKey(connection.DisplayName + " key", material, null);
                AppServices.Connections.Upsert(migrated);
                Log.Info($"SSH key of {connection.DisplayName} moved to Vault → SSH keys.");
            }
            catch (Exception ex)
            {
                Log.Error($"Could not move the SSH key of {connection.DisplayName} to the key list.", ex);
            }
        }
    }

    /// <summary>
    /// One list row. PublicKeyLine is null when the key is passphrase-protected or couldn't be
    /// read.
    /// </summary>
    public sealed record KeyRow(VaultSshKey Key, string Name, string Type, string Fingerprint, string Created,
        string UsedBy, string? PublicKeyLine);

    // The manager and the connection editor's picker: one window over the vault's key library
    // (Pick: the chosen key, or null cancelled).
    private static VaultSshKey? ShowWindow(bool pick, Guid? current)
    {
        if (!VaultUi.EnsureUnlocked(offerCreate: true)) return null;

        var (window, body, buttons) = Dialogs.Create(pick ? "Choose SSH key" : "SSH keys");
        // The key list is wider than the usual form windows (name / type / fingerprint / created / used by).
        body.MaxWidth = 1000;
        body.Children.Add(Dialogs.Text(pick ? "Pick the key this connection logs in with, or generate or import a new one."
            : "Keys in the encrypted vault. Connections can share a key; the public key goes in ~/.ssh/authorized_keys on the server.", 0.75));
        // 880 is the sum of the column widths: 170 + 90 + 420 + 90 + 110.
        var list = new ListView { Height = 260, MinWidth = 880, SelectionMode = SelectionMode.Single };
        var grid = new GridView();
        grid.Columns.Add(new GridViewColumn { Header = "Name", Width = 170, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KeyRow.Name)) });
        grid.Columns.Add(new GridViewColumn { Header = "Type", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KeyRow.Type)) });
        grid.Columns.Add(new GridViewColumn { Header = "Fingerprint (SHA256)", Width = 420, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KeyRow.Fingerprint)) });
        grid.Columns.Add(new GridViewColumn { Header = "Created", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KeyRow.Created)) });
        grid.Columns.Add(new GridViewColumn { Header = "Used by", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KeyRow.UsedBy)) });
        list.View = grid;
        body.Children.Add(list);
        var empty = Dialogs.Text("No SSH keys yet. Generate one, or import an existing private key file.", 0.75);
        empty.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(empty);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(actions);

        VaultSshKey? picked = null;

        // The buttons act on the list's current selection; some (per-key ones) need a selected key, and some
        // (Generate, Import) are always available.
        Button AddActionButton(string text, Action<KeyRow?> run, bool needsSelection)
        {
            // The Tag carries needsSelection, which SelectionChanged reads back to enable or
            // disable the button.
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Tag = needsSelection };
            button.Click += (_, _) => run(list.SelectedItem as KeyRow);
            actions.Children.Add(button);
            return button;
        }

        void Refresh(Guid? select)
        {
            var rows = Rows();
            list.ItemsSource = rows;
            // Selects the row with the given id, otherwise the first row. Null (after a delete)
            // selects the first row, and an empty list leaves nothing selected.
            list.SelectedItem = rows.FirstOrDefault(r => r.Key.Id == select) ?? rows.FirstOrDefault();
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        AddActionButton("Generate…", _ => { var key = GenerateKey(DefaultComment()); if (key != null) Refresh(key.Id); }, needsSelection: false);
        AddActionButton("Import…", _ => { var key = ImportKey(); if (key != null) Refresh(key.Id); }, needsSelection: false);
        AddActionButton("Copy public key", row => CopyPublicKey(row!), needsSelection: true);
        AddActionButton("Save .pub…", row => SavePublicKey(row!), needsSelection: true);
        AddActionButton("Export private key…", row => ExportPrivateKey(row!.Key), needsSelection: true);
        AddActionButton("Install on server…", row => InstallOnServer(row!.Key, row.PublicKeyLine), needsSelection: true);
        AddActionButton("Rename…", row => { if (Rename(row!.Key)) Refresh(row.Key.Id); }, needsSelection: true);
        AddActionButton("Delete", row => { if (Delete(row!.Key)) Refresh(null); }, needsSelection: true);

        // Buttons with a Tag of true are the per-key ones above: enabled while a key is selected.
        void SelectionChanged()
        {
            foreach (var button in actions.Children.OfType<Button>())
                button.IsEnabled = !(button.Tag is bool needs) || !needs || list.SelectedItem != null;
        }
        list.SelectionChanged += (_, _) => SelectionChanged();

        if (pick)
        {
            Dialogs.AddButton(buttons, "Use this key", isDefault: true, isCancel: false, () =>
            {
                // With no row selected the click does nothing and the dialog stays open.
                if (list.SelectedItem is KeyRow row) { picked = row.Key; window.DialogResult = true; }
            }, initialFocus: true);
            list.MouseDoubleClick += (_, _) =>
            {
                if (list.SelectedItem is KeyRow row) { picked = row.Key; window.DialogResult = true; }
            };
            Dialogs.AddButton(buttons, "Cancel", isDefault: false, isCancel: true, () => window.DialogResult = false);
        }
        else
        {
            // Close returns null: picked is only set in pick mode.
            Dialogs.AddButton(buttons, "Close", isDefault: true, isCancel: true, () => window.DialogResult = true);
        }

        Refresh(current);
        // Called directly because an empty list never raises SelectionChanged, and the per-key
        // buttons must still start disabled.
        SelectionChanged();
        // The vault can lock while this window still shows: close it then, so nothing saves or connects
        // against a locked vault.
        EventHandler onLock = (_, _) => window.Dispatcher.BeginInvoke(() =>
        {
            if (!AppServices.Vault.IsUnlocked && window.IsVisible) window.DialogResult = false;
        });
        AppServices.Vault.LockStateChanged += onLock;
        OpenWindowForTest = window;
        try { window.ShowDialog(); }
        finally { AppServices.Vault.LockStateChanged -= onLock; OpenWindowForTest = null; }
        return picked;
    }

    public static List<KeyRow> Rows()
    {
        var connections = AppServices.Connections.Items;
        return AppServices.Vault.ListSshKeys().Select(key =>
        {
            SshKeyDetails info;
            // A key that can't be parsed still gets a row instead of failing the whole list.
            // Exceptions not in the filter propagate.
            try { info = SshKeyMaterial.Describe(key.PrivateKey); }
            catch (Exception ex) when (ex is SshException or ArgumentException or FormatException or InvalidOperationException
                or NotSupportedException or InvalidDataException)
            { info = new SshKeyDetails("Unreadable key", null, null, false); }
            var users = connections.Where(c => c.SshKeyId == key.Id).Select(c => c.DisplayName).ToList();
            // Example: three connections A, B, C give "A +2". No connections gives an empty cell.
            var usedBy = users.Count switch { 0 => "", 1 => users[0], _ => $"{users[0]} +{users.Count - 1}" };
            return new KeyRow(key, key.Name, info.Description, info.Fingerprint ?? "(needs the passphrase)",
                key.Created.ToLocalTime().ToString("yyyy-MM-dd"), usedBy, info.PublicKeyLine);
        }).ToList();
    }

    // ---- file dialogs ----

    private static VaultSshKey? ImportKey()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import SSH private key",
            Filter = "All files (*.*)|*.*",
            // Where ssh keys live on Windows; harmless when it doesn't exist.
            InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
        };
        if (dialog.ShowDialog(Dialogs.Owner) != true) return null;
        try
        {
            // A private key is a few KB; refuse to ingest a huge file the user clicked by mistake.
            if (new System.IO.FileInfo(dialog.FileName).Length is var size && size > 64 * 1024)
            {
                Dialogs.Message("Not a private key", "That file is too large to be a private key."); return null;
            }
            var text = System.IO.File.ReadAllText(dialog.FileName);
            var check = SshKeys.Check(text);
            if (!check.IsValid) { Dialogs.Message("Not a private key", check.Error ?? "Not a supported private key."); return null; }
            // The file name becomes the vault name, for example "id_ed25519".
            var name = System.IO.Path.GetFileName(dialog.FileName);
            var id = AppServices.Vault.AddSshKey(name, text, null);
            Log.Info($"SSH key imported: {name} ({(check.NeedsPassphrase ? "passphrase protected" : check.Description)}).");
            return AppServices.Vault.GetSshKey(id);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Error("Importing an SSH key failed.", ex);
            Dialogs.Message("Couldn't import the key", ex.Message);
            return null;
        }
    }

    // ---- row actions ----

    private static void ShowPublicKey(VaultSshKey key, string title)
    {
        var line = PublicLine(key);
        if (line == null) return;
        var (window, body, buttons) = Dialogs.Create(title);
        body.Children.Add(Dialogs.Text($"\"{key.Name}\" is in the vault. Put this public key in ~/.ssh/authorized_keys " +
            "on the servers you want to log in to, or use Install on server.", 0.75));
        var box = new TextBox { Text = line, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(Dialogs.Labeled("Public key (OpenSSH)", box));
        // An OpenSSH public line is "type base64 comment". The fingerprint is taken from the
        // decoded second field, the key blob.
        body.Children.Add(Dialogs.Text(SshKeyMaterial.FingerprintOf(Convert.FromBase64String(line.Split(' ')[1])), 0.75));
        Dialogs.AddButton(buttons, "Copy", isDefault: false, isCancel: false, () => CopyText(line));
        Dialogs.AddButton(buttons, "Save .pub…", isDefault: false, isCancel: false, () => SavePublic(key.Name, line));
        Dialogs.AddButton(buttons, "Install on server…", isDefault: false, isCancel: false, () => InstallOnServer(key, line));
        Dialogs.AddButton(buttons, "Done", isDefault: true, isCancel: true, () => window.DialogResult = true, initialFocus: true);
        window.ShowDialog();
    }

    private static void CopyPublicKey(KeyRow row)
    {
        // The row has no line when the key is protected; PublicLine then asks for the passphrase.
        var line = row.PublicKeyLine ?? PublicLine(row.Key);
        if (line != null) CopyText(line);
    }

    private static void SavePublicKey(KeyRow row)
    {
        var line = row.PublicKeyLine ?? PublicLine(row.Key);
        if (line != null) SavePublic(row.Key.Name, line);
    }

    private static void CopyText(string text)
    {
        // Clipboard.SetText throws ExternalException when the clipboard can't be opened, for
        // example while another process holds it. It is tried once more, and a second failure
        // propagates.
        try { Clipboard.SetText(text); }
        catch (ExternalException)
        {
            Clipboard.SetText(text);
        }
    }

    private static void SavePublic(string keyName, string line)
    {
        var path = AskSavePath(SafeFileName(keyName) + ".pub", "Public key (*.pub)|*.pub|All files (*.*)|*.*", "Save public key");
        if (path == null) return;
        try
        {
            // Written with a trailing newline, as one line of an authorized_keys-style file.
            File.WriteAllText(path, line + "\n");
            Log.Info($"SSH public key saved: {Path.GetFileName(path)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Message("Couldn't save the file", ex.Message);
        }
    }

    // The key's public line, parsed out of the private key material (prompting for the passphrase when
    // it's protected).
    private static string? PublicLine(VaultSshKey key)
    {
        var info = SshKeyMaterial.Describe(key.PrivateKey);
        if (info.PublicKeyLine != null) return info.PublicKeyLine;
        return LoadWithPassphrase(key)?.PublicKeyLine();
    }

    // The key's material, asking for the passphrase while it's protected. Null when cancelled.
    private static SshKeyMaterial? LoadWithPassphrase(VaultSshKey key)
    {
        // A first load without a passphrase tells whether the key is protected:
        // SshPassPhraseNullOrEmptyException means it is.
        try { return SshKeyMaterial.Load(key.PrivateKey); }
        catch (SshPassPhraseNullOrEmptyException)
        {
            SshKeyMaterial? loaded = null;
            string? problem = null;
            Dialogs.PromptPassword("Key passphrase", $"\"{key.Name}\" is protected with a passphrase. Enter it to continue.",
                "Passphrase", "OK", passphrase =>
                {
                    // Returning true ends the prompt, either with the key loaded or with problem
                    // set (correct passphrase but unsupported key). Returning false counts as a
                    // wrong passphrase.
                    try { loaded = SshKeyMaterial.Load(key.PrivateKey, passphrase); return true; }
                    catch (NotSupportedException ex) { problem = ex.Message; return true; }
                    catch (Exception ex) when (ex is SshException or System.Security.Cryptography.CryptographicException or ArgumentException or FormatException or InvalidOperationException)
                    { return false; }
                }, () => "That's not the right passphrase.");
            if (problem != null) { Dialogs.Message("Can't use this key here", problem); return null; }
            // Null when the prompt was cancelled.
            return loaded;
        }
        catch (NotSupportedException ex) { Dialogs.Message("Can't use this key here", ex.Message); return null; }
        catch (Exception ex) when (ex is SshException or System.Security.Cryptography.CryptographicException or ArgumentException or FormatException or OverflowException or InvalidOperationException)
        {
            Dialogs.Message("Unreadable key", "The stored key couldn't be read: " + ex.Message);
            return null;
        }
    }

    // ---- Export private key… ----

    internal static void ExportPrivateKey(VaultSshKey key)
    {
        var (window, body, buttons) = Dialogs.Create("Export private key");
        body.Children.Add(Dialogs.Text($"Writes \"{key.Name}\" to a file, for another program or PC. Anyone with the file and its " +
            "passphrase can log in as you.", 0.75));
        var format = new ComboBox { ItemsSource = new[] { "OpenSSH (ssh, Git, most tools)", "PuTTY (.ppk version 3)" }, SelectedIndex = 0 };
        body.Children.Add(Dialogs.Labeled("Format", format));
        var (first, second, error) = PassphraseFields(body, "Passphrase for the file");
        Dialogs.AddButton(buttons, "Export…", isDefault: true, isCancel: false, () =>
        {
            if (!PassphraseAccepted(first, second, error, "Export without a passphrase?", "Export without passphrase")) return;
            var putty = format.SelectedIndex == 1;
            // Loaded before the save dialog, so a cancelled passphrase prompt or an unreadable key
            // stops before any file is chosen.
            var material = LoadWithPassphrase(key);
            if (material == null) return;
            // OpenSSH output gets no extension and PuTTY gets ".ppk", for example "work laptop"
            // becomes "work_laptop.ppk".
            var path = AskSavePath(SafeFileName(key.Name) + (putty ? ".ppk" : ""),
                putty ? "PuTTY key (*.ppk)|*.ppk|All files (*.*)|*.*" : "All files (*.*)|*.*", "Export private key");
            if (path == null) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The file is protected with the typed passphrase. An empty one only gets here
                // after PassphraseAccepted's confirmation.
                var text = material.Export(putty ? SshKeyExportFormat.PuttyV3 : SshKeyExportFormat.OpenSsh, first.Password);
                File.WriteAllText(path, text);
                Log.Info($"SSH private key exported: {key.Name} as {(putty ? "PuTTY" : "OpenSSH")}" +
                    $"{(first.Password.Length > 0 ? ", with passphrase" : ", without passphrase")} to {Path.GetFileName(path)}.");
                window.DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Shown inline and the dialog stays open, so a different path can be chosen.
                error.Text = "Couldn't write the file: " + ex.Message; error.Visibility = Visibility.Visible;
            }
            finally { Mouse.OverrideCursor = null; }
        }, initialFocus: true);
        Dialogs.AddButton(buttons, "Cancel", isDefault: false, isCancel: true, () => window.DialogResult = false);
        window.Loaded += (_, _) => Keyboard.Focus(first);
        window.ShowDialog();
    }

    // A labelled pair of password boxes with the shared strength meter and a red error line, to enter one
    // passphrase twice. Returns (first, second, error) for validation at the Generate/Export click time.
    private static (PasswordBox First, PasswordBox Second, TextBlock Error) PassphraseFields(StackPanel body, string label)
    {
        var first = new PasswordBox();
        // Zero margin keeps the strength meter directly under the first box.
        var firstRow = Dialogs.Labeled(label, first); firstRow.Margin = new Thickness(0);
        body.Children.Add(firstRow);
        body.Children.Add(Dialogs.StrengthMeter(first, SshKeyPassphrase.Strength));
        var second = new PasswordBox();
        var secondRow = Dialogs.Labeled("Repeat passphrase", second); secondRow.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(secondRow);
        var error = Dialogs.Text("", 1.0);
        error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        error.Visibility = Visibility.Collapsed;
        body.Children.Add(error);
        // Any edit hides a stale mismatch message.
        first.PasswordChanged += (_, _) => error.Visibility = Visibility.Collapsed;
        second.PasswordChanged += (_, _) => error.Visibility = Visibility.Collapsed;
        return (first, second, error);
    }

    // Validates the two passphrase boxes on a click: a mismatch shows the inline red line (false), and an
    // empty passphrase asks for confirmation - going back keeps the dialog open to fill in the passphrase
    // (false), confirming lets the action continue (true).
    private static bool PassphraseAccepted(PasswordBox first, PasswordBox second, TextBlock error, string title, string confirm)
    {
        switch (SshKeyPassphrase.Decide(first.Password, second.Password))
        {
            case PassphraseDecision.Mismatch:
                error.Text = "The passphrases don't match."; error.Visibility = Visibility.Visible; return false;
            case PassphraseDecision.ConfirmNone:
                error.Visibility = Visibility.Collapsed;
                return Dialogs.Confirm(title, "This key will have no passphrase. Anyone who gets a copy of the file can " +
                    "log in to your servers with it.\n\nContinue without a passphrase?", confirm, "Go back", dangerous: true);
            default:
                error.Visibility = Visibility.Collapsed;
                return true;
        }
    }

    // ---- rename / delete ----

    private static bool Rename(VaultSshKey key)
    {
        var name = Dialogs.PromptValidatedText("Rename SSH key", "", "Name", key.Name, "Rename",
            text => string.IsNullOrWhiteSpace(text) ? "Enter a name." : null);
        if (name == null) return false;
        AppServices.Vault.RenameSshKey(key.Id, name);
        Log.Info($"SSH key renamed: {key.Name} → {EncryptedVault.CleanKeyName(name)}.");
        return true;
    }

    private static bool Delete(VaultSshKey key)
    {
        // Collected before the confirmation so the warning can name them.
        var users = AppServices.Connections.Items.Where(c => c.SshKeyId == key.Id).ToList();
        var warning = users.Count == 0 ? ""
            : $"\"{key.Name}\" is used by {users.Count} connection{(users.Count == 1 ? "" : "s")} " +
              $"({string.Join(", ", users.Take(5).Select(u => u.DisplayName))}{(users.Count > 5 ? ", …" : "")}). " +
              "They'll log in with a password instead.\n\n";
        var question = users.Count == 0
            ? $"Delete \"{key.Name}\" from the vault? This can't be undone; export it first if you may need it again."
            : $"{warning}Delete the key from the vault? This can't be undone; export it first if you may need it again.";
        if (!Dialogs.Confirm("Delete SSH key", question, "Delete", "Cancel", dangerous: true)) return false;
        // Connections that used the key switch to password login.
        foreach (var connection in users)
        {
            var updated = connection.Clone();
            updated.SshKeyId = null; updated.UsePrivateKey = false;
            AppServices.Connections.Upsert(updated);
            // Also removes any private key stored under the connection's own id.
            AppServices.Vault.DeletePrivateKey(connection.Id);
        }
        // The key is deleted only after every user has been switched, so if an Upsert throws, the
        // key is still in the vault.
        AppServices.Vault.DeleteSshKey(key.Id);
        Log.Info($"SSH key deleted: {key.Name} ({users.Count} connection(s) switched to password login).");
        return true;
    }

    // Put the key's public part in ~/.ssh/authorized_keys on a server, over a connection's SSH session:
    // ssh-copy-id for this key. The connection supplies the login (its password or key); the key itself never
    // leaves the vault, only the public line is sent. Null publicLine parses the key first (needs the vault
    // unlocked).
    internal static void InstallOnServer(VaultSshKey key, string? publicLine)
    {
        publicLine ??= PublicLine(key);
        if (publicLine == null) return;

        // Only SSH connections can take the key, listed in current-culture order ignoring case.
        var candidates = AppServices.Connections.Items
            .Where(c => c.Protocol == ConnectionProtocol.Ssh)
            .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (candidates.Count == 0)
        {
            Dialogs.Message("Install on server",
                "There are no SSH connections yet. Add the server as an SSH connection first; it logs in with that " +
                "connection's password or key.");
            return;
        }
        var labels = candidates.Select(c => string.IsNullOrWhiteSpace(c.Username)
            ? $"{c.DisplayName} ({c.Host})" : $"{c.DisplayName} ({c.Username}@{c.Host})").ToList();
        var index = Dialogs.PromptChoice("Install on server",
            $"Adds \"{key.Name}\" to ~/.ssh/authorized_keys on the server (like ssh-copy-id). RubyRemote logs in with " +
            "the connection's saved password or key.", "Connection", labels, selected: 0, "Install");
        // A negative index means the choice was cancelled.
        if (index < 0) return;

        var connection = candidates[index];
        var login = AppServices.Vault.LoginFor(connection);
        var password = login.Password;
        var connectionKey = AppServices.Vault.PrivateKeyFor(connection);
        var userName = login.UserName;
        // The user is asked to log in when there is neither a password nor a connection key, or
        // when the user name is blank.
        if ((string.IsNullOrEmpty(password) && connectionKey == null) || string.IsNullOrWhiteSpace(userName))
        {
            var asked = Dialogs.PromptCredentials("Log in to install the key", $"{connection.Host}:{connection.EffectivePort}",
                userName, canSave: false, "Password");
            if (asked == null) return;
            // The typed password replaces the saved one. connectionKey is kept.
            userName = asked.UserName; password = asked.Password;
        }
        // With a connection key, the password acts as that key's passphrase; without one, it is
        // the login password.
        SshCredentials credentials = new SshCredentials(userName, connectionKey == null ? password : null,
            connectionKey, connectionKey == null ? null : password);

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var session = new SshTerminalSession(connection, credentials, AppServices.KnownHosts,
                prompt => Application.Current.Dispatcher.Invoke(() => SshSessionView.ShowHostKeyDialog(prompt)));
            session.KeepAlive = SshKeepAlive.Interval(AppServices.Settings.Current.OptionsFor(connection).SshKeepAliveSeconds);
            // false means the line was already in authorized_keys.
            var added = RunWithMessagePump(session.InstallPublicKeyAsync(publicLine));
            Log.Info($"SSH key {key.Name} {(added ? "installed on" : "was already on")} {connection.Host}:{connection.EffectivePort}.");
            // Reset before the message box so it doesn't show a wait cursor. The finally block
            // covers the other paths.
            Mouse.OverrideCursor = null;
            Dialogs.Message("Install on server",
                added ? $"\"{key.Name}\" was added to ~/.ssh/authorized_keys for {userName}@{connection.Host}."
                      : $"\"{key.Name}\" was already in ~/.ssh/authorized_keys for {userName}@{connection.Host}. Nothing changed.");
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            Log.Warn($"Installing SSH key {key.Name} on {connection.Host}:{connection.EffectivePort} failed: {ex.GetType().Name}: {ex.Message}");
            Dialogs.Message("Couldn't install the key",
                ex is SshPassPhraseNullOrEmptyException ? "The connection's key needs its passphrase. Save it with the connection (the password field), then try again."
                                                        : ex.Message);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    // Waits for a task while pumping the dispatcher, so WPF keeps painting and handles input (e.g. the host
    // key prompt) until the task is done.
    private static T RunWithMessagePump<T>(Task<T> task)
    {
        var frame = new DispatcherFrame();
        // The continuation runs on the thread pool and ends the pushed frame whether the task
        // succeeded, faulted or was cancelled.
        _ = task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        // GetResult rethrows the task's own exception rather than an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    private static string? AskSavePath(string fileName, string filter, string title)
    {
        // In tests the suggested file name goes to the hook; the filter and title are not passed
        // on.
        if (SaveFileForTest != null) return SaveFileForTest(fileName);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title, FileName = fileName, Filter = filter,
            InitialDirectory = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"))
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh")
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        return dialog.ShowDialog(Dialogs.Owner) == true ? dialog.FileName : null;
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters and spaces become '_', then leading and trailing '_' and '.' are
        // trimmed. Example: "my key:1" gives "my_key_1".
        var clean = new string(name.Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray()).Trim('_', '.');
        // A name that trims away to nothing falls back to "ssh_key".
        return clean.Length == 0 ? "ssh_key" : clean;
    }

    /// <summary>
    /// Example: user "Admin" on "DESKTOP1" gives "admin@desktop1".
    /// </summary>
    private static string DefaultComment() => (Environment.UserName + "@" + Environment.MachineName).ToLowerInvariant();

    /// <summary>
    /// Example: index 1 with " x@y " gives "RSA 4096 x@y". An empty comment leaves just "Ed25519"
    /// after the outer Trim.
    /// </summary>
    private static string DefaultName(int typeIndex, string comment) =>
        ((typeIndex == 1 ? "RSA 4096" : typeIndex == 2 ? "RSA 3072" : "Ed25519") + " " + comment.Trim()).Trim();
}
