/*
 * Holds the outcome of replaying a round. Each RoundReplayStep records one line with its expected
 * and actual kind, the table phase before and after, a diagnostic, a severity, and whether it was
 * a dealer line or a duplicate. RoundReplayResult gathers the steps, the tallies, notes and the
 * final table state. HasInput needs at least one step, and Passed needs input and zero errors, so
 * an empty replay never passes.
 */
using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

public sealed class RoundReplayStep
{
    public int Number { get; init; }
    public DateTime Time { get; init; }
    public string Sender { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Null when the source line carried no classification to compare against ActualKind.
    /// </summary>
    public DealerMessageKind? ExpectedKind { get; init; }
    public DealerMessageKind ActualKind { get; init; }
    public TablePhase PhaseBefore { get; init; }
    public TablePhase PhaseAfter { get; init; }
    public string Diagnostic { get; init; } = string.Empty;
    public string StateAfter { get; init; } = string.Empty;
    public RoundReplaySeverity Severity { get; init; }
    public bool IsDealerLine { get; init; }
    public bool Duplicate { get; init; }
}

public sealed class RoundReplayResult
{
    public List<RoundReplayStep> Steps { get; } = [];

    public string DealerName { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    /// <summary>
    /// Stays at this label unless a caller sets another profile name.
    /// </summary>
    public string ProfileName { get; set; } = "Built-in wording";
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    public int IgnoredCount { get; set; }
    public int DuplicateCount { get; set; }
    public int ExpectedMismatchCount { get; set; }
    public int SettledPlayerRounds { get; set; }
    public List<string> Notes { get; } = [];
    public string FinalState { get; set; } = string.Empty;
    public TablePhase FinalPhase { get; set; }
    public bool RoundOver { get; set; }
    public RoundOutcome PlayerOutcome { get; set; }

    public bool HasInput => Steps.Count > 0;
    public bool Passed => HasInput && ErrorCount == 0;
}
