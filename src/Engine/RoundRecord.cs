using System;

namespace BlackjackSolver.Engine;

/// <summary>
/// One settled round, for the Me tab's own history.
/// </summary>
public sealed class RoundRecord
{
    public long Ticks { get; set; }
    public int MyTotal { get; set; }
    public int DealerTotal { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public long Bet { get; set; }
    public long Net { get; set; }

    /// <summary>
    /// Ticks of zero or less mean no time was stored, and the time shows as DateTime.MinValue.
    /// </summary>
    public DateTime Time => Ticks <= 0 ? DateTime.MinValue : new DateTime(Ticks);
}
