using System.Diagnostics;
using RdpClient.Core.Ssh;

namespace RdpClient.Core.Tests;

/// <summary>One generated key per type, shared (RSA 4096 is slow to make), and a temp folder; installs ssh-keygen and puttygen when missing.</summary>
public sealed class SshKeyFixture : IDisposable
{
    public Dictionary<SshKeyType, SshKeyMaterial> Keys { get; } =
        Enum.GetValues<SshKeyType>().AsParallel().ToDictionary(t => t, t => SshKeyMaterial.Generate(t, " tester@test "));

    public string Dir { get; } = Directory.CreateTempSubdirectory("rr-sshkeys-").FullName;

    public SshKeyFixture()
    {
        if (!File.Exists("/usr/bin/ssh-keygen") || !File.Exists("/usr/bin/puttygen"))
        {
            Run("apt-get", "update");
            Run("apt-get", "install -y openssh-client putty-tools");
        }
    }

    /// <summary>Writes a file as a private key must be (ssh-keygen refuses others) and returns its path.</summary>
    public string Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, text);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return path;
    }

    public static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} {arguments}: {output}");
        return output;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

public class SshKeyTests(SshKeyFixture fx) : IClassFixture<SshKeyFixture>
{
    // "type base64" of a public line, without its comment.
    private static string Blob(string line) => string.Join(' ', line.Split(' ')[..2]);

    [Theory]
    [InlineData(SshKeyType.Ed25519, SshKeyExportFormat.OpenSsh, null)]
    [InlineData(SshKeyType.Ed25519, SshKeyExportFormat.OpenSsh, "kiwi7")]
    [InlineData(SshKeyType.Ed25519, SshKeyExportFormat.PuttyV3, null)]
    [InlineData(SshKeyType.Ed25519, SshKeyExportFormat.PuttyV3, "kiwi7")]
    [InlineData(SshKeyType.Rsa3072, SshKeyExportFormat.OpenSsh, "kiwi7")]
    [InlineData(SshKeyType.Rsa3072, SshKeyExportFormat.PuttyV3, null)]
    [InlineData(SshKeyType.Rsa4096, SshKeyExportFormat.OpenSsh, null)]
    [InlineData(SshKeyType.Rsa4096, SshKeyExportFormat.PuttyV3, "kiwi7")]
    public void Export_reloads_with_the_same_key_in_SshNet_and_in_the_format_s_own_tool(SshKeyType type, SshKeyExportFormat format, string? passphrase)
    {
        var key = fx.Keys[type];
        Assert.Equal(type switch { SshKeyType.Ed25519 => "Ed25519", SshKeyType.Rsa3072 => "RSA 3072", _ => "RSA 4096" }, key.Description);
        var line = key.PublicKeyLine();
        Assert.EndsWith(" tester@test", line);
        var text = key.Export(format, passphrase);

        using (var file = SshKeys.Load(text, passphrase))
        {
            Assert.Equal(SshKeyMaterial.FingerprintOf(Convert.FromBase64String(line.Split(' ')[1])),
                SshKeyMaterial.FingerprintOf(file.HostKeyAlgorithms.First().Data));
            Assert.Equal("tester@test", file.Key.Comment);
            // Signing with the private half and verifying with the public one shows the private fields are right.
            byte[] data = [1, 2, 3];
            Assert.True(file.Key.VerifySignature(data, file.Key.Sign(data)));
        }
        Assert.Equal(line, SshKeyMaterial.Load(text, passphrase).PublicKeyLine());
        var details = SshKeyMaterial.Describe(text);
        Assert.Equal(passphrase != null, details.PassphraseProtected);
        if (passphrase == null) Assert.Equal((key.Description, line), (details.Description, details.PublicKeyLine));

        // ssh-keygen -y decrypts the file; puttygen only decrypts (and checks the MAC) when it
        // writes the private key, which it does as OpenSSH under the same passphrase.
        var path = fx.Write($"{type}-{format}-{passphrase}", text);
        if (format == SshKeyExportFormat.OpenSsh)
            Assert.Equal(Blob(line), Blob(SshKeyFixture.Run("ssh-keygen", $"-y -f {path} -P \"{passphrase}\"").Trim()));
        else
        {
            SshKeyFixture.Run("puttygen", $"{path} -O private-openssh-new -o {path}.out --old-passphrase {fx.Write(path + ".pass", passphrase ?? "")}");
            Assert.Equal(line, SshKeyMaterial.Load(File.ReadAllText(path + ".out"), passphrase).PublicKeyLine());
        }
    }

    [Fact]
    public void A_protected_key_without_or_with_a_wrong_passphrase_throws_SshNet_s_exceptions()
    {
        var text = fx.Keys[SshKeyType.Ed25519].ToOpenSsh("kiwi7");
        Assert.Throws<Renci.SshNet.Common.SshPassPhraseNullOrEmptyException>(() => SshKeyMaterial.Load(text));
        Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => SshKeyMaterial.Load(text, "kiwi8"));
    }

    [Theory]
    [InlineData("public", false, false, "That's the public key")]
    [InlineData("garbage", false, false, "That's not a private key")]
    [InlineData("protected", true, true, null)]
    [InlineData("ecdsa", true, false, null)]
    [InlineData("dsa", false, false, "This key can't be read: OpenSSH key type 'ssh-dss' is not supported")]
    public void Check_and_Describe_tell_usable_keys_from_others(string kind, bool valid, bool needsPassphrase, string? error)
    {
        var text = kind switch
        {
            "public" => fx.Keys[SshKeyType.Ed25519].PublicKeyLine() + "\n",
            "garbage" => "hello, world",
            "protected" => fx.Keys[SshKeyType.Rsa3072].Export(SshKeyExportFormat.PuttyV3, "kiwi7"),
            _ => KeygenKey(kind),
        };
        var check = SshKeys.Check(text);
        Assert.Equal((valid, needsPassphrase), (check.IsValid, check.NeedsPassphrase));
        if (error == null) Assert.Null(check.Error);
        else Assert.StartsWith(error, check.Error);

        var details = SshKeyMaterial.Describe(text);
        Assert.Equal(needsPassphrase, details.PassphraseProtected);
        Assert.Equal(valid && !needsPassphrase, details.Fingerprint?.StartsWith("SHA256:") == true);
        if (kind == "ecdsa")
        {
            Assert.Equal("ECDSA P-256", check.Description);
            // Logs in through SSH.NET, but the writers only know Ed25519 and RSA.
            Assert.Throws<NotSupportedException>(() => SshKeyMaterial.Load(text));
        }
        if (!valid) Assert.Equal("Unreadable key", details.Description);
    }

    private string KeygenKey(string type)
    {
        var path = Path.Combine(fx.Dir, type);
        if (!File.Exists(path)) SshKeyFixture.Run("ssh-keygen", $"-q -t {type} -N \"\" -f {path}");
        return File.ReadAllText(path);
    }

    [Theory]
    [InlineData("kiwi7", "weak")]
    [InlineData("kiwibanana12", "normal")]
    [InlineData("Kiwi-banana-2024", "strong")]
    [InlineData("password123!", "weak")]
    public void Strength_labels_the_passphrase_but_refuses_none(string passphrase, string label)
    {
        var strength = SshKeyPassphrase.Strength(passphrase);
        Assert.Equal(label, strength.Label);
        Assert.Null(strength.Problem);
    }

    [Theory]
    [InlineData("kiwi7", "kiwi7x", PassphraseDecision.Mismatch)]
    [InlineData("Kiwi7", "kiwi7", PassphraseDecision.Mismatch)]
    [InlineData("", "", PassphraseDecision.ConfirmNone)]
    [InlineData("kiwi7", "kiwi7", PassphraseDecision.Use)]
    public void Decide_needs_equal_boxes_and_confirms_an_empty_passphrase(string first, string second, PassphraseDecision expected)
        => Assert.Equal(expected, SshKeyPassphrase.Decide(first, second));
}
