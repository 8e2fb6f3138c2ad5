using RdpClient.Core.Sftp;

namespace RdpClient.Core.Tests;

public class RemotePathTests
{
    [Theory]
    [InlineData(null, "/home/me", "/home/me")]
    [InlineData("src", "/home/me", "/home/me/src")]
    [InlineData("../../../x/./y/", "/home/me", "/x/y")]
    [InlineData("/a//b/", "/ignored", "/a/b")]
    public void Normalize_resolves_against_the_base_and_drops_dots_and_trailing_slashes(string? path, string relativeTo, string expected)
        => Assert.Equal(expected, RemotePath.Normalize(path, relativeTo));
}
