using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

/// <summary>
/// One change to the bank, with its reason.
/// </summary>
public sealed class BankEvent
{
    public long Ticks { get; set; }
    public BankEventKind Kind { get; set; }

    /// <summary>The change itself. Negative means the bank went down.</summary>
    public long Amount { get; set; }

    public string Note { get; set; } = string.Empty;

    public DateTime Time => Ticks <= 0 ? DateTime.MinValue : new DateTime(Ticks);
}

/// <summary>
/// Your own count of the bank, kept beside what the dealer says it is.
/// </summary>
public sealed class BankState
{
    /// <summary>
    /// History keeps only the newest 200 events, and the oldest are dropped first.
    /// </summary>
    public const int MaxHistory = 200;

    /// <summary>
    /// What you work the bank out to, from your own record.
    /// </summary>
    public long OwnBalance { get; set; }

    /// <summary>
    /// True once you have a starting figure to count from.
    /// </summary>
    public bool HasBaseline { get; set; }

    /// <summary>
    /// What the dealer says the bank is. Null until they have said once.
    /// </summary>
    public long? DealerBalance { get; set; }

    public long DealerBalanceTicks { get; set; }

    /// <summary>
    /// The difference between what the dealer says and your count.
    /// Null when either is missing.
    /// </summary>
    public long? Difference
    {
        get
        {
            if (!HasBaseline || DealerBalance == null) return null;
            // A positive result means the dealer's figure is higher. Example: the dealer says
            // 50,000 and your count is 48,000, which gives 2,000.
            return (long)DealerBalance - OwnBalance;
        }
    }

    /// <summary>
    /// True when the two counts do not show the same figure.
    /// </summary>
    public bool Mismatch
    {
        get
        {
            long? diff = Difference;
            return diff != null && diff.Value != 0;
        }
    }

    public DateTime DealerBalanceAt =>
        DealerBalanceTicks <= 0 ? DateTime.MinValue : new DateTime(DealerBalanceTicks);

    public long TotalDeposited { get; set; }
    public long TotalPaidOut { get; set; }
    public long TotalRoundNet { get; set; }

    public List<BankEvent> History { get; set; } = new();

    /// <summary>
    /// Start the count from an amount you give yourself.
    /// </summary>
    public void SetBaseline(long amount, string note)
    {
        OwnBalance = amount;
        HasBaseline = true;

        // Starting over means the past no longer counts.
        TotalDeposited = 0;
        TotalPaidOut = 0;
        TotalRoundNet = 0;

        // History is kept, so the new starting point shows after the older events.
        Add(BankEventKind.Baseline, amount, note);
    }

    /// <summary>
    /// Move your count by a change, and add it to the total for its kind.
    /// Counting starts from zero if there is no starting figure yet.
    /// </summary>
    public void Apply(BankEventKind kind, long delta, string note)
    {
        if (!HasBaseline)
        {
            OwnBalance = 0;
            HasBaseline = true;
            // A zero starting point is logged before the change, so History shows where counting
            // began.
            Add(BankEventKind.Baseline, 0, "started counting from zero");
        }

        OwnBalance += delta;

        switch (kind)
        {
            case BankEventKind.Deposit:
                // The deposit and payout totals grow by the size of the change whatever its sign,
                // but the balance moves by the signed delta. A payout must be passed as a negative
                // to lower your count.
                TotalDeposited += Math.Abs(delta);
                break;
            case BankEventKind.Payout:
                TotalPaidOut += Math.Abs(delta);
                break;
            case BankEventKind.RoundResult:
                // The round total keeps its sign. Other kinds, such as a correction, move the
                // balance without adding to any total.
                TotalRoundNet += delta;
                break;
        }

        Add(kind, delta, note);
    }

    /// <summary>
    /// Record what the dealer says the bank is, without moving yours.
    /// </summary>
    public void NoteDealerBalance(long amount, string note)
    {
        DealerBalance = amount;
        DealerBalanceTicks = DateTime.Now.Ticks;

        // With nothing to count from, this becomes the counting point.
        if (!HasBaseline)
        {
            // The starting-point event already holds the amount, so no separate DealerSaid event
            // is added.
            SetBaseline(amount, "starting point from the dealer");
            return;
        }

        Add(BankEventKind.DealerSaid, amount, note);
    }

    /// <summary>
    /// Set your count to what the dealer says, and leave a record of the gap.
    /// Only for when you have chosen to trust him over your own reading.
    /// </summary>
    public void AcceptDealerBalance()
    {
        if (DealerBalance == null) return;

        // Example: the dealer says 10,000 and your count is 9,500, so the correction logged is
        // +500. The running totals are left as they were.
        long gap = (long)DealerBalance - OwnBalance;
        OwnBalance = (long)DealerBalance;
        HasBaseline = true;

        Add(BankEventKind.Correction, gap, "took the dealer's figure");
    }

    private void Add(BankEventKind kind, long amount, string note)
    {
        History.Add(new BankEvent
        {
            Ticks = DateTime.Now.Ticks,
            Kind = kind,
            Amount = amount,
            Note = note
        });

        // The list is oldest first, so trimming from the front keeps the newest events.
        if (History.Count > MaxHistory)
            History.RemoveRange(0, History.Count - MaxHistory);
    }

    public void Reset()
    {
        OwnBalance = 0;
        HasBaseline = false;
        // The dealer's figure is cleared too, so the next figure he gives becomes the new starting
        // point.
        DealerBalance = null;
        DealerBalanceTicks = 0;
        TotalDeposited = 0;
        TotalPaidOut = 0;
        TotalRoundNet = 0;
        History.Clear();
    }
}
