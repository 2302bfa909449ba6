using System.Net;
using System.Text;
using TelveTor.Core.Updates;
using TelveTor.Windows.Network;

namespace TelveTor.Tests.Network;

public sealed class UpdaterTests
{
    // Far newer than any build: if the signature check let it through, the check would offer it.
    private static readonly byte[] Feed = Encoding.UTF8.GetBytes(
        """{"Assets":[{"PackageId":"QuadGameAssistant","Version":"99.0.0","Type":"Full","FileName":"QuadGameAssistant-99.0.0-full.nupkg","SHA1":"","SHA256":"","Size":1,"NotesMarkdown":"new"}]}""");

    private static LoopbackServer FeedServer(string? signature) => new(async context =>
    {
        var body = context.Request.Url!.AbsolutePath switch
        {
            "/" + UpdateFeed.VelopackFile => Feed,
            "/" + UpdateFeed.VelopackFile + FeedSignature.Extension when signature is not null => Encoding.UTF8.GetBytes(signature),
            _ => null,
        };
        if (body is null)
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
        else
            await context.Response.OutputStream.WriteAsync(body);
    });

    [Theory]
    [InlineData("unreachable", UpdateState.Unreachable, "reach")]
    [InlineData("unsigned", UpdateState.Failed, "isn't signed")]
    [InlineData("signed with another key", UpdateState.Failed, "signature doesn't match")]
    public async Task A_feed_that_cannot_be_reached_or_trusted_ends_in_its_state_and_offers_nothing(string feed, UpdateState expected, string says)
    {
        using var server = feed switch
        {
            "unsigned" => FeedServer(null),
            "signed with another key" => FeedServer(FeedSignature.Sign(Feed, FeedSignature.CreateKeyPair().PrivatePem)),
            _ => null,
        };
        var url = server?.Url ?? LoopbackServer.ClosedUrl();
        var updater = new Updater(() => url);

        var result = await updater.CheckAsync(explicitCheck: true).WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(expected, result.State);
        Assert.Contains(says, result.Message);
        Assert.Null(result.Latest);
        Assert.Same(result, updater.Last);
        Assert.False(updater.Busy);
        Assert.Equal("", updater.ReadyVersion);
    }
}
