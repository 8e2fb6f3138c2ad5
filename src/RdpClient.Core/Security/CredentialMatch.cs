using System;
using System.Collections.Generic;
using System.Linq;

namespace RdpClient.Core.Security;

/// <summary>Selects an unambiguous vault credential from an editable string.</summary>
public static class CredentialMatch
{
    /// <summary>
    /// Matches are case-insensitive under the current culture. Ambiguous names
    /// return <c>null</c>; callers keep the original string instead of guessing
    /// which secret the user meant.
    /// </summary>
    public static Guid? ByName(
        IEnumerable<VaultCredential> credentials,
        string? name)
    {
        // Blank or whitespace-only names never match.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Two results are enough to tell a unique match from an ambiguous one, so duplicate names
        // yield null.
        var matches = credentials
            .Where(c => string.Equals(
                c.Name,
                name.Trim(),
                StringComparison.CurrentCultureIgnoreCase))
            .Take(2)
            .ToList();

        return matches.Count == 1
            ? matches[0].Id
            : null;
    }
}
