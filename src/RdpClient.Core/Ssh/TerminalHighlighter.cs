using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RdpClient.Core.Settings;

namespace RdpClient.Core.Ssh;

/// <summary>
/// Colours status words, addresses and (for network devices) interfaces and link states in SSH
/// output before it reaches the terminal page.
///
/// <para><b>Whole lines.</b> A token split across two received chunks would be missed, so the
/// text after the last line break is held back until the next chunk completes it or the view's
/// flush timer calls <see cref="Flush"/> (a prompt never gets its line break).</para>
///
/// <para><b>Sequences pass through whole.</b> The <see cref="AnsiStripper"/> parser, kept across
/// chunks, tells text from escape sequences, so colour codes never land inside one. A line that
/// already carries SGR codes (<c>ls --color</c>, systemd) is left as the program drew it.</para>
///
/// <para><b>Basic palette.</b> Only 31/33/32/36/35, each token closed with <c>ESC[39m</c> (not a
/// full reset, which would drop bold or background), so the page maps them for dark and light
/// schemes.</para>
///
/// UI thread only, no locking.
/// </summary>
public sealed partial class TerminalHighlighter(TerminalHighlight preset)
{
    private readonly AnsiStripper _parser = new();
    private string _pending = "";

    /// <summary>Applies to text processed from now on; <see cref="TerminalHighlight.Off"/> passes text straight through.</summary>
    public TerminalHighlight Preset { get; set; } = preset;

    /// <summary>True while an unfinished line is held back for <see cref="Flush"/>.</summary>
    public bool HasPending => _pending.Length > 0;

    /// <summary>
    /// Returns the coloured complete lines of the held and the new text, holding back the part
    /// after the last line break (so a partial line alone returns ""). Off returns everything at
    /// once.
    /// </summary>
    public string Process(string text)
    {
        string all = _pending + text;
        Regex? rules = RulesFor(Preset);
        int cut = rules is null ? all.Length : all.LastIndexOf('\n') + 1;
        _pending = all[cut..];
        return Colour(all[..cut], rules);
    }

    /// <summary>Returns and clears the held text; a token cut at its end stays plain.</summary>
    public string Flush()
    {
        string rest = _pending;
        _pending = "";
        return Colour(rest, RulesFor(Preset));
    }

    private static Regex? RulesFor(TerminalHighlight preset) => preset switch
    {
        TerminalHighlight.Standard => StandardRules(),
        TerminalHighlight.NetworkDevices => NetworkRules(),
        _ => null,
    };

    private string Colour(string text, Regex? rules)
    {
        var sb = new StringBuilder(text.Length + 64);
        var isText = new bool[text.Length];
        int lineStart = 0;
        bool hasSgr = false;
        for (int i = 0; i < text.Length; i++)
        {
            isText[i] = _parser.Step(text[i]);
            hasSgr |= !isText[i] && text[i] == 'm' && _parser.InText; // ESC[...m ended here
            if ((isText[i] && text[i] == '\n') || i == text.Length - 1)
            {
                AppendLine(sb, text, isText, lineStart, i + 1, hasSgr ? null : rules);
                lineStart = i + 1;
                hasSgr = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>Appends text[start..end], colouring its text runs and copying sequences as they are.</summary>
    private static void AppendLine(StringBuilder sb, string text, bool[] isText, int start, int end, Regex? rules)
    {
        if (rules is null)
        {
            sb.Append(text, start, end - start);
            return;
        }
        for (int i = start, j; i < end; i = j)
        {
            for (j = i; j < end && isText[j] == isText[i]; j++) { }
            sb.Append(isText[i] ? rules.Replace(text[i..j], Paint) : text[i..j]);
        }
    }

    private static readonly string[] Codes = ["31", "33", "32", "36", "35"];

    private static string Paint(Match m)
    {
        // The IPv6 pattern is loose (it also takes clock times); only real addresses are coloured.
        if (m.Groups["v6"].Success && !(m.Groups["v6"].Length > 2 && IPAddress.TryParse(m.Groups["v6"].Value, out _)))
            return m.Value;
        foreach (string code in Codes)
        {
            if (m.Groups["c" + code].Success)
                return $"\e[{code}m{m.Value}\e[39m";
        }
        return m.Value;
    }

    // Earlier alternatives win at the same position: URLs before the words in their paths, MACs
    // before the IPv6 pattern that would swallow them.
    private const string Url = @"(?<c36>\bhttps?://[^\s""'<>]*[^\s""'<>.,;:!?)\]])";
    private const string Mac = @"(?<c36>(?<![\w:.-])(?:(?:[0-9a-f]{2}:){5}[0-9a-f]{2}|(?:[0-9a-f]{2}-){5}[0-9a-f]{2}|(?:[0-9a-f]{4}\.){2}[0-9a-f]{4})(?![\w:-]))";
    private const string Red = @"errors?|failed|refused|unreachable|timed out|denied";
    private const string Yellow = @"(?<c33>(?<!\w)(?:warnings?|deprecated)(?!\w))";
    private const string Green = @"(?-i:OK)|passed|success(?:ful(?:ly)?)?|active \(running\)";
    private const string Addresses =
        @"(?<c36>(?<![\w.])\d{1,3}(?:\.\d{1,3}){3}(?:/\d{1,2})?(?!\.?\w))"
        + @"|(?<c36>(?<![\w:.])(?<v6>[0-9a-f]{0,4}(?::[0-9a-f]{0,4}){2,7})(?:/\d{1,3})?(?!\.?[\w:]))";
    private const string Interface =
        @"(?<c35>(?<!\w)(?:eth\d+|(?:Gi(?:gabitEthernet)?|Te(?:nGigabitEthernet)?|Fa(?:stEthernet)?)\d+(?:/\d+)+|Vlan\d+|Po(?:rt-channel)?\d+)(?:\.\d+)?(?!\w))";

    [GeneratedRegex(Url + @"|(?<c31>(?<!\w)(?:" + Red + @")(?!\w))|" + Yellow
        + @"|(?<c32>(?<!\w)(?:" + Green + @")(?!\w))|" + Addresses,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StandardRules();

    [GeneratedRegex(Url + "|" + Mac + @"|(?<c31>(?<!\w)(?:" + Red + @"|administratively down|down|err-disabled|deny)(?!\w))|"
        + Yellow + @"|(?<c32>(?<!\w)(?:" + Green + @"|up|permit)(?!\w))|" + Addresses + "|" + Interface,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NetworkRules();
}
