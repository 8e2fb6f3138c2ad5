namespace RdpClient.Core.Security;

/// <summary>
/// Failed master password attempts, tracked by the running app.
///
/// The vault is decrypted wholly in memory, so once it is unlocked nothing on
/// disk can be retried or weakened. That makes a per-app limit the effective
/// defence against someone walking up to an open RubyRemote and guessing: five
/// tries is not enough to find a twelve-character password, but it stops being
/// an endless, comfortable game.
///
/// In-memory only on purpose. Persisting a counter would either be reset by
/// deleting a file, or hand an attacker a way to lock the real owner out of
/// their own vault.
/// </summary>
public sealed class UnlockAttempts
{
    /// <summary>
    /// Reached on the fifth failure, so Remaining is 0 right after it.
    /// </summary>
    public const int MaxFailures = 5;

    public int Failures { get; private set; }

    /// <summary>
    /// Clamped so it never goes negative.
    /// </summary>
    public int Remaining => Math.Max(0, MaxFailures - Failures);

    public bool LimitReached => Failures >= MaxFailures;

    /// <summary>True when this failure reached the limit and the app should give up.</summary>
    public bool RecordFailure()
    {
        // Failures stops at MaxFailures; further calls leave it there and keep returning true.
        if (!LimitReached)
        {
            Failures++;
        }

        return LimitReached;
    }

    public void RecordSuccess()
    {
        // Only a success resets the count; nothing else lowers it.
        Failures = 0;
    }

    public string FailureMessage()
    {
        // Uses the count after the failure was recorded, so call this after RecordFailure.
        return Remaining switch
        {
            0 => "Wrong master password. Too many failed attempts.",
            1 => "Wrong master password. 1 attempt left before RubyRemote closes.",
            _ => $"Wrong master password. {Remaining} attempts left before RubyRemote closes."
        };
    }
}
