/*
 * Provides WPF dialogs for shared vault logins: a modal manager that lists them with the
 * connections referring to each, an editor for adding, editing and duplicating, and a confirmed
 * delete that detaches connections. ShowManager builds its window into static fields (list,
 * actions, empty, window), and Build, Sync, AddActionButton and OnVaultChanged read those fields,
 * so these helpers only work while a manager is shown. Each action button opens Edit or Delete,
 * and on success Build reloads the rows from Rows, which joins the vault's credentials with
 * AppServices.Connections by CredentialId. Both entry points first require an unlocked vault
 * through VaultUi.EnsureUnlocked. The manager listens to LockStateChanged only while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Models;
using RdpClient.Core.Security;

namespace RdpClient.Wpf.Services;

/// <summary>
/// Reusable logins in the encrypted vault that several connections can share. A connection picks
/// one in its Login field, so changing the password here once updates every connection using it.
/// </summary>
public static class CredentialsUi
{
    /// <summary>
    /// The credential manager as a modal window: the list of shared logins with the connections
    /// using each, and buttons to add, edit, duplicate and delete them. The window closes when
    /// the vault locks while it is open.
    /// </summary>
    public static void ShowManager()
    {
        // Returns before any window is built or any static field is set when the vault stays
        // locked.
        if (!VaultUi.EnsureUnlocked(offerCreate: true))
        {
            return;
        }

        (window, var body, var footer) = Dialogs.Create("Credentials");
        body.MaxWidth = 900;
        body.Children.Add(Dialogs.Text("Logins in the encrypted vault that several connections can share: change the password here once and every connection using it follows. Pick one in a connection's Login field.", 0.75));

        // Kept in a static field, like the window assigned just above, because Build, Sync and the
        // button handlers read it instead of receiving it as an argument.
        list = new ListView { Height = 240, MinWidth = 720, SelectionMode = SelectionMode.Single };
        var grid = new GridView();
        // Each column binds by property name to CredentialRow, so these strings must match the
        // record's member names or the column shows blank.
        grid.Columns.Add(new GridViewColumn { Header = "Name", Width = 190, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
        grid.Columns.Add(new GridViewColumn { Header = "User name", Width = 170, DisplayMemberBinding = new System.Windows.Data.Binding("UserName") });
        grid.Columns.Add(new GridViewColumn { Header = "Domain", Width = 120, DisplayMemberBinding = new System.Windows.Data.Binding("Domain") });
        grid.Columns.Add(new GridViewColumn { Header = "Used by", Width = 200, DisplayMemberBinding = new System.Windows.Data.Binding("UsedBy") });
        list.View = grid;
        body.Children.Add(list);

        // Build shows this only when there are no rows and collapses it otherwise.
        empty = Dialogs.Text("No shared logins yet. Add one, then choose it in a connection's Login field.", 0.75);
        empty.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(empty);

        // Sync walks this panel's children, so only buttons added here are enabled or disabled by
        // selection.
        actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(actions);
        // Add ignores its row argument, which is null when nothing is selected. It is the only
        // action with needsSelection false, so it stays usable on an empty list.
        AddActionButton(text: "Add…", run: _ =>
        {
            // Edit returns the saved id, which Build then selects. A cancelled dialog returns null
            // and leaves the list untouched.
            if (Edit(existing: null, duplicate: false) is { } id) Build(id);
        }, needsSelection: false);
        AddActionButton(text: "Edit…", run: row =>
        {
            if (Edit(row.Credential, duplicate: false) is { } id) Build(id);
        }, needsSelection: true);
        AddActionButton(text: "Duplicate…", run: row =>
        {
            if (Edit(row.Credential, duplicate: true) is { } id) Build(id);
        }, needsSelection: true);
        AddActionButton(text: "Delete", run: row =>
        {
            // A deleted credential has no row left, so Build falls back to the first remaining
            // one.
            if (Delete(row.Credential)) Build(select: null);
        }, needsSelection: true);
        // Checks the selection itself because the double-click can land where no row is selected.
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is CredentialRow row && Edit(row.Credential, duplicate: false) is { } id)
            {
                Build(id);
            }
        };
        // Build's assignment to SelectedItem also raises this, so every rebuild re-syncs the
        // buttons.
        list.SelectionChanged += (_, _) => Sync();

        Dialogs.AddButton(footer, "Close", isDefault: true, isCancel: true, onClick: () => window.DialogResult = true);
        Build(select: null);
        // Needed when the library is empty: Build then leaves the selection null, no
        // SelectionChanged fires, and without this the selection-only buttons would keep their
        // default enabled state.
        Sync();
        // The finally block removes this handler once the dialog closes, so a later lock never
        // reaches a closed window through the static field.
        AppServices.Vault.LockStateChanged += OnVaultChanged;
        OpenWindowForTest = window;
        try
        {
            window.ShowDialog();
        }
        finally
        {
            AppServices.Vault.LockStateChanged -= OnVaultChanged;
            OpenWindowForTest = null;
        }
    }

    /// <summary>The open manager, for UI automation.</summary>
    internal static Window? OpenWindowForTest { get; private set; }

    /// <summary>A row of the library list: data columns for the grid view, the full credential for actions.</summary>
    public sealed record CredentialRow(VaultCredential Credential, string Name, string UserName, string Domain, string UsedBy);

    /// <summary>
    /// The rows of the library list: each credential with the names of the connections using it.
    /// </summary>
    public static List<CredentialRow> Rows()
    {
        var connections = AppServices.Connections.Items;
        return AppServices.Vault.ListCredentials().Select(c =>
        {
            // Scans every connection once per credential and matches on CredentialId.
            var users = connections.Where(e => e.CredentialId == c.Id).Select(e => e.DisplayName).ToList();
            // Three connections named A, B and C give "A +2". One gives its name, and none gives
            // an empty cell.
            var usedBy = users.Count switch { 0 => "", 1 => users[0], _ => $"{users[0]} +{users.Count - 1}" };
            return new CredentialRow(c, c.Name, c.UserName, c.Domain, UsedBy: usedBy);
        }).ToList();
    }

    private static ListView list = null!;
    private static WrapPanel actions = null!;
    private static TextBlock empty = null!;
    private static Window window = null!;

    private static void AddActionButton(string text, Action<CredentialRow> run, bool needsSelection)
    {
        // Tag holds needsSelection as a boxed bool, which Sync reads back.
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Tag = needsSelection };
        // Passes null when nothing is selected. Only Add can run then, because Sync disables the
        // other buttons.
        button.Click += (_, _) => run((list.SelectedItem as CredentialRow)!);
        actions.Children.Add(button);
    }

    /// <summary>Rebinds the list to the current library and selects <paramref name="select"/>, else the first row.</summary>
    private static void Build(Guid? select)
    {
        var rows = Rows();
        list.ItemsSource = rows;
        // When select is null or not in the list, no row matches and the first row is chosen. With
        // no rows, the selection is cleared.
        list.SelectedItem = rows.FirstOrDefault(r => r.Credential.Id == select) ?? (rows.Count > 0 ? rows[0] : null);
        empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void Sync()
    {
        foreach (var button in actions.Children.OfType<Button>())
        {
            // A button is enabled when its Tag is not true (it needs no selection) or when a row
            // is selected.
            button.IsEnabled = button.Tag is not (true) || list.SelectedItem is not null;
        }
    }

    /// <summary>The vault locked: close the open manager.</summary>
    private static void OnVaultChanged(object? sender, EventArgs e) => window.Dispatcher.BeginInvoke(() =>
    {
        // The handler runs on both lock and unlock. Only a lock while the window is visible closes
        // it. BeginInvoke queues the check on the window's dispatcher.
        if (!AppServices.Vault.IsUnlocked && window.IsVisible)
        {
            // Setting DialogResult closes the modal window, so ShowManager's ShowDialog returns
            // and its finally block unsubscribes.
            window.DialogResult = false;
        }
    });

    /// <summary>
    /// Add, duplicate or edit one credential. An empty password while editing keeps the saved one,
    /// while duplicating copies the original's. Returns the credential's id, or null when cancelled.
    /// </summary>
    public static Guid? Edit(VaultCredential? existing, bool duplicate, string? suggestedUser = null, string? suggestedDomain = null)
    {
        if (!VaultUi.EnsureUnlocked(offerCreate: true))
        {
            return null;
        }

        // Editing changes an existing credential in place. Duplicating creates a new one prefilled
        // from existing. With no existing it is a blank add, and only then do suggestedUser and
        // suggestedDomain apply.
        bool editing = existing is not null && !duplicate;
        // This local window shadows the static field, so the editor can open over the manager
        // without replacing the manager's window reference.
        var (window, body, footer) = Dialogs.Create(editing ? "Edit credential" : duplicate ? "Duplicate credential" : "Add credential");
        // When duplicating, "Domain admin" becomes "Domain admin (copy)".
        var name = new TextBox { Text = existing is null ? "" : duplicate ? existing.Name + " (copy)" : existing.Name };
        body.Children.Add(Dialogs.Labeled("Name (e.g. \"Domain admin\")", name));
        var user = new TextBox { Text = existing?.UserName ?? suggestedUser ?? "" };
        body.Children.Add(Dialogs.Labeled("User name", user));
        var domain = new TextBox { Text = existing?.Domain ?? suggestedDomain ?? "" };
        body.Children.Add(Dialogs.Labeled("Domain (optional, RDP)", domain));
        // Never prefilled, so the stored password is not shown. An empty box means keep or copy,
        // depending on the mode.
        var password = new PasswordBox();
        body.Children.Add(Dialogs.Labeled(editing ? "Password (leave empty to keep the saved one)" : duplicate ? "Password (leave empty to copy the saved one)" : "Password", password));
        var error = Dialogs.Text("", 1.0);
        error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        error.Visibility = Visibility.Collapsed;
        body.Children.Add(error);

        Guid? result = null;
        // If validation fails, the dialog stays open and result stays null.
        Dialogs.AddButton(footer, editing ? "Save" : "Add", isDefault: true, isCancel: false, onClick: () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(user.Text))
            {
                error.Text = "Enter a name and a user name.";
                error.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                var vault = AppServices.Vault;
                if (editing)
                {
                    // Any non-empty entry replaces the password. Otherwise null is passed to
                    // UpdateCredential.
                    var changing = password.Password.Length > 0;
                    vault.UpdateCredential(existing!.Id, name.Text, user.Text, domain.Text, changing ? password.Password : null);
                    result = existing.Id;
                    // Logs the cleaned name and whether a new password was set, never the password
                    // itself.
                    Log.Info($"Credential changed: {EncryptedVault.CleanCredentialName(name.Text)}{(changing ? " (new password)" : "")}.");
                }
                else
                {
                    // An empty password while duplicating copies the original's.
                    string passwordToSave = password.Password.Length > 0
                        ? password.Password
                        : duplicate ? existing!.Password : "";
                    // The id from AddCredential becomes the result, so the manager selects the new
                    // row.
                    result = vault.AddCredential(name.Text, user.Text, domain.Text, passwordToSave);
                    Log.Info($"Credential added: {EncryptedVault.CleanCredentialName(name.Text)}.");
                }
                window.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                // The vault's InvalidOperationException message is shown inline and the dialog
                // stays open. Other exception types propagate.
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        }, true);
        Dialogs.AddButton(footer, "Cancel", isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);
        // Focus is set once the window has loaded, so typing starts in the name box.
        window.Loaded += (_, _) => Keyboard.Focus(name);
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// Confirms and deletes a credential. Every connection that used it goes back to its own
    /// login fields, taking over the credential's user name and (RDP) domain where its own are empty.
    /// </summary>
    private static bool Delete(VaultCredential credential)
    {
        var connections = AppServices.Connections.Items;
        var users = connections.Where(c => c.CredentialId == credential.Id).ToList();
        string message = users.Count == 0
            ? $"Delete \"{credential.Name}\" from the vault?"
            : $"\"{credential.Name}\" is used by {users.Count} connection{(users.Count == 1 ? "" : "s")} " +
              $"({string.Join(", ", users.Take(5).Select(c => c.DisplayName))}{(users.Count > 5 ? ", …" : "")}). " +
              $"They keep the user name and ask for the password when connecting (or use one saved with the connection).\n\nDelete the credential?";
        if (!Dialogs.Confirm("Delete credential", message, "Delete", "Cancel", true))
        {
            return false;
        }

        foreach (var c in users)
        {
            // Changes are made on a clone and written back through Upsert.
            var detached = c.Clone(false);
            detached.CredentialId = null;
            // A connection's own user name and domain are kept. The credential's values only fill
            // blanks, and the domain is filled only for RDP connections.
            if (string.IsNullOrWhiteSpace(detached.Username))
            {
                detached.Username = credential.UserName;
            }
            if (string.IsNullOrWhiteSpace(detached.Domain) && detached.Protocol == ConnectionProtocol.Rdp)
            {
                detached.Domain = credential.Domain;
            }
            // Every connection is written before the credential is removed, so none still refers
            // to its id at deletion.
            AppServices.Connections.Upsert(detached);
        }
        AppServices.Vault.DeleteCredential(credential.Id);
        Log.Info($"Credential deleted: {credential.Name} ({users.Count} connection(s) back to their own login).");
        // True tells ShowManager to rebuild the list.
        return true;
    }
}
