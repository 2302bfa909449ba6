namespace TelveTor.Core.Output;

/// <summary>
/// Returns the injection device to a neutral state so nothing stays held. Called by the
/// engine when its mode changes so a button pressed in one mode cannot stay latched into the
/// next mode, and reachable from configuration and diagnostics without the consumer needing
/// to know whether the device is the game-pad feeder or a keyboard.
/// </summary>
public interface ISweepable
{
    /// <summary>
    /// May run when nothing is held, such as on a mode change, so it must then leave the device
    /// unchanged.
    /// </summary>
    void Sweep();
}
