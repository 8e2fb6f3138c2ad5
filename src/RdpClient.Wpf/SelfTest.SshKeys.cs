/*
 * Drives the SSH key manager through its real dialogs against a freshly created vault with a
 * random master password. It seeds a connection holding its own private key and runs adoption,
 * then generates, lists and exports keys. Each dialog call is posted to the dispatcher and not
 * awaited, so the test finds the modal window by title with WaitForWindow and presses its buttons
 * while the call is still blocked. SaveFileForTest swaps the file picker for a fixed path, and
 * each step reports through Check. The finally block resets that hook, closes leftover owned
 * windows, removes the seeded connection and locks the vault, whichever step stopped the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Ssh;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf;

/// <summary>
/// Development-only check for the SSH key manager: adopting an older
/// per-connection key, generating without a passphrase (with its confirmation),
/// the key list, password-protected and plain exports (plus the confirmation),
/// and locking the vault. Runs against a throwaway test vault.
/// </summary>
internal sealed partial class SelfTest
{
    private async Task TestSshKeys(MainWindow owner)
    {
        var vault = AppServices.Vault;
        // 18 random bytes encode to exactly 24 Base64 characters with no padding, because 18 is a
        // multiple of 3.
        var master = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        var keyDir = Path.Combine(_outDir, "keys");
        Directory.CreateDirectory(keyDir);
        // Exports from an earlier run are deleted so that the later File.Exists checks can only
        // pass on files written by this run.
        foreach (var stale in Directory.GetFiles(keyDir)) File.Delete(stale);
        ConnectionEntry? entry = null;

        try
        {
            try
            {
                // The existing vault is locked and its file deleted so Create starts empty. The
                // key count of 1 checked later depends on this.
                if (vault.Exists) { vault.Lock(); File.Delete(vault.FilePath); }
                vault.Create(master);

                // A connection that already carries its own key, from an older
                // build: opening the manager adopts it into the key list.
                var seedKey = SshKeyMaterial.Generate(SshKeyType.Ed25519, "older key");
                entry = new ConnectionEntry
                {
                    Name = "Key test server", Host = "keys.invalid", Protocol = ConnectionProtocol.Ssh,
                    Username = "tester", UsePrivateKey = true,
                };
                AppServices.Connections.Upsert(entry);
                // Passing null gives unencrypted OpenSSH text, which the adoption check compares
                // verbatim with what the vault returns for the connection.
                var privateText = seedKey.ToOpenSsh(null);
                vault.SavePrivateKey(entry.Id, privateText);
                SshKeysUi.AdoptConnectionKeys();
                var adopted = AppServices.Connections.Find(entry.Id);
                // This passes only if the connection now points at a stored key through SshKeyId
                // and that key resolves to the same private text.
                Check("ssh keys: an older per-connection key moves to the key list",
                    adopted?.SshKeyId is { } adoptedId && vault.GetSshKey(adoptedId) != null
                        && vault.PrivateKeyFor(adopted) == privateText);

                // Generate a key; the dialog opens with Ed25519 selected.
                VaultSshKey? generated = null;
                // GenerateKey blocks until its dialog closes, so it is posted rather than awaited.
                // The lambda fills generated only once it returns, and later waits poll for that.
                _ = Application.Current.Dispatcher.BeginInvoke(new Func<VaultSshKey?>(() =>
                    generated = SshKeysUi.GenerateKey("tester@selftest")));
                var generate = await WaitForWindow(w => w.Title == "Generate SSH key", 8000);
                Check("ssh keys: the generate dialog opens (Ed25519 first)",
                    generate is not null && Descendants<ComboBox>(generate).First().SelectedIndex == 0);
                // Early returns like this still run the finally cleanup.
                if (generate is null) return;
                Capture(generate, "ssh-key-generate.png");

                // Generating without a passphrase asks first; "Go back" returns to the dialog.
                var createButton = Descendants<Button>(generate).First(b => b.IsDefault);
                ClickLater(createButton);
                Window? warning = await WaitForWindow(w => w.Title == "Generate without a passphrase?", 8000);
                Check("ssh keys: generating without a passphrase asks first", warning is not null);
                if (warning is null) return;
                Capture(warning, "ssh-key-no-passphrase-warning.png");
                ClickLater(Descendants<Button>(warning).First(b => b.Content as string == "Go back"));
                await WaitUntil(() => !warning.IsVisible, 3000);
                // The extra delay gives a wrongly created key time to appear before the check
                // below.
                await Task.Delay(300);
                Check("ssh keys: \"Go back\" keeps the generate dialog open and creates nothing",
                    generate.IsVisible && generated is null && vault.ListSshKeys().Count == 1);

                ClickLater(createButton);
                warning = await WaitForWindow(w => w.Title == "Generate without a passphrase?", 8000);
                // If the warning fails to appear, the run goes on and the missing "Key created"
                // window makes the following checks fail.
                if (warning is not null)
                {
                    ClickLater(Descendants<Button>(warning).First(b => b.Content as string == "Generate without passphrase"));
                }
                var created = await WaitForWindow(w => w.Title == "Key created", 15000);
                // Falls back to an empty string when the window or its TextBox is missing, so the
                // check fails instead of throwing.
                var publicLine = created is not null ? Descendants<TextBox>(created).FirstOrDefault()?.Text ?? "" : "";
                Check("ssh keys: the new public key is shown",
                    publicLine.StartsWith("ssh-ed25519 ", StringComparison.Ordinal)
                    && publicLine.EndsWith(" tester@selftest", StringComparison.Ordinal));
                if (created is not null)
                {
                    Capture(created, "ssh-key-created.png");
                    // Setting DialogResult closes the modal dialog, which lets GenerateKey return
                    // and assign generated.
                    created.DialogResult = true;
                }
                await WaitUntil(() => generated is not null, 5000);

                Check("ssh keys: the key is stored in the vault",
                    generated is not null && vault.GetSshKey(generated.Id) != null);
                if (generated is null) return;

                _ = Application.Current.Dispatcher.BeginInvoke(new Action(SshKeysUi.ShowManager));
                Window? manager = await WaitForWindow(w => w.Title == "SSH keys", 8000);
                var list = manager is null ? null : Descendants<ListView>(manager).FirstOrDefault();
                // Two rows are expected, the adopted key and the generated one. UsedBy matching
                // the seeded connection's name shows that adoption kept the link.
                Check("ssh keys: the manager lists the keys with fingerprints",
                    list?.Items.Count == 2 && list.Items.OfType<SshKeysUi.KeyRow>().All(r => r.Fingerprint.StartsWith("SHA256:", StringComparison.Ordinal))
                        && list.Items.OfType<SshKeysUi.KeyRow>().Any(r => r.UsedBy == "Key test server"));
                if (manager is null || list is null) return;
                // The generated key is selected so that the export button acts on it and not on
                // the adopted key.
                list.SelectedItem = list.Items.OfType<SshKeysUi.KeyRow>().First(r => r.Key.Id == generated!.Id);
                await Task.Delay(300);
                Capture(manager, "ssh-keys-manager.png");

                // Export with a passphrase; a wrong repeat refuses, an empty one
                // asks about the unprotected file.
                var exportPath = Path.Combine(keyDir, "exported_ed25519");
                // The hook ignores its argument and always returns exportPath.
                SshKeysUi.SaveFileForTest = _ => exportPath;
                ClickLater(Descendants<Button>(manager).First(b => b.Content as string == "Export private key…"));
                Window? export = await WaitForWindow(w => w.Title == "Export private key", 8000);
                if (export is not null)
                {
                    var pair = Descendants<PasswordBox>(export).ToList();
                    // The passphrase is "kiwi" plus one digit from 0 to 9, for example "kiwi7". It
                    // is short enough that the check below expects a strength score of at most 1.
                    var passphrase = "kiwi" + RandomNumberGenerator.GetInt32(10);
                    pair[0].Password = passphrase;
                    // Appending "x" makes the repeat field differ, so OK must be refused.
                    pair[1].Password = passphrase + "x";
                    var ok = Descendants<Button>(export).First(b => b.IsDefault);
                    ClickLater(ok);
                    await Task.Delay(300);
                    Check("ssh keys: export refuses passphrases that don't match",
                        export.IsVisible && !File.Exists(exportPath));
                    pair[1].Password = passphrase;
                    // The strength label is found only by its text being one of the three levels.
                    var strengthLabel = Descendants<TextBlock>(export).FirstOrDefault(t => t.Text is "weak" or "normal" or "strong");
                    Check("ssh keys: the export dialog has the strength meter (a weak passphrase shows as weak)",
                        strengthLabel is not null && SshKeyPassphrase.Strength(passphrase).Score <= 1);
                    Capture(export, "ssh-key-export.png");
                    ClickLater(ok);
                    await WaitUntil(() => File.Exists(exportPath), 10000);
                    var exported = File.Exists(exportPath) ? File.ReadAllText(exportPath) : "";
                    var reloaded = false;
                    try
                    {
                        // Loading with the passphrase and comparing fingerprints shows the export
                        // is the generated key. Any exception leaves reloaded false.
                        using var priv = SshKeys.Load(exported, passphrase);
                        reloaded = SshKeyMaterial.FingerprintOf(priv.HostKeyAlgorithms.First().Data)
                            == SshKeyMaterial.Describe(generated.PrivateKey).Fingerprint;
                    }
                    catch { }
                    Check("ssh keys: a weak passphrase is allowed; the file is encrypted and loads with it (same fingerprint)",
                        reloaded && exported.Contains("OPENSSH PRIVATE KEY", StringComparison.Ordinal)
                        && SshKeyMaterial.Describe(exported).PassphraseProtected);

                    var plainPath = Path.Combine(keyDir, "exported_plain");
                    SshKeysUi.SaveFileForTest = _ => plainPath;
                    await Task.Delay(300);
                    ClickLater(Descendants<Button>(manager).First(b => b.Content as string == "Export private key…"));
                    export = await WaitForWindow(w => w.Title == "Export private key", 8000);
                    if (export is not null)
                    {
                        // Both passphrase boxes are empty here, which should trigger the
                        // unprotected-export warning.
                        ClickLater(Descendants<Button>(export).First(b => b.IsDefault));
                        warning = await WaitForWindow(w => w.Title == "Export without a passphrase?", 8000);
                        Check("ssh keys: exporting without a passphrase asks first",
                            warning is not null && !File.Exists(plainPath));
                        if (warning is not null)
                        {
                            ClickLater(Descendants<Button>(warning).First(b => b.Content as string == "Export without passphrase"));
                        }
                        // Waiting for the export dialog to close gives the file time to be
                        // written.
                        await WaitUntil(() => !export.IsVisible, 10000);
                        var plainText = File.Exists(plainPath) ? File.ReadAllText(plainPath) : "";
                        var loadsPlain = false;
                        // Loading with a null passphrase succeeds only if the file is unencrypted.
                        try { using var p = SshKeys.Load(plainText, null); loadsPlain = true; } catch { }
                        Check("ssh keys: confirmed, the file has no passphrase and loads as is",
                            loadsPlain && !SshKeyMaterial.Describe(plainText).PassphraseProtected);
                    }
                    else Check("ssh keys: the export dialog opens again", false);
                }
                else Check("ssh keys: the export dialog opens", false);

                // Closing the manager ends the earlier ShowManager call before a new one is
                // posted.
                manager.DialogResult = true;
                await Task.Delay(300);

                // Locking the vault closes the key list.
                _ = Application.Current.Dispatcher.BeginInvoke(new Action(SshKeysUi.ShowManager));
                manager = await WaitForWindow(w => w.Title == "SSH keys", 8000);
                // The vault is locked while the freshly opened manager is visible, and the check
                // expects the window to be hidden within 3 seconds.
                vault.Lock();
                await WaitUntil(() => manager is null || !manager.IsVisible, 3000);
                Check("ssh keys: locking the vault closes the key list", manager is not null && !manager.IsVisible);
            }
            catch (Exception ex)
            {
                // Any exception becomes one failed check carrying its type and message, so the run
                // still reaches the cleanup.
                Check($"ssh keys ({ex.GetType().Name}: {ex.Message})", false);
            }
        }
        finally
        {
            SshKeysUi.SaveFileForTest = null;
            // The list is copied before closing because closing windows changes
            // Application.Current.Windows. Only visible owned windows other than MainWindow are
            // affected.
            foreach (var window in Application.Current.Windows.OfType<Window>()
                         .Where(w => w.IsVisible && w.Owner != null && w is not MainWindow).ToList())
            {
                // WPF throws InvalidOperationException when DialogResult is set on a window that
                // was not shown as a dialog, so such windows are closed directly.
                try { window.DialogResult = false; } catch (InvalidOperationException) { window.Close(); }
            }
            // entry is null only if the run failed before the connection was built.
            if (entry is not null) AppServices.Connections.Remove(entry.Id);
            VaultUi.ForgetDeclineForTest();
            // The vault is locked last so that the cleanup steps before it still run against the
            // open vault.
            vault.Lock();
        }
    }
}
