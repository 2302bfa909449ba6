using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelveTor.Remote;

/// <summary>
/// One text frame of the live-help protocol: a <see cref="Msg"/> type and the few fields that type carries; the rest stay
/// null and are left out of the JSON.
/// </summary>
public sealed record LiveMessage(string Type)
{
    /// <summary>hello: "tester" or "viewer".</summary>
    public string? Role { get; init; }
    /// <summary>hello from a tester: who is sharing, as the relay lists it.</summary>
    public TesterIdentity? Tester { get; init; }
    public IReadOnlyList<TesterIdentity>? Testers { get; init; }
    /// <summary>watch: the tester's InstallId.</summary>
    public string? Id { get; init; }
    /// <summary>challenge, join: the relay's one-time value the viewer signs.</summary>
    public string? Nonce { get; init; }
    /// <summary>auth, join: the viewer's public key; key: the key name pressed or released.</summary>
    public string? Key { get; init; }
    /// <summary>auth: signature of the nonce; watch, join: signature of nonce + code (<see cref="ViewerKey.Sign"/>).</summary>
    public string? Sig { get; init; }
    public string? Code { get; init; }
    /// <summary>log, cmd, cmd-result, text; the reason of rejected, locked and error.</summary>
    public string? Text { get; init; }
    /// <summary>state: whether the helper may send input.</summary>
    public bool? Control { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>mouse: position as fractions (0..1) of the shared area.</summary>
    public double? X { get; init; }
    public double? Y { get; init; }
    /// <summary>mouse: key name of the button, e.g. "MouseLeft".</summary>
    public string? Button { get; init; }
    /// <summary>mouse: move, down, up or wheel.</summary>
    public string? Action { get; init; }
    /// <summary>mouse: wheel clicks.</summary>
    public int? Delta { get; init; }
    /// <summary>key: pressed (true) or released.</summary>
    public bool? Down { get; init; }
}

/// <summary>Text frames are camelCase JSON objects; pictures travel as binary frames and never pass through here.</summary>
public static class LiveProtocol
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(LiveMessage m) => JsonSerializer.Serialize(m, Json);

    /// <summary>The message in a text frame; null for anything that is not a typed JSON object, which callers skip.</summary>
    public static LiveMessage? Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            var m = JsonSerializer.Deserialize<LiveMessage>(utf8, Json);
            return m?.Type is null ? null : m;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
