namespace BlackjackSolver.Engine;

/// <summary>The rule set for the table, as currently configured.</summary>
public sealed class TableRules
{
    public int DealerDrawsUntil { get; set; } = 17;
    public bool DealerHitsSoftLimit { get; set; } = true;
    public bool AllowDouble { get; set; } = true;
    public bool AllowSplit { get; set; } = true;
    public bool DoubleAfterSplit { get; set; }
    public int MaxHands { get; set; } = 2;
    public float NaturalBlackjackMultiplier { get; set; } = 1.5f;
    public float DirtyBlackjackMultiplier { get; set; } = 1.0f;

    public bool CharlieEnabled { get; set; }
    public int CharlieCards { get; set; } = 5;

    /// <summary>
    /// Joins every rule with '|', so equal rule sets give equal keys. A new rule property must be
    /// added here and in Clone.
    /// </summary>
    public string Key =>
        $"{DealerDrawsUntil}|{DealerHitsSoftLimit}|{AllowDouble}|{AllowSplit}|{DoubleAfterSplit}|{MaxHands}|{NaturalBlackjackMultiplier}|{DirtyBlackjackMultiplier}|{CharlieEnabled}|{CharlieCards}";

    /// <summary>
    /// Copies every rule property; keep this in step with Key.
    /// </summary>
    public TableRules Clone() => new()
    {
        DealerDrawsUntil = DealerDrawsUntil,
        DealerHitsSoftLimit = DealerHitsSoftLimit,
        AllowDouble = AllowDouble,
        AllowSplit = AllowSplit,
        DoubleAfterSplit = DoubleAfterSplit,
        MaxHands = MaxHands,
        NaturalBlackjackMultiplier = NaturalBlackjackMultiplier,
        DirtyBlackjackMultiplier = DirtyBlackjackMultiplier,
        CharlieEnabled = CharlieEnabled,
        CharlieCards = CharlieCards
    };
}

/// <summary>
/// One of the player's hands. Cards are accumulated as the dealer reads them out; if the plugin
/// joins the table after the deal it can start from the announced point total instead.
/// </summary>
public sealed class HandView
{
    public int Index { get; set; } = 1;
    public List<Card> Cards { get; } = [];
    public HandOutcome Outcome { get; set; }
    public bool IsActive { get; set; }
    public bool DoubledDown { get; set; }
    public bool AwaitingDoubleCard { get; set; }

    /// <summary>Total announced by the dealer. Non-null when exact cards aren't known.</summary>
    public int? AnnouncedTotal { get; set; }
    public bool AnnouncedSoft { get; set; }

    public bool HasCards => Cards.Count > 0;

    /// <summary>
    /// Recorded cards take precedence over an announced total. With neither, the result is 0.
    /// </summary>
    public int Best => HasCards
        ? HandMath.Best(Cards)
        : (AnnouncedTotal is { } t ? HandMath.Best(t, AnnouncedSoft) : 0);

    public string Totals => HasCards
        ? HandMath.Describe(Cards)
        : (AnnouncedTotal is { } t ? HandMath.Describe(t, AnnouncedSoft) : "-");

    /// <summary>
    /// Only exactly two cards of equal Value count as a pair.
    /// </summary>
    public bool IsPair => Cards.Count == 2 && Cards[0].Value == Cards[1].Value;

    public void Replace(IReadOnlyList<Card> cards)
    {
        Cards.Clear();
        Cards.AddRange(cards);
    }

    /// <summary>Whether the recorded cards agree with the announced total, if both are known.</summary>
    public bool CardsAgreeWithAnnounced()
    {
        // If either the cards or the announced total is unknown, there is nothing to contradict,
        // so this returns true.
        if (!HasCards || AnnouncedTotal is null) return true;
        var (hard, soft) = HandMath.Sum(Cards);
        if (hard != AnnouncedTotal.Value)
        {
            // A soft ace can account for the difference either way.
            return HandMath.Best(hard, soft) == AnnouncedTotal.Value;
        }
        return true;
    }
}

public sealed class LogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string Text { get; init; } = string.Empty;
    public DealerMessageKind Kind { get; init; }
    public bool AboutMe { get; init; }
}

public sealed class SniffEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public int ChatKind { get; init; }
    public string Sender { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public DealerMessageKind Kind { get; init; }
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Example: "[Unknown] sender: text   -&gt; detail". The sender prefix and the detail suffix
    /// are left out when blank.
    /// </summary>
    public string OneLine =>
        $"[{Kind}] {(string.IsNullOrWhiteSpace(Sender) ? string.Empty : Sender + ": ")}{Text}"
        + (string.IsNullOrWhiteSpace(Detail) ? string.Empty : "   -> " + Detail);
}
