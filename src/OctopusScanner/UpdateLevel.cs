namespace OctopusScanner;

/// <summary>
/// How far an update moves, from least to most; UpdateLevels.Allows compares them in this order.
/// </summary>
public enum UpdateLevel
{
    Patch,
    Minor,
    Major,
}
