/*
 * Drives the credentials manager and the vault backup and restore dialogs end to end, against the
 * app's live vault and connection store. It recreates the vault with a random master password,
 * adds a shared login through the Add dialog, links a connection to it, then deletes that login
 * while it is still in use. It then backs the vault up, changes a secret, and restores the backup,
 * trying a wrong password first. Each step queues a UI entry point on the dispatcher, waits for
 * the resulting window by title, fills in or clicks its controls, and records a Check. The finally
 * block closes any leftover owned dialogs, resets the test hooks and locks the vault.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using RdpClient.Core.Models;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf;

/// <summary>
/// Exercises the real UI against real libraries and records a screenshot of each
/// result.
///
/// This drives the actual dialogs rather than testing view models in isolation --
/// the point is to find out what a user would see.
/// </summary>
internal sealed partial class SelfTest
{
    private async Task TestCredentialsAndBackup()
    {
        var vault = AppServices.Vault;
        // 18 random bytes encode to a 24-character Base64 string with no padding; the same string
        // unlocks the backup later on.
        string masterPassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        string backupDir = Path.Combine(_outDir, "backup");
        Directory.CreateDirectory(backupDir);
        // Files from an earlier run are removed so an old backup cannot satisfy the File.Exists
        // check below.
        foreach (string stale in Directory.GetFiles(backupDir))
            File.Delete(stale);
        ConnectionEntry? shared = null;

        Window? manager = null;
        try
        {
            // The existing vault is locked before its file is deleted, so Create starts from an
            // empty vault and the app's previous vault contents are discarded.
            if (vault.Exists) { vault.Lock(); File.Delete(vault.FilePath); }
            vault.Create(masterPassword);

            // own-user is the username the connection must fall back to once the shared login is
            // deleted.
            shared = new ConnectionEntry { Name = "Shared login test", Host = "creds.invalid", Username = "own-user" };
            AppServices.Connections.Upsert(shared);

            // The call is only queued and its result discarded, so this method can go on to poll
            // for the window while the dispatcher shows it.
            _ = Application.Current.Dispatcher.BeginInvoke(CredentialsUi.ShowManager);
            manager = await WaitForWindow(w => w.Title == "Credentials");
            Check("credentials: the manager opens", manager != null);
            if (manager == null) return;

            // The option the user asked for: a login used by several connections.
            ClickLater(Descendants<Button>(manager).First(b => b.Content as string == "Add…"));
            Window? add = await WaitForWindow(w => w.Title == "Add credential");
            Check("credentials: the add dialog opens", add != null);
            if (add == null) return;

            // The text boxes are filled by position (name, user name, domain), so reordering the
            // dialog's fields breaks this step.
            var boxes = Descendants<TextBox>(add).ToList();
            boxes[0].Text = "Self-test admin";
            boxes[1].Text = "admin";
            boxes[2].Text = "LAB";
            Descendants<PasswordBox>(add).First().Password = "not-a-real-password";
            Capture(add, "credential-add.png");

            ClickLater(Descendants<Button>(add).First(b => b.IsDefault));
            // The click runs later, so this polls until the vault actually reports the new login.
            await WaitUntil(() => vault.ListCredentials().Any(c => c.Name == "Self-test admin"));

            // FirstOrDefault is enough here because the vault was freshly created and holds only
            // this login.
            var newLogin = vault.ListCredentials().FirstOrDefault();
            Check("credentials: the new login is stored in the vault",
                newLogin != null && newLogin.Name == "Self-test admin" &&
                newLogin.UserName == "admin" && newLogin.Domain == "LAB" &&
                newLogin.Password == "not-a-real-password");
            if (newLogin == null) return;

            // The connection is linked by id and saved again, so LoginFor has to resolve the user
            // name and domain from the vault entry.
            shared.CredentialId = newLogin.Id;
            AppServices.Connections.Upsert(shared);
            var resolved = vault.LoginFor(shared);
            Check("credentials: a connection using it logs in as the shared login",
                resolved.UserName == "admin" && resolved.Domain == "LAB" && resolved.SharedName == "Self-test admin");

            // The manager lists every login and who uses it.
            manager.DialogResult = false;
            await WaitUntil(() => !manager!.IsVisible);
            _ = Application.Current.Dispatcher.BeginInvoke(CredentialsUi.ShowManager);
            // Requiring IsVisible keeps the wait from matching the manager window that was just
            // closed.
            manager = await WaitForWindow(w => w.Title == "Credentials" && w.IsVisible);
            var list = manager == null ? null : Descendants<ListView>(manager).FirstOrDefault();
            Check("credentials: the list shows who uses it",
                list?.Items.OfType<CredentialsUi.CredentialRow>().SingleOrDefault()?.UsedBy == "Shared login test");
            if (manager == null || list == null) return;

            // The short delay gives the list time to render before the screenshot is taken.
            await Task.Delay(300);
            Capture(manager, "credentials-manager.png");

            // Deleting one still in use must say so instead of quietly stranding the connection.
            ClickLater(Descendants<Button>(manager).First(b => b.Content as string == "Delete"));
            Window? delete = await WaitForWindow(w => w.Title == "Delete credential");
            Check("credentials: deleting one in use asks first", delete != null);
            if (delete != null)
            {
                ClickLater(Descendants<Button>(delete).First(b => b.Content as string == "Delete"));
                // Confirming removes the login; the check below then expects the connection's
                // CredentialId to be cleared and its own username kept.
                await WaitUntil(() => vault.ListCredentials().Count == 0);
            }
            var stillThere = AppServices.Connections.Find(shared.Id);
            Check("credentials: after deleting, the connection uses its own login",
                vault.ListCredentials().Count == 0 && stillThere?.CredentialId == null &&
                stillThere?.Username == "own-user");
            manager.DialogResult = false;

            // Backing the vault up, and restoring it -- the only protection for the keys behind
            // every connection and SSH key, so it's tested rather than assumed to work.
            Guid backedUpId = Guid.NewGuid();
            // This marker secret must not appear as plain text in the backup file, which is what
            // the check after the backup looks for.
            vault.Save(backedUpId, "in-the-backup");
            string backupFile = Path.Combine(backupDir, "selftest.rrvault");
            // PickFileForTest stands in for the file picker, so backup and restore both use
            // backupFile; it is cleared in the finally block.
            VaultUi.PickFileForTest = _ => backupFile;

            _ = Application.Current.Dispatcher.BeginInvoke(VaultUi.BackupVault);
            Window? backedUp = await WaitForWindow(w => w.Title == "Vault backed up");
            Check("vault backup: written and still encrypted",
                backedUp != null && File.Exists(backupFile) &&
                !File.ReadAllText(backupFile).Contains("in-the-backup", StringComparison.Ordinal));
            if (backedUp != null) backedUp.DialogResult = true;

            // The secret is changed after the backup, so a successful restore shows up as the
            // value reverting to in-the-backup.
            vault.Save(backedUpId, "changed-later");
            _ = Application.Current.Dispatcher.BeginInvoke(VaultUi.RestoreVault);
            Window? confirm = await WaitForWindow(w => w.Title == "Restore vault?");
            Check("vault restore: asks before replacing the vault", confirm != null);
            if (confirm == null) return;
            Capture(confirm, "vault-restore-confirm.png");

            ClickLater(Descendants<Button>(confirm).First(b => b.Content as string == "Continue"));
            Window? unlock = await WaitForWindow(w => w.Title == "Backup's master password");
            if (unlock == null) { Check("vault restore: asks for the backup's master password", false); return; }

            Descendants<PasswordBox>(unlock).First().Password = "wrong-password";
            ClickLater(Descendants<Button>(unlock).First(b => b.IsDefault));
            // A wrong password should change nothing, so there is no event to wait on; a fixed
            // pause precedes the check.
            await Task.Delay(1500);
            Check("vault restore: a wrong password keeps the prompt open and changes nothing",
                unlock.IsVisible && vault.Get(backedUpId) == "changed-later");

            Descendants<PasswordBox>(unlock).First().Password = masterPassword;
            ClickLater(Descendants<Button>(unlock).First(b => b.IsDefault));
            // Restore gets a longer 15-second timeout than the default wait.
            Window? restored = await WaitForWindow(w => w.Title == "Vault restored", 15000);
            Check("vault restore: the backup is back, unlocked, not flagged as a rollback, old vault kept",
                restored != null && vault.IsUnlocked && !vault.RollbackDetected &&
                vault.Get(backedUpId) == "in-the-backup" &&
                Directory.GetFiles(Path.GetDirectoryName(vault.FilePath)!, "*.before-restore-*.json").Length > 0);
            if (restored != null) restored.DialogResult = true;
        }
        catch (Exception ex) { Check($"credentials/backup ({ex.GetType().Name}: {ex.Message})", false); }
        finally
        {
            // The flow above can stop part-way, with a dialog still open over the rest of the run.
            VaultUi.PickFileForTest = null;
            // Only visible, owned windows other than MainWindow are closed; ToList takes a
            // snapshot because closing a window changes the collection.
            foreach (var w in Application.Current.Windows.OfType<Window>()
                         .Where(w => w.IsVisible && w.Owner != null && w is not MainWindow).ToList())
            {
                // Setting DialogResult throws InvalidOperationException on a window not shown as a
                // dialog, so Close is used instead.
                try { w.DialogResult = false; } catch (InvalidOperationException) { w.Close(); }
            }
            // The test connection is removed even when the flow stopped early.
            if (shared != null) AppServices.Connections.Remove(shared.Id);
            VaultUi.ForgetDeclineForTest();
            // Locking the vault here keeps later tests from running against an unlocked vault.
            vault.Lock();
        }
    }
}
