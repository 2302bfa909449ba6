namespace TelveTor.Core.Output;

/// <summary>Which device PS4 buttons are delivered through.</summary>
public enum OutputKind
{
    /// <summary>A game pad on the ViGEm driver.</summary>
    QuadStick,
    /// <summary>Keyboard keys mapped to the buttons.</summary>
    Keyboard
}
