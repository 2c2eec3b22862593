namespace OctopusScanner;

/// <summary>
/// The kinds of entry the loggers report.
/// </summary>
public enum LogType
{
    Information,
    Warning,
}
