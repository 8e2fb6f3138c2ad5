using System.Text.RegularExpressions;
using RdpClient.Core.Settings;
using RdpClient.Core.Ssh;

namespace RdpClient.Core.Tests;

public class TerminalHighlighterTests
{
    private const string ColouredLs = "\e[01;34mfailed-jobs\e[0m  \e[01;32mrun-ok.sh\e[0m  notes.txt\r\n";

    // The self-test's sample (SelfTest.TabsAndStartup TestHighlighting).
    private const string Sample = "\e[2J\e[H"
        + "$ systemctl status nginx\r\n"
        + "   Active: active (running) since Thu 2026-12-10 09:12:03 UTC\r\n"
        + "$ ping -c 1 10.0.0.254\r\n"
        + "Request timed out. Destination host unreachable\r\n"
        + "$ ip addr show eth0\r\n"
        + "    link/ether 00:1a:2b:3c:4d:5e brd ff:ff:ff:ff:ff:ff\r\n"
        + "    inet 192.168.1.20/24 brd 192.168.1.255 scope global eth0\r\n"
        + "    inet6 fe80::21a:2bff:fe3c:4d5e/64 scope link\r\n"
        + "$ ./deploy.sh\r\n"
        + "WARNING: config option 'legacy' is deprecated\r\n"
        + "ERROR: connection refused by https://repo.example.test/api\r\n"
        + "Build failed: 2 errors, 1 warning\r\n"
        + "Tests passed: 41, status OK\r\n"
        + "$ ls --color\r\n"
        + ColouredLs;

    private const string Switch = "Gi0/1 is up, line protocol is down\r\n"
        + "GigabitEthernet1/0/1 is administratively down; Te1/0/2 err-disabled\r\n"
        + "Vlan10 Po1 001a.2b3c.4d5e 00-1a-2b-3c-4d-5f\r\n"
        + " 10 permit ip any any\r\n 20 deny ip any any\r\n";

    private static string Run(TerminalHighlight preset, string text)
    {
        var highlighter = new TerminalHighlighter(preset);
        return highlighter.Process(text) + highlighter.Flush();
    }

    private static string Painted(string token, int code) => $"\e[{code}m{token}\e[39m";

    /// <summary>Removes only the codes the highlighter adds, which the sample itself never uses.</summary>
    private static string Unpaint(string text) => Regex.Replace(text, @"\e\[3[1-9]m", "");

    [Fact]
    public void Standard_colours_status_words_and_addresses_and_passes_the_rest_through_byte_exact()
    {
        string output = Run(TerminalHighlight.Standard, Sample);

        foreach (var (token, code) in new[]
        {
            ("active (running)", 32), ("10.0.0.254", 36), ("timed out", 31), ("unreachable", 31),
            ("192.168.1.20/24", 36), ("192.168.1.255", 36), ("fe80::21a:2bff:fe3c:4d5e/64", 36),
            ("WARNING", 33), ("deprecated", 33), ("ERROR", 31), ("refused", 31),
            ("https://repo.example.test/api", 36), ("failed", 31), ("errors", 31), ("warning", 33),
            ("passed", 32), ("OK", 32),
        })
            Assert.Contains(Painted(token, code), output);
        // Clock times, MACs and interfaces are not Standard's; the ls line keeps its own colours.
        foreach (string plain in new[] { "09:12:03", "00:1a:2b:3c:4d:5e", "ff:ff:ff:ff:ff:ff", "eth0" })
            Assert.DoesNotContain(plain + "\e[39m", output);
        Assert.EndsWith("$ ls --color\r\n" + ColouredLs, output);
        Assert.Equal(Sample, Unpaint(output));
    }

    [Fact]
    public void NetworkDevices_adds_macs_interfaces_link_states_and_acl_actions()
    {
        string output = Run(TerminalHighlight.NetworkDevices, Sample + Switch);

        foreach (var (token, code) in new[]
        {
            ("00:1a:2b:3c:4d:5e", 36), ("001a.2b3c.4d5e", 36), ("00-1a-2b-3c-4d-5f", 36), ("eth0", 35),
            ("Gi0/1", 35), ("GigabitEthernet1/0/1", 35), ("Te1/0/2", 35), ("Vlan10", 35), ("Po1", 35),
            ("up", 32), ("down", 31), ("administratively down", 31), ("err-disabled", 31),
            ("permit", 32), ("deny", 31), ("refused", 31), ("fe80::21a:2bff:fe3c:4d5e/64", 36),
        })
            Assert.Contains(Painted(token, code), output);
        Assert.Contains(ColouredLs, output);
        Assert.Equal(Sample + Switch, Unpaint(output));
    }

    [Fact]
    public void A_partial_line_is_held_and_a_sequence_split_by_a_flush_stays_whole()
    {
        var highlighter = new TerminalHighlighter(TerminalHighlight.Standard);
        Assert.Equal("", highlighter.Process("Build fai"));
        Assert.True(highlighter.HasPending);
        Assert.Equal($"Build {Painted("failed", 31)}\r\n", highlighter.Process("led\r\n"));
        Assert.False(highlighter.HasPending);

        // A prompt never completes: the flush timer emits it, complete tokens coloured.
        highlighter.Process("ping 10.0.0.1");
        Assert.Equal($"ping {Painted("10.0.0.1", 36)}", highlighter.Flush());
        Assert.False(highlighter.HasPending);

        // A window-title sequence cut by the flush: its payload stays untouched in the next chunk.
        highlighter.Process("\e]0;");
        Assert.Equal("\e]0;", highlighter.Flush());
        Assert.Equal($"failed build\a {Painted("failed", 31)}\n", highlighter.Process("failed build\a failed\n"));

        // An SGR cut by the flush still marks its line as already coloured.
        highlighter.Process("\e[3");
        Assert.Equal("\e[3", highlighter.Flush());
        Assert.Equal("1mfailed\e[0m 10.0.0.1\n", highlighter.Process("1mfailed\e[0m 10.0.0.1\n"));
    }

    [Fact]
    public void Off_passes_the_held_text_and_the_new_text_straight_through()
    {
        var highlighter = new TerminalHighlighter(TerminalHighlight.Standard);
        highlighter.Process("Build fai");
        highlighter.Preset = TerminalHighlight.Off;
        Assert.Equal("Build failed\n10.0.0.1", highlighter.Process("led\n10.0.0.1"));
        Assert.False(highlighter.HasPending);
    }
}

public class TerminalLinksTests
{
    [Theory]
    [InlineData("  https://example.test/a?b=1 ", true)]
    [InlineData("http://example.test:8080", true)]
    [InlineData("ftp://example.test/file", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData(@"\\server\share\run.exe", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("example.test/page", false)]
    [InlineData(null, false)]
    public void Only_absolute_http_and_https_addresses_open(string? text, bool openable)
    {
        Assert.Equal(openable, TerminalLinks.TryGetOpenableUrl(text, out Uri? uri));
        Assert.Equal(openable, uri is not null);
    }

    [Theory]
    [InlineData("https://user:secret@example.test:8443/a/b?token=x#top", "https://example.test:8443/a/b")]
    [InlineData("http://example.test/?password=x", "http://example.test/")]
    public void ForLog_drops_user_info_query_and_fragment(string url, string expected)
        => Assert.Equal(expected, TerminalLinks.ForLog(new Uri(url)));
}
