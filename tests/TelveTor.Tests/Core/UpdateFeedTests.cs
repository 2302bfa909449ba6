using System.Text;
using TelveTor.Core.Updates;

namespace TelveTor.Tests.Core;

public sealed class UpdateFeedTests
{
    [Fact]
    public void Parse_velopack_feed_takes_the_newest_full_package()
    {
        const string json = """
            {
              // Velopack writes PascalCase; comments and trailing commas are tolerated.
              "Assets": [
                { "Version": "1.2.0", "Type": "Full", "FileName": "a.nupkg", "NotesMarkdown": "old" },
                { "Version": "1.4.0", "Type": "Delta", "FileName": "b.nupkg" },
                { "version": "1.3.0", "type": "full", "fileName": "c.nupkg", "notesMarkdown": "new" },
                { "Version": "not-a-version", "Type": "Full" },
                { "Type": "Full", "FileName": "d.nupkg" },
              ]
            }
            """;

        Assert.Equal(new ReleaseInfo(new Version(1, 3, 0, 0), "new", "c.nupkg"), UpdateFeed.Parse(json));
    }

    [Fact]
    public void Parse_simple_feed()
    {
        const string json = """{ "version": "v2.0.1-beta", "notes": "Fixes", "file": "QGA-2.0.1.exe" }""";
        Assert.Equal(new ReleaseInfo(new Version(2, 0, 1, 0), "Fixes", "QGA-2.0.1.exe"), UpdateFeed.Parse(json));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{}")]
    [InlineData("""{ "version": "soon" }""")]
    [InlineData("""{ "Assets": [] }""")]
    // Only deltas: no release, and an Assets list is never read as the simple shape.
    [InlineData("""{ "Assets": [ { "Version": "1.0", "Type": "Delta" } ], "version": "9.0" }""")]
    public void Parse_gives_nothing_for_a_feed_without_a_usable_release(string json)
        => Assert.Null(UpdateFeed.Parse(json));

    [Theory]
    [InlineData("1.2.3.4", "1.2.3.4")]
    [InlineData("1.2.3", "1.2.3.0")]
    [InlineData("1.2", "1.2.0.0")]
    [InlineData("1", "1.0.0.0")]
    [InlineData(" v1.2.3 ", "1.2.3.0")]
    [InlineData("V2.0-rc1", "2.0.0.0")]
    [InlineData(null, null)]
    [InlineData("latest", null)]
    public void ParseVersion_keeps_the_numeric_head_or_gives_none(string? text, string? expected)
        => Assert.Equal(expected, UpdateFeed.ParseVersion(text)?.ToString());

    [Theory]
    [InlineData("1.2.0.1", "1.2", true)]
    [InlineData("1.2.0.0", "1.2", false)]   // missing parts are zero, not "older"
    [InlineData("1.1.9", "1.2", false)]
    public void IsNewer_only_for_a_strictly_later_version(string offered, string current, bool expected)
        => Assert.Equal(expected, UpdateFeed.IsNewer(Version.Parse(offered), Version.Parse(current)));

    [Theory]
    [InlineData("https://u.example/q", "https://u.example/q/latest.json")]
    [InlineData("https://u.example/q/", "https://u.example/q/latest.json")]
    [InlineData(" u.example/q ", "https://u.example/q/latest.json")]
    [InlineData("http://10.0.0.5:8080/q", "http://10.0.0.5:8080/q/latest.json")]
    [InlineData("ftp://u.example/q", null)]
    [InlineData("bad host", null)]
    [InlineData(null, null)]
    public void FileUri_hangs_files_off_an_http_base(string? feed, string? expected)
        => Assert.Equal(expected, UpdateFeed.FileUri(feed, UpdateFeed.SimpleFile)?.ToString());

    [Fact]
    public void Signed_feed_verifies_only_untouched_and_only_with_its_own_key()
    {
        var (privatePem, publicPem) = FeedSignature.CreateKeyPair();
        byte[] feed = Encoding.UTF8.GetBytes("""{ "version": "2.0.1", "file": "QGA-2.0.1.exe" }""");
        string signature = FeedSignature.Sign(feed, privatePem);

        Assert.True(FeedSignature.Verify(feed, signature, publicPem));

        byte[] tampered = Encoding.UTF8.GetBytes("""{ "version": "2.0.1", "file": "evil.exe" }""");
        Assert.False(FeedSignature.Verify(tampered, signature, publicPem));
        Assert.False(FeedSignature.Verify(feed, signature));                    // the official key did not sign it
        Assert.False(FeedSignature.Verify(feed, FeedSignature.Sign(feed, FeedSignature.CreateKeyPair().PrivatePem), publicPem));

        // Malformed input is a refusal, not an error.
        Assert.False(FeedSignature.Verify(feed, "", publicPem));
        Assert.False(FeedSignature.Verify(feed, "not base64!", publicPem));
        Assert.False(FeedSignature.Verify(feed, "AAAA", publicPem));
        Assert.False(FeedSignature.Verify(feed, signature, "not a key"));
    }
}
