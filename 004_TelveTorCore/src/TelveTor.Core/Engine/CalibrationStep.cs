namespace TelveTor.Core.Engine;

/// <summary>Calibration sequence: centre, then one push per direction.</summary>
public enum CalibrationStep
{
    /// <summary>
    /// Declared in the order the summary lists; Done marks the end of the sequence.
    /// </summary>
    Centre,
    Left,
    Right,
    Up,
    Down,
    Done
}
