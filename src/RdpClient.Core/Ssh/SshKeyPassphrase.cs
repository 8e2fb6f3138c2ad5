using RdpClient.Core.Security;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Passphrase rules for key files. Unlike the master password nothing is refused: a weak
/// passphrase still beats none, so the meter only labels it.
/// </summary>
public static class SshKeyPassphrase
{
    /// <summary>The master password's score, labelled "weak" (0-1), "normal" (2) or "strong" (3-4).</summary>
    public static PasswordStrength Strength(string passphrase)
    {
        int score = PasswordPolicy.Evaluate(passphrase).Score;
        return new PasswordStrength(score, score <= 1 ? "weak" : score == 2 ? "normal" : "strong", null);
    }

    /// <summary>Two empty boxes mean no passphrase, which the user confirms first.</summary>
    public static PassphraseDecision Decide(string first, string second) =>
        first != second ? PassphraseDecision.Mismatch
        : first.Length == 0 ? PassphraseDecision.ConfirmNone
        : PassphraseDecision.Use;
}
