using System;

namespace BlackjackSolver.Engine;

/// <summary>
/// What one player has done at our table over the whole sitting.
/// </summary>
public sealed class PlayerRecord
{
    public string Name { get; set; } = string.Empty;
    public string World { get; set; } = string.Empty;

    /// <summary>Shown in the list: the name, with the world in brackets when it is known.</summary>
    public string Display => string.IsNullOrWhiteSpace(World) ? Name : Name + " (" + World + ")";

    public int Rounds { get; set; }
    public int Wins { get; set; }
    public int Blackjacks { get; set; }
    public int Pushes { get; set; }
    public int Losses { get; set; }
    public int Busts { get; set; }

    /// <summary>Everything ever staked.</summary>
    public long TotalBet { get; set; }

    /// <summary>Everything the player has won, less everything lost.</summary>
    public long NetGil { get; set; }

    public long BiggestWin { get; set; }
    /// <summary>
    /// Kept as a negative figure, or zero if the player has never lost. Example: a worst round of
    /// -2,000 is stored as -2,000.
    /// </summary>
    public long BiggestLoss { get; set; }
    public long LastBet { get; set; }
    public int LastTotal { get; set; }
    public string LastResult { get; set; } = string.Empty;
    public long LastSeenTicks { get; set; }

    /// <summary>
    /// Ticks of zero or less mean the player has never been seen, and the date shows as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime LastSeen => LastSeenTicks <= 0 ? DateTime.MinValue : new DateTime(LastSeenTicks);

    /// <summary>
    /// Share of rounds won, blackjacks included.
    /// </summary>
    public double WinRate
    {
        get
        {
            if (Rounds <= 0) return 0;
            // The cast avoids whole-number division. Pushes count as rounds but not as wins.
            // Example: 3 wins and 1 blackjack over 8 rounds gives 0.5.
            return (Wins + Blackjacks) / (double)Rounds;
        }
    }
}
