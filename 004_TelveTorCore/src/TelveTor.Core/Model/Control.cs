using System.Text.Json.Serialization;
using TelveTor.Core.Output;

namespace TelveTor.Core.Model;

/// <summary>
/// What an action presses: a QuadStick button name, a keyboard or mouse name, or both, so one
/// profile works on whichever output is connected. Either may hold a {slot}.
/// </summary>
public sealed record Control(string? Pad, string? Key)
{
    /// <summary>
    /// Which held control this is. Taken from the key when there is one, so a button held by one
    /// command is found again by another that names only the key.
    /// </summary>
    [JsonIgnore]
    public string Id => Key is not null ? "key:" + Key.Trim().ToLowerInvariant() : "pad:" + (Pad ?? "").Trim().ToLowerInvariant();

    /// <summary>The name the given output presses: its own kind of name first, else the other.</summary>
    public string NameFor(OutputKind kind) => (kind == OutputKind.QuadStick ? Pad ?? Key : Key ?? Pad) ?? "";

    public override string ToString() => Pad is not null && Key is not null ? $"{Pad} / {Key}" : Pad ?? Key ?? "nothing";
}
