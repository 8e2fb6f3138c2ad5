using System.IO;
using RdpClient.Core.Diagnostics;
using RdpClient.Core.Security;
using RdpClient.Core.Settings;

namespace RdpClient.Wpf.Services;

/// <summary>
/// UI-side companion to <see cref="EncryptedVault"/>: prompting for the key and
/// brokering connection secrets to and from the vault.
/// </summary>
public static class VaultUi
{
    /// <summary>How long "Later" snoozes the reminder about a short master password.</summary>
    private static readonly TimeSpan ReminderSnooze = TimeSpan.FromDays(30);

    /// <summary>
    /// How long after declining the prompt the app stays quiet about an automatic
    /// unlock, so hitting Connect isn't answered by an immediate second dialog.
    /// An explicit unlock still always prompts.
    /// </summary>
    private static readonly TimeSpan DeclineQuietTime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// When the user last declined the unlock prompt (in this session), UTC.
    /// Process-local only, and <see cref="DateTime.MinValue"/> at startup, so the
    /// first automatic unlock of a session still prompts.
    /// </summary>
    private static DateTime _declinedAt = DateTime.MinValue;

    /// <summary>Failed attempts at entering the master password this session.</summary>
    internal static UnlockAttempts Attempts { get; } = new();

    /// <summary>For tests: forget a recent decline so the next call prompts.</summary>
    internal static void ForgetDeclineForTest() => _declinedAt = DateTime.MinValue;

    /// <summary>
    /// Asks for a new backup file: <c>"backup"</c> or <c>"restore"</c> in, the
    /// chosen path (or <c>null</c> if cancelled) out. Only used by tests - the real
    /// file dialogs block, so they can't be driven from inside the test window.
    /// </summary>
    internal static Func<string, string?>? PickFileForTest { get; set; } = null;

    /// <summary>
    /// Unlocks the vault for a connection. For an automatic unlock shortly after the
    /// user declined the prompt, doesn't ask again and returns false, so declining
    /// isn't answered by a second prompt straight away.
    /// </summary>
    public static bool EnsureUnlockedForConnect(bool automatic)
    {
        var vault = AppServices.Vault;
        // Explicit unlocks skip this check. With a decline at 10:00:00, an automatic unlock at
        // 10:00:20 returns false silently, and one at 10:00:31 prompts. At startup the gap from
        // MinValue is huge, so it prompts.
        if (!vault.IsUnlocked && automatic && DateTime.UtcNow - _declinedAt < DeclineQuietTime)
        {
            return false;
        }
        // Connecting never offers to create a vault.
        return EnsureUnlocked(false);
    }

    /// <summary>
    /// How the app ends without a confirmation box, for tests only.
    /// Null means the real thing.
    /// </summary>
    internal static Action? ExitForTest { get; set; }

    /// <summary>
    /// Closes every session, then closes the app: used when the master password has
    /// been wrong too many times.
    /// </summary>
    private static void CloseAfterTooManyFailures()
    {
        Log.Warn($"Vault unlock failed {UnlockAttempts.MaxFailures} times; closing.");

        // The test hook replaces the whole ending: no disconnect, message or shutdown.
        var exit = ExitForTest;
        if (exit is not null)
        {
            exit();
            return;
        }

        // If the main window is missing or of another type, disconnecting and the forced close are
        // skipped, but shutdown still runs.
        var main = System.Windows.Application.Current.MainWindow as MainWindow;
        // Sessions are dropped before the modal message, so none stay open while it waits.
        main?.DisconnectAllForced();

        Dialogs.Message("Too many failed attempts",
            "Too many failed attempts. RubyRemote will close.");

        if (main is not null)
        {
            // Forced: skips the usual closing prompts.
            main.CloseForced();
        }
        System.Windows.Application.Current.Shutdown(1);
    }

    /// <summary>
    /// Unlocks the vault if it isn't already unlocked, prompting once. Returns
    /// true when the vault is unlocked afterwards.
    /// </summary>
    public static bool EnsureUnlocked(bool offerCreate)
    {
        var vault = AppServices.Vault;
        // An open vault returns at once, without a prompt and without counting an attempt.
        if (vault.IsUnlocked)
        {
            return true;
        }

        // Set by the callback below, and only on a successful attempt.
        var shortPassword = false;

        // A vault made by an older version: offer to put it aside and start fresh.
        if (vault.Exists && vault.IsUnsupportedFormat)
        {
            if (!Dialogs.Confirm(
                    "Older password vault",
                    "This vault was made by an older version and can't be opened. Start a new vault?\n\nThe old file is kept (renamed to vault.v1.old). You'll need to enter your saved passwords and import your SSH keys again.",
                    "Start a new vault", "Cancel"))
            {
                return false;
            }
            try
            {
                var archived = vault.ArchiveUnsupported();
                Log.Info($"Older vault file renamed to {Path.GetFileName(archived)}.");
                // Falls through to the "no vault yet" path below: the file is gone now,
                // so offer to create a new one instead of trying to unlock it.
                offerCreate = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("Could not rename the older vault file.", ex);
                Dialogs.Message("Couldn't start a new vault", $"The old vault file couldn't be renamed: {ex.Message}");
                return false;
            }
        }

        if (vault.Exists)
        {
            // The dialog stops accepting attempts once the limit is reached; the app
            // then closes. "Not now" declines the prompt.
            if (Dialogs.PromptPassword(
                "Unlock password vault",
                "Enter your master password to unlock saved passwords and keys.",
                "Master password",
                "Unlock",
                password =>
                {
                    // Runs once per attempt. Returning false keeps the dialog open for another
                    // try.
                    var ok = vault.Unlock(password);
                    if (ok)
                    {
                        Attempts.RecordSuccess();
                    }
                    else
                    {
                        Attempts.RecordFailure();
                        Log.Warn($"Vault unlock failed: wrong master password, or the vault file was changed ({Attempts.Failures} of {UnlockAttempts.MaxFailures}).");
                    }
                    // Length counts UTF-16 chars: an 11-char password sets this, a 12-char one
                    // doesn't.
                    shortPassword = ok && password.Length < PasswordPolicy.MinLength;
                    return ok;
                },
                () => Attempts.FailureMessage(),
                cancel: "Not now",
                giveUp: () => Attempts.LimitReached))
            {
                Log.Info("Vault unlocked.");
                AfterUnlock(shortPassword);
            }
            else if (Attempts.LimitReached)
            {
                CloseAfterTooManyFailures();
                return false;
            }
            else
            {
                // Only a plain "Not now" starts the quiet time that EnsureUnlockedForConnect
                // checks.
                _declinedAt = DateTime.UtcNow;
            }
            // Reports the vault's real state, not the dialog's result.
            return vault.IsUnlocked;
        }
        // No vault and creation not offered: fail without any dialog.
        if (!offerCreate)
        {
            return false;
        }

        var newPassword = Dialogs.PromptNewPassword(
            "Create password vault",
            "Choose a master password. It encrypts every saved password and key, and is never stored. If you forget it, saved secrets can't be recovered.",
            "Create",
            PasswordPolicy.Evaluate,
            cancel: "Not now");
        // Null means the user cancelled the new-password dialog.
        if (newPassword is null)
        {
            return false;
        }
        // Exceptions from Create propagate. AfterUnlock isn't run, so a new vault gets no key
        // adoption and no short-password reminder.
        vault.Create(newPassword);
        Log.Info("Vault created.");
        return true;
    }

    /// <summary>
    /// Things to settle once right after the vault opens: copy over any connection
    /// keys, warn if this vault is older than the newest one this PC has seen, and
    /// remind about a short master password.
    /// </summary>
    private static void AfterUnlock(bool shortPassword)
    {
        // Runs before the rollback check, so keys are adopted even when the warning follows.
        SshKeysUi.AdoptConnectionKeys();

        if (AppServices.Vault.RollbackDetected)
        {
            Log.Warn("Vault is older than the newest one this PC has seen.");

            // Deferred: this runs inside the unlock dialog's OK handler, so a message
            // right here would open over a dialog that hasn't closed yet.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                Dialogs.Message("Older copy of the vault",
                    "This vault is older than the last one this PC saw: the file may have been replaced by an older copy, so recent changes could be missing. If you didn't restore a backup yourself, check your saved passwords.\n\n" +
                    "This is only noticed on this PC; it can't stop someone from swapping the file.")));
        }

        // Nag about a master password shorter than 12 characters, unless "Later"
        // snoozed the reminder.
        var reminderSnoozedTill = AppServices.Settings.Current.VaultUpgradeReminderSnoozedUntil;
        // A snooze that is null or already past lets the reminder show. Snoozed until the 1st, an
        // unlock on the 2nd nags.
        if (shortPassword && (reminderSnoozedTill is null || reminderSnoozedTill.Value < DateTime.UtcNow))
        {
            var app = System.Windows.Application.Current;
            // Without a WPF application there's nowhere to show the reminder, so it's skipped.
            if (app is null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                var choice = Dialogs.Choose(
                    "Choose a longer master password",
                    $"Your master password is shorter than {PasswordPolicy.MinLength} characters. A longer one makes the vault much harder to break into if someone gets a copy of the file.",
                    "Change now", "Later", "Close");
                // Indexes follow the button order: 0 "Change now", 1 "Later".
                if (choice == 0)
                {
                    ChangeMasterPassword();
                }
                else if (choice == 1)
                {
                    // Snooze for 30 days.
                    AppServices.Settings.Update(s => s.VaultUpgradeReminderSnoozedUntil = DateTime.UtcNow + ReminderSnooze);
                }
                // Any other choice means "Close": no snooze.
            }));
        }
    }

    /// <summary>
    /// Stores a secret under <paramref name="id"/>, unlocking first (and offering to
    /// create a vault) when needed. Returns false when the vault can't be unlocked.
    /// </summary>
    public static bool TrySave(Guid id, string secret)
    {
        // Saving offers to create a vault, unlike connecting.
        if (!EnsureUnlocked(offerCreate: true))
        {
            return false;
        }

        try
        {
            AppServices.Vault.Save(id, secret);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not save a password to the vault.", ex);
            Dialogs.Message("Could not save password", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Saves the whole encrypted vault to a chosen file, worth doing before changing
    /// the master password or wiping the PC.
    ///
    /// The file is encrypted with the master password that was current at the time,
    /// which the message after saving points out.
    /// </summary>
    public static void BackupVault()
    {
        var vault = AppServices.Vault;
        if (!vault.Exists)
        {
            Dialogs.Message(
                "Back up vault",
                "There's no password vault yet, so there's nothing to back up.");
            return;
        }

        // The test hook replaces the blocking save dialog.
        var path = PickFileForTest is { } pick
            ? pick("backup")
            : AskBackupPath();
        if (path is null)
        {
            return;
        }

        try
        {
            vault.Backup(path);
            // The size is read back from the written file.
            Log.Info($"Vault backed up to {Path.GetFileName(path)} ({new FileInfo(path).Length} bytes).");

            Dialogs.Message(
                "Vault backed up",
                $"The vault was saved to {path}.\n\n" +
                "The backup is encrypted with your current master password: to restore " +
                "it you need that password, even if you change it later. Keep the file " +
                "somewhere safe, away from this PC.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Error("Vault backup failed.", ex);
            Dialogs.Message("Couldn't back up the vault", ex.Message);
        }
    }

    /// <summary>
    /// Puts a previously saved vault back: replaces this PC's password vault with an
    /// encrypted backup and makes it the open one.
    ///
    /// Choose the file, confirm, then enter the master password that was in use when
    /// the backup was made. A wrong password is asked about again rather than
    /// treated as cancelling.
    /// </summary>
    public static void RestoreVault()
    {
        var path = PickFileForTest is { } pick
            ? pick("restore")
            : AskRestorePath();
        if (path is null)
        {
            return;
        }

        // Checked before the confirmation, so nobody confirms a file that can't be restored.
        if (!EncryptedVault.IsBackupFile(path))
        {
            Dialogs.Message(
                "Not a vault backup",
                "That file isn't a RubyRemote vault backup (.rrvault), or it was made by a newer version.");
            return;
        }

        var vault = AppServices.Vault;
        // With no vault on this PC there's nothing to replace, so it goes straight to the
        // password.
        if (vault.Exists && !Dialogs.Confirm(
                "Restore vault?",
                "The password vault on this PC will be replaced by the backup: saved passwords, " +
                "SSH keys and shared logins become those in the backup. Your current vault is " +
                "kept next to it as a copy (vault.before-restore-…), so nothing is lost.\n\n" +
                "You'll be asked for the backup's master password first; nothing changes if it's wrong.",
                "Continue", "Cancel"))
        {
            return;
        }

        string? kept = null;
        var restored = false;
        // The dialog's result is ignored; only the restored flag below decides what follows.
        Dialogs.PromptPassword(
            "Backup's master password",
            $"Enter the master password that was in use when {Path.GetFileName(path)} was made.",
            "Master password",
            "Restore",
            password =>
            {
                // Kept is the path of the copy of the previous vault. Null means none was
                // reported.
                var result = vault.Restore(path, password, out kept);
                restored = result == VaultRestoreResult.Restored;
                // A wrong password keeps the dialog open for another try, like
                // unlocking does; any other result closes it.
                return result != VaultRestoreResult.WrongPassword;
            },
            () => "That's not the backup's master password.",
            cancel: "Cancel");

        // Covers cancelling and every result other than Restored; both return without a message.
        if (!restored)
        {
            return;
        }

        Log.Info($"Vault restored from {Path.GetFileName(path)}{(kept is null ? "" : $"; previous vault kept as {Path.GetFileName(kept)}")}.");
        // The restored vault carries its own connection keys.
        SshKeysUi.AdoptConnectionKeys();
        Dialogs.Message(
            "Vault restored",
            "The vault was restored and is unlocked. From now on it opens with the backup's master password." +
            (kept is null ? string.Empty : $"\n\nYour previous vault was kept as:\n{kept}"));
    }

    private static string? AskBackupPath()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Back up vault",
            FileName = $"RubyRemote vault {DateTime.Now:yyyy-MM-dd}.rrvault",
            Filter = "RubyRemote vault backup (*.rrvault)|*.rrvault",
            DefaultExt = ".rrvault",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns bool?, and only true counts as a choice.
        return dialog.ShowDialog(Dialogs.Owner) == true ? dialog.FileName : null;
    }

    private static string? AskRestorePath()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restore vault",
            Filter = "RubyRemote vault backup (*.rrvault)|*.rrvault|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        return dialog.ShowDialog(Dialogs.Owner) == true ? dialog.FileName : null;
    }

    /// <summary>Asks for a new master password (with confirmation) and re-encrypts the vault.</summary>
    public static void ChangeMasterPassword()
    {
        // With no vault, this first creates one, then asks for another new password straight away.
        if (!EnsureUnlocked(offerCreate: true))
        {
            return;
        }

        var password = Dialogs.PromptNewPassword(
            "Change master password",
            "Enter a new master password. Everything in the vault is encrypted again with it.",
            "Change",
            PasswordPolicy.Evaluate,
            cancel: "Cancel");
        if (password is not null)
        {
            // Failures here aren't caught and propagate to the caller.
            AppServices.Vault.ChangeMasterPassword(password);
            Log.Info("Master password changed.");
        }
    }
}
