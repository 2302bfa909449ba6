namespace TelveTor.Windows.Remote;

/// <summary>Where a live-share session stands, as the banner and the window word it.</summary>
public enum LiveShareState
{
    /// <summary>Not started, or ended.</summary>
    Off,
    Connecting,
    /// <summary>At the relay, waiting for the helper to join with the code.</summary>
    Pending,
    /// <summary>The helper is watching.</summary>
    Connected,
    /// <summary>The relay connection was lost; trying again.</summary>
    Reconnecting,
    /// <summary>Too many wrong codes: the session takes nobody any more.</summary>
    Locked,
}
