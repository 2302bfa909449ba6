namespace TelveTor.Core.Parsing;

/// <summary>How a recognized phrase should be applied.</summary>
public enum MatchKind
{
    Execute,
    /// <summary>
    /// ReleaseCommand and StopAll are among the ways a HoldCommand's latched buttons are let go.
    /// </summary>
    ReleaseCommand,
    StopAll,
    /// <summary>
    /// Like <see cref="Execute"/> but the matched command gets no fixed timeout: its held
    /// buttons stay latched until it is used as the destination of another command, a release
    /// phrase, the stop command, or the per command time limit. Carried over from the legacy
    /// client's HOLD function, where a string prefixed with HOLD is routed that way.
    /// </summary>
    HoldCommand
}
