using TelveTor.Remote;
using TelveTor.Windows.Input;

namespace TelveTor.Windows.Remote;

/// <summary>What a live-share session takes from its owner.</summary>
public sealed class LiveShareOptions
{
    /// <summary>The relay's base address (https://host); the socket goes to /live on it.</summary>
    public required Uri Relay { get; init; }

    /// <summary>Who is sharing, as the helper sees it in the relay's list.</summary>
    public required TesterIdentity Identity { get; init; }

    /// <summary>Base64 SubjectPublicKeyInfo of the viewers that may join; a join signed by any other key is refused.</summary>
    public required IReadOnlyList<string> TrustedViewerKeys { get; init; }

    /// <summary>The part of the desktop shown, asked again for every picture so it follows the game between monitors.</summary>
    public required Func<ScreenRect> Area { get; init; }

    /// <summary>Where the helper's keys and mouse go, when the player allows control.</summary>
    public required KeyboardMouseOutput Output { get; init; }
}
