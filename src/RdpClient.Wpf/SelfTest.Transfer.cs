using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using RdpClient.Core.Models;
using RdpClient.Core.Security;
using RdpClient.Core.Settings;
using RdpClient.Core.Ssh;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;
using RdpClient.Wpf.ViewModels;
using RdpClient.Wpf.Views;

namespace RdpClient.Wpf;

internal sealed partial class SelfTest
{
    /// <summary>
    /// Imports a .rubyremote file through the same importer the app uses, shows the import window
    /// and captures it, in both themes — it changes the live theme while it runs.
    /// </summary>
    private async Task TestTransfer()
    {
        var folder = Path.Combine(_outDir, "transfer");
        Directory.CreateDirectory(folder);

        // A throwaway source: a folder with two connections, one of which needs a key the target
        // might not have.
        var source = new ConnectionStore(Path.Combine(folder, "source.json"));
        source.Load();
        // Items is copied first because Remove changes the collection being walked; source.json
        // can still hold entries from an earlier run.
        foreach (var existing in source.Items.ToList())
        {
            source.Remove(existing.Id);
        }
        // The parent folder has to exist before Contoso is added under it, and the FolderExists
        // guards cover a folder left over from an earlier run.
        if (!source.FolderExists("Customers")) { source.AddFolder("", "Customers"); }
        if (!source.FolderExists("Customers/Contoso")) { source.AddFolder("Customers", "Contoso"); }

        var web = new ConnectionEntry { Name = "Contoso web", Host = "192.0.2.20", Group = "Customers/Contoso", Username = "admin", RedirectDrives = true };
        var shell = new ConnectionEntry { Name = "Contoso shell", Host = "192.0.2.21", Group = "Customers/Contoso", Protocol = ConnectionProtocol.Ssh, Username = "ops", UsePrivateKey = true, TerminalFontSize = 15 };
        source.Upsert(web);
        source.Upsert(shell);

        var file = Path.Combine(folder, "export.rubyremote");
        ConnectionExport.FromFolder(source, "", appVersion: "selftest").Save(file);
        var text = File.ReadAllText(file);
        // Any "password" text fails this check, field names included. "BEGIN" catches key text in
        // a PEM-style block.
        Check(
            "export file has no secrets (no password, key or vault fields)",
            !text.Contains("password", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("BEGIN", StringComparison.Ordinal)
            && !text.Contains("usePrivateKey", StringComparison.OrdinalIgnoreCase));

        // An emptied target, so both connections are new.
        var target = new ConnectionStore(Path.Combine(folder, "target.json"));
        target.Load();
        foreach (var existing in target.Items.ToList())
        {
            target.Remove(existing.Id);
        }

        var loaded = ConnectionExport.Load(file);
        var imported = target.Import(loaded, "");
        // Only the SSH shell entry sets UsePrivateKey, so exactly one connection needs a key.
        // Matching groups means the folder tree was recreated in the target.
        Check(
            $"import adds the connections and folders ({imported.Added} added, {imported.KeysNeeded} need a key)",
            imported.Added == 2 && imported.KeysNeeded == 1 && target.Groups().SequenceEqual(source.Groups(), StringComparer.OrdinalIgnoreCase));
        // Ids survive the import, so the source entries' Ids find the copies.
        Check(
            "imported options kept, key flag cleared",
            target.Find(web.Id)?.RedirectDrives == true && target.Find(shell.Id) is { UsePrivateKey: false, TerminalFontSize: 15 });

        var repeat = target.Import(ConnectionExport.Load(file), "");
        // A second import of the same file must add nothing, so the count stays at two.
        Check("importing again skips the duplicates", repeat.Skipped == 2 && target.Items.Count == 2);
        Check("summary mentions passwords", ConnectionTransferUi.Summary(imported).Contains("Passwords aren't in export files"));

        // One connection the app's store already holds, to show the Replace choice enabled and counted.
        var storedCopy = web.Clone();
        storedCopy.Group = "";
        AppServices.Connections.Upsert(storedCopy);

        // Each theme applied for real, with a settle before the import dialog opens and another
        // before it's captured.
        foreach (var theme in new[] { ThemePreference.Dark, ThemePreference.Light })
        {
            UseTheme(theme);
            await Task.Delay(1200);
            var preview = ConnectionTransferUi.CreateImportDialog(loaded, "export.rubyremote", "");
            preview.Window.Topmost = true;
            preview.Window.Show();
            await Task.Delay(600);
            // The dialog's content doesn't depend on the theme, so it's checked once.
            if (theme == ThemePreference.Light)
            {
                Check($"preview finds the existing connection ({preview.DuplicatesText.Text})",
                    preview.Replace.IsEnabled && preview.DuplicatesText.Text.StartsWith("1 connection"));
            }
            Capture(preview.Window, $"import-preview-{theme}.png".ToLowerInvariant());
            preview.Window.Close();
        }

        AppServices.Connections.Remove(storedCopy.Id); // back to the store the run had
    }
}
