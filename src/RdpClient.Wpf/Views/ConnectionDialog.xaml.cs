/*
 * Runs a modal WPF window that edits a copy of a connection entry: host, port, login, folder, SSH
 * key and per-connection RDP or SSH options. The constructor fills every control from the entry,
 * the vault and the global settings. Event handlers keep the key, login and protocol panels in
 * step through the fields _keyId, _hasKey, _credentialId and _loginIds. OnSave validates the
 * input, writes it back into Entry and sets DialogResult. Secrets do not go into Entry: a typed
 * password, an imported key or a request to clear either is left in the public properties for the
 * caller to act on.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Settings;
using RdpClient.Core.Ssh;
using RdpClient.Core.Storage;
using Microsoft.Win32;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf.Views;

public partial class ConnectionDialog : Window
{
    /// <summary>True when the entry already had a saved password when the dialog opened.</summary>
    private readonly bool _hasSavedPassword;
    /// <summary>
    /// Whether a key is in use for this entry; it decides if the Remove button shows and feeds
    /// UsePrivateKey on save.
    /// </summary>
    private bool _hasKey;

    public ConnectionDialog(ConnectionEntry entry, bool isNew, bool hasSavedPassword,
        IReadOnlyList<string> groups)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        // The dialog works on a clone, so the caller's entry stays unchanged until the caller
        // reads Entry after a successful save.
        Entry = entry.Clone(false);
        _hasSavedPassword = hasSavedPassword;

        Title = isNew ? "New connection" : "Edit connection";
        TitleText.Text = isNew ? "New connection" : $"Edit {entry.DisplayName}";

        NameBox.Text = entry.Name;
        // Index 1 of the protocol combo stands for SSH and index 0 for RDP; SelectedProtocol reads
        // it back with the same mapping.
        ProtocolBox.SelectedIndex = entry.Protocol == ConnectionProtocol.Ssh ? 1 : 0;
        HostBox.Text = entry.Host;
        PortBox.Text = entry.Port?.ToString() ?? "";
        UserBox.Text = entry.Username;
        DomainBox.Text = entry.Domain;
        LoadFolders(groups, entry.Group);
        NotesBox.Text = entry.Notes;

        LoadOptions(entry);

        _hasKey = entry.UsePrivateKey;
        // _keyId must be set before UpdateKeyUi and before any key handler runs, because
        // UseVaultKey and OnSave compare against it.
        _keyId = entry.SshKeyId;
        UpdateKeyUi(entry.UsePrivateKey ? KeyLabel(entry.SshKeyId) : null);

        if (hasSavedPassword)
        {
            PasswordHint.Text = "A password is saved. Leave empty to keep it.";
            ClearPasswordBox.Visibility = Visibility.Visible;
        }
        else
        {
            PasswordHint.Text = "Optional. You'll be asked when connecting if it's empty.";
        }

        // FillLogins runs after the user and domain boxes are filled, because creating a new
        // shared login reads their text.
        FillLogins(entry.CredentialId);
        UpdateProtocolUi();

        // Focus goes to the host box when no host is set yet, otherwise to the name box.
        Loaded += (_, _) =>
            Keyboard.Focus(string.IsNullOrEmpty(entry.Host) ? HostBox : NameBox);
    }

    internal string SelectedFolder => (GroupBox.SelectedItem as FolderOption)?.Path ?? "";

    internal bool FolderBoxIsEditableForTest => GroupBox.IsEditable;

    internal IReadOnlyList<FolderOption> FolderOptionsForTest =>
        GroupBox.ItemsSource as IReadOnlyList<FolderOption> ?? Array.Empty<FolderOption>();

    internal void OpenFolderListForTest(bool open) => GroupBox.IsDropDownOpen = open;

    internal FrameworkElement? FolderListPopupForTest =>
        (GroupBox.Template.FindName("PART_Popup", GroupBox) as Popup)?.Child as FrameworkElement;

    internal Control FolderBoxForTest => GroupBox;

    /// <summary>
    /// Builds the folder list from the known groups plus the entry's own group, so the current
    /// folder is always offered even when no other entry uses it. Every ancestor path is added too:
    /// "Work/Servers" yields "Work" and "Work/Servers". The sorted set ignores case, so "work" and
    /// "Work" give one entry. The item whose path matches select, ignoring case, is selected; with
    /// no match the "(Top level)" item at index 0 is selected.
    /// </summary>
    private void LoadFolders(IEnumerable<string> groups, string? select)
    {
        select = ConnectionEntry.NormalizeGroup(select);
        var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups.Append(select))
        {
            var segments = ConnectionEntry.NormalizeGroup(group)
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i <= segments.Length; i++)
                folders.Add(string.Join('/', segments[..i]));
        }

        var options = new List<FolderOption> { new("", "(Top level)", "(Top level)", 0) };
        // Sorting by split segments keeps each parent directly before its children: "Work",
        // "Work/Servers", then "Work2".
        foreach (var path in folders.OrderBy(p => p.Split('/'), PathComparer.Instance))
        {
            var segments = path.Split('/');
            // Name is the last segment, FullName joins the segments with " › ", and Depth counts
            // the slashes, so "Work/Servers" has depth 1.
            options.Add(new FolderOption(path, segments[^1], string.Join(" › ", segments),
                segments.Length - 1));
        }

        GroupBox.ItemsSource = options;
        GroupBox.SelectedItem = options.FirstOrDefault(o =>
            string.Equals(o.Path, select, StringComparison.OrdinalIgnoreCase)) ?? options[0];
    }

    /// <summary>
    /// Compares paths segment by segment with a culture-aware, case-insensitive compare. When one
    /// path is a prefix of the other, the shorter one sorts first, so ["Work"] comes before
    /// ["Work", "Servers"].
    /// </summary>
    private sealed class PathComparer : IComparer<string[]>
    {
        public static readonly PathComparer Instance = new();
        public int Compare(string[]? x, string[]? y)
        {
            x ??= Array.Empty<string>();
            y ??= Array.Empty<string>();
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                var c = StringComparer.CurrentCultureIgnoreCase.Compare(x[i], y[i]);
                if (c != 0) return c;
            }
            return x.Length.CompareTo(y.Length);
        }
    }

    private void OnNewFolder(object sender, RoutedEventArgs e)
    {
        var store = AppServices.Connections;
        var parent = SelectedFolder;
        // The callback lets the prompt reject a name that already exists under the chosen parent
        // folder; a null result means the prompt was cancelled.
        var name = Dialogs.PromptNewFolderName(parent, text =>
            store.FolderExists(ConnectionStore.Combine(parent, text)));
        if (name is null) return;
        try
        {
            var path = store.AddFolder(parent, name);
            // The list is rebuilt from the store's groups so the new, still empty folder shows up,
            // and it is selected by the path the store returned.
            LoadFolders(store.Groups(), path);
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not create the folder: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>The connection edited with this dialog.</summary>
    public ConnectionEntry Entry { get; }

    /// <summary>A new password typed into the dialog, or null if the saved one stays.</summary>
    public string? NewPassword { get; private set; }

    internal Guid? CredentialIdForTest => _credentialId;

    /// <summary>
    /// Sentinel ids for two action items in the login list; choosing one runs an action instead of
    /// selecting a credential.
    /// </summary>
    private static readonly Guid NewCredentialItem =
        new("00000000-0000-0000-0000-000000000001");
    private static readonly Guid UnlockItem =
        new("00000000-0000-0000-0000-000000000002");
    /// <summary>
    /// Holds one id for each label in LoginBox, at the same index: null for the own login, a
    /// credential id, or one of the sentinels.
    /// </summary>
    private readonly List<Guid?> _loginIds = new();
    private Guid? _credentialId;
    /// <summary>
    /// Set while FillLogins replaces the list, so that OnLoginChanged ignores the selection changes
    /// this causes.
    /// </summary>
    private bool _fillingLogins;

    /// <summary>Fills the login combo with the own login and the vault's shared logins.</summary>
    private void FillLogins(Guid? select)
    {
        _fillingLogins = true;
        try
        {
            _credentialId = select;
            _loginIds.Clear();
            var labels = new List<string>();
            Add("Own user name and password", null);
            var vault = AppServices.Vault;
            if (vault.IsUnlocked)
            {
                foreach (var credential in vault.ListCredentials())
                    Add(string.IsNullOrEmpty(credential.UserName)
                        ? credential.Name
                        : credential.Name + " (" + LoginName(credential) + ")", credential.Id);
                // A chosen credential that the unlocked vault no longer holds still gets its own
                // entry, so the selection below finds it and UpdateLoginUi can explain that it is
                // missing.
                if (select is { } chosen && vault.GetCredential(chosen) is null)
                    Add("Shared login not found (uses the own login)", chosen);
                Add("New shared login…", NewCredentialItem);
            }
            else
            {
                // With the vault locked, a chosen credential cannot be named, but it stays listed
                // so the choice survives an edit.
                if (select is { } chosen)
                    Add("Shared login (unlock the vault to see which)", chosen);
                Add("Choose a shared login… (unlocks the vault)", UnlockItem);
            }
            LoginBox.ItemsSource = labels;
            // IndexOf returns -1 when select is not listed, for example a null select, and
            // Math.Max turns that into 0, the own login.
            LoginBox.SelectedIndex = Math.Max(0, _loginIds.IndexOf(select));
            void Add(string label, Guid? id)
            {
                labels.Add(label);
                _loginIds.Add(id);
            }
        }
        finally
        {
            _fillingLogins = false;
        }
        // Runs after the guard is cleared so the panels match the new selection.
        UpdateLoginUi();
    }

    private static string LoginName(VaultCredential c) =>
        string.IsNullOrEmpty(c.Domain) ? c.UserName : c.Domain + "\\" + c.UserName;

    private void OnLoginChanged(object sender, SelectionChangedEventArgs e)
    {
        // The bounds check covers SelectedIndex -1 while the items are being replaced.
        if (_fillingLogins || LoginBox.SelectedIndex < 0 || LoginBox.SelectedIndex >= _loginIds.Count)
            return;
        var id = _loginIds[LoginBox.SelectedIndex];
        if (id == NewCredentialItem)
        {
            // If the editor returns no id, the list is refilled with the previous choice, which
            // also moves the selection off the "New shared login…" item.
            FillLogins(CredentialsUi.Edit(null, false, UserBox.Text.Trim(),
                DomainBox.Text.Trim()) ?? _credentialId);
            return;
        }
        if (id == UnlockItem)
        {
            // The unlock prompt and the refill are queued on the dispatcher and run after the
            // current selection change finishes, not inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                VaultUi.EnsureUnlocked(offerCreate: true);
                FillLogins(_credentialId);
                // The drop-down reopens only after a successful unlock, so the user can pick from
                // the logins that are now listed.
                if (AppServices.Vault.IsUnlocked)
                    LoginBox.IsDropDownOpen = true;
            }));
            return;
        }
        _credentialId = id;
        UpdateLoginUi();
    }

    private void UpdateLoginUi()
    {
        // A credential id that the vault cannot resolve, whether it was deleted or the vault is
        // locked, leaves credential null.
        var credential = _credentialId is { } id ? AppServices.Vault.GetCredential(id) : null;
        // The own login fields show without a shared login, or when the chosen shared
        // login is missing from the unlocked vault.
        OwnLoginPanel.Visibility = _credentialId is null
            || (AppServices.Vault.IsUnlocked && credential is null)
            ? Visibility.Visible : Visibility.Collapsed;
        SharedLoginHint.Visibility = _credentialId is null ? Visibility.Collapsed : Visibility.Visible;
        // Three cases: a resolved credential shows its login, a missing credential in an unlocked
        // vault is reported as deleted, and a locked vault gets a generic hint.
        SharedLoginHint.Text = credential is not null
            ? "Logs in as " + LoginName(credential)
              + ". The password is kept with the shared login; change it in Vault → Credentials."
            : AppServices.Vault.IsUnlocked
                ? "This shared login was deleted: the connection uses its own user name and password below until you choose another."
                : "Uses a shared login from the vault.";
    }

    /// <summary>True when the user asked to drop the saved password.</summary>
    public bool ClearPassword { get; private set; }

    /// <summary>A key chosen by importing a file, to be stored on save.</summary>
    public string? NewPrivateKey { get; private set; }

    /// <summary>True when the stored key is to be removed.</summary>
    public bool RemovePrivateKey { get; private set; }

    /// <summary>Display name of the imported key.</summary>
    public string? NewPrivateKeyName { get; private set; }

    /// <summary>
    /// Id of a vault SSH key chosen or generated in this dialog, or the entry's stored key id; set
    /// to null when a key file is imported or the key is removed.
    /// </summary>
    private Guid? _keyId;

    /// <summary>
    /// Falls back to a generic label when the entry has no key id or the vault has no key with that
    /// id.
    /// </summary>
    private static string KeyLabel(Guid? keyId) =>
        keyId is { } id && AppServices.Vault.GetSshKey(id) is { } key
            ? key.Name + " (vault key)"
            : "Key stored in the vault";

    /// <summary>Comment of a generated key: user@host.</summary>
    private string KeyComment =>
        string.IsNullOrWhiteSpace(UserBox.Text)
            ? HostBox.Text.Trim()
            : UserBox.Text.Trim() + "@" + HostBox.Text.Trim();

    private void OnChooseKey(object sender, RoutedEventArgs e)
    {
        if (SshKeysUi.PickKey(_keyId) is { } key)
            UseVaultKey(key);
    }

    private void OnGenerateKey(object sender, RoutedEventArgs e)
    {
        if (SshKeysUi.GenerateKey(KeyComment) is { } key)
            UseVaultKey(key);
    }

    /// <summary>
    /// Choosing a vault key replaces any pending import and cancels a pending removal, so only one
    /// key source is active at save time.
    /// </summary>
    private void UseVaultKey(VaultSshKey key)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        _keyId = key.Id;
        NewPrivateKey = null;
        NewPrivateKeyName = null;
        RemovePrivateKey = false;
        _hasKey = true;
        UpdateKeyUi(key.Name + " (vault key)");
    }

    private ConnectionProtocol SelectedProtocol =>
        ProtocolBox.SelectedIndex == 1 ? ConnectionProtocol.Ssh : ConnectionProtocol.Rdp;

    private void OnProtocolChanged(object sender, SelectionChangedEventArgs e) => UpdateProtocolUi();

    private void UpdateProtocolUi()
    {
        // Protocol selection can fire while the XAML is still loading, before the named panels
        // exist; the check skips that call.
        if (SshPanel is null) return;
        var ssh = SelectedProtocol == ConnectionProtocol.Ssh;
        SshPanel.Visibility = ssh ? Visibility.Visible : Visibility.Collapsed;
        RdpOptions.Visibility = ssh ? Visibility.Collapsed : Visibility.Visible;
        SshOptions.Visibility = ssh ? Visibility.Visible : Visibility.Collapsed;
        DomainPanel.Visibility = ssh ? Visibility.Collapsed : Visibility.Visible;
        // Setting both the domain column and the gap to zero width lets the user field take the
        // whole row for SSH.
        DomainColumn.Width = ssh ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        DomainGap.Width = ssh ? new GridLength(0) : new GridLength(12);
        PortLabel.Text = $"Port ({ConnectionEntry.DefaultPort(SelectedProtocol)})";
    }

    private void OnImportKey(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import SSH private key",
            Filter = "All files (*.*)|*.*",
            InitialDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
        };
        if (dialog.ShowDialog(this) != true) return;

        string text;
        try
        {
            // Files over 64 KB are refused before anything is read.
            if (new FileInfo(dialog.FileName).Length > 64 * 1024)
            {
                ShowError("That file is too large to be a private key.");
                return;
            }
            text = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowError("Could not read the file: " + ex.Message);
            return;
        }
        // SshKeys.Check decides whether the text is a usable key; on failure its error, or a
        // generic message, is shown and the dialog state stays as it was.
        var check = SshKeys.Check(text);
        if (!check.IsValid)
        {
            ShowError(check.Error ?? "Not a supported private key.");
            return;
        }
        ErrorText.Visibility = Visibility.Collapsed;
        // The key text is only kept here; storing it is left to the caller after the dialog
        // closes.
        NewPrivateKey = text;
        NewPrivateKeyName = Path.GetFileName(dialog.FileName);
        _keyId = null;
        RemovePrivateKey = false;
        _hasKey = true;
        // For example, "id_ed25519 (passphrase protected), imported on save" when the key needs a
        // passphrase, otherwise the file name with the check's description.
        UpdateKeyUi(Path.GetFileName(dialog.FileName) + " (" +
                    (check.NeedsPassphrase ? "passphrase protected" : check.Description) +
                    "), imported on save");
    }

    /// <summary>
    /// Marks the stored key for removal and drops any pending import or chosen vault key.
    /// </summary>
    private void OnRemoveKey(object sender, RoutedEventArgs e)
    {
        NewPrivateKey = null;
        _keyId = null;
        RemovePrivateKey = true;
        _hasKey = false;
        UpdateKeyUi(null);
    }

    private void UpdateKeyUi(string? status)
    {
        // A null status means no key is in use, so the status falls back to the password login
        // text.
        KeyStatus.Text = status ?? "No key (password login)";
        RemoveKeyButton.Visibility = _hasKey ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var host = HostBox.Text.Trim();
        if (host.Length == 0) { ShowError("Enter a host name or IP address."); return; }
        if (host.Contains(' ')) { ShowError("The host can't contain spaces."); return; }
        // An empty port box leaves Port null, which stands for the protocol's default port shown
        // in the port label.
        int? port = null;
        if (PortBox.Text.Trim().Length > 0)
        {
            if (!int.TryParse(PortBox.Text.Trim(), out var value) || value is < 1 or > 65535)
            { ShowError("The port must be a number from 1 to 65535."); return; }
            port = value;
        }
        var ssh = SelectedProtocol == ConnectionProtocol.Ssh;
        Entry.Name = NameBox.Text.Trim();
        Entry.Protocol = SelectedProtocol;
        Entry.Host = host;
        Entry.Port = port;
        Entry.Username = UserBox.Text.Trim();
        // SSH entries get no domain, even if the hidden domain box still holds text.
        Entry.Domain = ssh ? "" : DomainBox.Text.Trim();
        Entry.Group = SelectedFolder;
        Entry.Notes = NotesBox.Text;
        if (!ReadOptions(ssh)) return;
        // A key counts only for SSH, only while _hasKey is set, and only when it comes from
        // somewhere: a pending import, a chosen vault key, or a key the entry already used. An
        // entry that had UsePrivateKey set and no vault key id stays on its stored key.
        Entry.UsePrivateKey = ssh && _hasKey
            && (NewPrivateKey is not null || _keyId is not null || Entry.UsePrivateKey);
        // With an import pending, no vault key id is stored, because the imported key is saved
        // apart from the entry.
        Entry.SshKeyId = Entry.UsePrivateKey && NewPrivateKey is null ? _keyId : null;
        // Switching to RDP drops any pending import and asks the caller to remove a stored key.
        if (!ssh)
        {
            NewPrivateKey = null;
            RemovePrivateKey = true;
        }
        Entry.CredentialId = _credentialId;
        NewPassword = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null;
        // Clearing needs a saved password and the checkbox, and a newly typed password takes
        // precedence over clearing.
        ClearPassword = _hasSavedPassword && ClearPasswordBox.IsChecked == true && NewPassword is null;
        DialogResult = true;
    }

    /// <summary>
    /// Each combo puts a "Default (...)" item at index 0, which shows the global setting, followed
    /// by the concrete choices. The index selected here maps the entry's nullable value onto that
    /// layout: null selects 0, the first choice selects 1, and so on. ReadOptions applies the
    /// reverse mapping.
    /// </summary>
    private void LoadOptions(ConnectionEntry entry)
    {
        var defaults = AppServices.Settings.Current;
        FillOnOff(DynamicOption, entry.DynamicResolution, defaults.RdpDynamicResolution);
        FillOnOff(ClipboardOption, entry.RedirectClipboard, defaults.RdpRedirectClipboard);
        FillOnOff(DrivesOption, entry.RedirectDrives, defaults.RdpRedirectDrives);
        FillOnOff(PrintersOption, entry.RedirectPrinters, defaults.RdpRedirectPrinters);
        FillOnOff(NlaOption, entry.EnableNla, defaults.RdpEnableNla);

        var fonts = Fonts.SystemFontFamilies.Select(f => f.Source)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);
        FillEditable(FontOption, "Default (" + defaults.TerminalFontFamily + ")", fonts,
            entry.TerminalFontFamily);
        FillEditable(FontSizeOption, "Default (" + defaults.TerminalFontSize.ToString(CultureInfo.CurrentCulture) + ")",
            FontSizes.Select(s => s.ToString(CultureInfo.CurrentCulture)),
            entry.TerminalFontSize?.ToString(CultureInfo.CurrentCulture));
        Fill(SchemeOption, "Default (" + SchemeName(defaults.TerminalColors) + ")",
            new[] { "Dark", "Light" },
            entry.TerminalColors switch
            {
                TerminalColorScheme.Dark => 1,
                TerminalColorScheme.Light => 2,
                _ => 0,
            });
        Fill(FilesOption, "Default (" + (defaults.SftpAlwaysOpen ? "always open" : "as last used") + ")",
            new[] { "Always open", "Don't open automatically" },
            entry.OpenFileManager is { } files ? (files ? 1 : 2) : 0);
        Fill(HighlightOption, "Default (" + HighlightName(defaults.TerminalHighlight) + ")",
            new[] { "Standard", "Network devices", "Off" },
            entry.TerminalHighlight is { } highlight && Enum.IsDefined(highlight) ? (int)highlight + 1 : 0);
        FillEditable(KeepAliveOption, "Default (" + AppSettings.KeepAliveLabel(defaults.SshKeepAliveSeconds) + ")",
            new[] { "Off", "15", "30", "60", "120", "300" },
            entry.SshKeepAliveSeconds is { } keepAlive
                ? keepAlive <= 0 ? "Off" : keepAlive.ToString(CultureInfo.InvariantCulture)
                : null);
        FillOnOff(SessionLogOption, entry.SessionLog, defaults.SshSessionLog);
    }

    private static string HighlightName(TerminalHighlight highlight) => highlight switch
    {
        TerminalHighlight.NetworkDevices => "Network devices",
        TerminalHighlight.Off => "Off",
        _ => "Standard",
    };

    private static string SchemeName(TerminalColorScheme scheme) =>
        scheme == TerminalColorScheme.Light ? "Light" : "Dark";

    private static void Fill(ComboBox box, string defaultText, IEnumerable<string> values, int selected)
    {
        box.ItemsSource = new[] { defaultText }.Concat(values).ToList();
        box.SelectedIndex = selected;
    }

    private static void FillOnOff(ComboBox box, bool? value, bool defaultValue) =>
        Fill(box, "Default (" + (defaultValue ? "On" : "Off") + ")", new[] { "On", "Off" },
            value is null ? 0 : value == true ? 1 : 2);

    /// <summary>Editable combo with a Default entry that reads as an empty value.</summary>
    private static void FillEditable(ComboBox box, string defaultText, IEnumerable<string> values,
        string? value)
    {
        var items = new[] { defaultText }.Concat(values).ToList();
        box.ItemsSource = items;
        // The default label is written as text, so the editable box shows "Default (...)" rather
        // than empty when the entry has no value.
        box.Text = value ?? defaultText;
    }

    /// <summary>True/false from the combo; null ("Default") lets the global value apply.</summary>
    private static bool? OnOff(ComboBox box) => box.SelectedIndex switch
    {
        1 => true,
        2 => false,
        _ => null,
    };

    /// <summary>
    /// Returns null for empty text or for text equal to the Default label, so "Default (12)" reads
    /// as no override and any other typed text is returned trimmed.
    /// </summary>
    private static string? EditableValue(ComboBox box)
    {
        var text = box.Text.Trim();
        return text.Length == 0 || (box.ItemsSource is IList<string> items && items.Count > 0
                                    && text == items[0])
            ? null : text;
    }

    private void OnResetOptions(object sender, RoutedEventArgs e)
    {
        foreach (var box in new[] { DynamicOption, ClipboardOption, DrivesOption, PrintersOption,
                     NlaOption, SchemeOption, FilesOption, HighlightOption, SessionLogOption })
            box.SelectedIndex = 0;
        // Editable boxes are reset through their text, because EditableValue reads Text and not
        // SelectedIndex.
        foreach (var box in new[] { FontOption, FontSizeOption, KeepAliveOption })
            box.Text = ((IList<string>)box.ItemsSource!)[0];
    }

    /// <summary>Reads and validates the options fields into the entry.</summary>
    private bool ReadOptions(bool ssh)
    {
        // Font size and keep-alive are both validated before the entry is touched, so a rejected
        // value returns false with the entry's options unchanged.
        double? fontSize = null;
        if (ssh)
        {
            var fontSizeText = EditableValue(FontSizeOption);
            if (fontSizeText is not null)
            {
                if (!double.TryParse(fontSizeText, NumberStyles.Float, CultureInfo.CurrentCulture,
                        out var value) || value is < AppSettings.MinTerminalFontSize or > AppSettings.MaxTerminalFontSize)
                { ShowError($"The font size must be a number from {AppSettings.MinTerminalFontSize} to {AppSettings.MaxTerminalFontSize}."); return false; }
                fontSize = value;
            }
        }
        int? keepAlive = null;
        if (ssh)
        {
            var keepAliveText = EditableValue(KeepAliveOption);
            if (keepAliveText is not null)
            {
                if (!AppSettings.TryParseKeepAlive(keepAliveText, out var value))
                { ShowError($"Keepalive must be Off or a whole number of seconds from {0} to {AppSettings.MaxSshKeepAliveSeconds}."); return false; }
                keepAlive = value;
            }
        }

        // Entry.ResetOptions runs before the selected protocol's options are written, and the
        // other protocol's options are not set here.
        Entry.ResetOptions();
        if (ssh)
        {
            Entry.TerminalFontFamily = AppSettings.CleanFont(EditableValue(FontOption));
            Entry.TerminalFontSize = AppSettings.CleanFontSize(fontSize);
            Entry.TerminalColors = SchemeOption.SelectedIndex switch
            {
                1 => TerminalColorScheme.Dark,
                2 => TerminalColorScheme.Light,
                _ => null,
            };
            Entry.OpenFileManager = OnOff(FilesOption);
            // Indexes 1 to 3 map back to the enum values 0 to 2, the reverse of the +1 in
            // LoadOptions; Default gives null.
            Entry.TerminalHighlight = HighlightOption.SelectedIndex is >= 1 and <= 3
                ? (TerminalHighlight)(HighlightOption.SelectedIndex - 1)
                : null;
            Entry.SshKeepAliveSeconds = keepAlive;
            Entry.SessionLog = OnOff(SessionLogOption);
        }
        else
        {
            Entry.DynamicResolution = OnOff(DynamicOption);
            Entry.RedirectClipboard = OnOff(ClipboardOption);
            Entry.RedirectDrives = OnOff(DrivesOption);
            Entry.RedirectPrinters = OnOff(PrintersOption);
            Entry.EnableNla = OnOff(NlaOption);
        }
        return true;
    }

    internal ComboBox OptionBoxForTest(string name) => (ComboBox)FindName(name);
    internal void ExpandOptionsForTest()
    {
        RdpOptions.IsExpanded = true;
        SshOptions.IsExpanded = true;
    }
    internal void SaveForTest() => OnSave(this, new RoutedEventArgs());
    internal void ResetOptionsForTest() => OnResetOptions(this, new RoutedEventArgs());

    /// <summary>
    /// Font sizes offered in the size combo. Any other size can be typed, within the limits that
    /// ReadOptions checks.
    /// </summary>
    private static readonly double[] FontSizes = { 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24 };

    /// <summary>An entry of the folder combo: a folder path with its display names and depth.</summary>
    public sealed record FolderOption(string Path, string Name, string FullName, int Depth)
    {
        /// <summary>
        /// Each folder level is indented by 18 device-independent pixels, so depth 2 gets a left
        /// margin of 36.
        /// </summary>
        public Thickness Indent => new(Depth * 18, 0, 0, 0);
        /// <summary>
        /// The top-level item, with an empty path, gets a different glyph from real folders.
        /// </summary>
        public string Glyph => Path.Length == 0 ? "\uE80F" : "\uE8B7";
    }

    /// <summary>
    /// Errors are shown inline in the dialog. UseVaultKey and a successful import hide the message
    /// again.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
