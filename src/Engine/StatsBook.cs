using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

/// <summary>
/// Every player at the table over one sitting, your own rounds, and the bank.
/// Reset wipes all of it.
/// </summary>
public sealed class StatsBook
{
    /// <summary>
    /// Settled rounds kept for the Me tab's own history. Enough for a whole session
    /// of quick hands without growing without limit.
    /// </summary>
    public const int MaxRounds = 300;

    /// <summary>
    /// Find a player, starting them fresh if this is their first hand.
    /// </summary>
    public PlayerRecord GetOrAdd(string name, string world)
    {
        var key = MakeKey(name, world);
        // A record first seen without a world moves to the key with the world once it is known.
        if (!Players.ContainsKey(key) && Players.Remove(MakeKey(name, string.Empty), out var earlier))
            Players[key] = earlier;
        if (Players.TryGetValue(key, out var record))
        {
            // The world can turn up after the first sighting.
            if (string.IsNullOrWhiteSpace(record.World) && !string.IsNullOrWhiteSpace(world))
                record.World = world;

            return record;
        }

        record = new PlayerRecord { Name = name, World = world };
        Players[key] = record;
        return record;
    }

    public static string MakeKey(string name, string world)
    {
        // Case is ignored, so the same name and world in any case share one record. A blank world
        // gives its own key; GetOrAdd moves that record to the world's key once the world is known.
        return (name + "@" + world).ToLowerInvariant();
    }

    /// <summary>
    /// Count one bet, adding it to the player's total.
    /// </summary>
    public void RecordBet(string name, string world, long amount)
    {
        var record = GetOrAdd(name, world);
        record.LastBet = amount;
        // The full amount is added on every call, so calling again for the same hand counts it
        // twice. UpdateCurrentBet adds only the change.
        record.TotalBet += amount;
        record.LastSeenTicks = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Update someone's bet as it changes during their hand. Only the difference
    /// from the last bet is added to the total, so it can be called over and over.
    /// The record is created if this is the first sighting.
    /// Zero and lower are ignored.
    /// </summary>
    public void UpdateCurrentBet(string name, string world, long amount)
    {
        if (amount <= 0) return;
        var record = GetOrAdd(name, world);
        // Example: LastBet is 500 and the bet rises to 1,500, so the total grows by 1,000. A lower
        // amount takes away from the total.
        record.TotalBet += amount - record.LastBet;
        record.LastBet = amount;
        record.LastSeenTicks = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Count how the round went. Net is what they won or lost this round in whole
    /// gil; when it is not known it is worked out from the outcome and their last bet.
    /// </summary>
    public void RecordResult(string name, string world, RoundOutcome outcome, int total, long? net)
    {
        var record = GetOrAdd(name, world);
        // Every outcome counts as a round, pushes included.
        record.Rounds++;
        record.LastTotal = total;
        record.LastResult = outcome.ToString();
        record.LastSeenTicks = DateTime.Now.Ticks;

        switch (outcome)
        {
            case RoundOutcome.Win:
                record.Wins++;
                break;
            case RoundOutcome.Blackjack:
                record.Blackjacks++;
                break;
            case RoundOutcome.Push:
                record.Pushes++;
                break;
            case RoundOutcome.Bust:
                // A bust is counted both as a bust and as a loss.
                record.Busts++;
                record.Losses++;
                break;
            case RoundOutcome.Loss:
                record.Losses++;
                break;
        }

        long change;
        if (net != null)
        {
            change = (long)net;
        }
        else
        {
            switch (outcome)
            {
                case RoundOutcome.Win:
                case RoundOutcome.Blackjack:
                    // With no net given, a win and a blackjack are both taken at even money.
                    // Example: a 1,000 bet gives +1,000 either way.
                    change = record.LastBet;
                    break;
                case RoundOutcome.Bust:
                case RoundOutcome.Loss:
                    change = -record.LastBet;
                    break;
                default:
                    // A push, or any other outcome, changes nothing.
                    change = 0;
                    break;
            }
        }

        record.NetGil += change;
        // Both start at zero, so BiggestWin never goes below zero and BiggestLoss never goes above
        // it.
        if (change > record.BiggestWin) record.BiggestWin = change;
        if (change < record.BiggestLoss) record.BiggestLoss = change;
    }

    /// <summary>
    /// Keep one of your own rounds, for the Me tab's history: your total, the
    /// dealer's total, the result, the bet and the net.
    /// </summary>
    public void RecordMyRound(int myTotal, int dealerTotal, RoundOutcome outcome,
        long bet, long net)
    {
        MyRounds.Add(new RoundRecord
        {
            Ticks = DateTime.Now.Ticks,
            MyTotal = myTotal,
            DealerTotal = dealerTotal,
            Outcome = outcome.ToString(),
            Bet = bet,
            Net = net
        });

        // Trimming from the front keeps the newest 300 rounds.
        if (MyRounds.Count > MaxRounds)
            MyRounds.RemoveRange(0, MyRounds.Count - MaxRounds);
    }

    /// <summary>
    /// Forget every player and round, and the bank.
    /// </summary>
    public void Reset()
    {
        Players.Clear();
        MyRounds.Clear();
        // The bank is cleared as well, including the dealer's last figure.
        Bank.Reset();
    }

    public Dictionary<string, PlayerRecord> Players { get; set; } = new();

    /// <summary>
    /// Settled rounds of your own, oldest first.
    /// </summary>
    public List<RoundRecord> MyRounds { get; set; } = new();

    /// <summary>
    /// What the dealer says the bank is, beside your own count of it.
    /// </summary>
    public BankState Bank { get; set; } = new();
}
