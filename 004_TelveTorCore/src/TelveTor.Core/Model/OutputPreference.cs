namespace TelveTor.Core.Model;

/// <summary>How PS4 buttons are delivered to the game.</summary>
public enum OutputPreference
{
    /// <summary>Use a virtual QuadStick controller when its driver is installed.</summary>
    Auto,
    /// <summary>
    /// Auto is member 0, so an unset value of this type means Auto.
    /// </summary>
    QuadStick,
    Keyboard
}
