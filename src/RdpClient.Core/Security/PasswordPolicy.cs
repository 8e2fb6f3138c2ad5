namespace RdpClient.Core.Security;

/// <summary>How strong a password is, shown next to the master password field.</summary>
public sealed record PasswordStrength(int Score, string Label, string? Problem)
{
    /// <summary>Meets the rule RubyRemote enforces when creating a vault.</summary>
    public bool IsAcceptable => Problem is null;
}

/// <summary>
/// The rules a master password has to meet.
///
/// This is about usability as much as security: the password cannot be
/// recovered, but a short or guessable one would still take a fast GPU minutes
/// to crack, because the Argon2id cost is per-guess. So RubyRemote refuses the
/// obvious ones and says clearly why.
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;

    /// <summary>Well-known passwords an attacker tries first.</summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passw0rd", "wachtwoord", "welcome", "welkom", "letmein", "qwerty",
        "qwertyuiop", "azerty", "abc", "abcdef", "iloveyou", "admin", "administrator", "root",
        "changeme", "default", "secret", "master", "monkey", "dragon", "football", "baseball",
        "sunshine", "princess", "trustno", "starwars", "whatever", "summer", "winter", "spring",
        "autumn", "zomer", "login", "test", "guest", "user", "rubyremote", "rdpclient",
        "masterpassword", "mypassword", "p@ssword", "p@ssw0rd"
    };

    public static PasswordStrength Evaluate(string? password)
    {
        string value = password ?? "";

        if (value.Length == 0)
        {
            return new PasswordStrength(0, "", $"Use at least {MinLength} characters.");
        }

        // Counts lower, upper, digit and other characters present, giving 0 to 4.
        int classes = (value.Any(char.IsLower) ? 1 : 0)
            + (value.Any(char.IsUpper) ? 1 : 0)
            + (value.Any(char.IsDigit) ? 1 : 0)
            + (value.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);

        // Length is what drives strength; character variety only earns or
        // costs a single point.
        int score = value.Length switch
        {
            >= 20 => 4,
            >= 16 => 3,
            >= MinLength => 2,
            >= 8 => 1,
            _ => 0
        };

        // Variety adjusts the length score by one point at most, e.g. 14 characters score 2, then
        // 3 with three classes or 1 with a single class.
        if (classes >= 3 && score < 4)
        {
            score++;
        }

        // A single class is lowered only above 1, so an 8 to 11 character password keeps 1.
        if (classes == 1 && score > 1)
        {
            score--;
        }

        string? problem = null;

        // Checked in this order, so a short password reports only its length even when also
        // common, and keeps its length score.
        if (value.Length < MinLength)
        {
            problem = $"Use at least {MinLength} characters.";
        }
        else if (IsCommon(value))
        {
            problem = "That's a well-known password. Choose something less predictable, such as a few random words.";
            // Common and near-uniform passwords score 0 regardless of length, so the label never
            // looks better than the refusal.
            score = 0;
        }
        else if (value.Distinct().Count() <= 2)
        {
            problem = "Use more than one or two different characters.";
            score = 0;
        }

        return new PasswordStrength(score, score switch
        {
            0 => "Very weak",
            1 => "Weak",
            2 => "Fair",
            3 => "Good",
            _ => "Strong"
        }, problem);
    }

    /// <summary>
    /// Checks the password, the same without trailing digit and symbol
    /// decorations ("Password123!" must not pass), and simple sequences.
    /// </summary>
    private static bool IsCommon(string password)
    {
        // Strips trailing digits, symbols and spaces, so "Password123!" becomes "password" in
        // Common. A password made only of those characters strips to empty and is treated as
        // common below.
        string stripped = password.Trim().TrimEnd([.. "0123456789!@#$%^&*?.-_ "]);

        return stripped.Length == 0
            || Common.Contains(stripped)
            || Common.Contains(password.Trim())
            || IsSequence(password.Trim());
    }

    private static bool IsSequence(string p)
    {
        // Fewer than four characters are never a sequence.
        if (p.Length < 4)
        {
            return false;
        }

        // Character code difference, so only steps of +1 or -1 count, like "abcdef" or "987654";
        // the same step must hold for the whole string.
        int step = p[1] - p[0];

        if (Math.Abs(step) != 1)
        {
            return false;
        }

        for (int i = 2; i < p.Length; i++)
        {
            if (p[i] - p[i - 1] != step)
            {
                return false;
            }
        }

        return true;
    }
}
