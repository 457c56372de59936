namespace BlackjackSolver.Engine;

/// <summary>Severity of a round diagnostic finding.</summary>
public enum RoundReplaySeverity
{
    /// <summary>
    /// Info is the zero value and so the default for an unset severity.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
}
